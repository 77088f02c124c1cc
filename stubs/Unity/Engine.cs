/*
 * Stand-in for the Unity engine's object model: objects, game objects, components, behaviours,
 * coroutines, time and frames. Engine.Frame is the host's part of the player loop: it advances the
 * clocks, then runs Start, Update, the coroutines and LateUpdate of every live behaviour. A
 * coroutine runs to its first wait when started, and goes on from the next frame.
 * Engine.Reset destroys every object, as loading a new scene does.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; } = "";

        public static bool operator ==(Object a, Object b)
        {
            bool aGone = ReferenceEquals(a, null) || a.destroyed;
            bool bGone = ReferenceEquals(b, null) || b.destroyed;
            return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object target ? this == target : other == null && destroyed;

        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destruction happens at once in this stub, so the object compares equal to null straight
        /// after the call; Unity puts actual destruction off until after the current frame's update
        /// loop.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (target == null)
            {
                return;
            }

            if (target is GameObject gameObject)
            {
                foreach (Transform child in gameObject.transform.children.ToArray())
                {
                    Destroy(child.gameObject);
                }
                foreach (Component component in gameObject.components.ToArray())
                {
                    Destroy(component);
                }
                Engine.objects.Remove(gameObject);
            }
            else if (target is Component component)
            {
                component.gameObject.components.Remove(component);
                Engine.Call(component, "OnDestroy");
            }
            target.destroyed = true;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            T[] found = FindObjectsOfType<T>();
            return found.Length > 0 ? found[0] : null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (GameObject gameObject in Engine.objects)
            {
                if (gameObject.activeInHierarchy)
                {
                    foreach (Component component in gameObject.components)
                    {
                        if (component is T match)
                        {
                            found.Add(match);
                        }
                    }
                }
            }
            return found.ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable message is sent to the new instance in this stub, unlike Unity's
        /// CreateInstance, which sends both.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => Activator.CreateInstance<T>();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            Attach(transform);
            Engine.objects.Add(this);
            foreach (Type type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type))
                {
                    AddComponent(type);
                }
            }
        }

        public Transform transform { get; }

        public int layer { get; set; }

        public bool activeSelf => active;

        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes in this stub: no OnEnable or OnDisable is sent to the components,
        /// as Unity does when the active state changes.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            // Awake is sent at once in this stub even when the object is inactive, and no OnEnable
            // follows; Unity holds Awake back until the object becomes active, then also sends
            // OnEnable.
            Engine.Call(component, "Awake");
            return component;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        public T GetComponent<T>()
        {
            foreach (Component component in components)
            {
                if (component is T match)
                {
                    return match;
                }
            }
            return default;
        }

        public T GetComponentInChildren<T>()
        {
            T own = GetComponent<T>();
            if (own != null)
            {
                return own;
            }
            foreach (Transform child in transform.children)
            {
                T found = child.gameObject.activeInHierarchy ? child.gameObject.GetComponentInChildren<T>() : default;
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        public T GetComponentInParent<T>()
        {
            T own = GetComponent<T>();
            return own != null || transform.parent == null ? own : transform.parent.gameObject.GetComponentInParent<T>();
        }

        /// <summary>A live, active object by name, or by a path of names from parent to child.</summary>
        public static GameObject Find(string path)
        {
            string[] names = path.Split('/');
            foreach (GameObject candidate in Engine.objects)
            {
                Transform at = candidate.transform;
                int index = names.Length - 1;
                while (index >= 0 && at != null && at.gameObject.name == names[index])
                {
                    at = at.parent;
                    index--;
                }
                if (index < 0 && candidate.activeInHierarchy)
                {
                    return candidate;
                }
            }
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();

        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting this sends no OnEnable or OnDisable in this stub, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // A coroutine on an inactive object starts and runs to its first wait in this stub;
            // Unity logs an error and does not start it.
            var coroutine = new Coroutine(this, routine);
            Engine.Step(coroutine);
            if (!coroutine.done)
            {
                Engine.coroutines.Add(coroutine);
            }
            return coroutine;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        public Transform parent => parentTransform;

        public Vector3 localPosition { get; set; }

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            // worldPositionStays is ignored in this stub, so the local position, rotation and
            // scale stay as they were; Unity, when it is true, changes them so the world pose
            // stays the same.
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
        }

        public void SetAsFirstSibling()
        {
            if (parentTransform != null)
            {
                parentTransform.children.Remove(this);
                parentTransform.children.Insert(0, this);
            }
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }

        public Vector2 anchorMax { get; set; }

        public Vector2 pivot { get; set; }

        public Vector2 sizeDelta { get; set; }

        public Rect rect => new Rect(0f, 0f, sizeDelta.x, sizeDelta.y);
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public sealed class WaitForSecondsRealtime
    {
        public WaitForSecondsRealtime(float time) => waitTime = time;

        public float waitTime { get; set; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal float resumeAt;
        internal float resumeAtRealtime;
        internal Coroutine waitingFor;
        internal bool done;
        internal int startedInFrame = Engine.frame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }

        public static float unscaledTime { get; internal set; }

        public static float deltaTime { get; internal set; }
    }

    /// <summary>
    /// This stub has only three values, numbered 0 to 2, so Log and Exception carry other numbers
    /// than in Unity, where Assert and Warning come between Error and Log.
    /// </summary>
    public enum LogType
    {
        Error,
        Log,
        Exception,
    }

    public delegate void LogCallback(string condition, string stackTrace, LogType type);

    public static class Application
    {
        public static event LogCallback logMessageReceived;

        internal static void Report(string condition, LogType type)
        {
            if (logMessageReceived == null)
            {
                Console.Error.WriteLine(condition);
            }
            // The stack trace handed to listeners is always empty in this stub, where Unity passes
            // the call stack with errors and exceptions.
            logMessageReceived?.Invoke(condition, "", type);
        }
    }

    /// <summary>The engine's log; the loader writes what it is sent into its own.</summary>
    public static class Debug
    {
        public static void Log(object message) => Application.Report(message?.ToString(), LogType.Log);

        public static void LogException(Exception exception) => Application.Report(exception.ToString(), LogType.Exception);
    }

    /// <summary>The host's part of the engine: frames, and a fresh scene.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal static int frame;

        /// <summary>One frame: the clocks move on, then Start, Update, coroutines and LateUpdate run.</summary>
        public static void Frame(float seconds = 1f / 60f)
        {
            Time.deltaTime = seconds;
            Time.time += seconds;
            Time.unscaledTime += seconds;
            frame++;

            var live = new List<MonoBehaviour>(Object.FindObjectsOfType<MonoBehaviour>());
            foreach (MonoBehaviour behaviour in live)
            {
                if (!behaviour.started && Live(behaviour))
                {
                    behaviour.started = true;
                    if (Call(behaviour, "Start") is IEnumerator routine)
                    {
                        behaviour.StartCoroutine(routine);
                    }
                }
            }
            Each(live, "Update");

            foreach (Coroutine coroutine in coroutines.ToArray())
            {
                if (coroutine.owner == null || !coroutine.owner.gameObject.activeInHierarchy)
                {
                    coroutine.done = true;
                }
                else if (coroutine.startedInFrame != frame && Time.time >= coroutine.resumeAt && Time.unscaledTime >= coroutine.resumeAtRealtime &&
                    (coroutine.waitingFor == null || coroutine.waitingFor.done))
                {
                    Step(coroutine);
                }
            }
            coroutines.RemoveAll(coroutine => coroutine.done);

            Each(live, "LateUpdate");
        }

        /// <summary>Destroys every object and sets the clocks back, as a new scene.</summary>
        public static void Reset()
        {
            foreach (GameObject gameObject in objects.ToArray())
            {
                Object.Destroy(gameObject);
            }
            coroutines.Clear();
            Time.time = 0f;
            Time.unscaledTime = 0f;
        }

        private static bool Live(MonoBehaviour behaviour) => behaviour != null && behaviour.isActiveAndEnabled;

        private static void Each(List<MonoBehaviour> live, string message)
        {
            foreach (MonoBehaviour behaviour in live)
            {
                if (Live(behaviour))
                {
                    Call(behaviour, message);
                }
            }
        }

        /// <summary>Runs a coroutine up to its next wait; a nested IEnumerator runs at once.</summary>
        internal static void Step(Coroutine coroutine)
        {
            coroutine.resumeAt = 0f;
            coroutine.resumeAtRealtime = 0f;
            coroutine.waitingFor = null;
            while (true)
            {
                IEnumerator top = coroutine.stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                    coroutine.done = true;
                    return;
                }

                if (!more)
                {
                    coroutine.stack.Pop();
                    if (coroutine.stack.Count == 0)
                    {
                        coroutine.done = true;
                        return;
                    }
                    continue;
                }

                switch (top.Current)
                {
                    case IEnumerator nested:
                        coroutine.stack.Push(nested);
                        continue;
                    case WaitForSeconds wait:
                        coroutine.resumeAt = Time.time + wait.seconds;
                        break;
                    case WaitForSecondsRealtime wait:
                        coroutine.resumeAtRealtime = Time.unscaledTime + wait.waitTime;
                        break;
                    case Coroutine other:
                        coroutine.waitingFor = other;
                        break;
                }
                return;
            }
        }

        /// <summary>Sends an engine message such as Awake or Update, public or not, if the type has it.</summary>
        internal static object Call(object target, string message)
        {
            Type type = target.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type at = type; at != null && method == null; at = at.BaseType)
                {
                    method = at.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                messages[(type, message)] = method;
            }

            try
            {
                return method?.Invoke(target, null);
            }
            catch (TargetInvocationException exception)
            {
                Debug.LogException(exception.InnerException);
                return null;
            }
        }
    }
}
