using UnityEngine;
using Yarn.Unity;

/// <summary>
/// Starts a Yarn dialogue when interactKey is pressed while the player is inside the trigger.
/// </summary>
public class NPCInteractable : MonoBehaviour
{
    [Header("Настройки диалога Yarn")]
    [Tooltip("Название ноды в .yarn файле, которая запустится при нажатии")]
    public string yarnNodeName = "talk_to_npc";

    [Tooltip("Можно ли поговорить только один раз?")]
    public bool interactOnce = false;

    [Header("Управление и визуал")]
    public KeyCode interactKey = KeyCode.E;

    [Tooltip("Объект с иконкой/анимацией кнопки над головой NPC")]
    public GameObject interactPrompt;

    [Header("Поворот NPC к игроку")]
    public bool facePlayerOnInteract = true;

    // Внутренние переменные
    private bool isPlayerNearby = false;
    private bool hasInteracted = false;
    private Transform playerTransform;
    private DialogueRunner dialogueRunner;

    // Ссылка на спрайт NPC
    public SpriteRenderer npcSpriteRenderer;

    void Awake()
    {
        // Если не привязано в инспекторе, берём SpriteRenderer с этого объекта
        if (npcSpriteRenderer == null)
        {
            npcSpriteRenderer = GetComponent<SpriteRenderer>();
        }

        // Ищем DialogueRunner в сцене при загрузке
        dialogueRunner = FindAnyObjectByType<DialogueRunner>();
    }

    void Start()
    {
        // Скрываем кнопку взаимодействия в самом начале игры
        if (interactPrompt != null)
        {
            interactPrompt.SetActive(false);
        }
    }

    void Update()
    {
        // Отображать кнопку и слушать нажатие можно, только если:
        // 1. Герой рядом с NPC
        // 2. С NPC еще не говорили (или настройка InteractOnce отключена)
        // 3. В игре сейчас нет активного диалога
        // 4. Мы сейчас в режиме приключения
        bool isDialogueActive = dialogueRunner != null && dialogueRunner.IsDialogueRunning;
        // With no WorldManager, the game counts as being in adventure mode.
        bool isAdventureMode = WorldManager.Instance == null || WorldManager.Instance.IsAdventureMode;

        // The prompt is turned on and off every frame, so it hides as soon as a dialogue starts
        // and comes back when it ends.
        if (isPlayerNearby && (!interactOnce || !hasInteracted) && !isDialogueActive && isAdventureMode)
        {
            // Включаем иконку над головой
            if (interactPrompt != null && !interactPrompt.activeSelf)
            {
                interactPrompt.SetActive(true);
            }

            // Слушаем нажатие клавиши
            if (Input.GetKeyDown(interactKey))
            {
                StartInteraction();
            }
        }
        else
        {
            // Если диалог запущен или герой далеко — сразу прячем кнопку
            if (interactPrompt != null && interactPrompt.activeSelf)
            {
                interactPrompt.SetActive(false);
            }
        }
    }

    private void StartInteraction()
    {
        // Set before the dialogue starts; with interactOnce it blocks any later interaction even
        // if the node name is empty.
        hasInteracted = true;

        // Сначала прячем иконку кнопки при старте разговора
        if (interactPrompt != null)
        {
            interactPrompt.SetActive(false);
        }

        // --- ПОВОРОТ NPC К ИГРОКУ ---
        if (facePlayerOnInteract && playerTransform != null)
        {
            // В 2D играх: flipX = true поворачивает спрайт так, чтобы он смотрел ВЛЕВО
            bool heroIsOnLeft = playerTransform.position.x < transform.position.x;

            if (npcSpriteRenderer != null)
            {
                npcSpriteRenderer.flipX = heroIsOnLeft;
            }

            // --- Разворачиваем главного героя (inverted)! ---
            WorldManager.YarnFlipHero(!heroIsOnLeft);
        }

        // Запускаем диалог
        if (dialogueRunner != null && !string.IsNullOrEmpty(yarnNodeName))
        {
            dialogueRunner.StartDialogue(yarnNodeName);
        }
    }

    private void OnTriggerEnter2D(Collider2D collision)
    {
        PlayerController player = collision.GetComponent<PlayerController>();
        if (player != null)
        {
            isPlayerNearby = true;
            // Saved so the NPC can compare x positions; it is cleared on exit.
            playerTransform = collision.transform;
        }
    }

    private void OnTriggerExit2D(Collider2D collision)
    {
        PlayerController player = collision.GetComponent<PlayerController>();
        if (player != null)
        {
            isPlayerNearby = false;
            playerTransform = null;

            if (interactPrompt != null)
            {
                interactPrompt.SetActive(false);
            }
        }
    }
}
