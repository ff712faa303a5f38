using UnityEngine;
using UnityEngine.Video;
using System.Collections.Generic;
using Yarn.Unity;

// Этот скрипт отвечает за "магию" видео. Он позволяет показывать ролики 
// прямо по ходу диалога в игре (без переключения на отдельные видеоплееры).

public class VideoManager : MonoBehaviour
{
    [Header("Настройки экрана видео")]
    [SerializeField] private VideoPlayer videoPlayer;
    [SerializeField] private GameObject videoPanel;

    // Список активных видеоплееров, которые мы поставили на паузу.
    // Нужен, чтобы, когда игрок закончит читать диалог, мы могли включить видео обратно.
    private static readonly List<VideoPlayer> pausedPlayers = new List<VideoPlayer>();

    void Awake()
    {
        // Прячем панель видео в самом начале
        if (videoPanel != null)
        {
            videoPanel.SetActive(false);
        }

        // Подписываемся на событие окончания видео
        if (videoPlayer != null)
        {
            // loopPointReached also fires each time a looping clip wraps around, which is why
            // OnVideoFinished checks isLooping.
            videoPlayer.loopPointReached += OnVideoFinished;
        }
    }

    // Если видео доиграло до конца и не было настроено на зацикливание — прячем панель обратно
    private void OnVideoFinished(VideoPlayer vp)
    {
        if (!vp.isLooping && videoPanel != null)
        {
            videoPanel.SetActive(false);
        }
    }

    // --- РАБОТА С ПАУЗОЙ ---
    public static void PauseAllVideos(bool pause)
    {
        // The list is static and holds players from every scene, so a second pause(true) without a
        // resume replaces the earlier list.
        if (pause)
        {
            // Игра встала на паузу (вызван диалог).
            // Мы идем по всем запущенным в сцене видеоплеерам и замораживаем их.
            pausedPlayers.Clear();
            // Inactive players are left out; only players that were actually playing get recorded,
            // so videos the player had stopped are not restarted.
            VideoPlayer[] allPlayers = Object.FindObjectsByType<VideoPlayer>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            
            foreach(var p in allPlayers)
            {
                if (p != null && p.isPlaying) 
                {
                    p.Pause();
                    pausedPlayers.Add(p);
                }
            }
        }
        else
        {
            // Игра возобновилась (диалог закрыт).
            // Мы идем по нашему списку замороженных плееров и размораживаем их обратно.
            foreach(var p in pausedPlayers)
            {
                // Players that were destroyed or deactivated while paused are skipped, and the
                // list is still cleared.
                if (p != null && p.gameObject.activeInHierarchy) 
                {
                    p.Play();
                }
            }
            pausedPlayers.Clear();
        }
    }

    // --- ПУБЛИЧНЫЕ КОМАНДЫ ДЛЯ ДИАЛОГОВ YARN ---

    // Команда: показать видео на один раз (без цикла)
    [YarnCommand("play_video")]
    public static void PlayVideo(string videoName)
    {
        VideoManager manager = Object.FindFirstObjectByType<VideoManager>();
        if (manager != null) manager.StartVideoProcess(videoName, loop: false);
    }

    // Команда: показать видео бесконечно по кругу (полезно для фоновых анимаций в кадре)
    [YarnCommand("play_video_loop")]
    public static void PlayVideoLoop(string videoName)
    {
        VideoManager manager = Object.FindFirstObjectByType<VideoManager>();
        if (manager != null) manager.StartVideoProcess(videoName, loop: true);
    }

    // Команда: принудительно закрыть видео из диалога
    [YarnCommand("stop_video")]
    public static void StopVideo()
    {
        VideoManager manager = Object.FindFirstObjectByType<VideoManager>();
        if (manager != null) manager.StopVideoProcess();
    }

    // --- ВНУТРЕННИЕ МЕТОДЫ ИСПОЛНЕНИЯ ---
    private void StartVideoProcess(string videoName, bool loop)
    {
        if (videoPlayer == null || videoPanel == null)
        {
            Debug.LogError("[VideoManager] VideoPlayer или VideoPanel не назначены в инспекторе!");
            return;
        }

        // Загружаем файл видео из папки Resources
        VideoClip clip = Resources.Load<VideoClip>(videoName);
        
        if (clip != null)
        {
            videoPlayer.clip = clip;
            videoPlayer.isLooping = loop;
            
            // Показываем панель и запускаем видеопоток
            videoPanel.SetActive(true);
            // Play is called before the pause check, so a video started during a pause is prepared
            // and then held on its first frames until PauseAllVideos(false).
            videoPlayer.Play();

            // Если в этот момент как раз идет диалог (игра на паузе), сразу же ставим это 
            // видео на паузу и добавляем его в список отложенных на будущее.
            if (PauseManager.isPaused)
            {
                videoPlayer.Pause();
                if (!pausedPlayers.Contains(videoPlayer))
                {
                    pausedPlayers.Add(videoPlayer);
                }
            }
        }
        else
        {
            Debug.LogError($"[VideoManager] Видеофайл '{videoName}' не найден в папке Resources!");
        }
    }

    private void StopVideoProcess()
    {
        if (videoPlayer != null) 
        {
            // Removed first so that a later resume does not restart a video that was stopped on
            // purpose.
            pausedPlayers.Remove(videoPlayer);
            videoPlayer.Stop();
            videoPlayer.isLooping = false; // Снимаем цикл, чтобы не завис
        }
        
        // Прячем панель видео
        if (videoPanel != null) videoPanel.SetActive(false);
    }
}
