// Stand-in for the Unity engine's objects, components, transforms, coroutines and clock, with
// Engine, a plain player loop that steps the frames the engine would run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name = "";
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = [];
        public int layer;
        public Transform transform { get; }

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// Awake runs at once; Start waits for the next frame's first step, as in the engine.
        /// </summary>
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            Engine.Added(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    public class Transform : Component
    {
        private Transform parentTransform;
        private readonly List<Transform> children = [];
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => parentTransform;
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 eulerAngles => rotation.eulerAngles;

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set
            {
                if (parent == null)
                {
                    localPosition = value;
                    return;
                }
                Vector3 local = Quaternion.Inverse(parent.rotation) * (value - parent.position);
                Vector3 scale = parent.lossyScale;
                localPosition = new(local.x / scale.x, local.y / scale.y, local.z / scale.z);
            }
        }

        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);

        public Transform Find(string path)
        {
            Transform found = this;
            foreach (string childName in path.Split('/'))
            {
                found = found.children.Find(child => child.name == childName);
                if (found == null)
                {
                    return null;
                }
            }
            return found;
        }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform current = this; current != null; current = current.parent)
            {
                if (current == other)
                {
                    return true;
                }
            }
            return false;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        /// <summary>
        /// Only the enabled flag is read here, unlike Unity, which also needs the GameObject to be
        /// active in the hierarchy.
        /// </summary>
        public bool isActiveAndEnabled => enabled;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new();
            coroutine.stack.Push(routine);
            coroutine.Advance();
            if (!coroutine.Done)
            {
                Engine.coroutines.Add(coroutine);
            }
            return coroutine;
        }

        public void StopCoroutine(Coroutine coroutine)
        {
            coroutine.stack.Clear();
            Engine.coroutines.Remove(coroutine);
        }
    }

    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new();
        private float resumeTime;
        private int resumeFrame;

        internal bool Done => stack.Count == 0;
        internal bool Due => Time.time >= resumeTime && Engine.frame >= resumeFrame;

        /// <summary>
        /// Runs until the next yield: null waits a frame, WaitForSeconds its time, and a yielded
        /// IEnumerator runs to its end before the outer one goes on.
        /// </summary>
        internal void Advance()
        {
            while (stack.Count > 0)
            {
                IEnumerator routine = stack.Peek();
                if (!routine.MoveNext())
                {
                    stack.Pop();
                    continue;
                }
                switch (routine.Current)
                {
                    case IEnumerator nested:
                        stack.Push(nested);
                        continue;
                    case WaitForSeconds wait:
                        resumeTime = Time.time + wait.seconds;
                        resumeFrame = Engine.frame + 1;
                        return;
                    default:
                        resumeFrame = Engine.frame + 1;
                        return;
                }
            }
        }
    }

    public sealed class WaitForSeconds(float seconds)
    {
        internal readonly float seconds = seconds;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float timeSinceLevelLoad { get; internal set; }
    }

    public static class Random
    {
        /// <summary>
        /// The seed is always 0, so Random.value gives the same sequence on every run and after
        /// every Engine.Reset, unlike Unity, which seeds its generator from an arbitrary value at
        /// startup.
        /// </summary>
        internal static System.Random generator = new(0);
        public static float value => (float)generator.NextDouble();
    }

    /// <summary>
    /// The player loop: Start before a component's first Update, then Update, the coroutines that
    /// are due, and LateUpdate, each frame.
    /// </summary>
    public static class Engine
    {
        private static readonly List<MonoBehaviour> behaviours = [];
        private static readonly HashSet<MonoBehaviour> started = [];
        internal static readonly List<Coroutine> coroutines = [];
        internal static readonly List<Collider> colliders = [];
        internal static int frame;

        /// <summary>
        /// Unloads everything, as loading a new scene would, and sets the clock and the random
        /// numbers back to their start.
        /// </summary>
        public static void Reset()
        {
            behaviours.Clear();
            started.Clear();
            coroutines.Clear();
            colliders.Clear();
            frame = 0;
            Time.time = Time.deltaTime = Time.timeSinceLevelLoad = 0f;
            Random.generator = new(0);
            RoundManager.Instance = new();
            StartOfRound.Instance = new();
            GameNetworkManager.Instance = new();
        }

        internal static void Added(Component component)
        {
            if (component is Collider collider)
            {
                colliders.Add(collider);
            }
            if (component is MonoBehaviour behaviour)
            {
                behaviours.Add(behaviour);
                Call(behaviour, "Awake");
            }
        }

        public static void Step(float deltaTime)
        {
            frame++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.timeSinceLevelLoad += deltaTime;
            MonoBehaviour[] current = behaviours.Where(behaviour => behaviour.enabled).ToArray();
            foreach (MonoBehaviour behaviour in current.Where(started.Add))
            {
                Call(behaviour, "Start");
            }
            foreach (MonoBehaviour behaviour in current)
            {
                Call(behaviour, "Update");
            }
            foreach (Coroutine coroutine in coroutines.ToArray())
            {
                if (!coroutine.Done && coroutine.Due)
                {
                    coroutine.Advance();
                }
            }
            coroutines.RemoveAll(coroutine => coroutine.Done);
            foreach (MonoBehaviour behaviour in current)
            {
                Call(behaviour, "LateUpdate");
            }
        }

        private static void Call(MonoBehaviour behaviour, string method)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            try
            {
                behaviour.GetType().GetMethod(method, flags, null, Type.EmptyTypes, null)?.Invoke(behaviour, null);
            }
            catch (TargetInvocationException exception)
            {
                // The exception from the invoked method is rethrown with its own stack trace, so
                // it stops the rest of the frame. In Unity, an exception in Start, Update or
                // LateUpdate is logged and the frame goes on.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
            }
        }
    }
}
