// Stand-in for the host game's grab classes (not the game's code): PhysGrabber, PhysGrabObject, PhysGrabObjectImpactDetector, PhysGrabObjectCollider.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// The local player's grab beam: holds one object and pulls it towards physGrabPoint.
public class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;
    PhysGrabObject grabbedPhysGrabObject;
    LayerMask mask;
    public bool grabbed;
    public GameObject physGrabBeam;
    public Transform physGrabPoint;

    PhysGrabObject _own, _override;
    float _overrideUntil, _alwaysGrabbableUntil, _distance;
    bool _overrideGrabRelease;

    void Awake()
    {
        instance = this;
        mask = LayerMask.GetMask("Default", "PhysGrabObject");
        physGrabBeam = new GameObject("PhysGrabBeam");
        physGrabBeam.transform.SetParent(transform, false);
        physGrabBeam.AddComponent<MeshRenderer>().enabled = false;
        var point = new GameObject("PhysGrabPoint");
        point.transform.SetParent(transform, false);
        point.AddComponent<MeshRenderer>().enabled = false;
        physGrabPoint = point.transform;
    }

    // Host side: the player's own grab, held until Release.
    public void Grab(PhysGrabObject target) { _own = target; }
    public void Release() { _own = null; _override = null; }

    // Hold target for time seconds without grab input; with grabRelease, letting go of the grab button ends it.
    public void OverrideGrab(PhysGrabObject target, float time = 0.1f, bool grabRelease = true)
    {
        _override = target;
        _overrideUntil = Time.time + time;
        _overrideGrabRelease = grabRelease;
        // The grab starts at once: the object is held (and lists this grabber) from this call on.
        Hold(target);
    }

    // While active, a held object's grab-disable does not make the grabber let go.
    public void OverrideAlwaysGrabbable(float time) { _alwaysGrabbableUntil = Time.time + time; }

    public void OverrideGrabDistance(float dist) { _distance = dist; }

    void Update()
    {
        if (_override != null && (Time.time >= _overrideUntil || (_overrideGrabRelease && Input.GetMouseButtonUp(0)))) _override = null;

        PhysGrabObject want = _override != null ? _override : _own;
        if (want == null) want = null; // a destroyed object counts as nothing held
        if (want != null && want.GrabDisabled && Time.time >= _alwaysGrabbableUntil)
        {
            if (want == _own) _own = null;
            if (want == _override) _override = null;
            want = null;
        }

        Hold(want);
        Transform cam = ViewTransform();
        physGrabPoint.position = cam.position + cam.forward * _distance;
    }

    void Hold(PhysGrabObject want)
    {
        if (ReferenceEquals(want, grabbedPhysGrabObject)) return;
        if (grabbedPhysGrabObject != null) grabbedPhysGrabObject.playerGrabbing.Remove(this);
        grabbedPhysGrabObject = want;
        if (want != null)
        {
            if (!want.playerGrabbing.Contains(this)) want.playerGrabbing.Add(this);
            _distance = Vector3.Distance(ViewTransform().position, want.midPoint);
        }
        grabbed = want != null;
        // The beam and orb show when a grab starts and hide when it ends.
        foreach (var r in physGrabBeam.GetComponentsInChildren<Renderer>()) r.enabled = want != null;
        foreach (var r in physGrabPoint.GetComponentsInChildren<Renderer>()) r.enabled = want != null;
    }

    // A plain spring towards the grab point, at most 8 m/s (so a pull alone is never an impact).
    void FixedUpdate()
    {
        var held = grabbedPhysGrabObject;
        if (held == null || held.rb == null) return;
        held.rb.velocity = Vector3.ClampMagnitude((physGrabPoint.position - held.midPoint) * 10f, 8f);
    }

    Transform ViewTransform()
    {
        var pc = PlayerController.instance;
        if (pc != null && pc.cameraGameObject != null) return pc.cameraGameObject.transform;
        var main = Camera.main;
        return main != null ? main.transform : transform;
    }
}

// A grabbable object: its body, its centre (midPoint), who holds it, and its override timers.
public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public Vector3 midPoint;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    float _knockOutDisableUntil, _grabDisableUntil, _indestructibleUntil;

    internal bool KnockOutDisabled => Time.time < _knockOutDisableUntil;
    internal bool GrabDisabled => Time.time < _grabDisableUntil;
    internal bool Indestructible => Time.time < _indestructibleUntil;

    void Awake() { rb = GetComponent<Rigidbody>(); UpdateMidPoint(); }
    void Start() { if (rb == null) rb = GetComponent<Rigidbody>(); UpdateMidPoint(); }
    void FixedUpdate() { UpdateMidPoint(); }

    public void Teleport(Vector3 position, Quaternion rotation)
    {
        transform.SetPositionAndRotation(position, rotation);
        if (rb != null) { rb.position = position; rb.rotation = rotation; }
        UpdateMidPoint();
    }

    public void OverrideKnockOutOfGrabDisable(float time) { _knockOutDisableUntil = Time.time + time; }
    public void OverrideGrabDisable(float time) { _grabDisableUntil = Time.time + time; }
    public void OverrideIndestructible(float time) { _indestructibleUntil = Time.time + time; }

    // The centre of the enabled solid colliders' bounds; the transform's position without any.
    void UpdateMidPoint()
    {
        bool any = false;
        Bounds b = default;
        foreach (var c in GetComponentsInChildren<Collider>())
        {
            if (!c.enabled || c.isTrigger) continue;
            if (any) b.Encapsulate(c.bounds); else { b = c.bounds; any = true; }
        }
        midPoint = any ? b.center : transform.position;
    }
}

// Watches its object's velocity for impacts; a speed loss over 8 m/s in one step is an impact.
public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    PhysGrabObject physGrabObject;
    Vector3 previousVelocity, previousVelocityRaw, previousPreviousVelocityRaw, previousAngularVelocity;
    float _impactDisabledUntil;
    bool _inPlay;

    void Awake() { physGrabObject = GetComponent<PhysGrabObject>(); }
    void Start() { if (physGrabObject == null) physGrabObject = GetComponent<PhysGrabObject>(); }

    // Impacts count in a running level, on a body that physics moves.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        _inPlay = LevelGenerator.Instance.enabled && !physGrabObject.rb.isKinematic;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void FixedUpdate()
    {
        var rb = physGrabObject.rb;
        Vector3 v = rb.velocity;
        if (_inPlay && LevelGenerator.Instance.enabled && Time.time >= _impactDisabledUntil && !physGrabObject.Indestructible
            && previousVelocityRaw.magnitude - v.magnitude > 8f)
        {
            Debug.Log($"[Game] impact on '{physGrabObject.name}'");
            // An impact knocks the object out of its holders' grab unless that is disabled.
            if (!physGrabObject.KnockOutDisabled)
                foreach (var g in physGrabObject.playerGrabbing.ToArray()) g.Release();
        }
        previousPreviousVelocityRaw = previousVelocityRaw;
        previousVelocityRaw = v;
        previousVelocity = v;
        previousAngularVelocity = rb.angularVelocity;
    }

    // Despawns the object.
    public void DestroyObject(bool effects)
    {
        var target = physGrabObject != null ? physGrabObject.gameObject : gameObject;
        if (effects) Debug.Log($"[Game] '{target.name}' broke");
        Destroy(target);
    }

    public void ImpactDisable(float time) { _impactDisabledUntil = Time.time + time; }
}

// Marks a grabbable object's solid collider.
public class PhysGrabObjectCollider : MonoBehaviour { }
