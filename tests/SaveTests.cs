/*
 * Checks saving and loading. Saves are made from the pause menu, with F5 for slot 0 and F9 to load
 * it, and loads are made from both the pause menu and the main menu. The world is changed between
 * save and load, and the test then checks that the line, variables, location, positions and
 * waiting states come back. ReachTheEye brings a run to the eye wait. AwaitLoad steps frames until
 * SaveSystem stops fast-forwarding, for at most 120 single frames, and fails if it is still
 * fast-forwarding after that.
 */
using System.IO;
using UnityEngine;
using Xunit;

public class SaveTests
{
    private static void ReachTheEye(Play play)
    {
        // Space and two frames enter the checkpoint wait, and walking right for 60 frames reaches
        // it. The next Space moves on to the eye.
        play.Node("adventure");
        play.Run("key Space", "hold D 60", "key Space", "frames 2");
        Assert.True(InteractiveEye.Instance.IsWaitingForClick);
    }

    /// <summary>
    /// Runs frames until the load's replay is over and the hero's collider is back.
    /// </summary>
    private static void AwaitLoad(Play play)
    {
        play.Run("frames 2");
        for (int i = 0; i < 120 && SaveSystem.IsFastForwarding; i++)
        {
            play.Run("frames 1");
        }
        Assert.False(SaveSystem.IsFastForwarding);
    }

    [Fact]
    public void ASaveWritesItsFilesAndReadsThemBack()
    {
        using (Play play = new Play())
        {
            play.Node("start");
            // Saving from the pause menu into slot 2 must leave the game paused with time stopped.
            play.Run("frames 30", "key Space", "key Escape", "button Save", "button SaveSlot2", "frames 3");

            // Each save writes four files named after its slot: a screenshot, state, node and
            // metadata.
            foreach (string file in new[] { "slot_2.png", "slot_2.json", "slot_2.node", "slot_2.meta.json" })
            {
                Assert.True(File.Exists(Path.Combine(play.DataPath, file)), file);
            }
            Assert.True(PauseManager.isPaused);
            Assert.Equal(0f, Time.timeScale);
            Assert.True(SaveSystem.Instance.HasSave(2));
            Assert.False(SaveSystem.Instance.HasSave(1));
            SlotMeta meta = SaveSystem.Instance.GetMeta(2);
            Assert.Equal("start", meta.nodeName);
            Assert.Equal(2, meta.dialogueLineIndex);
            Assert.Equal("Дмитрий: Двор замело до самого крыльца.", meta.lastLineText);
            Assert.Equal("winter_theme", meta.activeBgmClip);
            Assert.NotNull(SaveSystem.Instance.GetScreenshot(2));
            byte[] png = File.ReadAllBytes(Path.Combine(play.DataPath, "slot_2.png"));
            // PNG stores the width and height as big-endian 32-bit values at bytes 16 to 23, and
            // only the low two bytes of each are read. For 1920 = 0x0780, png[18] is 7 and png[19]
            // is 0x80, so (7 << 8) | 128 = 1920.
            Assert.Equal(1920, (png[18] << 8) | png[19]);
            Assert.Equal(1080, (png[22] << 8) | png[23]);

            // Escape resumes play and F5 quick-saves, which is expected to fill slot 0.
            play.Run("key Escape", "key F5", "frames 3");
            Assert.True(SaveSystem.Instance.HasSave(0));
        }
    }

    [Fact]
    public void LoadingALineSaveRestoresTheLineVariablesLocationAndPositions()
    {
        using (Play play = new Play())
        {
            ReachTheEye(play);
            // Clicking the eye moves the story on. The walk, E and Space steps that follow bring
            // the hero into the conversation with the NPC before the quick save.
            play.ClickAt(InteractiveEye.Instance.transform.position);
            play.Run("frames 2", "key Space", "key Space", "frames 2");
            play.Run("hold D 40", "frames 2", "key E", "frames 2", "key Space", "frames 2", "key Space", "frames 2");
            Transform hero = Play.Find("Dmitriy").transform;
            float heroX = hero.position.x;
            float mishaX = Play.Find("Misha").transform.position.x;
            play.Run("key F5", "frames 3");

            // After the save, the test advances and walks left, then overwrites a variable, so
            // that each restored value differs from the live one.
            play.Run("key Space", "frames 2", "key Space", "frames 2", "hold A 30", "frames 20");
            Assert.NotEqual(heroX, hero.position.x);
            play.Runner.VariableStorage.SetValue("$squirrel_action", "later");

            play.Run("key F9");
            AwaitLoad(play);
            Assert.Equal("Дед: Смотри под ноги, лёд тонкий.", play.Line);
            Assert.Equal("talk_npc", play.Runner.CurrentNodeName);
            play.Runner.VariableStorage.TryGetValue("$squirrel_action", out string action);
            Assert.Equal("asked", action);
            Assert.Equal("home", LocationManager.Instance.CurrentLocation);
            Assert.True(WorldManager.Instance.IsAdventureMode);
            // The hero must return to two decimal places. Misha is checked only to whole units,
            // because he follows the hero.
            Assert.Equal(heroX, hero.position.x, 2);
            Assert.Equal(mishaX, Play.Find("Misha").transform.position.x, 0);
            Assert.Equal(1f, Play.Find<CanvasGroup>("Line Presenter").alpha);
            Assert.Equal(1f, Time.timeScale);
        }
    }

    [Fact]
    public void LoadingACheckpointSaveWaitsAtTheSameCheckpointWithTheBoxHidden()
    {
        using (Play play = new Play())
        {
            play.Node("adventure");
            // This save is taken while the door checkpoint is pending. Walking on afterwards
            // clears the wait, so the load must bring it back.
            play.Run("key Space", "frames 2", "key F5", "frames 3");
            play.Run("hold D 60", "frames 2");
            Assert.False(CheckpointManager.Instance.IsWaitingForCheckpoint);

            play.Run("key Escape", "button Load", "button LoadSlot0");
            AwaitLoad(play);
            Assert.False(PauseManager.isPaused);
            Assert.False(Play.Find("PausePanel").activeSelf);
            Assert.True(CheckpointManager.Instance.IsWaitingForCheckpoint);
            Assert.Equal("home_door", CheckpointManager.Instance.WaitingFor);
            Assert.Equal(0f, Play.Find<CanvasGroup>("Line Presenter").alpha);
            // The hero is back at x = 0, and walking right again must reach the checkpoint and
            // show the next line.
            Assert.Equal(0f, Play.Find("Dmitriy").transform.position.x, 2);

            play.Run("hold D 60", "frames 2");
            Assert.Equal("Миша: В окне глаз! Кликни по нему.", play.Line);
        }
    }

    [Fact]
    public void LoadingAnEyeSaveAtTheNextStartWaitsForTheEyeAtTheSamePoint()
    {
        using (Play play = new Play())
        {
            ReachTheEye(play);
            // The eye-wait save is followed by a full restart, so the load comes from the main
            // menu of a new boot.
            play.Run("key F5", "frames 3");
            EngineHost.Shutdown();
            play.Start();

            play.Run("button LoadGame", "button LoadSlotMM0");
            AwaitLoad(play);
            InteractiveEye eye = InteractiveEye.Instance;
            Assert.False(Play.Find("MainMenuCanvas").activeSelf);
            Assert.True(eye.IsWaitingForClick);
            Assert.Equal("point_window", eye.CurrentPointId);
            Assert.True(eye.GetComponent<SpriteRenderer>().enabled);
            // The eye must reappear at the same point it was waiting at, with the box hidden, and
            // clicking it must continue the story.
            Assert.Equal(Play.Find("point_window").transform.position.x, eye.transform.position.x);
            Assert.Equal(0f, Play.Find<CanvasGroup>("Line Presenter").alpha);

            play.ClickAt(eye.transform.position);
            play.Run("frames 2");
            Assert.Equal("Дмитрий: Показалось.", play.Line);
        }
    }

    [Fact]
    public void LoadingAnEmptySlotChangesNothing()
    {
        using (Play play = new Play())
        {
            // Slot 3 was never written. Loading it must leave the menu, the frozen time and the
            // idle runner just as they were.
            play.Run("button LoadGame", "button LoadSlotMM3", "frames 30");
            Assert.True(Play.Find("MainMenuCanvas").activeSelf);
            Assert.True(Play.Find("LoadMenuPanelMM").activeSelf);
            Assert.Equal(0f, Time.timeScale);
            Assert.False(play.Runner.IsDialogueRunning);
            Assert.False(SaveSystem.IsFastForwarding);
        }
    }
}
