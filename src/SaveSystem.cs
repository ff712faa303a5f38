/*
 * Saves and restores a Unity game session in numbered slots. A save writes a screenshot, the Yarn
 * dialogue runner's own state, the active node name and a JSON SlotMeta. The SlotMeta records
 * hero, companion, camera, two UI images, music, dialogue progress, Yarn variables and a
 * reflective snapshot of interactive scene objects. A load closes menus and applies the saved
 * spatial and visual state. It then reloads runner state and variables and restarts the saved node
 * at 100x time scale with audio muted, clicking continue until the saved line, checkpoint wait or
 * eye wait comes back. After that it applies the saved state a second time and restores the
 * visible UI. Lines are counted by watching the presenter's displayed text each frame, and the
 * count resets on every node start. Scene objects are restored in two layers, matched by hierarchy
 * path: first the startup snapshot, then the slot's own states.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Yarn.Unity;

/// <summary>
/// One Yarn variable stored as text. The type field is "string", "bool" or "float" and selects how
/// RestoreYarnVariables parses value; floats are written with the invariant culture so a decimal
/// point survives any locale.
/// </summary>
[Serializable]
public class YarnVarData
{
    public string name;
    public string type;
    public string value;
}

/// <summary>
/// Everything written to slot_N.meta.json apart from the runner's own state. It goes through
/// JsonUtility, so only public serializable fields are kept, and the field initializers supply
/// values when a file lacks a field.
/// </summary>
[Serializable]
public class SlotMeta
{
    public int slot;
    public string dateTime;
    public string nodeName;
    public string currentLocation;
    public bool isAdventureMode;

    public string activeHero;
    /// <summary>
    /// False when no hero object was found at save time; heroX to heroZ then hold zeros and the
    /// load leaves the hero where it is.
    /// </summary>
    public bool hasHeroPos;
    public float heroX;
    public float heroY;
    public float heroZ;
    /// <summary>
    /// Defaults to 1 so a file without this field keeps a normal facing; the load ignores any value
    /// whose magnitude is 0.001 or less.
    /// </summary>
    public float heroScaleX = 1f;
    public bool heroFlipX;
    public bool isMovementLocked;

    public string activeCompanion;
    public bool isCompanionActive;
    /// <summary>
    /// Stored separately from activeCompanion because the companion-name lookup returns a fallback
    /// name even when no companion is active.
    /// </summary>
    public bool hasCompanionPos;
    public float compX;
    public float compY;
    public float compZ;
    public float compScaleX = 1f;
    public bool compFlipX;

    public bool hasCameraPos;
    public float camX;
    public float camY;
    /// <summary>
    /// Defaults to -10, the same value the save writes when there is no main camera.
    /// </summary>
    public float camZ = -10f;

    public bool sceneBgActive;
    public bool sceneBgEnabled;
    /// <summary>
    /// Alpha of the image colour; defaults to fully opaque, matching what CaptureImageState reports
    /// when the object is missing.
    /// </summary>
    public float sceneBgAlpha = 1f;
    public string sceneBgSpriteName;

    public bool charDisplayActive;
    public bool charDisplayEnabled;
    public float charDisplayAlpha = 1f;
    public string charSpriteName;

    public string activeBgmClip;
    public bool isBgmPlaying;

    /// <summary>
    /// Number of distinct lines counted since the last node start; the replay on load advances
    /// until it has counted at least this many, and never fewer than one.
    /// </summary>
    public int dialogueLineIndex;
    public string lastLineText;
    /// <summary>
    /// Checkpoint and eye counters are per node; together with the waiting flags they choose the
    /// stop condition of the load replay.
    /// </summary>
    public int completedCheckpointsInNode;
    public bool wasWaitingForCheckpoint;
    public string waitingForCheckpointName;
    public int completedEyesInNode;
    public bool wasWaitingForEye;
    public string waitingForEyePointId;
    /// <summary>
    /// True only if dialogue was running and neither a checkpoint wait nor an eye wait was active
    /// at save time.
    /// </summary>
    public bool wasLinePresenterVisible;

    /// <summary>
    /// Handed back to CheckpointManager after the replay, so any change the replay made to these
    /// collections is replaced by the saved lists.
    /// </summary>
    public List<string> unlockedTransitions = new List<string>();
    public List<string> reachedCheckpoints = new List<string>();
    public List<string> activeTriggers = new List<string>();

    /// <summary>
    /// Applied on top of the startup snapshot; an object missing from this list returns to its
    /// startup state.
    /// </summary>
    public List<SceneObjectState> sceneObjectStates = new List<SceneObjectState>();
    public List<YarnVarData> yarnVariables = new List<YarnVarData>();
}

/// <summary>
/// One field of a game-specific MonoBehaviour, captured by reflection. componentType is the type's
/// full name, and fieldType is one of "bool", "int", "float" or "string" and decides how value is
/// parsed back.
/// </summary>
[Serializable]
public class ComponentFieldState
{
    public string componentType;
    public string fieldName;
    public string fieldType;
    public string value;
}

/// <summary>
/// State of one interactive scene object, keyed by its slash-joined hierarchy path. The has flags
/// record whether a component existed at capture, so a restore only touches components that were
/// there.
/// </summary>
[Serializable]
public class SceneObjectState
{
    public string path;
    public bool isActive;

    public bool hasPosition;
    public float localPosX;
    public float localPosY;
    public float localPosZ;
    /// <summary>
    /// Scale defaults to 1; a restore applies scale only when the X or Y magnitude is above 0.0001,
    /// so a zeroed entry leaves the current scale alone.
    /// </summary>
    public float localScaleX = 1f;
    public float localScaleY = 1f;
    public float localScaleZ = 1f;

    public bool hasCollider;
    public bool colliderEnabled;

    public bool hasRenderer;
    public bool rendererEnabled;
    public bool flipX;

    public bool hasAnimator;
    public bool animatorEnabled;

    public List<ComponentFieldState> customFields = new List<ComponentFieldState>();
}

/// <summary>
/// Scene singleton that owns slot files, dialogue-line tracking, dialogue-box visibility and the
/// fast-forward replay used by loading.
/// </summary>
public class SaveSystem : MonoBehaviour
{
    /// <summary>
    /// Resolved by search in Awake, Start and the load routine when not assigned in the inspector,
    /// including inactive objects.
    /// </summary>
    public DialogueRunner dialogueRunner;

    [Header("Интерфейс (Укажи здесь панели, чтобы скрипт их сам закрывал)")]
    public GameObject mainMenuUI;
    public GameObject saveMenuUI;
    public GameObject loadMenuUI;
    public GameObject pauseMenuUI;
    /// <summary>
    /// Hidden for the screenshot taken on save, then set back to the activeSelf it had before.
    /// </summary>
    public GameObject uiToHide;

    [Header("Yarn UI")]
    public GameObject linePresenter;
    public GameObject lineAdvancer;

    /// <summary>
    /// Number of slots for other code to offer; the save and load methods here accept any int, and
    /// slot 0 is the quick slot.
    /// </summary>
    public const int SlotCount = 4;
    /// <summary>
    /// Last non-blank text seen in the presenter; a line is counted only when the displayed text
    /// differs from it.
    /// </summary>
    private string lastObservedLineText = "";
    /// <summary>
    /// Reset to 0 on every node start and before a load replay, then raised by one for each new
    /// line shown.
    /// </summary>
    private int currentNodeLineIndex = 0;

    /// <summary>
    /// Startup state of every interactive scene object, used as the base layer on each load.
    /// </summary>
    private List<SceneObjectState> initialSceneSnapshot = new List<SceneObjectState>();

    /// <summary>
    /// Static so other code can read it without a reference. Set true at the start of the load
    /// routine and false when the replay ends or no node is found; while true, quick keys, live box
    /// hiding and box showing are suppressed.
    /// </summary>
    public static bool IsFastForwarding { get; private set; } = false;

    /// <summary>
    /// Static, so it is shared by every instance. It starts as "start", follows OnNodeStarted, and
    /// is set to the loaded node before the replay.
    /// </summary>
    private static string lastNodeName = "start";
    /// <summary>
    /// Handle to the running load, kept so a new LoadGame can stop it first.
    /// </summary>
    private Coroutine loadRoutine;
    /// <summary>
    /// Only variables named in these three lists are copied into SlotMeta, and each list fixes the
    /// type used to read the variable.
    /// </summary>
    private static readonly string[] KnownStringVars = {
        "$path_day1", "$squirrel_action", "$cult_action", "$dead_cultist"
    };
    private static readonly string[] KnownBoolVars = {
        "$left_open", "$center_open", "$right_open"
    };
    private static readonly string[] KnownFloatVars = { "$loop_count" };

    /// <summary>
    /// Set in Awake; if several instances exist, the last one to wake wins.
    /// </summary>
    public static SaveSystem Instance { get; private set; }

    /// <summary>
    /// Each slot uses four files in persistentDataPath; for slot 2 they are slot_2.json,
    /// slot_2.node, slot_2.meta.json and slot_2.png. The .json name matches the key passed to the
    /// runner's save and load calls.
    /// </summary>
    public static string SlotJsonPath(int slot) => Path.Combine(Application.persistentDataPath, $"slot_{slot}.json");
    public static string SlotNodePath(int slot) => Path.Combine(Application.persistentDataPath, $"slot_{slot}.node");
    public static string SlotMetaPath(int slot) => Path.Combine(Application.persistentDataPath, $"slot_{slot}.meta.json");
    public static string SlotImagePath(int slot) => Path.Combine(Application.persistentDataPath, $"slot_{slot}.png");

    /// <summary>
    /// The snapshot is taken here, before any gameplay has changed the scene, so every load can
    /// first return the world to its new-game state.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        if (dialogueRunner == null)
        {
            dialogueRunner = FindFirstObjectByType<DialogueRunner>(FindObjectsInactive.Include);
        }

        // Запоминаем состояние мира в самом начале игры (как это было при новой игре)
        initialSceneSnapshot = CaptureSceneObjectStates();
    }

    /// <summary>
    /// Registers the node-start listener; by this point an inspector-less runner may have been
    /// found by the second search.
    /// </summary>
    private void Start()
    {
        if (dialogueRunner == null)
        {
            dialogueRunner = FindFirstObjectByType<DialogueRunner>(FindObjectsInactive.Include);
        }
        RegisterNodeListener();

        // Если снимок еще не сделан, перепроверяем в Старте (на случай если Awake отработал раньше включения объекта)
        if (initialSceneSnapshot == null || initialSceneSnapshot.Count == 0)
        {
            initialSceneSnapshot = CaptureSceneObjectStates();
        }
    }

    private void Update()
    {
        // Tracking runs before the visibility check, so a line that just appeared is shown and
        // then hidden again in the same frame if a wait is active.
        TrackCurrentDialogueLine();
        UpdateDialogueBoxVisibilityLive();

        // Quick save and load are blocked during a replay so a load cannot be interrupted by
        // another.
        if (!IsFastForwarding)
        {
            if (mainMenuUI == null || !mainMenuUI.activeInHierarchy)
            {
                if (Input.GetKeyDown(KeyCode.F5))
                {
                    QuickSave();
                }
                if (Input.GetKeyDown(KeyCode.F9))
                {
                    QuickLoad();
                }
            }
        }
    }

    /// <summary>
    /// Only ever hides the box, never shows it: hidden when a checkpoint or eye wait is active or
    /// when no dialogue is running. Showing happens when a new line is counted and at the end of a
    /// load.
    /// </summary>
    private void UpdateDialogueBoxVisibilityLive()
    {
        if (IsFastForwarding || PauseManager.isPaused) return;

        if (mainMenuUI != null && mainMenuUI.activeInHierarchy)
        {
            return;
        }

        bool isWaitingForCheckpoint = CheckpointManager.Instance != null && CheckpointManager.Instance.IsWaitingForCheckpoint;
        bool isWaitingForEye = InteractiveEye.Instance != null && InteractiveEye.Instance.IsWaitingForClick;
        bool isRunning = dialogueRunner != null && dialogueRunner.IsDialogueRunning;

        if (isWaitingForCheckpoint || isWaitingForEye || !isRunning)
        {
            SetDialogueBoxVisible(false);
        }
    }

    /// <summary>
    /// Hides the presenter through a CanvasGroup instead of deactivating it, so the presenter stays
    /// active and can still receive lines; a CanvasGroup is added if missing. While paused the box
    /// is always hidden and the advancer is left as it is.
    /// </summary>
    public static void SetDialogueBoxVisible(bool visible)
    {
        if (Instance == null) return;

        if (Instance.linePresenter == null)
        {
            Instance.linePresenter = Instance.FindDeepChild("Line Presenter");
        }
        if (Instance.lineAdvancer == null)
        {
            Instance.lineAdvancer = Instance.FindDeepChild("Line Advancer");
        }

        if (Instance.linePresenter != null)
        {
            // Reactivating here makes sure an inactive presenter, whose text would not update, is
            // switched back on before its alpha is set.
            if (!Instance.linePresenter.activeSelf)
            {
                Instance.linePresenter.SetActive(true);
            }

            CanvasGroup cg = Instance.linePresenter.GetComponent<CanvasGroup>();
            if (cg == null)
            {
                cg = Instance.linePresenter.AddComponent<CanvasGroup>();
            }

            if (PauseManager.isPaused)
            {
                cg.alpha = 0f;
                cg.interactable = false;
                cg.blocksRaycasts = false;
            }
            else
            {
                cg.alpha = visible ? 1f : 0f;
                cg.interactable = visible;
                cg.blocksRaycasts = visible;
            }
        }

        // The advancer, unlike the presenter, is switched on and off outright, so clicks cannot
        // advance a hidden line.
        if (Instance.lineAdvancer != null && !PauseManager.isPaused)
        {
            Instance.lineAdvancer.SetActive(visible);
        }
    }

    /// <summary>
    /// Empties every child text object named "Text", including inactive ones. It also clears
    /// lastObservedLineText, so the next line is counted even if its text equals the one just
    /// cleared.
    /// </summary>
    private void ClearDisplayedDialogueText()
    {
        if (linePresenter == null)
        {
            linePresenter = FindDeepChild("Line Presenter");
        }
        if (linePresenter == null) return;

        TextMeshProUGUI[] allTexts = linePresenter.GetComponentsInChildren<TextMeshProUGUI>(true);
        foreach (var tmp in allTexts)
        {
            if (tmp != null && tmp.gameObject.name == "Text")
            {
                tmp.text = "";
            }
        }
        lastObservedLineText = "";
    }

    /// <summary>
    /// Counts a line each time the displayed text changes to a new non-empty value. For example,
    /// frames showing "A", "A", then "B" raise the index twice. Two identical consecutive lines
    /// count once, because only a change is seen.
    /// </summary>
    private void TrackCurrentDialogueLine()
    {
        if (dialogueRunner == null || !dialogueRunner.IsDialogueRunning) return;

        // Ожидание КПП не считается репликой.
        if (CheckpointManager.Instance != null && CheckpointManager.Instance.IsWaitingForCheckpoint)
        {
            return;
        }

        // Пока активно ожидание нажатия на интерактивный глаз — он не учитывается как реплика,
        // чтобы не сбивать номер реплики в узле и не двигать его дальше глаза.
        if (InteractiveEye.Instance != null && InteractiveEye.Instance.IsWaitingForClick)
        {
            return;
        }

        // Also called from the replay loop within the same frame as Update; the text comparison
        // keeps the second call from counting the line again.
        string currentText = GetCurrentDisplayedDialogueText();

        if (!string.IsNullOrEmpty(currentText) && currentText != lastObservedLineText)
        {
            // Техническая строка-заглушка не считается пользовательской репликой.
            if (currentText.StartsWith("Here's a big long line")) return;
            lastObservedLineText = currentText;
            currentNodeLineIndex++;

            // During a replay lines are counted but the box stays hidden; visibility is decided
            // once the replay ends.
            if (!IsFastForwarding && !PauseManager.isPaused)
            {
                SetDialogueBoxVisible(true);
            }
        }
    }

    /// <summary>
    /// Prefers children named "Text" with non-blank content, even inactive ones, and otherwise
    /// takes any active text object with content. The result is trimmed, and "" means nothing is
    /// shown or there is no presenter.
    /// </summary>
    private string GetCurrentDisplayedDialogueText()
    {
        if (linePresenter == null)
        {
            linePresenter = FindDeepChild("Line Presenter");
        }
        if (linePresenter == null) return "";

        TextMeshProUGUI[] allTexts = linePresenter.GetComponentsInChildren<TextMeshProUGUI>(true);
        foreach (var tmp in allTexts)
        {
            if (tmp != null && tmp.gameObject.name == "Text" && !string.IsNullOrWhiteSpace(tmp.text))
            {
                return tmp.text.Trim();
            }
        }

        foreach (var tmp in allTexts)
        {
            if (tmp != null && tmp.gameObject.activeInHierarchy && !string.IsNullOrWhiteSpace(tmp.text))
            {
                return tmp.text.Trim();
            }
        }

        return "";
    }

    /// <summary>
    /// Removes the listener before adding it, so calling this from Start and again on every load
    /// leaves exactly one subscription.
    /// </summary>
    private void RegisterNodeListener()
    {
        if (dialogueRunner != null)
        {
            dialogueRunner.onNodeStart.RemoveListener(OnNodeStarted);
            dialogueRunner.onNodeStart.AddListener(OnNodeStarted);
        }
    }

    /// <summary>
    /// Null or empty node names are ignored; otherwise line counting restarts for the new node.
    /// </summary>
    private void OnNodeStarted(string nodeName)
    {
        if (!string.IsNullOrEmpty(nodeName))
        {
            lastNodeName = nodeName;
            currentNodeLineIndex = 0;
            lastObservedLineText = "";
            Debug.Log($"[SaveSystem] Активный узел зафиксирован: {lastNodeName}");
        }
    }

    /// <summary>
    /// Slot 0 doubles as the quick slot, bound to F5 and F9 in Update.
    /// </summary>
    public void QuickSave() => SaveGame(0);
    public void QuickLoad() => LoadGame(0);

    /// <summary>
    /// Searches every Transform, inactive ones included, keeping only those with no hide flags in a
    /// loaded scene, so prefab and asset objects are skipped. It returns the first match by name in
    /// the array returned by Resources.FindObjectsOfTypeAll, so duplicate names give whichever
    /// comes first.
    /// </summary>
    private GameObject FindDeepChild(string name)
    {
        Transform[] allTransforms = Resources.FindObjectsOfTypeAll<Transform>();
        foreach (var t in allTransforms)
        {
            if (t.hideFlags == HideFlags.None && t.name == name)
            {
                if (t.gameObject.scene.isLoaded)
                {
                    return t.gameObject;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Builds the path from the root down, for example root "World", child "Loc_A" and grandchild
    /// "trigger_1" give "World/Loc_A/trigger_1". Siblings with the same name share a path.
    /// </summary>
    private string GetHierarchyPath(Transform t)
    {
        string p = t.name;
        while (t.parent != null)
        {
            t = t.parent;
            p = t.name + "/" + p;
        }
        return p;
    }

    /// <summary>
    /// Returns the name of the first child of "Heros" whose own active flag is set, or a fixed
    /// fallback hero name when there is none or the container is missing.
    /// </summary>
    private string GetActiveHeroName()
    {
        GameObject heros = FindDeepChild("Heros");
        if (heros != null)
        {
            foreach (Transform child in heros.transform)
            {
                if (child.gameObject.activeSelf)
                {
                    return child.name;
                }
            }
        }
        return "Dmitriy";
    }

    /// <summary>
    /// Same search under "Companions", with a fixed fallback name; the fallback is returned even
    /// when no companion is active, which is why IsCompanionActive exists.
    /// </summary>
    private string GetActiveCompanionName()
    {
        GameObject comps = FindDeepChild("Companions");
        if (comps != null)
        {
            foreach (Transform child in comps.transform)
            {
                if (child.gameObject.activeSelf)
                {
                    return child.name;
                }
            }
        }
        return "Misha";
    }

    /// <summary>
    /// True if any direct child of "Companions" is active itself.
    /// </summary>
    private bool IsCompanionActive()
    {
        GameObject comps = FindDeepChild("Companions");
        if (comps != null)
        {
            foreach (Transform child in comps.transform)
            {
                if (child.gameObject.activeSelf)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Reads only the first SpriteRenderer found in the object or its children, inactive ones
    /// included, while SetSpriteFlipX writes to all of them.
    /// </summary>
    private bool GetSpriteFlipX(GameObject obj)
    {
        if (obj == null) return false;
        SpriteRenderer sr = obj.GetComponentInChildren<SpriteRenderer>(true);
        return sr != null && sr.flipX;
    }

    private void SetSpriteFlipX(GameObject obj, bool flipX)
    {
        if (obj == null) return;
        SpriteRenderer[] srs = obj.GetComponentsInChildren<SpriteRenderer>(true);
        foreach (var sr in srs)
        {
            sr.flipX = flipX;
        }
    }

    /// <summary>
    /// Reads WorldManager's instance field isMovementLocked by reflection when it exists and is a
    /// bool. Otherwise, outside adventure mode the hero counts as unlocked. In adventure mode, or
    /// without a WorldManager, locked means the hero's PlayerController is disabled.
    /// </summary>
    private bool IsHeroMovementLocked(GameObject hero)
    {
        if (WorldManager.Instance != null)
        {
            var field = typeof(WorldManager).GetField("isMovementLocked", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            if (field != null && field.FieldType == typeof(bool))
            {
                return (bool)field.GetValue(WorldManager.Instance);
            }

            if (!WorldManager.Instance.IsAdventureMode)
            {
                return false;
            }
        }

        if (hero == null) return false;
        PlayerController pc = hero.GetComponent<PlayerController>();
        return pc != null && !pc.enabled;
    }

    /// <summary>
    /// Applies the lock through WorldManager's static Yarn lock or unlock calls. It then enables
    /// the PlayerController only when unlocked and either in adventure mode or without a
    /// WorldManager.
    /// </summary>
    private void SetHeroMovementLocked(GameObject hero, bool locked)
    {
        if (WorldManager.Instance != null)
        {
            if (locked)
            {
                WorldManager.YarnLockMovement();
            }
            else
            {
                WorldManager.YarnUnlockMovement();
            }
        }

        if (hero != null)
        {
            PlayerController pc = hero.GetComponent<PlayerController>();
            if (pc != null)
            {
                pc.enabled = !locked && (WorldManager.Instance == null || WorldManager.Instance.IsAdventureMode);
            }
        }
    }

    /// <summary>
    /// Decides which transforms enter scene snapshots. Objects with InteractiveEye are excluded, as
    /// is every object under the listed UI, hero or companion roots. After that an object is
    /// included if it matches a name pattern, has any Collider2D, or is a strict descendant of a
    /// location root.
    /// </summary>
    private bool IsInteractiveSceneObject(Transform t)
    {
        if (t == null || t.root == null) return false;

        if (t.GetComponent<InteractiveEye>() != null) return false;

        string rootName = t.root.name;
        if (rootName == "Heros" || rootName == "Companions" || rootName == "Dialogue System" || 
            rootName == "MainMenuCanvas" || rootName == "PauseCanvas" || rootName == "FadeCanvas")
        {
            return false;
        }

        string n = t.name;
        if (n.StartsWith("Go_to") || n.Contains("Transition") || n.StartsWith("trigger_") || 
            n.StartsWith("Loc_") || n == "voroni" || n == "Voroni" || n.StartsWith("point_") ||
            n == "Belka_or_glaz" || n == "1" || n == "2" || n == "3")
        {
            return true;
        }

        if (t.GetComponent<Collider2D>() != null)
        {
            return true;
        }

        if (LocationManager.Instance != null && LocationManager.Instance.locations != null)
        {
            foreach (var loc in LocationManager.Instance.locations)
            {
                // The t != root test keeps the location root itself out, so its activity is not
                // captured or overwritten by scene states.
                if (loc.root != null && t != loc.root.transform && t.IsChildOf(loc.root.transform))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Treats any MonoBehaviour outside the UnityEngine, TMPro and Yarn namespaces, and not named
    /// in the list below, as a game component whose fields are saved. A type with no namespace is
    /// checked against "" and passes the namespace test.
    /// </summary>
    private bool IsCustomTriggerComponent(MonoBehaviour mb)
    {
        if (mb == null) return false;
        Type t = mb.GetType();
        string ns = t.Namespace ?? "";

        if (ns.StartsWith("UnityEngine") || ns.StartsWith("TMPro") || ns.StartsWith("Yarn"))
        {
            return false;
        }

        string name = t.Name;
        if (name == "PlayerController" || name == "CompanionController" || name == "CameraFollow" || 
            name == "LocationManager" || name == "WorldManager" || name == "SaveSystem" || 
            name == "PauseManager" || name == "PauseMenu" || name == "CheckpointManager" || 
            name == "LanguageManager" || name == "VoiceManager" || name == "VideoManager" ||
            name == "FootstepManager" || name == "BackgroundManager" || name == "QuickMenu" ||
            name == "InteractiveEye")
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Records public and non-public instance fields of type bool, int, float or string, skipping
    /// static, readonly, const and null values. Floats use the invariant culture, and bools are
    /// written as "True" or "False", which bool.TryParse reads back.
    /// </summary>
    private List<ComponentFieldState> CaptureCustomComponentFields(GameObject go)
    {
        List<ComponentFieldState> fieldsList = new List<ComponentFieldState>();
        MonoBehaviour[] mbs = go.GetComponents<MonoBehaviour>();
        System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;

        foreach (var mb in mbs)
        {
            if (IsCustomTriggerComponent(mb))
            {
                Type type = mb.GetType();
                var fields = type.GetFields(flags);
                foreach (var f in fields)
                {
                    if (f.IsStatic || f.IsInitOnly || f.IsLiteral) continue;
                    object val = f.GetValue(mb);
                    if (val == null) continue;

                    if (f.FieldType == typeof(bool))
                    {
                        fieldsList.Add(new ComponentFieldState {
                            componentType = type.FullName,
                            fieldName = f.Name,
                            fieldType = "bool",
                            value = val.ToString()
                        });
                    }
                    else if (f.FieldType == typeof(int))
                    {
                        fieldsList.Add(new ComponentFieldState {
                            componentType = type.FullName,
                            fieldName = f.Name,
                            fieldType = "int",
                            value = val.ToString()
                        });
                    }
                    else if (f.FieldType == typeof(float))
                    {
                        fieldsList.Add(new ComponentFieldState {
                            componentType = type.FullName,
                            fieldName = f.Name,
                            fieldType = "float",
                            value = ((float)val).ToString(CultureInfo.InvariantCulture)
                        });
                    }
                    else if (f.FieldType == typeof(string))
                    {
                        fieldsList.Add(new ComponentFieldState {
                            componentType = type.FullName,
                            fieldName = f.Name,
                            fieldType = "string",
                            value = (string)val
                        });
                    }
                }
            }
        }
        return fieldsList;
    }

    /// <summary>
    /// Matches saved entries by component full name and field name, and skips entries whose field
    /// is gone or whose value fails to parse. Several components of the same type on one object all
    /// receive the same values, because matching is by type only.
    /// </summary>
    private void RestoreCustomComponentFields(GameObject go, List<ComponentFieldState> savedFields)
    {
        MonoBehaviour[] mbs = go.GetComponents<MonoBehaviour>();
        System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;

        foreach (var mb in mbs)
        {
            if (IsCustomTriggerComponent(mb))
            {
                // Enabled state is not part of ComponentFieldState, so every matching component
                // ends up enabled after a restore.
                mb.enabled = true;
                Type type = mb.GetType();

                if (savedFields != null && savedFields.Count > 0)
                {
                    // Применяем точные значения, записанные при сохранении
                    foreach (var state in savedFields)
                    {
                        if (state.componentType != type.FullName) continue;

                        System.Reflection.FieldInfo f = type.GetField(state.fieldName, flags);
                        if (f == null) continue;

                        if (state.fieldType == "bool" && bool.TryParse(state.value, out bool bVal))
                        {
                            f.SetValue(mb, bVal);
                        }
                        else if (state.fieldType == "int" && int.TryParse(state.value, out int iVal))
                        {
                            f.SetValue(mb, iVal);
                        }
                        else if (state.fieldType == "float" && float.TryParse(state.value, NumberStyles.Float, CultureInfo.InvariantCulture, out float fVal))
                        {
                            f.SetValue(mb, fVal);
                        }
                        else if (state.fieldType == "string")
                        {
                            f.SetValue(mb, state.value ?? "");
                        }
                    }
                }
                else
                {
                    // Фаллбэк: если список полей пуст, обнуляем bool-триггеры/флаги (старые сейвы до патча)
                    var fields = type.GetFields(flags);
                    foreach (var f in fields)
                    {
                        if (f.FieldType == typeof(bool))
                        {
                            // Names are lowercased before matching, so a field "isUsed" becomes
                            // "isused", matches "used" and is set to false; any bool whose name
                            // contains "active" is reset as well.
                            string fname = f.Name.ToLower();
                            if (fname.Contains("trigger") || fname.Contains("used") || fname.Contains("reach") || 
                                fname.Contains("complete") || fname.Contains("done") || fname.Contains("active"))
                            {
                                f.SetValue(mb, false);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// One entry per qualifying transform in a loaded scene; position and scale are always
    /// recorded, so hasPosition is always true here.
    /// </summary>
    private List<SceneObjectState> CaptureSceneObjectStates()
    {
        List<SceneObjectState> states = new List<SceneObjectState>();
        Transform[] allTransforms = Resources.FindObjectsOfTypeAll<Transform>();

        foreach (var t in allTransforms)
        {
            if (t.hideFlags == HideFlags.None)
            {
                if (!t.gameObject.scene.isLoaded) continue;
                if (!IsInteractiveSceneObject(t)) continue;

                Collider2D col = t.GetComponent<Collider2D>();
                SpriteRenderer sr = t.GetComponent<SpriteRenderer>();
                Animator anim = t.GetComponent<Animator>();

                SceneObjectState state = new SceneObjectState
                {
                    path = GetHierarchyPath(t),
                    isActive = t.gameObject.activeSelf,

                    hasPosition = true,
                    localPosX = t.localPosition.x,
                    localPosY = t.localPosition.y,
                    localPosZ = t.localPosition.z,
                    localScaleX = t.localScale.x,
                    localScaleY = t.localScale.y,
                    localScaleZ = t.localScale.z,

                    hasCollider = col != null,
                    colliderEnabled = col != null && col.enabled,

                    hasRenderer = sr != null,
                    rendererEnabled = sr != null && sr.enabled,
                    flipX = sr != null && sr.flipX,

                    hasAnimator = anim != null,
                    animatorEnabled = anim != null && anim.enabled,

                    customFields = CaptureCustomComponentFields(t.gameObject)
                };

                states.Add(state);
            }
        }
        return states;
    }

    /// <summary>
    /// Indexes the list by path, where a duplicate path keeps the last entry, then walks the
    /// current scene. Objects absent from the list are left untouched, and saved paths that no
    /// longer exist are ignored. rebindAnimators resets each active animator to its default pose
    /// right after it is enabled.
    /// </summary>
    private void ApplySceneStatesList(List<SceneObjectState> states, bool rebindAnimators)
    {
        if (states == null || states.Count == 0) return;

        Dictionary<string, SceneObjectState> stateMap = new Dictionary<string, SceneObjectState>();
        foreach (var s in states)
        {
            stateMap[s.path] = s;
        }

        Transform[] allTransforms = Resources.FindObjectsOfTypeAll<Transform>();
        foreach (var t in allTransforms)
        {
            if (t.hideFlags == HideFlags.None)
            {
                if (!t.gameObject.scene.isLoaded) continue;
                if (!IsInteractiveSceneObject(t)) continue;

                string path = GetHierarchyPath(t);
                if (stateMap.TryGetValue(path, out SceneObjectState state))
                {
                    // Применяем активность (это переопределит базовую активность из initialSceneSnapshot)
                    t.gameObject.SetActive(state.isActive);

                    if (state.hasPosition)
                    {
                        t.localPosition = new Vector3(state.localPosX, state.localPosY, state.localPosZ);
                        // A saved scale of (0, 0, 1) fails both tests and leaves the current
                        // scale, so a zeroed entry never collapses the object.
                        if (Mathf.Abs(state.localScaleX) > 0.0001f || Mathf.Abs(state.localScaleY) > 0.0001f)
                        {
                            t.localScale = new Vector3(state.localScaleX, state.localScaleY, state.localScaleZ);
                        }
                    }

                    if (state.hasCollider)
                    {
                        Collider2D col = t.GetComponent<Collider2D>();
                        if (col != null)
                        {
                            col.enabled = state.colliderEnabled;
                        }
                    }

                    if (state.hasRenderer)
                    {
                        SpriteRenderer sr = t.GetComponent<SpriteRenderer>();
                        if (sr != null)
                        {
                            sr.enabled = state.rendererEnabled;
                            sr.flipX = state.flipX;
                        }
                    }

                    if (state.hasAnimator)
                    {
                        Animator anim = t.GetComponent<Animator>();
                        if (anim != null)
                        {
                            anim.enabled = state.animatorEnabled;
                            // Speed is reset to 1 so an animator left paused or sped up plays
                            // normally after the restore.
                            anim.speed = 1f;
                            if (rebindAnimators && anim.gameObject.activeInHierarchy)
                            {
                                // Update(0) evaluates the first frame at once, so the pose is
                                // correct before the next render instead of one frame later.
                                anim.Rebind();
                                anim.Update(0f);
                            }
                        }
                    }

                    RestoreCustomComponentFields(t.gameObject, state.customFields);
                }
            }
        }
    }

    /// <summary>
    /// With both layers applied, an object in the slot list ends with its saved state, and any
    /// other snapshot object returns to its startup state, custom fields included.
    /// </summary>
    private void RestoreSceneObjectStates(List<SceneObjectState> states)
    {
        // 1. Полный сброс сцены по сохраненному стартовому снимку (как это было при новой игре)
        if (initialSceneSnapshot != null && initialSceneSnapshot.Count > 0)
        {
            ApplySceneStatesList(initialSceneSnapshot, true);
        }

        // 2. Поверх стартового снимка накатываем сохраненные изменения самого слота сохранения
        if (states != null && states.Count > 0)
        {
            ApplySceneStatesList(states, false); // без Rebind после записи (Rebind уже сделан в шаге 1 для полной инициализации)
        }
    }

    /// <summary>
    /// Collects names, not paths, of objects whose own active flag is set and whose name marks them
    /// as a transition or trigger; two such objects with the same name both appear.
    /// </summary>
    private List<string> GetActiveTriggers()
    {
        List<string> activeTriggers = new List<string>();
        Transform[] allTransforms = Resources.FindObjectsOfTypeAll<Transform>();
        foreach (var t in allTransforms)
        {
            if (t.hideFlags == HideFlags.None)
            {
                if (!t.gameObject.scene.isLoaded) continue;
                if (t.name.StartsWith("Go_to") || t.name.Contains("Transition") || t.name.StartsWith("trigger_"))
                {
                    if (t.gameObject.activeSelf)
                    {
                        activeTriggers.Add(t.name);
                    }
                }
            }
        }
        return activeTriggers;
    }

    /// <summary>
    /// A variable is recorded only when the storage returns it with the list's type; with no runner
    /// or storage the list is empty.
    /// </summary>
    private List<YarnVarData> CaptureYarnVariables()
    {
        List<YarnVarData> vars = new List<YarnVarData>();
        if (dialogueRunner == null || dialogueRunner.VariableStorage == null) return vars;
        var vs = dialogueRunner.VariableStorage;

        foreach (string varName in KnownStringVars)
        {
            if (vs.TryGetValue(varName, out string strVal))
            {
                vars.Add(new YarnVarData { name = varName, type = "string", value = strVal });
            }
        }
        foreach (string varName in KnownBoolVars)
        {
            if (vs.TryGetValue(varName, out bool boolVal))
            {
                vars.Add(new YarnVarData { name = varName, type = "bool", value = boolVal.ToString() });
            }
        }
        foreach (string varName in KnownFloatVars)
        {
            if (vs.TryGetValue(varName, out float floatVal))
            {
                vars.Add(new YarnVarData { name = varName, type = "float", value = floatVal.ToString(CultureInfo.InvariantCulture) });
            }
        }
        
        return vars;
    }

    /// <summary>
    /// Entries with an unknown type or an unparsable value are skipped, and a null string is stored
    /// as "". Called twice during a load.
    /// </summary>
    private void RestoreYarnVariables(List<YarnVarData> vars)
    {
        if (vars == null || dialogueRunner == null || dialogueRunner.VariableStorage == null) return;
        var vs = dialogueRunner.VariableStorage;

        foreach (var v in vars)
        {
            if (v.type == "string")
            {
                vs.SetValue(v.name, v.value ?? "");
            }
            else if (v.type == "bool" && bool.TryParse(v.value, out bool bVal))
            {
                vs.SetValue(v.name, bVal);
            }
            else if (v.type == "float" && float.TryParse(v.value, NumberStyles.Float, CultureInfo.InvariantCulture, out float fVal))
            {
                vs.SetValue(v.name, fVal);
            }
        }
    }

    /// <summary>
    /// Reports inactive, disabled, alpha 1 and an empty sprite name when the object is missing, and
    /// keeps the same defaults for the Image fields when it has no Image.
    /// </summary>
    private void CaptureImageState(string objName, out bool isActive, out bool isEnabled, out float alpha, out string spriteName)
    {
        isActive = false;
        isEnabled = false;
        alpha = 1f;
        spriteName = "";

        GameObject obj = FindDeepChild(objName);
        if (obj == null) return;

        isActive = obj.activeSelf;

        Image img = obj.GetComponent<Image>();
        if (img != null)
        {
            isEnabled = img.enabled;
            alpha = img.color.a;
            if (img.sprite != null)
            {
                spriteName = img.sprite.name;
            }
        }
    }

    /// <summary>
    /// Tries Resources/&lt;folder&gt;/&lt;name&gt;, then Resources/&lt;name&gt;, then any Sprite
    /// already loaded in memory with that name. It returns null for an empty name or when nothing
    /// matches.
    /// </summary>
    private Sprite FindSpriteByName(string spriteName, string resourceSubfolder)
    {
        if (string.IsNullOrEmpty(spriteName)) return null;

        Sprite s = Resources.Load<Sprite>(resourceSubfolder + "/" + spriteName);
        if (s != null) return s;

        s = Resources.Load<Sprite>(spriteName);
        if (s != null) return s;

        Sprite[] allSprites = Resources.FindObjectsOfTypeAll<Sprite>();
        foreach (var spr in allSprites)
        {
            if (spr.name == spriteName)
            {
                return spr;
            }
        }
        return null;
    }

    /// <summary>
    /// An empty sprite name or one that cannot be resolved leaves the current sprite in place;
    /// activity, enabled and alpha are still applied.
    /// </summary>
    private void RestoreImageState(string objName, string resourceFolder, bool isActive, bool isEnabled, float alpha, string spriteName)
    {
        GameObject obj = FindDeepChild(objName);
        if (obj == null) return;

        obj.SetActive(isActive);
        Image img = obj.GetComponent<Image>();
        if (img != null)
        {
            img.enabled = isEnabled;
            Color c = img.color;
            c.a = alpha;
            img.color = c;

            if (!string.IsNullOrEmpty(spriteName))
            {
                Sprite sprite = FindSpriteByName(spriteName, resourceFolder);
                if (sprite != null)
                {
                    img.sprite = sprite;
                }
            }
        }
    }

    /// <summary>
    /// Takes the first playing AudioSource whose clip either loops or has a name starting with
    /// "sound_". The search uses no sort order, so with several candidates the one chosen is not
    /// fixed.
    /// </summary>
    private void CaptureBgmState(out string clipName, out bool isPlaying)
    {
        clipName = "";
        isPlaying = false;

        AudioSource[] all = UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        foreach (var aud in all)
        {
            if (aud.clip != null && (aud.loop || aud.clip.name.StartsWith("sound_")))
            {
                if (aud.isPlaying)
                {
                    clipName = aud.clip.name;
                    isPlaying = true;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Anything other than a named clip that was playing stops the music, so a save made in silence
    /// loads in silence.
    /// </summary>
    private void RestoreBgmState(string clipName, bool shouldPlay)
    {
        if (shouldPlay && !string.IsNullOrEmpty(clipName))
        {
            UtilityCommands.PlayBGM(clipName, 1f);
        }
        else
        {
            UtilityCommands.StopBGM();
        }
    }

    /// <summary>
    /// Returns at once; the save completes over the following frames, and onComplete runs after the
    /// files are written.
    /// </summary>
    public void SaveGame(int slot, Action onComplete = null)
    {
        StartCoroutine(SaveGameRoutine(slot, onComplete));
    }

    /// <summary>
    /// The screenshot is always written. The runner state, node file and metadata are written only
    /// when a dialogue runner is present.
    /// </summary>
    private System.Collections.IEnumerator SaveGameRoutine(int slot, Action onComplete)
    {
        bool wasActive = false;
        if (uiToHide != null)
        {
            wasActive = uiToHide.activeSelf;
            uiToHide.SetActive(false);
        }

        // Time scale is forced to 1 for the capture frames and set back right after the
        // screenshot.
        float prevTimeScale = Time.timeScale;
        Time.timeScale = 1f;

        // The screenshot is taken after end-of-frame waits, so it reads a fully rendered frame
        // drawn without uiToHide.
        yield return new WaitForEndOfFrame();
        yield return new WaitForEndOfFrame();

        Texture2D screenImage = ScreenCapture.CaptureScreenshotAsTexture();
        Time.timeScale = prevTimeScale;

        byte[] bytes = screenImage.EncodeToPNG();
        File.WriteAllBytes(SlotImagePath(slot), bytes);
        // The texture is only needed for encoding; it is destroyed here so each save does not
        // leave one behind.
        Destroy(screenImage);

        if (uiToHide != null)
        {
            uiToHide.SetActive(wasActive);
        }

        if (dialogueRunner != null)
        {
            string activeNode = lastNodeName;
            // Guards against an empty static name so the .node file always holds a node to start.
            if (string.IsNullOrEmpty(activeNode)) activeNode = "start";

            dialogueRunner.SaveStateToPersistentStorage($"slot_{slot}.json");
            // The node name is also written to its own file, so a load can still find the node
            // when the metadata file is missing.
            File.WriteAllText(SlotNodePath(slot), activeNode);

            string activeHero = GetActiveHeroName();
            GameObject heroObj = FindDeepChild(activeHero);
            string activeCompanion = GetActiveCompanionName();
            GameObject compObj = !string.IsNullOrEmpty(activeCompanion) ? FindDeepChild(activeCompanion) : null;

            bool sbActive, sbEnabled, cdActive, cdEnabled;
            float sbAlpha, cdAlpha;
            string sbSprite, cdSprite;
            CaptureImageState("SceneBackground", out sbActive, out sbEnabled, out sbAlpha, out sbSprite);
            CaptureImageState("CharactersDisplay", out cdActive, out cdEnabled, out cdAlpha, out cdSprite);

            string bgmClip;
            bool bgmPlaying;
            CaptureBgmState(out bgmClip, out bgmPlaying);

            bool waitingCheckpoint = CheckpointManager.Instance != null && CheckpointManager.Instance.IsWaitingForCheckpoint;
            int completedCheckpoints = CheckpointManager.Instance != null ? CheckpointManager.Instance.CompletedCheckpointsInNode : 0;
            string waitingName = CheckpointManager.Instance != null ? CheckpointManager.Instance.WaitingFor : "";

            // Caches a found InteractiveEye in its static Instance, so later code, including the
            // load, reads the same object.
            if (InteractiveEye.Instance == null)
            {
                InteractiveEye.Instance = FindFirstObjectByType<InteractiveEye>(FindObjectsInactive.Include);
            }
            bool waitingEye = InteractiveEye.Instance != null && InteractiveEye.Instance.IsWaitingForClick;
            int completedEyes = InteractiveEye.Instance != null ? InteractiveEye.Instance.CompletedEyesInNode : 0;
            string waitingEyeId = InteractiveEye.Instance != null ? InteractiveEye.Instance.CurrentPointId : "";

            // Hero, companion and camera are stored in world coordinates, while scale is local.
            // dateTime uses local time in "yyyy-MM-dd HH:mm" form.
            SlotMeta meta = new SlotMeta
            {
                slot = slot,
                dateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                nodeName = activeNode,
                currentLocation = LocationManager.Instance != null ? LocationManager.Instance.CurrentLocation : "",
                isAdventureMode = WorldManager.Instance != null && WorldManager.Instance.IsAdventureMode,

                activeHero = activeHero,
                hasHeroPos = heroObj != null,
                heroX = heroObj != null ? heroObj.transform.position.x : 0f,
                heroY = heroObj != null ? heroObj.transform.position.y : 0f,
                heroZ = heroObj != null ? heroObj.transform.position.z : 0f,
                heroScaleX = heroObj != null ? heroObj.transform.localScale.x : 1f,
                heroFlipX = GetSpriteFlipX(heroObj),
                isMovementLocked = IsHeroMovementLocked(heroObj),

                activeCompanion = activeCompanion,
                isCompanionActive = IsCompanionActive(),
                hasCompanionPos = compObj != null,
                compX = compObj != null ? compObj.transform.position.x : 0f,
                compY = compObj != null ? compObj.transform.position.y : 0f,
                compZ = compObj != null ? compObj.transform.position.z : 0f,
                compScaleX = compObj != null ? compObj.transform.localScale.x : 1f,
                compFlipX = GetSpriteFlipX(compObj),

                hasCameraPos = Camera.main != null,
                camX = Camera.main != null ? Camera.main.transform.position.x : 0f,
                camY = Camera.main != null ? Camera.main.transform.position.y : 0f,
                camZ = Camera.main != null ? Camera.main.transform.position.z : -10f,

                sceneBgActive = sbActive,
                sceneBgEnabled = sbEnabled,
                sceneBgAlpha = sbAlpha,
                sceneBgSpriteName = sbSprite,

                charDisplayActive = cdActive,
                charDisplayEnabled = cdEnabled,
                charDisplayAlpha = cdAlpha,
                charSpriteName = cdSprite,

                activeBgmClip = bgmClip,
                isBgmPlaying = bgmPlaying,

                dialogueLineIndex = currentNodeLineIndex,
                lastLineText = lastObservedLineText,
                completedCheckpointsInNode = completedCheckpoints,
                wasWaitingForCheckpoint = waitingCheckpoint,
                waitingForCheckpointName = waitingName,
                completedEyesInNode = completedEyes,
                wasWaitingForEye = waitingEye,
                waitingForEyePointId = waitingEyeId,
                wasLinePresenterVisible = !waitingCheckpoint && !waitingEye && dialogueRunner != null && dialogueRunner.IsDialogueRunning,

                unlockedTransitions = CheckpointManager.Instance != null ? CheckpointManager.Instance.GetUnlockedTransitions() : new List<string>(),
                reachedCheckpoints = CheckpointManager.Instance != null ? CheckpointManager.Instance.GetReachedCheckpoints() : new List<string>(),
                activeTriggers = GetActiveTriggers(),

                sceneObjectStates = CaptureSceneObjectStates(),
                yarnVariables = CaptureYarnVariables()
            };

            // Written as indented JSON, overwriting any earlier metadata for the slot.
            File.WriteAllText(SlotMetaPath(slot), JsonUtility.ToJson(meta, true));
        }

        // Runs even when no runner was present and only the screenshot was written.
        onComplete?.Invoke();
    }

    public void LoadGame(int slot)
    {
        // Does nothing if neither the runner state nor the metadata exists. A load still running is
        // stopped first, so two replays never overlap; a save still running is left to finish.
        if (!File.Exists(SlotJsonPath(slot)) && !File.Exists(SlotMetaPath(slot))) return;
        if (loadRoutine != null) StopCoroutine(loadRoutine);
        loadRoutine = StartCoroutine(LoadGameRoutine(slot));
    }

    /// <summary>
    /// Moves dialogue forward during the replay. It activates the presenter and advancer and makes
    /// all text fully visible. It then invokes the advancer button when it has inspector-assigned
    /// listeners; otherwise it sends several continue-style messages, none of which need a
    /// receiver. The presenter also receives two messages when the button path was not taken.
    /// </summary>
    private void ClickContinueToAdvanceLine()
    {
        if (lineAdvancer == null)
        {
            lineAdvancer = FindDeepChild("Line Advancer");
        }
        if (linePresenter == null)
        {
            linePresenter = FindDeepChild("Line Presenter");
        }

        if (linePresenter != null && !linePresenter.activeSelf)
        {
            linePresenter.SetActive(true);
        }

        if (lineAdvancer != null)
        {
            if (!lineAdvancer.activeSelf)
            {
                lineAdvancer.SetActive(true);
            }

            // Принудительно отключаем эффект пишущей машинки (typewriter effect),
            // чтобы текущая реплика мгновенно отображалась целиком в обычном тексте,
            // не оставаясь пустой во время глубокого ускоренного пролистывания!
            if (linePresenter != null)
            {
                TextMeshProUGUI[] allTexts = linePresenter.GetComponentsInChildren<TextMeshProUGUI>(true);
                foreach (var tmp in allTexts)
                {
                    // A limit far above any line length, so every character shows at once.
                    tmp.maxVisibleCharacters = 99999;
                }
            }

            Button btn = lineAdvancer.GetComponent<Button>();
            // GetPersistentEventCount counts only listeners assigned in the inspector; a button
            // wired only from code takes the SendMessage path.
            if (btn != null && btn.onClick.GetPersistentEventCount() > 0)
            {
                btn.onClick.Invoke();
                return;
            }
            else
            {
                lineAdvancer.SendMessage("RequestLineHurryUp", SendMessageOptions.DontRequireReceiver);
                lineAdvancer.SendMessage("RequestNextLine", SendMessageOptions.DontRequireReceiver);
                lineAdvancer.SendMessage("OnContinueClicked", SendMessageOptions.DontRequireReceiver);
            }
        }

        if (linePresenter != null)
        {
            linePresenter.SendMessage("OnContinueClicked", SendMessageOptions.DontRequireReceiver);
            linePresenter.SendMessage("UserRequestedViewAdvancement", SendMessageOptions.DontRequireReceiver);
        }
    }

    /// <summary>
    /// Enables every Animator in loaded scenes, including those on inactive objects, at normal
    /// speed, and rebinds the active ones so they start fresh after the replay.
    /// </summary>
    private void RestoreAndRestartAllAnimators()
    {
        Animator[] allAnims = UnityEngine.Object.FindObjectsByType<Animator>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        foreach (var anim in allAnims)
        {
            if (anim != null)
            {
                anim.enabled = true;
                anim.speed = 1f;
                if (anim.gameObject.activeInHierarchy)
                {
                    anim.Rebind();
                    anim.Update(0f);
                }
            }
        }
    }

    /// <summary>
    /// Applies location, world mode, hero, companion, camera, both UI images, music and then scene
    /// objects; with null meta it does nothing and returns nulls. Scene states come last, so for
    /// objects they cover they override what GoTo or the mode switch changed. Hero and companion
    /// hierarchies are outside them.
    /// </summary>
    private void ApplySpatialAndVisualState(SlotMeta meta, out GameObject activeHeroObj, out Collider2D heroCollider)
    {
        activeHeroObj = null;
        heroCollider = null;
        if (meta == null) return;

        if (!string.IsNullOrEmpty(meta.currentLocation) && LocationManager.Instance != null)
        {
            LocationManager.Instance.GoTo(meta.currentLocation);
        }

        if (WorldManager.Instance != null)
        {
            if (meta.isAdventureMode)
            {
                WorldManager.Instance.EnterAdventureMode();
            }
            else
            {
                WorldManager.Instance.EnterDialogueMode();
            }
        }

        GameObject heros = FindDeepChild("Heros");
        // An empty saved name falls back to the same fixed hero name used at save time.
        string targetHero = !string.IsNullOrEmpty(meta.activeHero) ? meta.activeHero : "Dmitriy";

        if (heros != null)
        {
            // Every child except the target is deactivated; if several children share the target
            // name, the last one becomes activeHeroObj.
            foreach (Transform child in heros.transform)
            {
                bool shouldBeActive = (child.name == targetHero);
                if (child.gameObject.activeSelf != shouldBeActive)
                {
                    child.gameObject.SetActive(shouldBeActive);
                }
                if (shouldBeActive)
                {
                    activeHeroObj = child.gameObject;
                }
            }
        }
        else
        {
            // Without a "Heros" container the hero is looked up anywhere by name and only
            // activated, with no other hero switched off.
            activeHeroObj = FindDeepChild(targetHero);
            if (activeHeroObj != null && !activeHeroObj.activeSelf)
            {
                activeHeroObj.SetActive(true);
            }
        }

        if (activeHeroObj != null)
        {
            if (WorldManager.Instance != null)
            {
                WorldManager.Instance.SetActiveHero(activeHeroObj);
            }

            heroCollider = activeHeroObj.GetComponent<Collider2D>();

            if (meta.hasHeroPos)
            {
                activeHeroObj.transform.position = new Vector3(meta.heroX, meta.heroY, meta.heroZ);

                Vector3 scale = activeHeroObj.transform.localScale;
                // Only X scale is replaced, Y and Z are kept, and a near-zero saved value leaves
                // scale as it is.
                if (Mathf.Abs(meta.heroScaleX) > 0.001f)
                {
                    activeHeroObj.transform.localScale = new Vector3(meta.heroScaleX, scale.y, scale.z);
                }
            }
            SetSpriteFlipX(activeHeroObj, meta.heroFlipX);

            // Runs after the position change, so the controller state reflects the saved lock and
            // the mode set above.
            SetHeroMovementLocked(activeHeroObj, meta.isMovementLocked);
        }

        GameObject comps = FindDeepChild("Companions");
        if (comps != null)
        {
            if (meta.isCompanionActive && !string.IsNullOrEmpty(meta.activeCompanion))
            {
                if (WorldManager.Instance != null)
                {
                    WorldManager.YarnSetCompanion(meta.activeCompanion, true);
                }

                // Transform.Find looks among direct children by name; in this branch other
                // companions keep whatever active state they had.
                Transform compT = comps.transform.Find(meta.activeCompanion);
                if (compT != null)
                {
                    if (!compT.gameObject.activeSelf)
                    {
                        compT.gameObject.SetActive(true);
                    }

                    if (meta.hasCompanionPos)
                    {
                        compT.position = new Vector3(meta.compX, meta.compY, meta.compZ);
                        Vector3 scale = compT.localScale;
                        if (Mathf.Abs(meta.compScaleX) > 0.001f)
                        {
                            compT.localScale = new Vector3(meta.compScaleX, scale.y, scale.z);
                        }
                    }
                    SetSpriteFlipX(compT.gameObject, meta.compFlipX);
                }
            }
            else
            {
                // When no companion was active, every companion child is switched off and
                // WorldManager is told the fallback companion is off.
                foreach (Transform child in comps.transform)
                {
                    child.gameObject.SetActive(false);
                }

                if (WorldManager.Instance != null)
                {
                    WorldManager.YarnSetCompanion("Misha", false);
                }
            }
        }

        if (Camera.main != null)
        {
            if (meta.hasCameraPos)
            {
                Camera.main.transform.position = new Vector3(meta.camX, meta.camY, meta.camZ);
            }
            else if (meta.hasHeroPos)
            {
                // Without a saved camera, the camera is placed 3.5 units above the hero and keeps
                // its depth; a hero at (2, 1) puts the camera at (2, 4.5).
                Camera.main.transform.position = new Vector3(meta.heroX, meta.heroY + 3.5f, Camera.main.transform.position.z);
            }
        }

        // Background sprites are looked up under Resources/Novel_backgrounds and character sprites
        // under Resources/Characters before the wider search.
        RestoreImageState("SceneBackground", "Novel_backgrounds", 
                          meta.sceneBgActive, meta.sceneBgEnabled, meta.sceneBgAlpha, meta.sceneBgSpriteName);
        RestoreImageState("CharactersDisplay", "Characters", 
                          meta.charDisplayActive, meta.charDisplayEnabled, meta.charDisplayAlpha, meta.charSpriteName);

        RestoreBgmState(meta.activeBgmClip, meta.isBgmPlaying);
        RestoreSceneObjectStates(meta.sceneObjectStates);
    }

    /// <summary>
    /// The sequence is: reset pause and menus, stop dialogue, wait a frame, read the node and
    /// targets, prepare managers and apply state, then wait. Next it loads runner state and
    /// variables, waits, and replays the node at 100x with muted audio for up to 1.5 real seconds.
    /// Finally it restores collections, applies state again, sets box and voice, restarts animators
    /// and re-enables the hero collider.
    /// </summary>
    private System.Collections.IEnumerator LoadGameRoutine(int slot)
    {
        IsFastForwarding = true;
        // Pause may have left time at 0 or audio paused; the replay needs both running.
        Time.timeScale = 1f;
        AudioListener.pause = false;

        PauseMenu pm = UnityEngine.Object.FindFirstObjectByType<PauseMenu>(FindObjectsInactive.Include);
        if (pm != null)
        {
            pm.ResetPause();
        }

        PauseManager pmgr = UnityEngine.Object.FindFirstObjectByType<PauseManager>(FindObjectsInactive.Include);
        if (pmgr != null)
        {
            PauseManager.isPaused = false;
            if (pmgr.pauseMenuUI != null)
            {
                pmgr.pauseMenuUI.SetActive(false);
            }
        }

        if (mainMenuUI != null)
        {
            mainMenuUI.SetActive(false);
        }
        if (saveMenuUI != null)
        {
            saveMenuUI.SetActive(false);
        }
        if (loadMenuUI != null)
        {
            loadMenuUI.SetActive(false);
        }
        if (pauseMenuUI != null)
        {
            pauseMenuUI.SetActive(false);
        }

        // GameObject.Find only returns active objects, so this pass covers panels that are open
        // but not assigned above.
        string[] uiPaths = { "MainMenuCanvas", "LoadMenuPanelMM", "LoadMenuPanel", "SaveMenuPanel", "PausePanel" };
        foreach (string p in uiPaths)
        {
            GameObject uiObj = GameObject.Find(p);
            if (uiObj != null)
            {
                uiObj.SetActive(false);
            }
        }

        // The dialogue hierarchy must be active for the runner and presenter to work during the
        // replay.
        GameObject dialoguePanel = FindDeepChild("Dialogue System");
        if (dialoguePanel != null)
        {
            dialoguePanel.SetActive(true);
        }

        if (dialogueRunner == null)
        {
            dialogueRunner = UnityEngine.Object.FindFirstObjectByType<DialogueRunner>(FindObjectsInactive.Include);
        }
        if (dialogueRunner != null)
        {
            dialogueRunner.enabled = true;
            RegisterNodeListener();
            if (dialogueRunner.IsDialogueRunning)
            {
                dialogueRunner.Stop();
            }
        }

        VideoManager.StopVideo();
        VoiceManager.ClearFastForwardVoice();

        // One frame passes after stopping the runner and closing menus before any state is read or
        // applied.
        yield return null;

        SlotMeta meta = GetMeta(slot);

        // The metadata node name wins; the .node file is the fallback. With neither, the routine
        // ends with menus already closed and fast-forward switched off.
        string nodeToLoad = "";
        if (meta != null && !string.IsNullOrEmpty(meta.nodeName))
        {
            nodeToLoad = meta.nodeName.Trim();
        }
        else if (File.Exists(SlotNodePath(slot)))
        {
            nodeToLoad = File.ReadAllText(SlotNodePath(slot)).Trim();
        }

        if (string.IsNullOrEmpty(nodeToLoad))
        {
            IsFastForwarding = false;
            yield break;
        }

        // Without metadata every target is 0 or false, so the replay stops after the first counted
        // line with no wait active.
        int targetCheckpoints = meta != null ? meta.completedCheckpointsInNode : 0;
        bool shouldStopAtCheckpoint = meta != null && meta.wasWaitingForCheckpoint;
        int targetEyes = meta != null ? meta.completedEyesInNode : 0;
        bool shouldStopAtEye = meta != null && meta.wasWaitingForEye;
        int targetLineIdx = meta != null ? meta.dialogueLineIndex : 0;

        if (CheckpointManager.Instance != null)
        {
            // Managers are told the target counts before the node restarts, so their counters can
            // track progress toward it during the replay.
            CheckpointManager.Instance.PrepareForLoad(targetCheckpoints);
        }

        if (InteractiveEye.Instance == null)
        {
            InteractiveEye.Instance = FindFirstObjectByType<InteractiveEye>(FindObjectsInactive.Include);
        }
        if (InteractiveEye.Instance != null)
        {
            InteractiveEye.Instance.ResetStateForLoad(targetEyes);
        }

        GameObject activeHeroObj;
        Collider2D heroCollider;
        // The first application puts location, mode and hero in place before the replay, so the
        // node runs against the saved scene.
        ApplySpatialAndVisualState(meta, out activeHeroObj, out heroCollider);

        if (heroCollider != null)
        {
            // The hero collider stays off through the replay and for 0.1 real seconds afterwards,
            // so the hero registers no 2D contacts while it is being moved.
            heroCollider.enabled = false;
        }

        yield return null;

        if (File.Exists(SlotJsonPath(slot)))
        {
            dialogueRunner.LoadStateFromPersistentStorage($"slot_{slot}.json");
        }
        if (meta != null)
        {
            // Variables are applied after the runner state and again right after the node starts,
            // so the saved values are the ones in force when the replay begins.
            RestoreYarnVariables(meta.yarnVariables);
        }

        yield return null;

        if (dialogueRunner.IsDialogueRunning)
        {
            dialogueRunner.Stop();
        }

        // Counting is reset before the node starts; OnNodeStarted resets it again when the runner
        // reports the node.
        lastNodeName = nodeToLoad;
        currentNodeLineIndex = 0;
        ClearDisplayedDialogueText();
        SetDialogueBoxVisible(false);

        float prevVolume = AudioListener.volume;
        AudioListener.volume = 0f;
        // At 100x, a 0.02 s real frame advances scaled time by 2 s, so timed waits in the dialogue
        // pass almost at once; audio stays muted until the replay ends.
        Time.timeScale = 100f;

        dialogueRunner.StartDialogue(nodeToLoad);

        if (meta != null)
        {
            RestoreYarnVariables(meta.yarnVariables);
        }

        // The limit uses real time, which time scale does not affect, so the replay never runs
        // longer than 1.5 seconds even if the target is not reached.
        float startTime = Time.realtimeSinceStartup;
        float maxWallTime = 1.5f; 

        while (Time.realtimeSinceStartup - startTime < maxWallTime)
        {
            TrackCurrentDialogueLine();

            int currentCompletedCheckpoints = CheckpointManager.Instance != null ? CheckpointManager.Instance.CompletedCheckpointsInNode : 0;
            bool isWaitingCheckpoint = CheckpointManager.Instance != null && CheckpointManager.Instance.IsWaitingForCheckpoint;
            int currentCompletedEyes = InteractiveEye.Instance != null ? InteractiveEye.Instance.CompletedEyesInNode : 0;
            bool isWaitingEye = InteractiveEye.Instance != null && InteractiveEye.Instance.IsWaitingForClick;

            // Фаст-форвард останавливается, как только достигнута сохранённая точка ожидания (КПП, глаз или реплика).
            if (shouldStopAtCheckpoint)
            {
                // Saved while waiting at a checkpoint: for example, with 2 completed, the replay
                // stops at the first checkpoint wait reached with at least 2 completed.
                if (currentCompletedCheckpoints >= targetCheckpoints && isWaitingCheckpoint)
                {
                    break;
                }
            }
            else if (shouldStopAtEye)
            {
                if (currentCompletedEyes >= targetEyes && isWaitingEye)
                {
                    break;
                }
            }
            else
            {
                // Saved mid-dialogue: all counters must reach their targets with no wait active. A
                // saved index of 0 still needs one counted line, while an index of 5 needs five.
                if (currentCompletedCheckpoints >= targetCheckpoints && currentCompletedEyes >= targetEyes && currentNodeLineIndex >= Mathf.Max(1, targetLineIdx) && !isWaitingCheckpoint && !isWaitingEye)
                {
                    break;
                }
            }

            // Continue is clicked only when no wait is active, because checkpoint and eye waits
            // are cleared by player action, not by advancing lines.
            if (!isWaitingCheckpoint && !isWaitingEye)
            {
                ClickContinueToAdvanceLine();
            }

            yield return null; 
        }

        // Time scale and volume are restored whether the loop broke on its target or ran out of
        // time.
        Time.timeScale = 1f;
        AudioListener.volume = prevVolume;

        IsFastForwarding = false;

        if (meta != null && CheckpointManager.Instance != null)
        {
            // Applied after the replay so the saved collections replace anything the replay
            // changed; the waiting name is passed only when the save was made during a checkpoint
            // wait.
            CheckpointManager.Instance.RestoreSavedCollections(
                meta.unlockedTransitions, 
                meta.reachedCheckpoints, 
                meta.wasWaitingForCheckpoint ? meta.waitingForCheckpointName : "", 
                meta.completedCheckpointsInNode
            );
        }

        // The second application undoes anything the replay moved, switched or toggled, leaving
        // the saved state in place.
        ApplySpatialAndVisualState(meta, out activeHeroObj, out heroCollider);

        if (InteractiveEye.Instance != null)
        {
            InteractiveEye.Instance.EnsureVisibleIfWaiting();
        }

        // The fade overlay is made fully transparent, both through its CanvasGroup and its image
        // colour.
        GameObject fadeCanvas = FindDeepChild("FadeCanvas");
        if (fadeCanvas != null)
        {
            CanvasGroup fadeGroup = fadeCanvas.GetComponent<CanvasGroup>();
            if (fadeGroup != null)
            {
                fadeGroup.alpha = 0f;
            }
            Image fadeImage = fadeCanvas.GetComponentInChildren<Image>();
            if (fadeImage != null)
            {
                fadeImage.color = new Color(0f, 0f, 0f, 0f);
            }
        }

        // Either the saved wait flag or a live wait hides the box and drops the queued voice;
        // otherwise the box is shown and any voice held back during the replay is played.
        bool isWaitingCheckpointFinal = (meta != null && meta.wasWaitingForCheckpoint) || 
                                        (CheckpointManager.Instance != null && CheckpointManager.Instance.IsWaitingForCheckpoint);
        bool isWaitingEyeFinal = (meta != null && meta.wasWaitingForEye) || 
                                 (InteractiveEye.Instance != null && InteractiveEye.Instance.IsWaitingForClick);

        if (isWaitingCheckpointFinal || isWaitingEyeFinal)
        {
            ClearDisplayedDialogueText();
            SetDialogueBoxVisible(false);
            VoiceManager.ClearFastForwardVoice();
        }
        else
        {
            SetDialogueBoxVisible(true);
            VoiceManager.PlayPendingFastForwardVoiceIfAny();
        }

        // Runs after the second state application, so animators start from their default poses on
        // the final object states.
        RestoreAndRestartAllAnimators();

        if (activeHeroObj != null)
        {
            PlayerController pc = activeHeroObj.GetComponent<PlayerController>();
            if (pc != null)
            {
                // Set again after the animator restart: enabled only in adventure mode and only
                // when the save was not movement-locked; without metadata it stays disabled.
                pc.enabled = (meta != null && meta.isAdventureMode && !meta.isMovementLocked);
            }
        }

        // Real-time wait, so the delay is 0.1 s regardless of time scale.
        yield return new WaitForSecondsRealtime(0.1f);
        if (heroCollider != null)
        {
            heroCollider.enabled = true;
        }
    }

    /// <summary>
    /// Either the runner-state file or the metadata file counts as a save, matching the condition
    /// LoadGame checks.
    /// </summary>
    public bool HasSave(int slot) => File.Exists(SlotJsonPath(slot)) || File.Exists(SlotMetaPath(slot));

    /// <summary>
    /// Returns null when the metadata file is missing; fields absent from an older file keep their
    /// initializer values.
    /// </summary>
    public SlotMeta GetMeta(int slot)
    {
        if (!File.Exists(SlotMetaPath(slot))) return null;
        return JsonUtility.FromJson<SlotMeta>(File.ReadAllText(SlotMetaPath(slot)));
    }

    /// <summary>
    /// Builds a new texture and sprite on every call and does not destroy them; LoadImage resizes
    /// the 2x2 placeholder to the PNG's size, and the sprite covers the whole image with a centred
    /// pivot.
    /// </summary>
    public Sprite GetScreenshot(int slot)
    {
        if (!File.Exists(SlotImagePath(slot))) return null;
        byte[] bytes = File.ReadAllBytes(SlotImagePath(slot));
        Texture2D tex = new Texture2D(2, 2);
        tex.LoadImage(bytes);
        return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
    }
}
