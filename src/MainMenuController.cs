/*
 * Runs the main menu. On Start it shows the menu canvas, hides the load panel, sets Time.timeScale
 * to 0 and plays the menu music. NewGame restores time scale to 1 and starts the Yarn dialogue at
 * startNode, after a fade when FadeManager exists or immediately otherwise. OpenLoadMenu and
 * CloseLoadMenu swap the load panel with the background and buttons.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using Yarn.Unity; 

public class MainMenuController : MonoBehaviour
{
    public GameObject mainMenuCanvas;
    public GameObject background;
    public GameObject buttonsPanel;
    public GameObject loadMenuPanelMM;

    public string startNode = "start";

    public DialogueRunner dialogueRunner;

    [Header("Настройки музыки")]
    [Tooltip("Впиши сюда название файла музыки из папки Resources/BGM")]
    public string menuMusicName = "menu_theme"; // Пример: имя файла Resources/BGM/menu_theme

    private void Start()
    {
        if (mainMenuCanvas != null)
        {
            mainMenuCanvas.SetActive(true);
        }

        if (loadMenuPanelMM != null)
        {
            loadMenuPanelMM.SetActive(false);
        }

        // Freezes scaled-time gameplay while the menu is shown. NewGame and QuitGame set it back
        // to 1.
        Time.timeScale = 0f;

        // Запуск звука главного меню
        if (!string.IsNullOrEmpty(menuMusicName))
        {
            UtilityCommands.PlayBGM(menuMusicName, 1f);
        }
    }

    public void NewGame()
    {
        if (FadeManager.Instance != null)
        {
            // The hide, unfreeze and dialogue start happen only in the callback, after the 0.4 s
            // fade has finished.
            FadeManager.Instance.FadeOut(0.4f, () => 
            {
                if (mainMenuCanvas != null) 
                {
                    mainMenuCanvas.SetActive(false);
                }
                
                Time.timeScale = 1f;

                if (dialogueRunner != null)
                {
                    dialogueRunner.StartDialogue(startNode);
                }
            });
        }
        else
        {
            // Если FadeManager почему-то не найден, скрываем сразу по старой схеме
            if (mainMenuCanvas != null)
            {
                mainMenuCanvas.SetActive(false);
            }

            Time.timeScale = 1f;

            if (dialogueRunner != null)
            {
                dialogueRunner.StartDialogue(startNode);
            }
        }
    }

    public void OpenLoadMenu()
    {
        // CloseLoadMenu mirrors these three toggles exactly.
        if (background != null) background.SetActive(false);
        if (buttonsPanel != null) buttonsPanel.SetActive(false);
        if (loadMenuPanelMM != null) loadMenuPanelMM.SetActive(true);
    }

    public void CloseLoadMenu()
    {
        if (loadMenuPanelMM != null) loadMenuPanelMM.SetActive(false);
        if (background != null) background.SetActive(true);
        if (buttonsPanel != null) buttonsPanel.SetActive(true);
    }

    public void QuitGame()
    {
        Time.timeScale = 1f;
        // Application.Quit is ignored in the Unity Editor, so there the scene keeps running at
        // normal speed.
        Application.Quit();
    }
}
