// Stand-in for the Unity engine (UnityEngine): physics (box colliders, rigidbodies, ray casts). Not the real engine.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
public enum PhysicMaterialCombine { Average, Multiply, Minimum, Maximum }

public class PhysicMaterial : Object
{
    public PhysicMaterial() { }
    public PhysicMaterial(string name) { this.name = name; }
    public float dynamicFriction { get; set; } = 0.6f;
    public float staticFriction { get; set; } = 0.6f;
    public float bounciness { get; set; }
    public PhysicMaterialCombine frictionCombine { get; set; }
    public PhysicMaterialCombine bounceCombine { get; set; }
}

public struct RaycastHit
{
    internal Collider m_Collider;
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public Collider collider => m_Collider;
    public Transform transform => m_Collider?.transform;
    public Rigidbody rigidbody => m_Collider?.attachedRigidbody;
}

public class Collider : Component
{
    PhysicMaterial m_Material;
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
    // The Rigidbody on this object or a parent.
    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
    public PhysicMaterial sharedMaterial { get => m_Material; set => m_Material = value; }
    public PhysicMaterial material
    {
        get { if (m_Material is null) m_Material = new PhysicMaterial("Default (Instance)"); return m_Material; }
        set => m_Material = value;
    }
    public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    public virtual Vector3 ClosestPoint(Vector3 position) => transform.position;
    internal virtual bool Intersect(Vector3 origin, Vector3 dir, out float t, out Vector3 normal) { t = 0f; normal = default; return false; }
}

public class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;
    // World AABB of the oriented box (lossy scale applied).
    public override Bounds bounds => Renderer.WorldAABB(transform.localToWorldMatrix, new Bounds(center, size));
    public override Vector3 ClosestPoint(Vector3 position)
    {
        Matrix4x4 m = transform.localToWorldMatrix;
        Vector3 p = m.inverse.MultiplyPoint3x4(position), h = size * 0.5f, c = center;
        p = new Vector3(Mathf.Clamp(p.x, c.x - h.x, c.x + h.x), Mathf.Clamp(p.y, c.y - h.y, c.y + h.y), Mathf.Clamp(p.z, c.z - h.z, c.z + h.z));
        return m.MultiplyPoint3x4(p);
    }
    // Slab test in the box's local frame; a ray starting inside the box does not hit it (as PhysX).
    internal override bool Intersect(Vector3 origin, Vector3 dir, out float t, out Vector3 normal)
    {
        t = 0f; normal = default;
        Matrix4x4 inv = transform.localToWorldMatrix.inverse;
        if (inv == Matrix4x4.zero) return false;
        Vector3 o = inv.MultiplyPoint3x4(origin), d = inv.MultiplyVector(dir), h = size * 0.5f;
        double tmin = double.NegativeInfinity, tmax = double.PositiveInfinity;
        int axis = -1;
        for (int i = 0; i < 3; i++)
        {
            double lo = center[i] - h[i], hi = center[i] + h[i];
            if (Math.Abs(d[i]) < 1e-12)
            {
                if (o[i] < lo || o[i] > hi) return false;
                continue;
            }
            double t1 = (lo - o[i]) / d[i], t2 = (hi - o[i]) / d[i];
            if (t1 > t2) (t1, t2) = (t2, t1);
            if (t1 > tmin) { tmin = t1; axis = i; }
            if (t2 < tmax) tmax = t2;
            if (tmin > tmax) return false;
        }
        if (axis < 0 || tmin < 0) return false;
        var n = Vector3.zero;
        n[axis] = d[axis] > 0 ? -1f : 1f;
        normal = (transform.rotation * n).normalized;
        t = (float)tmin;
        return true;
    }
}

public class Rigidbody : Component
{
    Vector3 m_Velocity, m_AngularVelocity;
    Vector3? m_MovePosition;
    Quaternion? m_MoveRotation;
    bool m_Sleeping;
    public Vector3 velocity { get => m_Velocity; set { m_Velocity = value; m_Sleeping = false; } }
    // Radians per second, as Unity.
    public Vector3 angularVelocity { get => m_AngularVelocity; set { m_AngularVelocity = value; m_Sleeping = false; } }
    public Vector3 position { get => transform.position; set => transform.position = value; }
    public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    public bool isKinematic { get; set; }
    public bool useGravity { get; set; } = true;
    public float mass { get; set; } = 1f;
    public float drag { get; set; }
    public float angularDrag { get; set; } = 0.05f;
    public float maxDepenetrationVelocity { get; set; } = 10f;
    public Vector3 centerOfMass { get; set; }
    public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
    public void MovePosition(Vector3 position) => m_MovePosition = position;
    public void MoveRotation(Quaternion rot) => m_MoveRotation = rot;
    public void Sleep() { m_Velocity = m_AngularVelocity = Vector3.zero; m_Sleeping = true; }
    public void WakeUp() => m_Sleeping = false;
    public bool IsSleeping() => m_Sleeping;
    public void AddForce(float x, float y, float z, ForceMode mode = ForceMode.Force) => AddForce(new Vector3(x, y, z), mode);
    public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
    {
        if (isKinematic) return;
        switch (mode)
        {
            case ForceMode.Force: velocity += force / mass * Time.fixedDeltaTime; break;
            case ForceMode.Acceleration: velocity += force * Time.fixedDeltaTime; break;
            case ForceMode.Impulse: velocity += force / mass; break;
            default: velocity += force; break;
        }
    }
    // One physics step: pending Move* first, then velocity and angular velocity (no gravity, no collision response).
    internal void Step(float dt)
    {
        if (m_MovePosition is Vector3 p) { position = p; m_MovePosition = null; }
        if (m_MoveRotation is Quaternion q) { rotation = q; m_MoveRotation = null; }
        if (isKinematic || m_Sleeping) return;
        if (m_Velocity != Vector3.zero) position += m_Velocity * dt;
        float w = m_AngularVelocity.magnitude;
        if (w > 0f) rotation = Quaternion.AngleAxis(w * dt * Mathf.Rad2Deg, m_AngularVelocity / w) * rotation;
    }
}

public static class Physics
{
    public const int IgnoreRaycastLayer = 4, DefaultRaycastLayers = -5, AllLayers = -1;
    public static bool queriesHitTriggers { get; set; } = true;
    public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
    static readonly HashSet<(int, int)> s_Ignored = new HashSet<(int, int)>();
    static (int, int) Key(Collider a, Collider b) { int x = a.GetInstanceID(), y = b.GetInstanceID(); return x < y ? (x, y) : (y, x); }
    public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
    {
        if (collider1 is null || collider2 is null) { Debug.LogError("Ignore collision failed. Both colliders need to be valid."); return; }
        if (ignore) s_Ignored.Add(Key(collider1, collider2)); else s_Ignored.Remove(Key(collider1, collider2));
    }
    public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => !(collider1 is null) && !(collider2 is null) && s_Ignored.Contains(Key(collider1, collider2));
    // Transforms are read directly, so there is nothing to sync.
    public static void SyncTransforms() { }

    static IEnumerable<Collider> Queryable(int layerMask, QueryTriggerInteraction q)
    {
        bool triggers = q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
        return Scene.components.OfType<Collider>().Where(c => !c.m_Destroyed && c.enabled && (triggers || !c.isTrigger)
            && (layerMask & (1 << c.gameObject.layer)) != 0 && Scene.Live(c.gameObject)).ToList();
    }
    static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
    {
        var hits = new List<RaycastHit>();
        Vector3 d = direction.normalized;
        if (d == Vector3.zero || maxDistance < 0f) return hits;
        foreach (var c in Queryable(layerMask, q))
            if (c.Intersect(origin, d, out float t, out Vector3 n) && t <= maxDistance)
                hits.Add(new RaycastHit { m_Collider = c, point = origin + d * t, normal = n, distance = t });
        return hits;
    }
    static bool Nearest(List<RaycastHit> hits, out RaycastHit hit)
    {
        hit = default;
        if (hits.Count == 0) return false;
        hit = hits.OrderBy(h => h.distance).First();
        return true;
    }

    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).Count > 0;
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Nearest(Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
    public static bool Raycast(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Raycast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
    public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
    // Every hit along the ray, in no particular order.
    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
    public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
    public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Linecast(start, end, out _, layerMask, queryTriggerInteraction);
    public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

    internal static void Step(float dt)
    {
        foreach (var rb in Scene.components.OfType<Rigidbody>().ToList())
            if (!rb.m_Destroyed && Scene.Live(rb.gameObject)) rb.Step(dt);
    }
    internal static void ResetState()
    {
        s_Ignored.Clear();
        queriesHitTriggers = true; gravity = new Vector3(0f, -9.81f, 0f);
    }
}
