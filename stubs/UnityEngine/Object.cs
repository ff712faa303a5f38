// Stand-in for UnityEngine.Object: Unity's null rules (a destroyed object == null), the Find calls,
// Destroy and DontDestroyOnLoad.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0
    }

    public enum FindObjectsInactive
    {
        Exclude,
        Include
    }

    public enum FindObjectsSortMode
    {
        None
    }

    public class Object
    {
        internal static readonly List<Object> live = new List<Object>();
        internal bool destroyed;
        private string objectName = "";

        protected Object()
        {
            live.Add(this);
        }

        public virtual string name
        {
            get { return objectName; }
            set { objectName = value; }
        }

        public HideFlags hideFlags { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            if (aNull || bNull)
            {
                return aNull && bNull;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object obj)
        {
            return !(obj is null) && !obj.destroyed;
        }

        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string ToString()
        {
            return name;
        }

        public static void Destroy(Object obj, float t = 0f)
        {
            EngineHost.ScheduleDestroy(obj, t);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target is Component c ? c.gameObject : target as GameObject;
            if (go != null)
            {
                // This marks the root even when target is a child, while Unity applies
                // DontDestroyOnLoad only to root objects and ignores a child with a warning.
                go.transform.root.gameObject.dontDestroyOnLoad = true;
            }
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            return FindFirstObjectByType<T>(FindObjectsInactive.Exclude);
        }

        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            return Found<T>(findObjectsInactive).FirstOrDefault();
        }

        public static T FindAnyObjectByType<T>() where T : Object
        {
            return FindFirstObjectByType<T>(FindObjectsInactive.Exclude);
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            return Found<T>(findObjectsInactive).ToArray();
        }

        private static IEnumerable<T> Found<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            // Only components match, so a GameObject is never found here, while Unity's Find calls
            // also return GameObjects.
            return live.OfType<T>().Where(o => o is Component c
                && (findObjectsInactive == FindObjectsInactive.Include || c.gameObject.activeInHierarchy)).ToList();
        }
    }
}
