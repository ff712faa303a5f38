using UnityEngine;
using UnityEngine.EventSystems;
using Yarn.Unity;

// Эта строчка требует, чтобы на объекте был Collider2D
[RequireComponent(typeof(Collider2D))] 
public class BoatClick : MonoBehaviour, IPointerClickHandler
{
    [Header("Настройки Yarn Spinner")]
    [Tooltip("Название ветки (node), которую нужно запустить при клике")]
    public string targetNodeName;
    
    [Tooltip("Значение для переменной $cult_action")]
    public string cultActionValue;

    private DialogueRunner dialogueRunner;

    void Start()
    {
        // Находим DialogueRunner на сцене
        dialogueRunner = FindAnyObjectByType<DialogueRunner>();
    }

    /// <summary>
    /// Clicks are ignored while any dialogue is running, so a click never cuts into a dialogue
    /// already in progress.
    /// </summary>
    public void OnPointerClick(PointerEventData eventData)
    {
        // Проверяем, что диалоговая система найдена и сейчас не идет другой диалог
        if (dialogueRunner != null && !dialogueRunner.IsDialogueRunning)
        {
            // 1. Меняем переменную перед запуском
            if (!string.IsNullOrEmpty(cultActionValue))
            {
                // Written before StartDialogue so the node can already read the new $cult_action
                // on its first line; an empty cultActionValue keeps the old value.
                dialogueRunner.VariableStorage.SetValue("$cult_action", cultActionValue);
            }
            
            // 2. Запускаем диалог по точному названию ветки
            dialogueRunner.StartDialogue(targetNodeName);
        }
    }
}
