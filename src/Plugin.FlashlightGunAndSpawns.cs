/*
 * Mirrors the player's flashlight through a portal pair and keeps one Portal Gun per run, using a
 * proxy spot light for the beam and throttled host-side checks for the gun. It also reads private
 * grab and impact state by reflection, patches the Portal Gun's shop entry, and spawns a test gun
 * or a portal pair next to the player. The flashlight path is UpdateFlashlightProxy, which asks
 * FlashlightThroughPortal which portal the beam enters and clears the light with
 * DestroyFlashlightProxy; flashlightProxyLight and flashlightProxySide carry the proxy between
 * calls. EnforceSingleton hands the first gun it finds to RecoverLostGun. Both pair spawners clear
 * the old pair first, then create the portals, seed wasInFrontOfA/B and the teleport cooldown, and
 * arm the self-test; AutoFitPoint relies on PortalFitsSurface.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace PortalRenderSpike {
    public partial class Plugin : BaseUnityPlugin {
        /// <summary>
        /// Keeps at most one proxy spot light at the far portal so the flashlight seems to shine
        /// through. The light is removed when a portal is missing, the flashlight is off, or the
        /// beam misses both quads. Otherwise it is created or moved, and its settings are copied
        /// from the real spotlight.
        /// </summary>
        private void UpdateFlashlightProxy() {
            if (portalA == null || portalB == null) {
                DestroyFlashlightProxy();
                return;
            }
            var fc = FlashlightController.Instance;
            if (fc == null || fc.spotlight == null || !fc.LightActive || !fc.spotlight.enabled) {
                DestroyFlashlightProxy();
                return;
            }
            var sl = fc.spotlight;
            Vector3 srcPos = sl.transform.position;
            Vector3 srcFwd = sl.transform.forward;
            const float FlashlightNearClip = 0.2f;
            // Gives hysteresis: the portal that already owns the proxy gets 0.35 extra slack. For
            // example, with flashlightProxySide == 1, slackA is 0.55 and slackB is 0.2, so A keeps
            // the beam out to 1.2 sideways from its center while B would need it within 0.85. This
            // stops the proxy flicking on and off at the rim.
            float slackA = flashlightProxySide == 1 ? FlashlightNearClip + 0.35f : FlashlightNearClip;
            float slackB = flashlightProxySide == 2 ? FlashlightNearClip + 0.35f : FlashlightNearClip;
            int proxySide = 0;
            PortalLink src = null;
            PortalLink dst = null;
            // A is tested first, so if the beam passes both checks, A is the source.
            if (FlashlightThroughPortal(portalA, srcPos, srcFwd, slackA)) {
                proxySide = 1;
                src = portalA;
                dst = portalB;
            } else if (FlashlightThroughPortal(portalB, srcPos, srcFwd, slackB)) {
                proxySide = 2;
                src = portalB;
                dst = portalA;
            }
            if (proxySide == 0) {
                DestroyFlashlightProxy();
                return;
            }
            // The proxy starts 0.1 out along the destination quad's forward, just off its surface.
            Vector3 proxyPos = dst.Quad.position + dst.Quad.forward * 0.1f;
            // Maps directions entering src to directions leaving dst: undo src's rotation, turn
            // 180 degrees about up, then apply dst's rotation. Example: if both quads share
            // rotation R, a beam aimed into src's front (R times -z) becomes -z, then +z, then R
            // times z, which is straight out of dst's front.
            Quaternion portalOrientationDelta = dst.Quad.rotation * Quaternion.AngleAxis(180f, Vector3.up) * Quaternion.Inverse(src.Quad.rotation);
            Vector3 proxyForward = portalOrientationDelta * srcFwd;
            // A new light is built when none exists or when the beam switches portals.
            // DestroyFlashlightProxy resets the side to 0, so the side is stored after it.
            if (flashlightProxyLight == null || flashlightProxySide != proxySide) {
                DestroyFlashlightProxy();
                GameObject go = new GameObject("PortalRenderSpike_FlashlightProxy");
                go.transform.SetPositionAndRotation(proxyPos, Quaternion.LookRotation(proxyForward, Vector3.up));
                flashlightProxyLight = go.AddComponent<Light>();
                flashlightProxyLight.type = LightType.Spot;
                flashlightProxySide = proxySide;
            }
            // These settings are reapplied on every call, so the proxy follows changes to the
            // flashlight's pose, intensity, color and angles. Shadows stay off on the proxy even
            // though the shadow strength is copied.
            flashlightProxyLight.transform.position = proxyPos;
            flashlightProxyLight.transform.rotation = Quaternion.LookRotation(proxyForward, Vector3.up);
            flashlightProxyLight.spotAngle = sl.spotAngle;
            flashlightProxyLight.range = sl.range;
            flashlightProxyLight.intensity = sl.intensity;
            flashlightProxyLight.color = sl.color;
            flashlightProxyLight.shadows = LightShadows.None;
            flashlightProxyLight.shadowStrength = sl.shadowStrength;
            flashlightProxyLight.innerSpotAngle = sl.innerSpotAngle;
            flashlightProxyLight.cullingMask = sl.cullingMask;
            if (sl.cookie != null) flashlightProxyLight.cookie = sl.cookie;
        }

        /// <summary>
        /// Ray-plane test: true only if the source is on the quad's front side, is aimed into that
        /// face, reaches the plane within FlashlightThroughRange, and hits inside the walk
        /// rectangle widened by slack.
        /// </summary>
        private bool FlashlightThroughPortal(PortalLink p, Vector3 srcPos, Vector3 srcFwd, float slack) {
            Vector3 n = p.Quad.forward;
            // A source on the plane or behind it cannot shine into the front face.
            if (Vector3.Dot(srcPos - p.Quad.position, n) <= 0f) return false;
            float denom = Vector3.Dot(srcFwd, n);
            // denom must be clearly negative, meaning the beam points against the quad's forward.
            // The -1e-4 cutoff also rejects near-parallel beams, whose t would blow up.
            if (denom >= -1e-4f) return false;
            // Distance along srcFwd to the plane. Example: a source 2 in front, aimed straight in
            // with a unit forward, gives a numerator of -2 and a denom of -1, so t is 2.
            float t = Vector3.Dot(p.Quad.position - srcPos, n) / denom;
            if (t <= 0f || t > FlashlightThroughRange) return false;
            Vector3 hit = srcPos + srcFwd * t;
            Vector3 onQuad = hit - p.Quad.position;
            // Projects the hit onto the quad's right and up axes to get local offsets from its
            // center.
            float lx = Vector3.Dot(onQuad, p.Quad.right);
            float ly = Vector3.Dot(onQuad, p.Quad.up);
            const float walkHalfWidth = 0.65f;
            const float walkHalfHeight = 1.1f;
            // With slack 0.2 the accepted box is |x| < 0.85 and |y| < 1.3.
            return Mathf.Abs(lx) < walkHalfWidth + slack && Mathf.Abs(ly) < walkHalfHeight + slack;
        }

        /// <summary>
        /// Resets flashlightProxySide even when no light exists, so the next proxy records
        /// whichever side it is built for.
        /// </summary>
        private void DestroyFlashlightProxy() {
            if (flashlightProxyLight != null) {
                Destroy(flashlightProxyLight.gameObject);
                flashlightProxyLight = null;
            }
            flashlightProxySide = 0;
        }

        /// <summary>
        /// Only logs while the player center is within ActivationRadius of the quad. It prints the
        /// player's offset in the quad's local axes beside the ranges shown in the message.
        /// </summary>
        private void LogZoneDiagnostic(PortalLink link, Vector3 playerCenter) {
            Vector3 rel = playerCenter - link.Quad.position;
            float radial = rel.magnitude;
            if (radial > ActivationRadius) return;
            float zDist = Vector3.Dot(rel, link.Quad.forward);
            float xDist = Vector3.Dot(rel, link.Quad.right);
            float yDist = Vector3.Dot(rel, link.Quad.up);
            bool inRect = Mathf.Abs(xDist) < 0.65f && Mathf.Abs(yDist) < 1.5f;
            Log.LogInfo($"[PortalRenderSpike] ZONE-DIAG {link.Quad.name}: zDist={zDist:F2} xDist={xDist:F2} yDist={yDist:F2} withinRect={inRect} (need |x|<{0.65f:F2} |y|<{1.5f:F2} 0<z<{ProximityTeleportDepth:F2}) renderCount={link.RenderCount} camPos={link.PortalCam.transform.position} cooldownActive={Time.time < teleportCooldownUntil}");
        }

        /// <summary>
        /// Reads PhysGrabber's private grabbedPhysGrabObject by reflection. The FieldInfo is looked
        /// up once and cached in _grabbedPhysGrabObjectField. Returns null if there is no grabber,
        /// the field is not found, or the value is not a PhysGrabObject.
        /// </summary>
        private PhysGrabObject LocalHeldObject() {
            PhysGrabber grabber = PhysGrabber.instance;
            if (grabber == null) return null;
            if (_grabbedPhysGrabObjectField == null)
                _grabbedPhysGrabObjectField = typeof(PhysGrabber).GetField("grabbedPhysGrabObject", BindingFlags.NonPublic | BindingFlags.Instance);
            return _grabbedPhysGrabObjectField?.GetValue(grabber) as PhysGrabObject;
        }

        /// <summary>
        /// Returns the held object only if it or one of its children carries a PortalGunItem.
        /// </summary>
        private PhysGrabObject LocalHeldPortalGun() {
            PhysGrabObject held = LocalHeldObject();
            if (held != null && held.GetComponentInChildren<PortalGunItem>() != null) return held;
            return null;
        }

        /// <summary>
        /// Writes newVel and newAngVel into the impact detector's private previous-velocity fields,
        /// so its stored history already matches the new motion. Each FieldInfo is cached on first
        /// lookup, and null-conditional calls skip any field that is not found.
        /// </summary>
        private void MakeImpactContinuous(PhysGrabObject obj, Vector3 newVel, Vector3 newAngVel) {
            if (obj == null) return;
            PhysGrabObjectImpactDetector detector = obj.GetComponent<PhysGrabObjectImpactDetector>();
            if (detector == null) return;
            var t = typeof(PhysGrabObjectImpactDetector);
            if (_fPrevVel == null) _fPrevVel = t.GetField("previousVelocity", BindingFlags.NonPublic | BindingFlags.Instance);
            if (_fPrevVelRaw == null) _fPrevVelRaw = t.GetField("previousVelocityRaw", BindingFlags.NonPublic | BindingFlags.Instance);
            if (_fPrevPrevVelRaw == null) _fPrevPrevVelRaw = t.GetField("previousPreviousVelocityRaw", BindingFlags.NonPublic | BindingFlags.Instance);
            if (_fPrevAngVel == null) _fPrevAngVel = t.GetField("previousAngularVelocity", BindingFlags.NonPublic | BindingFlags.Instance);
            // Floors the divisor at 1e-4 so a zero fixed step cannot divide by zero. With dt 0.02
            // and newVel (0,-5,0), previousVelocity is set to (0,-250,0). The two raw fields get
            // the unscaled (0,-5,0).
            float dt = Mathf.Max(Time.fixedDeltaTime, 1e-4f);
            _fPrevVel?.SetValue(detector, newVel / dt);
            _fPrevAngVel?.SetValue(detector, newAngVel / dt);
            _fPrevVelRaw?.SetValue(detector, newVel);
            _fPrevPrevVelRaw?.SetValue(detector, newVel);
        }

        /// <summary>
        /// Patches the registered Portal Gun entry once. Calls are throttled: the counter rises on
        /// every call, and only every 30th call scans, so calls 1–29 return early and call 30
        /// scans. Scans repeat every 30 calls until a matching item is found.
        /// </summary>
        private void EnsurePortalItemFixup() {
            if (_portalItemFixupDone) return;
            _fixupAttempts++;
            if (_fixupAttempts % 30 != 0) return;
            var regItems = REPOLib.Modules.Items.RegisteredItems;
            if (regItems == null) return;
            foreach (var item in regItems) {
                if (item == null || item.itemName != "Portal Gun") continue;
                // Per the log message, the localized name was throwing every frame the gun was
                // visible, so it is cleared and the plain name is used instead.
                if (item.itemNameLocalized != null) {
                    item.itemNameLocalized = null;
                    Log.LogInfo("[PortalRenderSpike] FIXUP: nulled Portal Gun item.itemNameLocalized - it was throwing 'Empty Table Reference' every frame the gun was visible. Name falls back to 'Portal Gun'.");
                }
                // A fresh Value asset is created only when the price range is missing or differs
                // from 15000–20000. A matching range is left as is.
                if (item.value == null || item.value.valueMin != 15000f || item.value.valueMax != 20000f) {
                    Value goldValue = ScriptableObject.CreateInstance<Value>();
                    goldValue.valueMin = 15000f;
                    goldValue.valueMax = 20000f;
                    item.value = goldValue;
                }
                // Shop settings: a misc item, not secret, low volume, and at most one in the shop
                // and one in total.
                item.itemType = SemiFunc.itemType.item_misc;
                item.itemSecretShopType = SemiFunc.itemSecretShopType.NotSecret;
                item.itemVolume = SemiFunc.itemVolume.Low;
                item.maxAmountInShop = 1;
                item.maxAmount = 1;
                item.disabled = false;
                // Only reports whether StatsManager's dictionary holds this item; nothing is added
                // to it here.
                bool registeredInDict = StatsManager.instance != null && StatsManager.instance.itemDictionary != null && StatsManager.instance.itemDictionary.ContainsValue(item);
                Log.LogInfo($"[PortalRenderSpike] SHOP-FIXUP: Portal Gun priced {item.value.valueMin:F0}-{item.value.valueMax:F0}, itemType={item.itemType}, itemVolume={item.itemVolume}, maxAmountInShop={item.maxAmountInShop}, inStatsItemDictionary={registeredInDict} (needs true to appear in the shop).");
                // Marked done after the first matching item, even if it is not yet in the stats
                // dictionary.
                _portalItemFixupDone = true;
                break;
            }
        }

        /// <summary>
        /// Runs only on the master client or in singleplayer, and at most once every 0.4 seconds of
        /// deltaTime. It gathers the distinct PhysGrabObject roots of the active PortalGunItems and
        /// prepares each one. It then runs loss recovery on the first root and despawns every root
        /// except the one it keeps.
        /// </summary>
        private void EnforceSingleton() {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            _singletonCheckTimer -= Time.deltaTime;
            if (_singletonCheckTimer > 0f) return;
            _singletonCheckTimer = 0.4f;

            // Several PortalGunItem components under one root resolve to the same owner, and the
            // Contains check stores it only once.
            var owners = new List<PhysGrabObject>();
            foreach (PortalGunItem g in PortalGunItem.Active) {
                if (g == null) continue;
                PhysGrabObject owner = g.GetComponentInParent<PhysGrabObject>();
                if (owner != null && !owners.Contains(owner)) owners.Add(owner);
            }

            foreach (PhysGrabObject gunRoot in owners) {
                if (gunRoot == null) continue;
                // The true argument includes inactive children, so detectors on disabled parts are
                // switched off too.
                var impact = gunRoot.GetComponentsInChildren<PhysGrabObjectImpactDetector>(true);
                foreach (var i in impact) {
                    if (i != null && i.enabled) {
                        i.enabled = false;
                        Log.LogInfo($"[PortalRenderSpike] Disabled impact detector on '{i.gameObject.name}' (NullRef-spam).");
                    }
                }
                ReskinWorldGun(gunRoot);
                // Renewed on every check while someone holds the gun; 0.6 is longer than the 0.4
                // second gap between checks.
                if (gunRoot.playerGrabbing != null && gunRoot.playerGrabbing.Count > 0) {
                    gunRoot.OverrideKnockOutOfGrabDisable(0.6f);
                }
            }

            // Only the first owner in the list gets loss recovery.
            if (owners.Count >= 1) RecoverLostGun(owners[0]);

            // With zero or one gun nothing is despawned; a single gun is remembered as _knownGun.
            if (owners.Count <= 1) {
                if (owners.Count == 1) _knownGun = owners[0];
                return;
            }
            // Keeps the remembered gun if it is still present, so the same gun survives across
            // checks. Otherwise it keeps the first gun in PortalGunItem.Active order.
            PhysGrabObject keeper = (_knownGun != null && owners.Contains(_knownGun)) ? _knownGun : owners[0];
            _knownGun = keeper;
            foreach (PhysGrabObject extra in owners) {
                if (extra == keeper || extra == null) continue;
                Log.LogWarning($"[PortalRenderSpike] SINGLETON GUARD: a second Portal Gun exists - despawning the extra '{extra.name}' (one per run).");
                // Uses the detector's DestroyObject when one exists, and a plain Destroy of the
                // GameObject when not.
                PhysGrabObjectImpactDetector det = extra.GetComponent<PhysGrabObjectImpactDetector>();
                if (det != null) det.DestroyObject(false);
                else UnityEngine.Object.Destroy(extra.gameObject);
            }
        }

        /// <summary>
        /// While the gun is held, it records the holder's position plus 0.5 up. While free, it
        /// counts checks in a row with downward speed above 15. On the fourth such check it
        /// teleports the gun back. At the 0.4 second check rate, that is roughly 1.2 to 1.6 seconds
        /// of steady falling.
        /// </summary>
        private void RecoverLostGun(PhysGrabObject gun) {
            if (gun == null || gun.rb == null) return;
            if (gun.playerGrabbing != null && gun.playerGrabbing.Count > 0) {
                _gunLastHeldPos = gun.playerGrabbing[0].transform.position + Vector3.up * 0.5f;
                _gunLastHeldPosValid = true;
                _gunFreefallSamples = 0;
                return;
            }
            // Any check without fast falling clears the count, so the samples must be consecutive.
            if (gun.rb.velocity.y < -15f) {
                _gunFreefallSamples++;
            } else {
                _gunFreefallSamples = 0;
                return;
            }
            if (_gunFreefallSamples < 4) return;
            _gunFreefallSamples = 0;
            // Picks the last held position first, then 0.5 above the local player, then the gun's
            // own current position.
            Vector3 recover = _gunLastHeldPosValid
                ? _gunLastHeldPos
                : (PlayerController.instance != null ? PlayerController.instance.transform.position + Vector3.up * 0.5f : gun.rb.position);
            gun.Teleport(recover, Quaternion.identity);
            // Motion is zeroed after the teleport so the gun does not keep its falling speed.
            gun.rb.velocity = Vector3.zero;
            gun.rb.angularVelocity = Vector3.zero;
            Log.LogWarning("[PortalRenderSpike] Gun-loss safety: the Portal Gun was free-falling through the world - recovered it to its last in-bounds position (a glitch-loss, not an intentional drop).");
        }

        /// <summary>
        /// Finds the registered item whose itemName is "Portal Gun" and spawns it 1.5 along the
        /// view direction and 0.6 up from the player. It then records a purchase under the item's
        /// asset name (gunItem.name, not itemName) through StatsManager.
        /// </summary>
        private void SpawnPortalGunItemForTesting() {
            PlayerController pc = PlayerController.instance;
            if (pc == null) {
                Log.LogWarning("[PortalRenderSpike] Spawn Portal Gun item: PlayerController.instance is null (not in a run yet?).");
                return;
            }
            Item gunItem = null;
            foreach (Item item in REPOLib.Modules.Items.RegisteredItems) {
                if (item != null && item.itemName == "Portal Gun") {
                    gunItem = item;
                    break;
                }
            }
            if (gunItem == null) {
                Log.LogWarning($"[PortalRenderSpike] Spawn Portal Gun item: 'Portal Gun' not found in REPOLib.RegisteredItems (count={REPOLib.Modules.Items.RegisteredItems.Count}) - is brarerix-PortalGun/PortalGun.repobundle installed and loaded by REPOLib?");
                return;
            }
            Camera cam = FindPlayerCamera();
            // The camera forward can tilt up or down, so the spawn point follows the view pitch.
            // The body forward is used if no camera is found.
            Vector3 forward = cam != null ? cam.transform.forward : pc.transform.forward;
            Vector3 spawnPos = pc.transform.position + forward * 1.5f + Vector3.up * 0.6f;
            GameObject result = REPOLib.Modules.Items.SpawnItem(gunItem, spawnPos, Quaternion.identity);
            // The spawn has already happened; a failing purchase registration is only logged.
            try {
                StatsManager.instance?.ItemPurchase(gunItem.name);
                Log.LogInfo($"[PortalRenderSpike] Registered '{gunItem.name}' as purchased so it persists across levels (dev-spawn persistence).");
            } catch (System.Exception e) {
                Log.LogWarning($"[PortalRenderSpike] ItemPurchase register failed: {e.Message}");
            }
            Log.LogInfo($"[PortalRenderSpike] Spawned Portal Gun item at {spawnPos} (result null={result == null}). Grab it and press E to place Portal A, E again for Portal B.");
        }

        /// <summary>
        /// Clears the old pair first, so any abort below leaves no pair at all. It finds the
        /// nearest wall for A, then searches for a wall for B with three strategies in turn. B is
        /// rejected if it lands closer to A than PortalWidth.
        /// </summary>
        private void SpawnOrRespawnPair() {
            DestroyExistingPair();

            PlayerController pc = PlayerController.instance;
            if (pc == null) {
                Log.LogWarning("F3 pressed but PlayerController.instance is null (not in a run yet?).");
                return;
            }
            Camera cam = FindPlayerCamera();
            if (cam == null) {
                Log.LogWarning("F3: could not find any Camera to use as the player camera (Camera.main and controller.cameraGameObject both failed) - aborting portal spawn.");
                return;
            }

            // Rays start 0.5 above the player's transform position.
            Vector3 origin = pc.transform.position + Vector3.up * 0.5f;
            RaycastHit firstHit;
            if (!FindNearestWall(origin, pc.transform, out firstHit)) {
                Log.LogWarning($"F3: no wall found within {WallSearchDistance}m in forward/right/left/back directions (F7's search pattern) - move closer to a wall and retry.");
                return;
            }

            // Horizontal direction along the wall. For a normal of (0,0,-1), up cross normal is
            // (-1,0,0). A floor or ceiling normal is parallel to up, gives a near-zero cross
            // product, and falls back to the player's right.
            Vector3 tangent = Vector3.Cross(Vector3.up, firstHit.normal).normalized;
            if (tangent.sqrMagnitude < 0.01f) tangent = pc.transform.right;

            // Slides PortalSeparationDistance along the wall and 1 out from it, then casts back
            // into the wall to find B on the same surface.
            Vector3 offsetStart = firstHit.point + tangent * PortalSeparationDistance + firstHit.normal * 1f;
            RaycastHit secondHit;
            string usedStrategy;

            bool found = Physics.Raycast(offsetStart, -firstHit.normal, out secondHit, WallSearchDistance);
            usedStrategy = "same-wall tangent offset (10m)";
            if (!found) {
                found = FindNearestWall(offsetStart, pc.transform, out secondHit);
                usedStrategy = "general 4-direction search from tangent-offset point";
            }
            if (!found) {
                // Last resort: a ray straight behind the player from the same origin.
                found = Physics.Raycast(origin, -pc.transform.forward, out secondHit, WallSearchDistance);
                usedStrategy = "opposite-wall fallback from player position";
            }
            if (!found) {
                Log.LogWarning($"F3: found a wall for Portal A but could not find a second wall for Portal B by any strategy (same-wall offset, general search, or opposite wall) - aborting spawn. Try a bigger room.");
                return;
            }

            float separation = Vector3.Distance(firstHit.point, secondHit.point);
            if (separation < PortalWidth) {
                Log.LogWarning($"F3: Portal A and B candidate points are only {separation:F2}m apart (< portal width {PortalWidth}m) - room too small for this spike's fixed geometry, aborting.");
                return;
            }

            portalA = CreatePortal("PortalRenderSpike_A", firstHit);
            portalB = CreatePortal("PortalRenderSpike_B", secondHit);

            // Records which side of each new quad the player stands on; a positive dot with the
            // quad's forward means the front. The teleport cooldown is also cleared.
            wasInFrontOfA = Vector3.Dot(pc.transform.position - portalA.Quad.position, portalA.Quad.forward) > 0f;
            wasInFrontOfB = Vector3.Dot(pc.transform.position - portalB.Quad.position, portalB.Quad.forward) > 0f;
            teleportCooldownUntil = 0f;

            UpdatePortalActivationVisuals();
            ArmLinkSelfTest();
            Log.LogInfo($"[PortalRenderSpike] Spawned pair. A pos={firstHit.point} normal={firstHit.normal} wall='{firstHit.collider.gameObject.name}'; B pos={secondHit.point} normal={secondHit.normal} wall='{secondHit.collider.gameObject.name}' via strategy='{usedStrategy}'; separation={separation:F2}m.");
            Log.LogInfo($"[PortalRenderSpike] Walk into either portal quad to teleport out the other. Press F3 again to despawn and respawn a fresh pair at your current location.");
        }

        /// <summary>
        /// Places a floating pair on the camera's horizontal forward. A sits 4 ahead, facing the
        /// player. B goes up to 8 past A, is stopped 1 short of any wall, and needs at least 4.
        /// Without that room B goes behind the player, and with no room either way the spawn
        /// aborts. A marker cube is then placed behind B.
        /// </summary>
        private void SpawnShowcasePair() {
            DestroyExistingPair();

            PlayerController pc = PlayerController.instance;
            if (pc == null) {
                Log.LogWarning("Shift+F3 pressed but PlayerController.instance is null (not in a run yet?).");
                return;
            }
            Camera cam = FindPlayerCamera();
            if (cam == null) {
                Log.LogWarning("Shift+F3: could not find any Camera to use as the player camera - aborting showcase spawn.");
                return;
            }

            Vector3 eyePos = cam.transform.position;
            Vector3 forward = cam.transform.forward;
            // Flattens the view to horizontal. If the player looks almost straight up or down, the
            // body's forward is used instead.
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.001f) {
                forward = pc.transform.forward;
                forward.y = 0f;
            }
            forward.Normalize();

            // Facing -forward turns the portal's front toward the player.
            Quaternion lookTowardPlayer = Quaternion.LookRotation(-forward, Vector3.up);

            const float ForwardOffsetMeters = 4f;
            const float DesiredGapMeters = 8f;
            const float MinSideMeters = 4f;
            const float WallHitMargin = 1f;
            const float ClearanceMeters = 2f;

            Vector3 posA = eyePos + forward * ForwardOffsetMeters;

            // Example: a wall 6 past A gives forwardClear 5, so B sits 5 past A. With no wall
            // within 8, forwardClear is 8.
            float forwardClear = Physics.Raycast(posA, forward, out RaycastHit forwardHit, DesiredGapMeters)
                ? forwardHit.distance - WallHitMargin
                : DesiredGapMeters;

            Vector3 posB;
            Quaternion rotB;
            if (forwardClear >= MinSideMeters) {
                posB = posA + forward * forwardClear;
                rotB = lookTowardPlayer;
                if (forwardClear < DesiredGapMeters) {
                    Log.LogInfo($"[PortalRenderSpike] SHOWCASE: B clamped to {forwardClear:F1}m past A (wall '{forwardHit.collider.gameObject.name}' at {forwardHit.distance:F1}m on the A->B axis) instead of the default {DesiredGapMeters:F0}m.");
                }
            } else {
                // This ray starts at the eye, not at A, and B is measured back from there.
                float backClear = Physics.Raycast(eyePos, -forward, out RaycastHit backHit, DesiredGapMeters)
                    ? backHit.distance - WallHitMargin
                    : DesiredGapMeters;
                if (backClear >= MinSideMeters) {
                    posB = eyePos - forward * backClear;
                    // B behind the player faces along forward, back toward the player.
                    rotB = Quaternion.LookRotation(forward, Vector3.up);
                    Log.LogWarning($"[PortalRenderSpike] SHOWCASE: forward axis too cramped ({forwardClear:F1}m clear past A, need {MinSideMeters:F0}m) - Portal B placed {backClear:F1}m BEHIND the player instead, facing them.");
                } else {
                    Log.LogError($"[PortalRenderSpike] SHOWCASE ABORTED: no room for Portal B in either direction (forward {forwardClear:F1}m / backward {backClear:F1}m clear, need {MinSideMeters:F0}m). Move to a larger space and retry Shift+F3.");
                    DestroyExistingPair();
                    return;
                }
            }

            portalA = CreatePortalAt("PortalRenderSpike_A", posA, lookTowardPlayer, null);
            portalB = CreatePortalAt("PortalRenderSpike_B", posB, rotB, null);

            // The marker sits on B's back side along -bForward, 2 out if clear. If a wall is
            // closer, it goes 0.4 short of the wall but never under 0.3. A wall at 1.0 gives 0.6;
            // a wall at 0.5 gives 0.3.
            Vector3 bForward = rotB * Vector3.forward;
            Vector3 reverseAxis = -bForward;
            float reverseClear = Physics.Raycast(posB, reverseAxis, out RaycastHit reverseHit, 2f)
                ? Mathf.Max(0.3f, reverseHit.distance - 0.4f)
                : 2f;
            Vector3 markerPos = posB + reverseAxis * reverseClear;
            showcaseMarker = CreateShowcaseMarker(markerPos);
            Log.LogInfo($"SHOWCASE MARKER: magenta cube at {markerPos} - visible ONLY through portal A");

            wasInFrontOfA = Vector3.Dot(pc.transform.position - portalA.Quad.position, portalA.Quad.forward) > 0f;
            wasInFrontOfB = Vector3.Dot(pc.transform.position - portalB.Quad.position, portalB.Quad.forward) > 0f;
            teleportCooldownUntil = 0f;

            UpdatePortalActivationVisuals();
            ArmLinkSelfTest();

            // Sets the aim to pitch 0 and keeps the yaw of cameraGameObject's local rotation, so
            // the view is level. A sits at eye height on the horizontal forward.
            if (pc.cameraGameObject != null && CameraAim.Instance != null) {
                float currentBodyYaw = pc.cameraGameObject.transform.localRotation.eulerAngles.y;
                Quaternion targetAim = Quaternion.Euler(0f, currentBodyYaw, 0f);
                CameraAim.Instance.SetPlayerAim(targetAim, true);
                Log.LogInfo($"SHOWCASE: portal A centered in view at {ForwardOffsetMeters:F1}m");
            } else {
                Log.LogWarning($"SHOWCASE: spawned pair but could NOT force-aim the camera (cameraGameObject null={pc.cameraGameObject == null}, CameraAim.Instance null={CameraAim.Instance == null}) - portal A is {ForwardOffsetMeters}m ahead at eye height along the camera's pre-spawn horizontal forward, but centering is not guaranteed.");
            }

            Log.LogInfo($"[PortalRenderSpike] SHOWCASE spawn: A pos={posA} B pos={posB} axis={forward} (floating, both facing the player; walk forward through A to exit B; plain F3 for the normal wall-mounted spawn).");
        }

        /// <summary>
        /// Entry point taking a bool: true fires portal A and false fires portal B.
        /// </summary>
        public void FirePortalFromItem(bool portalA) {
            FirePortal(portalA ? PortalId.A : PortalId.B);
        }

        /// <summary>
        /// Checks that a portal centered at point on a surface with this normal has solid, nearly
        /// parallel, flat backing across its footprint. The half extents are 0.598 by 1.012. Every
        /// sample has to pass.
        /// </summary>
        private bool PortalFitsSurface(Vector3 point, Vector3 normal) {
            // Builds a frame on the surface: world up projected onto the surface is the vertical
            // guide (world forward stands in for up when the surface is horizontal), and the width
            // axis runs across the surface at right angles to it.
            Vector3 tangentGuide = Vector3.up - Vector3.Dot(Vector3.up, normal) * normal;
            if (tangentGuide.sqrMagnitude < 0.0001f) {
                tangentGuide = Vector3.forward - Vector3.Dot(Vector3.forward, normal) * normal;
            }
            tangentGuide.Normalize();
            Vector3 widthAxis = Vector3.Cross(tangentGuide, normal).normalized;
            float halfWidth = 0.598f;
            float halfHeight = 1.012f;
            const float PortalCornerRadialLimit = 1.02f;
            const float MaxDepthStep = 0.04f;
            for (int ix = -2; ix <= 2; ix++) {
                for (int iy = -2; iy <= 2; iy++) {
                    float u = ix * 0.5f;
                    float v = iy * 0.5f;
                    // Samples a 5x5 grid in half steps of the half-extents. Points with u²+v² >
                    // 1.02 are skipped, which drops the four outer corners (2.0) and points such as
                    // (1, 0.5) at 1.25, so 13 samples remain, a roughly elliptical footprint.
                    if (u * u + v * v > PortalCornerRadialLimit) continue;
                    Vector3 spot = point + widthAxis * (u * halfWidth) + tangentGuide * (v * halfHeight);
                    // Each sample casts from 0.15 out along the normal, 0.5 long, so it reaches
                    // 0.35 behind the plane. It hits colliders on any layer and ignores triggers.
                    // A miss means an edge or hole.
                    if (!Physics.Raycast(spot + normal * 0.15f, -normal, out RaycastHit hit, 0.50f, ~0, QueryTriggerInteraction.Ignore)) {
                        return false;
                    }
                    // The hit surface must lie within about 16 degrees of the portal normal (cos ≈
                    // 0.96).
                    if (Vector3.Dot(hit.normal, normal) < 0.96f) {
                        return false;
                    }
                    // Each sample's depth must stay within MaxDepthStep of the center plane, so
                    // steps and bumps fail the fit.
                    if (Mathf.Abs(Vector3.Dot(hit.point - point, normal)) > MaxDepthStep) {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Returns true and leaves point unchanged if the center already fits. Otherwise it probes
        /// around the point and moves point to the first fitting hit. On failure point is not
        /// changed.
        /// </summary>
        private bool AutoFitPoint(ref Vector3 point, Vector3 normal) {
            if (PortalFitsSurface(point, normal)) {
                return true;
            }
            Vector3 tangentGuide = Vector3.up - Vector3.Dot(Vector3.up, normal) * normal;
            if (tangentGuide.sqrMagnitude < 0.0001f) {
                tangentGuide = Vector3.forward - Vector3.Dot(Vector3.forward, normal) * normal;
            }
            tangentGuide.Normalize();
            Vector3 widthAxis = Vector3.Cross(tangentGuide, normal).normalized;
            int defaultLayer = LayerMask.NameToLayer("Default");
            // Example: if the larger of PortalWidth and PortalHeight were 2.5, the radius would be
            // 1.5, giving rings at 0.2 up to 1.4.
            float searchRadius = Mathf.Max(PortalWidth, PortalHeight) * 0.6f;
            const float RingStep = 0.2f;
            const float ProbeLift = 0.25f;
            // Searches in rings of radius RingStep, RingStep×2 and so on, with 8 directions 45
            // degrees apart per ring. The nearest ring that fits wins.
            for (float r = RingStep; r <= searchRadius; r += RingStep) {
                for (int i = 0; i < 8; i++) {
                    // Angle 0 lies along the width axis and 90 degrees lies along the up guide.
                    // Within a ring, probes go counterclockwise.
                    float angle = i * (Mathf.PI * 0.25f);
                    Vector3 probe = point + widthAxis * (Mathf.Cos(angle) * r) + tangentGuide * (Mathf.Sin(angle) * r);
                    // Probes cast from 0.25 out, 0.6 long.
                    if (!Physics.Raycast(probe + normal * ProbeLift, -normal, out RaycastHit hit, 0.6f, ~0, QueryTriggerInteraction.Ignore)) continue;
                    // Only Default-layer colliders count, unlike PortalFitsSurface, which accepts
                    // any layer.
                    if (hit.collider == null || hit.collider.gameObject.layer != defaultLayer) continue;
                    if (Vector3.Dot(hit.normal, normal) <= 0.9f) continue;
                    // The full fit is checked with the hit's own point and normal, so a slightly
                    // tilted nearby patch can still qualify.
                    if (!PortalFitsSurface(hit.point, hit.normal)) continue;
                    point = hit.point;
                    return true;
                }
            }
            return false;
        }
    }
}
