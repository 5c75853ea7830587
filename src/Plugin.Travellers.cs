using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using HarmonyLib;

namespace PortalRenderSpike
{
    public partial class Plugin : BaseUnityPlugin
    {
        private void UpdateGrabThroughPortal()
        {
            // Grab-through runs only on the host or in singleplayer, and only while both portals
            // exist and the traveller rework is on.
            if (!_travellerRework || portalA == null || portalB == null)
                return;
            if (!SemiFunc.IsMasterClientOrSingleplayer())
                return;
            PhysGrabber grabber = PhysGrabber.instance;
            PlayerAvatar pa = PlayerAvatar.instance;
            if (grabber == null || pa == null || pa.localCamera == null)
                return;
            // While an object is held through a portal, the hover scan is skipped and the hover
            // target is cleared, so a second object cannot be picked up at the same time.
            if (_gtHeld != null)
            {
                HandleGrabThroughHeld(grabber, pa);
                _gtHover = null;
                _gtExitPortal = null;
                return;
            }
            // Holding the portal gun or an ordinary grab turns off hover, so the cursor never
            // changes for an object behind the portal.
            if (LocalHeldPortalGun() != null || grabber.grabbed)
            {
                _gtHover = null;
                return;
            }
            _gtHover = null;
            _gtExitPortal = null;
            Transform cam = pa.localCamera.GetOverrideTransform();
            Vector3 eye = cam.position;
            Vector3 camFwd = cam.forward;
            int mask = GetPhysGrabberMask(grabber);
            // Both portals are tried as the entry, and the first one that finds a grabbable object
            // wins because of the break.
            foreach (PortalLink entry in new[] { portalA, portalB })
            {
                PortalLink exit = GetOtherPortal(entry);
                if (exit == null || exit.Quad == null || entry.Quad == null)
                    continue;
                if (!RayHitsPortalOval(eye, camFwd, entry, out var hitOnEntry, out var tA))
                    continue;
                // The total reach through a portal is 4 m, measured from the eye to the entry
                // plane plus the distance beyond the exit.
                if (tA > 4f)
                    continue;
                // Anything solid between the eye and the portal blocks the grab; the ray stops 0.1
                // m short so that the portal's own wall is not counted.
                if (Physics.Raycast(eye, camFwd, tA - 0.1f, mask, QueryTriggerInteraction.Ignore))
                    continue;
                // The mapped ray starts 0.05 m in front of the exit plane so that it does not hit
                // the exit wall it starts on.
                Vector3 virtPos = PortalMapPoint(hitOnEntry, entry, exit) + exit.Quad.forward * 0.05f;
                Vector3 virtDir = (PortalMapQ(entry, exit) * camFwd).normalized;
                // This is whatever reach is left after the entry leg; for example, tA = 2.5 leaves
                // 1.5 m of ray beyond the exit.
                float remaining = 4f - tA;
                if (remaining > 0.1f && Physics.Raycast(virtPos, virtDir, out var farHit, remaining, mask, QueryTriggerInteraction.Ignore) && farHit.collider != null && farHit.collider.CompareTag("Phys Grab Object"))
                {
                    PhysGrabObject obj = farHit.collider.GetComponentInParent<PhysGrabObject>();
                    // Kinematic bodies and anything that carries a portal gun are never offered
                    // for grab-through.
                    if (obj != null && obj.rb != null && !obj.rb.isKinematic && obj.GetComponentInChildren<PortalGunItem>() == null)
                    {
                        _gtHover = obj;
                        _gtExitPortal = exit;
                        _gtHoverHitOnEntry = hitOnEntry;
                        _gtHoverTA = tA;
                        _gtHoverFarDist = farHit.distance;
                        Aim.instance?.SetState(Aim.State.Cursor);
                        break;
                    }
                }
            }
            if (_gtHover != null && _gtExitPortal != null && SemiFunc.InputDown(InputKey.Grab))
                BeginGrabThrough(grabber);
        }

        private void BeginGrabThrough(PhysGrabber grabber)
        {
            PhysGrabObject obj = _gtHover;
            PortalLink exit = _gtExitPortal;
            // Signed distance of the object's centre in front of the exit plane; more than 0.04 m
            // in front counts as armed for a later crossing.
            float side = Vector3.Dot(obj.midPoint - exit.Quad.position, exit.Quad.forward);
            if (_travellers.TryGetValue(obj, out Traveller existing))
            {
                // Parity 1 marks the object as held through a portal; the 0.4 s grace covers the
                // frames before the grabber reports the object as held.
                existing.Parity = 1;
                existing.Portal = exit;
                existing.HeldThroughGraceUntil = Time.time + 0.4f;
            }
            else
            {
                existing = new Traveller
                {
                    Portal = exit,
                    PrevSideZ = side,
                    Armed = side > TravellerCrossEps,
                    Parity = 1,
                    HeldThroughGraceUntil = Time.time + 0.4f
                };
                OpenTravellerHole(obj, existing);
                _travellers[obj] = existing;
            }
            grabber.OverrideGrab(obj, 0.15f);
            grabber.OverrideAlwaysGrabbable(0.5f);
            _gtHeld = obj;
            // The held distance is the full path through the portal; for example, 1.5 m to the
            // entry plus 2.0 m beyond the exit gives 3.5 m. It is forced for only the first 0.25
            // s.
            _gtDist = _gtHoverTA + _gtHoverFarDist;
            _gtDistRefreshUntil = Time.time + 0.25f;
            _gtAimLostTimer = 0f;
            Log.LogInfo($"[PortalRenderSpike] Grab-through-portal: grabbed '{obj.name}' through the portal at through-dist {_gtDist:F1}m (real-space would have been {Vector3.Distance(PhysGrabber.instance.transform.position, obj.midPoint):F1}m).");
        }

        private void HandleGrabThroughHeld(PhysGrabber grabber, PlayerAvatar pa)
        {
            if (_gtHeld == null)
                return;
            bool holdBinding = (_gtTestMode || SemiFunc.InputHold(InputKey.Grab));
            if (!holdBinding)
            {
                _gtHeld = null;
                return;
            }
            PhysGrabObject grabbed = LocalHeldObject();
            grabber.OverrideGrab(_gtHeld, 0.2f);
            grabber.OverrideAlwaysGrabbable(0.5f);
            if (Time.time < _gtDistRefreshUntil)
                grabber.OverrideGrabDistance(_gtDist);
            if (grabbed != _gtHeld)
            {
                // While the grace period is running, a mismatch is tolerated. An empty grab also
                // keeps waiting, and only grabbing a different object ends the hold.
                if (_travellers.TryGetValue(_gtHeld, out var refreshing) && refreshing.Parity == 1 && Time.time < refreshing.HeldThroughGraceUntil)
                    return;
                if (grabbed == null)
                    return;
                _gtHeld = null;
                return;
            }
            if (grabber.physGrabBeam != null)
            {
                // The beam and grab-point renderers are switched off on every held frame, and each
                // is touched only when it is enabled.
                Renderer[] beamRenderers = grabber.physGrabBeam.GetComponentsInChildren<Renderer>();
                foreach (Renderer r in beamRenderers)
                {
                    if (r.enabled)
                        r.enabled = false;
                }
            }
            if (grabber.physGrabPoint != null)
            {
                Renderer[] pointRenderers = grabber.physGrabPoint.GetComponentsInChildren<Renderer>();
                foreach (Renderer r in pointRenderers)
                {
                    if (r.enabled)
                        r.enabled = false;
                }
            }
            // Parity 0 means the object is no longer held through a portal, so grab-through ends.
            if (!_travellers.TryGetValue(_gtHeld, out var t) || t.Parity == 0)
            {
                _gtHeld = null;
                return;
            }
            if (_gtTestMode)
                return;
            PortalLink entryPortal = GetOtherPortal(t.Portal);
            // The aim has to stay on the entry portal's oval within 6 m, which is wider than the 4
            // m pickup reach. Being off the oval for more than 0.25 s releases the object and
            // blocks grabbing it for 0.3 s.
            if (entryPortal != null && pa.localCamera != null && RayHitsPortalOval(pa.localCamera.GetOverrideTransform().position, pa.localCamera.GetOverrideTransform().forward, entryPortal, out _, out var tHit) && tHit <= 6f)
            {
                _gtAimLostTimer = 0f;
                return;
            }
            _gtAimLostTimer += Time.deltaTime;
            if (_gtAimLostTimer > 0.25f)
            {
                _gtHeld.OverrideGrabDisable(0.3f);
                t.Parity = 0;
                Log.LogInfo("[PortalRenderSpike] Grab-through released (aim left the portal).");
                _gtHeld = null;
            }
        }

        /// <summary>
        /// This is a ray test against an ellipse on the portal plane. Only rays heading into the
        /// front face count, so a denominator above -0.0001 rejects rays that are parallel or
        /// arrive from behind. The semi-axes are 0.65 by 1.1; for example, x = 0.5 and y = 0.5
        /// gives 0.59 + 0.21 = 0.80, which is inside.
        /// </summary>
        private bool RayHitsPortalOval(Vector3 origin, Vector3 dir, PortalLink portal, out Vector3 hit, out float t)
        {
            hit = Vector3.zero;
            t = 0f;
            if (portal?.Quad == null)
                return false;
            Vector3 n = portal.Quad.forward;
            float denom = Vector3.Dot(dir, n);
            if (denom > -0.0001f)
                return false;
            t = Vector3.Dot(portal.Quad.position - origin, n) / denom;
            if (t <= 0f)
                return false;
            hit = origin + dir * t;
            Vector3 offset = hit - portal.Quad.position;
            float x = Vector3.Dot(offset, portal.Quad.right);
            float y = Vector3.Dot(offset, portal.Quad.up);
            float halfW = 0.65f;
            float halfH = 1.1f;
            return (x * x) / (halfW * halfW) + (y * y) / (halfH * halfH) <= 1f;
        }

        /// <summary>
        /// Reads the grabber's private "mask" field through reflection, caching the FieldInfo. If
        /// the field is missing, has another type or throws, it falls back to the Default and
        /// PhysGrabObject layers.
        /// </summary>
        private int GetPhysGrabberMask(PhysGrabber grabber)
        {
            try
            {
                if (_physGrabberMaskField == null)
                    _physGrabberMaskField = typeof(PhysGrabber).GetField("mask", BindingFlags.Instance | BindingFlags.NonPublic);
                if (_physGrabberMaskField != null)
                {
                    object mv = _physGrabberMaskField.GetValue(grabber);
                    if (mv is LayerMask lm)
                        return lm.value;
                    if (mv is int i)
                        return i;
                }
            }
            catch
            {
            }
            return LayerMask.GetMask("Default", "PhysGrabObject");
        }

        /// <summary>
        /// The registration box (|z| &lt; 1.6 + half depth, |x| &lt; 1.0, |y| &lt; 2.3) is smaller
        /// than the release box in AdvanceTraveller (2.2 + half depth, 1.45, 2.8). An object near
        /// the edge therefore does not register and drop again on alternate frames.
        /// </summary>
        private void RegisterNearbyTravellers(PortalLink portal)
        {
            bool IsInCarriedSet(PhysGrabObject o) => _travellers.ContainsKey(o);

            List<PhysGrabObject> objs;
            try
            {
                objs = SemiFunc.PhysGrabObjectGetAllWithinRange(5f, portal.Quad.position, false, default(LayerMask));
            }
            catch
            {
                return;
            }
            foreach (PhysGrabObject obj in objs)
            {
                bool isEnemy = obj.GetComponentInParent<EnemyRigidbody>() != null;
                // Enemies stay eligible even when their body is kinematic, while other kinematic
                // objects are skipped.
                if (!obj || obj.rb == null || (obj.rb.isKinematic && !isEnemy)) continue;
                if (obj.GetComponentInChildren<PortalGunItem>() != null) continue;
                if (IsInCarriedSet(obj)) continue;
                Vector3 toObj = obj.midPoint - portal.Quad.position;
                float z = Vector3.Dot(toObj, portal.Quad.forward);
                float x = Vector3.Dot(toObj, portal.Quad.right);
                float y = Vector3.Dot(toObj, portal.Quad.up);
                float itemHalfDepth = ItemForwardHalfExtent(obj, portal);
                if (Mathf.Abs(z) < TravellerRegisterSlab + itemHalfDepth && Mathf.Abs(x) < 1.0f && Mathf.Abs(y) < 2.3f)
                {
                    // Registering only starts tracking; no collisions are ignored until
                    // AdvanceTraveller opens the hole.
                    Traveller t = new Traveller
                    {
                        Portal = portal,
                        PrevSideZ = z,
                        Armed = z > TravellerCrossEps
                    };
                    _travellers[obj] = t;
                    string parentName = (obj.transform.parent != null) ? obj.transform.parent.name : "<none>";
                    var ancestorPGO = (obj.transform.parent != null) ? obj.transform.parent.GetComponentInParent<PhysGrabObject>() : null;
                    Log.LogInfo($"[TRAV-REG] '{obj.name}' on {portal.Quad.name}: z={z:F2}m speed={(obj.rb != null ? obj.rb.velocity.magnitude : 0f):F1}m/s (track-only; hole opens at the opening) parent='{parentName}' ancestorPGO={(ancestorPGO != null ? ancestorPGO.name : "<none>")}");
                }
            }
        }

        /// <summary>
        /// Half the depth of the world bounds box along the portal normal. For example, extents
        /// (0.2, 0.5, 0.3) give 0.3 for normal (0, 0, 1), and 0.12 + 0.24 = 0.36 for normal (0.6,
        /// 0, 0.8). Only the first child collider is measured, and 0.35 is used when there is none.
        /// </summary>
        private static float ItemForwardHalfExtent(PhysGrabObject obj, PortalLink portal)
        {
            Collider c = obj.GetComponentInChildren<Collider>();
            if (c == null)
                return 0.35f;
            Vector3 e = c.bounds.extents;
            Vector3 nrm = portal.Quad.forward;
            return Mathf.Abs(e.x * nrm.x) + Mathf.Abs(e.y * nrm.y) + Mathf.Abs(e.z * nrm.z);
        }

        /// <summary>
        /// Each entry expires at its stored time; only an object that is still listed and has
        /// dropped to y ≤ -40 gets moved.
        /// </summary>
        private void RescueFallenPortalItems()
        {
            if (_portalContactUntil.Count == 0 || !SemiFunc.IsMasterClientOrSingleplayer())
                return;
            try
            {
                // Removals are collected and applied after the loop, because the dictionary cannot
                // change while it is being enumerated.
                List<PhysGrabObject> clear = null;
                foreach (var kv in _portalContactUntil)
                {
                    PhysGrabObject obj = kv.Key;
                    if (!obj || obj.rb == null || Time.time > kv.Value)
                    {
                        (clear ??= new List<PhysGrabObject>()).Add(obj);
                        continue;
                    }
                    if (obj.transform.position.y > FallRescueY)
                        continue;
                    TruckSafetySpawnPoint safe = TruckSafetySpawnPoint.instance;
                    if (!safe)
                        continue;
                    if (_travellers.TryGetValue(obj, out var t))
                    {
                        // The hole is closed before the teleport, so the ignored wall collisions
                        // are restored and the object stops being tracked.
                        CloseTravellerHole(t);
                        _travellers.Remove(obj);
                    }
                    float fallY = obj.transform.position.y;
                    // Protection lasts 1 s so that the teleport and the landing cannot damage the
                    // object.
                    obj.OverrideIndestructible(1f);
                    PhysGrabObjectImpactDetector impact = obj.GetComponent<PhysGrabObjectImpactDetector>();
                    if (impact != null)
                        impact.ImpactDisable(1f);
                    obj.Teleport(safe.transform.position, safe.transform.rotation);
                    obj.rb.velocity = Vector3.zero;
                    obj.rb.angularVelocity = Vector3.zero;
                    Plugin.Log.LogWarning($"[PortalRenderSpike] [FALL-RESCUE] '{obj.name}' fell to y={fallY:F1} after a portal pass; moved to the truck.");
                    (clear ??= new List<PhysGrabObject>()).Add(obj);
                }
                if (clear != null)
                    foreach (PhysGrabObject obj in clear)
                        _portalContactUntil.Remove(obj);
            }
            catch (Exception e)
            {
                if (!_fallRescueErrorLogged)
                {
                    _fallRescueErrorLogged = true;
                    Plugin.Log.LogError("[PortalRenderSpike] fall rescue failed: " + e);
                }
                // Any exception logs once and drops every entry, so a failure is not repeated on
                // each frame.
                _portalContactUntil.Clear();
            }
        }

        private void AdvanceTraveller(PhysGrabObject obj, Traveller t)
        {
            // Enemies are left out of the damage protection; every other traveller is refreshed
            // for 0.3 s on each call.
            if (obj.GetComponentInParent<EnemyRigidbody>() == null)
            {
                obj.OverrideIndestructible(0.3f);
                PhysGrabObjectImpactDetector impact = obj.GetComponent<PhysGrabObjectImpactDetector>();
                if (impact != null)
                    impact.ImpactDisable(0.3f);
            }
            Vector3 off = obj.midPoint - t.Portal.Quad.position;
            float z = Vector3.Dot(off, t.Portal.Quad.forward);
            float x = Vector3.Dot(off, t.Portal.Quad.right);
            float y = Vector3.Dot(off, t.Portal.Quad.up);
            float itemHalfDepth = ItemForwardHalfExtent(obj, t.Portal);
            // An object held through a portal skips the leave-area check, so it stays tracked
            // however far it is carried beyond the exit.
            bool heldThrough = t.Parity == 1 && ((LocalHeldObject() == obj) || (Time.time < t.HeldThroughGraceUntil));
            if (!heldThrough)
            {
                // Left the portal's surroundings: close the hole and stop tracking.
                if (Mathf.Abs(z) > TravellerDeregisterSlab + itemHalfDepth || Mathf.Abs(x) > 1.45f || Mathf.Abs(y) > 2.8f)
                {
                    CloseTravellerHole(t);
                    _travellers.Remove(obj);
                    return;
                }
            }
            bool centerInOval = Mathf.Abs(z) < itemHalfDepth + 0.5f && Mathf.Abs(x) < 0.95f && Mathf.Abs(y) < 1.4f;
            // True when the portal faces mostly up or down (|dot| > 0.7); such portals open the
            // hole for a centred object without needing inbound speed.
            bool facesUpOrDown = Mathf.Abs(Vector3.Dot(t.Portal.Quad.forward, Vector3.up)) > 0.7f;
            float velAlongEntry = ((obj.rb != null) ? Vector3.Dot(obj.rb.velocity, -t.Portal.Quad.forward) : 0f);

            bool heldThroughBinding = obj.playerGrabbing != null && obj.playerGrabbing.Count > 0;
            // Parity falls back to 0 once nobody is grabbing and the grace is over, and this
            // happens before the wantHole test reads it.
            if (t.Parity == 1 && !heldThroughBinding && !heldThrough)
                t.Parity = 0;
            bool wantHole = (centerInOval && (facesUpOrDown || velAlongEntry > 0.1f || heldThroughBinding)) || t.Parity == 1;
            if (wantHole && !t.HoleOpen)
            {
                OpenTravellerHole(obj, t);
                t.HoleOpen = true;
            }
            else if (!wantHole && t.HoleOpen)
            {
                CloseTravellerHole(t);
                t.HoleOpen = false;
            }
            if (heldThroughBinding && centerInOval && Time.time >= _swapDiagThrottle)
            {
                _swapDiagThrottle = Time.time + 0.4f;
                Plugin.Log.LogInfo($"[SWAP-DIAG] '{obj.name}' z={z:F2} x={x:F2} y={y:F2} halfDepth={itemHalfDepth:F2} hole={t.HoleOpen} armed={t.Armed} wallOpened={t.WallOpened} parity={t.Parity} inSpd={velAlongEntry:F1}");
            }
            // An object is armed at 0.04 m in front, and a swap needs -0.04 m behind. The 0.08 m
            // dead band stops swaps from jittering at the plane.
            if (z > TravellerCrossEps)
                t.Armed = true;
            UpdateRenderClone(obj, t, z);

            bool isEnemy = obj.GetComponentInParent<EnemyRigidbody>() != null;
            bool centerInHalo = Mathf.Abs(x) < 0.65f && Mathf.Abs(y) < 1.1f;
            bool fitsToCross = isEnemy || t.WallOpened;
            bool itemSwapBusy = itemTeleportCooldownUntil.TryGetValue(obj, out float itemSwapCD) && Time.time < itemSwapCD;
            bool crossedFromFront = t.Armed && z < -TravellerCrossEps && fitsToCross;
            bool crossedWhileHeld = heldThrough && z < -TravellerCrossEps && fitsToCross;
            // Swaps are spaced by 0.1 s per traveller and by a 0.25 s cooldown per object.
            if ((crossedFromFront || crossedWhileHeld) && !itemSwapBusy && Time.time - t.LastSwapTime > 0.1f)
            {
                PortalLink other = GetOtherPortal(t.Portal);
                if (other != null)
                {
                    // The exit position is clamped into the 0.65 × 1.1 oval when the centre was
                    // outside it or when the swap comes from the grace path.
                    bool clampedToHalo = crossedWhileHeld || !centerInHalo;
                    float snapX = clampedToHalo ? Mathf.Clamp(x, -0.65f, 0.65f) : x;
                    float snapY = clampedToHalo ? Mathf.Clamp(y, -1.1f, 1.1f) : y;
                    TeleportPhysGrabObject(obj, t.Portal, other, obj.midPoint, snapX, snapY);
                    t.Portal = other;
                    t.Armed = false;
                    t.LastSwapTime = Time.time;
                    itemTeleportCooldownUntil[obj] = Time.time + 0.25f;
                    // Parity flips on every swap, so two swaps in a row restore the earlier value.
                    t.Parity ^= 1;
                    if (LocalHeldObject() == obj)
                        RemapTravellerPuller();
                    // The side distance is measured again against the new portal, because the old
                    // value refers to the other plane.
                    Vector3 wOff = obj.midPoint - other.Quad.position;
                    t.PrevSideZ = Vector3.Dot(wOff, other.Quad.forward);
                    return;
                }
            }

            float crossVel = (obj.rb != null) ? Vector3.Dot(obj.rb.velocity, t.Portal.Quad.forward) : 0f;
            // This is the deep-penetration rescue. It runs when the object is more than its half
            // depth plus 0.3 m behind the plane, is not held, and is not already moving back out
            // at 0.25 m/s or faster.
            if (obj.rb != null && z < -(itemHalfDepth + 0.3f) && t.Parity == 0 && !itemSwapBusy
                && Time.time - t.LastSwapTime > 0.1f && crossVel < 0.25f)
            {
                PortalLink other = GetOtherPortal(t.Portal);
                bool forceSwap = t.WallOpened && other != null;
                if (!t.VanishLogged)
                {
                    t.VanishLogged = true;
                    Plugin.Log.LogWarning($"[PortalRenderSpike] [VOID-RESCUE] '{obj.name}' pierced z={z:F2} x={x:F2} y={y:F2} | gates: Armed={t.Armed} centerInOval={centerInHalo} fitsToCross={fitsToCross} WallOpened={t.WallOpened} objSwapCd={itemSwapBusy} | action={(forceSwap ? "force-swap" : "bounce-back")}");
                }
                if (forceSwap)
                {
                    float snapX = Mathf.Clamp(x, -0.65f, 0.65f);
                    float snapY = Mathf.Clamp(y, -1.1f, 1.1f);
                    TeleportPhysGrabObject(obj, t.Portal, other, obj.midPoint, snapX, snapY);
                    t.Portal = other;
                    t.Armed = false;
                    t.LastSwapTime = Time.time;
                    itemTeleportCooldownUntil[obj] = Time.time + 0.25f;
                    t.Parity ^= 1;
                    Vector3 wOff = obj.midPoint - other.Quad.position;
                    t.PrevSideZ = Vector3.Dot(wOff, other.Quad.forward);
                    return;
                }
                // Pushes the object to 0.5 m in front of the plane; for example, z = -0.8 moves it
                // 1.3 m forward. The velocity component along the normal is then removed.
                Vector3 outPoint = obj.rb.position + t.Portal.Quad.forward * (0.5f - z);
                obj.Teleport(outPoint, obj.rb.rotation);
                obj.rb.velocity -= Vector3.Project(obj.rb.velocity, t.Portal.Quad.forward);
                obj.OverrideIndestructible(0.4f);
                PhysGrabObjectImpactDetector impact = obj.GetComponent<PhysGrabObjectImpactDetector>();
                if (impact != null)
                    impact.ImpactDisable(0.4f);
                t.PrevSideZ = Vector3.Dot(obj.midPoint - t.Portal.Quad.position, t.Portal.Quad.forward);
                return;
            }

            t.PrevSideZ = z;
        }

        /// <summary>
        /// The set is both portals' hit and trim colliders, rim colliders only while the object is
        /// grabbed, and the local player's non-trigger colliders. The method always returns true,
        /// so WallOpened is true after every open.
        /// </summary>
        private bool CollectHoleEnv(PhysGrabObject obj, List<Collider> env)
        {
            if (portalA?.Hit != null) env.Add(portalA.Hit);
            if (portalB?.Hit != null) env.Add(portalB.Hit);
            if (portalA != null)
            {
                foreach (Collider c in portalA.TrimColliders)
                {
                    if (c != null) env.Add(c);
                }
            }
            if (portalB != null)
            {
                foreach (Collider c in portalB.TrimColliders)
                {
                    if (c != null) env.Add(c);
                }
            }
            bool grabbed = obj.playerGrabbing != null && obj.playerGrabbing.Count > 0;
            if (grabbed)
            {
                if (portalA?.RimCollider != null)
                {
                    foreach (Collider c in portalA.RimCollider.GetComponentsInChildren<Collider>())
                    {
                        if (c != null) env.Add(c);
                    }
                }
                if (portalB?.RimCollider != null)
                {
                    foreach (Collider c in portalB.RimCollider.GetComponentsInChildren<Collider>())
                    {
                        if (c != null) env.Add(c);
                    }
                }
            }
            PlayerController pc = PlayerController.instance;
            if (pc != null)
            {
                foreach (Collider c in pc.GetComponentsInChildren<Collider>())
                {
                    if (c != null && !c.isTrigger) env.Add(c);
                }
            }
            return true;
        }

        private void OpenTravellerHole(PhysGrabObject obj, Traveller t)
        {
            Collider[] cols = Array.FindAll(obj.GetComponentsInChildren<Collider>(),
                c => c != null && c.enabled && !c.isTrigger);
            // The previous list is cleared before it is refilled.
            t.IgnoredEnv.Clear();
            t.WallOpened = CollectHoleEnv(obj, t.IgnoredEnv);
            foreach (Collider ic in cols)
            {
                foreach (Collider ec in t.IgnoredEnv)
                {
                    if (ec != null) Physics.IgnoreCollision(ic, ec, true);
                }
            }
            t.HoleCols = cols;
            if (obj.rb != null)
            {
                t.Body = obj.rb;
                if (t.PrevMaxDepen < 0f) t.PrevMaxDepen = obj.rb.maxDepenetrationVelocity;
                // The original depenetration speed is kept for CloseTravellerHole, which restores
                // it; -1 there marks that nothing is saved, and a hole opened again (a grab-through
                // once the grab registers) keeps the speed saved first.
                obj.rb.maxDepenetrationVelocity = 2f;
            }
        }

        /// <summary>
        /// Calling this twice does nothing the second time, because the arrays are empty and
        /// PrevMaxDepen is -1. Destroyed colliders are skipped.
        /// </summary>
        private void CloseTravellerHole(Traveller t)
        {
            foreach (Collider ic in t.HoleCols)
            {
                if (ic == null) continue;
                foreach (Collider ec in t.IgnoredEnv)
                {
                    if (ec != null) Physics.IgnoreCollision(ic, ec, false);
                }
            }
            if (t.Body != null && t.PrevMaxDepen >= 0f)
            {
                t.Body.maxDepenetrationVelocity = t.PrevMaxDepen;
                t.PrevMaxDepen = -1f;
                t.Body = null;
            }
            t.HoleOpen = false;
            t.HoleCols = Array.Empty<Collider>();
            t.IgnoredEnv.Clear();
            DestroyRenderClone(t);
        }

        private void DestroyRenderClone(Traveller t)
        {
            if (t.RenderClone != null)
            {
                // The clone's slice-shader copies are its own, so they go with it.
                foreach (Renderer r in t.RenderClone.GetComponentsInChildren<Renderer>())
                    foreach (Material m in r.sharedMaterials)
                        if (m != null && _sliceShader != null && m.shader == _sliceShader) Object.Destroy(m);
                Object.Destroy(t.RenderClone);
                t.RenderClone = null;
            }
        }

        private void UpdateRenderClone(PhysGrabObject obj, Traveller t, float z)
        {
            PortalLink exitPortal = GetOtherPortal(t.Portal);
            float halfDepth = ItemForwardHalfExtent(obj, t.Portal);
            // A clone exists only while the object straddles the plane (|z| < half depth), and it
            // is destroyed otherwise.
            if (exitPortal == null || Mathf.Abs(z) >= halfDepth)
            {
                DestroyRenderClone(t);
                return;
            }
            // A failed build is never retried for this traveller.
            if (t.RenderCloneFailed)
            {
                return;
            }
            if (t.RenderClone == null)
            {
                t.RenderClone = BuildRenderClone(obj, GetSliceShader());
            }
            if (t.RenderClone == null)
            {
                t.RenderCloneFailed = true;
                return;
            }
            Quaternion q = PortalMapQ(t.Portal, exitPortal);
            t.RenderClone.transform.SetPositionAndRotation(PortalMapPoint(obj.transform.position, t.Portal, exitPortal), q * obj.transform.rotation);
            if (GetSliceShader() != null)
            {
                Vector3 n = exitPortal.Quad.forward;
                // The plane is stored as (n, -n·p), so its dot product with (position, 1) gives
                // the signed distance from the exit plane.
                Vector4 plane = new Vector4(n.x, n.y, n.z, -Vector3.Dot(n, exitPortal.Quad.position));
                Renderer[] rs = t.RenderClone.GetComponentsInChildren<Renderer>();
                foreach (Renderer r in rs)
                {
                    // The clone's materials are its own slice-shader copies (BuildRenderClone), so
                    // the plane is set only on this clone.
                    Material[] mats = r.sharedMaterials;
                    foreach (Material m in mats)
                    {
                        if (m != null) m.SetVector("_PortalSlicePlane", plane);
                    }
                }
            }
        }

        /// <summary>
        /// A look-alike of the item for the exit side: a new tree with a MeshFilter and
        /// MeshRenderer copy of each enabled mesh renderer, sharing its mesh, and no collider, body
        /// or script, so it can never be grabbed or collide. With a slice shader each part draws
        /// copies of the item's materials that use it (the item's own stay untouched); without
        /// one it shares the item's materials. Null when the item has nothing to draw.
        /// </summary>
        private static GameObject BuildRenderClone(PhysGrabObject obj, Shader slice)
        {
            Transform src = obj.transform;
            Quaternion toLocal = Quaternion.Inverse(src.rotation);
            GameObject root = null;
            foreach (MeshRenderer r in obj.GetComponentsInChildren<MeshRenderer>())
            {
                MeshFilter mf = r != null ? r.GetComponent<MeshFilter>() : null;
                if (mf == null || mf.sharedMesh == null || !r.enabled)
                    continue;
                if (root == null)
                    root = new GameObject(obj.name + " (portal clone)");
                GameObject part = new GameObject(r.name);
                part.layer = r.gameObject.layer;
                part.transform.SetParent(root.transform, false);
                // The root keeps unit scale, so each part holds its offset from the item's pivot
                // in world units and its world scale; UpdateRenderClone then moves the root by the
                // item's pose alone.
                part.transform.localPosition = toLocal * (r.transform.position - src.position);
                part.transform.localRotation = toLocal * r.transform.rotation;
                part.transform.localScale = r.transform.lossyScale;
                part.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                Material[] mats = r.sharedMaterials;
                for (int i = 0; slice != null && i < mats.Length; i++)
                {
                    if (mats[i] != null)
                        mats[i] = new Material(mats[i]) { shader = slice };
                }
                part.AddComponent<MeshRenderer>().sharedMaterials = mats;
            }
            return root;
        }

        /// <summary>
        /// The lookup runs once: the bundle by name, then any bundle shader whose name contains
        /// "PortalSlice", then Shader.Find. An unsupported shader is dropped after logging, and the
        /// clone is then drawn unsliced.
        /// </summary>
        private Shader GetSliceShader()
        {
            if (_sliceShaderTried)
                return _sliceShader;
            _sliceShaderTried = true;
            AssetBundle b = LoadVisualsBundle();
            if (b != null)
            {
                _sliceShader = (b.LoadAsset<Shader>("PortalSlice") ?? b.LoadAsset<Shader>("Custom/PortalSlice"));
                if (_sliceShader == null)
                {
                    foreach (Shader s in b.LoadAllAssets<Shader>())
                    {
                        if (s != null && s.name.Contains("PortalSlice"))
                        {
                            _sliceShader = s;
                            break;
                        }
                    }
                }
            }
            if (_sliceShader == null)
                _sliceShader = Shader.Find("Custom/PortalSlice");
            Log.LogInfo("[PortalRenderSpike] render-clone slice shader: " + ((_sliceShader != null && _sliceShader.isSupported) ? "loaded (emerging half will be SLICED)" : "not found -> un-sliced clone (fallback)") + ".");
            if (_sliceShader != null && !_sliceShader.isSupported)
                _sliceShader = null;
            return _sliceShader;
        }

        /// <summary>
        /// The partner of portalA or portalB; null for a portal that is no longer one of the pair
        /// (re-fired or cleared), so state kept for it is not carried anywhere.
        /// </summary>
        private PortalLink GetOtherPortal(PortalLink portal)
        {
            if (portal == null)
                return null;
            if (portal == portalA)
                return portalB;
            if (portal == portalB)
                return portalA;
            return null;
        }

        /// <summary>
        /// A point carried through the pair with the portal cameras' mapping (ComputeMirroredPose):
        /// a point 1 m behind from's face comes out 1 m in front of to's, its right offset negated.
        /// </summary>
        private static Vector3 PortalMapPoint(Vector3 point, PortalLink from, PortalLink to)
        {
            ComputeMirroredPose(point, Quaternion.identity, from.Quad.position, from.Quad.rotation, to.Quad.position, to.Quad.rotation, out Vector3 mapped, out _);
            return mapped;
        }

        /// <summary>
        /// The pair's turn from the same mapping: it takes a direction into from's face to one out
        /// of to's, and is applied on the left of a rotation or a vector.
        /// </summary>
        private static Quaternion PortalMapQ(PortalLink from, PortalLink to)
        {
            ComputeMirroredPose(from.Quad.position, Quaternion.identity, from.Quad.position, from.Quad.rotation, to.Quad.position, to.Quad.rotation, out _, out Quaternion turn);
            return turn;
        }

        /// <summary>
        /// Sends an item out of <paramref name="to"/>. Its centre comes out at the entry offset (x,
        /// y) mapped as MapPointThroughPortal maps it (right negated, up kept), its half depth plus
        /// 0.05 m in front of the exit face so no part is left in the exit's wall; the pivot keeps
        /// its offset to the centre <paramref name="point"/>. Rotation, velocity and spin are
        /// turned through the pair, and the outward speed is raised to at least MinExitSpeed.
        /// </summary>
        private void TeleportPhysGrabObject(PhysGrabObject obj, PortalLink from, PortalLink to, Vector3 point, float x, float y)
        {
            if (obj == null || obj.rb == null || from?.Quad == null || to?.Quad == null)
                return;
            Rigidbody rb = obj.rb;
            Quaternion turn = PortalMapQ(from, to);
            // The turn takes from's normal onto the reverse of to's, so the depth along to's
            // normal afterwards is the depth along from's normal now.
            float clearance = ItemForwardHalfExtent(obj, from) + 0.05f;
            Vector3 exitCentre = to.Quad.position + to.Quad.right * -x + to.Quad.up * y + to.Quad.forward * clearance;
            Vector3 oldPos = rb.position;
            Vector3 exitPos = exitCentre + turn * (oldPos - point);
            Vector3 oldVel = rb.velocity;
            Vector3 newVel = turn * oldVel;
            // Only the outward part is raised, so an item thrown in keeps its speed while one
            // pushed in slowly still leaves the exit.
            float outward = Vector3.Dot(newVel, to.Quad.forward);
            if (outward < MinExitSpeed)
                newVel += to.Quad.forward * (MinExitSpeed - outward);
            Vector3 newAngVel = turn * rb.angularVelocity;
            obj.Teleport(exitPos, turn * rb.rotation);
            if (!rb.isKinematic)
            {
                rb.velocity = newVel;
                rb.angularVelocity = newAngVel;
            }
            // The impact detector takes the new velocity as the previous one, so the jump is not
            // read as a hit.
            MakeImpactContinuous(obj, newVel, newAngVel);
            // An item that falls out of the world within FallRescueWindow is moved to the truck.
            _portalContactUntil[obj] = Time.time + FallRescueWindow;
            Log.LogInfo($"[PortalRenderSpike] Item teleport: '{obj.name}' {from.Quad.name} -> {to.Quad.name} at offset ({x:F2}, {y:F2}): pos {oldPos} -> {exitPos}, speed {oldVel.magnitude:F2} -> {newVel.magnitude:F2} m/s ({Vector3.Dot(newVel, to.Quad.forward):F2} outward).");
        }

        /// <summary>
        /// Legacy path for the item the local player holds (the traveller path carries it while it
        /// is on). In a portal's opening and fitting the oval, its colliders ignore the walls (a
        /// hole) so it can enter; once its centre is past the plane it comes out of the partner
        /// and stays held, its pull point carried through the pair (RemapHeldItemPuller). Pulled
        /// back into the partner it comes home the same way. Dropped, or taken back out of the
        /// opening, the hole closes and the pull point is left alone. Never the Portal Gun.
        /// </summary>
        private void UpdateHeldItemStraddle()
        {
            void Release()
            {
                CloseAllItemHoles();
                _heldItemStraddlePortal = null;
            }
            PhysGrabObject held = LocalHeldObject();
            bool eligible = !_travellerRework && held != null && held.rb != null && LocalHeldPortalGun() == null
                && SemiFunc.IsMasterClientOrSingleplayer();
            // A straddle kept for another item, or for a portal that was re-fired, is dropped.
            if (!eligible || (_heldItemHoleObject != null && _heldItemHoleObject != held)
                || (_heldItemStraddlePortal != null && GetOtherPortal(_heldItemStraddlePortal) == null))
                Release();
            if (!eligible)
                return;
            // The centre in a portal's frame: right, up, and depth in front of it.
            Vector3 Local(PortalLink p)
            {
                Vector3 o = held.midPoint - p.Quad.position;
                return new Vector3(Vector3.Dot(o, p.Quad.right), Vector3.Dot(o, p.Quad.up), Vector3.Dot(o, p.Quad.forward));
            }
            PortalLink near = _heldItemStraddlePortal;
            if (near == null)
            {
                foreach (PortalLink p in new[] { portalA, portalB })
                {
                    if (p?.Quad == null)
                        continue;
                    Vector3 l = Local(p);
                    // Opened from the front only, just before the item reaches the wall.
                    if (l.z > 0f && l.z < ItemForwardHalfExtent(held, p) + 0.25f && Mathf.Abs(l.x) < 0.65f && Mathf.Abs(l.y) < 1.1f
                        && ItemFitsOval(held, p))
                    {
                        near = p;
                        break;
                    }
                }
                if (near == null)
                    return;
                _heldItemHole = new Traveller { Portal = near };
                OpenTravellerHole(held, _heldItemHole);
                _heldItemHoleObject = held;
                _heldItemStraddlePortal = near;
                Log.LogInfo($"[PortalRenderSpike] HELD-STRADDLE: '{held.name}' in {near.Quad.name}'s opening - hole open so it can pass while held.");
            }
            // Renewed while the straddle lasts, as UpdateTravellers does, so the grab is not lost
            // at the jump.
            PhysGrabber.instance?.OverrideAlwaysGrabbable(0.5f);
            // After a jump the centre may still be read from before it, so nothing is checked
            // until the swap cooldown has run out.
            if (itemTeleportCooldownUntil.TryGetValue(held, out float busyUntil) && Time.time < busyUntil)
                return;
            PortalLink exit = GetOtherPortal(near);
            if (_heldItemPastPlane)
            {
                Vector3 e = Local(exit);
                if (e.z >= 0f)
                    return;
                // Pulled back through the partner: it comes out of the portal it went in by
                // (clamped into the opening, wherever it met the plane) and the pull point is
                // carried home with it.
                TeleportPhysGrabObject(held, exit, near, held.midPoint, Mathf.Clamp(e.x, -0.65f, 0.65f), Mathf.Clamp(e.y, -1.1f, 1.1f));
                CarryPullPoint(exit, near);
                _heldItemPastPlane = false;
                itemTeleportCooldownUntil[held] = Time.time + 0.25f;
                return;
            }
            Vector3 n = Local(near);
            bool inOpening = Mathf.Abs(n.x) < 0.65f && Mathf.Abs(n.y) < 1.1f;
            if (inOpening && n.z < 0f)
            {
                TeleportPhysGrabObject(held, near, exit, held.midPoint, n.x, n.y);
                // The physics steps left in this frame already pull it on the far side.
                CarryPullPoint(near, exit);
                _heldItemPastPlane = true;
                itemTeleportCooldownUntil[held] = Time.time + 0.25f;
                return;
            }
            // Taken back out of the opening on the near side (a wider depth than the opening
            // test, so the hole does not flicker at its edge).
            if (!inOpening || n.z > ItemForwardHalfExtent(held, near) + 0.5f)
                Release();
        }

        /// <summary>
        /// LateUpdate, after the grabber's own Update has set its pull point: for the held item on
        /// the far side of the pair, the point is carried through, so the grabber pulls it where
        /// the player sees it through the portal. An item held through by the traveller path
        /// (Parity 1) is carried from its portal's partner to its portal.
        /// </summary>
        private void RemapHeldItemPuller()
        {
            PhysGrabObject held = LocalHeldObject();
            if (held == null)
                return;
            if (_travellers.TryGetValue(held, out Traveller t))
            {
                if (t.Parity == 1)
                    CarryPullPoint(GetOtherPortal(t.Portal), t.Portal);
                return;
            }
            if (_heldItemPastPlane && _heldItemHoleObject == held)
                CarryPullPoint(_heldItemStraddlePortal, GetOtherPortal(_heldItemStraddlePortal));
        }

        /// <summary>
        /// Right after AdvanceTraveller swapped the held item: its portal is now the one it came
        /// out of, so the pull point is carried from the partner to it, the way the item went
        /// (out to the far side, or back home when Parity returned to 0). The physics steps left
        /// in this frame then pull it on its new side; later frames are RemapHeldItemPuller's.
        /// </summary>
        private void RemapTravellerPuller()
        {
            PhysGrabObject held = LocalHeldObject();
            if (held != null && _travellers.TryGetValue(held, out Traveller t))
                CarryPullPoint(GetOtherPortal(t.Portal), t.Portal);
        }

        /// <summary>The grabber's pull point carried from one portal's side to the other's.</summary>
        private static void CarryPullPoint(PortalLink from, PortalLink to)
        {
            Transform grabPoint = PhysGrabber.instance != null ? PhysGrabber.instance.physGrabPoint : null;
            if (grabPoint == null || from?.Quad == null || to?.Quad == null)
                return;
            grabPoint.position = PortalMapPoint(grabPoint.position, from, to);
        }

        private readonly Dictionary<PhysGrabObject, Traveller> _travellers = new Dictionary<PhysGrabObject, Traveller>();
        // Until when an object counts as having passed a portal, for RescueFallenPortalItems.
        private readonly Dictionary<PhysGrabObject, float> _portalContactUntil = new Dictionary<PhysGrabObject, float>();
        // Until when an object may not swap again (0.25 s after each swap).
        private readonly Dictionary<PhysGrabObject, float> itemTeleportCooldownUntil = new Dictionary<PhysGrabObject, float>();
        // The hole UpdateHeldItemStraddle opened for the held item, and that item; CloseAllItemHoles
        // undoes it.
        private Traveller _heldItemHole;
        private PhysGrabObject _heldItemHoleObject;
    }
}
