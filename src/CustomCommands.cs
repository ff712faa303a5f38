using UnityEngine;
using Yarn.Unity;
using System.Collections;

public class CustomCommands : MonoBehaviour
{
    // Объявляем команду. В Yarn Spinner она выглядит как <<play_music Boom-Boom>>
    [YarnCommand("play_music")]
    public static void PlayMusic(string track)
    {
        Debug.Log($"[music] {track}");
    }

    // То же самое для звуков
    [YarnCommand("play_sound")]
    public static void PlaySound(string sfx)
    {
        Debug.Log($"[sfx] {sfx}");
    }

    // То же самое для спрайтов
    [YarnCommand("show")]
    public static void Show(string sprite)
    {
        Debug.Log($"[show] {sprite}");
    }

    // То же самое для спрайтов
    [YarnCommand("hide")]
    public static void Hide(string sprite)
    {
        Debug.Log($"[hide] {sprite}");
    }

    // Затемнение экрана
    [YarnCommand("fade_out")]
    public static IEnumerator FadeOut(float duration = 1f)
    {
        // With no FadeManager the command ends at once and the dialogue goes on without a fade.
        if (FadeManager.Instance == null) yield break;
        
        bool isDone = false;
        // A fade started later cancels this one through StopAllCoroutines, and its callback never
        // fires, so this command would wait forever.
        FadeManager.Instance.FadeOut(duration, () => isDone = true);
        
        // Ждем, пока анимация не завершится, и только после этого Yarn Spinner читает следующую реплику
        yield return new WaitUntil(() => isDone);
    }

    [YarnCommand("fade_in")]
    public static IEnumerator FadeIn(float duration = 1f)
    {
        if (FadeManager.Instance == null) yield break;
        
        bool isDone = false;
        FadeManager.Instance.FadeIn(duration, () => isDone = true);
        
        yield return new WaitUntil(() => isDone);
    }
}
