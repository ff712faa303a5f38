/*
 * Swaps the sprite on one UI Image when a Yarn script runs the scene command. The static command
 * handler finds a BackgroundManager in the scene and passes it the name. That name is then matched
 * against the inspector list of named sprites.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using Yarn.Unity;

public class BackgroundManager : MonoBehaviour
{
    public List<NamedSprite> backgrounds = new List<NamedSprite>();
    public Image sceneBackground;
    
    [YarnCommand("scene")]
    public static void SetScene(string sceneName)
    {
        // Static Yarn commands have no instance, so one is looked up on every call. If several
        // exist, whichever one the search returns is used.
        BackgroundManager manager = FindAnyObjectByType<BackgroundManager>();
        if (manager == null)
        {
            Debug.LogWarning("[Background] BackgroundManager не найден.");
            return;
        }
        manager.SetSceneInternal(sceneName);
    }

    private void SetSceneInternal(string sceneName)
    {
        foreach (var entry in backgrounds)
        {
            // The first entry whose name matches exactly wins, and later duplicates are ignored.
            if (entry.name == sceneName)
            {
                sceneBackground.sprite = entry.sprite;
                sceneBackground.color = Color.white;
                Debug.Log($"[Background] Установлен: {sceneName}");
                return;
            }
        }
        Debug.LogWarning($"[Background] '{sceneName}' не найден в списке.");
    }

    [System.Serializable]
    public class NamedSprite
    {
        public string name;
        public Sprite sprite;
    }
}
