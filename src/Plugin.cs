/*
 * Runs a portal mod: it reads settings and registers a camera hook, patches and network events at
 * load, then drives the portal gun, portal crossings and portal rendering every frame. Update runs
 * the per-frame helpers and developer keys, tracks which grabbed object is the active gun, fires
 * or clears portals in portal mode, and finally picks which portal views to draw. It hands that
 * choice to OnAnyCameraPreCull through _pendingRenderCam, _pendingRenderA and _pendingRenderB,
 * which the hook uses up on the player camera's next cull. FixedUpdate uses portalA and portalB
 * with the wasInFront flags and teleportCooldownUntil to detect crossings and teleport the player.
 * In seamless mode it first opens walk-through holes by turning off collisions between the player
 * and the portal's wall.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using Random = System.Random;

namespace PortalRenderSpike
{
    [BepInPlugin("brarerix.portalrenderspike", "Portal Render Spike", "0.0.2")]
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake to the plugin instance that loaded.
        /// </summary>
        public static Plugin Instance { get; private set; }
        /// <summary>
        /// Hooked to Camera.onPreCull, so it fires for every camera. It only acts for the camera
        /// Update chose this frame, and clears that choice right away, so the portal views draw at
        /// most once per Update even if that camera culls more than once.
        /// </summary>
        private void OnAnyCameraPreCull(Camera cam)
        {
            // Any camera culled while RenderPortalView runs raises onPreCull again. This flag
            // stops that nested call from starting another portal render.
            if (_inPortalRender) return;
            if (cam == null || cam != _pendingRenderCam) return;
            _pendingRenderCam = null;
            // Local copies are checked for null, so a pair removed before this cull just skips
            // rendering.
            PortalLink A = portalA;
            PortalLink B = portalB;
            if (A == null || B == null) return;
            _inPortalRender = true;
            try
            {
                // Each flag can be set on its own. With interleave on, only one of them is true
                // per frame, so only one portal's view is redrawn.
                if (_pendingRenderB) RenderPortalView(B, A, cam);
                if (_pendingRenderA) RenderPortalView(A, B, cam);
            }
            finally { _inPortalRender = false; }
        }
        /// <summary>
        /// Camera.onPreCull is static. Without this unhook, it would keep a delegate to this
        /// destroyed plugin.
        /// </summary>
        private void OnDestroy()
        {
            Camera.onPreCull -= OnAnyCameraPreCull;
        }
        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // Subscribed once per load; OnDestroy removes the same handler.
            Camera.onPreCull += OnAnyCameraPreCull;
            // Read once into a bool, so changing the config entry while the game runs has no
            // effect until the next load.
            _devMode = Config.Bind("Debug", "DevKeys", false, "Developer test keys (F3 spawn pair, J self-walk, Y spawn gun, ';' perf, '\\' seamless-player, ']' item-straddle, Mouse3/G + Mouse4/H direct-fire). OFF for normal play.").Value;
            string qualitySetting = Config.Bind("Visual", "PortalQuality", "Auto", "Portal render quality: Auto (degrades invisibly under load - default), High (full-res), Balanced, or Performance (lowest cost).").Value;
            // Trimming and lower-casing lets values such as " High " or "AUTO" match the cases
            // below.
            string quality = qualitySetting.Trim().ToLowerInvariant();
            _qualityAuto = quality == "auto";
            // "high" gives 1 and "performance" gives 3. Anything else gives 2, including "auto",
            // "balanced" or a typo. Auto mode therefore starts at the same downscale as Balanced.
            switch (quality)
            {
                case "high": _renderDownscale = 1; break;
                case "performance": _renderDownscale = 3; break;
                default: _renderDownscale = 2; break;
            }
            Log.LogInfo(string.Format("[PortalRenderSpike] Portal quality = {0} (render downscale {1}x, auto-degrade {2}).", qualitySetting, _renderDownscale, _qualityAuto ? "ON" : "off"));
            // AcceptableValueRange holds the chance to 0-1 and the shop count below to 0-20.
            CfgPortalGunShopChance = Config.Bind("Shop", "PortalGunShopChance", 0.6f, new ConfigDescription("Probability (0-1) that the Portal Gun is force-inserted into the shop pool if it was excluded by affordability or bad luck. 0 = never force, 1 = always force (if not yet purchased). Default 0.6 gives ~60% force-on-miss.", new AcceptableValueRange<float>(0f, 1f)));
            CfgPortalGunGuaranteeEveryNShops = Config.Bind("Shop", "PortalGunGuaranteeEveryNShops", 3, new ConfigDescription("If > 0, the Portal Gun is guaranteed to appear (overriding chance) after this many consecutive shops without it. 0 = disabled. Default 3 means you'll see it at least every 3 shops.", new AcceptableValueRange<int>(0, 20)));
            Log.LogInfo(string.Format("[PortalRenderSpike] Shop boost: PortalGunShopChance={0:F2}, GuaranteeEveryNShops={1}.", CfgPortalGunShopChance.Value, CfgPortalGunGuaranteeEveryNShops.Value));
            PortalSounds.LoadAll(Log);
            // A patch failure is caught and only logged, so the network events below are still
            // registered.
            try
            {
                new Harmony("brarerix.portalrenderspike").PatchAll(Assembly.GetExecutingAssembly());
                Log.LogInfo("[PortalRenderSpike] Harmony patches applied.");
            }
            catch (Exception ex)
            {
                Log.LogError("[PortalRenderSpike] Harmony patch failed: " + ex.Message + " - level-change portal cleanup + perception-through-portals will be inactive this session.");
            }
            try
            {
                // If registration throws, _fireEvent and _clearEvent stay null for the rest of the
                // session.
                _fireEvent = new NetworkedEvent("PortalGunFire", OnPortalFireEvent);
                _clearEvent = new NetworkedEvent("PortalGunClear", OnPortalClearEvent);
                Log.LogInfo("[PortalRenderSpike] MP sync events registered (PortalGunFire / PortalGunClear).");
            }
            catch (Exception ex)
            {
                Log.LogWarning("[PortalRenderSpike] MP sync event registration failed (" + ex.Message + ") - portals will be single-player-local this session.");
            }
            Log.LogInfo("Portal Render Spike loaded. PORTAL GUN: Mouse4/G fires Portal A, Mouse5/H fires Portal B at the aimed wall (re-fire to move; pair links when both are placed).");
            Log.LogInfo("Debug harness: F3 = auto wall-mounted pair near the player; Shift+F3 = floating showcase pair centered in view (+ liveness marker cube); J = self-walk the player into Portal A (verification without WASD input).");
            Log.LogInfo("Note: F4-F12 are taken by other REPO_Mods test plugins tonight (PortalGun/src/Plugin.cs uses F5-F9) - this plugin uses F3/J plus the unbound Mouse4/Mouse5/G/H only (J confirmed vanilla-free in the decompile's KeyCode census).");
        }
        /// <summary>
        /// The helpers run before input handling, and the render choice is made last, so the
        /// pre-cull hook sees the portal pair as it stands at the end of this frame.
        /// </summary>
        private void Update()
        {
            PruneDeadPortals();
            EnsurePortalItemFixup();
            UpdatePerceptionSight();
            EnforceSingleton();
            UpdateViewmodel();
            UpdateGrabThroughPortal();

            // Both portals share one offset, moving 0.12 texture units per second along U. At
            // Time.time = 10 the offset is 1.2 on both.
            float swirlOffset = Time.time * 0.12f;
            if (portalA?.SwirlMat != null && portalA.SwirlOverlay != null && portalA.SwirlOverlay.activeSelf)
                portalA.SwirlMat.SetTextureOffset("_MainTex", new Vector2(swirlOffset, 0f));
            if (portalB?.SwirlMat != null && portalB.SwirlOverlay != null && portalB.SwirlOverlay.activeSelf)
                portalB.SwirlMat.SetTextureOffset("_MainTex", new Vector2(swirlOffset, 0f));

            // Each developer key below works only when DevKeys was true at load.
            if (_devMode && Input.GetKeyDown(KeyCode.F4))
            {
                _forceViewmodel = !_forceViewmodel;
                Log.LogInfo(string.Format("[PortalRenderSpike] DEV F4: force-viewmodel = {0} (diagnostic - show the first-person gun without grabbing).", _forceViewmodel));
            }
            if (_devMode && Input.GetKeyDown(KeyCode.F5)) StartPlacementSelfTest();
            if (_devMode && Input.GetKeyDown(KeyCode.F7)) StartGrabThroughSelfTest();
            if (_devMode && Input.GetKeyDown(KeyCode.F8)) StartUnrippableSelfTest();
            if (_devMode && Input.GetKeyDown(KeyCode.N)) StartMpAndApertureSelfTest();
            if (_devMode && Input.GetKeyDown(KeyCode.B)) ToggleBrightAmbient();

            // Takes two presses with no gun in the scene: the first spawns one, the second
            // force-grabs the first PortalGunItem found and turns portal mode on.
            if (_devMode && Input.GetKeyDown(KeyCode.F6))
            {
                PortalGunItem gunItem = Object.FindObjectOfType<PortalGunItem>();
                if (gunItem == null)
                {
                    SpawnPortalGunItemForTesting();
                    Log.LogInfo("[PortalRenderSpike] DEV F6: no gun present - spawned one; press F6 again to equip it.");
                }
                else
                {
                    PhysGrabObject gunObject = gunItem.GetComponentInParent<PhysGrabObject>();
                    if (gunObject != null)
                    {
                        PhysGrabber.instance?.OverrideGrab(gunObject, 1f, false);
                        _activeGun = gunObject;
                        portalMode = true;
                        Log.LogInfo("[PortalRenderSpike] DEV F6: force-equipped the gun in PORTAL MODE (scaffold - real viewmodel/orb/fire path).");
                    }
                }
            }
            if (_devMode && Input.GetKeyDown(KeyCode.F3))
            {
                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                    SpawnShowcasePair();
                else
                    SpawnOrRespawnPair();
            }
            if (_devMode && (Input.GetKeyDown(KeyCode.Mouse3) || Input.GetKeyDown(KeyCode.G)))
                FirePortal(PortalId.A);
            if (_devMode && (Input.GetKeyDown(KeyCode.Mouse4) || Input.GetKeyDown(KeyCode.H)))
                FirePortal(PortalId.B);

            // When nothing is held this frame, _activeGun keeps the last held gun. The checks
            // below decide whether it is still close enough to count.
            PhysGrabObject heldGun = LocalHeldPortalGun();
            if (heldGun != null) _activeGun = heldGun;

            // The component dump runs once per load, the first time a gun is held.
            if (heldGun != null && !_gunDiagDone)
            {
                _gunDiagDone = true;
                PhysGrabObjectImpactDetector impactDetector = heldGun.GetComponentInChildren<PhysGrabObjectImpactDetector>();
                PhysGrabObject impactPgo = impactDetector != null ? impactDetector.GetComponent<PhysGrabObject>() : null;
                Log.LogInfo(string.Format("[PortalRenderSpike] GUN-DIAG: impactDetector={0} pgoOnSameGO={1} rootPGO={2} LevelGenerator.Instance={3}. Component layout:",
                    impactDetector != null, impactDetector != null && impactPgo != null, heldGun != null, LevelGenerator.Instance != null));
                foreach (Component component in heldGun.GetComponentsInChildren<Component>(true))
                {
                    if (component != null)
                        Log.LogInfo("[PortalRenderSpike] GUN-DIAG    " + component.gameObject.name + " :: " + component.GetType().Name);
                }
            }

            // Unity's overloaded equality treats a destroyed object as null. The (object) cast
            // below checks the raw reference, so the warning fires when a stored gun was destroyed
            // or a gun was active at the end of the last frame.
            if (_activeGun == null || !_activeGun)
            {
                if ((object)_activeGun != null || _activeGunWasSet)
                    Log.LogWarning(string.Format("[PortalRenderSpike] GUN-LOSS: _activeGun object was DESTROYED (portalMode={0}) - this is how the gun 'vanishes' in portal mode. Nothing in this mod destroys it, so it's REPO/another mod (impact, level teardown, or a network despawn).", portalMode));
                _activeGun = null;
            }
            else if (heldGun == null)
            {
                PlayerController player = PlayerController.instance;
                string dropReason = null;
                if (player == null)
                    dropReason = "no PlayerController";
                else if (_activeGun.rb == null)
                    dropReason = "gun.rb null";
                else if (!_activeGun.gameObject.activeInHierarchy)
                    dropReason = "holstered (inventory deactivated it)";
                else if (Vector3.Distance(_activeGun.rb.position, player.transform.position) > ActivationRadius)
                    dropReason = string.Format("dropped+walked-away ({0:F1}m, gun at {1})", Vector3.Distance(_activeGun.rb.position, player.transform.position), _activeGun.rb.position);
                if (dropReason != null)
                {
                    // portalMode is left on, so grabbing the gun again brings portal mode straight
                    // back.
                    if (portalMode)
                        Log.LogWarning("[PortalRenderSpike] GUN-DROP (in PORTAL MODE!): force-hold lost the gun - reason: " + dropReason + ". portalMode kept for re-draw; grab it again to restore.");
                    _activeGun = null;
                }
            }
            // Read by next frame's loss check above.
            _activeGunWasSet = _activeGun != null;

            PhysGrabObject gun = _activeGun;
            // OnGUI draws the crosshair only while this and portalMode are both true.
            holdingPortalGun = gun != null;
            if (gun != null)
            {
                // E flips the mode only while an active gun exists. Losing the gun does not reset
                // it.
                if (Input.GetKeyDown(KeyCode.E))
                {
                    portalMode = !portalMode;
                    Log.LogInfo("[PortalRenderSpike] Portal Gun -> " + (portalMode ? "PORTAL MODE (LMB=blue A, RMB=orange B)" : "normal beam-held item") + ".");
                }
                if (portalMode)
                {
                    // These grab overrides are renewed every frame while portal mode is on.
                    PhysGrabber.instance?.OverrideGrab(gun, 0.3f, false);
                    PhysGrabber.instance?.OverrideAlwaysGrabbable(0.5f);
                    gun.OverrideKnockOutOfGrabDisable(0.5f);
                    GameObject beam = PhysGrabber.instance?.physGrabBeam;
                    if (beam != null)
                    {
                        // Only renderers still enabled are written, and this runs every
                        // portal-mode frame, so anything that turns the beam back on is hidden
                        // again.
                        foreach (Renderer beamRenderer in beam.GetComponentsInChildren<Renderer>())
                            if (beamRenderer.enabled) beamRenderer.enabled = false;
                    }
                    Transform grabPoint = PhysGrabber.instance?.physGrabPoint;
                    if (grabPoint != null)
                    {
                        foreach (Renderer pointRenderer in grabPoint.GetComponentsInChildren<Renderer>())
                            if (pointRenderer.enabled) pointRenderer.enabled = false;
                    }
                    // Left and right click both set _vmRecoil to 1 after firing, whichever portal
                    // they place.
                    if (Input.GetMouseButtonDown(0))
                    {
                        FirePortal(PortalId.A);
                        _vmRecoil = 1f;
                    }
                    if (Input.GetMouseButtonDown(1))
                    {
                        FirePortal(PortalId.B);
                        _vmRecoil = 1f;
                    }
                    if (Input.GetMouseButtonDown(2))
                    {
                        // Middle click removes straddling items and the pair locally, then tells
                        // other clients to clear.
                        DestroyStraddlers();
                        DestroyExistingPair();
                        BroadcastPortalClear();
                        Log.LogInfo("[PortalRenderSpike] Portal Gun: cleared all placed portals (middle mouse).");
                    }
                }
            }

            if (_devMode && Input.GetKeyDown(KeyCode.J)) StartSelfWalk();
            if (_devMode && Input.GetKeyDown(KeyCode.Y)) SpawnPortalGunItemForTesting();
            if (_devMode && Input.GetKeyDown(KeyCode.Semicolon))
            {
                // With PortalQuality Auto, UpdateAutoQuality may overwrite this toggle once the
                // smoothed frame time passes its thresholds.
                portalInterleave = !portalInterleave;
                Log.LogInfo(string.Format("[PortalRenderSpike] PERF: portal render interleave = {0}. Last single-render {1:F2}ms.", portalInterleave ? "ON (1 cam/frame)" : "OFF (both cams/frame)", lastPortalRenderMs));
            }
            if (_devMode && Input.GetKeyDown(KeyCode.Backslash))
            {
                seamlessPlayer = !seamlessPlayer;
                // Turning seamless off closes every open hole, so portal walls are solid again for
                // the player.
                if (!seamlessPlayer) CloseAllPlayerHoles(PlayerController.instance);
                Log.LogInfo("[PortalRenderSpike] SEAMLESS player traversal = " + (seamlessPlayer ? "ON (walk-through hole + plane teleport)" : "OFF (discrete teleport)") + ".");
            }
            if (_devMode && Input.GetKeyDown(KeyCode.RightBracket))
            {
                _travellerRework = !_travellerRework;
                if (!_travellerRework) ClearAllTravellers();
                Log.LogInfo("[PortalRenderSpike] TRAVELLER REWORK (Stage A+B: per-object registry + crossing swap) = " + (_travellerRework ? "ON - free items cross cleanly with no juggle; HELD poke/pull still needs Stage C parity" : "OFF (legacy path)") + ".");
            }

            if (showcaseMarker != null)
                showcaseMarker.transform.Rotate(20f * Time.deltaTime, 45f * Time.deltaTime, 0f);

            // Cleared every frame. A camera is only queued again when both portals exist, so the
            // hook never renders for a frame without a pair.
            _pendingRenderCam = null;
            _pendingRenderA = _pendingRenderB = false;
            if (portalA != null && portalB != null)
            {
                UpdateAutoQuality();
                Camera playerCam = FindPlayerCamera();
                _autoFrameCounter++;
                // With skip 0, every frame renders. With skip 1, only frames where the counter is
                // even render. With skip 2, frames 3, 6, 9 and so on render, which is one in
                // three.
                bool renderThisFrame = _autoRenderSkip <= 0 || _autoFrameCounter % (_autoRenderSkip + 1) == 0;
                if (playerCam != null && renderThisFrame)
                {
                    _pendingRenderCam = playerCam;
                    // The toggle alternates the views: when it is false, A renders this frame and
                    // B the next.
                    if (portalInterleave)
                    {
                        _pendingRenderB = renderAToggle;
                        _pendingRenderA = !renderAToggle;
                        renderAToggle = !renderAToggle;
                    }
                    else
                    {
                        _pendingRenderA = _pendingRenderB = true;
                    }
                }
            }
        }
        /// <summary>
        /// Adjusts interleave and render skip from the smoothed frame time, with a gap between 14
        /// and 22 ms where nothing changes, so the tier does not flip back and forth. Above 22 ms,
        /// interleave turns on. Above 30 ms, the skip also rises by one per frame up to 2. Below 14
        /// ms, it recovers one step per frame: the skip drops first, and interleave turns off only
        /// once the skip is 0.
        /// </summary>
        private void UpdateAutoQuality()
        {
            if (!_qualityAuto) return;
            // A moving average weighting each new frame by 0.05. It starts at 0, so at a steady 33
            // ms it reads 1.65 ms after one frame and needs about 22 frames to pass 22 ms.
            _smoothFrameMs = Mathf.Lerp(_smoothFrameMs, Time.unscaledDeltaTime * 1000f, 0.05f);
            int prevSkip = _autoRenderSkip;
            bool prevInterleave = portalInterleave;
            if (_smoothFrameMs > 22f)
            {
                portalInterleave = true;
                if (_smoothFrameMs > 30f)
                    _autoRenderSkip = Mathf.Min(2, _autoRenderSkip + 1);
            }
            else if (_smoothFrameMs < 14f)
            {
                if (_autoRenderSkip > 0) _autoRenderSkip--;
                else portalInterleave = false;
            }
            // Logs only when the tier changed and the average moved more than 1 ms since the last
            // log, which limits repeated lines while it settles.
            if ((_autoRenderSkip != prevSkip || portalInterleave != prevInterleave) && Mathf.Abs(_smoothFrameMs - _lastAutoLogMs) > 1f)
            {
                _lastAutoLogMs = _smoothFrameMs;
                Log.LogInfo(string.Format("[PortalRenderSpike] AUTO-QUALITY: frame={0:F1}ms -> interleave={1} renderSkip={2} (degrade under load / restore when it recovers).", _smoothFrameMs, portalInterleave, _autoRenderSkip));
            }
            // A developer heartbeat at most every 5 unscaled seconds while either portal exists.
            if (_devMode && (portalA != null || portalB != null) && Time.unscaledTime > _nextAutoQHeartbeatT)
            {
                _nextAutoQHeartbeatT = Time.unscaledTime + 5f;
                Log.LogInfo(string.Format("[AUTOQ-LIVE] real frame={0:F1}ms (raw {1:F1}ms) -> tier: interleave={2} renderSkip={3} (live sensor tick during real play).", _smoothFrameMs, Time.unscaledDeltaTime * 1000f, portalInterleave, _autoRenderSkip));
            }
        }
        private void FixedUpdate()
        {
            // Runs even when the pair is incomplete; everything after it needs both portals and a
            // player.
            RescueFallenPortalItems();
            if (portalA == null || portalB == null) return;
            PlayerController player = PlayerController.instance;
            if (player == null) return;

            if (_devMode && Time.time >= nextZoneDiagTime)
            {
                nextZoneDiagTime = Time.time + 1f;
                Vector3 playerCenter = player.transform.position + Vector3.up * PlayerCenterHeightOffset;
                LogZoneDiagnostic(portalA, playerCenter);
                LogZoneDiagnostic(portalB, playerCenter);
                Camera cam = FindPlayerCamera();
                if (cam != null)
                {
                    GetCameraRenderPose(cam, out Vector3 viewPos, out Quaternion viewRot);
                    Log.LogInfo(string.Format("[PortalRenderSpike] RENDER-HEART: A.renderCount={0} B.renderCount={1} playerViewPos={2} playerViewFwd={3} (from cameraToWorldMatrix)", portalA.RenderCount, portalB.RenderCount, viewPos, viewRot * Vector3.forward));
                }
            }

            // The hole is updated before the crossing test, so in seamless mode the wall gives way
            // in the same step the player reaches it.
            UpdatePlayerHole(player);
            UpdateHeldItemStraddle();
            // Nothing is checked during the cooldown. Portal B is only checked when A did not
            // teleport, so there is at most one teleport per physics step.
            if (Time.time >= teleportCooldownUntil && !CheckCrossingAndTeleport(portalA, portalB, ref wasInFrontOfA, player))
                CheckCrossingAndTeleport(portalB, portalA, ref wasInFrontOfB, player);

            if (_travellerRework) UpdateTravellers();
            else CheckPhysGrabObjectPortals();

            // Expired ids are collected first because removing from a Dictionary while enumerating
            // it throws.
            List<int> expired = new List<int>();
            foreach (KeyValuePair<int, float> entry in travellerIgnoreUntil)
                if (Time.time >= entry.Value) expired.Add(entry.Key);
            foreach (int id in expired)
                travellerIgnoreUntil.Remove(id);
        }
        /// <summary>
        /// Returns true only when it teleported, which tells FixedUpdate to skip the other portal
        /// this step.
        /// </summary>
        private bool CheckCrossingAndTeleport(PortalLink from, PortalLink to, ref bool wasInFront, PlayerController player)
        {
            if (from?.Quad == null || to?.Quad == null || player == null) return false;
            // The zone that ZONE-DIAG logs: the player's centre in the portal's frame, within the
            // opening (half the width; half the height plus PortalYSlack) and just in front of it.
            Vector3 rel = player.transform.position + Vector3.up * PlayerCenterHeightOffset - from.Quad.position;
            // With PortalWidth 1.3, PortalHeight 2.2 and PortalYSlack 0.4, the opening is |x| <
            // 0.65 and |y| < 1.5. The zone adds 0 < z < 0.4.
            float x = Vector3.Dot(rel, from.Quad.right);
            float y = Vector3.Dot(rel, from.Quad.up);
            float z = Vector3.Dot(rel, from.Quad.forward);
            bool inOpening = Mathf.Abs(x) < PortalWidth * 0.5f && Mathf.Abs(y) < PortalHeight * 0.5f + PortalYSlack;
            bool inZone = inOpening && z > 0f && z < ProximityTeleportDepth;
            // A player who was in front last step and is behind now went through the plane between
            // two steps. Only a step's travel behind the plane counts, so being moved far behind
            // the wall (a respawn) is not taken for a walk through the opening.
            float stepReach = ProximityTeleportDepth + (player.rb != null ? player.rb.velocity.magnitude * Time.fixedDeltaTime : 0f);
            // For example, at 5 m/s with a 0.02 s step, stepReach is 0.4 + 0.1 = 0.5. A crossing
            // then needs z in (-0.5, 0] after a step that was in front.
            bool crossed = wasInFront && z <= 0f && z > -stepReach && inOpening;
            // Updated on every call, even when no teleport follows, so the next step compares
            // against this one.
            wasInFront = z > 0f;
            // In seamless mode the hole lets the player walk up to the plane, so only the crossing
            // teleports; otherwise the wall stops the player in the zone, which teleports.
            if (!crossed && (seamlessPlayer || !inZone)) return false;
            DoTeleport(from, to, player);
            return true;
        }
        /// <summary>
        /// Moves the player through the pair, keeping the offset across the portal face and turning
        /// velocity and view by the pair's rotation. For example, a player 0.3 in front of the
        /// entry maps to 0.3 behind the exit, and that depth is replaced by 0.8 in front of it.
        /// Afterwards it resets both wasInFront flags and starts the cooldown.
        /// </summary>
        private void DoTeleport(PortalLink from, PortalLink to, PlayerController pc)
        {
            if (pc == null || from?.Quad == null || to?.Quad == null) return;
            Rigidbody rb = pc.rb;
            Vector3 oldPos = pc.transform.position;
            Vector3 oldVel = rb != null ? rb.velocity : Vector3.zero;
            // The portal cameras' mapping: with identity as the facing, the mapped rotation is the
            // pair's turn itself, applied below to the velocity and the view.
            ComputeMirroredPose(oldPos, Quaternion.identity, from.Quad.position, from.Quad.rotation, to.Quad.position, to.Quad.rotation, out Vector3 mappedPos, out Quaternion turn);
            // The mapped point lies as far behind the exit as the player was in front of the
            // entry; its depth is replaced by ExitInsetDistance out of the exit face, beyond the
            // exit's own zone, so the player is not sent straight back.
            Vector3 newPos = mappedPos + to.Quad.forward * (ExitInsetDistance - Vector3.Dot(mappedPos - to.Quad.position, to.Quad.forward));
            // For example, a player standing still in the zone has outward speed 0, so 1 m/s is
            // added along the exit's forward. A player already leaving at 3 m/s outward is
            // unchanged.
            Vector3 newVel = turn * oldVel;
            // Only the outward part is raised, so a walk or fall into the portal keeps its speed
            // while a player standing in the zone still leaves the exit.
            float outward = Vector3.Dot(newVel, to.Quad.forward);
            if (outward < MinExitSpeed) newVel += to.Quad.forward * (MinExitSpeed - outward);
            // Both the rigidbody and the transform are set, so the physics body and the transform
            // agree on the new position within this step.
            if (rb != null)
            {
                rb.position = newPos;
                rb.velocity = newVel;
            }
            pc.transform.position = newPos;
            Camera cam = FindPlayerCamera();
            // The view gets the same turn as the velocity, so the player faces along their new
            // direction of travel.
            if (cam != null && CameraAim.Instance != null)
                CameraAim.Instance.SetPlayerAim(turn * cam.transform.rotation, true);
            teleportCooldownUntil = Time.time + TeleportCooldownSeconds;
            // Both sides are taken afresh from the new position, so the step after the cooldown
            // does not read the jump itself as a crossing.
            if (portalA != null)
                wasInFrontOfA = Vector3.Dot(newPos - portalA.Quad.position, portalA.Quad.forward) > 0f;
            if (portalB != null)
                wasInFrontOfB = Vector3.Dot(newPos - portalB.Quad.position, portalB.Quad.forward) > 0f;
            Log.LogInfo(string.Format("[PortalRenderSpike] Teleported player {0} -> {1}: pos {2} -> {3} (delta {4}), velocity {5} -> {6} (speed {7:F2} -> {8:F2}), view turned {9:F0} deg.",
                from.Quad.name, to.Quad.name, oldPos, newPos, newPos - oldPos, oldVel, newVel, oldVel.magnitude, newVel.magnitude, Quaternion.Angle(Quaternion.identity, turn)));
        }
        /// <summary>
        /// In seamless mode, turns off collisions between each solid player collider and a portal's
        /// wall and trim colliders while the player is near the opening, and turns them back on
        /// when the player leaves. _playerHoles records each pair so only those are restored.
        /// </summary>
        private void UpdatePlayerHole(PlayerController player)
        {
            if (!seamlessPlayer || player == null)
            {
                if (_playerHoles.Count > 0) CloseAllPlayerHoles(player);
                return;
            }
            // A hole of a portal that was re-fired or removed is closed first; left open, its
            // wall would stay passable with no portal on it.
            foreach (PortalLink gone in _playerHoles.Keys.Where(l => l != portalA && l != portalB).ToList())
                ClosePlayerHole(gone);
            foreach (PortalLink link in new[] { portalA, portalB })
            {
                if (link?.Quad == null) continue;
                // The opening of the crossing check, a little deeper than its zone so the wall
                // gives way before the player's body meets it. The hole opens only from the front
                // and stays open just behind the plane until the crossing teleports; a player in
                // the room behind the wall gets no hole.
                Vector3 rel = player.transform.position + Vector3.up * PlayerCenterHeightOffset - link.Quad.position;
                float z = Vector3.Dot(rel, link.Quad.forward);
                // 0.6, so a hole opens for 0 < z < 0.6 and, once open, stays open down to z >
                // -0.6.
                const float holeDepth = ProximityTeleportDepth + 0.2f;
                bool open = _playerHoles.ContainsKey(link);
                bool inside = Mathf.Abs(Vector3.Dot(rel, link.Quad.right)) < PortalWidth * 0.5f
                    && Mathf.Abs(Vector3.Dot(rel, link.Quad.up)) < PortalHeight * 0.5f + PortalYSlack
                    && z < holeDepth && z > (open ? -holeDepth : 0f);
                if (inside && !open)
                {
                    var pairs = new List<(Collider, Collider)>();
                    // ClearProtrudingTrim's rays may list the wall itself too; the set keeps one
                    // pair per collider.
                    var walls = new HashSet<Collider>(link.TrimColliders);
                    if (link.Hit != null) walls.Add(link.Hit);
                    foreach (Collider pcol in player.GetComponentsInChildren<Collider>())
                    {
                        // Only solid contacts block the walk; triggers are left alone.
                        if (pcol == null || pcol.isTrigger) continue;
                        foreach (Collider wall in walls)
                        {
                            if (wall == null) continue;
                            Physics.IgnoreCollision(pcol, wall, true);
                            pairs.Add((pcol, wall));
                        }
                    }
                    // Stored even when empty, which marks the hole as open so it is not rebuilt
                    // every step.
                    _playerHoles[link] = pairs;
                }
                else if (!inside && open)
                {
                    ClosePlayerHole(link);
                }
            }
        }
        /// <summary>
        /// Every caller passes a key already in _playerHoles; the indexer throws for any other
        /// link.
        /// </summary>
        private void ClosePlayerHole(PortalLink link)
        {
            foreach ((Collider pcol, Collider wall) in _playerHoles[link])
                if (pcol != null && wall != null) Physics.IgnoreCollision(pcol, wall, false);
            _playerHoles.Remove(link);
        }
        /// <summary>
        /// The keys are copied first because ClosePlayerHole removes entries from the dictionary
        /// being iterated.
        /// </summary>
        private void CloseAllPlayerHoles(PlayerController pc)
        {
            // The holes remember their collider pairs, so pc is not needed to undo them and may
            // be null (no player yet, or already gone); pairs with a destroyed collider are
            // skipped.
            foreach (PortalLink link in _playerHoles.Keys.ToList())
                ClosePlayerHole(link);
        }
        /// <summary>
        /// Runs after every Update in the frame, so these adjustments see this frame's player and
        /// item positions.
        /// </summary>
        private void LateUpdate()
        {
            UpdateFlashlightProxy();
            RemapHeldItemPuller();
        }
        /// <summary>
        /// Draws the portal-mode crosshair: a 3-pixel white centre dot, blue arms to the left and
        /// top, and orange arms to the right and bottom. Each arm is 9 px long and starts 5 px from
        /// the centre; the left arm spans cx-14 to cx-5. The earlier GUI.color is restored, so
        /// later IMGUI drawing is not tinted.
        /// </summary>
        private void OnGUI()
        {
            if (!portalMode || !holdingPortalGun) return;
            float cx = Screen.width * 0.5f;
            float cy = Screen.height * 0.5f;
            Color prevColor = GUI.color;
            Texture2D tex = Texture2D.whiteTexture;
            GUI.color = Color.white;
            GUI.DrawTexture(new Rect(cx - 1.5f, cy - 1.5f, 3f, 3f), tex);
            GUI.color = PortalBlue;
            GUI.DrawTexture(new Rect(cx - 14f, cy - 1f, 9f, 2f), tex);
            GUI.DrawTexture(new Rect(cx - 1f, cy - 14f, 2f, 9f), tex);
            GUI.color = PortalOrange;
            GUI.DrawTexture(new Rect(cx + 5f, cy - 1f, 9f, 2f), tex);
            GUI.DrawTexture(new Rect(cx - 1f, cy + 5f, 2f, 9f), tex);
            GUI.color = prevColor;
        }
        private static ManualLogSource Log;
        internal static readonly Color PortalBlue = new Color(0.2f, 0.6f, 1.0f);
        internal static readonly Color PortalOrange = new Color(1.0f, 0.55f, 0.05f);
        private const float WallSearchDistance = 10f;
        private const float InsetFromWall = 0.05f;
        /// <summary>
        /// The portal opening in world units. Crossing checks allow PortalYSlack extra above and
        /// below the height.
        /// </summary>
        private const float PortalWidth = 1.3f;
        private const float PortalHeight = 2.2f;
        private const float PortalSeparationDistance = 10f;
        /// <summary>
        /// Also the distance beyond which an unheld active gun counts as dropped.
        /// </summary>
        private const float ActivationRadius = 3.5f;
        private const float ActivationHalfDepth = 1.0f;
        private const float TeleportCooldownSeconds = 1.0f;
        /// <summary>
        /// The depth of the crossing zone in front of a portal; hole depth is this plus 0.2.
        /// </summary>
        private const float ProximityTeleportDepth = 0.4f;
        private const float ItemProximityTeleportDepth = 1.4f;
        // The probes for the wall behind a portal start 0.7 in front of it and pass as far behind.
        private const float WallProbeLength = 1.4f;
        private const float ItemPortalYSlack = 1.2f;
        /// <summary>
        /// Larger than both the 0.4 zone and the 0.6 hole depth, so a player placed at the exit is
        /// outside that portal's zone.
        /// </summary>
        private const float ExitInsetDistance = 0.8f;
        private const float MinExitSpeed = 1f;
        private const float PortalCamFarPlane = 150f;
        private const float PlayerCenterHeightOffset = 1.0f;
        private const float PortalYSlack = 0.4f;
        private bool _qualityAuto;
        /// <summary>
        /// Kept between 0 and 2 by UpdateAutoQuality; it stays 0 unless auto quality is on.
        /// </summary>
        private int _autoRenderSkip;
        private int _autoFrameCounter;
        private const float PortalViewFogDistance = 23f;
        private const float PortalFarMargin = 8f;
        public ConfigEntry<float> CfgPortalGunShopChance { get; private set;  }
        public ConfigEntry<int> CfgPortalGunGuaranteeEveryNShops { get; private set;  }
        /// <summary>
        /// When true, only one portal view is redrawn per rendered frame.
        /// </summary>
        private bool portalInterleave = false;
        private bool renderAToggle = false;
        private double lastPortalRenderMs;
        private bool portalMode = false;
        private bool holdingPortalGun = false;
        private bool _portalItemFixupDone = false;
        private int _fixupAttempts = 0;
        private bool _gunDiagDone = false;
        private bool _devMode;
        private bool _cameraFallbackWarned = false;
        /// <summary>
        /// The gun that portal mode acts on. It can outlive the grab while the gun stays near the
        /// player.
        /// </summary>
        private PhysGrabObject _activeGun;
        private bool _activeGunWasSet;
        private bool seamlessPlayer = false;
        private bool seamlessItems = false;
        // The collisions each portal's walk-through hole turned off (player collider, wall or
        // trim), so exactly those are turned back on.
        private readonly Dictionary<PortalLink, List<(Collider, Collider)>> _playerHoles = new Dictionary<PortalLink, List<(Collider, Collider)>>();
        private PortalLink _heldItemStraddlePortal;
        private bool _heldItemPastPlane;
        private const float TravellerRegisterSlab = 1.6f;
        private const float TravellerDeregisterSlab = 2.2f;
        private const float TravellerCrossEps = 0.04f;
        private PortalLink portalA;
        private PortalLink portalB;
        private bool wasInFrontOfA;
        private bool wasInFrontOfB;
        private float teleportCooldownUntil;
        private GameObject showcaseMarker;
        private Coroutine selfWalkRoutine;
        private Light flashlightProxyLight;
        private int flashlightProxySide;
        /// <summary>
        /// Set by Update and used up by OnAnyCameraPreCull on that camera's next cull.
        /// </summary>
        private Camera _pendingRenderCam;
        private bool _pendingRenderA;
        private bool _pendingRenderB;
        /// <summary>
        /// True only while OnAnyCameraPreCull is rendering portal views.
        /// </summary>
        private bool _inPortalRender;
        private float _lastAutoLogMs;
        private float _nextAutoQHeartbeatT;
        private float nextZoneDiagTime;
        private const float FlashlightThroughRange = 12f;
        private static FieldInfo _grabbedPhysGrabObjectField;
        private static FieldInfo _fPrevVel;
        private static FieldInfo _fPrevVelRaw;
        private static FieldInfo _fPrevPrevVelRaw;
        private static FieldInfo _fPrevAngVel;
        private float _singletonCheckTimer;
        private PhysGrabObject _knownGun;
        private int _gunFreefallSamples;
        private Vector3 _gunLastHeldPos;
        private bool _gunLastHeldPosValid;
        private const float ShowcasePortalADistance = 4f;
        private const float ShowcasePortalBExtraDistance = 8f;
        private const float PortalFireRange = 120f;
        private const float MaxPortalSurfaceNormalY = 0.35f;
        private const float ApertureBoxDepth = 0.35f;
        private bool multiplayerWarned;
        private NetworkedEvent _fireEvent;
        private NetworkedEvent _clearEvent;
        private const string MpMagic = "PGUN.v1";
        private Coroutine linkSelfTestRoutine;
        private static bool cameraDumpDone;
        private const float SelfWalkSpeed = 3f;
        private const float SelfWalkMaxSeconds = 3.0f;
        private static Texture2D _swirlTex;
        private bool _loggedAvatarRenderers;
        private static Shader _cachedShader;
        private static AssetBundle _cachedBundle;
        private static bool _bundleLoadAttempted;
        private const string BundleFileName = "portalrenderspikebundle";
        private const string PortalShaderAssetPath = "Assets/PortalRenderSpike/Shaders/Portal.shader";
        private AssetBundle _visualsBundle;
        private bool _visualsBundleTried;
        private GameObject _viewmodel;
        private int _viewmodelLayer;
        private Camera _viewmodelCam;
        private Animator _viewmodelAnimator;
        private bool _forceViewmodel;
        private float _vmRecoil;
        private float _vmDrawT;
        // The view model's rest local position under the camera; the draw, sway and recoil
        // offsets are added to it, and the anim test checks that it settles back here.
        private static readonly Vector3 VmBasePos = new Vector3(0.42f, -0.15f, 0.42f);
        private Renderer[] _hiddenWorldGunRenderers;
        private const string ViewmodelPrefabName = "PortalGunViewmodel";
        private const string ViewmodelDrawClip = "v_portalgun_ARM|@draw";
        private const string ViewmodelFireClip = "v_portalgun_ARM|@fire1";
        private const string WorldModelPrefabName = "PortalGunWorldModel";
        private readonly HashSet<int> _reskinnedGuns = new HashSet<int>();
        private const float PortalSoundRelayRange = 12f;
        private float _sightRelayTimer;
        private const float SightRelayInterval = 0.25f;
        private const float PortalSightRange = 10f;
        private EnemyVision[] _visionCache;
        // Starts at -infinity so the first sight relay builds the cache.
        private float _visionCacheAge = float.NegativeInfinity;
        private const float NearClipOffset = 0.05f;
        private const float NearClipLimit = 0.2f;
        private PhysGrabObject _gtHover;
        private PortalLink _gtExitPortal;
        private Vector3 _gtHoverHitOnEntry;
        private float _gtHoverTA;
        private float _gtHoverFarDist;
        private PhysGrabObject _gtHeld;
        private float _gtDist;
        private float _gtDistRefreshUntil;
        private float _gtAimLostTimer;
        private FieldInfo _physGrabberMaskField;
        private bool _gtTestMode;
        private bool _brightAmbient;
        private AmbientMode _savedAmbMode;
        private Color _savedAmbLight;
        private float _savedAmbIntensity;
        private const float FallRescueWindow = 30f;
        private const float FallRescueY = -40f;
        private bool _fallRescueErrorLogged;
        private Shader _sliceShader;
        private bool _sliceShaderTried;
        private bool _travellerBeamHidden;
        private float _gripLogThrottle;
        private float _swapDiagThrottle;
        private int _gripGuardMisses;
        private int _renderDownscale;
        private float _smoothFrameMs;
        private bool _travellerRework = false;
        /// <summary>
        /// Maps an id to the Time.time until which it is ignored. FixedUpdate removes an entry once
        /// that time passes.
        /// </summary>
        private readonly Dictionary<int, float> travellerIgnoreUntil = new Dictionary<int, float>();
    }
}
