using UnityEngine;
using UnityEngine.UI;

// Этот скрипт отвечает за поведение КАЖДОЙ кнопки в панели выбора.
// Вешайте его на сами кнопки (например, на "ОкТобус").

[RequireComponent(typeof(Button))]
public class VisualChoiceButton : MonoBehaviour
{
    /// <summary>
    /// targetNode and variableName may stay empty; MakeChoice then skips the jump or the variable
    /// assignment.
    /// </summary>
    [Header("Куда ведет эта кнопка")]
    public string targetNode;
    
    [Header("Переменная (необязательно)")]
    public string variableName;
    
    /// <summary>
    /// Always stored in Yarn as a string, even when it looks like a number or a bool.
    /// </summary>
    public string variableValue;

    [Header("Объекты на локации (необязательно)")]
    [Tooltip("Эти объекты ПОЯВЯТСЯ на сцене при нажатии")]
    public GameObject[] objectsToShow;
    
    [Tooltip("Эти объекты ИСЧЕЗНУТ со сцены при нажатии")]
    public GameObject[] objectsToHide;

    [Header("Ссылки (заполнятся сами)")]
    public VisualChoicePanel manager;
    public GameObject parentPanel;

    void Start()
    {
        // Если менеджер не привязан в инспекторе, ищем его автоматически
        if (manager == null)
        {
            manager = Object.FindFirstObjectByType<VisualChoicePanel>();
        }

        // Автоматически определяем, что родительская панель - это родитель этой кнопки
        if (parentPanel == null)
        {
            // Assumes the button sits directly under its choice panel; a button at the root of the
            // hierarchy would throw here.
            parentPanel = transform.parent.gameObject;
        }

        // Подписываемся на нажатие кнопки через код (безопаснее, чем через инспектор)
        GetComponent<Button>().onClick.AddListener(OnButtonClicked);
    }

    /// <summary>
    /// Scene objects are toggled before MakeChoice, so they have already changed when the target
    /// node starts.
    /// </summary>
    private void OnButtonClicked()
    {
        // 1. Включаем новые объекты на локации
        if (objectsToShow != null)
        {
            foreach (GameObject obj in objectsToShow)
            {
                if (obj != null) obj.SetActive(true);
            }
        }

        // 2. Выключаем старые объекты на локации
        if (objectsToHide != null)
        {
            foreach (GameObject obj in objectsToHide)
            {
                if (obj != null) obj.SetActive(false);
            }
        }

        // 3. Вызываем основную функцию менеджера, которая прячет панель, 
        // меняет переменные игры и отправляет Hero к диалогу вопроса
        if (manager != null)
        {
            // With no VisualChoicePanel in the scene, only the object toggling happens.
            manager.MakeChoice(parentPanel, variableName, variableValue, targetNode);
        }
    }
}
