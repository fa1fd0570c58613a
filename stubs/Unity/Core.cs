// Stand-in for Unity's engine core (UnityEngine): objects, game objects and their components.
// Plain data only; no engine runs behind it. The host calls a component's messages (Awake, Update)
// by name through SendMessage, as the engine does.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        bool destroyed;
        public string name { get; set; } = "";

        public static void Destroy(Object o) { if (o is not null) { o.destroyed = true; } }

        /// <summary>A destroyed object compares equal to null, as in the engine.</summary>
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other && this == other;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;
    }

    public class GameObject : Object
    {
        readonly List<Component> components = new();

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) { this.name = name; }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this, name = name };
            components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in components) { if (c is T t && c) { return t; } }
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        /// <summary>Calls the method of that name, public or not, on this component.</summary>
        public void SendMessage(string methodName)
        {
            MethodInfo m = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (m == null) { throw new MissingMethodException(GetType().Name, methodName); }
            m.Invoke(this, null);
        }
    }

    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }
}
