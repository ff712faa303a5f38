// Stand-in for Unity's UI data components (Image, Button, Slider, CanvasGroup, TextMeshProUGUI) and
// UnityEvents. Nothing is drawn: the components only hold what a screen would show.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>
    /// Persistent listeners stand for the ones a scene file wires in the editor; the host adds them.
    /// </summary>
    public class UnityEvent
    {
        private readonly List<UnityAction> persistent = new List<UnityAction>();
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call)
        {
            listeners.Add(call);
        }

        public void AddPersistentListener(UnityAction call)
        {
            persistent.Add(call);
        }

        public int GetPersistentEventCount()
        {
            return persistent.Count;
        }

        public void Invoke()
        {
            foreach (UnityAction call in persistent.ToArray())
            {
                call();
            }
            foreach (UnityAction call in listeners.ToArray())
            {
                call();
            }
        }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call)
        {
            listeners.Add(call);
        }

        public void RemoveListener(UnityAction<T0> call)
        {
            listeners.Remove(call);
        }

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in listeners.ToArray())
            {
                call(arg0);
            }
        }
    }
}

namespace UnityEngine
{
    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;

        public bool interactable { get; set; } = true;

        public bool blocksRaycasts { get; set; } = true;
    }
}

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public Sprite sprite { get; set; }

        public Color color { get; set; } = Color.white;

        public bool raycastTarget { get; set; } = true;

        public float fillAmount { get; set; } = 1f;
    }

    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }

    public class Slider : MonoBehaviour
    {
        public class SliderEvent : UnityEvent<float>
        {
        }

        private float current;

        public SliderEvent onValueChanged { get; } = new SliderEvent();

        /// <summary>
        /// Kept between 0 and 1; onValueChanged fires only when the value changes.
        /// </summary>
        public float value
        {
            get { return current; }
            set
            {
                float clamped = Mathf.Clamp01(value);
                if (clamped != current)
                {
                    current = clamped;
                    onValueChanged.Invoke(clamped);
                }
            }
        }
    }
}

namespace TMPro
{
    public class TMP_TextInfo
    {
        public int characterCount;
    }

    public class TextMeshProUGUI : UnityEngine.MonoBehaviour
    {
        public string text { get; set; } = "";

        public int maxVisibleCharacters { get; set; } = 99999;

        /// <summary>
        /// Counts the characters outside rich-text tags.
        /// </summary>
        public TMP_TextInfo textInfo => new TMP_TextInfo { characterCount = Regex.Replace(text ?? "", "<[^>]*>", "").Length };

        /// <summary>
        /// This is empty because textInfo is computed from text on every read, while TextMeshPro
        /// fills textInfo only when the mesh is rebuilt.
        /// </summary>
        public void ForceMeshUpdate()
        {
        }
    }
}
