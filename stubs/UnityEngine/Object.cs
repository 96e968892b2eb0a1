/*
 * Stand-in for the Unity engine's object model: Object with its destroyed-is-null test,
 * GameObject, Component, Behaviour, MonoBehaviour with coroutines, and Transform.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        internal bool Destroyed;

        public string name { get; set; } = string.Empty;
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        /// <summary>
        /// Destruction takes effect at once here, with OnDestroy sent during the call; Unity delays
        /// it until after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.Destroyed) return;
            if (obj is GameObject go)
            {
                foreach (Component c in go.Components.ToArray()) Destroy(c);
                GameObject.All.Remove(go);
            }
            obj.Destroyed = true;
            if (obj is Component comp)
            {
                comp.gameObject.Components.Remove(comp);
                EngineLoop.SendMessage(comp, "OnDestroy");
            }
        }

        /// <summary>The stand-in keeps every object across scene changes, so this only marks intent.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T FindObjectOfType<T>() where T : Object
        {
            return GameObject.All.SelectMany(go => go.Components).OfType<T>().FirstOrDefault();
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.Destroyed;
            bool bNull = b is null || b.Destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : false;
        public override int GetHashCode() => _id;
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            All.Add(this);
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            c.name = name;
            Components.Add(c);
            EngineLoop.SendMessage(c, "Awake");
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public sealed class Transform : Component
    {
        public Vector3 position { get; set; }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        /// <summary>
        /// Unity also requires the GameObject to be active in the hierarchy; objects here have no
        /// active state.
        /// </summary>
        public bool isActiveAndEnabled => enabled && this != null;
    }

    public sealed class Coroutine
    {
        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Routine = routine;
        }

        internal MonoBehaviour Owner { get; }
        internal IEnumerator Routine { get; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Started;

        /// <summary>Runs the routine to its first yield now; each yield then waits one frame.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            if (routine.MoveNext()) EngineLoop.Coroutines.Add(co);
            return co;
        }
    }
}
