using UnityEngine;
using System.Collections.Generic;
using Yarn.Unity;

// Этот скрипт — управляющий центр. Он живет в одном экземпляре ВО ВСЕМ ПРОЕКТЕ.
// Его задача: включать окна выбора по команде и обрабатывать логику нажатия кнопок.

public class VisualChoicePanel : MonoBehaviour
{
    [Header("Связь с диалогами")]
    public DialogueRunner dialogueRunner;

    [Header("Список всех панелей выбора в игре")]
    public List<GameObject> choicePanels;

    void Awake()
    {
        if (dialogueRunner != null)
        {
            // Регистрируем команду show_choice при запуске игры
            dialogueRunner.AddCommandHandler<string>("show_choice", ShowChoice);
        }
    }

    // Вызывается из диалога Yarn: <<show_choice "Название_Панели">>
    public void ShowChoice(string panelName)
    {
        // The match is on the exact GameObject name, and only the first match is opened.
        foreach (GameObject panel in choicePanels)
        {
            if (panel != null && panel.name == panelName)
            {
                panel.SetActive(true);
                return;
            }
        }
        Debug.LogWarning($"[VisualChoice] Панель с именем '{panelName}' не найдена в списке!");
    }

    // Вызывается кнопкой при клике
    public void MakeChoice(GameObject currentPanel, string variableName, string variableValue, string targetNode)
    {
        // 1. Прячем текущую панель выбора
        if (currentPanel != null)
        {
            currentPanel.SetActive(false);
        }

        // 2. Устанавливаем переменную Yarn (если она задана)
        if (!string.IsNullOrEmpty(variableName))
        {
            // Добавляем знак $, если его случайно забыли
            if (!variableName.StartsWith("$"))
            {
                // Yarn variable names need a leading $, so "met_hero" becomes "$met_hero".
                variableName = "$" + variableName;
            }
            // dialogueRunner is used here without a null check, unlike in Awake.
            dialogueRunner.VariableStorage.SetValue(variableName, variableValue);
        }

        // 3. Запускаем нужный диалог, чтобы Hero ответил
        if (!string.IsNullOrEmpty(targetNode))
        {
            // The variable is set before StartDialogue, so the target node already sees the new
            // value.
            dialogueRunner.StartDialogue(targetNode);
        }
    }
}
