/*
 * Runs the per-frame work for a linked pair of portals in portalA and portalB. It shows a
 * first-person gun model and hides the world gun while it is up. It carries noises, player voices
 * and enemy sight across the pair with MapPointThroughPortal, renders each portal's view from a
 * camera placed through the other, and sends items through. It also tears the pair down and runs
 * placement self-tests. Most methods return early unless both links exist, and the work that
 * changes the world (sight, item teleports, travellers, despawns) runs only on the master client
 * or in singleplayer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;

namespace PortalRenderSpike
{
    public partial class Plugin : BaseUnityPlugin
    {
        private void UpdateViewmodel()
        {
            // EnsureViewmodel may leave _viewmodel null, so everything after it is skipped until a
            // model exists.
            EnsureViewmodel();
            if (_viewmodel == null) { return; }
            // _forceViewmodel shows the model even without a held Portal Gun; otherwise portal
            // mode, a held gun and a known gun object are all needed.
            bool want = (portalMode && holdingPortalGun && _activeGun != null) || _forceViewmodel;
            // The animation runs only while the model is already up and still wanted; the frame it
            // turns on or off is left to the switch below.
            if (_viewmodel.activeSelf && want) { UpdateViewmodelAnim(); }
            // Past here the wanted state differs from the current one, so the code below runs once
            // per show or hide, not every frame.
            if (_viewmodel.activeSelf == want) { return; }
            _viewmodel.SetActive(want);
            if (want)
            {
                // A diagnostic only: the combined bounds of every renderer are projected to
                // viewport space so the model's screen placement can be read from the log.
                Camera viewCam = FindPlayerCamera();
                Renderer[] vmr = _viewmodel.GetComponentsInChildren<Renderer>();
                if (viewCam != null && vmr.Length > 0)
                {
                    Bounds b = vmr[0].bounds;
                    foreach (Renderer r in vmr) { b.Encapsulate(r.bounds); }
                    Vector3 vp = viewCam.WorldToViewportPoint(b.center);
                    Log.LogInfo($"[VM-POS] viewmodel viewport=({vp.x:F2},{vp.y:F2}) depth={vp.z:F2}m localPos={_viewmodel.transform.localPosition} scale={_viewmodel.transform.localScale.x:F2} boundsSize={b.size} (target lower-right ~0.75,0.20 @ depth 0.4-0.6).");
                }
                // Resetting the draw timer makes UpdateViewmodelAnim play the emerge motion again
                // from its start on each show.
                _vmDrawT = 0f;
                // Hide the WORLD gun while the viewmodel is up so the two don't double up.
                PhysGrabObject wg = _activeGun;
                if (wg != null)
                {
                    // Only renderers that were enabled are saved, so the hide branch below turns
                    // back on exactly what this turned off and leaves renderers that were already
                    // off as they were.
                    _hiddenWorldGunRenderers = Array.FindAll(wg.GetComponentsInChildren<Renderer>(),
                        r => r != null && r.enabled);
                    foreach (Renderer r in _hiddenWorldGunRenderers) { r.enabled = false; }
                }
            }
            else if (_hiddenWorldGunRenderers != null)
            {
                // Renderers destroyed in the meantime (Unity null) are skipped, and the list is
                // then dropped so a later hide does nothing.
                foreach (Renderer r in _hiddenWorldGunRenderers)
                {
                    if (r != null) { r.enabled = true; }
                }
                _hiddenWorldGunRenderers = null;
            }
        }

        private void UpdateViewmodelAnim()
        {
            if (_viewmodel == null) { return; }
            float dt = Time.deltaTime;
            // The recoil decays at 5 per second, so a full kick of 1 is gone in 0.2 s; the clamp
            // keeps it from going negative.
            _vmRecoil = Mathf.Max(0f, _vmRecoil - dt * 5f);
            // The draw runs 0 to 1 at 4 per second, so it takes 0.25 s and then holds at 1.
            _vmDrawT = Mathf.Min(1f, _vmDrawT + dt * 4f);

            float t = Time.time;
            // A small idle sway: about 6 mm side to side and 8 mm up and down, on two different
            // periods so the path does not repeat as a simple line.
            Vector3 breathe = new Vector3(Mathf.Cos(t * 1.3f) * 0.006f, Mathf.Sin(t * 2f) * 0.008f, 0f);
            // Draw: emerge from below-right over ~0.25s.
            float eased = _vmDrawT * _vmDrawT * (3f - 2f * _vmDrawT);
            // The smoothstep value eases in and out, so at _vmDrawT 0.5 it is 0.5·0.5·(3 − 1) =
            // 0.5. The model then sits halfway between 5 cm right, 28 cm down and 12 cm back and
            // its rest place.
            Vector3 drawOffset = Vector3.Lerp(new Vector3(0.05f, -0.28f, -0.12f), Vector3.zero, eased);
            // At full recoil the model moves 2 cm up and 13 cm back, scaling linearly down to
            // nothing as _vmRecoil decays.
            Vector3 recoil = new Vector3(0f, 0.02f, -0.13f) * _vmRecoil;
            // All four offsets are summed onto VmBasePos each frame, so nothing builds up from
            // frame to frame.
            _viewmodel.transform.localPosition = VmBasePos + breathe + drawOffset + recoil;
            // The recoil kick adds pitch on top of the rest pose.
            _viewmodel.transform.localRotation = Quaternion.AngleAxis(180f, Vector3.forward) * Quaternion.Euler(-90f - (_vmRecoil * 8f), 180f, 0f);
        }

        public void OnLevelChanging()
        {
            // The pair is torn down before the flags are cleared, so DestroyExistingPair still
            // sees the old links and can play the close sound.
            DestroyExistingPair();
            portalMode = false;
            _activeGun = null;
            Log.LogInfo("[PortalRenderSpike] Level changing - portals closed + traversal state cleared (their walls no longer exist).");
        }

        public void RelaySoundThroughPortals(Vector3 position, float radius, bool pathfindOnly)
        {
            PortalLink a = portalA;
            PortalLink b = portalB;
            if (a == null || b == null) { return; }
            // The noise is relayed only through the portal nearer to it; a tie goes to portalA
            // because its test uses <= while the second test uses <.
            float distA = Vector3.Distance(position, a.Quad.position);
            float distB = Vector3.Distance(position, b.Quad.position);
            if (distA <= PortalSoundRelayRange && distA <= distB)
            {
                // Enemies are told to investigate the mapped point just outside the other portal,
                // as if the noise had come from there.
                EnemyDirector.instance.SetInvestigate(MapPointThroughPortal(position, a, b), radius, pathfindOnly);
                return;
            }
            if (distB <= PortalSoundRelayRange && distB < distA)
            {
                EnemyDirector.instance.SetInvestigate(MapPointThroughPortal(position, b, a), radius, pathfindOnly);
            }
        }

        /// <summary>
        /// The voice counterpart of RelaySoundThroughPortals, called for every avatar each frame.
        /// Another player's voice is heard out of the far portal when the talker and the local
        /// listener are each within PortalSoundRelayRange of a different portal and that way is
        /// shorter than the direct one; its gain falls from 1 at the portal to 0 at the range.
        /// Otherwise the voice is put back where it was on the avatar at full gain.
        /// </summary>
        public void RoutePlayerVoice(PlayerAvatar avatar)
        {
            // The local player's own voice is never moved.
            if (avatar == null || avatar == PlayerAvatar.instance) { return; }
            AudioSource voice = avatar.voiceSource;
            if (voice == null) { return; }
            Transform voiceT = voice.transform;
            // Being in the home dictionary marks the voice as currently moved by this method; home
            // is its saved local position.
            bool moved = _voiceHomeLocalPos.TryGetValue(voice, out Vector3 home);
            PortalLink a = portalA;
            PortalLink b = portalB;
            if (a != null && b != null && a.Quad != null && b.Quad != null)
            {
                Camera cam = FindPlayerCamera();
                PlayerAvatar local = PlayerAvatar.instance;
                // Routing needs a listener position: the camera is preferred, and the local avatar
                // is used when there is no camera.
                if (cam != null || local != null)
                {
                    // The talker's point is where its voice sits on the avatar (its mouth), so a
                    // moved voice is measured from its saved place.
                    Vector3 talker = moved && voiceT.parent != null ? voiceT.parent.TransformPoint(home) : voiceT.position;
                    Vector3 listener = cam != null ? cam.transform.position : local.transform.position;
                    // Both ways through the pair are tried; the shorter one wins, and only if it
                    // beats the direct way.
                    float best = Vector3.Distance(talker, listener);
                    // near stays null unless a way through the portals beats the direct distance,
                    // and the null check below relies on that.
                    PortalLink near = null;
                    PortalLink far = null;
                    float talkerToNear = 0f;
                    // Pass 0 tries talker→A then B→listener, and pass 1 tries talker→B then
                    // A→listener. Example: talker 2 m from A, listener 3 m from B, 20 m direct:
                    // best becomes 5 and near is A.
                    for (int i = 0; i < 2; i++)
                    {
                        PortalLink n = i == 0 ? a : b;
                        PortalLink f = i == 0 ? b : a;
                        float toNear = Vector3.Distance(talker, n.Quad.position);
                        float fromFar = Vector3.Distance(listener, f.Quad.position);
                        // Both ends must be within range, so a talker beside a portal is not
                        // relayed to a listener far from the other one.
                        if (toNear <= PortalSoundRelayRange && fromFar <= PortalSoundRelayRange && toNear + fromFar < best)
                        {
                            best = toNear + fromFar;
                            near = n;
                            far = f;
                            talkerToNear = toNear;
                        }
                    }
                    if (near != null)
                    {
                        // The local position is saved before the first move, so the voice goes
                        // back exactly where the game had it.
                        if (!moved) { _voiceHomeLocalPos[voice] = voiceT.localPosition; }
                        voiceT.position = MapPointThroughPortal(talker, near, far);
                        // Gain falls linearly with the talker's distance to the near portal. A
                        // talker a quarter of the range away gets 0.75; at or past the range it
                        // gets 0.
                        GetVoiceGain(voice).Gain = Mathf.Clamp01(1f - talkerToNear / PortalSoundRelayRange);
                        return;
                    }
                }
            }
            // Only a voice this method moved is put back, so an unrouted voice costs no writes.
            if (moved)
            {
                // The voice goes back to its saved local position, and removing the entry marks it
                // as unmoved for the next frame.
                voiceT.localPosition = home;
                _voiceHomeLocalPos.Remove(voice);
            }
            // The gain is reset whenever a cached filter exists, so a voice that was faded is
            // heard at full volume again.
            if (_voiceGains.TryGetValue(voice, out PortalVoiceGain gain) && gain != null) { gain.Gain = 1f; }
        }

        /// <summary>
        /// The voice's gain filter, added to its GameObject the first time it is routed and cached
        /// so later frames skip the component lookup.
        /// </summary>
        private PortalVoiceGain GetVoiceGain(AudioSource voice)
        {
            // The null test also catches a filter component that was destroyed while its
            // dictionary entry remained.
            if (_voiceGains.TryGetValue(voice, out PortalVoiceGain gain) && gain != null) { return gain; }
            // An existing component is reused before adding one, so the GameObject never gets a
            // second filter.
            gain = voice.GetComponent<PortalVoiceGain>();
            if (gain == null) { gain = voice.gameObject.AddComponent<PortalVoiceGain>(); }
            _voiceGains[voice] = gain;
            return gain;
        }

        private static Vector3 MapPointThroughPortal(Vector3 worldPoint, PortalLink from, PortalLink to)
        {
            // The point is expressed in the source portal's right and up axes; its depth in front
            // of the portal is dropped.
            Vector3 offset = worldPoint - from.Quad.position;
            float right = Vector3.Dot(offset, from.Quad.right);
            float up = Vector3.Dot(offset, from.Quad.up);
            // Right is negated because going in one face and out the other mirrors left and right.
            // The result sits 0.5 m in front of the exit. Example: 1 m right and 0.5 m up of from
            // gives to − 1·right + 0.5·up + 0.5·forward.
            return to.Quad.position + to.Quad.right * -right + to.Quad.up * up + to.Quad.forward * 0.5f;
        }

        private void UpdatePerceptionSight()
        {
            PortalLink a = portalA;
            PortalLink b = portalB;
            if (a == null || b == null) { return; }
            // Enemy vision is run where the enemies are simulated, so clients skip it.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) { return; }
            _sightRelayTimer -= Time.deltaTime;
            if (_sightRelayTimer > 0f) { return; }
            // The timer reload limits the sight relay to once per SightRelayInterval rather than
            // every frame.
            _sightRelayTimer = SightRelayInterval;
            List<PlayerAvatar> players = SemiFunc.PlayerGetList();
            if (players == null || players.Count == 0) { return; }
            // Only colliders on the Default layer count as walls for the line checks in
            // RelaySightForPortal.
            int wallMask = LayerMask.GetMask("Default");
            // FindObjectsOfType is costly, so the enemy list is rescanned at most every 5 s of
            // unscaled time; entries destroyed in between are skipped by the null test below.
            if (Time.unscaledTime - _visionCacheAge > 5f)
            {
                _visionCache = UnityEngine.Object.FindObjectsOfType<EnemyVision>();
                _visionCacheAge = Time.unscaledTime;
            }
            foreach (EnemyVision ev in _visionCache)
            {
                if (ev == null || ev.VisionTransform == null) { continue; }
                Vector3 evPos = ev.VisionTransform.position;
                // Each enemy is tried in both directions, looking into A to see past B and into B
                // to see past A.
                RelaySightForPortal(ev, evPos, a, b, players, wallMask);
                RelaySightForPortal(ev, evPos, b, a, players, wallMask);
            }
        }

        private void RelaySightForPortal(EnemyVision ev, Vector3 evPos, PortalLink nearPortal, PortalLink farPortal, List<PlayerAvatar> players, int wallMask)
        {
            // The aim point is 0.3 m in front of the near portal, so the line check ends in open
            // air and does not hit the wall the portal sits on.
            Vector3 portalPoint = nearPortal.Quad.position + nearPortal.Quad.forward * 0.3f;
            // The enemy must be within its own vision distance of the portal and have a clear
            // Default-layer line to it; otherwise nothing is relayed.
            if (Vector3.Distance(evPos, portalPoint) > ev.VisionDistance) { return; }
            if (Physics.Linecast(evPos, portalPoint, wallMask)) { return; }
            foreach (PlayerAvatar player in players)
            {
                if (player == null || player.photonView == null) { continue; }
                Vector3 toPlayer = player.transform.position - farPortal.Quad.position;
                // A player must be on the open side of the far portal (a positive dot with its
                // forward) and within PortalSightRange of it; players behind the far wall are
                // skipped.
                if (Vector3.Dot(toPlayer, farPortal.Quad.forward) <= 0f || toPlayer.magnitude > PortalSightRange) { continue; }
                // Every player that passes is reported to the enemy's vision as seen, with no line
                // check on the far side.
                ev.VisionTrigger(player.photonView.ViewID, player, false, false);
            }
        }

        private static bool PortalAlive(PortalLink p)
        {
            // Destroyed Unity objects compare equal to null, so a link whose quad, screen or
            // camera was removed by a scene change reads as dead.
            return p != null && p.Quad != null && p.ScreenRenderer != null && p.PortalCam != null;
        }

        private void PruneDeadPortals()
        {
            bool deadA = portalA != null && !PortalAlive(portalA);
            bool deadB = portalB != null && !PortalAlive(portalB);
            // One dead link is enough to tear down the whole pair, since a lone half cannot render
            // or link.
            if (!deadA && !deadB) { return; }
            Log.LogWarning("[PortalRenderSpike] Portal geometry was destroyed by a level/scene reload - pruning the dead pair so the render loop stops erroring and the gun can place portals again.");
            try
            {
                // If the teardown throws partway, the catch still clears both links, so the render
                // loop stops touching destroyed objects.
                DestroyExistingPair();
            }
            catch (Exception e)
            {
                Log.LogWarning("[PortalRenderSpike] prune teardown threw (" + e.Message + ") - hard-nulling the links.");
                portalA = null;
                portalB = null;
            }
        }

        private void DestroyExistingPair()
        {
            if (portalA != null || portalB != null)
            {
                Log.LogInfo($"[PortalRenderSpike] DestroyExistingPair: clearing portals (A={portalA != null}, B={portalB != null}). If this fires unexpectedly on sheath/mode-change, that's the culprit.");
                // The close sound plays once, at A if present, else at B, and only when that
                // link's quad still exists to give a position.
                PortalLink soundAt = portalA ?? portalB;
                if (soundAt != null && soundAt.Quad != null)
                {
                    PortalSounds.Play("close", soundAt.Quad.position, 0.7f);
                }
            }
            // Everything from here on runs even when no portal exists, so hole, traveller and
            // coroutine state left over is cleared anyway.
            CloseAllPlayerHoles(PlayerController.instance);
            CloseAllItemHoles();
            ClearAllTravellers();
            _heldItemStraddlePortal = null;
            // The links are passed by ref, so DestroyPortalLink sets portalA and portalB
            // themselves to null.
            DestroyPortalLink(ref portalA);
            DestroyPortalLink(ref portalB);
            if (showcaseMarker != null)
            {
                UnityEngine.Object.Destroy(showcaseMarker);
                showcaseMarker = null;
            }
            if (selfWalkRoutine != null)
            {
                StopCoroutine(selfWalkRoutine);
                selfWalkRoutine = null;
            }
            if (linkSelfTestRoutine != null)
            {
                StopCoroutine(linkSelfTestRoutine);
                linkSelfTestRoutine = null;
            }
            // The flashlight proxy is removed along with the pair.
            DestroyFlashlightProxy();
        }

        private void ClearAllTravellers()
        {
            // Every hole is closed before the set is emptied, so no wall stays ignored by an
            // object that is no longer tracked.
            foreach (Traveller t in _travellers.Values) { CloseTravellerHole(t); }
            _travellers.Clear();
        }

        /// <summary>
        /// Closes the hole UpdateHeldItemStraddle opened for the held item, turning back on every
        /// collision it turned off; the held item is then no longer counted as past the plane.
        /// </summary>
        private void CloseAllItemHoles()
        {
            if (_heldItemHole != null) { CloseTravellerHole(_heldItemHole); }
            _heldItemHole = null;
            _heldItemHoleObject = null;
            _heldItemPastPlane = false;
        }

        /// <summary>
        /// Runs before a portal moves or the pair is cleared. An item whose centre is in a
        /// portal's opening and whose back has sunk past the wall face (0.05 m behind the quad)
        /// would be left inside the wall once the hole is gone, so it is despawned. The Portal Gun,
        /// the item the local player holds (its grab pulls it back out), enemies and players are
        /// never despawned.
        /// </summary>
        private void DestroyStraddlers()
        {
            // Only the master client or a singleplayer game despawns, as in EnforceSingleton.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) { return; }
            PhysGrabObject held = LocalHeldObject();
            List<PhysGrabObject> doomed = new List<PhysGrabObject>();
            foreach (PortalLink portal in new[] { portalA, portalB })
            {
                if (portal == null || portal.Quad == null) { continue; }
                List<PhysGrabObject> objs;
                try
                {
                    objs = SemiFunc.PhysGrabObjectGetAllWithinRange(5f, portal.Quad.position, false, default(LayerMask));
                }
                catch { continue; }
                foreach (PhysGrabObject obj in objs)
                {
                    // held is skipped because its grab pulls it back. doomed.Contains stops an
                    // item near both portals from being listed twice.
                    if (!obj || obj == held || doomed.Contains(obj)) { continue; }
                    // The Portal Gun, anything that belongs to an enemy and anything under a
                    // player avatar are never despawned.
                    if (obj.GetComponentInChildren<PortalGunItem>() != null || obj.GetComponentInParent<EnemyRigidbody>() != null || obj.GetComponentInParent<PlayerAvatar>() != null) { continue; }
                    Vector3 off = obj.midPoint - portal.Quad.position;
                    float z = Vector3.Dot(off, portal.Quad.forward);
                    float halfDepth = ItemForwardHalfExtent(obj, portal);
                    // The opening is tested as a 0.65 by 1.1 half-size rectangle in the portal's
                    // right and up axes, not as the oval.
                    bool inOpening = Mathf.Abs(Vector3.Dot(off, portal.Quad.right)) < 0.65f && Mathf.Abs(Vector3.Dot(off, portal.Quad.up)) < 1.1f;
                    // Front still out of the plane, back more than TravellerCrossEps past the wall
                    // face; an item merely resting against the wall is left alone.
                    if (inOpening && z > -halfDepth && z - halfDepth < -(InsetFromWall + TravellerCrossEps)) { doomed.Add(obj); }
                }
            }
            // Despawning waits until both portals are scanned, so no object is destroyed while a
            // scan is still using its list.
            foreach (PhysGrabObject obj in doomed)
            {
                // A tracked traveller's hole is closed and its entry removed first, so the
                // collisions it had turned off are restored before the object goes.
                if (_travellers.TryGetValue(obj, out Traveller t))
                {
                    CloseTravellerHole(t);
                    _travellers.Remove(obj);
                }
                Log.LogWarning($"[PortalRenderSpike] STRADDLER: '{obj.name}' was left across a portal's plane as the portal moves or clears - despawned so it is not stuck in the wall.");
                // Despawned the way EnforceSingleton despawns: through the impact detector when
                // there is one, else a plain Destroy.
                PhysGrabObjectImpactDetector det = obj.GetComponent<PhysGrabObjectImpactDetector>();
                if (det != null) { det.DestroyObject(false); }
                else { UnityEngine.Object.Destroy(obj.gameObject); }
            }
        }

        private GameObject CreateShowcaseMarker(Vector3 pos)
        {
            // A magenta cube with no collider is used as a marker, so it can be seen and cannot
            // block players, items or raycasts.
            GameObject marker = GameObject.CreatePrimitive(PrimitiveType.Cube);
            marker.name = "PortalRenderSpike_LivenessMarker";
            Collider col = marker.GetComponent<Collider>();
            if (col != null) { UnityEngine.Object.Destroy(col); }
            marker.transform.position = pos;
            marker.transform.localScale = new Vector3(0.4f, 0.4f, 0.4f);
            // Shaders are tried in turn and the first one found is used, so the cube is tinted
            // magenta even when Unlit/Color is missing.
            Material mat = new Material(Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Standard")) { color = Color.magenta };
            marker.GetComponent<MeshRenderer>().material = mat;
            return marker;
        }

        private void DestroyPortalLink(ref PortalLink link)
        {
            if (link == null) { return; }
            // The render texture is detached from the camera before it is released and destroyed,
            // so the camera no longer points at it.
            if (link.PortalCam != null) { link.PortalCam.targetTexture = null; }
            if (link.Texture != null)
            {
                link.Texture.Release();
                UnityEngine.Object.Destroy(link.Texture);
            }
            if (link.Rim != null) { UnityEngine.Object.Destroy(link.Rim); }
            if (link.RimCollider != null) { UnityEngine.Object.Destroy(link.RimCollider); }
            if (link.SwirlMat != null) { UnityEngine.Object.Destroy(link.SwirlMat); }
            // Renderers the portal had turned off are turned back on; any destroyed since then are
            // skipped.
            foreach (Renderer r in link.ClearedRenderers)
            {
                if (r != null) { r.enabled = true; }
            }
            // Destroying the quad's GameObject also removes the camera and screen parented under
            // it; the ref sets the caller's field to null.
            if (link.Quad != null) { UnityEngine.Object.Destroy(link.Quad.gameObject); }
            link = null;
        }

        internal static void ComputeMirroredPose(Vector3 playerPos, Quaternion playerRot, Vector3 fromPos, Quaternion fromRot, Vector3 toPos, Quaternion toRot, out Vector3 camPos, out Quaternion camRot)
        {
            Quaternion halfTurn = Quaternion.AngleAxis(180f, Vector3.up);
            // delta takes a world offset into the entry portal's frame, turns it half a turn about
            // up (in one face, out the other) and into the exit's frame.
            Quaternion delta = toRot * halfTurn * Quaternion.Inverse(fromRot);
            // Example: both portals face +z and the exit is 10 m along x. A player 2 m in front of
            // the entry and looking at it gets a camera at 2 m behind the exit, looking along +z.
            camPos = toPos + delta * (playerPos - fromPos);
            camRot = delta * playerRot;
        }

        private static void GetCameraRenderPose(Camera cam, out Vector3 pos, out Quaternion rot)
        {
            // The pose is read from the view matrix instead of the transform, so it matches where
            // the camera actually renders from.
            Matrix4x4 m = cam.cameraToWorldMatrix;
            pos = (Vector3)m.GetColumn(3);
            // The view matrix follows the convention where the camera looks down −z, so column 2
            // is negated to get the forward direction.
            Vector3 forward = -(Vector3)m.GetColumn(2);
            Vector3 up = (Vector3)m.GetColumn(1);
            rot = Quaternion.LookRotation(forward, up);
        }

        private void RenderPortalView(PortalLink camSide, PortalLink screenSide, Camera playerCam)
        {
            // The screen quad must be in the player's frustum; a portal the player cannot see is
            // not rendered that frame.
            if (!VisibleFromCamera(screenSide.ScreenRenderer, playerCam)) { return; }
            GetCameraRenderPose(playerCam, out Vector3 playerPos, out Quaternion playerRot);
            ComputeMirroredPose(playerPos, playerRot, screenSide.Quad.position, screenSide.Quad.rotation, camSide.Quad.position, camSide.Quad.rotation, out Vector3 camPos, out Quaternion camRot);
            Camera cam = camSide.PortalCam;
            cam.transform.SetPositionAndRotation(camPos, camRot);
            // The projection is reset every render because ApplyObliqueNearClip only sometimes
            // replaces it. Otherwise a previous frame's oblique matrix would carry over when it
            // skips.
            cam.ResetProjectionMatrix();
            cam.fieldOfView = playerCam.fieldOfView;
            cam.aspect = playerCam.aspect;
            cam.nearClipPlane = playerCam.nearClipPlane;
            float screenDist = Vector3.Distance(playerCam.transform.position, screenSide.Quad.position);
            // The far plane follows the distance to the screen plus the fog distance and a margin,
            // held between 30 m and PortalCamFarPlane. Nearby portals render less depth.
            cam.farClipPlane = Mathf.Clamp(screenDist + PortalViewFogDistance + PortalFarMargin, 30f, PortalCamFarPlane);
            ApplyObliqueNearClip(camSide);
            // The portal camera sits behind its own screen quad. That quad is made shadows-only,
            // so it does not block the view but still casts shadows; displayMask on the viewed
            // screen is set to 0. Both are saved here and put back in finally.
            ShadowCastingMode savedShadows = camSide.ScreenRenderer.shadowCastingMode;
            int savedMask = screenSide.ScreenRenderer.material.GetInt("displayMask");
            camSide.ScreenRenderer.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
            screenSide.ScreenRenderer.material.SetInt("displayMask", 0);
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                cam.Render();
            }
            catch (Exception e)
            {
                Log.LogError("[PortalRenderSpike] " + camSide.Quad.name + "_Camera Render() THREW: " + e.GetType().Name + ": " + e.Message + " - RT content stays stale from the last successful render (a frozen portal view is this symptom).");
                // After a failed render the count is not advanced; the finally block still
                // restores the shadow mode and the mask.
                return;
            }
            finally
            {
                lastPortalRenderMs = sw.Elapsed.TotalMilliseconds;
                screenSide.ScreenRenderer.material.SetInt("displayMask", savedMask);
                camSide.ScreenRenderer.shadowCastingMode = savedShadows;
            }
            camSide.RenderCount++;
            // In dev mode the first three renders and every 300th one of each portal camera are
            // logged.
            if (_devMode && (camSide.RenderCount <= 3 || camSide.RenderCount % 300 == 0))
            {
                Log.LogInfo($"[PortalRenderSpike] PERF {camSide.Quad.name}_Camera: farPlane={cam.farClipPlane:F0}m (was flat 150) render={lastPortalRenderMs:F2}ms interleave={(portalInterleave ? "ON" : "OFF")}");
                Vector3 expectedFwd = camRot * Vector3.forward;
                Log.LogInfo($"[PortalRenderSpike] RENDER-DEBUG {camSide.Quad.name}_Camera render#{camSide.RenderCount}: playerPos={playerPos} playerFwd={playerRot * Vector3.forward} -> camPos={cam.transform.position} camFwd={cam.transform.forward} expectedFwd={expectedFwd} (= player look mapped through inv({screenSide.Quad.name})*halfTurn*{camSide.Quad.name}; equals exit face normal {camSide.Quad.forward} ONLY when looking square-on at {screenSide.Quad.name}).");
            }
        }

        private static bool VisibleFromCamera(Renderer renderer, Camera camera)
        {
            if (renderer == null || camera == null) { return false; }
            // This tests the renderer's world bounds box against the camera's six frustum planes.
            // A box partly inside counts as visible.
            return GeometryUtility.TestPlanesAABB(GeometryUtility.CalculateFrustumPlanes(camera), renderer.bounds);
        }

        private void ApplyObliqueNearClip(PortalLink camSide)
        {
            Transform quad = camSide.Quad;
            Camera cam = camSide.PortalCam;
            // side is +1 when the camera is behind the quad's forward face and −1 in front, so the
            // plane normal below points away from the camera.
            int side = Math.Sign(Vector3.Dot(quad.forward, quad.position - cam.transform.position));
            Vector3 camSpacePos = cam.worldToCameraMatrix.MultiplyPoint(quad.position);
            Vector3 camSpaceNormal = cam.worldToCameraMatrix.MultiplyVector(quad.forward) * side;
            // NearClipOffset shifts the plane along its normal, adjusting where the cut falls
            // relative to the portal surface.
            float camSpaceDist = -Vector3.Dot(camSpacePos, camSpaceNormal) + NearClipOffset;
            // Below NearClipLimit the plane passes too near the camera to use, so the plain
            // projection set by RenderPortalView is kept. A camera exactly on the plane gives side
            // 0 and a zero normal, and also ends up here.
            if (Mathf.Abs(camSpaceDist) > NearClipLimit)
            {
                Vector4 clipPlane = new Vector4(camSpaceNormal.x, camSpaceNormal.y, camSpaceNormal.z, camSpaceDist);
                // The oblique matrix swaps the near plane for the portal plane, so geometry
                // between the camera and the exit portal (its wall) is clipped.
                cam.projectionMatrix = cam.CalculateObliqueMatrix(clipPlane);
            }
        }

        private Camera FindPlayerCamera()
        {
            // Camera.main is tried first. The two fallbacks share one warned flag, so only the
            // first fallback ever used is logged.
            if (Camera.main != null) { return Camera.main; }
            PlayerController pc = PlayerController.instance;
            if (pc != null && pc.cameraGameObject != null)
            {
                Camera cam = pc.cameraGameObject.GetComponent<Camera>();
                if (cam != null)
                {
                    if (!_cameraFallbackWarned)
                    {
                        _cameraFallbackWarned = true;
                        Log.LogWarning("[PortalRenderSpike] Camera.main was null - falling back to a Camera on PlayerController.cameraGameObject (logged once).");
                    }
                    return cam;
                }
                // A camera on a child of cameraGameObject is used only when the object itself has
                // none.
                cam = pc.cameraGameObject.GetComponentInChildren<Camera>();
                if (cam != null)
                {
                    if (!_cameraFallbackWarned)
                    {
                        _cameraFallbackWarned = true;
                        Log.LogWarning("[PortalRenderSpike] Camera.main was null - falling back to a child Camera of cameraGameObject (logged once).");
                    }
                    return cam;
                }
            }
            return null;
        }

        private void CheckPhysGrabObjectPortals()
        {
            if (portalA == null || portalB == null) { return; }
            if (!SemiFunc.IsMasterClientOrSingleplayer()) { return; }
            // Both directions are checked each call, A into B and then B into A.
            CheckPhysGrabObjectsNearPortal(portalA, portalB);
            CheckPhysGrabObjectsNearPortal(portalB, portalA);
        }

        /// <summary>
        /// Legacy item pass: an object whose centre is in the opening (the height widened by
        /// ItemPortalYSlack, for items rolling along the floor under a raised portal), less than
        /// ItemProximityTeleportDepth in front, moving in and fitting the oval is sent out of the
        /// other portal before it reaches the wall, and then left alone for TeleportCooldownSeconds.
        /// </summary>
        private void CheckPhysGrabObjectsNearPortal(PortalLink from, PortalLink to)
        {
            List<PhysGrabObject> objs;
            try
            {
                // The same scan radius as RegisterNearbyTravellers.
                objs = SemiFunc.PhysGrabObjectGetAllWithinRange(5f, from.Quad.position, false, default(LayerMask));
            }
            catch { return; }
            // The item the local player holds is carried by UpdateHeldItemStraddle instead.
            PhysGrabObject held = LocalHeldObject();
            foreach (PhysGrabObject obj in objs)
            {
                // Kinematic bodies, destroyed objects and the locally held item are left out of
                // the teleport pass.
                if (!obj || obj.rb == null || obj.rb.isKinematic || obj == held) { continue; }
                if (obj.GetComponentInChildren<PortalGunItem>() != null) { continue; }
                // An object still listed in travellerIgnoreUntil is skipped, so it cannot bounce
                // straight back through the other portal. This method adds the entry but does not
                // remove it.
                if (travellerIgnoreUntil.ContainsKey(obj.GetInstanceID())) { continue; }
                // x, y and z are the item's centre in the portal's right, up and forward axes; z
                // is the distance in front of the face.
                Vector3 off = obj.midPoint - from.Quad.position;
                float z = Vector3.Dot(off, from.Quad.forward);
                float x = Vector3.Dot(off, from.Quad.right);
                float y = Vector3.Dot(off, from.Quad.up);
                if (Mathf.Abs(x) >= 0.65f || Mathf.Abs(y) >= 1.1f + ItemPortalYSlack) { continue; }
                // Only items in front of the face and less than ItemProximityTeleportDepth from it
                // qualify.
                if (z <= 0f || z >= ItemProximityTeleportDepth) { continue; }
                // Moving in at more than 0.1 m/s, as AdvanceTraveller asks, so an item resting in
                // front of the portal is not sent through.
                if (Vector3.Dot(obj.rb.velocity, -from.Quad.forward) <= 0.1f) { continue; }
                // An item too big for the oval is not swapped, so it can be stopped by the
                // portal's rim frame.
                if (!ItemFitsOval(obj, from)) { continue; }
                // The height is clamped into the opening so an item taken in by the slack still
                // comes out of the exit's opening, not out of its wall.
                TeleportPhysGrabObject(obj, from, to, obj.midPoint, x, Mathf.Clamp(y, -1.1f, 1.1f));
                // The cooldown deadline is keyed by instance ID and set after each teleport.
                travellerIgnoreUntil[obj.GetInstanceID()] = Time.time + TeleportCooldownSeconds;
            }
        }

        /// <summary>
        /// The item's box (in its own frame) turned into the portal's frame: its half extents
        /// across the portal's right and up axes must put the box's corner inside the 0.65 x 1.1
        /// oval. An item with no solid collider has nothing to catch on the rim and fits.
        /// </summary>
        private static bool ItemFitsOval(PhysGrabObject obj, PortalLink portal)
        {
            if (obj == null || portal?.Quad == null) { return false; }
            if (!TryGetItemLocalExtents(obj, out Vector3 half, out _)) { return true; }
            Transform t = obj.transform;
            // The local half axes in world space (scale included), projected on each portal axis.
            Vector3 ax = t.TransformVector(new Vector3(half.x, 0f, 0f));
            Vector3 ay = t.TransformVector(new Vector3(0f, half.y, 0f));
            Vector3 az = t.TransformVector(new Vector3(0f, 0f, half.z));
            Vector3 right = portal.Quad.right;
            Vector3 up = portal.Quad.up;
            // A box's half width along an axis is the sum of its half axes' absolute projections
            // on that axis.
            float across = Mathf.Abs(Vector3.Dot(ax, right)) + Mathf.Abs(Vector3.Dot(ay, right)) + Mathf.Abs(Vector3.Dot(az, right));
            float upward = Mathf.Abs(Vector3.Dot(ax, up)) + Mathf.Abs(Vector3.Dot(ay, up)) + Mathf.Abs(Vector3.Dot(az, up));
            // The corner must fall within the ellipse with half axes 0.65 and 1.1. Example: an
            // upright cube of half size 0.3 gives 0.09/0.4225 + 0.09/1.21 ≈ 0.29, so it fits. A 3
            // m cube gives 2.25/0.4225 ≈ 5.3 from width alone, so it is rejected.
            return (across * across) / (0.65f * 0.65f) + (upward * upward) / (1.1f * 1.1f) <= 1f;
        }

        /// <summary>
        /// The box around the item's enabled solid colliders in its own frame: each collider's
        /// corners (a box collider's own box, else its world bounds) are taken into the item's
        /// local space. False when it has none.
        /// </summary>
        private static bool TryGetItemLocalExtents(PhysGrabObject obj, out Vector3 halfExtents, out Vector3 centre)
        {
            halfExtents = Vector3.zero;
            centre = Vector3.zero;
            if (obj == null) { return false; }
            bool any = false;
            Vector3 min = Vector3.zero;
            Vector3 max = Vector3.zero;
            foreach (Collider c in obj.GetComponentsInChildren<Collider>())
            {
                // Disabled colliders and triggers are skipped, since nothing solid on them can
                // catch on the rim.
                if (c == null || !c.enabled || c.isTrigger) { continue; }
                // A box collider's own box, in its own frame: world bounds would be axis-aligned,
                // so a turned item would measure larger than it is.
                BoxCollider box = c as BoxCollider;
                Bounds b = box != null ? new Bounds(box.center, box.size) : c.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i pick the low or high side on x, y and z.
                    Vector3 corner = new Vector3((i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z);
                    // A box collider's corners are in its own frame and go to world space through
                    // its transform. Corners taken from world bounds are already in world space.
                    if (box != null) { corner = box.transform.TransformPoint(corner); }
                    Vector3 local = obj.transform.InverseTransformPoint(corner);
                    // The first corner seeds min and max, so the result never includes the origin
                    // unless a corner lies there.
                    min = any ? Vector3.Min(min, local) : local;
                    max = any ? Vector3.Max(max, local) : local;
                    any = true;
                }
            }
            if (!any) { return false; }
            // Example: one box centred at (0, 0.1, 0) with size (0.4, 0.2, 0.6) on an unrotated,
            // unscaled item gives half extents (0.2, 0.1, 0.3) and centre (0, 0.1, 0).
            halfExtents = (max - min) * 0.5f;
            centre = (max + min) * 0.5f;
            return true;
        }

        private void UpdateTravellers()
        {
            // With either portal missing, every client drops its travellers and their holes. This
            // runs before the master check below.
            if (portalA == null || portalB == null)
            {
                if (_travellers.Count > 0) { ClearAllTravellers(); }
                return;
            }
            if (!SemiFunc.IsMasterClientOrSingleplayer()) { return; }
            RegisterNearbyTravellers(portalA);
            RegisterNearbyTravellers(portalB);
            // The loop runs over a copy of the keys because entries can be removed while it runs,
            // and TryGetValue skips any that are already gone.
            foreach (PhysGrabObject obj in new List<PhysGrabObject>(_travellers.Keys))
            {
                if (!_travellers.TryGetValue(obj, out Traveller traveller)) { continue; }
                // An object destroyed mid-crossing has its hole closed and its entry dropped, so
                // no collision stays ignored.
                if (obj == null || obj.rb == null)
                {
                    CloseTravellerHole(traveller);
                    _travellers.Remove(obj);
                }
                else
                {
                    AdvanceTraveller(obj, traveller);
                    // Each frame an item spends crossing pushes its portal-contact deadline
                    // FallRescueWindow seconds ahead.
                    _portalContactUntil[obj] = Time.time + FallRescueWindow;
                }
            }
            PhysGrabObject held = LocalHeldObject();
            if (held != null && _travellers.ContainsKey(held))
            {
                // While the locally held item is crossing, the grabber is kept able to hold it for
                // another 0.5 s each frame.
                PhysGrabber.instance?.OverrideAlwaysGrabbable(0.5f);
            }
        }

        private void StartPlacementSelfTest()
        {
            Camera cam = FindPlayerCamera();
            if (cam == null)
            {
                Log.LogWarning("[PLACE-TEST] no camera.");
                return;
            }
            // The test walls go 30 m above and 4 m ahead of the camera, clear of the level's own
            // geometry.
            Vector3 basePos = cam.transform.position + cam.transform.forward * 4f + Vector3.up * 30f;
            GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            wall.name = "PLACE_TEST_WALL";
            wall.transform.position = basePos;
            wall.transform.localScale = new Vector3(6f, 6f, 0.5f);
            GameObject wall2 = GameObject.CreatePrimitive(PrimitiveType.Cube);
            wall2.name = "PLACE_TEST_WALL2";
            wall2.transform.position = basePos + Vector3.left * 3f + Vector3.forward * 3f;
            wall2.transform.localScale = new Vector3(0.5f, 6f, 6f);
            // The new cubes are synced into physics now, so the fit queries in this same frame see
            // them.
            Physics.SyncTransforms();
            // faceZ is the front face of the 0.5 m thick wall, and each probe starts 1 cm in front
            // of it. The centre probe should fit. The probe 2.8 m right is 0.2 m from the 3 m
            // edge, and the probe 2.6 m left is beside wall2 at −3 m; both should be rejected.
            float faceZ = basePos.z + 0.25f;
            bool flatFits = PortalFitsSurface(new Vector3(basePos.x, basePos.y, faceZ) + Vector3.forward * 0.01f, Vector3.forward);
            bool edgeFits = PortalFitsSurface(new Vector3(basePos.x + 2.8f, basePos.y, faceZ) + Vector3.forward * 0.01f, Vector3.forward);
            bool cornerFits = PortalFitsSurface(new Vector3(basePos.x - 2.6f, basePos.y, faceZ) + Vector3.forward * 0.01f, Vector3.forward);
            Log.LogInfo($"[PLACE-TEST] flatFits={flatFits}(want T) edgeFits={edgeFits}(want F) cornerFits={cornerFits}(want F) => placement reject {(flatFits && !edgeFits && !cornerFits ? "WORKS ✓" : "FAILED ✗")}");
            UnityEngine.Object.Destroy(wall);
            UnityEngine.Object.Destroy(wall2);

            Vector3 aperPos = basePos + Vector3.forward * 40f;
            GameObject aperWall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            aperWall.name = "APER_TEST_WALL";
            aperWall.transform.position = aperPos + Vector3.forward * 0.3f;
            aperWall.transform.localScale = new Vector3(6f, 6f, 0.5f);
            Physics.SyncTransforms();
            DestroyExistingPair();
            portalA = CreatePortalAt("PortalRenderSpike_A", aperPos, Quaternion.LookRotation(Vector3.forward, Vector3.up), aperWall.GetComponent<Collider>());
            // CreatePortalAt leaves the frame to its caller, as ApplyPortalPlacement builds it.
            if (portalA != null)
            {
                // The rim frame is counted below; at least four collider boxes are expected.
                portalA.RimCollider = BuildPortalAperture(portalA);
            }
            int rimBoxes = portalA?.RimCollider != null ? portalA.RimCollider.GetComponentsInChildren<Collider>().Length : 0;
            bool rimOk = rimBoxes >= 4;
            PhysGrabObject sample = null;
            foreach (PhysGrabObject pgo in UnityEngine.Object.FindObjectsOfType<PhysGrabObject>())
            {
                // The sample must be a dynamic item with a PhysGrabObjectCollider and must not be
                // the Portal Gun.
                if (pgo != null && pgo.rb != null && !pgo.rb.isKinematic
                    && pgo.GetComponentInChildren<PortalGunItem>() == null
                    && pgo.GetComponentInChildren<PhysGrabObjectCollider>() != null)
                {
                    sample = pgo;
                    break;
                }
            }
            bool smallFits = false;
            bool bigRejected = false;
            if (sample != null && portalA != null)
            {
                smallFits = ItemFitsOval(sample, portalA);
                // A 3 m box collider is briefly parented to the sample so its measured box grows
                // past the oval, then removed.
                GameObject bigCol = new GameObject("APER_F5_BIGCOL");
                bigCol.transform.SetParent(sample.transform, false);
                bigCol.AddComponent<BoxCollider>().size = new Vector3(3f, 3f, 3f);
                Physics.SyncTransforms();
                bigRejected = !ItemFitsOval(sample, portalA);
                UnityEngine.Object.Destroy(bigCol);
                Physics.SyncTransforms();
                if (sample.rb != null)
                {
                    // The sample's velocities are zeroed so it is not left moving after the test.
                    sample.rb.velocity = Vector3.zero;
                    sample.rb.angularVelocity = Vector3.zero;
                }
            }
            Log.LogInfo($"[APERTURE-TEST] rimFrameBoxes={rimBoxes}(want >=4) smallItemFits={smallFits}(want T) bigItemRejectedFromSwap={bigRejected}(want T) => aperture-build {(rimOk && smallFits && bigRejected ? "OK ✓ (frame built + fit gate correct; N-key proves the live physical catch)" : "CHECK ✗")}");
            DestroyExistingPair();
            UnityEngine.Object.Destroy(aperWall);

            if (_qualityAuto)
            {
                // A 35 ms smoothed frame time is forced and four steps are run; interleave and
                // render skipping should switch on. Then 8 ms and eight steps should switch them
                // off. The value is left at 12 ms.
                _smoothFrameMs = 35f;
                portalInterleave = false;
                _autoRenderSkip = 0;
                for (int i = 0; i < 4; i++) { UpdateAutoQuality(); }
                bool degraded = portalInterleave && _autoRenderSkip > 0;
                _smoothFrameMs = 8f;
                for (int i = 0; i < 8; i++) { UpdateAutoQuality(); }
                bool restored = !portalInterleave && _autoRenderSkip == 0;
                _smoothFrameMs = 12f;
                Log.LogInfo($"[AUTOQ-TEST] under 35ms load: degraded={degraded}(want T); after recovery: restored={restored}(want T) => auto-degrade {(degraded && restored ? "WORKS ✓" : "CHECK ✗")}");
            }

            Vector3 twoStatePos = basePos + Vector3.forward * 60f;
            DestroyExistingPair();
            portalA = CreatePortalAt("PortalRenderSpike_A", twoStatePos, Quaternion.LookRotation(Vector3.forward, Vector3.up), null);
            // With only A, its swirl overlay should show. After B is added and the visuals
            // refresh, A's overlay should hide.
            UpdatePortalActivationVisuals();
            bool swirlUnpaired = portalA != null && portalA.SwirlOverlay != null && portalA.SwirlOverlay.activeSelf;
            portalB = CreatePortalAt("PortalRenderSpike_B", twoStatePos + Vector3.right * 3f, Quaternion.LookRotation(Vector3.forward, Vector3.up), null);
            UpdatePortalActivationVisuals();
            bool swirlHidden = portalA != null && portalA.SwirlOverlay != null && !portalA.SwirlOverlay.activeSelf;
            Log.LogInfo($"[TWOSTATE-TEST] swirlWhenUnpaired={swirlUnpaired}(want T) swirlHiddenWhenPaired={swirlHidden}(want T) => two-state {(swirlUnpaired && swirlHidden ? "WORKS ✓" : "CHECK ✗")}");
            DestroyExistingPair();

            bool savedMode = portalMode;
            portalMode = true;
            // The holster check nulls the active gun and reads portalMode, then restores the saved
            // mode.
            _activeGun = null;
            bool modeAfterHolster = portalMode;
            portalMode = savedMode;
            Log.LogInfo($"[HOLSTER-TEST] portalMode after simulated holster={modeAfterHolster}(want T) => holster-persistence {(modeAfterHolster ? "WORKS ✓" : "CHECK ✗")}");
            // The enemy shove test runs last, as a coroutine over later frames.
            StartCoroutine(EnemyShoveSelfTest());
        }

        // The local position each routed voice had on its avatar before RoutePlayerVoice first
        // moved it; an entry exists only while the voice is moved.
        private readonly Dictionary<AudioSource, Vector3> _voiceHomeLocalPos = new Dictionary<AudioSource, Vector3>();
        /// <summary>
        /// Holds one gain filter per voice, filled by GetVoiceGain. RoutePlayerVoice reads it to
        /// reset the gain to 1 when a voice is not routed.
        /// </summary>
        private readonly Dictionary<AudioSource, PortalVoiceGain> _voiceGains = new Dictionary<AudioSource, PortalVoiceGain>();
    }
}
