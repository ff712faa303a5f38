/*
 * Checks the game's sound, video, language and quit behaviour end to end through Play. Play boots
 * the game in a data folder of its own and feeds it typed commands such as key, button, slider,
 * frames, hold and click. Most tests jump to a story node with Play.Node, step frames, and then
 * read the live AudioSource, VideoPlayer and TextMeshPro objects, which are found by name.
 * Persistence is checked by calling EngineHost.Shutdown and then Play.Start on the same Play, so
 * the second boot reads what the first wrote into that folder.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Video;
using Xunit;

public class MediaTests
{
    [Fact]
    public void SettingsStopTimeAndTheSlidersChangePlayingSoundAtOnceAndAreKept()
    {
        using (Play play = new Play())
        {
            // The sounds node starts voice and effects together, so both sources are playing
            // before the settings are touched.
            play.Node("sounds");
            AudioSource music = Play.Find<AudioSource>("BGM_Player");
            AudioSource voice = Play.Find<AudioSource>("VoiceManager");
            AudioSource sfx = Play.Find<AudioSource>("SFX_Player");
            Assert.True(voice.isPlaying && sfx.isPlaying);

            // Escape opens the pause menu and its settings button opens the panel, and time must
            // stop while it is open.
            play.Run("key Escape", "button PauseSettings");
            Assert.True(Play.Find("SettingsPanel").activeSelf);
            Assert.Equal(0f, Time.timeScale);
            // The voice slider is expected to drive both the voice and the effects sources, which
            // is why sfx is also checked against 0.3.
            play.Run("slider MusicSlider 0.5", "slider VoiceSlider 0.3");
            Assert.Equal(0.5f, music.volume, 3);
            Assert.Equal(0.3f, voice.volume, 3);
            Assert.Equal(0.3f, sfx.volume, 3);

            play.Run("button SettingsBack");
            Assert.False(Play.Find("SettingsPanel").activeSelf);
            Assert.Equal(1f, Time.timeScale);

            // Shutting down and booting again in the same data folder stands in for a new start.
            // The slider values and the music volume must come back from what the first run wrote.
            EngineHost.Shutdown();
            play.Start();
            Assert.Equal(0.5f, Play.Find<UnityEngine.UI.Slider>("MusicSlider").value, 3);
            Assert.Equal(0.3f, Play.Find<UnityEngine.UI.Slider>("VoiceSlider").value, 3);
            Assert.Equal(0.5f, Play.Find<AudioSource>("BGM_Player").volume, 3);
        }
    }

    [Fact]
    public void TheLanguageIsKeptForTheNextStart()
    {
        using (Play play = new Play())
        {
            // The language is chosen on the main-menu settings before any game starts. After the
            // restart, both the menu button text and the first story line must be in English.
            play.Run("button Settings", "button EN");
            EngineHost.Shutdown();
            play.Start();
            Assert.Equal("New Game", Play.Find("NewGame").GetComponentInChildren<TextMeshProUGUI>().text);
            // Sixty frames covers the New Game fade, which MenuTests shows takes between 10 and 30
            // frames, plus the first line appearing.
            play.Run("button NewGame", "frames 60");
            Assert.Equal("Dmitriy: It snowed again last night.", play.Line);
        }
    }

    [Fact]
    public void MusicPlaysAtBaseTimesSliderAndTheSameClipOnlyChangesVolume()
    {
        using (Play play = new Play())
        {
            play.Node("start");
            play.Run("frames 30");
            AudioSource music = Play.Find<AudioSource>("BGM_Player");
            Assert.Equal("winter_theme", music.clip.name);
            // The expected volume is written as a product of two factors, here 0.8 × 0.25 = 0.2,
            // and compared to three decimal places.
            Assert.Equal(0.8f * 0.25f, music.volume, 3);

            // The media node is started directly, while the same music clip is still playing.
            play.Runner.StartDialogue("media");
            play.Run("frames 30");
            float time = music.time;
            // After two advances the volume changes to 0.5 × 0.25 = 0.125. The clip must keep
            // playing and its time must keep growing, so the music was not restarted.
            play.Run("key Space", "key Space");
            Assert.Equal(0.5f * 0.25f, music.volume, 3);
            Assert.True(music.isPlaying);
            Assert.True(music.time > time);

            // In the ending node, one advance after two frames must stop the music altogether.
            play.Runner.StartDialogue("ending");
            play.Run("frames 2", "key Space");
            Assert.False(music.isPlaying);
        }
    }

    [Fact]
    public void VoiceRevealsItsLineInStepAdvancesAtTheEndAndSpaceSkipsIt()
    {
        using (Play play = new Play())
        {
            play.Node("sounds");
            AudioSource voice = Play.Find<AudioSource>("VoiceManager");
            Assert.Equal("dmitriy_knock", voice.clip.name);
            Assert.True(Play.Find<AudioSource>("SFX_Player").isPlaying);
            TextMeshProUGUI text = Play.Find<TextMeshProUGUI>("Text");

            // The voice reveal is paced to the clip. After 58 frames, about half the characters
            // are visible, with two characters of slack either way.
            play.Run("frames 58");
            Assert.InRange(text.maxVisibleCharacters, text.text.Length / 2 - 2, text.text.Length / 2 + 2);
            // Eighty more frames carry past the end of the clip. The line must then have advanced
            // by itself and the voice must have stopped.
            play.Run("frames 80");
            Assert.Equal("Миша: Это ветер. Нажми любую клавишу.", play.Line);
            Assert.False(voice.isPlaying);
        }
        using (Play play = new Play())
        {
            play.Node("sounds");
            // A second, fresh run checks skipping. Space after only 10 frames must stop the voice
            // and move to the same next line that the first run reached by waiting.
            play.Run("frames 10", "key Space");
            Assert.False(Play.Find<AudioSource>("VoiceManager").isPlaying);
            Assert.Equal("Миша: Это ветер. Нажми любую клавишу.", play.Line);
        }
    }

    [Fact]
    public void VideosPlayOnceLoopAndStop()
    {
        using (Play play = new Play())
        {
            play.Node("media");
            GameObject panel = Play.Find("VideoPanel");
            VideoPlayer video = panel.GetComponent<VideoPlayer>();
            Assert.True(panel.activeSelf && video.isPlaying);
            Assert.Equal("snow_intro", video.clip.name);
            // The intro clip does not loop. After 185 frames it has ended and its panel is hidden
            // again.
            play.Run("frames 185");
            Assert.False(panel.activeSelf);

            // Advancing starts the looping clip. Checking after 200 frames shows that it is still
            // playing past the point where the first clip ended.
            play.Run("key Space", "frames 200");
            Assert.True(panel.activeSelf && video.isPlaying && video.isLooping);
            Assert.Equal("fire_loop", video.clip.name);

            // The next advance must both hide the panel and stop the looping player.
            play.Run("key Space");
            Assert.False(panel.activeSelf);
            Assert.False(video.isPlaying);
        }
    }

    [Fact]
    public void TheEndingPlaysItsVideoWaitsForAClickAndReloadsTheMenu()
    {
        using (Play play = new Play())
        {
            play.Node("ending");
            // One advance and two frames bring up the ending video over the dialogue.
            play.Run("key Space", "frames 2");
            GameObject video = Play.Find("EndingVideo");
            Assert.True(video.activeSelf && video.GetComponent<VideoPlayer>().isPlaying);

            // When the video ends it hides itself, but the dialogue stays running and waits for
            // input.
            play.Run("frames 140");
            Assert.False(video.activeSelf);
            Assert.True(play.Runner.IsDialogueRunning);

            // A click at any screen point ends the story. The main menu returns with time stopped
            // and the menu music playing.
            play.Run("click 100 100", "frames 2");
            Assert.True(Play.Find("MainMenuCanvas").activeSelf);
            Assert.False(play.Runner.IsDialogueRunning);
            Assert.Equal(0f, Time.timeScale);
            Assert.Equal("menu_theme", Play.Find<AudioSource>("BGM_Player").clip.name);
        }
    }

    [Fact]
    public void FootstepsFollowTheLocationsSurface()
    {
        using (Play play = new Play())
        {
            play.Node("adventure");
            play.Run("hold D 30");
            Assert.Contains(Play.Find("Footsteps_AudioSources").GetComponents<AudioSource>(), s => s.isPlaying && s.clip.name == "footsteps_wood");

            // YarnGoTo is called directly to switch location. Ten frames let the switch settle
            // before walking again.
            LocationManager.YarnGoTo("5");
            play.Run("frames 10", "hold D 30");
            Assert.Contains(Play.Find("Footsteps_AudioSources").GetComponents<AudioSource>(), s => s.isPlaying && s.clip.name == "footsteps_snow");
        }
    }

    [Fact]
    public void QuitEndsTheProgram()
    {
        using (Play play = new Play())
        {
            // The run is expected to report false for the quit button, and the host must record
            // the quit request.
            Assert.False(play.Run("button Quit"));
            Assert.True(EngineHost.QuitRequested);
        }
    }
}
