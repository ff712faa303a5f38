/*
 * Shows a clickable sprite at a named spawn point when a Yarn script runs catch_eye, and holds
 * that command until the player clicks inside the sprite's 2D collider. The static command finds
 * or activates the instance, replaces any running eye routine and waits for it to finish. Update
 * detects the click and sets the flag the routine polls. completedEyesInNode counts eyes caught
 * since the current node started. ResetStateForLoad sets how many upcoming eyes complete instantly
 * while SaveSystem is fast-forwarding.
 */
using UnityEngine;
using System.Collections;
using Yarn.Unity;

[System.Serializable]
public class EyeSpawnPoint
{
    public string id;
    public Transform pointTransform;
}

[RequireComponent(typeof(Collider2D))]
public class InteractiveEye : MonoBehaviour
{
    /// <summary>
    /// Overwritten by each instance that wakes; the command searches for an instance if this is
    /// null.
    /// </summary>
    public static InteractiveEye Instance;

    [Header("Точки спавна")]
    public EyeSpawnPoint[] spawnPoints;

    [Header("Настройки вращения")]
    public bool useRandomRotation = true;
    public float minRotationZ = -45f;
    public float maxRotationZ = 45f;

    private SpriteRenderer spriteRenderer;
    private Collider2D col;
    /// <summary>
    /// Set by Update on a hit and polled by CatchEyeRoutine; each routine run clears it first.
    /// </summary>
    private bool isClicked = false;
    private bool isWaitingForClick = false;
    private string currentPointId = "";

    /// <summary>
    /// Reset when a Yarn node starts, except during fast-forward, so a replay keeps the count
    /// across nodes.
    /// </summary>
    private int completedEyesInNode = 0;
    /// <summary>
    /// Each eye skipped during fast-forward uses one; once this reaches zero, eyes are shown and
    /// wait for a real click.
    /// </summary>
    private int fastForwardEyesRemaining = 0;
    private Coroutine activeEyeCoroutine;

    public bool IsWaitingForClick => isWaitingForClick;
    public string CurrentPointId => currentPointId;
    public int CompletedEyesInNode => completedEyesInNode;

    void Awake()
    {
        Instance = this;
        spriteRenderer = GetComponent<SpriteRenderer>();
        col = GetComponent<Collider2D>();
        HideEye();
    }

    void Start()
    {
        if (!isWaitingForClick) HideEye();

        // Inactive runners are included. Removing the listener before adding it keeps it from
        // being subscribed twice.
        var runner = FindFirstObjectByType<DialogueRunner>(FindObjectsInactive.Include);
        if (runner != null)
        {
            runner.onNodeStart.RemoveListener(OnYarnNodeStarted);
            runner.onNodeStart.AddListener(OnYarnNodeStarted);
        }
    }

    private void OnYarnNodeStarted(string nodeName)
    {
        if (!SaveSystem.IsFastForwarding)
        {
            completedEyesInNode = 0;
        }
    }

    void Update()
    {
        if (!isWaitingForClick) return;
        // During pause or zero time scale clicks are ignored, and the routine keeps waiting.
        if (PauseManager.IsInputBlocked || PauseManager.isPaused || Time.timeScale == 0f) return;

        if (!SaveSystem.IsFastForwarding)
        {
            SaveSystem.SetDialogueBoxVisible(false);
        }

        if (Input.GetMouseButtonDown(0) && Camera.main != null && col != null)
        {
            // The click point becomes a 2D world point, and OverlapPoint tests it against the
            // collider at its current position and rotation.
            Vector2 mousePos = Camera.main.ScreenToWorldPoint(Input.mousePosition);
            if (col.OverlapPoint(mousePos))
            {
                Debug.Log($"[InteractiveEye] Клик по глазу ({currentPointId}) засчитан!");
                isClicked = true;
            }
        }
    }

    /// <summary>
    /// Stops every coroutine on this component, clears all waiting state and hides the eye.
    /// Negative counts become 0. Example: 2 makes the next two catch_eye calls during fast-forward
    /// complete at once.
    /// </summary>
    public void ResetStateForLoad(int eyesToAutoSkip)
    {
        if (activeEyeCoroutine != null)
        {
            StopCoroutine(activeEyeCoroutine);
            activeEyeCoroutine = null;
        }
        StopAllCoroutines();

        isClicked = false;
        isWaitingForClick = false;
        currentPointId = "";
        completedEyesInNode = 0;
        fastForwardEyesRemaining = Mathf.Max(0, eyesToAutoSkip);

        HideEye();
    }

    /// <summary>
    /// Activates the object if it is inactive, since Unity cannot start coroutines on an inactive
    /// object, and stops any previous eye routine first.
    /// </summary>
    [YarnCommand("catch_eye")]
    public static IEnumerator CatchEyeStatic(string pointId)
    {
        if (Instance == null)
        {
            Instance = FindFirstObjectByType<InteractiveEye>(FindObjectsInactive.Include);
        }

        if (Instance != null)
        {
            if (!Instance.gameObject.activeSelf)
            {
                Instance.gameObject.SetActive(true);
            }

            if (Instance.activeEyeCoroutine != null)
            {
                Instance.StopCoroutine(Instance.activeEyeCoroutine);
                Instance.activeEyeCoroutine = null;
            }

            // Stores the new routine and yields on it, so the Yarn command finishes only when the
            // eye is done.
            yield return Instance.activeEyeCoroutine = Instance.StartCoroutine(Instance.CatchEyeRoutine(pointId));
        }
        else
        {
            Debug.LogError("[InteractiveEye] Объект Eye со скриптом InteractiveEye не найден на сцене!");
        }
    }

    private IEnumerator CatchEyeRoutine(string pointId)
    {
        // ПЕРЕМОТКА: Моментальный мгновенный скип глаза без ХУДа и Physics2D.SyncTransforms
        if (SaveSystem.IsFastForwarding && fastForwardEyesRemaining > 0)
        {
            fastForwardEyesRemaining--;
            completedEyesInNode++;

            isClicked = false;
            isWaitingForClick = false;
            currentPointId = "";
            HideEye();

            yield break; // Немедленный выход без задержек и перерисовки интерфейса
        }

        isClicked = false;
        currentPointId = pointId;

        bool spawnFound = false;
        if (spawnPoints != null)
        {
            foreach (var sp in spawnPoints)
            {
                if (sp != null && sp.id == pointId && sp.pointTransform != null)
                {
                    // Takes X and Y from the spawn point and keeps the eye's own Z.
                    transform.position = new Vector3(sp.pointTransform.position.x, sp.pointTransform.position.y, transform.position.z);
                    spawnFound = true;
                    break;
                }
            }
        }

        // An unknown id only logs a warning; the eye still appears at its previous position.
        if (!spawnFound)
        {
            Debug.LogWarning($"[InteractiveEye] Точка с ID '{pointId}' не найдена в списке Spawn Points!");
        }

        if (useRandomRotation)
        {
            float randomZ = Random.Range(minRotationZ, maxRotationZ);
            transform.rotation = Quaternion.Euler(0, 0, randomZ);
        }
        else
        {
            transform.rotation = Quaternion.identity;
        }

        ShowEye();

        // Syncs physics so the collider matches the new position and rotation before the first
        // click test.
        Physics2D.SyncTransforms();

        isWaitingForClick = true;
        SaveSystem.SetDialogueBoxVisible(false);

        // Ends only on a click; otherwise the routine is stopped by ResetStateForLoad or by
        // another catch_eye.
        while (!isClicked)
        {
            if (!SaveSystem.IsFastForwarding)
            {
                SaveSystem.SetDialogueBoxVisible(false);
            }
            yield return null;
        }

        isWaitingForClick = false;
        currentPointId = "";
        completedEyesInNode++;
        HideEye();
        activeEyeCoroutine = null;
    }

    /// <summary>
    /// Makes the sprite and collider match the waiting state, for example after something else
    /// changed their visibility.
    /// </summary>
    public void EnsureVisibleIfWaiting()
    {
        if (isWaitingForClick)
        {
            ShowEye();
            Physics2D.SyncTransforms();
        }
        else
        {
            HideEye();
        }
    }

    /// <summary>
    /// Looks up components lazily, so this also works if it runs before Awake has cached them.
    /// </summary>
    private void ShowEye()
    {
        if (spriteRenderer == null) spriteRenderer = GetComponent<SpriteRenderer>();
        if (col == null) col = GetComponent<Collider2D>();

        if (spriteRenderer != null) spriteRenderer.enabled = true;
        if (col != null) col.enabled = true;
    }

    private void HideEye()
    {
        if (spriteRenderer == null) spriteRenderer = GetComponent<SpriteRenderer>();
        if (col == null) col = GetComponent<Collider2D>();

        if (spriteRenderer != null) spriteRenderer.enabled = false;
        if (col != null) col.enabled = false;
    }
}
