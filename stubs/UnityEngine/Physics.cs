// Stand-in for Unity's 2D physics, camera and pointer: box bounds, bodies moved by their velocity, trigger
// enter and exit, and clicks turned into world points by Camera.main on a 1920x1080 screen. There is no
// collision response: bodies pass through solid colliders.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public abstract class Collider2D : Behaviour
    {
        public bool isTrigger { get; set; }

        public abstract Bounds bounds { get; }

        public bool OverlapPoint(Vector2 point)
        {
            return bounds.Contains(point);
        }
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = new Vector2(1f, 1f);

        public override Bounds bounds
        {
            get
            {
                Vector3 scale = transform.lossyScale;
                // The box is centred on the transform with no offset and no rotation, while
                // Unity's box also follows its offset and turns with the object.
                return new Bounds(transform.position, new Vector3(Mathf.Abs(size.x * scale.x), Mathf.Abs(size.y * scale.y), 0f));
            }
        }
    }

    public class Rigidbody2D : Component
    {
        public Vector2 linearVelocity { get; set; }
    }

    public static class Physics2D
    {
        private static HashSet<(Collider2D, Collider2D)> touching = new HashSet<(Collider2D, Collider2D)>();

        /// <summary>
        /// Nothing to do: colliders read their transforms whenever they are asked.
        /// </summary>
        public static void SyncTransforms()
        {
        }

        /// <summary>
        /// Moves every body by its velocity, then sends OnTriggerEnter2D and OnTriggerExit2D to both
        /// objects of each pair that starts or stops overlapping (one a trigger, one with a Rigidbody2D).
        /// </summary>
        internal static void Step(float dt)
        {
            foreach (Rigidbody2D body in Object.live.OfType<Rigidbody2D>().Where(b => b.gameObject.activeInHierarchy).ToList())
            {
                // There is no gravity or drag, so velocity alone moves the body, unlike Unity,
                // where gravityScale pulls a dynamic body down.
                body.transform.position += (Vector3)body.linearVelocity * dt;
            }

            List<Collider2D> colliders = Object.live.OfType<Collider2D>().Where(c => c.enabled && c.gameObject.activeInHierarchy).ToList();
            HashSet<(Collider2D, Collider2D)> now = new HashSet<(Collider2D, Collider2D)>();
            for (int i = 0; i < colliders.Count; i++)
            {
                for (int j = i + 1; j < colliders.Count; j++)
                {
                    Collider2D a = colliders[i];
                    Collider2D b = colliders[j];
                    if (a.gameObject != b.gameObject && (a.isTrigger || b.isTrigger)
                        && (a.GetComponent<Rigidbody2D>() != null || b.GetComponent<Rigidbody2D>() != null)
                        && a.bounds.Intersects(b.bounds))
                    {
                        now.Add((a, b));
                    }
                }
            }

            foreach ((Collider2D a, Collider2D b) in now.Where(p => !touching.Contains(p)).ToList())
            {
                Send(a, b, "OnTriggerEnter2D");
            }
            foreach ((Collider2D a, Collider2D b) in touching.Where(p => !now.Contains(p)).ToList())
            {
                Send(a, b, "OnTriggerExit2D");
            }
            touching = now;
        }

        private static void Send(Collider2D a, Collider2D b, string message)
        {
            foreach ((Collider2D self, Collider2D other) in new[] { (a, b), (b, a) })
            {
                if (self)
                {
                    foreach (MonoBehaviour mb in self.GetComponents<MonoBehaviour>())
                    {
                        EngineHost.Call(mb, message, other);
                    }
                }
            }
        }
    }

    public class Camera : Behaviour
    {
        internal const float ScreenWidth = 1920f;
        internal const float ScreenHeight = 1080f;

        public bool orthographic { get; set; } = true;

        public float orthographicSize { get; set; } = 5f;

        public float aspect => ScreenWidth / ScreenHeight;

        public static Camera main => Object.FindObjectsByType<Camera>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
            .FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));

        /// <summary>
        /// This always projects as orthographic, even when orthographic is false, while Unity then
        /// uses a perspective projection.
        /// </summary>
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            Vector3 c = transform.position;
            return new Vector3(c.x + (position.x / ScreenWidth - 0.5f) * 2f * orthographicSize * aspect,
                c.y + (position.y / ScreenHeight - 0.5f) * 2f * orthographicSize, c.z + position.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 c = transform.position;
            return new Vector3(((position.x - c.x) / (2f * orthographicSize * aspect) + 0.5f) * ScreenWidth,
                ((position.y - c.y) / (2f * orthographicSize) + 0.5f) * ScreenHeight, position.z - c.z);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IPointerClickHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public class PointerEventData
    {
        internal PointerEventData()
        {
        }
    }

    public class EventSystem
    {
        /// <summary>
        /// This is never null, while Unity's EventSystem.current is null when the scene has no
        /// EventSystem.
        /// </summary>
        public static EventSystem current { get; } = new EventSystem();

        /// <summary>
        /// This is true over any enabled collider with a click handler, while Unity answers only
        /// for objects hit by its raycasters.
        /// </summary>
        public bool IsPointerOverGameObject()
        {
            return PointerTarget() != null;
        }

        /// <summary>
        /// The clickable object (one with an IPointerClickHandler) whose collider holds the pointer.
        /// </summary>
        internal static GameObject PointerTarget()
        {
            Camera cam = Camera.main;
            if (cam == null)
            {
                return null;
            }
            Vector2 point = cam.ScreenToWorldPoint(Input.mousePosition);
            Collider2D hit = Object.FindObjectsByType<Collider2D>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
                .FirstOrDefault(c => c.enabled && c.GetComponent<IPointerClickHandler>() != null && c.OverlapPoint(point));
            return hit != null ? hit.gameObject : null;
        }
    }
}
