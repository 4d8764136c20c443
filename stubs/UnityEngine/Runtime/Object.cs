// Stand-in for UnityEngine's object model (Object, GameObject, Component, Behaviour, MonoBehaviour,
// ScriptableObject), written from the View's calls. Messages and lifetimes are driven by StandIn (Loop.cs).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public string name { get; set; }

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public override bool Equals(object o) => o is Object u ? this == u : o is null && destroyed;
        public override int GetHashCode() => base.GetHashCode();

        public static void Destroy(Object o)
        {
            if (!(o is null)) StandIn.destroyQueue.Add(o);
        }

        public static void DontDestroyOnLoad(Object o)
        {
            // Marks the root of whatever it is given, where Unity acts only on root GameObjects
            // and components on them, and warns otherwise.
            var go = o as GameObject ?? (o as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.keep = true;
        }

        /// <summary>
        /// A shallow copy only: a copied GameObject shares its original's component list and
        /// transform and is not added to StandIn.objects, unlike Unity, which clones the whole
        /// hierarchy.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)original.Copy();

        // Mesh overrides this with a deep copy; a memberwise clone suits the rest.
        internal virtual Object Copy() => (Object)MemberwiseClone();

        public static T[] FindObjectsByType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var go in StandIn.objects)
                if (go.activeInHierarchy)
                    foreach (var c in go.components)
                        if (c is T t) found.Add(t);
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool keep;
        bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { go = this };
            components.Add(transform);
            StandIn.objects.Add(this);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            c.go = this;
            components.Add(c);
            if (c is MonoBehaviour mb) StandIn.behaviours.Add(mb);
            c.Attached();
            if (activeInHierarchy) StandIn.Wake(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components)
                if (c is T t) return t;
            return default;
        }

        public T[] GetComponentsInChildren<T>()
        {
            var found = new List<T>();
            Collect(found);
            return found.ToArray();
        }

        void Collect<T>(List<T> found)
        {
            foreach (var c in components)
                if (c is T t) found.Add(t);
            foreach (var child in transform.children)
                if (child.gameObject.active) child.gameObject.Collect(found);
        }

        public void SetActive(bool value)
        {
            if (value == active) return;
            bool was = activeInHierarchy;
            active = value;
            if (was != activeInHierarchy) Activated(value);
        }

        // Sends Awake/OnEnable or OnDisable down the part of the hierarchy whose state changed.
        void Activated(bool on)
        {
            foreach (var c in components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.destroyed) continue;
                if (on) StandIn.Wake(mb);
                else if (mb.awoken && mb.enabled)
                {
                    StandIn.Send(mb, StandIn.Msg.OnDisable);
                    StandIn.StopCoroutines(mb); // deactivation ends coroutines, as in Unity
                }
            }
            foreach (var child in transform.children.ToArray())
                if (child.gameObject.active) child.gameObject.Activated(on);
        }
    }

    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject => go;
        public Transform transform => go.transform;

        // Called right after AddComponent attaches the component, before Awake.
        internal virtual void Attached() { }
    }

    public class Behaviour : Component
    {
        bool on = true;

        public bool enabled
        {
            get => on;
            set
            {
                if (value == on) return;
                on = value;
                if (this is MonoBehaviour mb && mb.awoken && go.activeInHierarchy)
                    StandIn.Send(mb, value ? StandIn.Msg.OnEnable : StandIn.Msg.OnDisable);
            }
        }

        public bool isActiveAndEnabled => on && !destroyed && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;

        // Runs to the first yield now, the rest from the player loop.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { owner = this, routine = routine };
            // Runs even when the object is inactive, where Unity refuses to start a coroutine on
            // an inactive GameObject.
            StandIn.Step(co);
            if (!co.done) StandIn.coroutines.Add(co);
            return co;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only constructs the instance; Unity also sends Awake and OnEnable to a new
        /// ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }
}
