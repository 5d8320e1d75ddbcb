// Stand-in for the Unity engine (UnityEngine.dll): its object model, hierarchy and life cycle, as
// plain code so that the game stand-in and the plug-in run outside Unity. Not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>True while the game's content is built: objects made then are prefab assets.</summary>
        internal static bool s_assetMode;
        internal bool m_destroyed;

        public virtual string name { get; set; } = "";

        public static implicit operator bool(Object o) => (object)o != null && !o.m_destroyed;
        public static bool operator ==(Object a, Object b) => (bool)a == (bool)b && (!a || ReferenceEquals(a, b));
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>Copies the whole hierarchy of a GameObject (or of a component's GameObject).</summary>
        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, true);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var copy = source.CopyTree(map);
            // Fields that referred into the original hierarchy now refer to the copy.
            foreach (var component in map.Values.OfType<Component>())
            {
                for (var type = component.GetType(); type != typeof(Object); type = type.BaseType)
                {
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (typeof(Object).IsAssignableFrom(field.FieldType) && field.GetValue(component) is Object value
                            && map.TryGetValue(value, out var mapped))
                        {
                            field.SetValue(component, mapped);
                        }
                    }
                }
            }
            copy.name = source.name + "(Clone)";
            copy.transform.m_parent = null;
            copy.transform.localPosition = source.transform.position;
            if (parent) copy.transform.SetParent(parent, worldPositionStays);
            if (!worldPositionStays) copy.transform.localPosition = source.transform.localPosition;
            copy.Wake();
            return (T)map[original];
        }

        /// <summary>The object is gone at once; OnDestroy runs on every awake MonoBehaviour it held.</summary>
        public static void Destroy(Object obj)
        {
            // Unity defers a destroy to the end of the frame; here it takes effect before Destroy
            // returns, so the object tests false at once.
            if (!obj) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.m_children.ToList()) Destroy(child.gameObject);
                go.transform.parent = null;
                foreach (var component in go.m_components.ToList()) Destroy(component);
                GameObject.s_objects.Remove(go);
            }
            else if (obj is Component component)
            {
                if (component is MonoBehaviour { m_awake: true } behaviour) behaviour.Call("OnDestroy");
                component.gameObject.m_components.Remove(component);
            }
            obj.m_destroyed = true;
        }

        /// <summary>Keeps the object when the world ends.</summary>
        public static void DontDestroyOnLoad(Object target) => ((target as Component)?.gameObject ?? (GameObject)target).m_persistent = true;

        /// <summary>Destroys every object of the world: scene objects and the world's prefab assets.</summary>
        internal static void DestroyWorld()
        {
            foreach (var go in GameObject.s_objects.Where(go => !go.m_persistent && !go.transform.parent).ToList()) Destroy(go);
        }

        internal Object Clone() => (Object)MemberwiseClone();
    }

    public struct Scene
    {
        public bool isLoaded;
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> s_objects = new();
        internal List<Component> m_components = new();
        internal bool m_persistent;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            scene.isLoaded = !s_assetMode;
            m_components.Add(new Transform { gameObject = this });
            s_objects.Add(this);
        }

        public Scene scene;
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        public Transform transform => (Transform)m_components[0];

        public void SetActive(bool value)
        {
            // No OnEnable or OnDisable message is sent, which Unity sends to enabled behaviours
            // when the active state changes.
            var activated = value && !activeSelf;
            activeSelf = value;
            if (activated) Wake();
        }

        /// <summary>Awake for each MonoBehaviour of this hierarchy that has just become active in the scene.</summary>
        internal void Wake()
        {
            if (!scene.isLoaded || !activeInHierarchy) return;
            foreach (var behaviour in m_components.OfType<MonoBehaviour>().ToList())
            {
                if (behaviour.m_awake || !behaviour) continue;
                behaviour.m_awake = true;
                behaviour.Call("Awake");
            }
            foreach (var child in transform.m_children.ToList()) child.gameObject.Wake();
        }

        internal GameObject CopyTree(Dictionary<Object, Object> map)
        {
            var copy = (GameObject)Clone();
            map[this] = copy;
            copy.scene.isLoaded = !s_assetMode;
            copy.m_persistent = false;
            copy.m_components = m_components.Select(component =>
            {
                var clone = (Component)component.Clone();
                clone.gameObject = copy;
                if (clone is MonoBehaviour behaviour) behaviour.m_awake = behaviour.m_started = false;
                map[component] = clone;
                return clone;
            }).ToList();
            s_objects.Add(copy);
            copy.transform.m_children = new List<Transform>();
            foreach (var child in transform.m_children) child.gameObject.CopyTree(map).transform.SetParent(copy.transform, false);
            return copy;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            // Any Component type is created here, a second Transform included, while Unity refuses
            // to add a Transform to a GameObject that has one.
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            m_components.Add(component);
            Wake();
            return component;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => m_components.FirstOrDefault(type.IsInstanceOfType);

        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;

        public bool TryGetComponent(Type type, out Component component) => component = GetComponent(type);

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        /// <summary>The object itself is always searched; below it, inactive children only when asked.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            IEnumerable<T> Below(GameObject go) => go.transform.m_children.Select(child => child.gameObject)
                .Where(child => includeInactive || child.activeSelf)
                .SelectMany(child => child.m_components.OfType<T>().Concat(Below(child)));
            return m_components.OfType<T>().Concat(Below(this)).ToArray();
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
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public bool TryGetComponent(Type type, out Component component) => gameObject.TryGetComponent(type, out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => this && enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<(Type, string), MethodInfo> s_messages = new();
        static List<(MonoBehaviour, IEnumerator)> s_coroutines = new();
        internal bool m_awake, m_started;

        /// <summary>Runs a message (Awake, Start, Update, OnDestroy) as Unity does; an exception is logged.</summary>
        internal void Call(string message)
        {
            var key = (GetType(), message);
            if (!s_messages.TryGetValue(key, out var method))
            {
                for (var type = GetType(); method == null && type != typeof(MonoBehaviour); type = type.BaseType)
                {
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                s_messages[key] = method;
            }
            try
            {
                method?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                System.Console.WriteLine($"[Exception] {e.InnerException}");
            }
        }

        /// <summary>Every yield of the routine resumes at the end of the frame, while its owner lives.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            // The yielded value is ignored, so WaitForSeconds or any other yield instruction only
            // waits until the frame's end, as null does here; Unity honours those instructions.
            if (routine.MoveNext()) s_coroutines.Add((this, routine));
        }

        internal static void EndOfFrame()
        {
            var waiting = s_coroutines;
            s_coroutines = new();
            foreach (var (owner, routine) in waiting)
            {
                if (owner) owner.StartCoroutine(routine);
            }
        }
    }

    public class Transform : Component
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new();
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;

        public Transform parent
        {
            get => m_parent;
            set => SetParent(value, true);
        }

        public Transform root => parent ? parent.root : this;
        public Vector3 position
        {
            // There is no rotation, and a parent's scale is not applied: a world position is the
            // plain sum of the local positions up the chain, while Unity's transform applies both.
            get => parent ? parent.position + localPosition : localPosition;
            set => localPosition = parent ? value - parent.position : value;
        }
        public Vector3 lossyScale => parent ? Vector3.Scale(parent.lossyScale, localScale) : localScale;

        public void SetParent(Transform value, bool worldPositionStays)
        {
            var world = position;
            m_parent?.m_children.Remove(this);
            m_parent = value;
            value?.m_children.Add(this);
            if (worldPositionStays) position = world;
        }

        /// <summary>Finds a descendant by its path of names ("a/b c"), inactive ones too.</summary>
        public Transform Find(string path) => path.Split('/').Aggregate(this, (at, name) => at?.m_children.FirstOrDefault(child => child.name == name));
    }

    public static class Time
    {
        public static float deltaTime;
        public static float time;

        /// <summary>
        /// One frame: Start for behaviours that are awake and not started, Update for every active
        /// one, then the end-of-frame callbacks.
        /// </summary>
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            time += deltaTime;
            var behaviours = GameObject.s_objects.Where(go => go.scene.isLoaded)
                .SelectMany(go => go.m_components.OfType<MonoBehaviour>()).ToList();
            foreach (var behaviour in behaviours.Where(b => b.m_awake && !b.m_started && b.isActiveAndEnabled))
            {
                behaviour.m_started = true;
                behaviour.Call("Start");
            }
            // Only Start and Update run; Unity also sends FixedUpdate and LateUpdate, which no
            // behaviour receives here.
            foreach (var behaviour in behaviours.Where(b => b.m_started && b.isActiveAndEnabled)) behaviour.Call("Update");
            MonoBehaviour.EndOfFrame();
        }
    }
}
