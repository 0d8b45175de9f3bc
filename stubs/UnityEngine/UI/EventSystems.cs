// Stand-in for the Unity engine (headless): event system, pointer events and UI raycasts.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler
    {
    }

    public interface IPointerEnterHandler : IEventSystemHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler : IEventSystemHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    public interface IPointerDownHandler : IEventSystemHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    public interface IPointerUpHandler : IEventSystemHandler
    {
        void OnPointerUp(PointerEventData eventData);
    }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface IBeginDragHandler : IEventSystemHandler
    {
        void OnBeginDrag(PointerEventData eventData);
    }

    public interface IDragHandler : IEventSystemHandler
    {
        void OnDrag(PointerEventData eventData);
    }

    public interface IEndDragHandler : IEventSystemHandler
    {
        void OnEndDrag(PointerEventData eventData);
    }

    public class BaseEventData
    {
        /// <summary>
        /// The event system passed in is dropped. Unity's BaseEventData keeps it to give the
        /// current input module and the selected object.
        /// </summary>
        public BaseEventData(EventSystem eventSystem)
        {
        }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton
        {
            Left,
            Right,
            Middle
        }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        public Vector2 position { get; set; }

        public InputButton button { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }

    public class EventSystem : MonoBehaviour
    {
        private static readonly List<EventSystem> systems = new List<EventSystem>();

        public EventSystem()
        {
            systems.Add(this);
        }

        /// <summary>
        /// Unity's current is the most recently enabled system and can be null. This stub picks the
        /// last constructed system that is enabled and active in the hierarchy, and creates a new
        /// EventSystem object when there is none.
        /// </summary>
        public static EventSystem current
        {
            get
            {
                systems.RemoveAll(s => s == null);
                for (int i = systems.Count - 1; i >= 0; i--)
                {
                    EventSystem s = systems[i];
                    if (s.enabled && s.gameObject != null && s.gameObject.activeInHierarchy)
                    {
                        return s;
                    }
                }
                return new GameObject("EventSystem").AddComponent<EventSystem>();
            }
        }

        /// <summary>
        /// Unity answers by raycasting the UI under the pointer. Here the answer is only whether
        /// the host's pointer target exists and is active.
        /// </summary>
        public bool IsPointerOverGameObject()
        {
            GameObject over = Headless.PointerOver;
            return over != null && over.activeInHierarchy;
        }

        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            CollectPointerHits(raycastResults);
        }

        // No rendering: the hit is the host's pointer target, then each ancestor with a raycast-target Graphic.
        internal static void CollectPointerHits(List<RaycastResult> results)
        {
            GameObject over = Headless.PointerOver;
            if (over == null || !over.activeInHierarchy)
            {
                return;
            }
            results.Add(new RaycastResult { gameObject = over });
            for (Transform t = over.transform.parent; t != null; t = t.parent)
            {
                Graphic g = t.GetComponent<Graphic>();
                if (g != null && g.raycastTarget && g.isActiveAndEnabled)
                {
                    results.Add(new RaycastResult { gameObject = t.gameObject });
                }
            }
        }
    }

    public enum EventTriggerType
    {
        PointerEnter = 0,
        PointerExit = 1,
        PointerDown = 2,
        PointerUp = 3,
        PointerClick = 4,
        Drag = 5,
        BeginDrag = 13,
        EndDrag = 14
    }

    public class EventTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler,
        IPointerUpHandler, IPointerClickHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public class TriggerEvent : UnityEvent<BaseEventData>
        {
        }

        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public TriggerEvent callback = new TriggerEvent();
        }

        public List<Entry> triggers { get; set; } = new List<Entry>();

        private void Execute(EventTriggerType id, BaseEventData eventData)
        {
            foreach (Entry entry in triggers.ToArray())
            {
                if (entry.eventID == id && entry.callback != null)
                {
                    entry.callback.Invoke(eventData);
                }
            }
        }

        public virtual void OnPointerEnter(PointerEventData eventData)
        {
            Execute(EventTriggerType.PointerEnter, eventData);
        }

        public virtual void OnPointerExit(PointerEventData eventData)
        {
            Execute(EventTriggerType.PointerExit, eventData);
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            Execute(EventTriggerType.PointerDown, eventData);
        }

        public virtual void OnPointerUp(PointerEventData eventData)
        {
            Execute(EventTriggerType.PointerUp, eventData);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            Execute(EventTriggerType.PointerClick, eventData);
        }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            Execute(EventTriggerType.BeginDrag, eventData);
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            Execute(EventTriggerType.Drag, eventData);
        }

        public virtual void OnEndDrag(PointerEventData eventData)
        {
            Execute(EventTriggerType.EndDrag, eventData);
        }
    }
}

namespace UnityEngine.UI
{
    public class GraphicRaycaster : MonoBehaviour
    {
        /// <summary>
        /// Unity's raycaster tests only the graphics of its own canvas at eventData.position. This
        /// one ignores both and appends the global pointer hits, so each raycaster adds the same
        /// hits.
        /// </summary>
        public void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            EventSystem.CollectPointerHits(resultAppendList);
        }
    }
}
