// Stand-in for Unity's engine core (UnityEngine): objects, game objects, the transform hierarchy and
// components. Plain data only; no engine runs behind it. Activating an object runs Awake and
// OnEnable, deactivating it OnDisable; the host's Time.Advance runs due invokes, then a frame of
// Start, Update and LateUpdate, as the engine does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<WeakReference<Object>> live = new();
        bool destroyed;

        public Object() { live.Add(new WeakReference<Object>(this)); }
        string objectName = "";
        public virtual string name { get => objectName; set => objectName = value; }

        static readonly List<Object> doomed = new();

        /// <summary>Destroys the object at the end of the frame, as the engine does.</summary>
        public static void Destroy(Object o)
        {
            if (o is not null && !o.destroyed && !doomed.Contains(o)) { doomed.Add(o); }
        }
        public static void DestroyImmediate(Object o)
        {
            if (o is null || o.destroyed) { return; }
            o.destroyed = true;
            o.OnDestroyed();
        }

        /// <summary>The frame's end: what Destroy marked goes now.</summary>
        internal static void EndFrame()
        {
            while (doomed.Count > 0)
            {
                Object o = doomed[0];
                doomed.RemoveAt(0);
                DestroyImmediate(o);
            }
        }

        internal virtual void OnDestroyed() { }

        /// <summary>A copy of the object; a game object is copied with its components and children.</summary>
        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, (Transform)null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            T copy = Instantiate(original, parent);
            if (worldPositionStays && copy is GameObject go && original is GameObject source)
            {
                go.transform.position = source.transform.position; go.transform.rotation = source.transform.rotation;
            }
            return copy;
        }
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var copy = (T)original.Copy(parent);
            if (copy is GameObject go) { MonoBehaviour.Wake(go); }
            return copy;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = (T)original.Copy(null);
            Transform t = copy is GameObject go ? go.transform : (copy as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            if (copy is GameObject placed) { MonoBehaviour.Wake(placed); }
            return copy;
        }

        internal virtual Object Copy(Transform parent)
        {
            var o = (Object)MemberwiseClone();
            live.Add(new WeakReference<Object>(o));
            o.name = name + "(Clone)";
            return o;
        }

        /// <summary>A destroyed object compares equal to null, as in the engine.</summary>
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other && this == other;
        public override int GetHashCode() => base.GetHashCode();
        public int GetInstanceID() => base.GetHashCode();
        public override string ToString() => name;
    }

    public class GameObject : Object
    {
        /// <summary>Every game object lives until it is destroyed, as in the engine, however little else holds it.</summary>
        static readonly HashSet<GameObject> scene = new();
        internal readonly List<Component> components = new();
        bool active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        /// <summary>A game object with these components; a RectTransform among them takes the Transform's place.</summary>
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            scene.Add(this);
            Transform t = Array.IndexOf(types, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            t.gameObject = this;
            components.Add(t);
            foreach (Type type in types) { if (type != typeof(RectTransform)) { AddComponent(type); } }
        }

        public Transform transform => (Transform)components[0];
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here, unlike Unity, which throws when the tag is not
        /// defined in the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            MonoBehaviour[] tree = GetComponentsInChildren<MonoBehaviour>(true);
            bool[] running = Array.ConvertAll(tree, m => m.Running), woken = Array.ConvertAll(tree, m => m.awake);
            active = value;
            if (value) { MonoBehaviour.Wake(this); }
            // Behaviours already awake hear that they start or stop running, as in the engine.
            for (int i = 0; i < tree.Length; i++) { if (woken[i] && running[i] != tree[i].Running) { tree[i].Call(running[i] ? "OnDisable" : "OnEnable"); } }
        }
        public bool CompareTag(string t) => tag == t;

        public T AddComponent<T>() where T : Component, new() => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            components.Add(c);
            c.OnAdded();
            if (c is MonoBehaviour m && activeInHierarchy) { m.Awake_(); }
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in components) { if (c is T t && c) { return t; } }
            return null;
        }
        public T[] GetComponents<T>() where T : class
        {
            var found = new List<T>();
            foreach (Component c in components) { if (c is T t && c) { found.Add(t); } }
            return found.ToArray();
        }
        public T GetComponentInChildren<T>(bool includeInactive) where T : class
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : null;
        }
        public T[] GetComponentsInChildren<T>() where T : class => GetComponentsInChildren<T>(false);
        public void GetComponentsInChildren<T>(List<T> results) where T : class { results.Clear(); results.AddRange(GetComponentsInChildren<T>(false)); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        static void Collect<T>(GameObject go, bool includeInactive, List<T> found) where T : class
        {
            if (!includeInactive && !go.activeSelf) { return; }
            found.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform.children) { if (child) { Collect(child.gameObject, includeInactive, found); } }
        }
        /// <summary>
        /// This overload also searches parents that are not active in the hierarchy, unlike
        /// Unity's, which skips inactive objects unless includeInactive is true.
        /// </summary>
        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t != null; t = t.parent) { T c = t.gameObject.GetComponent<T>(); if (c != null) { return c; } }
            return null;
        }

        internal override void OnDestroyed()
        {
            foreach (Component c in components.ToArray()) { DestroyImmediate(c); }
            foreach (Transform child in transform.children.ToArray()) { DestroyImmediate(child.gameObject); }
            transform.SetParent(null);
            scene.Remove(this);
        }

        /// <summary>
        /// Copies the tree; references among its objects in the copied fields then point at their
        /// copies, as the engine's Instantiate does.
        /// </summary>
        internal override Object Copy(Transform parent)
        {
            var copies = new Dictionary<Object, Object>();
            GameObject go = CopyTree(parent, copies);
            foreach (Object copy in copies.Values)
            {
                if (copy is not Component c || c is Transform) { continue; }
                // Only fields that hold an Object directly, or arrays of Objects, are remapped to
                // the copies; a List of Objects keeps pointing at the original tree, unlike Unity,
                // which also remaps references inside serialized lists and nested serializable
                // classes.
                foreach (FieldInfo f in Component.Serialized(c.GetType()))
                {
                    if (f.DeclaringType.Namespace == "UnityEngine") { continue; }
                    object value = f.GetValue(c);
                    if (value is Object o && copies.TryGetValue(o, out Object mapped)) { f.SetValue(c, mapped); }
                    else if (value is Array array && typeof(Object).IsAssignableFrom(array.GetType().GetElementType()))
                    {
                        // Component.Copy gave the copy an array of its own, so its references are remapped in place.
                        for (int i = 0; i < array.Length; i++) { if (array.GetValue(i) is Object e && copies.TryGetValue(e, out Object m)) { array.SetValue(m, i); } }
                    }
                }
            }
            return go;
        }

        GameObject CopyTree(Transform parent, Dictionary<Object, Object> copies)
        {
            Transform source = transform;
            var go = new GameObject(parent == null ? name + "(Clone)" : name, source is RectTransform ? [typeof(RectTransform)] : Type.EmptyTypes) { layer = layer, tag = tag, active = active };
            Transform t = go.transform;
            (source as RectTransform)?.CopyTo((RectTransform)t);
            copies[this] = go;
            copies[source] = t;
            t.SetParent(parent, false);
            t.localPosition = source.localPosition; t.localRotation = source.localRotation; t.localScale = source.localScale;
            for (int i = 1; i < components.Count; i++)
            {
                if (!components[i]) { continue; }
                var c = (Component)components[i].Copy(null);
                copies[components[i]] = c;
                c.gameObject = go;
                go.components.Add(c);
                c.OnAdded();
            }
            foreach (Transform child in source.children) { if (child) { child.gameObject.CopyTree(t, copies); } }
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        /// <summary>A component is named as its game object.</summary>
        public override string name { get => gameObject ? gameObject.name : base.name; set { if (gameObject) { gameObject.name = value; } else { base.name = value; } } }

        /// <summary>
        /// A new component of the same type with the fields the engine keeps: its own state, and
        /// the script's public and [SerializeField] fields. Other fields start as the type sets them.
        /// </summary>
        internal override Object Copy(Transform parent)
        {
            var c = (Component)Activator.CreateInstance(GetType(), true);
            // Arrays are copied too, so each copy owns its own (a renderer's materials among them).
            foreach (FieldInfo f in Serialized(GetType())) { object v = f.GetValue(this); f.SetValue(c, v is Array a ? a.Clone() : v); }
            return c;
        }

        internal static IEnumerable<FieldInfo> Serialized(Type type)
        {
            for (Type t = type; t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!f.IsNotSerialized && (f.IsPublic || t.Namespace == "UnityEngine" || f.IsDefined(typeof(SerializeField)))) { yield return f; }
                }
            }
        }

        internal virtual void OnAdded() { }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() where T : class => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive) where T : class => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() where T : class => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) where T : class
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null && (includeInactive || t.gameObject.activeInHierarchy)) { return found; }
            }
            return null;
        }

        /// <summary>Calls the method of that name, public or not, on this component.</summary>
        public void SendMessage(string methodName)
        {
            // This stub calls the method on this component only and throws when it is missing,
            // unlike Unity, which sends the message to every MonoBehaviour on the game object and
            // logs an error rather than throwing when no receiver exists.
            MethodInfo m = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (m == null) { throw new MissingMethodException(GetType().Name, methodName); }
            m.Invoke(this, null);
        }
    }

    /// <summary>Position, rotation and scale relative to the parent, and the children beneath.</summary>
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new();
        Transform m_parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => m_parent; set => SetParent(value); }
        public bool IsChildOf(Transform other) { for (Transform t = this; t != null; t = t.parent) { if (t == other) { return true; } } return false; }

        public void SetParent(Transform p) => SetParent(p, true);
        internal virtual void OnParentChanged() { }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            m_parent?.children.Remove(this);
            m_parent = p;
            p?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; } else { OnParentChanged(); }
            if (gameObject == null) { return; }
            foreach (MonoBehaviour m in gameObject.GetComponentsInChildren<MonoBehaviour>(true)) { if (m.awake) { m.Call("OnTransformParentChanged"); } }
        }

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return m_parent == null ? local : m_parent.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = m_parent == null ? p : m_parent.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => TransformPoint(v) - TransformPoint(Vector3.zero);
        public Vector3 InverseTransformVector(Vector3 v) => InverseTransformPoint(v) - InverseTransformPoint(Vector3.zero);
        public void SetAsFirstSibling() { if (m_parent != null) { m_parent.children.Remove(this); m_parent.children.Insert(0, this); } }

        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);
        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                Vector3 s = lossyScale;
                return Matrix4x4.Scale(new Vector3(1 / s.x, 1 / s.y, 1 / s.z)) * Matrix4x4.Rotate(Quaternion.Inverse(rotation)) * Matrix4x4.Translate(-1 * position);
            }
        }

        /// <summary>The direct child of that name, or a path of names split by '/'.</summary>
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.children) { if (c && c.name == part) { next = c; break; } }
                if (next == null) { return null; }
                t = next;
            }
            return t;
        }

        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    public class Behaviour : Component
    {
        bool on = true;
        public bool enabled
        {
            get => on;
            set { if (on != value) { on = value; EnabledChanged(); } }
        }
        internal virtual void EnabledChanged() { }
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awake, started;
        internal static readonly List<MonoBehaviour> woken = new();

        /// <summary>Runs Awake once, as the engine does when the object first becomes active.</summary>
        internal void Awake_()
        {
            if (awake) { return; }
            awake = true;
            woken.Add(this);
            Call("Awake");
            if (enabled) { Call("OnEnable"); }
        }

        /// <summary>Runs the engine message of that name if the behaviour has one.</summary>
        internal void Call(string message)
        {
            MethodInfo m = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            m?.Invoke(this, null);
        }

        internal bool Running => awake && enabled && gameObject.activeInHierarchy;

        internal override void EnabledChanged()
        {
            if (awake && gameObject.activeInHierarchy) { Call(enabled ? "OnEnable" : "OnDisable"); }
        }

        internal override void OnDestroyed()
        {
            if (Running) { Call("OnDisable"); }
            if (awake) { Call("OnDestroy"); }
        }

        internal static void Wake(GameObject go)
        {
            if (!go.activeInHierarchy) { return; }
            foreach (MonoBehaviour m in go.GetComponentsInChildren<MonoBehaviour>()) { m.Awake_(); }
        }

        internal override Object Copy(Transform parent)
        {
            var copy = (MonoBehaviour)base.Copy(parent);
            copy.awake = copy.started = false;
            return copy;
        }

        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            Time.Schedule(this, methodName, time, repeatRate);
        /// <summary>
        /// The method is called through SendMessage when it falls due, so a name with no matching
        /// method throws here, where Unity only logs that the method could not be called.
        /// </summary>
        public void Invoke(string methodName, float time) => Time.Schedule(this, methodName, time, -1);
        public void CancelInvoke(string methodName) => Time.Cancel(this, methodName);
    }

    /// <summary>The clock; the host moves it on, which runs the invokes that fall due.</summary>
    public static class Time
    {
        sealed class Call { public MonoBehaviour target; public string method; public float due, repeat; }
        static readonly List<Call> calls = new();

        public static float time { get; private set; }
        public static float deltaTime { get; private set; } = 0.02f;
        public static int frameCount { get; private set; }

        /// <summary>The host's part: moves the clock on, runs every invoke that is due, then one frame of Update.</summary>
        public static void Advance(float seconds)
        {
            Object.EndFrame();
            time += seconds;
            deltaTime = seconds;
            frameCount++;
            foreach (Call c in calls.ToArray())
            {
                if (!c.target) { calls.Remove(c); continue; }
                while (c.due <= time && calls.Contains(c))
                {
                    if (c.repeat > 0) { c.due += c.repeat; } else { calls.Remove(c); }
                    c.target.SendMessage(c.method);
                    if (!c.target) { calls.Remove(c); }
                }
            }
            // Then the frame: Start once, then Update, on every running behaviour; then LateUpdate.
            MonoBehaviour.woken.RemoveAll(m => !m);
            foreach (MonoBehaviour m in MonoBehaviour.woken.ToArray())
            {
                if (!m || !m.Running) { continue; }
                if (!m.started) { m.started = true; m.Call("Start"); }
                m.Call("Update");
            }
            foreach (MonoBehaviour m in MonoBehaviour.woken.ToArray()) { if (m && m.Running && m.started) { m.Call("LateUpdate"); } }
            Object.EndFrame();
        }

        internal static void Schedule(MonoBehaviour target, string method, float delay, float repeat) =>
            calls.Add(new Call { target = target, method = method, due = time + delay, repeat = repeat });
        internal static void Cancel(MonoBehaviour target, string method) =>
            calls.RemoveAll(c => c.target == target && (method == null || c.method == method));
    }

    public enum AnimatorCullingMode { AlwaysAnimate }

    /// <summary>An animation player's parameters; it has no clips to play here.</summary>
    public class Animator : Behaviour
    {
        [NonSerialized] readonly Dictionary<string, object> parameters = new();
        public AnimatorCullingMode cullingMode { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public bool fireEvents { get; set; } = true;
        /// <summary>One base layer, in its default state: there are no clips here to enter others.</summary>
        public int layerCount => 1;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => default;
        public void SetInteger(string name, int value) => parameters[name] = value;
        public int GetInteger(string name) => parameters.TryGetValue(name, out object v) && v is int i ? i : 0;
        public void SetBool(string name, bool value) => parameters[name] = value;
        public bool GetBool(string name) => parameters.TryGetValue(name, out object v) && v is bool b && b;
        /// <summary>A trigger is a bool that stays set until a transition would use it.</summary>
        public void SetTrigger(string name) => parameters[name] = true;
        /// <summary>
        /// Does nothing in this stub; Unity's Animator.Update evaluates the controller and moves
        /// the states and parameters on by deltaTime.
        /// </summary>
        public void Update(float deltaTime) { }
        /// <summary>
        /// The hash is this stub's own and is not the value Unity's StringToHash gives, so it
        /// matches only other hashes made by this method.
        /// </summary>
        public static int StringToHash(string name)
        {
            int hash = 17;
            foreach (char c in name) { hash = unchecked(hash * 31 + c); }
            return hash;
        }
    }

    public class RuntimeAnimatorController : Object { }

    public struct AnimatorStateInfo
    {
        public int tagHash;
        public float normalizedTime;
    }

    /// <summary>Every object that exists, found by type, as the engine's loaded assets are.</summary>
    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var found = new List<T>();
            Object.live.RemoveAll(w => !w.TryGetTarget(out _));
            foreach (var w in Object.live) { if (w.TryGetTarget(out Object o) && o is T t && t) { found.Add(t); } }
            return found.ToArray();
        }
    }

    public static class Random
    {
        static readonly System.Random random = new();
        /// <summary>
        /// The maximum is never returned here, because NextDouble is always below 1, unlike Unity's
        /// float Range, whose maximum is inclusive.
        /// </summary>
        public static float Range(float min, float max) => min + (float)random.NextDouble() * (max - min);
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
    }

    /// <summary>Layers by name; the game's layer names are given their numbers in order.</summary>
    public struct LayerMask
    {
        static readonly List<string> names = new() { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid",
            "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker", "pathblocker",
            "viewblock", "character_net", "character_noenv", "vehicle", "smoke" };
        public static int NameToLayer(string name) => names.IndexOf(name);
        public static string LayerToName(int layer) => layer >= 0 && layer < names.Count ? names[layer] : "";
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) { mask |= 1 << l; } }
            return mask;
        }
    }
}
