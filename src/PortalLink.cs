using System.Collections.Generic;
using UnityEngine;

namespace PortalRenderSpike;

/// <summary>
/// One placed portal: the screen quad, the camera whose view the partner portal shows, and the
/// scene pieces built or changed around the opening, kept so DestroyPortalLink can undo them.
/// </summary>
public class PortalLink
{
    /// <summary>The screen quad; its forward points out of the wall, so z &gt; 0 is in front.</summary>
    public Transform Quad;
    /// <summary>Rendered by hand (disabled) into <see cref="Texture"/>, which the partner's screen shows.</summary>
    public Camera PortalCam;
    public RenderTexture Texture;
    public MeshRenderer ScreenRenderer;
    /// <summary>The wall the portal sits on; null for a floating portal.</summary>
    public Collider Hit;
    public GameObject Rim;
    /// <summary>The aperture frame around the opening, built only when <see cref="Hit"/> was found.</summary>
    public GameObject RimCollider;
    public GameObject SwirlOverlay;
    public Material SwirlMat;
    /// <summary>Renders done by <see cref="PortalCam"/>, for the diagnostics lines.</summary>
    public int RenderCount;
    /// <summary>Static colliders in the opening besides the wall (filled by ClearProtrudingTrim); holes ignore them with the wall.</summary>
    public readonly List<Collider> TrimColliders = new List<Collider>();
    /// <summary>Scene renderers this portal hid; DestroyPortalLink turns them back on.</summary>
    public readonly List<Renderer> ClearedRenderers = new List<Renderer>();
}
