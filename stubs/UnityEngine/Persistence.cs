// Stand-in for PlayerPrefs (kept in a file under persistentDataPath), JsonUtility (System.Text.Json on
// public fields) and SceneManager (reloads through the scene builder the host registered).
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        private static Store store;

        private class Store
        {
            public Dictionary<string, float> floats = new Dictionary<string, float>();
            public Dictionary<string, string> strings = new Dictionary<string, string>();
        }

        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        private static Store Current
        {
            get
            {
                if (store == null)
                {
                    store = File.Exists(FilePath) ? JsonUtility.FromJson<Store>(File.ReadAllText(FilePath)) : new Store();
                }
                return store;
            }
        }

        public static float GetFloat(string key, float defaultValue = 0f)
        {
            return Current.floats.TryGetValue(key, out float value) ? value : defaultValue;
        }

        public static void SetFloat(string key, float value)
        {
            Current.floats[key] = value;
        }

        public static string GetString(string key, string defaultValue = "")
        {
            return Current.strings.TryGetValue(key, out string value) ? value : defaultValue;
        }

        public static void SetString(string key, string value)
        {
            Current.strings[key] = value;
        }

        public static void Save()
        {
            if (store != null)
            {
                File.WriteAllText(FilePath, JsonUtility.ToJson(store, true));
            }
        }

        internal static void Unload()
        {
            store = null;
        }
    }

    public static class JsonUtility
    {
        public static string ToJson(object obj, bool prettyPrint = false)
        {
            // Unlike Unity's JsonUtility, this also writes public properties and handles
            // dictionaries, which is what lets the Store above round-trip.
            return JsonSerializer.Serialize(obj, obj.GetType(), new JsonSerializerOptions { IncludeFields = true, WriteIndented = prettyPrint });
        }

        public static T FromJson<T>(string json)
        {
            return JsonSerializer.Deserialize<T>(json, new JsonSerializerOptions { IncludeFields = true });
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>
        /// The scene is swapped at the end of the frame.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            EngineHost.RequestScene(sceneName);
        }
    }
}
