/*
 * Binds the music and voice sliders to PlayerPrefs keys and stops game time while the settings
 * panel is open. Each slider change saves its value and then has UtilityCommands recompute the
 * volume of every source already playing.
 */
using UnityEngine;
using UnityEngine.UI;

public class SettingsManager : MonoBehaviour
{
    [Header("Окна")]
    public GameObject settingsPanel; 

    [Header("Слайдеры")]
    public Slider bgmSlider;
    public Slider voiceSlider;

    void Start()
    {
        if (bgmSlider != null)
        {
            // The value is set before the listener is added, so loading the saved level does not
            // fire SetBGMVolume. The 0.25 default matches the one UtilityCommands uses.
            bgmSlider.value = PlayerPrefs.GetFloat("BGM_Volume", 0.25f);
            bgmSlider.onValueChanged.AddListener(SetBGMVolume);
        }

        if (voiceSlider != null)
        {
            voiceSlider.value = PlayerPrefs.GetFloat("Voice_Volume", 1.0f);
            voiceSlider.onValueChanged.AddListener(SetVoiceVolume);
        }
    }

    // ВЫЗЫВАЕТСЯ ПРИ СДВИГЕ МУЗЫКИ
    public void SetBGMVolume(float volume)
    {
        PlayerPrefs.SetFloat("BGM_Volume", volume); // Актуально для будущих запусков музыки
        UtilityCommands.UpdateVolumesLive(); // Обновление ЖИВЬЕМ!
    }

    // ВЫЗЫВАЕТСЯ ПРИ СДВИГЕ ГОЛОСА
    public void SetVoiceVolume(float volume)
    {
        PlayerPrefs.SetFloat("Voice_Volume", volume);
        UtilityCommands.UpdateVolumesLive(); // Обновление ЖИВЬЕМ!
    }

    // --- МЕТОДЫ ДЛЯ КНОПОК ---

    public void OpenSettings()
    {
        if (settingsPanel != null) settingsPanel.SetActive(true);
        // With time scale at zero, wait_for_input ignores presses and running shakes hold still.
        Time.timeScale = 0f; 
    }

    public void CloseSettings()
    {
        if (settingsPanel != null) settingsPanel.SetActive(false);
        Time.timeScale = 1f; 
    }
}
