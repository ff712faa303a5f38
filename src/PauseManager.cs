using TMPro;
using UnityEngine;

/// <summary>
/// Escape pauses and resumes the game while the main menu is closed. A pause shows the pause menu,
/// stops time and audio, hides the dialogue box and holds videos, voice and footsteps.
/// </summary>
public class PauseManager : MonoBehaviour
{
    public static PauseManager Instance;

    public static bool isPaused = false;

    /// <summary>
    /// True while the pause menu is open; gameplay input is ignored then.
    /// </summary>
    public static bool IsInputBlocked => isPaused;

    [Header("Меню паузы")]
    public GameObject pauseMenuUI;

    [Tooltip("Пока главное меню открыто, Escape не ставит паузу")]
    public GameObject mainMenuUI;

    private void Awake()
    {
        Instance = this;
        // A new scene starts unpaused, even when the previous one was left paused.
        isPaused = false;
    }

    private void Update()
    {
        if (!Input.GetKeyDown(KeyCode.Escape)) return;
        if (mainMenuUI != null && mainMenuUI.activeInHierarchy) return;

        if (isPaused)
        {
            Resume();
        }
        else
        {
            Pause();
        }
    }

    public void Pause()
    {
        // Hidden before isPaused is set, so the same call also turns the Line Advancer off.
        SaveSystem.SetDialogueBoxVisible(false);
        isPaused = true;

        if (pauseMenuUI != null) pauseMenuUI.SetActive(true);
        Time.timeScale = 0f;
        AudioListener.pause = true;

        VideoManager.PauseAllVideos(true);
        VoiceManager.SetPaused(true);
        FootstepManager.PauseAllFootsteps(true);
    }

    public void Resume()
    {
        isPaused = false;

        if (pauseMenuUI != null) pauseMenuUI.SetActive(false);
        Time.timeScale = 1f;
        AudioListener.pause = false;

        VideoManager.PauseAllVideos(false);
        VoiceManager.SetPaused(false);
        FootstepManager.PauseAllFootsteps(false);

        // Коробка диалога возвращается, только если реплика на экране и ее не держит КПП или глаз
        bool isWaitingForCheckpoint = CheckpointManager.Instance != null && CheckpointManager.Instance.IsWaitingForCheckpoint;
        bool isWaitingForEye = InteractiveEye.Instance != null && InteractiveEye.Instance.IsWaitingForClick;

        if (IsLineOnScreen() && !isWaitingForCheckpoint && !isWaitingForEye)
        {
            SaveSystem.SetDialogueBoxVisible(true);
        }
    }

    private static bool IsLineOnScreen()
    {
        if (SaveSystem.Instance == null || SaveSystem.Instance.linePresenter == null) return false;

        foreach (TextMeshProUGUI text in SaveSystem.Instance.linePresenter.GetComponentsInChildren<TextMeshProUGUI>(true))
        {
            if (text != null && !string.IsNullOrWhiteSpace(text.text)) return true;
        }
        return false;
    }
}
