using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;

namespace PortalRenderSpike;

public partial class Plugin : BaseUnityPlugin
{
    /// <summary>Cut a hole in the wall each portal quad sits in: rows of BoxColliders along the quad's
    /// own plane, leaving an elliptical gap over the opening, and gating each cell on a RAY-CAST:
    /// only cells backed by THIS portal's wall hit (or its protruding trim) get a box.</summary>
    /// <param name="link">The link whose quad defines the aperture area and backing wall.</param>
    /// <returns>The root aperture GameObject with boxes and zero-friction materials.</returns>
    GameObject BuildPortalAperture(PortalLink link)
    {
        var root = new GameObject("PortalAperture");
        root.transform.SetPositionAndRotation(link.Quad.position, link.Quad.rotation);
        float hw = 0.65f, hh = 1.10f, zc = -0.255f;
        int def = LayerMask.NameToLayer("Default");
        Vector3 fwd = link.Quad.forward; // the axis the ray-cast gate probes along
        // Zero friction and no bounce, so nothing can come to rest on an aperture box.
        var frictionless = new PhysicMaterial("PortalApertureZeroFriction")
        {
            dynamicFriction = 0f, staticFriction = 0f, frictionCombine = PhysicMaterialCombine.Minimum, bounciness = 0f,
        };
        int boxCount = 0;
        bool CellBacked(float cx, float cy)
        {
            // Cells within 0.18 of the quad's half extents count as backed without a probe, so the
            // boxes nearest the opening never depend on a ray landing on the wall.
            if (Mathf.Abs(cx) < hw + 0.18f && Mathf.Abs(cy) < hh + 0.18f)
                return true; // over the quad
            Vector3 cell = root.transform.TransformPoint(new Vector3(cx, cy, 0f));
            // The ray starts 0.7 in front of the cell along probeDir and travels back through it,
            // so a wall on either face of the quad is found whichever way the quad points.
            foreach (Vector3 probeDir in new[] { fwd, -fwd }) // both sides: the quad may face either way
            foreach (RaycastHit rh in Physics.RaycastAll(
                cell + probeDir * 0.7f, -probeDir, WallProbeLength,
                ~0, QueryTriggerInteraction.Ignore))
            {
                // A normal whose dot with up is above 0.7 is within about 45 degrees of vertical,
                // so floors and ceilings are skipped and only wall-like faces can back a cell.
                if (rh.collider == null || Mathf.Abs(Vector3.Dot(rh.normal, Vector3.up)) > 0.7f)
                    continue; // skip floors and ceilings
                // vertical surface only: quad's own wall, or a protrusion
                if (rh.collider == link.Hit || link.TrimColliders.Contains(rh.collider))
                    return true;
            }
            // A cell hit only by some other wall, or by nothing, gets no box, so the aperture
            // never extends past the edge of the wall the portal sits on.
            return false;
        }
        // AddBox takes one merged horizontal run [cxMin, cxMax] in the quad's local X at row
        // height cy with row thickness rh.
        void AddBox(float cxMin, float cxMax, float cy, float rh)
        {
            float bx = cxMax - cxMin;
            // Runs narrower than 0.001 are dropped rather than producing a degenerate box.
            if (bx <= 0.001f) return;
            var box = new GameObject("ApertureBox");
            box.transform.SetParent(root.transform, false);
            // Boxes sit at local z = zc (-0.255), ApertureBoxDepth (0.35) deep: 0.08 to 0.43 behind
            // the quad plane, just inside the wall face (0.05 behind it), so they fill the wall
            // around the opening and stay off the quad face.
            box.transform.localPosition = new Vector3((cxMin + cxMax) * 0.5f, cy, zc);
            box.layer = def;
            var col = box.AddComponent<BoxCollider>();
            col.size = new Vector3(bx, rh, ApertureBoxDepth);
            col.material = frictionless;
            boxCount++;
        }
        // Thin rows near the opening, taller rows above and below it.
        float cy = -2.825f;
        // Rows start at -2.825 and stack by jh until cy reaches 2.9, so the frame covers roughly
        // 2.8 above and below the quad centre.
        while (cy < 2.9f)
        {
            // Rows within hh + 0.15 of the centre are 0.15 thick and all others are 0.5, which
            // gives a finer staircase along the curved edge of the ellipse.
            float jh = Mathf.Abs(cy) < hh + 0.15f ? 0.15f : 0.5f;
            var spans = new List<(float, float)>();
            // The ellipse gap is only cut where the row lies inside the quad's half height of
            // 1.10; rows beyond it run the full span.
            if (Mathf.Abs(cy) < hh)
            {
                // Within the quad's height: leave out the row's cross-section of the
                // ellipse around the opening, so two spans remain either side of it.
                float e = hw * Mathf.Sqrt(Mathf.Max(0f, 1f - cy / hh * (cy / hh)));
                spans.Add((-1.5f, -e));
                spans.Add((+e, +1.5f));
            }
            else
                spans.Add((-1.5f, 1.5f));   // above/below the opening: full-width row
            foreach ((float rMin, float rMax) in spans)
            {
                // NaN marks that no run of backed cells is open yet.
                float run = float.NaN;
                // Probe cells along each span; merge contiguous backed ones into single boxes.
                const float step = 0.25f;
                // The 0.0001 margin stops float drift from adding a zero-width cell at the end of
                // the span.
                for (float cx = rMin; cx < rMax - 0.0001f; cx += step)
                {
                    // The last cell is clamped to rMax, so a span not divisible by 0.25 still ends
                    // exactly on its edge.
                    float a = cx, b = Mathf.Min(cx + step, rMax);
                    if (CellBacked((a + b) * 0.5f, cy))
                    {
                        if (float.IsNaN(run)) run = a;
                    }
                    else if (!float.IsNaN(run)) { AddBox(run, a, cy, jh); run = float.NaN; }
                }
                // A run still open when the span ends is closed at rMax.
                if (!float.IsNaN(run)) AddBox(run, rMax, cy, jh);
            }
            cy += jh;
        }
        // The player is set to ignore these boxes. They are only there to block everything else,
        // and they sit in the player's path into the portal.
        IgnorePlayerVsRim(root);
        Log.LogInfo($"[PortalRenderSpike] Stage D APERTURE built for {link.Quad.name}: {boxCount} frame boxes (row-stepped ellipse, raycast-gated to the ignored wall).");
        return root;
    }

    /// <summary>Make the local player's solid colliders ignore every collider under <paramref name="rim"/>,
    /// so the player can never touch or shove it.</summary>
    /// <param name="rim">The object whose colliders should stop blocking the local player.</param>
    void IgnorePlayerVsRim(GameObject rim)
    {
        var pc = PlayerController.instance;
        // The method does nothing when there is no local player yet or no rim object.
        if (pc == null || rim == null) return;
        var rimCols = rim.GetComponentsInChildren<Collider>();
        foreach (var pcol in pc.GetComponentsInChildren<Collider>())
        {
            // Trigger colliders on the player are skipped, because only solid contacts matter
            // here.
            if (pcol == null || pcol.isTrigger) continue;
            foreach (var rc in rimCols)
                if (rc != null) Physics.IgnoreCollision(pcol, rc, true);
        }
    }

    /// <summary>Clone the player camera's PostProcessLayer onto the portal camera, so the through-view
    /// is post-processed like the main view. The layer type is found by name and driven by reflection,
    /// since it lives in a game assembly this plugin does not reference. Failure is logged, not fatal.</summary>
    /// <param name="source">Player <see cref="Camera"/> that already owns the PostProcessLayer.</param>
    /// <param name="destination">Portal camera receiving the clone with matching resources.</param>
    void TryClonePostProcessLayer(Camera source, Camera destination)
    {
        try
        {
            Component sourceLayer = null;
            foreach (var c in source.GetComponents<Component>())
                if (c != null && c.GetType().Name == "PostProcessLayer") { sourceLayer = c; break; }
            if (sourceLayer == null)
            {
                Log.LogWarning("[PortalRenderSpike] Player camera has NO PostProcessLayer component - portal cameras get raw-scene rendering. If the through-view is dark, the brightening lives elsewhere (check the CAMERA-DUMP log line for what components ARE on the camera).");
                return;
            }
            var type = sourceLayer.GetType();
            // The component is added by its runtime type, since PostProcessLayer cannot be named
            // at compile time.
            var cloned = destination.gameObject.AddComponent(type);
            // Init the clone with the source's resources.
            var field = type.GetField("m_Resources", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            var method = type.GetMethod("Init", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            var res = field != null ? field.GetValue(sourceLayer) : null;
            // Init is called only when both the m_Resources value and the Init method were found.
            // Otherwise the clone stays uninitialised and this is logged.
            if (res != null && method != null) method.Invoke(cloned, new object[] { res });
            else Log.LogWarning("[PortalRenderSpike] PostProcessLayer clone: could not transfer m_Resources (field=" + (field != null ? "found" : "MISSING") + ", Init=" + (method != null ? "found" : "MISSING") + ") - the cloned layer may throw internally.");
            // Copy the volume layer; the volume trigger is the portal camera itself.
            var volLayerField = type.GetField("volumeLayer");
            if (volLayerField != null) volLayerField.SetValue(cloned, volLayerField.GetValue(sourceLayer));
            // The portal camera becomes its own volume trigger, so volumes are blended at the
            // portal camera's position.
            type.GetField("volumeTrigger")?.SetValue(cloned, destination.transform);
            var aaField = type.GetField("antialiasingMode");
            // Enum value 0 is written into antialiasingMode, whatever its type, without naming the
            // enum.
            if (aaField != null) aaField.SetValue(cloned, System.Enum.ToObject(aaField.FieldType, 0));
            var behaviour = cloned as Behaviour;
            var volLayerAfter = volLayerField != null ? volLayerField.GetValue(cloned) : null;
            Log.LogInfo($"[PortalRenderSpike] Cloned PostProcessLayer onto {destination.gameObject.name}: enabled={(behaviour != null ? behaviour.enabled.ToString() : "n/a")} resourcesTransferred={(res != null)} volumeLayer={(volLayerAfter is LayerMask _l ? "0x" + _l.value.ToString("X") : volLayerAfter?.ToString() ?? "unset")} volumeTrigger=self AAoff=true - through-view should match REPO's graded look instead of raw/near-black.");
        }
        catch (Exception e)
        {
            // Any reflection failure is caught here, so the portal camera still renders, only
            // without post-processing.
            Log.LogWarning($"[PortalRenderSpike] PostProcessLayer clone FAILED: {e.GetType().Name}: {e.Message} - portal view will render without post-processing (likely dark). This log line is the evidence trail; the self-test readback will show whether pixels are otherwise alive.");
        }
    }

    /// <summary>
    /// Returns the portal screen shader, cached after the first call. It tries the bundle first,
    /// then a list of stock shaders in order, then "Diffuse".
    /// </summary>
    Shader FindPortalShader()
    {
        if (_cachedShader != null) return _cachedShader;

        // Real asset first: the ported "Custom/Portal" shader, shipped as an AssetBundle alongside this DLL.
        var portalShader = TryLoadPortalShaderFromBundle();
        if (portalShader)
        {
            Log.LogInfo("[PortalRenderSpike] Using the PORTED Sebastian Lague \"Custom/Portal\" shader (screen-space sampling) from portalrenderspikebundle - this is the real ported asset, not a placeholder.");
            _cachedShader = portalShader;
            return _cachedShader;
        }

        Log.LogWarning("[PortalRenderSpike] Could not load the ported Portal shader from portalrenderspikebundle - falling back to a stock Unlit material (mesh-UV sampling). This WILL look wrong off-axis (image reads as painted on the quad, not a true window) - see the report for the full artifact description.");

        // These names are tried in order and the first that resolves is used.
        foreach (var name in new[] { "Unlit/Texture", "Sprites/Default", "UI/Default", "Standard" })
        {
            var s = Shader.Find(name);
            if (s != null) { Log.LogInfo($"[PortalRenderSpike] Fallback: using stock shader '{name}' for the portal screen material."); _cachedShader = s; return s; }
        }
        Log.LogWarning("[PortalRenderSpike] None of the expected built-in shader names resolved via Shader.Find either - falling back to \"Diffuse\", which may ALSO fail. If so, portal quads will render magenta/default and this is a real spike blocker to report.");
        // The result is cached even when Find returns null, so a later call with a non-null cache
        // skips the whole search.
        _cachedShader = Shader.Find("Diffuse");
        return _cachedShader;
    }

    /// <summary>Load the shipped portal shader from the local <c>portalrenderspikebundle</c> asset next to this DLL, if
    /// present. Returns null (caller falls back to a stock shader) if the bundle file is missing, the
    /// asset isn't in it, or anything throws (e.g. bundle built against an incompatible Unity version).</summary>
    /// <returns>The portal shader instance, or <c>null</c> when the bundle cannot supply one.</returns>
    Shader TryLoadPortalShaderFromBundle()
    {
        // The bundle file is opened only once. Later calls only query the cached bundle, or return
        // null if the earlier load failed.
        if (_bundleLoadAttempted) return _cachedBundle ? _cachedBundle.LoadAsset<Shader>(PortalShaderAssetPath) : null;
        _bundleLoadAttempted = true;
        try
        {
            // The bundle path is resolved next to this plugin's DLL. The empty-string fallback
            // applies when the directory is null.
            string path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? "", BundleFileName);
            if (!System.IO.File.Exists(path))
            {
                Log.LogWarning($"[PortalRenderSpike] Bundle not found at expected path '{path}' (should ship in the same plugin folder as the DLL).");
                return null;
            }
            _cachedBundle = AssetBundle.LoadFromFile(path);
            if (_cachedBundle == null) { Log.LogWarning($"[PortalRenderSpike] AssetBundle.LoadFromFile returned null for '{path}' - bundle may be corrupt or built for the wrong platform."); return null; }
            var shader = _cachedBundle.LoadAsset<Shader>(PortalShaderAssetPath);
            if (shader == null) Log.LogWarning($"[PortalRenderSpike] Bundle loaded but LoadAsset<Shader>(\"{PortalShaderAssetPath}\") returned null.");
            return shader;
        }
        catch (Exception e)
        {
            Log.LogWarning($"[PortalRenderSpike] Exception loading {BundleFileName}: {e.Message}");
            return null;
        }
    }

    /// <summary>Load the <c>portalgunvisuals</c> bundle (the gun model) from beside this DLL, once.</summary>
    /// <returns>The loaded <see cref="AssetBundle"/>, or <c>null</c> if it's missing or fails to resolve.</returns>
    AssetBundle LoadVisualsBundle()
    {
        // The load is attempted only once, even after a failure, so a missing file is warned about
        // only once.
        if (_visualsBundleTried) return _visualsBundle;
        _visualsBundleTried = true;
        try
        {
            var baseDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? "";
            var path = System.IO.Path.Combine(baseDir, "portalgunvisuals");
            if (!System.IO.File.Exists(path))
            {
                Log.LogWarning($"[PortalRenderSpike] portalgunvisuals bundle not found at '{path}' - viewmodel disabled.");
                return null;
            }
            _visualsBundle = AssetBundle.LoadFromFile(path);
            Log.LogInfo(_visualsBundle ? "[PortalRenderSpike] loaded portalgunvisuals bundle." : "[PortalRenderSpike] portalgunvisuals load returned null.");
            return _visualsBundle;
        }
        catch (Exception e) { Log.LogWarning($"[PortalRenderSpike] portalgunvisuals load threw: {e.Message}"); return null; }
    }

    /// <summary>Ring mesh of <c>seg</c> segments spanning radii <paramref name="innerA"/>/<paramref name="innerB"/> with width <paramref name="w"/>,
    /// built from quad strips (two triangles per segment).</summary>
    static Mesh MakeRimRingMesh(int seg, float innerA, float innerB, float w)
    {
        var verts = new List<Vector3>();
        for (int i = 0; i < seg; i++)
        {
            // Vertices come in pairs per segment: even indices lie on the inner ellipse and odd
            // indices on the outer one, w further out.
            float ang = i / (float)seg * Mathf.PI * 2f;
            float c = Mathf.Cos(ang), s = Mathf.Sin(ang);
            verts.Add(new Vector3(c * innerA, s * innerB, 0f));
            verts.Add(new Vector3(c * (innerA + w), s * (innerB + w), 0f));
        }
        var tris = new List<int>();
        // Both windings, so the ring shows from either side.
        for (int i = 0; i < seg; i++)
        {
            // The modulo wraps the last segment back to vertex pair 0, which closes the ring.
            int a = i * 2, b = i * 2 + 1, c1 = ((i + 1) % seg) * 2, d = ((i + 1) % seg) * 2 + 1;
            tris.Add(a); tris.Add(b); tris.Add(d);
            tris.Add(a); tris.Add(d); tris.Add(c1);
            // The same quad is added again with reversed winding.
            tris.Add(a); tris.Add(d); tris.Add(b);
            tris.Add(a); tris.Add(c1); tris.Add(d);
        }
        var mesh = new Mesh { name = "PortalRimGlowMesh" };
        mesh.SetVertices(verts);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>Rebuild the portal's trim list: the static, non-floor colliders that rays cast along
    /// the quad's normal (both directions) hit over a roughly elliptical grid across its opening.</summary>
    /// <param name="portal">The portal whose opening is probed.</param>
    void ClearProtrudingTrim(PortalLink portal)
    {
        // Without a backing wall hit there is nothing to probe against, and the existing trim list
        // is left as it is.
        if (portal == null || portal.Hit == null) return;
        portal.TrimColliders.Clear();
        Vector3 quadPos = portal.Quad.position;
        Vector3 nv = portal.Quad.forward;
        Vector3 axis = portal.Quad.right; // quad local +X
        Vector3 up = portal.Quad.up;      // quad local +Y
        float hw = 0.65f, hh = 1.10f;

        var colliders = new HashSet<Collider>();
        // A 7x7 grid in steps of 1/3 spans the quad's half extents plus a margin of 0.15.
        for (int ix = -3; ix <= 3; ix++)
        for (int iy = -3; iy <= 3; iy++)
        {
            float ax = ix / 3f, ay = iy / 3f;
            // Corner points whose normalised distance squared is above 1.25 are dropped. For
            // example, (1, 2/3) gives 1.44 and is skipped, while (1, 1/3) gives 1.11 and is kept.
            if (ax * ax + ay * ay > 1.25f) continue; // keep the grid roughly elliptical
            var pos = quadPos + axis * (ax * (hw + 0.15f)) + up * (ay * (hh + 0.15f));
            foreach (Vector3 rd in new[] { nv, -nv }) // both directions
            {
                foreach (RaycastHit rh in Physics.RaycastAll(
                    pos + rd * 0.7f, -rd, WallProbeLength, ~0, QueryTriggerInteraction.Ignore))
                {
                    if (rh.collider == null || Mathf.Abs(Vector3.Dot(rh.normal, Vector3.up)) > 0.7f)
                        continue; // floors excluded
                    // Triggers and colliders on rigidbodies are skipped, so only static geometry
                    // becomes trim.
                    if (rh.collider.isTrigger || rh.collider.attachedRigidbody != null) continue;
                    if (rh.collider.GetComponentInParent<PortalGunItem>() != null) continue;
                    // The portal's own children are excluded, so the portal never counts as its
                    // own trim.
                    if (rh.collider.transform.IsChildOf(portal.Quad)) continue;
                    // The HashSet stops one collider that is hit by many rays from being listed
                    // more than once.
                    colliders.Add(rh.collider);
                }
            }
        }
        portal.TrimColliders.AddRange(colliders);
        Log.LogInfo($"[PortalRenderSpike] P6: de-collided {portal.TrimColliders.Count} collider(s) in {portal.Quad.name}'s opening (ray-cast along normal; floors excluded).");
    }

    /// <summary>Log the renderers under the local player's avatar root once (diagnostics).</summary>
    void LogPlayerAvatarRenderers()
    {
        if (_loggedAvatarRenderers) return;
        var avatar = PlayerAvatar.instance;
        if (avatar == null)
        {
            Log.LogInfo("[PLAYERMODEL-DIAG] PlayerAvatar.instance null at portal creation - retry next placement.");
            return;
        }
        // The flag is set only once an avatar exists, so an early call can retry later.
        _loggedAvatarRenderers = true;
        Transform root = avatar.transform;
        while (root.parent != null) root = root.parent;
        var renderers = root.GetComponentsInChildren<Renderer>(true);
        Log.LogInfo($"[PLAYERMODEL-DIAG] avatar root '{root.name}' subtree has {renderers.Length} renderer(s) (showing enabled + skinned/mesh):");
        int shown = 0;
        foreach (var r in renderers)
        {
            if (r == null) continue;
            if (!(r.enabled || r is SkinnedMeshRenderer || (r is MeshRenderer && r.name != "Cube"))) continue;
            // Output stops after 40 renderers.
            if (shown++ >= 40)
            {
                Log.LogInfo("[PLAYERMODEL-DIAG]   ... (truncated)");
                return;
            }
            Log.LogInfo($"[PLAYERMODEL-DIAG]   '{GetHierarchyPath(r.transform, root)}' layer={LayerMask.LayerToName(r.gameObject.layer)}({r.gameObject.layer}) enabled={r.enabled} active={r.gameObject.activeInHierarchy} type={r.GetType().Name}");
        }
    }

    /// <summary>Slash-separated path of names from <paramref name="stopAt"/> down to <paramref name="t"/>.</summary>
    static string GetHierarchyPath(Transform t, Transform stopAt)
    {
        var names = new List<string>();
        // stopAt.parent is the bound, so stopAt itself is included as the first name in the path.
        for (var cur = t; cur != null && cur != stopAt.parent; cur = cur.parent)
            names.Insert(0, cur.name);
        return string.Join("/", names);
    }

    /// <summary>
    /// Builds the held gun model once, parented to the player camera. Any missing piece (bundle,
    /// camera or prefab) returns early, and the next call tries again.
    /// </summary>
    void EnsureViewmodel()
    {
        if (_viewmodel != null) return;
        var bundle = LoadVisualsBundle();
        if (bundle == null) return;
        var cam = FindPlayerCamera();
        if (cam == null) return;
        var prefab = bundle.LoadAsset<GameObject>(WorldModelPrefabName);
        if (prefab == null)
        {
            Log.LogWarning($"[PortalRenderSpike] viewmodel prefab '{WorldModelPrefabName}' not in bundle - viewmodel disabled.");
            return;
        }
        _viewmodel = UnityEngine.Object.Instantiate(prefab);
        _viewmodel.name = "PortalGunViewmodel(rt)";
        _viewmodel.transform.SetParent(cam.transform, false);
        _viewmodel.transform.localPosition = VmBasePos;
        _viewmodel.transform.localRotation = Quaternion.Euler(-90f, 180f, 0f);
        _viewmodel.transform.localScale = Vector3.one;
        _viewmodelAnimator = _viewmodel.GetComponentInChildren<Animator>();

        // The viewmodel goes on a spare layer, which the player camera renders and both portal
        // cameras cull, so the gun does not show through portals.
        _viewmodelLayer = FindUnusedLayer();
        if (_viewmodelLayer >= 0)
        {
            SetLayerRecursive(_viewmodel, _viewmodelLayer);
            cam.cullingMask |= 1 << _viewmodelLayer;
            if (portalA?.PortalCam != null) portalA.PortalCam.cullingMask &= ~(1 << _viewmodelLayer);
            if (portalB?.PortalCam != null) portalB.PortalCam.cullingMask &= ~(1 << _viewmodelLayer);
        }
        else { _viewmodelLayer = 0; SetLayerRecursive(_viewmodel, 0); }

        var renderers = _viewmodel.GetComponentsInChildren<Renderer>();
        foreach (var r in renderers) { r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; }
        // Bounds are recalculated on the shared meshes, which also affects any other users of the
        // same mesh assets.
        foreach (var mf in _viewmodel.GetComponentsInChildren<MeshFilter>()) { if (mf.sharedMesh != null) mf.sharedMesh.RecalculateBounds(); }
        foreach (var skr in _viewmodel.GetComponentsInChildren<SkinnedMeshRenderer>()) { if (skr.sharedMesh != null) skr.sharedMesh.RecalculateBounds(); skr.updateWhenOffscreen = true; }
        // The animator is switched off, so the model holds its imported pose.
        if (_viewmodelAnimator != null) _viewmodelAnimator.enabled = false;

        // Hide the PotatOS parts that come with the model.
        foreach (var r in _viewmodel.GetComponentsInChildren<Renderer>()) { if (r.name.ToLower().Contains("potatos")) r.enabled = false; }

        // Re-bind each material's shader by name so it resolves against the game's loaded shaders.
        var diag = new System.Text.StringBuilder();
        foreach (var r in _viewmodel.GetComponentsInChildren<Renderer>())
        {
            // Renderer.materials returns per-renderer copies. The array is assigned back after the
            // shader swap.
            var mats = r.materials;
            for (int mi = 0; mi < mats.Length; mi++)
            {
                var m = mats[mi];
                if (m == null) continue;
                string baseName = m.shader != null ? m.shader.name : "Standard";
                var good = Shader.Find(baseName) ?? Shader.Find("Standard") ?? Shader.Find("Sprites/Default");
                diag.Append($"[{r.name}: {baseName}->{(good != null ? good.name : "NULL")}] ");
                if (good != null) m.shader = good;
            }
            r.materials = mats;
        }
        Log.LogInfo($"[PortalRenderSpike] viewmodel shader re-bind: {diag}");

        // The viewmodel starts inactive.
        _viewmodel.SetActive(false);
        var matSummary = new System.Text.StringBuilder();
        foreach (var r in renderers) { var m = r.sharedMaterial; matSummary.Append($"[{r.gameObject.name}:{(m != null ? m.shader.name : "NO-MAT")}:tex={(m != null && m.mainTexture != null)}] "); }
        // The combined bounds start from the first renderer, or from an empty Bounds when there
        // are none. They are used only for the log line.
        var bounds = renderers.Length > 0 ? renderers[0].bounds : new Bounds();
        foreach (var r in renderers) bounds.Encapsulate(r.bounds);
        Log.LogInfo($"[PortalRenderSpike] viewmodel ready: layer={_viewmodelLayer} parentCam='{cam.name}' camEnabled={cam.enabled} camDepth={cam.depth} camTarget={(cam.targetTexture != null ? cam.targetTexture.name : "screen")} animator={_viewmodelAnimator != null} renderers={renderers.Length} boundsSize={bounds.size} boundsCenter={bounds.center} vmWorldPos={_viewmodel.transform.position} camNearClip={cam.nearClipPlane} camMaskHasLayer={((cam.cullingMask & (1 << _viewmodelLayer)) != 0)} scale={_viewmodel.transform.lossyScale} mats={matSummary}");
    }

    /// <summary>Replace a world gun's placeholder meshes with the gun model from the visuals bundle, once per gun.</summary>
    /// <param name="gun">The physical world-item (PhysGrabObject) to re-skin.</param>
    void ReskinWorldGun(PhysGrabObject gun)
    {
        // Guns are tracked by instance ID, so each one is reskinned at most once.
        if (gun == null || _reskinnedGuns.Contains(gun.GetInstanceID())) return;
        var bundle = LoadVisualsBundle();
        if (bundle == null) return;
        var prefab = bundle.LoadAsset<GameObject>(WorldModelPrefabName);
        // A prefab missing from the bundle still marks the gun as done, so the lookup is not
        // repeated every time.
        if (prefab == null) { _reskinnedGuns.Add(gun.GetInstanceID()); return; }
        _reskinnedGuns.Add(gun.GetInstanceID());
        // Disable the gun's placeholder meshes; our instance takes their place.
        foreach (var r in gun.GetComponentsInChildren<MeshRenderer>())
        {
            // The name check skips the model this method adds, so it is not disabled along with
            // the placeholders.
            if (r == null || r.name == "PortalGunWorldModel(rt)") continue;
            r.enabled = false;
        }
        var world = UnityEngine.Object.Instantiate(prefab, gun.transform);
        world.name = "PortalGunWorldModel(rt)";
        world.transform.localPosition = Vector3.zero;
        world.transform.localRotation = Quaternion.identity;
        world.transform.localScale = Vector3.one;
        Log.LogInfo($"[PortalRenderSpike] Re-skinned world gun '{gun.name}' with the Portal world model.");
    }

    /// <summary>First layer from 8 upward that has no name, or -1 when all are named.</summary>
    static int FindUnusedLayer()
    {
        // The search starts at 8, so the low layers are never returned. An unnamed layer is
        // treated as free.
        for (int i = 8; i < 32; i++)
            if (string.IsNullOrEmpty(LayerMask.LayerToName(i))) return i;
        return -1;
    }

    /// <summary>Move a whole subtree to the given layer.</summary>
    /// <param name="go">Root object of the subtree.</param>
    /// <param name="layer">Unity layer index 0-31 (see <see cref="FindUnusedLayer"/>).</param>
    static void SetLayerRecursive(GameObject go, int layer)
    {
        go.layer = layer;
        foreach (Transform t in go.transform) SetLayerRecursive(t.gameObject, layer);
    }
}
