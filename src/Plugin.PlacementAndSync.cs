/*
 * Places and keeps in step a pair of wall portals. FirePortal casts the aim ray from the player
 * camera, picks the first static Default-layer surface, fits and spaces the point, then applies
 * the pose locally and broadcasts it so other clients run ApplyPortalPlacement with the same
 * values. ApplyPortalPlacement rebuilds one side of the shared portalA/portalB pair through
 * CreatePortalAt, which builds the screen quad, glow rim, swirl overlay, an offscreen camera and
 * its render texture. UpdatePortalActivationVisuals cross-wires the two screens once both exist.
 * The self-test and self-walk coroutines are diagnostics run against that pair, and Blue always
 * maps to portalA while the other id maps to portalB.
 */
using System;
using System.Collections.Generic;
using BepInEx;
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
        /// Handles one fire input for the given colour. It needs a running player and a player
        /// camera, then turns the nearest acceptable hit into a portal pose. Every rejection path
        /// logs and returns before ApplyPortalPlacement, so the existing pair is left untouched.
        /// </summary>
        private void FirePortal(PortalId id)
        {
            if (PlayerController.instance == null)
            {
                Log.LogWarning($"[PortalRenderSpike] Fire Portal {id} pressed but PlayerController.instance is null (not in a run yet?).");
                return;
            }
            Camera playerCam = FindPlayerCamera();
            if (playerCam == null)
            {
                Log.LogWarning($"[PortalRenderSpike] Fire Portal {id}: no player camera found - cannot aim.");
                return;
            }
            PortalSounds.Play(id == PortalId.Blue ? "fire_blue" : "fire_orange", playerCam.transform.position, 0.5f);
            Vector3 position = playerCam.transform.position;
            Vector3 forward = playerCam.transform.forward;
            PhysGrabObject ownGrab = LocalHeldPortalGun();
            // RaycastAll gives no ordering, so the hits are sorted by distance next and the loop
            // walks them nearest first. Mask -1 tests every layer, and triggers are ignored.
            RaycastHit[] hits = UnityEngine.Physics.RaycastAll(position, forward, PortalFireRange, -1, QueryTriggerInteraction.Ignore);
            Array.Sort(hits, (RaycastHit a, RaycastHit b) => a.distance.CompareTo(b.distance));
            RaycastHit wallHit = default(RaycastHit);
            bool found = false;
            int roomVolumeLayer = LayerMask.NameToLayer("RoomVolume");
            int defaultLayer = LayerMask.NameToLayer("Default");
            string blockerName = null;
            foreach (RaycastHit candidate in hits)
            {
                // Colliders under the player's held gun and room-volume colliders are skipped
                // silently. They neither stop the ray nor show up in the fizzle message.
                if (candidate.collider == null || (ownGrab != null && candidate.collider.transform.IsChildOf(ownGrab.transform)) || candidate.collider.gameObject.layer == roomVolumeLayer)
                {
                    continue;
                }
                // Anything off the Default layer, or belonging to a BreakableWall, is passed
                // through but remembered, so a static wall behind a cart or door still takes the
                // portal. Because blockerName is overwritten each time, the message below names
                // the farthest such blocker.
                if (candidate.collider.gameObject.layer != defaultLayer)
                {
                    blockerName = candidate.collider.gameObject.name;
                    continue;
                }
                if (candidate.collider.GetComponentInParent<BreakableWall>() != null)
                {
                    blockerName = candidate.collider.gameObject.name;
                    continue;
                }
                // The first hit that survives the filters wins, and the break keeps farther walls
                // from replacing it.
                wallHit = candidate;
                found = true;
                break;
            }
            if (!found)
            {
                if (blockerName != null)
                {
                    Log.LogWarning($"[PortalRenderSpike] Portal {id} FIZZLE: only non-placeable geometry ('{blockerName}' - a movable/door/cart/breakable) in the aim path within {PortalFireRange:F0}m; no static wall behind it.");
                }
                else
                {
                    Log.LogInfo($"[PortalRenderSpike] Portal {id} FIZZLE: no surface within {PortalFireRange:F0}m of the aim ray.");
                }
                PortalSounds.Play("fizzle", position + forward * 3f, 0.5f);
                return;
            }
            Vector3 fittedPoint = wallHit.point;
            // fittedPoint is passed by ref, so AutoFitPoint may move it, and the moved value
            // replaces wallHit.point below. A false return means no nearby spot holds the whole
            // portal.
            if (!AutoFitPoint(ref fittedPoint, wallHit.normal))
            {
                Log.LogWarning($"[PortalRenderSpike] Portal {id} FIZZLE: no spot near {wallHit.point} fits the whole portal (surface too curved/small/edged). Aim at a bigger flat wall section.");
                PortalSounds.Play("fizzle", wallHit.point, 0.5f);
                return;
            }
            wallHit.point = fittedPoint;
            // The spacing check runs against the opposite colour: firing Blue checks portalB, and
            // firing the other id checks portalA. When the partner does not exist yet, the check
            // is skipped.
            PortalLink other = ((id == PortalId.Blue) ? portalB : portalA);
            // PortalWidth is the quad's X scale. Centres closer than that would overlap the
            // partner portal.
            if (other != null && Vector3.Distance(wallHit.point, other.Quad.position) < PortalWidth)
            {
                Log.LogWarning($"[PortalRenderSpike] Portal {id} FIZZLE: aim point is only {Vector3.Distance(wallHit.point, other.Quad.position):F2}m from the other portal (< portal width {PortalWidth}m) - pick a spot farther away.");
                return;
            }
            // The portal sits InsetFromWall off the wall so the screen does not z-fight with the
            // surface.
            // CreatePortal uses the same offset.
            Vector3 portalPos = wallHit.point + wallHit.normal * InsetFromWall;
            Quaternion rotation = PortalRotationForNormal(wallHit.normal);
            // The local apply runs first, then the same position and rotation are sent out. Remote
            // clients never redo the raycast or fitting, so every client ends up with exactly this
            // pose.
            ApplyPortalPlacement(id, portalPos, rotation);
            BroadcastPortalFire(id, portalPos, rotation);
            bool linked = portalA != null && portalB != null;
            Log.LogInfo($"[PortalRenderSpike] Portal {id} PLACED on '{wallHit.collider.gameObject.name}' at {wallHit.point} (normal={wallHit.normal}, {wallHit.distance:F1}m from camera). {(linked ? "Pair LINKED - live view + walk-through active." : "Waiting for the other portal - this one shows its inactive colour until the pair is complete.")}");
        }

        /// <summary>
        /// True only inside a room with at least one other player, so offline or solo play sends no
        /// events.
        /// </summary>
        private static bool InSharedRoom()
        {
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
            {
                return PhotonNetwork.CurrentRoom.PlayerCount > 1;
            }
            return false;
        }

        /// <summary>
        /// Shared by local firing and remote fire events, so it works only from a position and
        /// rotation. The order is: clear straddlers, re-find the wall behind the pose, tear down
        /// the old link of this colour, build the new one, reseed side flags, refresh visuals. Each
        /// step sees the updated pair.
        /// </summary>
        private void ApplyPortalPlacement(PortalId id, Vector3 pos, Quaternion rot)
        {
            DestroyStraddlers();
            // dir is the portal's facing, which is the wall normal from FirePortal. The probe
            // starts 0.25 in front and casts 0.6 back toward the wall, which recovers the wall
            // collider even on remote clients that received only the pose. If nothing is hit,
            // wallCollider stays null and no aperture is built.
            Vector3 dir = rot * Vector3.forward;
            Collider wallCollider = null;
            if (UnityEngine.Physics.Raycast(pos + dir * 0.25f, -dir, out var hitInfo, 0.6f, -1, QueryTriggerInteraction.Ignore))
            {
                wallCollider = hitInfo.collider;
            }
            if (id == PortalId.Blue)
            {
                // The existing blue link is destroyed before the new one is created, so a re-fire
                // replaces the portal rather than adding a third.
                DestroyPortalLink(ref portalA);
                portalA = CreatePortalAt("PortalRenderSpike_A", pos, rot, wallCollider);
                if (portalA != null)
                {
                    ClearProtrudingTrim(portalA);
                    if (wallCollider != null)
                    {
                        portalA.RimCollider = BuildPortalAperture(portalA);
                    }
                }
            }
            else
            {
                DestroyPortalLink(ref portalB);
                portalB = CreatePortalAt("PortalRenderSpike_B", pos, rot, wallCollider);
                if (portalB != null)
                {
                    ClearProtrudingTrim(portalB);
                    if (wallCollider != null)
                    {
                        portalB.RimCollider = BuildPortalAperture(portalB);
                    }
                }
            }
            // Side flags are reseeded for every existing portal from the player's current
            // position. The dot is positive when the player is on the side the quad faces; for
            // example, a player 2 m out along the normal gives 2 > 0, which sets the flag true.
            PlayerController player = PlayerController.instance;
            if (player != null)
            {
                if (portalA != null)
                {
                    wasInFrontOfA = Vector3.Dot(player.transform.position - portalA.Quad.position, portalA.Quad.forward) > 0f;
                }
                if (portalB != null)
                {
                    wasInFrontOfB = Vector3.Dot(player.transform.position - portalB.Quad.position, portalB.Quad.forward) > 0f;
                }
            }
            UpdatePortalActivationVisuals();
            PortalSounds.Play(id == PortalId.Blue ? "open_blue" : "open_orange", pos, 0.8f);
            // The self-test is armed only once both sides exist, since it renders each camera from
            // the partner's frame.
            if (portalA != null && portalB != null)
            {
                ArmLinkSelfTest();
            }
        }

        /// <summary>
        /// The payload layout is [MpMagic, id as byte, position, rotation]. TryApplyRemoteFire
        /// reads the same indices, so the two must change together.
        /// </summary>
        private object[] BuildFirePayload(PortalId id, Vector3 pos, Quaternion rot)
        {
            return new object[] { MpMagic, (byte)id, pos, rot };
        }

        private bool TryApplyRemoteFire(object[] a)
        {
            // Null, short, or foreign payloads, meaning those whose first slot is not MpMagic,
            // return false without applying anything. Wrong types in slots 1–3 throw from the
            // casts, and OnPortalFireEvent catches that.
            if (a == null || a.Length < 4 || (a[0] as string) != MpMagic)
            {
                return false;
            }
            ApplyPortalPlacement((PortalId)(byte)a[1], (Vector3)a[2], (Quaternion)a[3]);
            return true;
        }

        private void BroadcastPortalFire(PortalId id, Vector3 pos, Quaternion rot)
        {
            if (_fireEvent != null && InSharedRoom())
            {
                try
                {
                    // RaiseOthers keeps the sender from applying its own placement a second time.
                    // Reliable delivery matters because a lost event would leave clients with
                    // different pairs.
                    _fireEvent.RaiseEvent(BuildFirePayload(id, pos, rot), NetworkingEvents.RaiseOthers, SendOptions.SendReliable);
                }
                catch (Exception ex)
                {
                    // Only logged, because the local placement has already happened.
                    Log.LogWarning("[PortalRenderSpike] portal FIRE broadcast failed: " + ex.Message);
                }
            }
        }

        private void OnPortalFireEvent(ExitGames.Client.Photon.EventData data)
        {
            try
            {
                // The success line is logged only when the payload passes the magic check and is
                // applied; foreign events on this channel fall through silently.
                if (data.CustomData is object[] a && TryApplyRemoteFire(a))
                {
                    Log.LogInfo($"[PortalRenderSpike] MP: applied remote portal placement from sender {data.Sender}.");
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("[PortalRenderSpike] portal FIRE receive failed: " + ex.Message);
            }
        }

        private void BroadcastPortalClear()
        {
            if (_clearEvent != null && InSharedRoom())
            {
                try
                {
                    // The clear payload carries only the magic string, and the receiver checks
                    // just that.
                    _clearEvent.RaiseEvent(new object[] { MpMagic }, NetworkingEvents.RaiseOthers, SendOptions.SendReliable);
                }
                catch (Exception ex)
                {
                    Log.LogWarning("[PortalRenderSpike] portal CLEAR broadcast failed: " + ex.Message);
                }
            }
        }

        private void OnPortalClearEvent(ExitGames.Client.Photon.EventData data)
        {
            try
            {
                if (data.CustomData is object[] payload && payload.Length >= 1 && (payload[0] as string) == MpMagic)
                {
                    // Straddlers are cleared before the pair is destroyed, matching the order
                    // ApplyPortalPlacement uses before rebuilding.
                    DestroyStraddlers();
                    DestroyExistingPair();
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("[PortalRenderSpike] portal CLEAR receive failed: " + ex.Message);
            }
        }

        /// <summary>
        /// The swirl overlay shows only while a portal is unpaired. displayMask is 1 when linked
        /// and 0 otherwise, and each side's inactive colour (blue for A, orange for B) is set on
        /// every call.
        /// </summary>
        private void UpdatePortalActivationVisuals()
        {
            bool linked = portalA != null && portalB != null;
            if (portalA?.SwirlOverlay != null)
            {
                portalA.SwirlOverlay.SetActive(!linked);
            }
            if (portalB?.SwirlOverlay != null)
            {
                portalB.SwirlOverlay.SetActive(!linked);
            }
            if (linked)
            {
                // This is the cross-wire. CreatePortalAt starts each screen on its own render
                // texture, and here A's screen gets B's camera image and B's screen gets A's.
                portalA.ScreenRenderer.material.mainTexture = portalB.Texture;
                portalB.ScreenRenderer.material.mainTexture = portalA.Texture;
                Log.LogInfo($"[PortalRenderSpike] CROSS-WIRE: {portalA.Quad.name}.screen <- {portalB.Quad.name}_Camera.RT ('{portalB.Texture.name}'); {portalB.Quad.name}.screen <- {portalA.Quad.name}_Camera.RT ('{portalA.Texture.name}').");
            }
            if (portalA != null)
            {
                portalA.ScreenRenderer.material.SetInt("displayMask", linked ? 1 : 0);
                portalA.ScreenRenderer.material.SetColor("_InactiveColour", new Color(0.15f, 0.45f, 1f, 1f));
            }
            if (portalB != null)
            {
                portalB.ScreenRenderer.material.SetInt("displayMask", linked ? 1 : 0);
                portalB.ScreenRenderer.material.SetColor("_InactiveColour", new Color(1f, 0.55f, 0.1f, 1f));
            }
        }

        /// <summary>
        /// A running self-test is stopped before a new one starts, so only one is in flight and the
        /// handle always refers to the current run.
        /// </summary>
        private void ArmLinkSelfTest()
        {
            if (portalA != null && portalB != null)
            {
                if (linkSelfTestRoutine != null)
                {
                    StopCoroutine(linkSelfTestRoutine);
                }
                linkSelfTestRoutine = StartCoroutine(LinkSelfTestCoroutine());
            }
        }

        /// <summary>
        /// Does nothing unless _devMode is set. It waits 2 s after linking, and cameraDumpDone
        /// limits the camera component dump to once for the plugin's lifetime.
        /// </summary>
        private System.Collections.IEnumerator LinkSelfTestCoroutine()
        {
            if (!_devMode)
            {
                yield break;
            }
            yield return new WaitForSeconds(2f);
            Camera playerCam = FindPlayerCamera();
            if (!cameraDumpDone && playerCam != null)
            {
                cameraDumpDone = true;
                Component[] components = playerCam.gameObject.GetComponents<Component>();
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                foreach (Component component in components)
                {
                    sb.Append((component != null) ? component.GetType().Name : "null").Append(", ");
                }
                Log.LogInfo($"[PortalRenderSpike] CAMERA-DUMP: name='{playerCam.gameObject.name}' tag='{playerCam.gameObject.tag}' clearFlags={playerCam.clearFlags} cullingMask=0x{playerCam.cullingMask:X} targetTexture={((playerCam.targetTexture != null) ? $"'{playerCam.targetTexture.name}' {playerCam.targetTexture.width}x{playerCam.targetTexture.height}" : "none (renders to screen)")} fov={playerCam.fieldOfView:F1} near={playerCam.nearClipPlane:F3} far={playerCam.farClipPlane:F0} allowHDR={playerCam.allowHDR} components=[{sb}]");
            }
            SelfTestPortal(portalA, "A", playerCam);
            SelfTestPortal(portalB, "B", playerCam);
            // The handle is cleared at the end so ArmLinkSelfTest does not stop a finished
            // coroutine.
            linkSelfTestRoutine = null;
        }

        /// <summary>
        /// Forces one render of this link's camera and samples the middle of its texture to
        /// classify the output. Any exception is logged as a failed test instead of escaping into
        /// the coroutine.
        /// </summary>
        private void SelfTestPortal(PortalLink link, string label, Camera playerCam)
        {
            if (link == null)
            {
                return;
            }
            try
            {
                if (playerCam != null && portalA != null && portalB != null)
                {
                    // The partner is chosen from the label, so "A" pairs with portalB and any
                    // other label with portalA.
                    PortalLink partner = ((label == "A") ? portalB : portalA);
                    GetCameraRenderPose(playerCam, out var pos, out var rot);
                    // ComputeMirroredPose takes the player's render pose, then the partner quad's
                    // pose, then this link's quad pose. Its output places this link's camera,
                    // whose image appears on the partner's screen.
                    ComputeMirroredPose(pos, rot, partner.Quad.position, partner.Quad.rotation, link.Quad.position, link.Quad.rotation, out var outPos, out var outRot);
                    link.PortalCam.transform.SetPositionAndRotation(outPos, outRot);
                    // The reset comes first because a camera holding a custom projection matrix
                    // ignores later field-of-view changes.
                    link.PortalCam.ResetProjectionMatrix();
                    link.PortalCam.fieldOfView = playerCam.fieldOfView;
                    link.PortalCam.aspect = playerCam.aspect;
                    link.PortalCam.nearClipPlane = playerCam.nearClipPlane;
                }
                // Render() draws even though the camera is disabled. ReadPixels reads from
                // RenderTexture.active, so the previous active target is saved and restored around
                // the read.
                link.PortalCam.Render();
                RenderTexture active = RenderTexture.active;
                RenderTexture.active = link.Texture;
                // Takes a 16×16 block centred on the texture. For example, at a 960×540 texture
                // the block starts at (472, 262).
                int x = Mathf.Max(0, link.Texture.width / 2 - 8);
                int y = Mathf.Max(0, link.Texture.height / 2 - 8);
                Texture2D readback = new Texture2D(16, 16, TextureFormat.RGB24, false);
                readback.ReadPixels(new Rect(x, y, 16f, 16f), 0, 0);
                readback.Apply();
                RenderTexture.active = active;
                Color32[] pixels = readback.GetPixels32();
                byte minLum = byte.MaxValue;
                byte maxLum = 0;
                long sum = 0L;
                foreach (Color32 color in pixels)
                {
                    // Luminance is the plain mean of r, g and b, giving a value from 0 to 255.
                    byte lum = (byte)((color.r + color.g + color.b) / 3);
                    if (lum < minLum)
                    {
                        minLum = lum;
                    }
                    if (lum > maxLum)
                    {
                        maxLum = lum;
                    }
                    sum += lum;
                }
                UnityEngine.Object.Destroy(readback);
                float avg = (float)sum / pixels.Length;
                // A spread over 8 counts as rendered. Otherwise a maximum of 12 or below counts as
                // black, and anything brighter counts as clear colour only. For example, min 3 and
                // max 10 give a spread of 7 and a max of 10, which reads as UNIFORM BLACK.
                string result = ((maxLum - minLum > 8) ? "NON-UNIFORM (RENDERED - real pixels; if it still looks black in-game the issue is brightness/post, not a dead RT)" : ((maxLum <= 12) ? "UNIFORM BLACK (dead or seeing nothing - check cullingMask/transform/renderCount)" : "UNIFORM NON-BLACK (clear colour only - camera renders but sees no geometry)"));
                Log.LogInfo($"[PortalRenderSpike] SELF-TEST portal {label}: normal-path renderCount={link.RenderCount}, forced-render readback 16x16 center: min={minLum} max={maxLum} avg={avg:F1} -> {result}. NOTE cross-wiring: this RT is rendered by portal {label}'s camera and DISPLAYS ON THE PARTNER portal's screen (Lague convention). renderCount stays 0 while the partner's quad is never on-screen - that is the visibility cull working, not a dead driver. Driver=manual Camera.Render() from Update (Built-in RP - no SRP assemblies in REPO_Data/Managed).");
            }
            catch (Exception ex)
            {
                Log.LogError($"[PortalRenderSpike] SELF-TEST portal {label} FAILED: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Requires a complete pair and a player rigidbody, then replaces any walk already running
        /// with a new one.
        /// </summary>
        private void StartSelfWalk()
        {
            if (portalA == null || portalB == null)
            {
                Log.LogWarning("[PortalRenderSpike] J pressed but no active portal pair - spawn one first (Shift+F3 showcase recommended for verification).");
                return;
            }
            PlayerController player = PlayerController.instance;
            if (player == null || player.rb == null)
            {
                Log.LogWarning("[PortalRenderSpike] J pressed but PlayerController.instance/rb is null - cannot self-walk.");
                return;
            }
            if (selfWalkRoutine != null)
            {
                StopCoroutine(selfWalkRoutine);
            }
            Log.LogInfo("SELF-WALK: driving player into portal A");
            selfWalkRoutine = StartCoroutine(SelfWalkCoroutine(player));
        }

        /// <summary>
        /// Each physics step, steers the player's horizontal velocity toward portal A until a
        /// teleport is seen, portal A disappears, or SelfWalkMaxSeconds passes.
        /// </summary>
        private System.Collections.IEnumerator SelfWalkCoroutine(PlayerController controller)
        {
            float startTime = Time.time;
            Rigidbody rb = controller.rb;
            while (Time.time - startTime < SelfWalkMaxSeconds)
            {
                // A cooldown that is still running is treated as proof that the teleport fired
                // during the walk.
                if (Time.time < teleportCooldownUntil)
                {
                    Log.LogInfo($"SELF-WALK: teleport fired after {Time.time - startTime:F2}s - player is now at {controller.transform.position} (past portal B; see the Teleport log line above for the full delta).");
                    selfWalkRoutine = null;
                    yield break;
                }
                if (portalA == null)
                {
                    Log.LogWarning("SELF-WALK: portal A vanished mid-walk (re-fired/despawned?) - stopping.");
                    selfWalkRoutine = null;
                    yield break;
                }
                Vector3 toPortal = portalA.Quad.position - controller.transform.position;
                toPortal.y = 0f;
                // Below 1 cm of horizontal distance, the speed is left alone so a zero vector is
                // never normalised.
                if (toPortal.sqrMagnitude > 0.0001f)
                {
                    Vector3 walkVelocity = toPortal.normalized * SelfWalkSpeed;
                    // Only x and z are driven; the rigidbody's own y velocity is kept, so gravity
                    // and steps still act.
                    rb.velocity = new Vector3(walkVelocity.x, rb.velocity.y, walkVelocity.z);
                }
                // Yielding on the fixed step keeps the velocity writes in line with physics
                // updates.
                yield return new WaitForFixedUpdate();
            }
            // A distance of -1 in the timeout message means portal A no longer exists.
            float distance = ((portalA != null) ? Vector3.Distance(controller.transform.position, portalA.Quad.position) : (-1f));
            Log.LogWarning($"SELF-WALK: TIMED OUT after {SelfWalkMaxSeconds:F0}s without a teleport - player at {controller.transform.position}, {distance:F2}m from portal A. Something blocked the path or the crossing check didn't trigger; this is a real verification signal, not noise.");
            selfWalkRoutine = null;
        }

        /// <summary>
        /// Tries forward, right, left, then back, and returns the first hit within
        /// WallSearchDistance. That is the first direction that hits, not the closest wall.
        /// </summary>
        private bool FindNearestWall(Vector3 origin, Transform reference, out RaycastHit hit)
        {
            Vector3[] directions = new[]
            {
                reference.forward,
                reference.right,
                -reference.right,
                -reference.forward
            };
            foreach (Vector3 direction in directions)
            {
                if (UnityEngine.Physics.Raycast(origin, direction, out hit, WallSearchDistance))
                {
                    return true;
                }
            }
            hit = default(RaycastHit);
            return false;
        }

        private static Quaternion PortalRotationForNormal(Vector3 normal)
        {
            // LookRotation points the portal's +Z along the normal. On near-horizontal surfaces,
            // where |dot| > 0.95 (about 18° from vertical), world up nearly parallels the normal,
            // so world forward becomes the up hint.
            Vector3 upwards = ((Mathf.Abs(Vector3.Dot(normal, Vector3.up)) > 0.95f) ? Vector3.forward : Vector3.up);
            return Quaternion.LookRotation(normal, upwards);
        }

        /// <summary>
        /// Builds the same pose FirePortal computes and keeps the hit's own collider as the wall.
        /// </summary>
        private PortalLink CreatePortal(string name, RaycastHit wallHit)
        {
            Vector3 pos = wallHit.point + wallHit.normal * InsetFromWall;
            Quaternion rot = PortalRotationForNormal(wallHit.normal);
            return CreatePortalAt(name, pos, rot, wallHit.collider);
        }

        /// <summary>
        /// Builds one portal: a collider-less quad scaled to PortalWidth × PortalHeight, an
        /// unparented glow rim, a hidden swirl child, and a disabled child camera that renders into
        /// its own texture. The result ties them together as a PortalLink.
        /// </summary>
        private PortalLink CreatePortalAt(string name, Vector3 pos, Quaternion rot, Collider wallCollider = null)
        {
            GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            quad.name = name;
            Collider quadCollider = quad.GetComponent<Collider>();
            if (quadCollider != null)
            {
                UnityEngine.Object.Destroy(quadCollider);
            }
            quad.transform.SetPositionAndRotation(pos, rot);
            quad.transform.localScale = new Vector3(PortalWidth, PortalHeight, 1f);
            MeshFilter meshFilter = quad.GetComponent<MeshFilter>();
            if (meshFilter != null)
            {
                // The ellipse mesh has radius 0.5 in local units, so the quad scale stretches it
                // to exactly width by height.
                meshFilter.mesh = MakePortalEllipseMesh(48);
            }
            GameObject rim = BuildPortalGlowRim(name, pos, rot);
            GameObject swirlOverlay = BuildSwirlOverlay(name, quad.transform);
            GameObject camObject = new GameObject(name + "_Camera");
            camObject.transform.SetParent(quad.transform, false);
            Camera cam = camObject.AddComponent<Camera>();
            Camera playerCam = FindPlayerCamera();
            if (playerCam != null)
            {
                // CopyFrom brings over the player camera's settings, including its culling mask.
                // The player-visual layers are then added so avatars show through the portal.
                cam.CopyFrom(playerCam);
                TryClonePostProcessLayer(playerCam, cam);
                string[] layerNames = { "PlayerVisualsLocal", "PlayerVisuals" };
                foreach (string layerName in layerNames)
                {
                    int layer = LayerMask.NameToLayer(layerName);
                    if (layer >= 0)
                    {
                        cam.cullingMask |= 1 << layer;
                    }
                }
                // The copied mask includes the view model's layer, which the player camera renders;
                // the portal views leave it out, as EnsureViewmodel does for portals it finds.
                if (_viewmodel != null && _viewmodelLayer > 0)
                {
                    cam.cullingMask &= ~(1 << _viewmodelLayer);
                }
                LogPlayerAvatarRenderers();
            }
            else
            {
                Log.LogWarning("[PortalRenderSpike] " + name + ": no player camera available at creation - portal camera keeps Unity defaults (through-view will render WITHOUT REPO's post-processing and may look near-black).");
            }
            // The camera is disabled so Unity never renders it on its own; it draws only when
            // Render() is called on it.
            cam.enabled = false;
            // The texture is the screen size divided by _renderDownscale, with a minimum of 2. For
            // example, 1920×1080 at a downscale of 2 gives 960×540, with a 16-bit depth buffer.
            int width = Mathf.Max(2, Screen.width / _renderDownscale);
            int height = Mathf.Max(2, Screen.height / _renderDownscale);
            RenderTexture renderTexture = new RenderTexture(width, height, 16);
            renderTexture.name = name + "_RT";
            cam.targetTexture = renderTexture;
            cam.rect = new Rect(0f, 0f, 1f, 1f);
            // Applied after CopyFrom, so the portal camera's far plane differs from the player's.
            cam.farClipPlane = PortalCamFarPlane;
            Material material = new Material(FindPortalShader());
            material.mainTexture = renderTexture;
            material.SetInt("displayMask", 1);
            MeshRenderer screenRenderer = quad.GetComponent<MeshRenderer>();
            screenRenderer.material = material;
            return new PortalLink
            {
                Quad = quad.transform,
                PortalCam = cam,
                Texture = renderTexture,
                ScreenRenderer = screenRenderer,
                Hit = wallCollider,
                Rim = rim,
                SwirlOverlay = swirlOverlay,
                SwirlMat = swirlOverlay.GetComponent<MeshRenderer>()?.sharedMaterial
            };
        }

        /// <summary>
        /// Builds the texture once and caches it in a static field. The pattern is diagonal sine
        /// stripes, three periods across u and slanted by v, whose brightness ramps up with v until
        /// about v = 0.87. At u = 0 and v = 0 the intensity is 0 and alpha sits at its floor of
        /// 0.3.
        /// </summary>
        private static Texture2D GetSwirlTexture()
        {
            if (_swirlTex != null)
            {
                return _swirlTex;
            }
            Texture2D texture = new Texture2D(256, 256, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Repeat
            };
            Color[] pixels = new Color[65536];
            for (int row = 0; row < 256; row++)
            {
                for (int col = 0; col < 256; col++)
                {
                    float u = col / 256f;
                    float v = row / 256f;
                    float intensity = (Mathf.Sin(u * Mathf.PI * 2f * 3f + v * 9f) * 0.5f + 0.5f) * Mathf.Clamp01(v * 1.15f);
                    // The row * 256 + col indexing matches the row-by-row order that SetPixels
                    // expects.
                    pixels[row * 256 + col] = new Color(intensity, intensity, intensity, Mathf.Clamp01(0.3f + 0.7f * intensity));
                }
            }
            texture.SetPixels(pixels);
            texture.Apply();
            _swirlTex = texture;
            return texture;
        }

        private GameObject BuildSwirlOverlay(string name, Transform quad)
        {
            GameObject swirl = new GameObject(name + "_Swirl");
            swirl.transform.SetParent(quad, false);
            // The small local Z offset keeps the overlay from z-fighting with the screen. The
            // quad's Z scale is 1, so the offset is 0.005 in world units too.
            swirl.transform.localPosition = new Vector3(0f, 0f, 0.005f);
            swirl.AddComponent<MeshFilter>().mesh = MakePortalEllipseMesh(48);
            MeshRenderer meshRenderer = swirl.AddComponent<MeshRenderer>();
            meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
            meshRenderer.receiveShadows = false;
            // A name containing "_A" gives blue and any other name gives orange, which matches the
            // names ApplyPortalPlacement passes in.
            Color color = (name.Contains("_A") ? new Color(0.15f, 0.5f, 1f, 0.9f) : new Color(1f, 0.45f, 0.08f, 0.9f));
            Shader shader = (Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Transparent")) ?? Shader.Find("Unlit/Color");
            if (shader != null)
            {
                meshRenderer.material = new Material(shader)
                {
                    color = color
                };
            }
            else
            {
                // With none of the three shaders available, the overlay stays but never draws.
                meshRenderer.enabled = false;
            }
            // Starts hidden; UpdatePortalActivationVisuals shows it while the portal is unpaired.
            swirl.SetActive(false);
            return swirl;
        }

        /// <summary>
        /// Builds a triangle fan: a centre vertex plus seg + 1 rim vertices, where the first and
        /// last rim vertex coincide so u runs cleanly from 0 to 1. For seg = 48 that makes 50
        /// vertices, 48 triangles and 144 indices.
        /// </summary>
        private static Mesh MakePortalEllipseMesh(int seg)
        {
            List<Vector3> vertices = new List<Vector3> { Vector3.zero };
            List<Vector2> uvs = new List<Vector2> { new Vector2(0f, 0f) };
            for (int i = 0; i <= seg; i++)
            {
                float t = (float)i / seg;
                float angle = t * Mathf.PI * 2f;
                vertices.Add(new Vector3(Mathf.Cos(angle) * 0.5f, Mathf.Sin(angle) * 0.5f, 0f));
                uvs.Add(new Vector2(t, 1f));
            }
            List<int> triangles = new List<int>();
            for (int j = 0; j < seg; j++)
            {
                triangles.Add(0);
                triangles.Add(j + 1);
                triangles.Add(j + 2);
            }
            Mesh mesh = new Mesh();
            mesh.name = "PortalEllipse";
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        private GameObject BuildPortalGlowRim(string name, Vector3 pos, Quaternion rot)
        {
            GameObject rim = new GameObject(name + "_RimGlow");
            // The rim is not parented to the quad. It is placed at the portal pose nudged 0.012
            // along the facing, so it must be removed separately through the link's Rim.
            rim.transform.SetPositionAndRotation(pos + rot * Vector3.forward * 0.012f, rot);
            rim.AddComponent<MeshFilter>().mesh = MakeRimRingMesh(48, 0.65f, 1.1f, 0.08f);
            MeshRenderer meshRenderer = rim.AddComponent<MeshRenderer>();
            meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
            meshRenderer.receiveShadows = false;
            Color color = (name.Contains("_A") ? new Color(0.15f, 0.55f, 1f) : new Color(1f, 0.5f, 0.08f));
            string[] shaderNames = { "Sprites/Default", "Unlit/Transparent", "Unlit/Color", "Particles/Standard Unlit" };
            Shader shader = null;
            string shaderName = "NONE";
            // The first of the four shaders found is used. If none is found, the renderer is
            // disabled and the log shows NONE.
            foreach (string candidateName in shaderNames)
            {
                Shader candidate = Shader.Find(candidateName);
                if (candidate != null)
                {
                    shader = candidate;
                    shaderName = candidateName;
                    break;
                }
            }
            if (shader != null)
            {
                meshRenderer.material = new Material(shader)
                {
                    color = color
                };
            }
            else
            {
                meshRenderer.enabled = false;
            }
            Log.LogInfo($"[PortalRenderSpike] {name} glow rim: shader='{shaderName}' colour={color}.");
            return rim;
        }
    }
}
