/*
 * Switches the scene between a visual-novel background view and an adventure world, and tracks
 * which hero is controlled and which companion follows it. Yarn commands call static wrappers that
 * act on the single Instance. EnterDialogueMode shows the background and disables movement
 * scripts, while EnterAdventureMode shows the world and enables the player and active companion
 * unless movement is locked. YarnSwitchHero finds a hero by name, moves it to the old hero's
 * position and hands it to SetActiveHero. SetActiveHero retargets companions and the camera.
 * isMovementLocked is set by the lock commands and honoured by every later mode, hero or companion
 * change.
 */
using UnityEngine;
using Yarn.Unity;

public class WorldManager : MonoBehaviour
{
    /// <summary>
    /// The first instance to run Awake; a duplicate destroys only this component, not its
    /// GameObject.
    /// </summary>
    public static WorldManager Instance;

    [Header("VN (Только картинка)")]
    public GameObject vnBackground;

    [Header("Adventure")]
    public GameObject adventureWorld;
    public PlayerController playerController;
    [Header("Все доступные компаньоны")]
    public CompanionController[] allCompanions; 
    
    /// <summary>
    /// The one companion enabled in adventure mode; set by set_companion and cleared when that
    /// companion is switched off.
    /// </summary>
    private CompanionController activeCompanion;

    [Header("Камера")]
    public CameraFollow cameraFollow;

    [Header("Все герои")]
    public GameObject[] allHeroes;

    /// <summary>
    /// Starts false because Start ends in EnterDialogueMode.
    /// </summary>
    public bool IsAdventureMode { get; private set; }
    
    /// <summary>
    /// While true, mode, hero and companion changes keep the movement scripts disabled.
    /// </summary>
    private bool isMovementLocked = false;

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        else Destroy(this);
    }

    private void Start()
    {
        // Deactivates every listed hero except the one holding playerController, so among
        // allHeroes only the starting hero stays active.
        foreach (var hero in allHeroes)
        {
            if (hero == null) continue;
            
            // Пропускаем дефолтного героя из PlayerController, чтобы не отключить его случайно
            if (playerController != null && hero == playerController.gameObject) continue;
            
            hero.SetActive(false);
        }

        // Связываем компаньонов с игроком
        if (playerController != null)
        {
            foreach (var comp in allCompanions)
            {
                if (comp != null) comp.target = playerController.transform;
            }
        }

        EnterDialogueMode();
    }

    public void EnterDialogueMode()
    {
        IsAdventureMode = false;
        if (vnBackground != null) vnBackground.SetActive(true);
        if (adventureWorld != null) adventureWorld.SetActive(false);
        if (playerController != null) playerController.enabled = false;
        
        // Выключаем движки всех компаньонов
        foreach (var comp in allCompanions)
        {
            // Only the scripts are disabled; companion GameObjects keep their active state.
            if (comp != null) comp.enabled = false;
        }
    }

    public void EnterAdventureMode()
    {
        IsAdventureMode = true;
        if (vnBackground != null) vnBackground.SetActive(false);
        if (adventureWorld != null) adventureWorld.SetActive(true);
        if (playerController != null) playerController.enabled = !isMovementLocked;

        // Включаем движок только активного компаньона
        if (activeCompanion != null)
        {
            if (playerController != null) activeCompanion.target = playerController.transform;
            // The active companion's object is reactivated and snapped behind the player before
            // its script is enabled, so it does not slide in from an old position.
            activeCompanion.gameObject.SetActive(true);
            activeCompanion.SnapBehindTarget();
            activeCompanion.enabled = !isMovementLocked;
        }
    }

    public void SetActiveHero(GameObject hero)
    {
        if (hero == null) return;
        
        PlayerController newHero = hero.GetComponent<PlayerController>();
        // Objects without a PlayerController are ignored without any change.
        if (newHero == null) return;

        // Выключаем текущего, если это не тот же самый
        if (playerController != null && playerController != newHero)
        {
            playerController.enabled = false;
        }

        playerController = newHero;
        // Enabled only in adventure mode with movement unlocked, so a switch during dialogue
        // leaves the hero still until EnterAdventureMode.
        playerController.enabled = IsAdventureMode && !isMovementLocked;

        // Переподключаем всех компаньонов на нового героя
        foreach (var comp in allCompanions)
        {
            if (comp != null)
            {
                // Inactive companions are retargeted as well, so one turned on later follows the
                // right hero.
                comp.target = hero.transform;
                // Если компаньон сейчас активен, переносим его поскорее за новым героем (без скольжения)
                if (comp == activeCompanion && comp.gameObject.activeSelf) 
                {
                    comp.SnapBehindTarget();
                }
            }
        }
        
        // Переключаем камеру на нового героя
        if (cameraFollow != null)
        {
            cameraFollow.target = hero.transform;
            cameraFollow.SnapToTarget();
        }
    }

    // =========================================================
    // YARN SPINNER КОМАНДЫ
    // =========================================================
    
    [YarnCommand("start_adventure")]
    public static void YarnStartAdventure()
    {
        if (Instance != null)
        {
            Instance.EnterAdventureMode();
        }
    }

    [YarnCommand("start_dialogue")]
    public static void YarnStartDialogue()
    {
        if (Instance != null)
        {
            Instance.EnterDialogueMode();
        }
    }

    [YarnCommand("switch_hero")]
    public static void YarnSwitchHero(string heroName)
    {
        if (Instance == null) return;
        
        // Matching is a case-insensitive substring test on object names and the first hero in
        // allHeroes order wins; searching "hero" would pick whichever of "Hero_2" or "MainHero"
        // comes first.
        string searchName = heroName.ToLower().Trim();
        
        GameObject newHero = null;
        
        foreach(var hero in Instance.allHeroes)
        {
            if (hero == null) continue;
            
            // Поиск по имени объекта (надежный способ)
            if (hero.name.ToLower().Contains(searchName))
            {
                newHero = hero;
                break; // Нашли нужного
            }
        }
        
        if (newHero == null) 
        {
            return;
        }

        // Запоминаем позицию текущего героя
        Vector3 currentPos = Vector3.zero;
        // The position is read before every hero is deactivated below; if there is no current
        // controller the new hero keeps its own position.
        bool hasCurrentPos = false;
        
        if (Instance.playerController != null)
        {
            currentPos = Instance.playerController.transform.position;
            hasCurrentPos = true;
        }

        // Выключаем всех героев
        foreach (var hero in Instance.allHeroes)
        {
            // The current hero is deactivated too, then only the new one is turned back on.
            if (hero != null) hero.SetActive(false);
        }

        // Включаем нового
        newHero.SetActive(true);
        
        // Переносим нового героя на позицию прежнего
        if (hasCurrentPos)
        {
            newHero.transform.position = currentPos;
        }

        // Применяем смену
        Instance.SetActiveHero(newHero);
    }

    [YarnCommand("set_companion")]
    public static void YarnSetCompanion(string companionName, bool active)
    {
        if (Instance == null) return;
        
        string searchName = companionName.ToLower().Trim();

        foreach (var comp in Instance.allCompanions)
        {
            if (comp == null) continue;
            
            // Uses the same substring rule as heroes, but every matching companion is affected,
            // not only the first.
            bool isCompMatch = comp.gameObject.name.ToLower().Contains(searchName);
            
            if (isCompMatch)
            {
                comp.gameObject.SetActive(active);
                if (active)
                {
                    // Делаем компаньона активным
                    Instance.activeCompanion = comp;
                    if (Instance.playerController != null) comp.target = Instance.playerController.transform;
                    comp.SnapBehindTarget(); // Перелетает до игрока и начинает следовать
                    // The script runs only in adventure mode with movement unlocked; otherwise the
                    // companion is shown but stays still.
                    comp.enabled = Instance.IsAdventureMode && !Instance.isMovementLocked; // Движок включается
                }
                else
                {
                    // Если выключили именно текущего, сбрасываем его
                    if (Instance.activeCompanion == comp) Instance.activeCompanion = null;
                    comp.enabled = false;
                }
            } 
            else if (active && !isCompMatch)
            {
                // Выключаем всех остальных компаньонов
                if (Instance.activeCompanion == comp) Instance.activeCompanion = null;
                // Turning one companion on turns every other off; turning one off leaves the
                // others untouched.
                comp.gameObject.SetActive(false);
                comp.enabled = false;
            }
        }
    }

    [YarnCommand("flip_hero")]
    public static void YarnFlipHero(bool flipLeft)
    {
        if (Instance != null && Instance.playerController != null && Instance.playerController.spriteRenderer != null)
        {
            // flipX is true when flipLeft is true, mirroring the sprite.
            Instance.playerController.spriteRenderer.flipX = flipLeft;
        }
    }

    [YarnCommand("flip_companion")]
    public static void YarnFlipCompanion(bool flipLeft)
    {
        if (Instance != null && Instance.activeCompanion != null && Instance.activeCompanion.spriteRenderer != null)
        {
            Instance.activeCompanion.spriteRenderer.flipX = flipLeft;
        }
    }

    [YarnCommand("lock_movement")]
    public static void YarnLockMovement()
    {
        if (Instance != null)
        {
            // Disables the player and active companion at once; the flag keeps them disabled
            // through later mode or hero changes.
            Instance.isMovementLocked = true;
            if (Instance.playerController != null) Instance.playerController.enabled = false;
            if (Instance.activeCompanion != null) Instance.activeCompanion.enabled = false;
        }
    }

    [YarnCommand("unlock_movement")]
    public static void YarnUnlockMovement()
    {
        if (Instance != null)
        {
            Instance.isMovementLocked = false;
            if (Instance.IsAdventureMode)
            {
                if (Instance.playerController != null) Instance.playerController.enabled = true;
                // In dialogue mode only the flag changes, and EnterAdventureMode applies it later;
                // a companion whose object is inactive is not re-enabled.
                if (Instance.activeCompanion != null && Instance.activeCompanion.gameObject.activeSelf) 
                {
                    Instance.activeCompanion.enabled = true;
                }
            }
        }
    }
}
