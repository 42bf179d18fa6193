// Stand-in for the game engine's object model (objects, game objects, components, transforms,
// behaviours and coroutines), written from what src/ calls. The frame loop is in StubHost.Frames.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string objectName = "";
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }

        public override string ToString() => name + " (" + GetType().Name + ")";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => base.GetHashCode();

        internal static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aliveA = Alive(a), aliveB = Alive(b);
            if (!aliveA || !aliveB) return !aliveA && !aliveB;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (ReferenceEquals(source, null)) return (T)original.MemberwiseClone();
            GameObject copy = Cloning.Clone(source, parent);
            if (original is GameObject) return copy as T;
            int index = source.components.IndexOf((Component)(Object)original);
            return copy.components[index] as T;
        }

        /// <summary>
        /// This stub destroys at once: OnDisable and OnDestroy run inside the call, and the object
        /// compares equal to null right after. Unity delays the actual destruction until after the
        /// current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!Alive(obj)) return;
            if (obj is GameObject go) go.DestroyObject();
            else if (obj is Component c) c.DestroyComponent();
            else obj.destroyed = true;
        }



        public static T[] FindObjectsOfType<T>() where T : Object => Registry.Find<T>(false);

        public static T FindObjectOfType<T>() where T : Object => Registry.Find<T>(false).FirstOrDefault();
    }

    /// <summary>All live game objects, in creation order.</summary>
    internal static class Registry
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();

        internal static T[] Find<T>(bool includeInactive) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in Objects.ToArray())
            {
                if (!Object.Alive(go) || !(includeInactive || go.activeInHierarchy)) continue;
                if (go is T g) found.Add(g);
                foreach (Component c in go.components.ToArray()) if (Object.Alive(c) && c is T t) found.Add(t);
            }
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;
        private Transform transformComponent;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Registry.Objects.Add(this);
            Type transformType = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            transformComponent = (Transform)AddComponent(transformType);
            foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => transformComponent;
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => !destroyed && active && (ReferenceEquals(transformComponent?.parentTransform, null) || transformComponent.parentTransform.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (destroyed || active == value) return;
            bool wasActive = activeInHierarchy;
            active = value;
            bool nowActive = activeInHierarchy;
            if (wasActive != nowActive) Lifecycle.HierarchyActivationChanged(this, nowActive);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType) && !ReferenceEquals(transformComponent, null))
            {
                // Adding a RectTransform replaces the plain Transform, keeping its place in the hierarchy.
                if (transformComponent.GetType() == componentType) return transformComponent;
                var replacement = (Transform)Activator.CreateInstance(componentType, true);
                replacement.gameObject = this;
                transformComponent.MoveTo(replacement);
                components[components.IndexOf(transformComponent)] = replacement;
                transformComponent.destroyed = true;
                transformComponent = replacement;
                return replacement;
            }
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour mb && activeInHierarchy) Lifecycle.Awaken(mb);
            return component;
        }

        public T GetComponent<T>() => components.Where(Alive).OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(c => Alive(c) && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(Alive).OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => transform.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);

        internal void DestroyObject()
        {
            if (destroyed) return;
            if (activeInHierarchy) Lifecycle.HierarchyActivationChanged(this, false);
            DestroyTree();
            transformComponent.parentTransform?.children.Remove(transformComponent);
            transformComponent.parentTransform = null;
        }

        private void DestroyTree()
        {
            foreach (Transform child in transformComponent.children.ToArray()) child.gameObject.DestroyTree();
            foreach (Component c in components.ToArray())
                if (c is MonoBehaviour mb) { mb.StopAllCoroutines(); if (mb.awoken) Lifecycle.Call(mb, "OnDestroy"); }
            foreach (Component c in components) c.destroyed = true;
            destroyed = true;
            Registry.Objects.Remove(this);
        }
    }

    public class Component : Object
    {
        private GameObject owner;

        public GameObject gameObject { get => owner; internal set => owner = value; }
        public Transform transform => owner?.transform;
        public override string name { get => !ReferenceEquals(owner, null) ? owner.name : base.name; set { if (!ReferenceEquals(owner, null)) owner.name = value; else base.name = value; } }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform node, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !node.gameObject.activeInHierarchy) return;
            found.AddRange(node.gameObject.GetComponents<T>());
            foreach (Transform child in node.children.ToArray()) Collect(child, includeInactive, found);
        }

        internal void DestroyComponent()
        {
            // Destroying a Transform in this stub destroys its whole game object. Unity refuses to
            // destroy a Transform and logs an error instead.
            if (this is Transform) { Destroy(gameObject); return; }
            if (this is MonoBehaviour mb)
            {
                if (mb.enabled && mb.gameObject.activeInHierarchy && mb.awoken) Lifecycle.Call(mb, "OnDisable");
                mb.StopAllCoroutines();
                if (mb.awoken) Lifecycle.Call(mb, "OnDestroy");
            }
            destroyed = true;
            gameObject.components.Remove(this);
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public Vector3 position
        {
            // World position in this stub is only the sum of local positions up the parent chain,
            // ignoring parents' rotation and scale, and SetParent keeps only the world position.
            // Unity applies each parent's full transform and also keeps world rotation and scale.
            get => ReferenceEquals(parentTransform, null) ? localPosition : parentTransform.position + localPosition;
            set => localPosition = ReferenceEquals(parentTransform, null) ? value : value - parentTransform.position;
        }

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, parentTransform)) return;
            for (Transform t = parent; !ReferenceEquals(t, null); t = t.parentTransform)
                if (ReferenceEquals(t, this)) throw new InvalidOperationException("A transform cannot be its own ancestor.");
            Vector3 world = position;
            bool wasActive = gameObject.activeInHierarchy;
            parentTransform?.children.Remove(this);
            parentTransform = parent;
            parent?.children.Add(this);
            if (worldPositionStays) position = world;
            bool nowActive = gameObject.activeInHierarchy;
            if (wasActive != nowActive) Lifecycle.HierarchyActivationChanged(gameObject, nowActive);
        }

        public void SetSiblingIndex(int index)
        {
            if (ReferenceEquals(parentTransform, null)) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Insert(Math.Max(0, Math.Min(index, parentTransform.children.Count)), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        /// <summary>Hands this transform's place, values and children to a replacement on the same object.</summary>
        internal void MoveTo(Transform other)
        {
            CopyValuesTo(other);
            other.parentTransform = parentTransform;
            if (!ReferenceEquals(parentTransform, null)) parentTransform.children[parentTransform.children.IndexOf(this)] = other;
            foreach (Transform child in children) { child.parentTransform = other; other.children.Add(child); }
            children.Clear();
            parentTransform = null;
        }

        internal virtual void CopyValuesTo(Transform other)
        {
            other.localPosition = localPosition; other.localScale = localScale; other.localRotation = localRotation;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }

        internal override void CopyValuesTo(Transform other)
        {
            base.CopyValuesTo(other);
            if (other is RectTransform r) { r.anchoredPosition = anchoredPosition; r.sizeDelta = sizeDelta; }
        }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (this is MonoBehaviour mb && !destroyed && gameObject.activeInHierarchy && mb.awoken)
                    Lifecycle.Call(mb, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => !destroyed && isEnabled && gameObject.activeInHierarchy;
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waitingOn;
        internal bool finished;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (destroyed || !gameObject.activeInHierarchy)
            {
                Console.Error.WriteLine("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var coroutine = new Coroutine(this, routine);
            coroutines.Add(coroutine);
            Coroutines.Advance(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.finished = true;
            coroutines.Remove(routine);
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (Coroutine c in coroutines.ToArray()) if (c.stack.Contains(routine)) StopCoroutine(c);
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in coroutines.ToArray()) StopCoroutine(c);
        }
    }

    public class YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float until;
        public WaitForSecondsRealtime(float time) { waitTime = time; until = Time.realtimeSinceStartup + time; }
        public float waitTime { get; set; }
        public override bool keepWaiting => Time.realtimeSinceStartup < until - 1e-4f;
    }

    /// <summary>
    /// This stub offers only isDone. Unity's AsyncOperation also has progress, priority,
    /// allowSceneActivation and a completed event.
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
        private volatile bool done;
        public bool isDone => done;
        internal void Complete() { done = true; }
    }

    /// <summary>Calls the engine's messages (Awake, OnEnable, ...) on behaviours by name, as the engine does.</summary>
    internal static class Lifecycle
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string message)
        {
            if (Methods.TryGetValue((type, message), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            return Methods[(type, message)] = found;
        }

        internal static void Call(MonoBehaviour behaviour, string message)
        {
            MethodInfo method = Find(behaviour.GetType(), message);
            if (method == null) return;
            try
            {
                object result = method.Invoke(behaviour, null);
                // This stub starts any message that returns an IEnumerator as a coroutine, Awake
                // included. Unity documents that Awake cannot act as a coroutine.
                if (result is IEnumerator routine && !behaviour.destroyed) behaviour.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { StubHost.Frames.Report(behaviour, message, e.InnerException); }
        }

        internal static void Awaken(MonoBehaviour mb)
        {
            if (mb.awoken || mb.destroyed) return;
            mb.awoken = true;
            Call(mb, "Awake");
            if (!mb.destroyed && mb.enabled && mb.gameObject.activeInHierarchy) Call(mb, "OnEnable");
        }

        /// <summary>Runs Awake/OnEnable or OnDisable through a subtree whose activeInHierarchy just changed.</summary>
        internal static void HierarchyActivationChanged(GameObject root, bool active)
        {
            var behaviours = new List<MonoBehaviour>();
            Gather(root, behaviours);
            foreach (MonoBehaviour mb in behaviours)
            {
                if (mb.destroyed) continue;
                if (active)
                {
                    if (!mb.awoken) Awaken(mb);
                    else if (mb.enabled) Call(mb, "OnEnable");
                }
                else
                {
                    if (mb.awoken && mb.enabled) Call(mb, "OnDisable");
                    mb.StopAllCoroutines();
                }
            }
        }

        private static void Gather(GameObject go, List<MonoBehaviour> found)
        {
            found.AddRange(go.components.OfType<MonoBehaviour>());
            foreach (Transform child in go.transform.children.ToArray())
                if (child.gameObject.active) Gather(child.gameObject, found);
        }
    }

    /// <summary>Steps coroutines: each keeps a stack of nested routines and what it waits on.</summary>
    internal static class Coroutines
    {
        private static bool Ready(Coroutine c)
        {
            switch (c.waitingOn)
            {
                case null: return true;
                case AsyncOperation op: return op.isDone;
                default: return true;
            }
        }

        /// <summary>Runs a coroutine until its next wait (or its end).</summary>
        internal static void Advance(Coroutine c)
        {
            if (c.finished || !Ready(c)) return;
            c.waitingOn = null;
            while (!c.finished)
            {
                IEnumerator top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    StubHost.Frames.Report(c.owner, "coroutine", e);
                    c.owner.StopCoroutine(c);
                    return;
                }
                if (c.finished) return;
                if (!more)
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0) { c.owner.StopCoroutine(c); return; }
                    continue;
                }
                switch (top.Current)
                {
                    case null: return;
                    case AsyncOperation op:
                        // As in the engine, a yielded operation is picked up at the next step, never
                        // in the same call (a web request that answers at once must not finish mid-Update).
                        c.waitingOn = op; return;
                    case IEnumerator nested:
                        c.stack.Push(nested);
                        continue;
                    // Anything else yielded, a Coroutine included, resumes at the next step in
                    // this stub. In Unity, yielding a Coroutine waits until that coroutine
                    // finishes.
                    default: return;
                }
            }
        }
    }

    /// <summary>Instantiate's copy of a game object tree: components are copied field by field, and
    /// references into the copied tree (fields, arrays, lists) are re-pointed at the copies.</summary>
    internal static class Cloning
    {
        private static readonly MethodInfo MemberwiseCloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static GameObject Clone(GameObject source, Transform parent)
        {
            var map = new Dictionary<Object, Object>(new ReferenceComparer());
            GameObject copy = CopyTree(source, map);
            copy.name = source.name + "(Clone)";
            foreach (Object made in map.Values.ToList()) if (made is Component c && !(c is Transform)) Repoint(c, map);
            if (!ReferenceEquals(parent, null))
            {
                copy.transform.parentTransform = parent;
                parent.children.Add(copy.transform);
            }
            if (copy.activeInHierarchy) Lifecycle.HierarchyActivationChanged(copy, true);
            return copy;
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, source.transform.GetType()) { active = source.active };
            map[source] = copy;
            map[source.transform] = copy.transform;
            source.transform.CopyValuesTo(copy.transform);
            foreach (Component c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                // This stub copies every field shallowly, private and non-serialized ones too, so
                // a plain reference-type field ends up shared between the original and the copy.
                // Unity's Instantiate copies only serialized fields and gives serializable class
                // values their own copies.
                var clone = (Component)MemberwiseCloneMethod.Invoke(c, null);
                clone.gameObject = copy;
                if (clone is MonoBehaviour mb) { mb.awoken = false; mb.started = false; mb.coroutines = new List<Coroutine>(); }
                copy.components.Add(clone);
                map[c] = clone;
            }
            foreach (Transform child in source.transform.children)
            {
                GameObject childCopy = CopyTree(child.gameObject, map);
                childCopy.transform.parentTransform = copy.transform;
                copy.transform.children.Add(childCopy.transform);
            }
            return copy;
        }

        private static void Repoint(Component clone, Dictionary<Object, Object> map)
        {
            for (Type t = clone.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsInitOnly && field.FieldType.IsValueType) continue;
                    object value = field.GetValue(clone);
                    if (value is Object o)
                    {
                        if (map.TryGetValue(o, out Object mapped)) field.SetValue(clone, mapped);
                    }
                    else if (value is Events.UnityEventBase unityEvent) field.SetValue(clone, unityEvent.Copy());
                    else if (value is Array array)
                    {
                        var copy = (Array)array.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (copy.GetValue(i) is Object item && map.TryGetValue(item, out Object mappedItem)) copy.SetValue(mappedItem, i);
                        field.SetValue(clone, copy);
                    }
                    else if (value is IList list && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
                    {
                        var copy = (IList)Activator.CreateInstance(value.GetType());
                        foreach (object item in list) copy.Add(item is Object io && map.TryGetValue(io, out Object mappedItem) ? mappedItem : item);
                        field.SetValue(clone, copy);
                    }
                }
            }
        }

        private sealed class ReferenceComparer : IEqualityComparer<Object>
        {
            public bool Equals(Object a, Object b) => ReferenceEquals(a, b);
            public int GetHashCode(Object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
        }
    }
}
