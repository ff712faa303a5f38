/*
 * Plays the game through a Play harness and checks its dialogue from the outside. Each test opens
 * a Play in a using block and feeds it steps given as strings, such as "button NewGame", "key
 * Space" or "frames 60", or starts a node directly. It then asserts on the shown line, scene
 * objects, the log, stored variables and the runner's state. Order matters: a key only moves on a
 * line that is waiting, and the frame counts give commands such as fades time to finish.
 */
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class DialogueTests
{
    [Fact]
    public void LinesShowInTheBoxAdvanceOnSpaceEnterOrClickAndTheBoxHidesAfterwards()
    {
        using (Play play = new Play())
        {
            play.Run("button NewGame", "frames 60");
            // The first line of the story should be on screen once New Game has had 60 frames, and
            // a canvas group alpha of 1 means the box is visible.
            Assert.Equal("Дмитрий: Ночью снова шёл снег.", play.Line);
            Assert.Equal(1f, Play.Find<CanvasGroup>("Line Presenter").alpha);

            play.Run("key Space");
            Assert.Equal("Дмитрий: Двор замело до самого крыльца.", play.Line);
            play.Run("key Return");
            Assert.Equal("Дмитрий: Пора за работу.", play.Line);

            // StartDialogue stops the dialogue still running from start before it runs choice, so
            // the rest of start never shows.
            play.Runner.StartDialogue("choice");
            play.Run("frames 2", "click 100 100", "frames 2");
            // After the click the runner must have finished; Finish empties the line text, and the
            // box's alpha is expected back at 0.
            Assert.False(play.Runner.IsDialogueRunning);
            Assert.Equal("", play.Line);
            Assert.Equal(0f, Play.Find<CanvasGroup>("Line Presenter").alpha);
        }
    }

    [Fact]
    public void SceneCommandsSetBackgroundPortraitAndObjects()
    {
        using (Play play = new Play())
        {
            play.Node("start");
            play.Run("frames 30");
            Assert.Equal("yard", Play.Find<Image>("SceneBackground").sprite.name);
            GameObject portrait = Play.Find("CharactersDisplay");
            Assert.True(portrait.activeSelf);
            Assert.Equal("dmitriy", portrait.GetComponent<Image>().sprite.name);
            // The y position is sampled and checked again three frames later, so the portrait must
            // be moving, not just placed.
            float y = portrait.transform.position.y;
            play.Run("frames 3");
            Assert.NotEqual(y, portrait.transform.position.y);

            // Three Space presses take the node past the point where the portrait hides and the
            // music, sound and show/hide commands write their log entries; Snowman must end up
            // inactive.
            play.Run("key Space", "key Space", "key Space");
            Assert.False(portrait.activeSelf);
            Assert.Contains("[music] winter_theme", play.Log);
            Assert.Contains("[sfx] door_creak", play.Log);
            Assert.Contains("[show] snowflakes", play.Log);
            Assert.Contains("[hide] snowflakes", play.Log);
            Assert.False(Play.Find("Snowman").activeSelf);
        }
    }

    [Fact]
    public void FadesHoldTheDialogueUntilTheyEnd()
    {
        using (Play play = new Play())
        {
            play.Node("start");
            Image fade = Play.Find<Image>("FadePanel");
            // Straight after the node starts, the fade panel is still mostly opaque and no line is
            // shown, because a handler that returns an IEnumerator or Coroutine holds the runner
            // until it ends.
            Assert.True(fade.color.a > 0.5f);
            Assert.Equal("", play.Line);

            play.Run("frames 30");
            Assert.Equal(0f, fade.color.a);
            Assert.Equal("Дмитрий: Ночью снова шёл снег.", play.Line);
        }
    }

    [Fact]
    public void ShakeScreenShakesCameraAndBackgroundForItsDurationThenPutsThemBack()
    {
        using (Play play = new Play())
        {
            play.Node("sounds");
            Transform cam = Camera.main.transform;
            Transform background = Play.Find("SceneBackground").transform;
            Vector3 camStart = cam.localPosition;
            // The first Space reaches the shake. Ten frames later the camera and background are
            // off their start x while the next line is already shown, so the shake does not hold
            // the dialogue.
            play.Run("key Space", "frames 10");
            Assert.Equal("Миша: Это ветер. Нажми любую клавишу.", play.Line);
            Assert.NotEqual(camStart.x, cam.localPosition.x);
            Assert.NotEqual(0f, background.localPosition.x);

            play.Run("frames 25");
            // After 25 more frames both must be back exactly where they started.
            Assert.Equal(camStart.x, cam.localPosition.x);
            Assert.Equal(0f, background.localPosition.x);
        }
    }

    [Fact]
    public void WaitForInputHoldsTheDialogueUntilAKey()
    {
        using (Play play = new Play())
        {
            play.Node("sounds");
            play.Run("key Space", "frames 2", "key Space", "frames 30");
            Image fade = Play.Find<Image>("FadePanel");
            // After 30 frames the fade is clear but the dialogue is still running, waiting for
            // input; only the Return press lets it go on, and a new fade then begins.
            Assert.Equal(0f, fade.color.a);
            Assert.True(play.Runner.IsDialogueRunning);

            play.Run("key Return", "frames 10");
            Assert.True(fade.color.a > 0f);
        }
    }

    [Fact]
    public void WorldCommandsSwitchModeHeroCompanionAndMovement()
    {
        using (Play play = new Play())
        {
            play.Node("adventure");
            Assert.True(Play.Find("AdventureWorld").activeSelf);
            Assert.False(Play.Find("SceneBackground").activeSelf);
            Assert.True(Play.Find<PlayerController>("Dmitriy").enabled);
            Assert.True(Play.Find("Misha").activeSelf);
            Assert.True(Play.Find<CompanionController>("Misha").enabled);

            // talk_npc swaps the hero for a copy named Dmitriy (1) with its controller off. The
            // next Space brings the hero back enabled, flipped and at x 2, while Misha stays
            // unflipped.
            play.Runner.StartDialogue("talk_npc");
            play.Run("frames 2", "key Space", "key Space", "key Space");
            Assert.True(Play.Find("Dmitriy (1)").activeSelf);
            Assert.False(Play.Find("Dmitriy").activeSelf);
            Assert.False(Play.Find<PlayerController>("Dmitriy (1)").enabled);

            play.Run("key Space");
            PlayerController hero = Play.Find<PlayerController>("Dmitriy");
            Assert.True(hero.gameObject.activeSelf);
            Assert.True(hero.enabled);
            Assert.True(hero.spriteRenderer.flipX);
            Assert.Equal(2f, hero.transform.position.x);
            Assert.False(Play.Find<SpriteRenderer>("Misha").flipX);

            // boat leaves the adventure world for Loc_home and goes on to the ending node, which
            // CurrentNodeName shows.
            play.Runner.StartDialogue("boat");
            play.Run("frames 2", "key Space");
            Assert.False(Play.Find("AdventureWorld").activeSelf);
            Assert.True(Play.Find("Loc_home").activeSelf);
            Assert.Equal("ending", play.Runner.CurrentNodeName);
        }
    }

    [Fact]
    public void ChoiceButtonsSetTheVariableThatPicksTheBranch()
    {
        // Each button must close the choice panel and set $path_day1, and that value picks the
        // branch line that follows; Footprints is shown only for the forest path.
        Assert.Equal("Дмитрий: Значит, в лес.", Choose("ChoiceForest", true));
        Assert.Equal("Дмитрий: Значит, к реке.", Choose("ChoiceRiver", false));
    }

    private static string Choose(string button, bool footprints)
    {
        using (Play play = new Play())
        {
            play.Node("choice");
            play.Run("key Space", "frames 2");
            Assert.True(Play.Find("Choice_Path").activeSelf);

            play.Run("button " + button);
            Assert.False(Play.Find("Choice_Path").activeSelf);
            Assert.Equal(footprints, Play.Find("Footprints").activeSelf);
            // TryGetValue<string> succeeds only if the value was stored as a string; otherwise
            // value stays null and the equality check fails.
            play.Runner.VariableStorage.TryGetValue("$path_day1", out string value);
            Assert.Equal(button == "ChoiceForest" ? "forest" : "river", value);
            return play.Line;
        }
    }

    [Fact]
    public void EnglishRelabelsTheMenusAndSwitchesTheFollowingLines()
    {
        using (Play play = new Play())
        {
            // Switching to English must relabel the menu buttons, change the slot word and store
            // "en" under Yarn.Language in PlayerPrefs; a story started afterwards shows the
            // English line.
            play.Run("button Settings", "button EN", "button SettingsBack");
            Assert.Equal("New Game", Play.Find("NewGame").GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
            Assert.Equal("QSave", Play.Find("QSave").GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
            Assert.Equal("Slot", LanguageManager.slotWord);
            Assert.Equal("en", PlayerPrefs.GetString("Yarn.Language"));

            play.Run("button NewGame", "frames 60");
            Assert.Equal("Dmitriy: It snowed again last night.", play.Line);
        }
    }
}
