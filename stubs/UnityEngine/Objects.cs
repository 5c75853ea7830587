// Stand-in for the Unity engine (UnityEngine): objects, scene graph, behaviours, coroutines and the frame loop. Not the real engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public enum PrimitiveType { Cube = 3, Quad = 5 }

public class Object
{
    static int s_NextId;
    internal static int NewId() => -(++s_NextId) * 2;
    internal int m_InstanceID = NewId();
    internal bool m_Destroyed;
    string m_Name = "";
    public virtual string name { get => m_Name; set => m_Name = value ?? ""; }
    public int GetInstanceID() => m_InstanceID;

    static bool Alive(Object o) => !(o is null) && !o.m_Destroyed;
    static bool Compare(Object a, Object b)
    {
        if (a is null && b is null) return true;
        if (b is null) return !Alive(a);
        if (a is null) return !Alive(b);
        return ReferenceEquals(a, b);
    }
    public static bool operator ==(Object a, Object b) => Compare(a, b);
    public static bool operator !=(Object a, Object b) => !Compare(a, b);
    public static implicit operator bool(Object o) => Alive(o);
    public override bool Equals(object other)
    {
        if (other != null && !(other is Object)) return false;
        return Compare(this, other as Object);
    }
    public override int GetHashCode() => m_InstanceID;

    public static void Destroy(Object obj) => Destroy(obj, 0f);
    public static void Destroy(Object obj, float t)
    {
        if (obj is null || obj.m_Destroyed) return;
        if (obj is Transform) { Debug.LogError("Destroying the transform component is not allowed."); return; }
        Scene.destroyQueue.Add((obj, Time.timeAsDouble + Math.Max(0f, t)));
    }

    public static T Instantiate<T>(T original) where T : Object => (T)Scene.Clone(original, null, false, null);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Scene.Clone(original, parent, false, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Scene.Clone(original, null, false, (position, rotation));

    public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));
    public static Object FindObjectOfType(Type type) => Scene.Find(type, false).FirstOrDefault();
    public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
    public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Scene.Find(typeof(T), includeInactive).Cast<T>().ToArray();
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    public static ScriptableObject CreateInstance(Type type)
    {
        var so = (ScriptableObject)Activator.CreateInstance(type, true);
        Scene.Send(so, "Awake"); Scene.Send(so, "OnEnable");
        return so;
    }
}

public class Component : Object
{
    internal GameObject m_GameObject;
    public GameObject gameObject => m_GameObject;
    public Transform transform => m_GameObject?.transform;
    /// <summary>
    /// Only the getter is overridden, so setting a component's name writes the base field and
    /// leaves the game object's name unchanged, unlike Unity, where setting a component's name
    /// renames its game object.
    /// </summary>
    public override string name => m_GameObject?.name;
    public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);
    public T GetComponent<T>() => m_GameObject.GetComponent<T>();
    public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentInParent<T>(includeInactive);
}

public class Behaviour : Component
{
    internal bool m_Enabled = true;
    public bool enabled
    {
        get => m_Enabled;
        set { if (m_Enabled == value) return; m_Enabled = value; if (this is MonoBehaviour mb && m_GameObject != null) Scene.SyncBehaviour(mb); }
    }
}

public class MonoBehaviour : Behaviour
{
    internal bool m_Awoken, m_Started, m_OnEnabled;
    public Coroutine StartCoroutine(IEnumerator routine)
    {
        if (routine == null) throw new NullReferenceException("routine is null");
        if (!Scene.Live(m_GameObject) || m_Destroyed)
        {
            Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
            return null;
        }
        var co = new Coroutine(this, routine);
        Scene.coroutines.Add(co);
        co.Step();
        return co;
    }
    public void StopCoroutine(Coroutine routine) { if (routine != null && routine.owner == this) routine.Stop(); }
}

public class YieldInstruction { }
public sealed class WaitForSeconds : YieldInstruction { internal float m_Seconds; public WaitForSeconds(float seconds) { m_Seconds = seconds; } }
public sealed class WaitForFixedUpdate : YieldInstruction { }

// Runs a routine that yields null (a frame), WaitForSeconds or WaitForFixedUpdate.
public sealed class Coroutine : YieldInstruction
{
    internal enum Wait { None, Frame, Seconds, Fixed }
    internal readonly MonoBehaviour owner;
    readonly IEnumerator routine;
    internal Wait wait;
    internal int waitFrame, ticket;
    internal double due;
    internal bool done;
    internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; this.routine = routine; }

    internal void Stop() { if (done) return; done = true; Scene.coroutines.Remove(this); }
    // Runs the routine up to its next yield.
    internal void Step()
    {
        if (!owner || !Scene.Live(owner.m_GameObject)) { Stop(); return; }
        ticket++;
        wait = Wait.None;
        bool more;
        try { more = routine.MoveNext(); }
        catch (Exception e) { Debug.LogException(e); Stop(); return; }
        if (done) return;
        if (!more) { Stop(); return; }
        waitFrame = Time.frameCount;
        switch (routine.Current)
        {
            case WaitForSeconds ws: wait = Wait.Seconds; due = Time.timeAsDouble + ws.m_Seconds; return;
            case WaitForFixedUpdate _: wait = Wait.Fixed; return;
            // A yielded Coroutine, like any other value, resumes after one frame here, unlike
            // Unity, which waits until the nested coroutine has finished.
            default: wait = Wait.Frame; return;
        }
    }
    // Resumes every coroutine waiting as `pick` says, each at most once.
    internal static void Resume(Func<Coroutine, bool> pick)
    {
        var due = Scene.coroutines.Where(pick).Select(c => (c, c.ticket)).ToList();
        foreach (var (c, t) in due)
        {
            if (!c.done && c.ticket == t) c.Step();
        }
    }
}

public class GameObject : Object
{
    internal readonly List<Component> m_Components = new List<Component>();
    internal bool m_ActiveSelf = true, m_Asset;
    int m_Layer;
    public Transform transform { get; }
    /// <summary>
    /// Any string is accepted here, unlike Unity, which throws when the tag is not defined in the
    /// project's tag manager.
    /// </summary>
    public string tag { get; set; } = "Untagged";
    public int layer { get => m_Layer; set => m_Layer = value < 0 || value > 31 ? throw new ArgumentException("A game object can only be in one layer. The layer needs to be in the range [0...31]") : value; }
    public GameObject(string name) : this(name, false) { }
    GameObject(string name, bool asset)
    {
        this.name = name ?? "";
        m_Asset = asset;
        transform = new Transform { m_GameObject = this };
        m_Components.Add(transform);
        Scene.components.Add(transform);
        Scene.objects.Add(this);
    }
    // Stand-in only: a prefab asset outside the scene (no messages, never found by Find*).
    public static GameObject CreateAsset(string name) => new GameObject(name, true);
    public bool activeSelf => m_ActiveSelf;
    public bool activeInHierarchy
    {
        get { for (var t = transform; t is not null; t = t.m_Parent) if (!t.m_GameObject.m_ActiveSelf) return false; return true; }
    }
    public void SetActive(bool value)
    {
        if (m_ActiveSelf == value) return;
        m_ActiveSelf = value;
        Scene.Sync(this);
    }
    public bool CompareTag(string tag) => this.tag == tag;

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type)
    {
        if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract) throw new ArgumentException($"AddComponent: '{type}' is not a concrete Component type");
        if (type == typeof(Transform)) return null;
        var c = Scene.NewComponent(this, type);
        if (c is MonoBehaviour mb) Scene.SyncBehaviour(mb);
        return c;
    }

    public T GetComponent<T>() { foreach (var c in m_Components) if (c is T t && !c.m_Destroyed) return t; return default; }
    public T[] GetComponents<T>() => m_Components.Where(c => !c.m_Destroyed).OfType<T>().ToArray();
    IEnumerable<GameObject> Subtree(bool includeInactive)
    {
        if (!includeInactive && !activeInHierarchy) yield break;
        yield return this;
        foreach (var child in transform.m_Children.ToArray())
            foreach (var g in child.m_GameObject.Subtree(includeInactive)) yield return g;
    }
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Subtree(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
    public T GetComponentInParent<T>(bool includeInactive = false) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInParent<T>(bool includeInactive = false)
    {
        var list = new List<T>();
        for (var t = transform; t is not null; t = t.m_Parent)
            if (includeInactive || t.m_GameObject.activeInHierarchy) list.AddRange(t.m_GameObject.GetComponents<T>());
        return list.ToArray();
    }

    public static GameObject Find(string name) => Scene.objects.FirstOrDefault(g => g.name == name && Scene.Live(g));

    // Cube: unit box, MeshRenderer + BoxCollider. Quad: unit quad in XY with a flat BoxCollider standing in for its
    // MeshCollider.
    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        Vector3 size;
        switch (type)
        {
            case PrimitiveType.Cube: size = Vector3.one; break;
            case PrimitiveType.Quad: size = new Vector3(1f, 1f, 0f); break;
            default: throw new NotSupportedException($"CreatePrimitive({type}) is not in this stand-in (Cube and Quad are).");
        }
        var go = new GameObject(type.ToString());
        go.AddComponent<MeshFilter>().sharedMesh = Mesh.Box(type.ToString(), size);
        go.AddComponent<MeshRenderer>().sharedMaterial = Material.Default;
        go.AddComponent<BoxCollider>().size = size;
        return go;
    }
}

public class Transform : Component, IEnumerable
{
    internal Vector3 m_LocalPosition, m_LocalScale = Vector3.one;
    internal Quaternion m_LocalRotation = Quaternion.identity;
    internal Transform m_Parent;
    internal readonly List<Transform> m_Children = new List<Transform>();
    internal Transform() { }

    public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
    public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = value.normalized; }
    public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }
    public Vector3 position
    {
        get => m_Parent is null ? m_LocalPosition : m_Parent.localToWorldMatrix.MultiplyPoint3x4(m_LocalPosition);
        set => m_LocalPosition = m_Parent is null ? value : m_Parent.worldToLocalMatrix.MultiplyPoint3x4(value);
    }
    public Quaternion rotation
    {
        get => m_Parent is null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
        set => m_LocalRotation = (m_Parent is null ? value : Quaternion.Inverse(m_Parent.rotation) * value).normalized;
    }
    public Vector3 lossyScale
    {
        get
        {
            if (m_Parent is null) return m_LocalScale;
            Matrix4x4 m = localToWorldMatrix; Quaternion r = rotation;
            return new Vector3(Vector3.Dot(r * Vector3.right, m.GetColumn(0)), Vector3.Dot(r * Vector3.up, m.GetColumn(1)), Vector3.Dot(r * Vector3.forward, m.GetColumn(2)));
        }
    }
    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 up => rotation * Vector3.up;
    public Vector3 right => rotation * Vector3.right;
    public Matrix4x4 localToWorldMatrix
    {
        get { var m = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale); return m_Parent is null ? m : m_Parent.localToWorldMatrix * m; }
    }
    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
    public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
    public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
    public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
    public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
    // About the local axes (Unity's default, Space.Self).
    public void Rotate(float x, float y, float z) => localRotation = m_LocalRotation * Quaternion.Euler(x, y, z);

    public Transform parent => m_Parent;
    public Transform root { get { var t = this; while (t.m_Parent is not null) t = t.m_Parent; return t; } }
    public bool IsChildOf(Transform parent) { for (var t = this; t is not null; t = t.m_Parent) if (ReferenceEquals(t, parent)) return true; return false; }
    public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();
    public void SetParent(Transform p, bool worldPositionStays)
    {
        if (ReferenceEquals(p, m_Parent)) return;
        if (p is not null && p.IsChildOf(this)) { Debug.LogError("Cannot parent a transform under itself or its children."); return; }
        Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
        m_Parent?.m_Children.Remove(this);
        m_Parent = p;
        p?.m_Children.Add(this);
        if (worldPositionStays)
        {
            position = wp; rotation = wr;
            Vector3 ps = p is null ? Vector3.one : p.lossyScale;
            m_LocalScale = new Vector3(ps.x != 0f ? ws.x / ps.x : ws.x, ps.y != 0f ? ws.y / ps.y : ws.y, ps.z != 0f ? ws.z / ps.z : ws.z);
        }
        Scene.Sync(m_GameObject);
    }
}

// The scene: every object, the message dispatch and the deferred destroys.
internal static class Scene
{
    internal static readonly List<GameObject> objects = new List<GameObject>();
    internal static readonly List<Component> components = new List<Component>();
    internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
    internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
    internal static readonly List<(Object obj, double due)> destroyQueue = new List<(Object, double)>();
    static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

    internal static bool IsAsset(GameObject g) => g.transform.root.m_GameObject.m_Asset;
    // In the scene, not destroyed, active in hierarchy.
    internal static bool Live(GameObject g) => !(g is null) && !g.m_Destroyed && g.activeInHierarchy && !IsAsset(g);

    internal static Component NewComponent(GameObject go, Type type)
    {
        var c = (Component)Activator.CreateInstance(type, true);
        c.m_GameObject = go;
        go.m_Components.Add(c);
        components.Add(c);
        if (c is MonoBehaviour mb) behaviours.Add(mb);
        return c;
    }

    internal static MethodInfo Method(Type type, string name)
    {
        if (methods.TryGetValue((type, name), out var m)) return m;
        for (var t = type; m == null && t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
            m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
        return methods[(type, name)] = m;
    }
    // Calls a message by reflection (so Harmony patches apply); an exception is logged and swallowed.
    internal static object Send(Object target, string message)
    {
        var m = Method(target.GetType(), message);
        if (m == null) return null;
        try { return m.Invoke(target, null); }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        catch (Exception e) { Debug.LogException(e); }
        return null;
    }

    // Brings a behaviour's Awake/OnEnable/OnDisable in line with its object's state.
    internal static void SyncBehaviour(MonoBehaviour b)
    {
        if (b.m_Destroyed) return;
        bool live = Live(b.m_GameObject);
        if (live && !b.m_Awoken) { b.m_Awoken = true; Send(b, "Awake"); if (b.m_Destroyed) return; live = Live(b.m_GameObject); }
        bool want = live && b.m_Enabled && b.m_Awoken;
        if (want == b.m_OnEnabled) return;
        b.m_OnEnabled = want;
        Send(b, want ? "OnEnable" : "OnDisable");
    }
    internal static void Sync(GameObject g)
    {
        if (g is null || g.m_Destroyed) return;
        foreach (var c in g.m_Components.ToArray()) if (c is MonoBehaviour mb) SyncBehaviour(mb);
        if (!Live(g)) foreach (var co in coroutines.ToArray()) if (co.owner.m_GameObject == g) co.Stop();
        foreach (var t in g.transform.m_Children.ToArray()) Sync(t.m_GameObject);
    }

    internal static IEnumerable<Object> Find(Type type, bool includeInactive)
    {
        if (type == typeof(GameObject))
            return objects.Where(g => !g.m_Destroyed && !IsAsset(g) && (includeInactive || g.activeInHierarchy)).Cast<Object>().ToList();
        return components.Where(c => type.IsInstanceOfType(c) && !c.m_Destroyed && !IsAsset(c.m_GameObject) && (includeInactive || c.m_GameObject.activeInHierarchy)).Cast<Object>().ToList();
    }

    static void Collect(GameObject g, List<GameObject> into) { into.Add(g); foreach (var t in g.transform.m_Children) Collect(t.m_GameObject, into); }
    internal static void DestroyNow(Object obj)
    {
        if (obj is null || obj.m_Destroyed) return;
        if (obj is GameObject go)
        {
            var all = new List<GameObject>(); Collect(go, all);
            foreach (var g in all)
                foreach (var c in g.m_Components.ToArray()) if (c is MonoBehaviour mb) Kill(mb);
            go.transform.m_Parent?.m_Children.Remove(go.transform);
            foreach (var g in all)
            {
                foreach (var c in g.m_Components) { c.m_Destroyed = true; components.Remove(c); }
                g.m_Destroyed = true; objects.Remove(g);
            }
        }
        else if (obj is Component c)
        {
            if (c is Transform) return;
            if (c is MonoBehaviour mb) Kill(mb);
            c.m_Destroyed = true; components.Remove(c); c.m_GameObject?.m_Components.Remove(c);
        }
        else obj.m_Destroyed = true;
    }
    // OnDisable/OnDestroy for a behaviour being destroyed; its coroutines stop.
    static void Kill(MonoBehaviour b)
    {
        if (b.m_Destroyed) return;
        foreach (var co in coroutines.ToArray()) if (co.owner == b) co.Stop();
        if (b.m_OnEnabled) { b.m_OnEnabled = false; Send(b, "OnDisable"); }
        b.m_Destroyed = true;
        behaviours.Remove(b);
        if (b.m_Awoken) Send(b, "OnDestroy");
    }
    internal static void RunDestroys()
    {
        for (int guard = 0; guard < 100; guard++)
        {
            var now = destroyQueue.Where(d => d.due <= Time.timeAsDouble).ToList();
            if (now.Count == 0) return;
            destroyQueue.RemoveAll(d => d.due <= Time.timeAsDouble);
            foreach (var d in now) DestroyNow(d.obj);
        }
    }

    // Copy of a hierarchy, fields remapped inside the copy, then Awake/OnEnable.
    internal static Object Clone(Object original, Transform parent, bool worldStays, (Vector3 pos, Quaternion rot)? pose)
    {
        if (original is null) throw new ArgumentException("The Object you want to instantiate is null.");
        GameObject src = original is Component oc ? oc.gameObject : (GameObject)original;
        var map = new Dictionary<Object, Object>();
        GameObject root = CopyTree(src, map);
        root.name = src.name + "(Clone)";
        foreach (var kv in map)
            if (kv.Key is Component from) CopyFields(from, (Component)kv.Value, map);
        Transform rt = root.transform;
        if (parent != null) { rt.m_Parent = parent; parent.m_Children.Add(rt); }
        if (pose != null) rt.SetPositionAndRotation(pose.Value.pos, pose.Value.rot);
        else if (parent == null || worldStays) rt.SetPositionAndRotation(src.transform.position, src.transform.rotation);
        root.m_Asset = false;
        Sync(root);
        return original is Component ? map[original] : root;
    }
    static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
    {
        var g = GameObject.CreateAsset(src.name);
        g.tag = src.tag; g.layer = src.layer; g.m_ActiveSelf = src.m_ActiveSelf;
        map[src] = g; map[src.transform] = g.transform;
        foreach (var c in src.m_Components)
            if (!(c is Transform) && !c.m_Destroyed) map[c] = NewComponent(g, c.GetType());
        foreach (var ct in src.transform.m_Children)
        {
            var child = CopyTree(ct.m_GameObject, map);
            child.m_Asset = false;
            child.transform.m_Parent = g.transform; g.transform.m_Children.Add(child.transform);
        }
        return g;
    }
    static readonly HashSet<Type> engineBases = new HashSet<Type> { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform) };
    static bool IsEngineType(Type t) => t.Assembly == typeof(Object).Assembly && t.Namespace == "UnityEngine";
    static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
    {
        if (from is Transform ft)
        {
            var tt = (Transform)to;
            tt.m_LocalPosition = ft.m_LocalPosition; tt.m_LocalRotation = ft.m_LocalRotation; tt.m_LocalScale = ft.m_LocalScale;
            return;
        }
        if (from is Behaviour fb) ((Behaviour)to).m_Enabled = fb.m_Enabled;
        for (var t = from.GetType(); t != null && !engineBases.Contains(t); t = t.BaseType)
        {
            bool engine = IsEngineType(t);
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                object v = f.GetValue(from);
                Type ft2 = f.FieldType;
                if (v is Object uo) f.SetValue(to, map.TryGetValue(uo, out var m) ? m : uo);
                else if (v == null) { if (typeof(Object).IsAssignableFrom(ft2) || ft2 == typeof(string)) f.SetValue(to, null); }
                else if (ft2.IsValueType || v is string) f.SetValue(to, v);
                else if (engine && v is Array arr)
                {
                    var copy = (Array)arr.Clone();
                    for (int i = 0; i < copy.Length; i++) if (copy.GetValue(i) is Object e && map.TryGetValue(e, out var me)) copy.SetValue(me, i);
                    f.SetValue(to, copy);
                }
            }
        }
    }

    internal static void Reset()
    {
        foreach (var b in behaviours.ToArray())
            if (!b.m_Destroyed && !IsAsset(b.m_GameObject) && b.m_OnEnabled) { b.m_OnEnabled = false; Send(b, "OnDisable"); }
        foreach (var b in behaviours.ToArray())
            if (!b.m_Destroyed && !IsAsset(b.m_GameObject)) { b.m_Destroyed = true; if (b.m_Awoken) Send(b, "OnDestroy"); }
        foreach (var g in objects.ToArray())
        {
            if (IsAsset(g)) continue;
            foreach (var c in g.m_Components) { c.m_Destroyed = true; components.Remove(c); if (c is MonoBehaviour mb) behaviours.Remove(mb); }
            g.m_Destroyed = true; objects.Remove(g);
        }
        coroutines.Clear();
        destroyQueue.Clear();
    }
}

// Stand-in only: the engine's frame loop, driven by the host and the tests.
public static class EngineLoop
{
    static double s_Accumulator;
    static MonoBehaviour[] Running() => Scene.behaviours.Where(b => !b.m_Destroyed && b.m_Enabled && Scene.Live(b.m_GameObject)).ToArray();
    // Update-type messages reach started behaviours only (Start always comes first).
    static void Call(MonoBehaviour[] list, string message)
    {
        foreach (var b in list)
            if (b.m_Started && !b.m_Destroyed && b.m_Enabled && Scene.Live(b.m_GameObject)) Scene.Send(b, message);
    }
    static void StartAll(MonoBehaviour[] list)
    {
        foreach (var b in list)
        {
            if (b.m_Started || b.m_Destroyed || !b.m_Enabled || !Scene.Live(b.m_GameObject)) continue;
            b.m_Started = true;
            if (Scene.Send(b, "Start") is IEnumerator routine && b && Scene.Live(b.m_GameObject)) b.StartCoroutine(routine);
        }
    }

    public static void RunFrame(float deltaTime = 1f / 60f)
    {
        // Destroys asked for between frames (by the host) take effect before this frame's scripts run.
        Scene.RunDestroys();
        Input.BeginFrame();
        Time.Advance(deltaTime);
        s_Accumulator += deltaTime;
        while (s_Accumulator + 1e-9 >= Time.fixedDeltaTime)
        {
            s_Accumulator -= Time.fixedDeltaTime;
            Time.BeginFixed();
            try
            {
                var list = Running();
                StartAll(list);
                Call(list, "FixedUpdate");
                Physics.Step(Time.fixedDeltaTime);
                Coroutine.Resume(c => c.wait == Coroutine.Wait.Fixed);
            }
            finally { Time.EndFixed(); }
        }
        var running = Running();
        StartAll(running);
        Call(running, "Update");
        int frame = Time.frameCount;
        Coroutine.Resume(c => c.waitFrame < frame && (c.wait == Coroutine.Wait.Frame || c.wait == Coroutine.Wait.Seconds && c.due <= Time.timeAsDouble));
        Call(Running(), "LateUpdate");
        var main = Camera.main;
        if (main != null) Camera.RenderCallbacks(main);
        GUI.Drawn.Clear();
        Call(Running(), "OnGUI");
        Scene.RunDestroys();
        Input.EndFrame();
    }

    // Destroys the whole scene (OnDisable/OnDestroy) and puts every engine static back to its start state.
    public static void Reset()
    {
        Scene.Reset();
        s_Accumulator = 0;
        Time.ResetState();
        Input.ResetState();
        Physics.ResetState();
        RenderSettings.ResetState();
        GUI.Drawn.Clear(); GUI.color = Color.white;
        LayerMask.ResetNames();
        Camera.onPreCull = null;
        RenderTexture.active = null;
    }
}

public static class Time
{
    static double s_Time, s_Fixed;
    static float s_Delta;
    static bool s_InFixed;
    public static float time => (float)timeAsDouble;
    public static double timeAsDouble => s_InFixed ? s_Fixed : s_Time;
    public static float deltaTime => s_InFixed ? fixedDeltaTime : s_Delta;
    // The time scale is always 1.
    public static float unscaledTime => (float)s_Time;
    public static float unscaledDeltaTime => s_Delta;
    /// <summary>
    /// This is fixed at 0.02 with no setter, unlike Unity, where 0.02 is only the default and
    /// scripts can change it.
    /// </summary>
    public static float fixedDeltaTime => 0.02f;
    public static int frameCount { get; private set; }
    internal static void Advance(float dt)
    {
        s_Delta = dt; s_Time += dt;
        frameCount++;
    }
    internal static void BeginFixed() { s_Fixed += fixedDeltaTime; s_InFixed = true; }
    internal static void EndFixed() => s_InFixed = false;
    internal static void ResetState()
    {
        s_Time = s_Fixed = 0; s_Delta = 0f; s_InFixed = false; frameCount = 0;
    }
}

public static class Screen
{
    /// <summary>
    /// The screen size is fixed at 1920 by 1080, unlike Unity, which reports the real window or
    /// display size.
    /// </summary>
    public static int width => 1920;
    public static int height => 1080;
}

public struct LayerMask
{
    int m_Mask;
    public int value => m_Mask;
    public static implicit operator int(LayerMask m) => m.m_Mask;
    public static implicit operator LayerMask(int i) => new LayerMask { m_Mask = i };
    static readonly string[] s_Names = new string[32];
    static LayerMask() => ResetNames();
    internal static void ResetNames()
    {
        for (int i = 0; i < 32; i++) s_Names[i] = "";
        s_Names[0] = "Default"; s_Names[1] = "TransparentFX"; s_Names[2] = "Ignore Raycast"; s_Names[4] = "Water"; s_Names[5] = "UI";
    }
    // Stand-in only: names a layer, as the project's tag manager would.
    public static void SetLayerName(int layer, string name) => s_Names[layer] = name ?? "";
    public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_Names[layer] : "";
    public static int NameToLayer(string name) => string.IsNullOrEmpty(name) ? -1 : Array.IndexOf(s_Names, name);
    public static int GetMask(params string[] names)
    {
        int mask = 0;
        foreach (var n in names) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
        return mask;
    }
}

public static class Debug
{
    static string Str(object m) => m == null ? "Null" : m.ToString();
    /// <summary>
    /// Messages go to standard output with a plain-text severity prefix, unlike Unity, which writes
    /// them to its console and player log.
    /// </summary>
    public static void Log(object message) => Console.Out.WriteLine(Str(message));
    public static void LogWarning(object message) => Console.Out.WriteLine("[Warning] " + Str(message));
    public static void LogError(object message) => Console.Out.WriteLine("[Error] " + Str(message));
    public static void LogException(Exception exception) => Console.Out.WriteLine("[Exception] " + exception);
}
