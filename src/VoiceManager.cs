/*
 * Plays a voice clip for a dialogue line, reveals the line's text in step with the clip, then
 * advances the dialogue. PlayVoice, the "voice" Yarn command, either stores the clip name while
 * SaveSystem is fast-forwarding or calls PlayVoiceInternal, which loads the clip and starts
 * SyncTextCoroutine. The coroutine uses ApplyTypewriterSpeed to make the line presenter's own
 * typewriter near-instant and hides the advancer. It then grows maxVisibleCharacters with elapsed
 * clip time, restores the speed and clicks the advancer button when done. The static entry points
 * act on the instance that last ran Awake, so pause and fast-forward code can stop, hold or replay
 * the voice.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Yarn.Unity;

public class VoiceManager : MonoBehaviour
{
    /// <summary>
    /// Assigned unconditionally in Awake, so the latest instance wins; each static method does
    /// nothing while it is null.
    /// </summary>
    private static VoiceManager instance;

    [Header("Компоненты")]
    [SerializeField] private AudioSource audioSource;
    [SerializeField] private TextMeshProUGUI textComponent;
    [SerializeField] private GameObject linePresenterObject;
    [SerializeField] private GameObject lineAdvancerObject;
    
    [Header("Настройки")]
    [SerializeField] private int normalTextSpeed = 60; 
    /// <summary>
    /// Seconds of unblocked, unpaused time waited after a clip plays through before the advancer
    /// button is clicked.
    /// </summary>
    [SerializeField] private float autoAdvanceDelay = 0.15f;

    /// <summary>
    /// The running SyncTextCoroutine; it is stopped before a new one starts, so two clips never
    /// drive the same text.
    /// </summary>
    private Coroutine activeRoutine;
    private bool isVoicePaused = false;
    /// <summary>
    /// Static so PlayVoice can record a clip even before an instance exists; the empty string means
    /// nothing is pending.
    /// </summary>
    private static string pendingFastForwardClip = "";

    private void Awake()
    {
        instance = this;
        
        if (audioSource == null) audioSource = GetComponent<AudioSource>();
    }

    private void OnEnable()
    {
        if (textComponent != null)
        {
            // 99999 acts as "show everything" and undoes a 0 left by an interrupted sync.
            textComponent.maxVisibleCharacters = 99999;
        }
    }

    private void OnDisable()
    {
        // Disabling stops the coroutine before its own clean-up runs, so speed, advancer and
        // visible count are restored here; the advancer stays hidden while the game is paused.
        ApplyTypewriterSpeed(normalTextSpeed);
        
        if (lineAdvancerObject != null && !PauseManager.isPaused)
        {
            lineAdvancerObject.SetActive(true);
        }
        
        if (textComponent != null)
        {
            textComponent.maxVisibleCharacters = 99999;
        }
    }

    public static void SetPaused(bool pause)
    {
        if (instance == null || instance.audioSource == null) return;
        
        // Set before touching the audio so the sync loop stops counting time on its next frame.
        instance.isVoicePaused = pause;
        
        if (pause)
        {
            if (instance.audioSource.isPlaying)
            {
                instance.audioSource.Pause();
            }
        }
        else
        {
            instance.audioSource.UnPause();
        }
    }

    public static void ClearFastForwardVoice()
    {
        // Drops any pending clip and undoes what a running sync changed, except the advancer's
        // active state, which is left as it is.
        pendingFastForwardClip = "";
        if (instance != null)
        {
            if (instance.activeRoutine != null)
            {
                instance.StopCoroutine(instance.activeRoutine);
                instance.activeRoutine = null;
            }
            if (instance.audioSource != null)
            {
                instance.audioSource.Stop();
            }
            if (instance.textComponent != null)
            {
                instance.textComponent.maxVisibleCharacters = 99999;
            }
            instance.ApplyTypewriterSpeed(instance.normalTextSpeed);
        }
    }

    public static void PlayPendingFastForwardVoiceIfAny()
    {
        if (instance != null && !string.IsNullOrEmpty(pendingFastForwardClip))
        {
            // Cleared before playing, so a pending clip plays at most once.
            string clipToPlay = pendingFastForwardClip;
            pendingFastForwardClip = "";
            instance.PlayVoiceInternal(clipToPlay);
        }
    }

    [YarnCommand("voice")]
    public static void PlayVoice(string clipName)
    {
        // While fast-forwarding each call overwrites the stored name, so after skipping several
        // lines only the last voice is played later.
        if (SaveSystem.IsFastForwarding)
        {
            pendingFastForwardClip = clipName;
            return;
        }
        
        if (instance != null)
        {
            instance.PlayVoiceInternal(clipName);
        }
    }

    private void PlayVoiceInternal(string clipName)
    {
        // Looks under the Voices folder first, then treats the name as a full Resources path; an
        // unknown name returns without changing anything.
        AudioClip clip = Resources.Load<AudioClip>($"Voices/{clipName}") ?? 
                           Resources.Load<AudioClip>(clipName);

        if (clip == null) 
        {
            return;
        }

        // If the game is already paused, the clip is started and paused at once, so
        // SetPaused(false) resumes it from the start.
        isVoicePaused = PauseManager.isPaused;

        audioSource.Stop();
        audioSource.pitch = 1.0f;
        audioSource.volume = PlayerPrefs.GetFloat("Voice_Volume", 1.0f);
        
        audioSource.clip = clip;
        audioSource.Play();

        if (isVoicePaused)
        {
            audioSource.Pause();
        }

        if (activeRoutine != null) StopCoroutine(activeRoutine);
        // The clip length in seconds is how long the text reveal takes.
        activeRoutine = StartCoroutine(SyncTextCoroutine(clip.length));
    }

    public static void UpdateVoiceVolumeLive()
    {
        if (instance != null && instance.audioSource != null)
        {
            instance.audioSource.volume = PlayerPrefs.GetFloat("Voice_Volume", 1.0f);
        }
    }

    private System.Collections.IEnumerator SyncTextCoroutine(float clipLength)
    {
        // With the presenter's typewriter this fast, maxVisibleCharacters alone decides what is
        // visible.
        ApplyTypewriterSpeed(10000);

        if (lineAdvancerObject != null)
        {
            lineAdvancerObject.SetActive(false);
        }
        
        if (textComponent != null)
        {
            textComponent.maxVisibleCharacters = 0;
        }

        // Waiting to the end of this frame and then one more frame gives the presenter time to put
        // the new line into the text component before its characters are counted.
        yield return new WaitForEndOfFrame();
        yield return null;

        if (textComponent == null)
        {
            ApplyTypewriterSpeed(normalTextSpeed);
            if (lineAdvancerObject != null && !PauseManager.isPaused)
            {
                lineAdvancerObject.SetActive(true);
            }
            yield break;
        }

        textComponent.ForceMeshUpdate();
        int totalChars = textComponent.textInfo.characterCount;
        // Falls back to the raw string length when the mesh reports no characters.
        if (totalChars <= 0) totalChars = textComponent.text.Length;

        float timer = 0f;
        bool skippedByUser = false;

        // Runs while clip time remains and the audio is playing or held by a pause; a clip that
        // stops early ends the loop.
        while (timer < clipLength && (audioSource.isPlaying || PauseManager.isPaused || isVoicePaused || Time.timeScale == 0f))
        {
            // Fast-forward stops the voice and exits without the restoring steps below.
            if (SaveSystem.IsFastForwarding)
            {
                audioSource.Stop();
                yield break;
            }

            // The timer does not advance while input is blocked or paused, keeping the text
            // aligned with held audio.
            if (PauseManager.IsInputBlocked || isVoicePaused || Time.timeScale == 0f)
            {
                yield return null;
                continue; 
            }
            
            // Clicks over UI elements do not skip; Space always does.
            bool isOverUI = UnityEngine.EventSystems.EventSystem.current != null && UnityEngine.EventSystems.EventSystem.current.IsPointerOverGameObject();
            
            if (Input.GetKeyDown(KeyCode.Space) || (Input.GetMouseButtonDown(0) && !isOverUI))
            {
                audioSource.Stop();
                skippedByUser = true;
                break;
            }

            timer += Time.deltaTime;
            // Example: 40 characters, a 2 s clip, timer 0.5 s gives percent 0.25, so 10 characters
            // show.
            float percent = Mathf.Clamp01(timer / clipLength);
            
            textComponent.maxVisibleCharacters = Mathf.FloorToInt(totalChars * percent);
            yield return null;
        }

        // The line is never finished while paused or blocked.
        while (PauseManager.IsInputBlocked || isVoicePaused || Time.timeScale == 0f)
        {
            yield return null;
        }

        textComponent.maxVisibleCharacters = 99999;

        ApplyTypewriterSpeed(normalTextSpeed);

        // After a skip there is no delay and no automatic click; the advancer is only shown again.
        if (!skippedByUser)
        {
            float waitTimer = 0f;
            while (waitTimer < autoAdvanceDelay)
            {
                if (!PauseManager.IsInputBlocked && Time.timeScale > 0f)
                {
                    waitTimer += Time.deltaTime;
                }
                yield return null;
            }
        }

        while (PauseManager.IsInputBlocked || Time.timeScale == 0f)
        {
            yield return null;
        }

        if (lineAdvancerObject != null)
        {
            // While a checkpoint wait is active the advancer stays hidden and no click is sent.
            bool isWaitingForCheckpoint = CheckpointManager.Instance != null && CheckpointManager.Instance.IsWaitingForCheckpoint;
            
            lineAdvancerObject.SetActive(!isWaitingForCheckpoint);
            
            if (!skippedByUser && !isWaitingForCheckpoint)
            {
                var btn = lineAdvancerObject.GetComponent<Button>();
                // Invoking onClick advances the dialogue as if the player had pressed the button.
                if (btn != null) btn.onClick.Invoke(); 
            }
        }
    }

    /// <summary>
    /// Walks the presenter's scripts in component order and, for each listed name, checks a field
    /// before a property. The first one of int or float type is set and the method returns, so only
    /// one member ever changes.
    /// </summary>
    private void ApplyTypewriterSpeed(int speed)
    {
        if (linePresenterObject == null) return;

        MonoBehaviour[] scripts = linePresenterObject.GetComponents<MonoBehaviour>();
        System.Reflection.BindingFlags flags = 
            System.Reflection.BindingFlags.Public | 
            System.Reflection.BindingFlags.NonPublic | 
            System.Reflection.BindingFlags.Instance;

        string[] speedNames = { "lettersPerSecond", "LettersPerSecond", "_lettersPerSecond", 
                                "textSpeed", "charactersPerSecond", "typewriterEffectSpeed" };

        foreach (var script in scripts)
        {
            if (script == null) continue;
            System.Type type = script.GetType();

            foreach (string name in speedNames)
            {
                System.Reflection.FieldInfo field = type.GetField(name, flags);
                if (field != null)
                {
                    if (field.FieldType == typeof(int)) { field.SetValue(script, speed); return; }
                    if (field.FieldType == typeof(float)) { field.SetValue(script, (float)speed); return; }
                }

                System.Reflection.PropertyInfo prop = type.GetProperty(name, flags);
                if (prop != null && prop.CanWrite)
                {
                    if (prop.PropertyType == typeof(int)) { prop.SetValue(script, speed, null); return; }
                    if (prop.PropertyType == typeof(float)) { prop.SetValue(script, (float)speed, null); return; }
                }
            }
        }
    }
}
