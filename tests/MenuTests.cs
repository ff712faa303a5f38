/*
 * Checks the main menu as the game boots into it, and both of its paths into play: New Game and
 * the load panel. Each test gets a fresh boot through Play, and the tests read menu objects by
 * name after stepping frames.
 */
using UnityEngine;
using Xunit;

public class MenuTests
{
    [Fact]
    public void StartShowsTheMenuWithTimeStoppedAndMenuMusic()
    {
        using (Play play = new Play())
        {
            // With timeScale at 0, Time.time must not advance over the 30 frames, so it is
            // compared with its value at boot.
            float bootTime = Time.time;
            play.Run("frames 30");

            Assert.True(Play.Find("MainMenuCanvas").activeInHierarchy);
            Assert.Equal(0f, Time.timeScale);
            Assert.Equal(bootTime, Time.time);
            AudioSource music = Play.Find<AudioSource>("BGM_Player");
            Assert.Equal("menu_theme", music.clip.name);
            Assert.True(music.isPlaying);
            Assert.Equal(0.25f, music.volume, 3);
        }
    }

    [Fact]
    public void NewGameFadesToBlackThenHidesTheMenuAndRunsStart()
    {
        using (Play play = new Play())
        {
            // Ten frames into the fade, the panel's alpha is partly opaque. The menu is still
            // shown and no dialogue has started yet.
            play.Run("button NewGame", "frames 10");
            float alpha = Play.Find<UnityEngine.UI.Image>("FadePanel").color.a;
            Assert.InRange(alpha, 0.1f, 0.9f);
            Assert.True(Play.Find("MainMenuCanvas").activeSelf);
            Assert.False(play.Runner.IsDialogueRunning);

            // Twenty more frames finish the fade. Only then is the menu hidden, time resumed and
            // the start node begun.
            play.Run("frames 20");

            Assert.False(Play.Find("MainMenuCanvas").activeSelf);
            Assert.Equal(1f, Time.timeScale);
            Assert.True(play.Runner.IsDialogueRunning);
            Assert.Equal("start", play.Runner.CurrentNodeName);
        }
    }

    [Fact]
    public void LoadGameOpensTheLoadPanelAndBackClosesIt()
    {
        using (Play play = new Play())
        {
            play.Run("button LoadGame");
            Assert.True(Play.Find("LoadMenuPanelMM").activeSelf);
            Assert.False(Play.Find("ButtonsPanel").activeSelf);

            // Back must restore the button panel and keep the menu background visible.
            play.Run("button BackMM");
            Assert.False(Play.Find("LoadMenuPanelMM").activeSelf);
            Assert.True(Play.Find("ButtonsPanel").activeSelf);
            Assert.True(Play.Find("MenuBackground").activeSelf);
        }
    }
}
