/*
 * Provides events that call listeners by reflection while holding each listener's target only
 * through a weak reference, so subscribing does not keep the subscriber alive. Each added delegate
 * becomes a handler holding its MethodInfo and its target. Invoke first gathers the handlers whose
 * target and method are still alive, then calls each one with the event's arguments. Handlers
 * whose target was collected are skipped. The parameterless, one-argument and two-argument
 * variants follow the same scheme, and only the parameterless one keeps a listener count.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Unity.Components.Events
{
    public class WeakHandler
    {
        /// <summary>
        /// Stays alive as long as this handler does, because the private field holds the same
        /// MethodInfo.
        /// </summary>
        public WeakReference Method;
        public WeakReference Object;
        // The runtime may collect a MethodInfo that nothing holds (Unity's Mono keeps it), so the handler holds it.
        MethodInfo method;

        // A static method has no target: its type, which lives as long as the program, stands in for it.
        public WeakHandler(Action a)
        {
            Method = new WeakReference(method = a.Method);
            // Invoke later passes this object as the call's target, and for a static method
            // MethodInfo.Invoke ignores it.
            Object = new WeakReference(a.Target ?? a.Method.DeclaringType);
        }
    }

    public class WeakHandler<T>
    {
        public WeakReference Method;
        public WeakReference Object;
        MethodInfo method;

        public WeakHandler(Action<T> a)
        {
            Method = new WeakReference(method = a.Method);
            Object = new WeakReference(a.Target ?? a.Method.DeclaringType);
        }
    }

    public class WeakHandler<T1, T2>
    {
        public WeakReference Method;
        public WeakReference Object;
        MethodInfo method;

        public WeakHandler(Action<T1, T2> a)
        {
            Method = new WeakReference(method = a.Method);
            Object = new WeakReference(a.Target ?? a.Method.DeclaringType);
        }
    }

    public class WeakEvent
    {
        LinkedList<WeakHandler> _listeners = new LinkedList<WeakHandler>();

        public bool DEV;
        /// <summary>
        /// Changed only by AddListener, RemoveListener and Clear, so entries whose targets were
        /// collected still count.
        /// </summary>
        public int ListenersCount;

        public bool IsEmpty()
        {
            return ListenersCount == 0;
        }

        public void AddListener(Action a)
        {
            // There is no duplicate check: adding the same delegate twice makes it run twice per
            // Invoke, and RemoveListener takes out one entry per call.
            _listeners.AddLast(new WeakHandler(a));
            ListenersCount++;
        }

        public void Clear()
        {
            _listeners.Clear();
            ListenersCount = 0;
        }

        /// <summary>
        /// Matches on the target object alone, not the method. The first live handler whose target
        /// is the same instance is removed, or, for a static method, the same declaring type, even
        /// if it was added with a different method.
        /// </summary>
        public void RemoveListener(Action a)
        {
            if (_listeners.Count == 0)
                return;

            object target = a.Target ?? a.Method.DeclaringType;

            WeakHandler h = null;
            foreach (var handler in _listeners)
            {
                if (!handler.Object.IsAlive)
                    continue;

                if (handler.Object.Target == target)
                {
                    h = handler;
                    break;
                }
            }

            if (h != null)
            {
                _listeners.Remove(h);
                ListenersCount--;
            }
        }

        public void Invoke()
        {
            if (_listeners.Count == 0)
                return;

            // Collecting first means a listener that adds or removes listeners during the call
            // does not change the list being walked.
            List<WeakHandler> alives = new List<WeakHandler>();
            foreach (var handler in _listeners)
            {
                if (handler.Object.IsAlive && handler.Method.IsAlive)
                {
                    alives.Add(handler);
                }
            }

            for (int i = 0; i < alives.Count; ++i)
            {
                var handler = alives[i];
                if (handler == null)
                {
                    _listeners.Remove(handler);
                    continue;
                }

                if (handler.Object == null)
                {
                    _listeners.Remove(handler);
                    continue;
                }

                // The target can still be collected between the liveness check above and this
                // point, and such a handler is dropped from the list.
                if (handler.Object.Target == null)
                {
                    _listeners.Remove(handler);
                    continue;
                }

                (handler.Method.Target as MethodInfo).Invoke(handler.Object.Target, null);
            }
        }
    }

    public class WeakEvent<T>
    {
        LinkedList<WeakHandler<T>> _listeners = new LinkedList<WeakHandler<T>>();

        public void AddListener(Action<T> a)
        {
            _listeners.AddLast(new WeakHandler<T>(a));
        }

        public void Clear()
        {
            _listeners.Clear();
        }

        /// <summary>
        /// Like the parameterless version, this matches on the target only and removes at most the
        /// first live match.
        /// </summary>
        public void RemoveListener(Action<T> a)
        {
            object target = a.Target ?? a.Method.DeclaringType;

            WeakHandler<T> h = null;
            foreach (var handler in _listeners)
            {
                if (!handler.Object.IsAlive)
                    continue;

                if (handler.Object.Target == target)
                {
                    h = handler;
                    break;
                }
            }

            if (h != null)
            {
                _listeners.Remove(h);
            }
        }

        /// <summary>
        /// Same effect as Clear.
        /// </summary>
        public void RemoveAllListeners()
        {
            _listeners.Clear();
        }

        public void Invoke(T a)
        {
            // Handlers with a collected target stay in the list and are skipped on every call.
            LinkedList<WeakHandler<T>> alives = new LinkedList<WeakHandler<T>>();
            foreach (var handler in _listeners)
            {
                if (handler.Object.IsAlive && handler.Method.IsAlive)
                {
                    alives.AddLast(handler);
                }
            }

            // Each call gets a fresh argument array, and a value-type T is boxed into it.
            foreach (var handler in alives)
            {
                (handler.Method.Target as MethodInfo).Invoke(handler.Object.Target, new object[] { a });
            }
        }
    }

    public class WeakEvent<T1, T2>
    {
        LinkedList<WeakHandler<T1, T2>> _listeners = new LinkedList<WeakHandler<T1, T2>>();

        public void AddListener(Action<T1, T2> a)
        {
            _listeners.AddLast(new WeakHandler<T1, T2>(a));
        }

        public void Clear()
        {
            _listeners.Clear();
        }

        public void RemoveListener(Action<T1, T2> a)
        {
            object target = a.Target ?? a.Method.DeclaringType;

            WeakHandler<T1, T2> h = null;
            foreach (var handler in _listeners)
            {
                if (!handler.Object.IsAlive)
                    continue;

                if (handler.Object.Target == target)
                {
                    h = handler;
                    break;
                }
            }

            if (h != null)
            {
                _listeners.Remove(h);
            }
        }

        /// <summary>
        /// Same two-pass scheme as the one-argument event, passing both arguments in order.
        /// </summary>
        public void Invoke(T1 a1, T2 a2)
        {
            LinkedList<WeakHandler<T1, T2>> alives = new LinkedList<WeakHandler<T1, T2>>();
            foreach (var handler in _listeners)
            {
                if (handler.Object.IsAlive && handler.Method.IsAlive)
                {
                    alives.AddLast(handler);
                }
            }

            foreach (var handler in alives)
            {
                (handler.Method.Target as MethodInfo).Invoke(handler.Object.Target, new object[] { a1, a2 });
            }
        }
    }
}
