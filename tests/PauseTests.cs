/*
 * Checks the pause menu. Escape must freeze time, audio, video and dialogue input, and a second
 * Escape must restore all of them. Resuming must not re-show a dialogue box that a checkpoint wait
 * had hidden. Escape is ignored while the main menu is up.
 */
using UnityEngine;
using UnityEngine.Video;
using Xunit;

public class PauseTests
{
    [Fact]
    public void EscapePausesEverythingAndEscapeResumes()
    {
        using (Play play = new Play())
        {
            play.Node("media");
            // The current line is kept so the test can show that Space, pressed while paused, does
            // not advance the dialogue.
            string line = play.Line;
            VideoPlayer video = Play.Find<VideoPlayer>("VideoPanel");
            Assert.True(video.isPlaying);

            // Space and five frames are sent after the pause, to check that input is blocked and
            // that the video holds still.
            play.Run("key Escape", "key Space", "frames 5");

            Assert.True(PauseManager.isPaused);
            Assert.True(PauseManager.IsInputBlocked);
            Assert.True(Play.Find("PausePanel").activeSelf);
            Assert.Equal(0f, Time.timeScale);
            Assert.True(AudioListener.pause);
            Assert.Equal(0f, Play.Find<CanvasGroup>("Line Presenter").alpha);
            Assert.False(Play.Find("Line Advancer").activeSelf);
            Assert.False(video.isPlaying);
            Assert.Equal(line, play.Line);

            play.Run("key Escape");

            Assert.False(PauseManager.isPaused);
            Assert.False(Play.Find("PausePanel").activeSelf);
            Assert.Equal(1f, Time.timeScale);
            Assert.False(AudioListener.pause);
            Assert.Equal(1f, Play.Find<CanvasGroup>("Line Presenter").alpha);
            Assert.True(Play.Find("Line Advancer").activeSelf);
            Assert.True(video.isPlaying);
        }
    }

    [Fact]
    public void ResumingDuringACheckpointWaitKeepsTheBoxHidden()
    {
        using (Play play = new Play())
        {
            play.Node("adventure");
            // Space enters the checkpoint wait, which hides the box. The pause and resume that
            // follow must leave it hidden, not bring back alpha 1.
            play.Run("key Space", "frames 2", "key Escape", "key Escape");
            Assert.False(PauseManager.isPaused);
            Assert.Equal(0f, Play.Find<CanvasGroup>("Line Presenter").alpha);
            Assert.False(Play.Find("Line Advancer").activeSelf);
        }
    }

    [Fact]
    public void ResumeButtonResumesAndEscapeDoesNothingBehindTheMainMenu()
    {
        using (Play play = new Play())
        {
            // Before Node is called, the game is still at the main menu, where Escape must not
            // pause.
            play.Run("key Escape");
            Assert.False(PauseManager.isPaused);

            play.Node("start");
            // The Resume button must end the pause just as a second Escape does.
            play.Run("key Escape", "button Resume");
            Assert.False(PauseManager.isPaused);
            Assert.Equal(1f, Time.timeScale);
        }
    }
}
