// Stand-in for the Unity engine and its UI, TextMeshPro, events and pool packages (not Unity):
// the UI components, UnityEvent, EventSystem and ObjectPool the project's files use. The UI
// components hold state only; nothing is laid out, drawn or clicked except by calling the code.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>Listeners added at run time, called in the order they were added.</summary>
    [Serializable]
    public class UnityEvent
    {
        [NonSerialized] List<UnityAction> m_Calls = new List<UnityAction>();

        List<UnityAction> Calls => m_Calls ??= new List<UnityAction>();

        public void AddListener(UnityAction call) => Calls.Add(call);

        public void RemoveListener(UnityAction call) => Calls.RemoveAll(c => c == call);

        public void Invoke()
        {
            foreach (var call in Calls.ToArray()) call?.Invoke();
        }
    }

    /// <summary>Listeners added at run time, called in the order they were added with the argument.</summary>
    [Serializable]
    public class UnityEvent<T0>
    {
        [NonSerialized] List<UnityAction<T0>> m_Calls = new List<UnityAction<T0>>();

        List<UnityAction<T0>> Calls => m_Calls ??= new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => Calls.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (var call in Calls.ToArray()) call?.Invoke(arg0);
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public abstract class Graphic : MonoBehaviour
    {
        [SerializeField] Color m_Color = new Color(1f, 1f, 1f, 1f);
        [SerializeField] bool m_RaycastTarget = true;

        public Color color { get => m_Color; set => m_Color = value; }
        public bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
    }

    public class Image : Graphic
    {
    }

    public class Text : Graphic
    {
        [SerializeField] string m_Text = string.Empty;
        [SerializeField] TextAnchor m_Alignment;
        [SerializeField] Font m_Font;
        [SerializeField] int m_FontSize = 14;

        public string text { get => m_Text; set => m_Text = value; }
        public TextAnchor alignment { get => m_Alignment; set => m_Alignment = value; }
        public Font font { get => m_Font; set => m_Font = value; }
        public int fontSize { get => m_FontSize; set => m_FontSize = value; }
    }

    public class Selectable : MonoBehaviour
    {
        [SerializeField] bool m_Interactable = true;

        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
    }

    public class Button : Selectable
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        [SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }
    }

    public class Slider : Selectable
    {
        [SerializeField] float m_Value;

        public float value { get => m_Value; set => m_Value = value; }
    }

    public class InputField : Selectable
    {
        [SerializeField] string m_Text = string.Empty;

        public string text { get => m_Text; set => m_Text = value; }
    }
}

namespace TMPro
{
    /// <summary>Concrete here (abstract in the package) so a host can add one directly.</summary>
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        [UnityEngine.SerializeField] string m_Text = string.Empty;

        public string text { get => m_Text; set => m_Text = value; }
    }
}

namespace UnityEngine.EventSystems
{
    /// <summary>The enabled EventSystem becomes current; the selected object is set by the host.</summary>
    public class EventSystem : MonoBehaviour
    {
        [NonSerialized] GameObject m_CurrentSelected;

        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject { get => m_CurrentSelected; set => m_CurrentSelected = value; }

        protected virtual void OnEnable()
        {
            current = this;
        }

        protected virtual void OnDisable()
        {
            if (ReferenceEquals(current, this)) current = null;
        }
    }
}

namespace UnityEngine.Pool
{
    /// <summary>A stack of released objects handed out again by Get before new ones are created.</summary>
    public class ObjectPool<T> where T : class
    {
        readonly Stack<T> m_Stack;
        readonly Func<T> m_CreateFunc;
        readonly Action<T> m_ActionOnGet;
        readonly Action<T> m_ActionOnRelease;
        readonly Action<T> m_ActionOnDestroy;
        readonly bool m_CollectionCheck;
        readonly int m_MaxSize;

        public ObjectPool(Func<T> createFunc, Action<T> actionOnGet = null, Action<T> actionOnRelease = null,
            Action<T> actionOnDestroy = null, bool collectionCheck = true, int defaultCapacity = 10, int maxSize = 10000)
        {
            if (createFunc == null) throw new ArgumentNullException(nameof(createFunc));
            if (maxSize <= 0) throw new ArgumentException("Max Size must be greater than 0", nameof(maxSize));
            m_Stack = new Stack<T>(Math.Max(0, defaultCapacity));
            m_CreateFunc = createFunc;
            m_ActionOnGet = actionOnGet;
            m_ActionOnRelease = actionOnRelease;
            m_ActionOnDestroy = actionOnDestroy;
            m_CollectionCheck = collectionCheck;
            m_MaxSize = maxSize;
        }

        public T Get()
        {
            T element = m_Stack.Count > 0 ? m_Stack.Pop() : m_CreateFunc();
            m_ActionOnGet?.Invoke(element);
            return element;
        }

        public void Release(T element)
        {
            if (m_CollectionCheck)
                foreach (var pooled in m_Stack)
                    if (ReferenceEquals(pooled, element))
                        throw new InvalidOperationException("Trying to release an object that has already been released to the pool.");

            m_ActionOnRelease?.Invoke(element);
            if (m_Stack.Count < m_MaxSize) m_Stack.Push(element);
            else m_ActionOnDestroy?.Invoke(element);
        }
    }
}
