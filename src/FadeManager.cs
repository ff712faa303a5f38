/*
 * Fades a full-screen UI Image between transparent and opaque black, one fade at a time. It
 * reports the end of each fade through an optional callback.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;

public class FadeManager : MonoBehaviour
{
    public static FadeManager Instance;
    public Image fadePanel; // Ссылка на черную Image UI

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            // A second copy destroys its whole GameObject, leaving the first as Instance.
            Destroy(gameObject);
        }
    }

    public void FadeOut(float duration = 0.4f, System.Action onComplete = null)
    {
        // Starting a fade stops the running one, so an interrupted fade never calls its
        // onComplete.
        StopAllCoroutines();
        StartCoroutine(FadeRoutine(0f, 1f, duration, onComplete));
    }

    public void FadeIn(float duration = 0.4f, System.Action onComplete = null)
    {
        StopAllCoroutines();
        StartCoroutine(FadeRoutine(1f, 0f, duration, onComplete));
    }

    private IEnumerator FadeRoutine(float from, float to, float duration, System.Action onComplete)
    {
        if (fadePanel == null)
        {
            onComplete?.Invoke();
            yield break;
        }

        fadePanel.raycastTarget = true; // Блокируем клики по экрану на время анимации
        
        float t = 0f;
        while (t < duration)
        {
            // Unscaled time keeps fades running while timeScale is zero.
            t += Time.unscaledDeltaTime;
            float alpha = Mathf.Lerp(from, to, t / duration);
            fadePanel.color = new Color(0f, 0f, 0f, alpha);
            yield return null;
        }

        // This is needed for a zero or negative duration, where the loop never runs.
        fadePanel.color = new Color(0f, 0f, 0f, to);
        fadePanel.raycastTarget = false; // Снимаем блокировку, когда юзеру уже можно влиять на сцену
        
        onComplete?.Invoke();
    }
}
