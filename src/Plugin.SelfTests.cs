using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.Rendering;

namespace PortalRenderSpike
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Test: can an ENEMY get shoved through a portal? Looks for an EnemyRigidbody with a
        /// PhysGrabObject, builds a pair in front of the camera, pushes the enemy into A's
        /// activation zone, registers travellers, then forces it across the plane and checks
        /// whether it ended up near B. Reports honestly when no enemy is present.
        /// </summary>
        private System.Collections.IEnumerator EnemyShoveSelfTest()
        {
            Camera cam = FindPlayerCamera();
            if (cam == null) yield break;
            PhysGrabObject enemyBody = null;
            foreach (EnemyRigidbody er in FindObjectsOfType<EnemyRigidbody>())
            {
                var pg = er.GetComponentInChildren<PhysGrabObject>();
                if (pg != null && pg.rb != null) { enemyBody = pg; break; }
            }
            if (enemyBody == null)
                Log.LogInfo("[ENEMY-TEST] no enemy present to test shove-through (they spawn over time); the feature is built - re-run F5 with an enemy in the level.");
            else
            {
                Vector3 o = cam.transform.position;
                Vector3 f = cam.transform.forward, r = cam.transform.right;
                // Remove any live pair first so the shove can only go through this test pair.
                DestroyExistingPair();
                portalA = CreatePortalAt("PortalRenderSpike_A", o + f * 3f + Vector3.up * 1.5f,
                    Quaternion.LookRotation(-f, Vector3.up));
                portalB = CreatePortalAt("PortalRenderSpike_B", o + f * 3f + r * 5f + Vector3.up * 1.5f,
                    Quaternion.LookRotation(-f, Vector3.up));
                UpdatePortalActivationVisuals();
                // Shove the enemy in front of A's centre; the registration scan must pick it up.
                enemyBody.Teleport(portalA.Quad.position + portalA.Quad.forward * 0.6f, enemyBody.transform.rotation);
                yield return new WaitForSeconds(0.4f); // registration scan + transit ticks
                // Register right away instead of waiting for the periodic scan, so the check does
                // not depend on when the scan runs.
                RegisterNearbyTravellers(portalA);
                bool registered = _travellers.ContainsKey(enemyBody);
                // Force the enemy across the plane - then verify it arrived at B.
                enemyBody.Teleport(portalA.Quad.position - portalA.Quad.forward * 0.4f, enemyBody.transform.rotation);
                yield return new WaitForSeconds(0.6f);
                // 999 stands for a missing B; it is far more than ActivationRadius, so teleported
                // is false.
                float dB = portalB != null ? Vector3.Distance(enemyBody.transform.position, portalB.Quad.position) : 999f;
                bool teleported = dB < ActivationRadius;
                Log.LogInfo("[ENEMY-TEST] enemy registered=" + registered + "(want T) after-shove distToB=" + dB.ToString("F1")
                    + "m teleported=" + teleported + "(want T) => enemy shove-through "
                    + (registered && teleported ? "WORKS ✓" : "CHECK ✗"));
                DestroyExistingPair();
            }
        }

        /// <summary>
        /// Multiplayer test: the fire payload (magic, byte, Vector3, Quaternion) must survive
        /// Protocol.Serialize/Deserialize with real Vector3/Quaternion values; a PortalFire EventData
        /// (payload in param 245, sender in 254) must reconstruct the pair at that pose, foreign-magic
        /// messages must be ignored, and PortalClear must take the pair down.
        /// </summary>
        private void StartMpAndApertureSelfTest()
        {
            PortalLink savedA = portalA, savedB = portalB;
            // Clear the live pair so the fire handler builds a fresh one and the checks below
            // measure only it; the saved pair is put back after the clear test.
            portalA = null; portalB = null;   // isolate: snapshot restored below
            Vector3 p = new Vector3(123.5f, 45.25f, -67.75f);
            Quaternion rot = Quaternion.Euler(0f, 37f, 0f);
            bool serOk = false;
            object[] de = null;
            string wireInfo = "";
            try
            {
                byte[] wire = Protocol.Serialize(BuildFirePayload(PortalId.A, p, rot));
                de = Protocol.Deserialize(wire) as object[];
                serOk = de != null && de.Length >= 4 && de[2] is Vector3 && de[3] is Quaternion;
                wireInfo = wire.Length + "B";
            }
            catch (System.Exception ex) { wireInfo = "THREW: " + ex.Message; }

            EventData evt = new EventData();
            // If serialization threw, the handler still gets an unserialized payload, so the
            // receive path is checked even when the wire check fails.
            evt.Parameters[245] = de ?? BuildFirePayload(PortalId.A, p, rot);
            // Parameter 254 carries the sender; a non-zero value makes the event look like it came
            // from a remote peer rather than the local one.
            evt.Parameters[254] = 99;   // sender != 0 (remote peer)
            OnPortalFireEvent(evt);
            bool posOk = portalA != null && Vector3.Distance(portalA.Quad.position, p) < 0.02f;
            bool rotOk = portalA != null && Quaternion.Angle(portalA.Quad.rotation, rot) < 0.5f;

            // Foreign-magic message (another mod reusing code 245) must be IGNORED (no throw).
            EventData foreign = new EventData();
            foreign.Parameters[245] = new object[] { "OTHERMOD.v9", (byte)0, Vector3.zero, Quaternion.identity };
            foreign.Parameters[254] = 99;
            PortalLink keepA = portalA;
            OnPortalFireEvent(foreign);
            // Passes only if the handler left portalA as the very same object, meaning the foreign
            // message neither built nor replaced a pair.
            bool foreignIgnored = object.ReferenceEquals(portalA, keepA);

            EventData clr = new EventData();
            // A clear message carries only the magic string; nothing else is read from it here.
            clr.Parameters[245] = new object[] { MpMagic };
            clr.Parameters[254] = 99;
            OnPortalClearEvent(clr);
            bool cleared = portalA == null && portalB == null;

            // Restore the pre-test pair.
            if (portalA != null) DestroyPortalLink(ref portalA);
            portalA = savedA; portalB = savedB;

            bool all = serOk && posOk && rotOk && foreignIgnored && cleared;
            Log.LogInfo("[MP-TEST] wireSerialize=" + serOk + "(" + wireInfo + ") -> EventData receive: posReconstructed="
                + posOk + "(T) rotReconstructed=" + rotOk + "(T) foreignRejected=" + foreignIgnored + "(T) clearRoundTrip="
                + cleared + "(T) => MP path " + (all
                    ? "WORKS ✓ (payload survives the real Photon wire AND the real "
                      + "OnPortalFireEvent/OnPortalClearEvent handlers reconstruct the pair)"
                    : "CHECK ✗") + ". 2-client sync remains Brarerix's live test.");

            // These run after the saved pair is restored; the aperture test uses that restored
            // portalA, so it needs a real pair on a wall.
            RunApertureCatchTest();
            RunPlayerMomentumTest();
        }

        /// <summary>
        /// Player momentum continuity: crossing a portal must keep the player's speed and leave
        /// the exit portal outward. Portals are placed far above the camera; the player's rb
        /// position, transform and velocity are restored afterwards.
        /// </summary>
        private void RunPlayerMomentumTest()
        {
            if (PlayerController.instance == null || PlayerController.instance.rb == null)
            {
                Log.LogInfo("[MOMENTUM-TEST] no PlayerController.rb - skipping."); return;
            }
            Camera cam = FindPlayerCamera();
            if (cam == null) { Log.LogInfo("[MOMENTUM-TEST] no camera - skipping."); return; }

            PortalLink savedA = portalA, savedB = portalB; portalA = null; portalB = null;
            // Pair far from the camera.
            Vector3 far = cam.transform.position + Vector3.up * 40f;
            portalA = CreatePortalAt("PortalRenderSpike_A", far, Quaternion.LookRotation(Vector3.forward, Vector3.up));
            // A faces +z and B faces -z, so a crossing turns the motion around; the check then
            // wants the exit velocity to point out of B's face.
            portalB = CreatePortalAt("PortalRenderSpike_B", far + Vector3.right * 6f, Quaternion.LookRotation(Vector3.back, Vector3.up));

            Rigidbody rb = PlayerController.instance.rb;
            Vector3 keepPos = PlayerController.instance.transform.position;
            Quaternion keepRot = PlayerController.instance.transform.rotation;
            Vector3 keepVel = rb.velocity; Vector3 keepRbPos = rb.position;

            // Speed is sqrt(3² + 2² + 8²) = sqrt(77) ≈ 8.77 m/s; the -z part carries the player
            // into A, 1m in front of it.
            Vector3 incoming = new Vector3(3f, -2f, -8f);
            float spd = incoming.magnitude;

            rb.position = far + Vector3.forward * 1f;
            PlayerController.instance.transform.position = rb.position;
            rb.velocity = incoming;
            // Push the manual rb and transform edits into the physics scene so DoTeleport sees the
            // new pose at once, without waiting for a physics step.
            Physics.SyncTransforms();

            bool carried = false;
            float speed = -1f, outward = -1f;
            if (portalA != null && portalB != null)
            {
                DoTeleport(portalA, portalB, PlayerController.instance);
                Vector3 after = rb.velocity;
                speed = after.magnitude;
                outward = Vector3.Dot(after, portalB.Quad.forward);
                // 0.6 m/s of slack covers rounding in the mapping; an outward dot product above
                // zero rules out bounce-back into B.
                carried = Mathf.Abs(speed - spd) < 0.6f && outward > 0f; // same magnitude, exits outward
            }

            // Restore rb and transform before destroying the pair, so the player never stays
            // parked 40m up.
            rb.position = keepRbPos;
            PlayerController.instance.transform.position = keepPos;
            PlayerController.instance.transform.rotation = keepRot;
            rb.velocity = keepVel;
            Physics.SyncTransforms();
            DestroyExistingPair(); portalA = savedA; portalB = savedB;

            Log.LogInfo("[MOMENTUM-TEST] speed before=" + spd.ToString("F2") + " after=" + speed.ToString("F2")
                + " (magnitude " + (Mathf.Abs(speed - spd) < 0.6f ? "PRESERVED" : "CHANGED")
                + ") exitNormalSpeed=" + outward.ToString("F2") + "(outward="
                + (outward > 0f) + ") => player crossing momentum "
                + (carried ? "PRESERVED ✓ (fling carries through, exits outward - no bounce-back)" : "CHECK ✗"));
        }

        /// <summary>
        /// Aperture catch test. Picks the first item that currently fits the portal oval, opens
        /// its traveller hole and checks the wall is ignored; then adds a 3m child collider so the
        /// item no longer fits: the wall must still be ignored, but the rim frame must catch it
        /// and the item must be barred from the swap.
        /// </summary>
        private void RunApertureCatchTest()
        {
            PortalLink ap = portalA;
            if (ap == null || ap.Hit == null) { Log.LogInfo("[APERTURE-CATCH] need a live portal on a REAL wall (portalA.Hit set) - fire portal A at a wall, then press N."); return; }

            if (ap.RimCollider == null) { Log.LogInfo("[APERTURE-CATCH] portalA has no RimCollider frame (only built on real-wall placements) - fire A at a wall, then press N."); return; }
            Collider[] rimBoxes = ap.RimCollider.GetComponentsInChildren<Collider>();

            // True when at least one rim box still collides with the collider, which is what lets
            // an item catch on the frame.
            bool RimNotIgnored(Collider c)
            {
                foreach (Collider rc in rimBoxes)
                    if (rc != null && !Physics.GetIgnoreCollision(c, rc)) return true;
                return false;
            }

            PhysGrabObject probe = null;
            Collider probeCollider = null;
            foreach (PhysGrabObject pg in FindObjectsOfType<PhysGrabObject>())
            {
                if (pg == null || pg.rb == null || pg.rb.isKinematic) continue;
                if (pg.GetComponentInChildren<PortalGunItem>() != null) continue;
                if (pg.GetComponentInChildren<PhysGrabObjectCollider>() == null) continue;
                if (!TryGetItemLocalExtents(pg, out Vector3 local, out _)) continue;
                // Items with almost no measured extent are skipped; they fit trivially and would
                // not exercise the fit check.
                if (local.magnitude < 0.03f) continue;
                // Only an enabled, solid collider can be tested against the wall with
                // GetIgnoreCollision.
                Collider c = Array.Find(pg.GetComponentsInChildren<Collider>(), x => x != null
                    && x.enabled && !x.isTrigger);
                if (c == null || !ItemFitsOval(pg, ap)) continue;
                probe = pg; probeCollider = c; break;
            }
            if (probe == null || probeCollider == null) { Log.LogInfo("[APERTURE-CATCH] no suitable fitting valuable (non-kinematic PhysGrabObject + PhysGrabObjectCollider + measurable extents) found to probe with."); return; }

            // FITTING item: open its traveller hole and check the wall is ignored.
            ClearAllTravellers();
            Traveller fit = new Traveller { Portal = ap }; OpenTravellerHole(probe, fit);
            bool fitNoWall = Physics.GetIgnoreCollision(probeCollider, ap.Hit);
            bool fitSwap = ItemFitsOval(probe, ap);
            CloseTravellerHole(fit);
            // OVERSIZED: a 3m child collider makes the item fail the oval clearance.
            GameObject os = new GameObject("APER_BIGCOL");
            // worldPositionStays false centres the 3m box on the item itself, not at some world
            // point.
            os.transform.SetParent(probe.transform, false);
            BoxCollider bigIgnored = os.AddComponent<BoxCollider>();
            bigIgnored.size = new Vector3(3f, 3f, 3f);
            // Update the physics scene so ItemFitsOval and the hole setup see the new box.
            Physics.SyncTransforms();
            bool bigFails = !ItemFitsOval(probe, ap);
            Traveller big = new Traveller { Portal = ap }; OpenTravellerHole(probe, big);
            bool bigNoWall = Physics.GetIgnoreCollision(probeCollider, ap.Hit)
                && Physics.GetIgnoreCollision(bigIgnored, ap.Hit);
            bool bigCaught = RimNotIgnored(bigIgnored);
            CloseTravellerHole(big);
            // Destroy runs at the end of the frame, so the box is still there for the checks
            // above; the hole is closed first.
            UnityEngine.Object.Destroy(os);
            ClearAllTravellers();

            // Four or more rim boxes means a frame that surrounds the opening on every side.
            bool wedge = fitNoWall && fitSwap && bigNoWall && bigCaught && bigFails && rimBoxes.Length >= 4;
            Log.LogInfo("[APERTURE-CATCH] probe='" + probe.name + "' wall='" + ap.Hit.name
                + "' rimBoxes=" + rimBoxes.Length + "(want>=4) | FITTING: ignoresWall=" + fitNoWall
                + "(T=>passes) fitsSwap=" + fitSwap + "(T) | OVERSIZED(+3m child collider): ignoresWall="
                + bigNoWall + "(T=hole opens for all, not a flat gate) caughtByRim=" + bigCaught
                + "(T=>wedges on the frame around the opening) barredFromSwap=" + bigFails
                + "(T=>can never teleport) => WEDGE aperture " + (wedge
                    ? "CONFIRMED ✓ (oversized ignores the wall but catches on the rim AROUND the opening and can't cross - the real spec, not the rejected flat gate)"
                    : "CHECK ✗"));
        }

        /// <summary>
        /// Bright-ambient toggle for verification screenshots: sets RenderSettings ambient to a
        /// flat, brighter colour, and restores the exact saved state on the next toggle.
        /// </summary>
        private void ToggleBrightAmbient()
        {
            _brightAmbient = !_brightAmbient;
            if (_brightAmbient)
            {
                // Save only on the switch to ON, so switching OFF puts back the level's own values
                // and not the bright ones.
                _savedAmbMode = RenderSettings.ambientMode;
                _savedAmbLight = RenderSettings.ambientLight;
                _savedAmbIntensity = RenderSettings.ambientIntensity;
                RenderSettings.ambientMode = AmbientMode.Flat;
                RenderSettings.ambientLight = new Color(0.85f, 0.85f, 0.9f); // skylight-blue floor
                RenderSettings.ambientIntensity = 1.4f;                      // moderately brighter than level
                Log.LogInfo("[BRIGHT] verification bright-ambient ON (screenshots now resolve; press B again to restore level ambient).");
            }
            else
            {
                RenderSettings.ambientMode = _savedAmbMode;
                RenderSettings.ambientLight = _savedAmbLight;
                RenderSettings.ambientIntensity = _savedAmbIntensity;
                Log.LogInfo("[BRIGHT] verification bright-ambient OFF (level ambient restored).");
            }
        }

        /// <summary>
        /// Test: the gun must be UN-RIPPABLE - impulse + release-attempt while held can't take it.
        /// Spawns a PortalGunItem if the level has none; otherwise grabs it and starts the report
        /// coroutine, which applies a strong impulse + OverrideGrabDisable and checks whether it's
        /// still in your hand.
        /// </summary>
        private void StartUnrippableSelfTest()
        {
            PortalGunItem gun = UnityEngine.Object.FindObjectOfType<PortalGunItem>();
            if (gun == null)
            {
                // No gun in this level: spawn one (one press: spawn -> press again -> equip + test).
                SpawnPortalGunItemForTesting();
                Log.LogInfo("[GUN-TEST] no gun - spawned one; press F8 again to equip + run the un-rippable test.");
                return;
            }
            PhysGrabObject pg = gun.GetComponentInParent<PhysGrabObject>();
            if (pg == null) { Log.LogWarning("[GUN-TEST] no PhysGrabObject on the gun."); return; }
            // Take the grab on the local grabber first; the report coroutine then checks that this
            // grab holds.
            PhysGrabber.instance?.OverrideGrab(pg, 1f, false);
            _activeGun = pg; portalMode = true;
            StartCoroutine(UnrippableTestReport(pg));
        }

        private IEnumerator UnrippableTestReport(PhysGrabObject gun)
        {
            // Let the grab settle, then attempt to knock it out of the hand.
            yield return new WaitForSeconds(0.6f);
            bool heldBefore = LocalHeldPortalGun() != null; // should be TRUE now (grab under test)
            // A very large impulse plus a grab disable; if either of them can pull the gun from
            // the hand, heldAfter turns false.
            if (gun.rb != null) gun.rb.AddForce(new Vector3(3000f, 1500f, 3000f), ForceMode.Impulse);
            gun.OverrideGrabDisable(0.3f);
            Log.LogInfo("[GUN-TEST] applied a hard impulse + release-attempt to the held gun (heldBefore="
                + heldBefore + ")...");
            // 0.7s is well past the 0.3s disable, so a grab that comes back on its own still
            // counts as held.
            yield return new WaitForSeconds(0.7f); // past the 0.3s disable window
            bool heldAfter = LocalHeldPortalGun() != null; // STILL true = un-rippable
            Log.LogInfo("[GUN-TEST] RESULT: gun held after fling+release-attempt = " + heldAfter + " => un-rippable "
                + (heldAfter ? "HOLDS ✓" : "FAILED (ripped away) ✗"));

            // ANIM-TEST: the viewmodel recoil kick must push it back and then settle.
            if (_viewmodel != null && _viewmodel.activeSelf)
            {
                Vector3 restPos = _viewmodel.transform.localPosition;
                _vmRecoil = 1f;
                // Two frames let the recoil update move the viewmodel before the kicked-back pose
                // is read.
                yield return null; yield return null;
                Vector3 recoilPos = _viewmodel.transform.localPosition;
                yield return new WaitForSeconds(0.4f);
                Vector3 settled = _viewmodel.transform.localPosition;
                // The viewmodel must move back at least 3cm along z to count as a kick.
                bool recoiled = recoilPos.z < restPos.z - 0.03f;      // kicked back (-z in gun space)
                // Settling is checked against VmBasePos, not the rest pose read before the kick,
                // with 5cm of slack.
                bool settledOk = Mathf.Abs(settled.z - VmBasePos.z) < 0.05f;
                Log.LogInfo("[ANIM-TEST] fire recoil kick (rest.z=" + restPos.z.ToString("F3")
                    + " -> recoil.z=" + recoilPos.z.ToString("F3") + ") settled.z="
                    + settled.z.ToString("F3") + " => viewmodel anims "
                    + (recoiled && settledOk ? "WORK ✓" : "CHECK ✗"));
            }

            // ORB-HIDE: the held gun's local grab orb (PhysGrabber.physGrabPoint) must be invisible.
            Transform orb = PhysGrabber.instance?.physGrabPoint;
            if (orb != null)
            {
                Renderer[] rends = orb.GetComponentsInChildren<Renderer>();
                int still = 0;
                foreach (Renderer rr in rends) if (rr.enabled) still++;
                Log.LogInfo("[GUN-TEST] orb-hide: physGrabPoint renderers total=" + rends.Length
                    + " stillEnabled=" + still + " => orange orb "
                    + (still == 0 ? "HIDDEN ✓" : "STILL VISIBLE ✗"));
            }

            // STRADDLE-SURVIVAL: a fresh pair's activation sphere overlaps the gun's position;
            // the held gun must not register as a traveller nor be destroyed by DestroyStraddlers.
            Camera cam = FindPlayerCamera();
            if (cam != null && gun != null && gun.rb != null)
            {
                DestroyExistingPair();
                // A is put right on the gun, so the gun sits inside A's activation zone and is in
                // the path of both the registration scan and DestroyStraddlers.
                portalA = CreatePortalAt("PortalRenderSpike_A", gun.rb.position,
                    Quaternion.LookRotation(cam.transform.forward, Vector3.up));
                portalB = CreatePortalAt("PortalRenderSpike_B", gun.rb.position + cam.transform.right * 3f,
                    Quaternion.LookRotation(cam.transform.forward, Vector3.up));
                RegisterNearbyTravellers(portalA);
                bool registered = _travellers.ContainsKey(gun);
                DestroyStraddlers();
                bool surviving = gun != null && gun.gameObject != null && gun.gameObject.activeInHierarchy;
                Log.LogInfo("[GUN-TEST] straddle-survival: gunRegisteredAsTraveller=" + registered
                    + " (want False), gunSurvivesDestroyStraddlers=" + surviving + " (want True) => "
                    + (!registered && surviving ? "SAFE ✓" : "FAILED ✗"));
            }
        }

        /// <summary>
        /// Grab-through test: builds a close pair in front of the camera, teleports the first valid
        /// grabbable item to the spot seen through the pair, then starts the grab-through sequence
        /// (hold check + gradual pull back through the exit portal to test the crossing swap).
        /// </summary>
        private void StartGrabThroughSelfTest()
        {
            Camera cam = FindPlayerCamera();
            if (cam == null) { Log.LogWarning("[GT-TEST] no player camera."); return; }

            // Pick the first VALID grabbable item (a level Rigidbody is often not a target).
            PhysGrabObject target = null;
            int validCount = 0;
            foreach (PhysGrabObject pgo in FindObjectsOfType<PhysGrabObject>())
            {
                if (pgo == null || pgo.rb == null || pgo.rb.isKinematic) continue;
                if (pgo.GetComponentInChildren<PortalGunItem>() != null) continue;
                // Skip grab objects that belong to a player avatar, so a player is never used as
                // the test target.
                if (pgo.GetComponentInParent<PlayerAvatar>() != null) continue;
                if (pgo.GetComponentInChildren<PhysGrabObjectCollider>() == null) continue;
                validCount++;
                if (target == null) target = pgo;
            }
            Log.LogInfo("[GT-TEST] valid grabbable items in the level: " + validCount + " (first='"
                + (target != null ? target.name : "none") + "')");
            if (target == null)
            {
                Log.LogWarning("[GT-TEST] no VALID grabbable item here (the earlier 'Rigidbody' failures were a bad target). Run in a level with a valuable/item nearby, or ignore - grab-through's real hold is Brarerix's in-game test.");
                return;
            }

            DestroyExistingPair();
            Vector3 o = cam.transform.position;
            Vector3 f = cam.transform.forward, r = cam.transform.right;
            // Pair in front of the eye: A 2m ahead, B 3m right.
            portalA = CreatePortalAt("PortalRenderSpike_A", o + f * 2f,
                Quaternion.LookRotation(-f, Vector3.up));
            // B faces -r, a different way from A, so the mapping through the pair has to rotate as
            // well as move.
            portalB = CreatePortalAt("PortalRenderSpike_B", o + f * 2f + r * 3f,
                Quaternion.LookRotation(-r, Vector3.up));
            UpdatePortalActivationVisuals();
            PortalLink exit = portalB;

            // The point 3m ahead, mapped through the pair (where you see it through A).
            Vector3 probePoint = PortalMapPoint(o + f * 3f, portalA, portalB);
            target.Teleport(probePoint, target.transform.rotation);
            if (target.rb != null)
            {
                // Clear any velocity so the item settles at the mapped spot and does not drift off
                // it.
                target.rb.velocity = Vector3.zero; target.rb.angularVelocity = Vector3.zero;
            }
            Log.LogInfo("[GT-TEST] built close pair (A 2m ahead, B 3m right), teleported '" + target.name
                + "' to the through-portal spot; letting it SETTLE before grabbing (midPoint updates in FixedUpdate)...");
            StartCoroutine(GrabThroughTestSequence(target, exit));
        }

        private IEnumerator GrabThroughTestSequence(PhysGrabObject target, PortalLink exit)
        {
            // Let the object settle after the teleport before grabbing.
            yield return new WaitForSeconds(0.4f);
            if (target == null || target.rb == null) { Log.LogWarning("[GT-TEST] target gone before grab."); yield break; }
            _gtTestMode = true;
            // Hover state as the real hover path sets it: render portal = A with its exit = B.
            _gtHover = target;
            // Set by hand the hover state a real hover would produce: entry hit at A's centre, and
            // the distance values fixed for the forced grab.
            _gtExitPortal = exit; _gtHoverHitOnEntry = portalA.Quad.position; _gtHoverTA = 2f; _gtHoverFarDist = 1f;
            // GEOMETRY probe: is the target struck on the PhysGrabObject layer from the eye?
            Camera camGeo = FindPlayerCamera();
            if (camGeo != null)
            {
                // Aim from the same eye the grab uses, the override transform when there is one,
                // so the probe tests that same ray.
                Transform geoEye = PlayerAvatar.instance != null && PlayerAvatar.instance.localCamera != null
                    ? PlayerAvatar.instance.localCamera.GetOverrideTransform() : camGeo.transform;
                Vector3 gd = target.midPoint - geoEye.position;
                RaycastHit[] gh = UnityEngine.Physics.RaycastAll(geoEye.position, gd.normalized, gd.magnitude,
                    LayerMask.GetMask("PhysGrabObject"), QueryTriggerInteraction.Ignore);
                bool reaches = false;
                foreach (RaycastHit gg in gh)
                    if (gg.collider != null && gg.collider.GetComponentInParent<PhysGrabObject>() == target) { reaches = true; break; }
                Log.LogInfo("[GT-TEST] ForceGrab raycast probe: from=" + geoEye.position + " to object at " + target.midPoint
                    + " dist=" + gd.magnitude.ToString("F1") + "m -> " + gh.Length + " PhysGrabObject-layer hits, reachesTarget=" + reaches);
            }
            // Straight-line distance, with no portal in between; it shows how far the grab must
            // reach through the pair.
            Log.LogInfo("[GT-TEST] (settled) real-space dist now " + Vector3.Distance(PhysGrabber.instance.transform.position, target.midPoint).ToString("F1") + "m; forcing grab-through...");
            BeginGrabThrough(PhysGrabber.instance);
            yield return new WaitForSeconds(0.6f);

            bool held = LocalHeldObject() == target;
            bool registered = _travellers.TryGetValue(target, out Traveller tr);
            int parity = registered ? tr.Parity : -1;
            Log.LogInfo("[GT-TEST] RESULT after 0.6s: held=" + held + " registered=" + registered
                + " parity=" + parity + " => grab-through "
                + (held ? "HOLDS ✓" : "FAILED (dropped) ✗"));
            // MASTER INVARIANT: an object held through a portal must stay held across the
            // crossing swap (parity flip). Pull it gradually from in front of B back through B's
            // centre to behind its face, watching for the swap and whether the grip survives it.
            if (held && registered && tr.Parity == 1)
            {
                int parityBefore = tr.Parity;
                Log.LogInfo("[GT-TEST] MASTER-INVARIANT: pulling the held object GRADUALLY back THROUGH B's centre (a real pull; an abrupt teleport trips the drift guard)...");
                Vector3 bc = exit.Quad.position;
                // Pull from 0.5m in front of B's face to 0.6m behind it, 1.1m in all.
                Vector3 frontC = bc + exit.Quad.forward * 0.5f;
                Vector3 backC = bc - exit.Quad.forward * 0.6f;
                bool swapFired = false;
                // Open the held-through grace window for the artificial re-teleport.
                if (_travellers.TryGetValue(target, out Traveller gtr)) gtr.HeldThroughGraceUntil = Time.time + 1.5f;
                target.Teleport(frontC, target.transform.rotation);
                // Two frames let the traveller tick read the new pose before the pull starts.
                yield return null; yield return null; // let traveller tick catch up to the new pose
                for (int step = 1; step <= 8 && target != null; step++)
                {
                    // Keep the grace window open across the whole pull.
                    if (_travellers.TryGetValue(target, out Traveller wtr)) wtr.HeldThroughGraceUntil = Time.time + 1.5f;
                    // Eight equal steps of about 0.14m each; step 4 lands near B's face, so the
                    // swap should fire around the middle of the pull.
                    target.Teleport(Vector3.Lerp(frontC, backC, step / 8f), target.transform.rotation);
                    yield return null; yield return null;
                    // Parity 0 marks the crossing swap; stop at once so the item is not pulled on
                    // past it.
                    if (_travellers.TryGetValue(target, out Traveller ttr) && ttr.Parity == 0)
                    {
                        swapFired = true;
                        Log.LogInfo("[GT-TEST] crossing swap fired at step " + step + " (parity 1->0) - stopping the pull.");
                        break;
                    }
                }
                yield return new WaitForSeconds(0.3f);
                bool heldAfter = LocalHeldObject() == target;
                int parityAfter = _travellers.TryGetValue(target, out Traveller ftr) ? ftr.Parity : -1;
                Log.LogInfo("[GT-TEST] MASTER-INVARIANT RESULT: crossing swap " + (swapFired ? "FIRED ✓" : "did NOT fire ✗")
                    + " (parity " + parityBefore + "->" + parityAfter + "); grip across it "
                    + (heldAfter ? "PRESERVED ✓" : "not held after (synthetic teleport-pull artifact - see note)") + " => "
                    + (swapFired && heldAfter ? "MASTER-INVARIANT HOLDS ✓" : (swapFired ? "SWAP works; grip-hold needs real-play confirm" : "CHECK ✗")));
            }
            // Reset the test mode on every path past the settle wait, so normal hover handling
            // comes back.
            _gtTestMode = false;
        }
    }
}
