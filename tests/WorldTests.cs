/*
 * Checks the adventure mode: walking and the camera, checkpoints, gates held open with W, NPC
 * talk, clickable crows and boat, and the eye. PlayAdventure plays the adventure node to its end,
 * which the later gate and NPC tests build on. Some tests call Runner.Stop or
 * LocationManager.YarnGoTo instead, to reach a world state without the story.
 */
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class WorldTests
{
    /// <summary>
    /// Plays the adventure node through: the door checkpoint, the eye, the gate unlocked.
    /// </summary>
    private static void PlayAdventure(Play play)
    {
        play.Node("adventure");
        // Walking right for 60 frames reaches the door checkpoint, and Space then moves on to the
        // eye wait.
        play.Run("key Space", "hold D 60", "key Space", "frames 2");
        play.ClickAt(Play.Find("Eye").transform.position);
        play.Run("frames 2", "key Space", "key Space", "frames 2");
        Assert.False(play.Runner.IsDialogueRunning);
    }

    [Fact]
    public void TheHeroWalksAndTurnsTheCameraStopsAtTheWallAndMishaFollows()
    {
        using (Play play = new Play())
        {
            play.Node("adventure");
            Transform hero = Play.Find("Dmitriy").transform;
            Transform misha = Play.Find("Misha").transform;
            Transform cam = Camera.main.transform;

            // After 120 frames of holding D, the hero is expected between 9.5 and 10.1, facing
            // right, with the camera following past 5.
            play.Run("hold D 120");
            Assert.InRange(hero.position.x, 9.5f, 10.1f);
            Assert.False(hero.GetComponent<SpriteRenderer>().flipX);
            Assert.True(cam.position.x > 5f);

            play.Run("frames 300");
            // The camera's right bound is 17.5 minus 5 × 1920 / 1080 ≈ 8.611. The range allows
            // 0.01 below it and 0.001 above it.
            float maxX = 17.5f - 5f * 1920f / 1080f;
            Assert.InRange(cam.position.x, maxX - 0.01f, maxX + 0.001f);
            // After 300 idle frames, Misha must trail the hero by between 7.5 and 8 units.
            Assert.InRange(hero.position.x - misha.position.x, 7.5f, 8f);

            play.Run("hold A 30");
            Assert.True(hero.GetComponent<SpriteRenderer>().flipX);
            Assert.True(hero.position.x < 9.9f);
        }
    }

    [Fact]
    public void ACheckpointHoldsTheDialogueUntilReachedAndOneReachedEarlyPassesAtOnce()
    {
        using (Play play = new Play())
        {
            play.Node("adventure");
            // Space enters the wait. Thirty frames later the box is hidden and the line is empty,
            // because the dialogue is held.
            play.Run("key Space", "frames 30");
            Assert.True(CheckpointManager.Instance.IsWaitingForCheckpoint);
            Assert.Equal("", play.Line);
            Assert.Equal(0f, Play.Find<CanvasGroup>("Line Presenter").alpha);

            play.Run("hold D 60", "frames 2");
            Assert.False(CheckpointManager.Instance.IsWaitingForCheckpoint);
            Assert.Equal("Миша: В окне глаз! Кликни по нему.", play.Line);
            Assert.Equal(1f, Play.Find<CanvasGroup>("Line Presenter").alpha);
        }
        using (Play play = new Play())
        {
            play.Node("adventure");
            // In the second run the door is reached before the checkpoint is asked for, so the
            // Space that reaches it passes straight through to the next line.
            play.Run("hold D 60", "key Space");
            Assert.False(CheckpointManager.Instance.IsWaitingForCheckpoint);
            Assert.Equal("Миша: В окне глаз! Кликни по нему.", play.Line);
        }
    }

    [Fact]
    public void HoldingWInTheOpenGateFillsTheBarStartsItsNodeAndMovesTheHero()
    {
        using (Play play = new Play())
        {
            PlayAdventure(play);
            play.Run("hold D 100", "frames 20");
            Assert.True(Play.Find("Prompt_W").activeSelf);

            // After 30 frames of holding W the bar is about half full, so a full bar takes about
            // 60 frames.
            play.Run("hold W 30");
            Assert.InRange(Play.Find<Image>("Fill").fillAmount, 0.45f, 0.55f);

            // Forty more frames fill it. This starts the gate's node, locks to_5 again, switches
            // the active location and places the hero at that location's spawn.
            play.Run("hold W 40", "frames 2");
            Assert.True(play.Runner.IsDialogueRunning);
            Assert.Equal("arrive_5", play.Runner.CurrentNodeName);
            Assert.False(CheckpointManager.Instance.IsTransitionUnlocked("to_5"));
            Assert.Equal("5", LocationManager.Instance.CurrentLocation);
            Assert.True(Play.Find("Loc_5").activeSelf);
            Assert.False(Play.Find("Loc_home").activeSelf);
            Assert.Equal(Play.Find("Spawn_5").transform.position.x, Play.Find("Dmitriy").transform.position.x);
        }
    }

    [Fact]
    public void HoldingWInALockedGateDoesNothing()
    {
        using (Play play = new Play())
        {
            play.Node("adventure");
            // Stopping the runner skips the adventure node, so the gate is never unlocked. Holding
            // W must then show no prompt and leave the fill at 0.
            play.Runner.Stop();
            play.Run("hold D 170", "hold W 90");
            Assert.False(Play.Find("Prompt_W").activeSelf);
            Assert.Equal(0f, Play.Find<Image>("Fill").fillAmount);
            Assert.False(play.Runner.IsDialogueRunning);
        }
    }

    [Fact]
    public void NearTheNpcThePromptShowsAndEStartsItsNodeFacingEachOther()
    {
        using (Play play = new Play())
        {
            PlayAdventure(play);
            play.Run("hold D 40", "frames 2");
            Assert.True(Play.Find("Prompt_E").activeSelf);

            play.Run("key E");
            Assert.Equal("talk_npc", play.Runner.CurrentNodeName);
            Assert.False(Play.Find("Prompt_E").activeSelf);
            // After E, the NPC is flipped and the hero is not, so that the two face each other.
            Assert.True(Play.Find<SpriteRenderer>("NPC_Grandfather").flipX);
            Assert.False(Play.Find<SpriteRenderer>("Dmitriy").flipX);
        }
    }

    [Fact]
    public void CrowsFlyOffAndVanishAndTheBoatClickSetsCultActionAndStartsItsNode()
    {
        using (Play play = new Play())
        {
            play.Node("adventure");
            play.Runner.Stop();
            LocationManager.YarnGoTo("5");
            play.Run("hold D 60");
            GameObject crows = Play.Find("voroni");
            // In location 5, walking near the crows sets their Fly flag.
            Assert.True(crows.GetComponent<Animator>().GetBool("Fly"));

            play.Run("frames 130");
            // After 130 frames the crows object has been destroyed. Unity's equality operator then
            // reports it as null.
            Assert.True(crows == null);

            // The boat click sets the variable and starts its node within the same click, so it
            // needs no extra frames.
            play.ClickAt(Play.Find("Boat").transform.position);
            play.Runner.VariableStorage.TryGetValue("$cult_action", out string action);
            Assert.Equal("pray", action);
            Assert.Equal("Дмитрий: Помолимся перед дорогой.", play.Line);
        }
    }

    [Fact]
    public void CatchEyeShowsTheEyeAtItsPointAndHoldsUntilItIsClicked()
    {
        using (Play play = new Play())
        {
            play.Node("adventure");
            play.Run("key Space", "hold D 60", "key Space", "frames 2");
            InteractiveEye eye = InteractiveEye.Instance;
            Assert.True(eye.IsWaitingForClick);
            Assert.Equal(Play.Find("point_window").transform.position.x, eye.transform.position.x);
            Assert.True(eye.GetComponent<SpriteRenderer>().enabled);

            // A click two units to the right of the eye misses it, so the wait and the empty line
            // must both remain.
            play.ClickAt(eye.transform.position + new Vector3(2f, 0f, 0f));
            play.Run("frames 5");
            Assert.True(eye.IsWaitingForClick);
            Assert.Equal("", play.Line);

            // A click on the eye ends the wait at once: the sprite is hidden and the next line
            // shows.
            play.ClickAt(eye.transform.position);
            Assert.False(eye.IsWaitingForClick);
            Assert.False(eye.GetComponent<SpriteRenderer>().enabled);
            Assert.Equal("Дмитрий: Показалось.", play.Line);
        }
    }
}
