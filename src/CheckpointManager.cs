using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Yarn.Unity;

/// <summary>
/// Pauses Yarn dialogue until the player reaches a named checkpoint, remembers checkpoints reached
/// early, and keeps the set of unlocked transitions.
/// </summary>
public class CheckpointManager : MonoBehaviour
{
    public static CheckpointManager Instance;

    // Пустая строка = Yarn Spinner свободно читает текст. ЛЮБОЕ другое значение = чтение СТРОГО ЗАПРЕЩЕНО.
    private string waitingFor = "";
    public bool IsWaitingForCheckpoint => !string.IsNullOrEmpty(waitingFor);
    public string WaitingFor => waitingFor; // Для сохранений

    private HashSet<string> reachedCheckpoints = new HashSet<string>();
    private HashSet<string> unlockedTransitions = new HashSet<string>();
    private int completedCheckpointsInNode = 0; // Для архитектурных сохранений
    private int fastForwardCheckpointsRemaining = 0; // Сколько чекпоинтов перемотки еще нужно распойти без UI
    public int CompletedCheckpointsInNode => completedCheckpointsInNode;

    // Публичное поле для подключения в Инспекторе
    [Header("Ссылка на систему диалогов Yarn")]
    public DialogueRunner dialogueRunner;

    private void Awake()
    {
        // Only the first instance is kept. Destroy(this) removes just this component, not its
        // GameObject.
        if (Instance == null) Instance = this;
        else { Destroy(this); return; }

        // Подстраховка на случай, если в Инспекторе поле окажется пустым
        if (dialogueRunner == null)
        {
            dialogueRunner = Object.FindFirstObjectByType<DialogueRunner>(FindObjectsInactive.Include);
        }
    }

    private void Start()
    {
        // Подстраховка: если при старте сцены поле всё еще пустое (например, DialogueRunner создается в рантайме)
        if (dialogueRunner == null)
        {
            dialogueRunner = Object.FindFirstObjectByType<DialogueRunner>(FindObjectsInactive.Include);
        }

        // Если Dialogue Runner найден, подписываемся на событие запуска любого нового узла
        if (dialogueRunner != null)
        {
            // Removed before adding so a second Start cannot register the same listener twice.
            dialogueRunner.onNodeStart.RemoveListener(OnYarnNodeStarted);
            dialogueRunner.onNodeStart.AddListener(OnYarnNodeStarted);
        }
    }
    
    private void OnYarnNodeStarted(string nodeName)
    {
        // During save fast-forward the node starts are replays, so the restored counters must stay
        // as they are.
        if (!SaveSystem.IsFastForwarding)
        {
            // Как только в Yarn Spinner начинается ЛЮБОЙ новый диалог (стартует новый узел),
            // сразу сбрасываем и счетчик завершённых чекпоинтов, и текущий чекпоинт ожидания.
            completedCheckpointsInNode = 0;
            waitingFor = "";
        }
    }

    public List<string> GetUnlockedTransitions() => new List<string>(unlockedTransitions);
    public List<string> GetReachedCheckpoints() => new List<string>(reachedCheckpoints);

    /// <summary>
    /// Called before a save is replayed: clears all state and sets how many checkpoint waits the
    /// replay will pass without stopping. Negative values count as 0.
    /// </summary>
    public void PrepareForLoad(int checkpointsToAutoSkip)
    {
        waitingFor = "";
        completedCheckpointsInNode = 0;
        fastForwardCheckpointsRemaining = Mathf.Max(0, checkpointsToAutoSkip);
        reachedCheckpoints.Clear();
        unlockedTransitions.Clear();
    }

    // Сетеры для системы загрузки сохранений
    public void RestoreSavedCollections(List<string> savedUnlocked, List<string> savedReached, string savedWaitingFor, int savedCompletedCount)
    {
        unlockedTransitions.Clear();
        if (savedUnlocked != null)
            foreach (string s in savedUnlocked) if (!string.IsNullOrEmpty(s)) unlockedTransitions.Add(s);

        reachedCheckpoints.Clear();
        if (savedReached != null)
            foreach (string s in savedReached) if (!string.IsNullOrEmpty(s)) reachedCheckpoints.Add(s);

        // Taken as is, with no range check. An empty savedWaitingFor leaves the current wait
        // unchanged instead of clearing it.
        completedCheckpointsInNode = savedCompletedCount;

        if (!string.IsNullOrEmpty(savedWaitingFor))
        {
            this.waitingFor = savedWaitingFor;
        }
    }

    [YarnCommand("wait_for_checkpoint")]
    public static IEnumerator Wait_For_Checkpoint(string checkpointName)
    {
        if (Instance == null) yield break;

        // Во время ускоренной перемотки пропускаем ограниченное число чекпоинтов без отрисовки диалогового и графического UI.
        if (SaveSystem.IsFastForwarding)
        {
            // Once the skip budget runs out during fast-forward, the command falls through and
            // waits for real like in normal play.
            if (Instance.fastForwardCheckpointsRemaining > 0)
            {
                Instance.fastForwardCheckpointsRemaining--;
                Instance.completedCheckpointsInNode += 1;
                yield break;
            }
        }

        // УМНЫЙ ПРОПУСК: Если этот чекпоинт уже был пройден ранее, мы НЕ скрываем UI и НЕ ждем.
        // Это позволяет плавно перепрыгивать через старые чекпоинты (например, навигацию по островам) без моргания экрана.
        if (!SaveSystem.IsFastForwarding && Instance.reachedCheckpoints.Contains(checkpointName))
        {
            // Used up once it is consumed, so a second visit has to be made in person again.
            Instance.reachedCheckpoints.Remove(checkpointName); // Удаляем, чтобы можно было пройти снова, если вернуться назад
            Instance.completedCheckpointsInNode++;
            Debug.Log($"[CheckpointManager] Чекпоинт {checkpointName} уже был пройден ранее, продолжаем диалог сразу!");
            yield break; // Мгновенно продолжаем выполнение Yarn диаграммы
        }

        // Устанавливаем состояние блокировки - Yarn стоп!
        Instance.waitingFor = checkpointName;
        
        // Скрываем UI только ПОСЛЕ проверки и если идет честная игра
        SaveSystem.SetDialogueBoxVisible(false);

        // The dialogue box is hidden again each frame because other code may show it while the
        // wait lasts. Only ReachCheckpoint, CompleteTransition, a new node start or a load clears
        // waitingFor.
        while (Instance.waitingFor != "") 
        {
            if (!SaveSystem.IsFastForwarding)
            {
                SaveSystem.SetDialogueBoxVisible(false);
            }
            yield return null;
        }

        // Как только ожидание завершено — увеличиваем счетчик завершенных чекпоинтов в этом узле.
        // Это состояние легко переживает закрытие игры (можно спокойно сохраняться в этих паузах!).
        Instance.completedCheckpointsInNode += 1;
    }

    [YarnCommand("unlock_transition")]
    public static void UnlockTransition(string transitionID)
    {
        if (Instance != null)
        {
            Instance.unlockedTransitions.Add(transitionID);
            Debug.Log($"[CheckpointManager] Переход открыт: {transitionID}");
        }
    }

    [YarnCommand("lock_transition")]
    public static void LockTransition(string transitionID)
    {
        if (Instance != null)
        {
            Instance.unlockedTransitions.Remove(transitionID);
        }
    }

    public bool IsTransitionUnlocked(string transitionID) => unlockedTransitions.Contains(transitionID);

    // Вызывается триггером при касании определенного чекпоинта
    public void ReachCheckpoint(string checkpointName)
    {
        // Если мы ждали именно этот чекпоинт (или любой другой чекпоинт — для гибких переходов при захвате луны) — снимаем блокировку!
        if (waitingFor == checkpointName || waitingFor == "ANY_TRANSITION")
        {
            waitingFor = ""; 
            Debug.Log($"[CheckpointManager] Достигнут ожидаемый чекпоинт: {checkpointName}");
        }
        else
        {
            // Если игрок пришел сюда заранее, запоминаем его.
            reachedCheckpoints.Add(checkpointName);
            Debug.Log($"[CheckpointManager] Игрок пришел на {checkpointName} заранее — запомнили!");
        }
    }

    // Вызывается кнопкой при точном выборе перехода
    public void CompleteTransition(string transitionID, string nextYarnNode)
    {
        unlockedTransitions.Remove(transitionID); 

        // Тоже полностью разблокируем Yarn на случай, если игрок использует только кнопку без триггера
        if (waitingFor == transitionID || waitingFor == "ANY_TRANSITION")
        {
            waitingFor = "";
        }

        if (!string.IsNullOrEmpty(nextYarnNode) && dialogueRunner != null)
        {
            // The jump is delayed by one frame so that Stop finishes before the new node starts.
            StartCoroutine(JumpToNodeRoutine(nextYarnNode));
        }
    }

    private IEnumerator JumpToNodeRoutine(string nodeName)
    {
        if (dialogueRunner.IsDialogueRunning)
        {
            dialogueRunner.Stop();
        }
        
        yield return null; 

        dialogueRunner.StartDialogue(nodeName);
    }
}
