/*
 * Exercises the weak events: two Child objects subscribe to a Father's parameterless and string
 * events, which fire at start and again from a GUI button. Another button drops the array's
 * reference to the first child, and a third forces a full garbage collection. Because the events
 * hold subscribers only weakly, the first child's finalizer then logs, and later invokes reach
 * only the second child.
 */
using UnityEngine;
using Unity.Components.Events;

namespace Unity.Components.Events.Test
{
    public class Father
    {
        public WeakEvent Event = new WeakEvent();
        public WeakEvent<string> EventString = new WeakEvent<string>();
    }
    public class Child
    {
        /// <summary>
        /// Shared by all instances, so children get IDs 0, 1, 2 and so on in creation order.
        /// </summary>
        static int id = 0;
        public int ID;
        public void Init(Father f)
        {
            ID = id++;
            f.Event.AddListener(Call);
            f.EventString.AddListener(CallString);
        }

        public void Call()
        {
            Debug.Log($"called on #{ID}");
        }

        public void CallString(string a)
        {
            Debug.Log($"called on #{ID}" + "with " + a);
        }

        ~Child()
        {
            Debug.Log($"~destroy #{ID}");
        }

        void OnDestroy()
        {
            Debug.Log($"destroy #{ID}");
        }
    }
    public class EventTest : MonoBehaviour
    {
        Father f;
        Child[] children;
        public void Start()
        {
            f = new Father();
            int childrenCount = 2;
            children = new Child[childrenCount];
            for (int i = 0; i < childrenCount; ++i)
            {
                Child child = new Child();
                child.Init(f);
                children[i] = child;
            }
            f.Event.Invoke();
            f.EventString.Invoke("SOME_STRING");
        }

        private void OnGUI()
        {
            if (GUILayout.Button("invoke"))
            {
                f.Event.Invoke();
                f.EventString.Invoke("SOME_STRING");
            }
            if (GUILayout.Button("clear gc"))
            {
                Clear();
            }
            if (GUILayout.Button("destroy 0"))
            {
                // The array held the only strong reference, and the events' weak references do not
                // keep this child alive.
                children[0] = null;
                Debug.Log("destroy 0 element done");
            }
        }

        void Clear()
        {
            // The second collection reclaims objects whose finalizers ran during the wait.
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
            System.GC.Collect();
            Debug.Log("clear done");
        }
    }
}
