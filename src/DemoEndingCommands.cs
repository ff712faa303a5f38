using UnityEngine;
using UnityEngine.Video;
using System.Collections;
using Yarn.Unity;
using UnityEngine.SceneManagement;

public class DemoEndingCommands : MonoBehaviour
{
    [Header("Настройки")]
    [Tooltip("Перетащи сюда компонент Video Player со сцены")]
    public VideoPlayer videoPlayer;
    
    [Tooltip("Точное имя сцены твоего главного меню (как в Build Settings)")]
    public string mainMenuSceneName = "MainMenu"; 

    // Команда воспроизведения видео на заданное время
    [YarnCommand("play_video_timed")]
    public IEnumerator PlayVideoTimed(string clipName, float duration)
    {
        if (videoPlayer != null)
        {
            // Включаем объект видеоплеера на сцене
            videoPlayer.gameObject.SetActive(true); 

            // Берём ролик по имени из папки Resources; если его нет, играет назначенный в инспекторе
            VideoClip clip = Resources.Load<VideoClip>(clipName);
            if (clip != null) videoPlayer.clip = clip;
            
            videoPlayer.Play();
            
            // Ждем указанное количество секунд
            yield return new WaitForSeconds(duration); 
            
            // Останавливаем видео
            videoPlayer.Stop(); 
            
            // Прячем объект обратно
            videoPlayer.gameObject.SetActive(false); 
        }
        else
        {
            Debug.LogWarning("[DemoEnding] Компонент VideoPlayer не привязан в Инспекторе!");
            // Если видео забыли прикрепить, просто не ломаем диалог, а ждем заданное время
            yield return new WaitForSeconds(duration); 
        }
    }

    // Команда ожидания клика игрока для продолжения истории
    [YarnCommand("wait_click")]
    public IEnumerator WaitClick()
    {
        // Защита от "пропуска" кадра из-за быстрого переключения сцен или проигрывания видео
        yield return new WaitForSeconds(0.2f); 
        
        // Ждем нажатия ЛКМ (или пробела / Enter для удобства)
        yield return new WaitUntil(() => 
            Input.GetMouseButtonDown(0) || 
            Input.GetKeyDown(KeyCode.Space) || 
            Input.GetKeyDown(KeyCode.Return)
        );
    }

    // Команда мягкого возврата в главное меню
    [YarnCommand("return_to_main_menu")]
    public void ReturnToMainMenu()
    {
        // Просто грузим меню как обычную сцену, без полного рестарта всей игры.
        // Это позволяет использовать кнопку "Продолжить", не теряя чекпоинты в памяти.
        SceneManager.LoadScene(mainMenuSceneName);
    }
}
