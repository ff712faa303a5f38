// Stand-in for UnityEngine.GameObject: name, tag, active state, components and SendMessage.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum SendMessageOptions
    {
        RequireReceiver,
        DontRequireReceiver
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool dontDestroyOnLoad;
        private bool activeSelfFlag = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            EngineHost.OnGameObjectCreated(this);
        }

        public Transform transform { get; }

        public string tag { get; set; } = "Untagged";

        public bool activeSelf => activeSelfFlag;

        public bool activeInHierarchy => !destroyed && activeSelfFlag
            && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public Scene scene
        {
            get
            {
                if (destroyed)
                {
                    return new Scene(null);
                }
                return new Scene(transform.root.gameObject.dontDestroyOnLoad ? "DontDestroyOnLoad" : EngineHost.ActiveSceneName);
            }
        }

        public void SetActive(bool value)
        {
            if (destroyed || activeSelfFlag == value)
            {
                return;
            }
            bool wasActive = activeInHierarchy;
            activeSelfFlag = value;
            if (wasActive != activeInHierarchy)
            {
                EngineHost.OnActiveChanged(this, !wasActive);
            }
        }

        /// <summary>
        /// Unity reports an error for a tag that is not defined in its tag manager; here any string
        /// is compared as given, and the tag setter takes any string too.
        /// </summary>
        public bool CompareTag(string tagName)
        {
            return tag == tagName;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            Attach(component);
            EngineHost.OnComponentAdded(component);
            return component;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        public T GetComponent<T>()
        {
            return components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        }

        internal Component GetComponent(Type type)
        {
            return components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        }

        public T[] GetComponents<T>()
        {
            return components.Where(c => !c.destroyed).OfType<T>().ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            return GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return;
            }
            found.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform)
            {
                Collect(child.gameObject, includeInactive, found);
            }
        }

        /// <summary>
        /// Unity sends no messages to inactive objects; here the message reaches every live
        /// MonoBehaviour whatever the active state.
        /// </summary>
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            bool received = false;
            foreach (MonoBehaviour mb in GetComponents<MonoBehaviour>())
            {
                received |= EngineHost.Call(mb, methodName, value);
            }
            if (!received && options == SendMessageOptions.RequireReceiver)
            {
                Debug.LogError($"SendMessage {methodName} has no receiver on {name}");
            }
        }

        public void SendMessage(string methodName, SendMessageOptions options)
        {
            SendMessage(methodName, null, options);
        }

        /// <summary>
        /// Unity also takes a path such as "Parent/Child"; here only an exact name match is found.
        /// </summary>
        public static GameObject Find(string name)
        {
            return live.OfType<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(string name)
        {
            this.name = name;
        }

        internal string name { get; }

        public bool isLoaded => name != null;

        public bool IsValid()
        {
            return name != null;
        }
    }
}
