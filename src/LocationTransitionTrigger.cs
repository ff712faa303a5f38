/*
 * A 2D trigger zone that moves the player to another location after a held key press. Trigger
 * callbacks set isPlayerInside when a PlayerController collider enters or leaves. While the player
 * is inside, adventure mode is on and CanUseTransition allows it, a prompt fades in and pulses.
 * Holding holdKey fills a progress image until currentHoldTime reaches holdDuration.
 * ExecuteTransition then records the transition with CheckpointManager and asks LocationManager to
 * switch to targetLocationName.
 */
using UnityEngine;
using UnityEngine.UI;

public class LocationTransitionTrigger : MonoBehaviour
{
    [Header("Настройки перехода")]
    public string transitionID = "";
    
    /// <summary>
    /// When empty, ExecuteTransition still records the checkpoint but changes no location.
    /// </summary>
    public string targetLocationName = "";
    
    /// <summary>
    /// Used only as the argument passed to CheckpointManager.CompleteTransition.
    /// </summary>
    public string nextYarnNode = "";

    [Header("Настройки удержания W")]
    public KeyCode holdKey = KeyCode.W;
    public float holdDuration = 1.0f; // Время удержания в секундах (1.0 = 100%)

    [Header("Визуал и анимация кнопки")]
    public GameObject promptVisual; 
    public Image progressFillImage; 
    
    [Tooltip("Скорость плавного появления кнопки")]
    public float fadeSpeed = 5f;
    [Tooltip("Скорость анимации дыхания/пульсации")]
    public float pulseSpeed = 4f;
    [Tooltip("Сила увеличения кнопки при пульсации")]
    public float pulseAmount = 0.08f;

    private bool isPlayerInside = false;
    private float currentHoldTime = 0f;
    private bool isTransitioning = false;
    
    private CanvasGroup promptCanvasGroup;
    /// <summary>
    /// Captured once in Start so that the pulse is always an offset from the authored scale and
    /// does not accumulate.
    /// </summary>
    private Vector3 originalPromptScale;

    void Start()
    {
        if (promptVisual != null)
        {
            promptCanvasGroup = promptVisual.GetComponent<CanvasGroup>();
            if (promptCanvasGroup == null)
            {
                // Added when missing, so the fade works on any prompt object.
                promptCanvasGroup = promptVisual.AddComponent<CanvasGroup>();
            }
            
            promptCanvasGroup.alpha = 0f;
            originalPromptScale = promptVisual.transform.localScale;
            // The prompt starts invisible and inactive. UpdateVisuals turns it on only once the
            // alpha rises above zero.
            promptVisual.SetActive(false);
        }
        
        if (progressFillImage != null)
        {
            progressFillImage.fillAmount = 0f;
        }
    }

    void Update()
    {
        // Runs before the early returns below, so the prompt keeps fading out after the player
        // leaves or a transition starts.
        UpdateVisuals();

        if (!isPlayerInside || isTransitioning) return;
        
        // Учитываем глобальные условия
        if (WorldManager.Instance != null && !WorldManager.Instance.IsAdventureMode) return;
        // A locked transition ignores the key entirely, so no progress builds up.
        if (!CanUseTransition()) return;

        // Логика удержания
        if (Input.GetKey(holdKey))
        {
            currentHoldTime += Time.deltaTime;
            
            // Отображаем прогресс заполнения
            if (progressFillImage != null)
            {
                // For example, with holdDuration 1.0, holding for 0.25 s shows a quarter fill.
                progressFillImage.fillAmount = currentHoldTime / holdDuration;
            }

            // Срабатывает только когда заполнилось на 100%
            if (currentHoldTime >= holdDuration)
            {
                // The check runs in the same frame as the increment, so the last frame of holding
                // triggers the transition immediately.
                ExecuteTransition();
            }
        }
        else
        {
            // Плавный сброс таймера
            if (currentHoldTime > 0f)
            {
                // Drains at twice the rate it fills. With holdDuration 1.0, releasing after 0.6 s
                // empties the bar in 0.3 s.
                currentHoldTime = Mathf.Max(0f, currentHoldTime - Time.deltaTime * 2f);
                if (progressFillImage != null)
                {
                    progressFillImage.fillAmount = currentHoldTime / holdDuration;
                }
            }
        }
    }

    private void UpdateVisuals()
    {
        if (promptVisual == null || promptCanvasGroup == null) return;

        // Uses the same conditions as Update's early returns, so the prompt is shown exactly when
        // holding would count.
        bool shouldBeVisible = isPlayerInside && !isTransitioning && CanUseTransition();
        if (WorldManager.Instance != null && !WorldManager.Instance.IsAdventureMode)
        {
            shouldBeVisible = false;
        }

        // Плавное появление
        float targetAlpha = shouldBeVisible ? 1f : 0f;
        // MoveTowards changes alpha by fadeSpeed per second. With fadeSpeed 5, a full fade in or
        // out takes 0.2 s.
        promptCanvasGroup.alpha = Mathf.MoveTowards(promptCanvasGroup.alpha, targetAlpha, Time.deltaTime * fadeSpeed);

        if (promptCanvasGroup.alpha > 0f)
        {
            if (!promptVisual.activeSelf) 
            {
                promptVisual.SetActive(true);
            }
            
            // Анимация пульсации (дыхания)
            float pulse = Mathf.Sin(Time.time * pulseSpeed) * pulseAmount;
            // The pulse is added to the scale, not multiplied. With pulseAmount 0.08 and an
            // original scale of 1, x and y swing between 0.92 and 1.08 while z stays unchanged.
            promptVisual.transform.localScale = originalPromptScale + new Vector3(pulse, pulse, 0f);
        }
        else
        {
            if (promptVisual.activeSelf)
            {
                promptVisual.SetActive(false);
            }
        }
    }

    private bool CanUseTransition()
    {
        // Если ID перехода не указан, то всегда разрешено
        if (string.IsNullOrEmpty(transitionID)) return true;

        // With no CheckpointManager, every transition counts as unlocked.
        if (CheckpointManager.Instance == null)
            return true;

        return CheckpointManager.Instance.IsTransitionUnlocked(transitionID);
    }

    private void ExecuteTransition()
    {
        // Set first, so Update returns early from the next frame on. Nothing in this class clears
        // the flag, so each instance fires at most once.
        isTransitioning = true;
        
        // Мгновенно скрываем уведомление и сбрасываем полосу
        if (promptCanvasGroup != null)
        {
            promptCanvasGroup.alpha = 0f;
        }
        
        if (progressFillImage != null)
        {
            progressFillImage.fillAmount = 0f;
        }

        // --- ВАЖНО: Сохраняем факт прохождения перехода ---
        if (CheckpointManager.Instance != null)
        {
            // Called even when transitionID is empty.
            CheckpointManager.Instance.CompleteTransition(transitionID, nextYarnNode);
        }

        // Переходим в локацию
        if (!string.IsNullOrEmpty(targetLocationName))
        {
            LocationManager lm = FindAnyObjectByType<LocationManager>();
            if (lm != null)
            {
                // Sent by name to LocationManager.GoTo, with DontRequireReceiver.
                lm.SendMessage("GoTo", targetLocationName, SendMessageOptions.DontRequireReceiver);
            }
        }
    }

    private void OnTriggerEnter2D(Collider2D collision)
    {
        // Only colliders carrying a PlayerController count, so other bodies entering the zone are
        // ignored.
        PlayerController player = collision.GetComponent<PlayerController>();
        if (player != null)
        {
            isPlayerInside = true;
            // Entering again restarts the hold from zero, so partial progress is not carried over.
            currentHoldTime = 0f;
            if (progressFillImage != null)
            {
                progressFillImage.fillAmount = 0f;
            }
        }
    }

    private void OnTriggerExit2D(Collider2D collision)
    {
        PlayerController player = collision.GetComponent<PlayerController>();
        if (player != null)
        {
            isPlayerInside = false;
            // Leaving clears progress at once, unlike the gradual drain in Update.
            currentHoldTime = 0f;
            if (progressFillImage != null)
            {
                progressFillImage.fillAmount = 0f;
            }
        }
    }
}
