// Stand-in for the Unity engine (UnityEngine): physics (box colliders, rigidbodies, ray casts). Not the real engine.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

/// <summary>
/// Imitates Unity physics with box colliders only. Ray and line casts test every live collider in
/// Scene.components whose layer matches the mask. Raycast and Linecast keep only the nearest hit.
/// Step moves each live, non-kinematic Rigidbody by its velocity and angular velocity.
/// </summary>
public enum ForceMode { Impulse = 1 }
public enum QueryTriggerInteraction { UseGlobal, Ignore }
public enum PhysicMaterialCombine { Minimum = 2 }

public class PhysicMaterial : Object
{
    public PhysicMaterial(string name) { this.name = name; }
    public float dynamicFriction { get; set; }
    public float staticFriction { get; set; }
    public float bounciness { get; set; }
    public PhysicMaterialCombine frictionCombine { get; set; }
}

public struct RaycastHit
{
    internal Collider m_Collider;
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public Collider collider => m_Collider;
}

public class Collider : Component
{
    /// <summary>
    /// Both are fixed here (always enabled, never a trigger), while Unity lets each be set.
    /// </summary>
    public bool enabled { get; } = true;
    public bool isTrigger { get; }
    // The Rigidbody on this object or a parent.
    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
    public PhysicMaterial material { get; set; }
    public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    /// <summary>
    /// Only BoxCollider overrides this, so a ray never hits any other collider, unlike Unity, where
    /// every collider shape can be hit.
    /// </summary>
    internal virtual bool Intersect(Vector3 origin, Vector3 dir, out float t, out Vector3 normal) { t = 0f; normal = default; return false; }
}

public class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;
    // World AABB of the oriented box (lossy scale applied).
    public override Bounds bounds => Renderer.WorldAABB(transform.localToWorldMatrix, new Bounds(center, size));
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
    public Vector3 velocity { get => m_Velocity; set => m_Velocity = value; }
    // Radians per second, as Unity.
    public Vector3 angularVelocity { get => m_AngularVelocity; set => m_AngularVelocity = value; }
    public Vector3 position { get => transform.position; set => transform.position = value; }
    public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    public bool isKinematic { get; set; }
    /// <summary>
    /// Defaults to false and has no effect, since Step applies no gravity; in Unity it defaults to
    /// true.
    /// </summary>
    public bool useGravity { get; set; }
    /// <summary>
    /// Stored only: nothing here resolves contacts, which is where Unity uses it.
    /// </summary>
    public float maxDepenetrationVelocity { get; set; } = 10f;
    // An impulse on a body of mass 1.
    public void AddForce(Vector3 force, ForceMode mode)
    {
        if (!isKinematic) velocity += force;
    }
    // One physics step: velocity and angular velocity (no gravity, no collision response).
    internal void Step(float dt)
    {
        if (isKinematic) return;
        if (m_Velocity != Vector3.zero) position += m_Velocity * dt;
        float w = m_AngularVelocity.magnitude;
        if (w > 0f) rotation = Quaternion.AngleAxis(w * dt * Mathf.Rad2Deg, m_AngularVelocity / w) * rotation;
    }
}

public static class Physics
{
    public const int DefaultRaycastLayers = -5;
    /// <summary>
    /// Pairs are only recorded for GetIgnoreCollision; with no collision response here they change
    /// no motion and no cast.
    /// </summary>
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

    // No collider here is a trigger, so the trigger option changes nothing.
    static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
    {
        var hits = new List<RaycastHit>();
        Vector3 d = direction.normalized;
        if (d == Vector3.zero || maxDistance < 0f) return hits;
        foreach (var c in Scene.components.OfType<Collider>().Where(c => !c.m_Destroyed && (layerMask & (1 << c.gameObject.layer)) != 0 && Scene.Live(c.gameObject)).ToList())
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
    // Every hit along the ray, in no particular order.
    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
    public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Linecast(start, end, out _, layerMask, queryTriggerInteraction);
    public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

    internal static void Step(float dt)
    {
        foreach (var rb in Scene.components.OfType<Rigidbody>().ToList())
            if (!rb.m_Destroyed && Scene.Live(rb.gameObject)) rb.Step(dt);
    }
    internal static void ResetState() => s_Ignored.Clear();
}
