/*
 * Switches the interface text between Russian and English and remembers the choice. SetRussian and
 * SetEnglish first set the static currentLanguage and slotWord, then call UpdateUI, which reads
 * currentLanguage to fill every assigned label. They then call ChangeYarnLanguage, which saves the
 * language code under the PlayerPrefs key "Yarn.Language". ChangeYarnLanguage also writes that
 * code by reflection into each LineProviderBehaviour in the scene. On Start the saved key decides
 * which of the two setters runs.
 */
using TMPro;
using UnityEngine;
using Yarn.Unity; // нужно для работы с Yarn Spinner
using System.Reflection; // для поиска переменной языка в LineProvider

public class LanguageManager : MonoBehaviour
{
    /// <summary>
    /// Static, so the value is shared by all instances. UpdateUI treats exactly "RU" as Russian and
    /// any other value as English.
    /// </summary>
    public static string currentLanguage = "RU";
    /// <summary>
    /// Static and changed together with currentLanguage by the two setters. Nothing in this class
    /// reads it.
    /// </summary>
    public static string slotWord = "Слот";

    [Header("Главное меню (MainMenuCanvas)")]
    public TextMeshProUGUI mainNewGame;
    public TextMeshProUGUI mainLoadGame;
    public TextMeshProUGUI mainSettings;
    public TextMeshProUGUI mainExit;

    [Header("Меню Паузы (PauseCanvas)")]
    public TextMeshProUGUI pauseResume;
    public TextMeshProUGUI pauseSave;
    public TextMeshProUGUI pauseLoad;
    public TextMeshProUGUI pauseSettings;
    public TextMeshProUGUI pauseExit;

    [Header("Настройки")]
    public TextMeshProUGUI labelSoundVol;
    public TextMeshProUGUI labelVoiceVol;

    [Header("Экраны Сохранения / Загрузки")]
    public TextMeshProUGUI saveMenuTitle;
    public TextMeshProUGUI loadMenuTitle;   // Главное меню
    public TextMeshProUGUI loadMenuTitle2;  // Игровое меню

    /// <summary>
    /// Null array slots are skipped, so empty entries in the Inspector are harmless.
    /// </summary>
    [Header("Все кнопки 'Назад'")]
    public TextMeshProUGUI[] backButtons;

    [Header("Нижняя панель (Во время игры)")]
    public TextMeshProUGUI btnQSave;
    public TextMeshProUGUI btnQLoad;
    public TextMeshProUGUI btnHistory;

    /// <summary>
    /// A missing key defaults to "ru". The comparison is exact and case-sensitive, so only "en"
    /// selects English, and a stored "EN" or "de" falls back to Russian.
    /// </summary>
    private void Start()
    {
        // Проверяем, какой язык был сохранен в PlayerPrefs в прошлый раз
        if (PlayerPrefs.GetString("Yarn.Language", "ru") == "en")
        {
            SetEnglish();
        }
        else
        {
            SetRussian();
        }
    }

    public void SetRussian()
    {
        // The static state must be set before UpdateUI, because UpdateUI decides the language from
        // currentLanguage.
        currentLanguage = "RU";
        slotWord = "Слот";
        UpdateUI();
        // Runs on every switch, including the one from Start, so the saved preference is rewritten
        // each time.
        ChangeYarnLanguage("ru");
    }

    public void SetEnglish()
    {
        currentLanguage = "EN";
        slotWord = "Slot";
        UpdateUI();
        ChangeYarnLanguage("en");
    }

    // --- Поиск и замена переменной языка в LineProvider ---
    private void ChangeYarnLanguage(string langCode)
    {
        // Сохраняем правильный код в память игры
        PlayerPrefs.SetString("Yarn.Language", langCode);
        // Writes the preference to disk at once instead of waiting for a normal application exit.
        PlayerPrefs.Save();

        // Ищем все LineProvider на сцене, включая неактивные
        LineProviderBehaviour[] lineProviders = Object.FindObjectsByType<LineProviderBehaviour>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        
        // With no providers found, only the saved preference changes and a warning is logged. The
        // dialogue language then comes from whatever reads that key later.
        if (lineProviders != null && lineProviders.Length > 0)
        {
            foreach (var lp in lineProviders)
            {
                // GetType returns the runtime subclass, so members declared on the concrete
                // provider type are searched, not only those of LineProviderBehaviour.
                var type = lp.GetType();
                // Ищем все поля и свойства в LineProvider
                var fields = type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
                var props = type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy);

                bool languageSet = false;

                // 1. Проверяем поля (переменные)
                foreach (var field in fields)
                {
                    if (field.FieldType == typeof(string))
                    {
                        // A case-insensitive substring match. Every string field whose name
                        // contains "locale" or "language" receives the code, so several fields on
                        // one provider can all be set.
                        if (field.Name.ToLower().Contains("locale") || field.Name.ToLower().Contains("language"))
                        {
                            field.SetValue(lp, langCode);
                            Debug.Log($"[LanguageManager] Язык успешно изменен на {langCode} (через {field.Name})");
                            languageSet = true;
                        }
                    }
                }

                // 2. Проверяем свойства (геттеры/сеттеры)
                foreach (var prop in props)
                {
                    // Read-only string properties are skipped, because SetValue needs a setter.
                    if (prop.PropertyType == typeof(string) && prop.CanWrite)
                    {
                        if (prop.Name.ToLower().Contains("locale") || prop.Name.ToLower().Contains("language"))
                        {
                            prop.SetValue(lp, langCode);
                            Debug.Log($"[LanguageManager] Язык успешно изменен на {langCode} (через {prop.Name})");
                            languageSet = true;
                        }
                    }
                }

                // Logged separately for each provider with no matching member. The preference has
                // already been saved above.
                if (!languageSet)
                {
                    Debug.LogWarning($"[LanguageManager] Переменная языка не найдена в {type.Name}, но выбор сохранен.");
                }
            }
        }
        else
        {
            Debug.LogWarning("[LanguageManager] LineProvider не найден на сцене!");
        }
    }

    public void UpdateUI()
    {
        // Computed once, so each label below picks its text from the same flag.
        bool isRu = (currentLanguage == "RU");

        // Uses UnityEngine.Object's bool conversion, so unassigned or destroyed labels are skipped
        // without an exception.
        if (mainNewGame) mainNewGame.text = isRu ? "Новая игра" : "New Game";
        if (mainLoadGame) mainLoadGame.text = isRu ? "Загрузить" : "Load Game";
        if (mainSettings) mainSettings.text = isRu ? "Настройки" : "Settings";
        if (mainExit) mainExit.text = isRu ? "Вийти" : "Quit";

        if (pauseResume) pauseResume.text = isRu ? "Продолжить" : "Resume";
        if (pauseSave) pauseSave.text = isRu ? "Сохранить" : "Save";
        if (pauseLoad) pauseLoad.text = isRu ? "Загрузить" : "Load Game";
        if (pauseSettings) pauseSettings.text = isRu ? "Настройки" : "Settings";
        if (pauseExit) pauseExit.text = isRu ? "Вийти" : "Quit";

        if (labelSoundVol) labelSoundVol.text = isRu ? "Громкость звуков" : "Sound Volume";
        if (labelVoiceVol) labelVoiceVol.text = isRu ? "Громкость голосов" : "Voice Volume";

        if (saveMenuTitle) saveMenuTitle.text = isRu ? "Сохранить игру" : "Save Game";
        if (loadMenuTitle) loadMenuTitle.text = isRu ? "Загрузить игру" : "Load Game";
        if (loadMenuTitle2) loadMenuTitle2.text = isRu ? "Загрузить игру" : "Load Game";

        if (btnQSave) btnQSave.text = isRu ? "Быстр. сохр." : "QSave";
        if (btnQLoad) btnQLoad.text = isRu ? "Быстр. загр." : "QLoad";
        if (btnHistory) btnHistory.text = isRu ? "История" : "History";

        if (backButtons != null)
        {
            foreach (var btn in backButtons)
            {
                if (btn != null) btn.text = isRu ? "Назад" : "Back";
            }
        }
    }
}
