/*
 * Shows, hides and animates one character portrait on screen in response to Yarn commands. Awake
 * sets the static Instance so that the static show_char, hide_char and talk_char commands can
 * reach this scene's Image. show_char swaps the sprite and reveals the image, talk_char sets the
 * bobbing flag, and hide_char hides the image and clears the flag. Update bobs the image while the
 * flag is set and the game is not paused; otherwise it eases the image back to its start position.
 */
using UnityEngine;
using UnityEngine.UI;
using Yarn.Unity;

public class SceneCharacterManager : MonoBehaviour
{
    [Header("Компонент картинки (Куда выводить персонажа)")]
    public Image characterImage; // Перетащи сюда Image со сцены
    
    [Header("Настройки покачивания")]
    public float bobbingSpeed = 12f;    // Скорость покачивания
    public float bobbingHeight = 10f;  // Высота покачивания в пикселях

    private Vector3 startPos;            // Запоминаем оригинальную позицию
    private bool isTalking = false;     // Флаг: говорит ли сейчас персонаж?

    public static SceneCharacterManager Instance;

    void Awake() 
    { 
        Instance = this; 
        if (characterImage != null)
        {
            // This position is captured once, before the image is hidden, and both the bobbing and
            // the easing measure from it for the rest of the object's life.
            startPos = characterImage.transform.localPosition; // Запоминаем место
            characterImage.gameObject.SetActive(false);         // Прячем картинку при старте игры
        }
    }

    void Update()
    {
        if (characterImage != null && characterImage.gameObject.activeInHierarchy)
        {
            // When the character is silent or the game is paused, the else branch closes
            // Time.deltaTime * 10 of the remaining gap each frame. That is about a sixth of the
            // gap at 60 fps, so the image settles back without a jump.
            if (isTalking && !PauseManager.isPaused)
            {
                // With speed 12 and height 10, the image swings between startPos.y - 10 and
                // startPos.y + 10, completing one cycle about every 0.52 seconds (2π / 12).
                float offset = startPos.y + Mathf.Sin(Time.time * bobbingSpeed) * bobbingHeight;
                characterImage.transform.localPosition = new Vector3(startPos.x, offset, startPos.z);
            }
            else
            {
                // Плавно возвращаем в исходное положение, когда никто не говорит
                characterImage.transform.localPosition = Vector3.Lerp(
                    characterImage.transform.localPosition, 
                    startPos, 
                    Time.deltaTime * 10f
                );
            }
        }
    }

    [YarnCommand("show_char")]
    public static void ShowChar(string spriteName)
    {
        // The command does nothing if no manager has run Awake yet or no Image is assigned.
        if (Instance == null || Instance.characterImage == null) return;

        // The sprite name is taken relative to Resources/Characters. A missing sprite leaves the
        // current sprite and visibility unchanged.
        Sprite charSprite = Resources.Load<Sprite>("Characters/" + spriteName);
        
        if (charSprite != null)
        {
            Instance.characterImage.sprite = charSprite;
            Instance.characterImage.gameObject.SetActive(true);
        }
        else
        {
            Debug.LogWarning($"Спрайт не найден в папке Resources/Characters/: {spriteName}");
        }
    }

    [YarnCommand("hide_char")]
    public static void HideChar()
    {
        if (Instance != null && Instance.characterImage != null)
        {
            Instance.characterImage.gameObject.SetActive(false);
            Instance.isTalking = false; // Если убрали — перестаем покачиваться
        }
    }

    // --- КОМАНДА ДЛЯ ОЖИВЛЕНИЯ ---
    [YarnCommand("talk_char")]
    public static void TalkChar(bool state)
    {
        if (Instance != null)
        {
            Instance.isTalking = state;
        }
    }
}
