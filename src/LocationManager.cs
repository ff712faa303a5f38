using UnityEngine;
using System.Collections.Generic;
using Yarn.Unity;

/// <summary>
/// Turns on one location root at a time and places the default hero and the camera there. Only the
/// first instance is kept.
/// </summary>
public class LocationManager : MonoBehaviour
{
    // Синглтон для быстрого доступа
    public static LocationManager Instance;

    [System.Serializable]
    public class LocationEntry
    {
        public string name;
        public GameObject root;
        public Transform heroSpawn;
        public GameObject defaultHero;
    }

    public List<LocationEntry> locations = new List<LocationEntry>();
    public string CurrentLocation { get; private set; } = "";

    /// <summary>
    /// A second LocationManager destroys its whole GameObject, including any other components on
    /// it.
    /// </summary>
    void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            Destroy(gameObject);
            return;
        }
    }

    /// <summary>
    /// Starts in the first list entry; with an empty list no location is activated.
    /// </summary>
    void Start()
    {
        // Не вызываем Yarn команду здесь, так как Yarn Spinner может еще не загрузиться.
        // Просто переходим в первую локацию, если список локаций не пуст.
        if (locations.Count > 0)
        {
            GoTo(locations[0].name);
        }
    }

    /// <summary>
    /// Переходит в указанную локацию, скрывая остальные и настраивая камеру/главного героя.
    /// </summary>
    public void GoTo(string locationName)
    {
        // Every entry whose root is set is turned on or off in a single pass, so the target is
        // found and the others are hidden together.
        LocationEntry target = null;

        // 1. Скрываем все объекты локаций и находим целевую
        foreach (var loc in locations)
        {
            // Entries with no root are skipped, so they can never become the target and GoTo logs
            // a warning for them.
            if (loc.root == null) continue;

            bool isTarget = (loc.name == locationName);
            loc.root.SetActive(isTarget);
            
            if (isTarget) target = loc;
        }

        // For an unknown name every root has already been deactivated and CurrentLocation stays
        // unchanged.
        if (target == null)
        {
            Debug.LogWarning($"[LocationManager] Локация '{locationName}' не найдена в списке!");
            return;
        }

        // 2. Настройка героев и камеры для данной локации
        if (target.defaultHero != null)
        {
            // Скрываем всех героев из группы "Heros"
            GameObject herosGroup = GameObject.Find("Heros");
            // Heroes are hidden through the "Heros" scene object when it exists; WorldManager's
            // list is used only when that object is missing.
            if (herosGroup != null)
            {
                foreach (Transform child in herosGroup.transform)
                {
                    child.gameObject.SetActive(false);
                }
            }
            else if (WorldManager.Instance != null && WorldManager.Instance.allHeroes != null)
            {
                foreach (var hero in WorldManager.Instance.allHeroes)
                {
                    if (hero != null) hero.SetActive(false);
                }
            }

            // Включаем целевого героя
            target.defaultHero.SetActive(true);

            // Делаем его активным для WorldManager
            if (WorldManager.Instance != null)
            {
                WorldManager.Instance.SetActiveHero(target.defaultHero);
            }

            // Ставим его в нужную точку
            if (target.heroSpawn != null)
            {
                target.defaultHero.transform.position = target.heroSpawn.position;
            }

            // Назначаем главного героя как цель для камеры и мгновенно перемещаем её
            CameraFollow cam = Object.FindFirstObjectByType<CameraFollow>();
            // Snapping stops the camera from visibly sliding across from the previous location.
            if (cam != null)
            {
                cam.target = target.defaultHero.transform;
                cam.SnapToTarget();
            }
        }

        // Only set when the location was found.
        CurrentLocation = locationName;
    }

    // Команда Yarn: go_to_location "Название"
    [YarnCommand("go_to_location")]
    public static void YarnGoTo(string locationName)
    {
        // Does nothing while no instance exists, for example before Awake has run.
        if (Instance != null)
        {
            Instance.GoTo(locationName);
        }
    }
}
