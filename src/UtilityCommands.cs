/*
 * Static Yarn command handlers for waiting on input, hiding scene objects, sound, screen shake and
 * moving the hero, plus the live volume refresh that the settings sliders call. Commands that need
 * a coroutine borrow the scene's DialogueRunner to run it. Music and effects play through two
 * lazily created persistent AudioSources. Music volume is the base volume from play_bgm times the
 * slider value. Overlapping shakes share static origin positions.
 */
using UnityEngine;
using Yarn.Unity;

public class UtilityCommands : MonoBehaviour
{
    // --- КОМАНДА ОЖИДАНИЯ ---
    [YarnCommand("wait_for_input")]
    public static Coroutine WaitForInput() 
    {
        DialogueRunner runner = Object.FindFirstObjectByType<DialogueRunner>();
        if (runner == null) return null;
        // The coroutine is started on the DialogueRunner because this static method has no
        // component of its own to run it. Returning the Coroutine lets Yarn wait for it to finish.
        return runner.StartCoroutine(WaitForInputRoutine());
    }
    
    private static System.Collections.IEnumerator WaitForInputRoutine()
    {
        // Skipping the first frame stops the key press that reached this command, still reading as
        // GetKeyDown in that frame, from ending the wait at once.
        yield return null; 
        while (true)
        {
            // Presses made while input is blocked or time is stopped are ignored, not queued.
            if (!PauseManager.IsInputBlocked && Time.timeScale > 0f)
            {
                if (Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Return) || Input.GetMouseButtonDown(0))
                    break;
            }
            yield return null; 
        }
    }

    [YarnCommand("hide_object")]
    public static void HideObject(string objectName)
    {
        GameObject obj = FindObjectIncludingInactive(objectName);
        if (obj != null) obj.SetActive(false);
    }

    // --- ПЕРЕМЕННЫЕ ДЛЯ БАЗОВОЙ ГРОМКОСТИ ТРЕКА ---
    public static float currentBgmBaseVolume = 1.0f; 
    /// <summary>
    /// Each source is created on first use and marked DontDestroyOnLoad, so one music source and
    /// one effects source survive scene loads.
    /// </summary>
    private static AudioSource sfxSource;
    private static AudioSource bgmSource;

    [YarnCommand("sfx")]
    public static void PlaySFX(string clipName) 
    {
        AudioClip clip = Resources.Load<AudioClip>("SFX/" + clipName) ?? Resources.Load<AudioClip>(clipName);
        if (clip == null) return;

        if (sfxSource == null) {
            GameObject g = new GameObject("SFX_Player"); DontDestroyOnLoad(g);
            sfxSource = g.AddComponent<AudioSource>();
        }
        sfxSource.volume = PlayerPrefs.GetFloat("Voice_Volume", 1.0f);
        sfxSource.PlayOneShot(clip);
    }

    [YarnCommand("shake_screen")]
    public static void ShakeScreen(float duration = 0.4f, float magnitude = 0.2f) 
    {
        DialogueRunner runner = Object.FindFirstObjectByType<DialogueRunner>();
        if (runner != null) runner.StartCoroutine(ShakeRoutine(duration, magnitude));
    }

    private static Vector3 shakeCamOrigin, shakeBgOrigin;
    /// <summary>
    /// This holds the last frame in which any shake loop ran. A new shake treats this frame or the
    /// previous one as a shake still running. The int.MinValue start makes the first shake capture
    /// fresh origins.
    /// </summary>
    private static int lastShakeFrame = int.MinValue;

    private static System.Collections.IEnumerator ShakeRoutine(float duration, float magnitude)
    {
        Transform camTransform = (Camera.main != null) ? Camera.main.transform : null;
        Transform vnBgTransform = (WorldManager.Instance != null && WorldManager.Instance.vnBackground != null) 
                                  ? WorldManager.Instance.vnBackground.transform : null;

        // A shake that starts while another still runs keeps the positions that one started from.
        if (lastShakeFrame != Time.frameCount && lastShakeFrame != Time.frameCount - 1)
        {
            shakeCamOrigin = (camTransform != null) ? camTransform.localPosition : Vector3.zero;
            shakeBgOrigin = (vnBgTransform != null) ? vnBgTransform.localPosition : Vector3.zero;
        }
        Vector3 originalCamPos = shakeCamOrigin;
        Vector3 originalBgPos = shakeBgOrigin;
        float elapsed = 0.0f;

        while (elapsed < duration)
        {
            // The frame is stamped on every pass, paused ones included, so a paused shake still
            // counts as running.
            lastShakeFrame = Time.frameCount;
            // While paused, positions are held at their origins and elapsed does not advance, so
            // the full duration plays out after resuming.
            if (PauseManager.isPaused || Time.timeScale == 0f) 
            {
                if (camTransform != null) camTransform.localPosition = originalCamPos;
                if (vnBgTransform != null) vnBgTransform.localPosition = originalBgPos;
                yield return null;
                continue; 
            }

            float x = Random.Range(-1f, 1f) * magnitude;
            float y = Random.Range(-1f, 1f) * magnitude;

            if (camTransform != null) 
                camTransform.localPosition = originalCamPos + new Vector3(x, y, 0f);

            // The background uses the same random pair scaled by 40. With magnitude 0.2, the
            // camera moves up to ±0.2 and the background up to ±8 on each axis.
            if (vnBgTransform != null && vnBgTransform.gameObject.activeInHierarchy) 
                vnBgTransform.localPosition = originalBgPos + new Vector3(x * 40f, y * 40f, 0f);

            elapsed += Time.deltaTime;
            yield return null;
        }

        if (camTransform != null) camTransform.localPosition = originalCamPos;
        if (vnBgTransform != null) vnBgTransform.localPosition = originalBgPos;
    }

    [YarnCommand("teleport_hero")]
    public static void TeleportHero(float xPosition)
    {
        PlayerController player = Object.FindFirstObjectByType<PlayerController>();
        if (player != null)
        {
            Vector3 pos = player.transform.position;
            pos.x = xPosition;
            player.transform.position = pos;
            
            CameraFollow cam = Object.FindFirstObjectByType<CameraFollow>();
            if (cam != null) cam.SnapToTarget();
        }
    }

    [YarnCommand("play_bgm")]
    public static void PlayBGM(string clipName, float volume = 1.0f) 
    {
        // The base volume is stored before the clip is loaded, so it changes even when the clip is
        // missing.
        currentBgmBaseVolume = volume; 
        AudioClip clip = Resources.Load<AudioClip>("BGM/" + clipName) ?? Resources.Load<AudioClip>(clipName);
        if (clip == null) return;

        if (bgmSource == null) {
            GameObject g = new GameObject("BGM_Player"); DontDestroyOnLoad(g);
            bgmSource = g.AddComponent<AudioSource>(); bgmSource.loop = true;
        }

        // Playing at base 0.8 with the default slider value of 0.25 gives a volume of 0.2.
        bgmSource.volume = currentBgmBaseVolume * PlayerPrefs.GetFloat("BGM_Volume", 0.25f);

        // Requesting the track already playing only updates its volume and does not restart it.
        if (bgmSource.clip == clip && bgmSource.isPlaying) return;
        bgmSource.clip = clip;
        bgmSource.Play();
    }

    [YarnCommand("stop_bgm")]
    public static void StopBGM() 
    {
        if (bgmSource != null && bgmSource.isPlaying) bgmSource.Stop();
    }

    // --- КОМАНДА: ЖИВОЕ ОБНОВЛЕНИЕ ГРОМКОСТИ ---
    public static void UpdateVolumesLive()
    {
        // Volumes are recomputed from the stored base and the current slider values. The refresh
        // is then passed on to the voice and footstep managers.
        if (bgmSource != null)
            bgmSource.volume = currentBgmBaseVolume * PlayerPrefs.GetFloat("BGM_Volume", 0.25f);

        if (sfxSource != null)
            sfxSource.volume = PlayerPrefs.GetFloat("Voice_Volume", 1.0f);

        // Вызываем мостик для мгновенного (Live) обновления голоса:
        VoiceManager.UpdateVoiceVolumeLive(); 
        FootstepManager.UpdateFootstepVolumesLive();
    }

    static GameObject FindObjectIncludingInactive(string name) {
        foreach (GameObject obj in Resources.FindObjectsOfTypeAll<GameObject>()) {
            // FindObjectsOfTypeAll also returns inactive objects and loaded assets. The
            // scene.IsValid check keeps only objects in a scene, and the first name match wins.
            if (obj.scene.IsValid() && obj.name == name) return obj;
        }
        return null;
    }
}
