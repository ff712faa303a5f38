/*
 * Builds in code the whole game scene that the game's scripts expect, then boots the engine on it.
 * Boot stores the story path, boots EngineHost with the Resources folder and the game's assembly,
 * registers Build under SceneName, loads that scene and runs one frame. Build creates each object
 * through the Make helpers, so x and y are always world coordinates. It hands references to
 * components through public fields, and through Serialize for private ones. Lookups elsewhere
 * depend on the object names it chooses: the Program commands, PauseManager's search for the line
 * text, and the eye's spawn ids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.Video;
using Yarn.Unity;

/// <summary>
/// The host's part: builds in code the scene that the game's scripts expect, under the names they look
/// up, with every component wired as the scene file would wire it, and boots the engine on it.
/// </summary>
public static class GameScene
{
    /// <summary>
    /// The same name is registered for Build and given to DemoEndingCommands as its main menu
    /// scene, so a return to the menu loads this built scene again.
    /// </summary>
    public const string SceneName = "MainMenu";

    /// <summary>
    /// Written by Boot and read by Build, so it must be set before the scene is loaded.
    /// </summary>
    private static string storyPath;

    public static void Boot(string story, string persistentDataPath)
    {
        // Resolved against the current directory at boot, so a relative story path keeps naming
        // the same file whenever Build runs.
        storyPath = Path.GetFullPath(story);
        // The only resource folder is Resources beside the executable, which is where the
        // background sprites in Build are loaded from; the game's assembly is found through
        // SaveSystem.
        EngineHost.Boot(persistentDataPath, new[] { Path.Combine(AppContext.BaseDirectory, "Resources") }, typeof(SaveSystem).Assembly);
        // The scene is registered first so that LoadScene can find Build under that name.
        EngineHost.RegisterScene(SceneName, Build);
        EngineHost.LoadScene(SceneName);
        EngineHost.Frame();
    }

    private static void Build()
    {
        // The y given here is overwritten two lines below; z = -10 puts the camera in front of the
        // z = 0 plane that Make places every other object on.
        GameObject cameraObject = Make("Main Camera", null, 0f, 2f);
        // The MainCamera tag is what lets Camera.main find this camera, which Commands.Describe
        // needs to turn collider positions into click coordinates.
        cameraObject.tag = "MainCamera";
        cameraObject.transform.position = new Vector3(0f, 2f, -10f);
        cameraObject.AddComponent<Camera>();
        CameraFollow cameraFollow = cameraObject.AddComponent<CameraFollow>();

        // Dialogue
        GameObject dialogueSystem = Make("Dialogue System");
        DialogueRunner runner = dialogueSystem.AddComponent<DialogueRunner>();
        // The runner reads its Yarn story from the path that Boot stored.
        runner.yarnScriptPath = storyPath;
        runner.lineProvider = dialogueSystem.AddComponent<LineProviderBehaviour>();
        GameObject presenterObject = Make("Line Presenter", dialogueSystem.transform);
        // Alpha 0 keeps the line presenter invisible until dialogue shows it.
        presenterObject.AddComponent<CanvasGroup>().alpha = 0f;
        LinePresenter presenter = presenterObject.AddComponent<LinePresenter>();
        // The label must stay under the presenter object: PauseManager.IsLineOnScreen searches the
        // TextMeshProUGUI children of SaveSystem.linePresenter, which is this object, to decide
        // whether the dialogue box comes back after a pause.
        presenter.lineText = Make("Text", presenterObject.transform).AddComponent<TextMeshProUGUI>();
        GameObject advancerObject = Make("Line Advancer", dialogueSystem.transform);
        LineAdvancer advancer = advancerObject.AddComponent<LineAdvancer>();
        advancer.runner = runner;
        // A persistent listener, as a scene file would store it, so that the typed command "button
        // Line Advancer" advances the dialogue through onClick.
        advancerObject.AddComponent<Button>().onClick.AddPersistentListener(advancer.RequestNextLine);

        GameObject voiceObject = Make("VoiceManager");
        voiceObject.AddComponent<AudioSource>();
        VoiceManager voice = voiceObject.AddComponent<VoiceManager>();
        // These strings must match VoiceManager's private field names exactly; otherwise GetField
        // gives null and Serialize throws.
        Serialize(voice, "textComponent", presenter.lineText);
        Serialize(voice, "linePresenterObject", presenterObject);
        Serialize(voice, "lineAdvancerObject", advancerObject);

        // Characters
        GameObject heros = Make("Heros");
        // Only this hero starts active; the second, inactive one is listed next to it in
        // WorldManager.allHeroes.
        PlayerController dmitriy = MakeHero("Dmitriy", heros.transform, true);
        PlayerController dmitriyWinter = MakeHero("Dmitriy (1)", heros.transform, false);
        GameObject companions = Make("Companions");
        // Misha starts inactive, at x = -8 inside the home walls.
        GameObject mishaObject = Make("Misha", companions.transform, -8f, 0f, false);
        mishaObject.AddComponent<SpriteRenderer>();
        mishaObject.AddComponent<Animator>();
        mishaObject.AddComponent<Rigidbody2D>();
        CompanionController misha = mishaObject.AddComponent<CompanionController>();

        // Locations
        GameObject adventureWorld = Make("AdventureWorld");
        // Home sits around the origin, with walls at x = -10 and x = 18; the river location is
        // built from x = 90 to 130, so the two never overlap.
        GameObject home = Make("Loc_home", adventureWorld.transform);
        MakeCollider("LeftWall", home.transform, -10f, 0f, 1f, 10f, false);
        MakeCollider("RightWall", home.transform, 18f, 0f, 1f, 10f, false);
        Transform spawnHome = Make("Spawn_home", home.transform).transform;
        Make("Snowman", home.transform, -4f, 0f).AddComponent<SpriteRenderer>();
        GameObject footprints = Make("Footprints", home.transform, 2f, -1f, false);
        footprints.AddComponent<SpriteRenderer>();
        MakeCollider("trigger_door", home.transform, 4f, 0f, 1f, 4f, true).AddComponent<CheckpointTrigger>().checkpointName = "home_door";
        // Its name is the id the eye uses for this spawn point.
        Transform pointWindow = Make("point_window", home.transform, 6f, 3f).transform;

        GameObject npcObject = MakeCollider("NPC_Grandfather", home.transform, 9f, 0f, 3f, 4f, true);
        npcObject.AddComponent<SpriteRenderer>();
        NPCInteractable npc = npcObject.AddComponent<NPCInteractable>();
        npc.yarnNodeName = "talk_npc";
        // The prompt starts hidden, 2.5 units above the NPC.
        npc.interactPrompt = Make("Prompt_E", npcObject.transform, 9f, 2.5f, false);

        LocationTransitionTrigger gate = MakeCollider("Go_to_5", home.transform, 14f, 0f, 2f, 4f, true).AddComponent<LocationTransitionTrigger>();
        gate.transitionID = "to_5";
        // The location name "5" must match the name of the LocationManager entry for the river.
        gate.targetLocationName = "5";
        gate.nextYarnNode = "arrive_5";
        gate.promptVisual = Make("Prompt_W", gate.transform, 14f, 2.5f, false);
        // The fill Image sits at the same world point as the prompt; Commands.Describe shows its
        // fill only while fillAmount is below 1.
        gate.progressFillImage = Make("Fill", gate.promptVisual.transform, 14f, 2.5f).AddComponent<Image>();

        GameObject river = Make("Loc_5", adventureWorld.transform);
        MakeCollider("LeftWall", river.transform, 90f, 0f, 1f, 10f, false);
        MakeCollider("RightWall", river.transform, 130f, 0f, 1f, 10f, false);
        Transform spawnRiver = Make("Spawn_5", river.transform, 100f, 0f).transform;
        GameObject crows = Make("voroni", river.transform, 107f, 2f);
        crows.AddComponent<SpriteRenderer>();
        crows.AddComponent<Animator>();
        // The trigger, at x = 106, is one unit left of the crows it controls.
        CrowTrigger crowTrigger = MakeCollider("trigger_crows", river.transform, 106f, 0f, 2f, 4f, true).AddComponent<CrowTrigger>();
        crowTrigger.crowObject = crows;
        // A solid collider, not a trigger, lying just under the ground line at y = -0.5.
        GameObject boatObject = MakeCollider("Boat", river.transform, 112f, -0.5f, 3f, 1f, false);
        boatObject.AddComponent<SpriteRenderer>();
        BoatClick boat = boatObject.AddComponent<BoatClick>();
        boat.targetNodeName = "boat";
        boat.cultActionValue = "pray";
        Transform pointBoat = Make("point_boat", river.transform, 112f, 3f).transform;
        MakeCollider("trigger_half", river.transform, 116f, 0f, 1f, 4f, true).AddComponent<CheckpointTrigger>().checkpointName = "Loc_5_Half";

        // Visual novel layer
        GameObject sceneBackground = Make("SceneBackground");
        Image backgroundImage = sceneBackground.AddComponent<Image>();
        Image portrait = Make("CharactersDisplay").AddComponent<Image>();
        GameObject fadeCanvas = Make("FadeCanvas");
        FadeManager fade = fadeCanvas.AddComponent<FadeManager>();
        fade.fadePanel = Make("FadePanel", fadeCanvas.transform).AddComponent<Image>();
        // Transparent black, so the fade panel is invisible until a fade raises alpha.
        fade.fadePanel.color = new Color(0f, 0f, 0f, 0f);
        // With raycastTarget off, the panel does not catch UI clicks while it is clear.
        fade.fadePanel.raycastTarget = false;
        GameObject videoPanel = Make("VideoPanel");
        VideoPlayer videoPlayer = videoPanel.AddComponent<VideoPlayer>();

        // The ending video object starts inactive.
        GameObject endingVideo = Make("EndingVideo", null, 0f, 0f, false);
        VideoPlayer endingPlayer = endingVideo.AddComponent<VideoPlayer>();
        DemoEndingCommands ending = Make("DemoEnding").AddComponent<DemoEndingCommands>();
        ending.videoPlayer = endingPlayer;
        ending.mainMenuSceneName = SceneName;

        // Kept as a root object, with no parent: the Transform stub does not combine a parent's
        // rotation, and only root objects are rotated correctly there.
        GameObject eyeObject = Make("Eye", null, 0f, 0f);
        eyeObject.AddComponent<SpriteRenderer>();
        eyeObject.AddComponent<BoxCollider2D>();
        InteractiveEye eye = eyeObject.AddComponent<InteractiveEye>();
        // Each id is the name of the marker object it points to.
        eye.spawnPoints = new[]
        {
            new EyeSpawnPoint { id = "point_window", pointTransform = pointWindow },
            new EyeSpawnPoint { id = "point_boat", pointTransform = pointBoat }
        };

        // The choice panel starts hidden under its own ChoiceCanvas.
        GameObject choicePanel = Make("Choice_Path", Make("ChoiceCanvas").transform, 0f, 0f, false);
        // Choosing "forest" shows the footprints and choosing "river" hides them; both write their
        // value into path_day1 through MakeChoice.
        MakeChoice("ChoiceForest", choicePanel.transform, "forest", new[] { footprints }, new GameObject[0]);
        MakeChoice("ChoiceRiver", choicePanel.transform, "river", new GameObject[0], new[] { footprints });

        // Managers
        GameObject managers = Make("GameManager");
        WorldManager world = managers.AddComponent<WorldManager>();
        LocationManager locations = managers.AddComponent<LocationManager>();
        CheckpointManager checkpoints = managers.AddComponent<CheckpointManager>();
        managers.AddComponent<FootstepManager>();
        VideoManager video = managers.AddComponent<VideoManager>();
        BackgroundManager backgrounds = managers.AddComponent<BackgroundManager>();
        SceneCharacterManager characters = managers.AddComponent<SceneCharacterManager>();
        VisualChoicePanel choices = managers.AddComponent<VisualChoicePanel>();
        MainMenuController mainMenu = managers.AddComponent<MainMenuController>();
        SettingsManager settings = managers.AddComponent<SettingsManager>();
        LanguageManager language = managers.AddComponent<LanguageManager>();
        PauseManager pause = managers.AddComponent<PauseManager>();
        SaveSystem save = managers.AddComponent<SaveSystem>();

        world.vnBackground = sceneBackground;
        world.adventureWorld = adventureWorld;
        world.playerController = dmitriy;
        world.allCompanions = new[] { misha };
        world.cameraFollow = cameraFollow;
        // Stored as GameObjects, while playerController holds the component of the active hero
        // only.
        world.allHeroes = new[] { dmitriy.gameObject, dmitriyWinter.gameObject };
        // Both locations use Dmitriy as their default hero; each spawn point is the marker built
        // inside its location.
        locations.locations = new List<LocationManager.LocationEntry>
        {
            new LocationManager.LocationEntry { name = "home", root = home, heroSpawn = spawnHome, defaultHero = dmitriy.gameObject },
            new LocationManager.LocationEntry { name = "5", root = river, heroSpawn = spawnRiver, defaultHero = dmitriy.gameObject }
        };
        checkpoints.dialogueRunner = runner;
        Serialize(video, "videoPlayer", videoPlayer);
        Serialize(video, "videoPanel", videoPanel);
        // Each entry is named after its sprite's file under Novel_backgrounds in the Resources
        // folder given at boot.
        foreach (string name in new[] { "yard", "house" })
        {
            backgrounds.backgrounds.Add(new BackgroundManager.NamedSprite { name = name, sprite = Resources.Load<Sprite>("Novel_backgrounds/" + name) });
        }
        backgrounds.sceneBackground = backgroundImage;
        characters.characterImage = portrait;
        choices.dialogueRunner = runner;
        choices.choicePanels = new List<GameObject> { choicePanel };

        // Main menu
        GameObject mainMenuCanvas = Make("MainMenuCanvas");
        GameObject menuBackground = Make("MenuBackground", mainMenuCanvas.transform);
        menuBackground.AddComponent<Image>();
        GameObject buttonsPanel = Make("ButtonsPanel", mainMenuCanvas.transform);
        // MakeButton returns each button's label, so LanguageManager gets the texts while the
        // buttons keep their click wiring.
        language.mainNewGame = MakeButton("NewGame", buttonsPanel.transform, mainMenu.NewGame);
        language.mainLoadGame = MakeButton("LoadGame", buttonsPanel.transform, mainMenu.OpenLoadMenu);
        language.mainSettings = MakeButton("Settings", buttonsPanel.transform, settings.OpenSettings);
        language.mainExit = MakeButton("Quit", buttonsPanel.transform, mainMenu.QuitGame);
        GameObject loadMenuMM = Make("LoadMenuPanelMM", mainMenuCanvas.transform);
        language.loadMenuTitle = MakeLabel("LoadTitleMM", loadMenuMM.transform);
        // One load button is made per slot, each calling LoadGame with its own slot index.
        MakeSlotButtons("LoadSlotMM", loadMenuMM.transform, save.LoadGame);
        TextMeshProUGUI backMM = MakeButton("BackMM", loadMenuMM.transform, mainMenu.CloseLoadMenu);
        mainMenu.mainMenuCanvas = mainMenuCanvas;
        mainMenu.background = menuBackground;
        mainMenu.buttonsPanel = buttonsPanel;
        mainMenu.loadMenuPanelMM = loadMenuMM;
        mainMenu.dialogueRunner = runner;

        // Pause menu, save and load panels, settings
        GameObject pauseCanvas = Make("PauseCanvas");
        pauseCanvas.AddComponent<PauseMenu>();
        // The pause, save, load and settings panels all start inactive.
        GameObject pausePanel = Make("PausePanel", pauseCanvas.transform, 0f, 0f, false);
        GameObject saveMenu = Make("SaveMenuPanel", pauseCanvas.transform, 0f, 0f, false);
        GameObject loadMenu = Make("LoadMenuPanel", pauseCanvas.transform, 0f, 0f, false);
        GameObject settingsPanel = Make("SettingsPanel", pauseCanvas.transform, 0f, 0f, false);
        language.pauseResume = MakeButton("Resume", pausePanel.transform, pause.Resume);
        // Save and Load open their panels directly, with no manager in between.
        language.pauseSave = MakeButton("Save", pausePanel.transform, () => saveMenu.SetActive(true));
        language.pauseLoad = MakeButton("Load", pausePanel.transform, () => loadMenu.SetActive(true));
        language.pauseSettings = MakeButton("PauseSettings", pausePanel.transform, settings.OpenSettings);
        language.pauseExit = MakeButton("PauseQuit", pausePanel.transform, mainMenu.QuitGame);
        language.saveMenuTitle = MakeLabel("SaveTitle", saveMenu.transform);
        MakeSlotButtons("SaveSlot", saveMenu.transform, slot => save.SaveGame(slot));
        TextMeshProUGUI saveBack = MakeButton("SaveBack", saveMenu.transform, () => saveMenu.SetActive(false));
        language.loadMenuTitle2 = MakeLabel("LoadTitle", loadMenu.transform);
        MakeSlotButtons("LoadSlot", loadMenu.transform, save.LoadGame);
        TextMeshProUGUI loadBack = MakeButton("LoadBack", loadMenu.transform, () => loadMenu.SetActive(false));
        language.labelSoundVol = MakeLabel("LabelMusic", settingsPanel.transform);
        settings.bgmSlider = Make("MusicSlider", settingsPanel.transform).AddComponent<Slider>();
        language.labelVoiceVol = MakeLabel("LabelVoice", settingsPanel.transform);
        settings.voiceSlider = Make("VoiceSlider", settingsPanel.transform).AddComponent<Slider>();
        // These labels get a fixed text here, unlike the others, which are handed to
        // LanguageManager.
        MakeButton("RU", settingsPanel.transform, language.SetRussian).text = "RU";
        MakeButton("EN", settingsPanel.transform, language.SetEnglish).text = "EN";
        TextMeshProUGUI settingsBack = MakeButton("SettingsBack", settingsPanel.transform, settings.CloseSettings);
        settings.settingsPanel = settingsPanel;
        language.backButtons = new[] { backMM, saveBack, loadBack, settingsBack };
        pause.pauseMenuUI = pausePanel;
        // While this canvas is active in the hierarchy, PauseManager ignores Escape.
        pause.mainMenuUI = mainMenuCanvas;

        GameObject quickBar = Make("QuickBar");
        language.btnQSave = MakeButton("QSave", quickBar.transform, save.QuickSave);
        language.btnQLoad = MakeButton("QLoad", quickBar.transform, save.QuickLoad);

        save.dialogueRunner = runner;
        save.mainMenuUI = mainMenuCanvas;
        save.saveMenuUI = saveMenu;
        save.loadMenuUI = loadMenu;
        save.pauseMenuUI = pausePanel;
        save.uiToHide = quickBar;
        // PauseManager reads this field to find the line text when it decides whether to show the
        // dialogue box on resume.
        save.linePresenter = presenterObject;
        save.lineAdvancer = advancerObject;
    }

    /// <summary>
    /// The parent is set first and the position second, so x and y stay world coordinates under any
    /// parent. For example, Prompt_E made at (9, 2.5) under the NPC at (9, 0) gets the local
    /// position (0, 2.5). The active state is set last.
    /// </summary>
    private static GameObject Make(string name, Transform parent = null, float x = 0f, float y = 0f, bool active = true)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent);
        go.transform.position = new Vector3(x, y, 0f);
        go.SetActive(active);
        return go;
    }

    /// <summary>
    /// Width and height are the box size in world units; trigger chooses an overlap trigger or a
    /// solid collider.
    /// </summary>
    private static GameObject MakeCollider(string name, Transform parent, float x, float y, float width, float height, bool trigger)
    {
        GameObject go = Make(name, parent, x, y);
        BoxCollider2D box = go.AddComponent<BoxCollider2D>();
        box.size = new Vector2(width, height);
        box.isTrigger = trigger;
        return go;
    }

    /// <summary>
    /// Every hero is a solid 1 by 2 box at its parent's origin, tagged Player. Its active state is
    /// set before the sprite, animator and body are added.
    /// </summary>
    private static PlayerController MakeHero(string name, Transform parent, bool active)
    {
        GameObject hero = MakeCollider(name, parent, 0f, 0f, 1f, 2f, false);
        hero.SetActive(active);
        hero.tag = "Player";
        hero.AddComponent<SpriteRenderer>();
        hero.AddComponent<Animator>();
        hero.AddComponent<Rigidbody2D>();
        return hero.AddComponent<PlayerController>();
    }

    private static TextMeshProUGUI MakeLabel(string name, Transform parent)
    {
        return Make(name, parent).AddComponent<TextMeshProUGUI>();
    }

    /// <summary>
    /// A button with its label under it; onClick is wired as a scene's persistent listener.
    /// </summary>
    private static TextMeshProUGUI MakeButton(string name, Transform parent, UnityAction onClick)
    {
        GameObject go = Make(name, parent);
        go.AddComponent<Button>().onClick.AddPersistentListener(onClick);
        // The label is a child named "Label", and it is what gets returned; the button itself is
        // found by its own name.
        return MakeLabel("Label", go.transform);
    }

    /// <summary>
    /// Buttons are named from 0 but labelled from 1: slot 0 of the main menu's load list is named
    /// LoadSlotMM0 and shows "1".
    /// </summary>
    private static void MakeSlotButtons(string prefix, Transform parent, Action<int> onClick)
    {
        for (int slot = 0; slot < SaveSystem.SlotCount; slot++)
        {
            // A C# for loop shares one variable across iterations, so without this copy every
            // lambda would read the final value, SlotCount.
            int chosen = slot;
            MakeButton(prefix + slot, parent, () => onClick(chosen)).text = (slot + 1).ToString();
        }
    }

    private static void MakeChoice(string name, Transform panel, string value, GameObject[] show, GameObject[] hide)
    {
        GameObject go = Make(name, panel);
        // The Button gets no listener here.
        go.AddComponent<Button>();
        MakeLabel("Label", go.transform).text = value;
        VisualChoiceButton choice = go.AddComponent<VisualChoiceButton>();
        // Both choices continue at the same node; only the value written to path_day1 and the
        // objects shown or hidden differ.
        choice.targetNode = "after_choice";
        choice.variableName = "path_day1";
        choice.variableValue = value;
        choice.objectsToShow = show;
        choice.objectsToHide = hide;
    }

    /// <summary>
    /// Sets a [SerializeField] private field, as Unity's serializer does when it loads a scene.
    /// </summary>
    private static void Serialize(object target, string field, object value)
    {
        // GetField with these flags finds only fields declared on the runtime type itself, not
        // private fields of its base classes. A misspelt name gives null, and SetValue then throws
        // a NullReferenceException.
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
    }
}
