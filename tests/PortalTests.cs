// Jobs 2-5 and the developer keys F3, Shift+F3, B and ';': the gun's portal mode, firing, clearing and the portal views.
using System.Linq;
using PortalRenderSpike;
using UnityEngine;
using Xunit;

namespace Tests;

public abstract class PortalWorld : World
{
    protected PortalWorld(string config = "[Debug]\nDevKeys = true\n") : base(config) { }
    protected PortalLink A => Get<PortalLink>("portalA");
    protected PortalLink B => Get<PortalLink>("portalB");
    protected void Fire(string button, float yaw, float pitch = 0f) => Do($"aim {yaw} {pitch}", "press " + button);
    protected static AudioSource[] Played(string clip) => Object.FindObjectsOfType<AudioSource>().Where(s => s.clip != null && s.clip.name == clip).ToArray();
    protected static void Near(Vector3 expected, Vector3 actual, float tol = 0.02f) => Assert.True((expected - actual).magnitude < tol, $"expected {expected}, got {actual}");
    // A on the north wall and B on the east wall, both at eye height, facing into the room.
    protected void PlacePairAtRightAngles()
    {
        HoldGunInPortalMode();
        Fire("Mouse0", 0f);
        Fire("Mouse1", 90f);
    }
}

public class PortalGunTests : PortalWorld
{
    [Fact]
    public void PortalModeDrawsCrosshairAndHidesBeamOnlyWithTheGun()
    {
        Do("press E");
        Assert.Empty(GUI.Drawn);
        Assert.DoesNotContain("PORTAL MODE", Log);
        Do("spawngun", "frames 2", "grab Portal Gun", "frames 2");
        var grabber = PhysGrabber.instance;
        Do("press E");
        Assert.Contains("Portal Gun -> PORTAL MODE", Log);
        Assert.False(grabber.physGrabBeam.GetComponent<Renderer>().enabled);
        Assert.False(grabber.physGrabPoint.GetComponent<Renderer>().enabled);
        // Screen 1920 x 1080: a 3 px white dot on the centre, two blue arms, two orange arms.
        Assert.Equal(5, GUI.Drawn.Count);
        Assert.Equal(new Rect(958.5f, 538.5f, 3f, 3f), GUI.Drawn[0].rect);
        Assert.Equal(Color.white, GUI.Drawn[0].color);
        Color blue = new Color(0.2f, 0.6f, 1f), orange = new Color(1f, 0.55f, 0.05f);
        Assert.Equal(new[] { blue, blue, orange, orange }, GUI.Drawn.Skip(1).Select(d => d.color));
        Do("press E");
        Assert.Contains("normal beam-held item", Log);
        Assert.Empty(GUI.Drawn);
        Do("press Mouse0");
        Assert.Null(A);
        // Portal mode kept, but the gun dropped and left 9 m behind: no crosshair.
        Do("press E", "drop", "pos 0 0 -8", "frames 1");
        Assert.Contains("GUN-DROP (in PORTAL MODE!)", Log);
        Assert.Empty(GUI.Drawn);
    }
}

public class PortalFireTests : PortalWorld
{
    [Fact]
    public void LeftAndRightMousePlaceAndLinkThePair()
    {
        HoldGunInPortalMode();
        Fire("Mouse0", 0f);
        Near(new Vector3(0f, 1.6f, 9.95f), A.Quad.position);
        Near(Vector3.back, A.Quad.forward);
        Assert.NotNull(A.PortalCam);
        Assert.NotNull(A.Rim);
        Assert.NotNull(A.RimCollider);
        Assert.Contains("Portal A PLACED on 'Wall North'", Log);
        Near(new Vector3(0f, 1.6f, 0f), Played("fire_blue").Single().transform.position);
        Near(A.Quad.position, Played("open_blue").Single().transform.position);
        Assert.True(A.SwirlOverlay.activeSelf);

        Fire("Mouse1", 90f);
        Near(new Vector3(9.95f, 1.6f, 0f), B.Quad.position);
        Assert.Contains("Portal B PLACED on 'Wall East'", Log);
        Assert.Contains("CROSS-WIRE", Log);
        Assert.Single(Played("open_orange"));
        Assert.False(A.SwirlOverlay.activeSelf);
        Assert.False(B.SwirlOverlay.activeSelf);
        Assert.Same(B.Texture, A.ScreenRenderer.material.mainTexture);
    }

    [Fact]
    public void OnlyStaticDefaultLayerSurfacesTakeAPortal()
    {
        HoldGunInPortalMode();
        // The breakable wall (-9.8, 1.5, -5) is passed through; the west wall behind it takes the portal.
        Fire("Mouse0", -117.3f, 0.5f);
        Assert.Contains("Portal A PLACED on 'Wall West'", Log);
        var placed = A;
        // The vase floating above the walls' height is the only thing on the ray.
        Do("place Vase 0 3 3");
        Fire("Mouse0", 0f, -25f);
        Assert.Contains("FIZZLE: only non-placeable geometry ('Valuable Vase'", Log);
        Assert.Single(Played("fizzle"));
        Assert.Same(placed, A);
        // Looking steeply up, the held gun is pulled onto the ray: it neither takes nor blocks the shot.
        Do("aim 0 -60", "frames 30");
        Assert.Contains(Physics.RaycastAll(Level.Camera.transform.position, Level.Camera.transform.forward, 5f), h => h.collider.GetComponentInParent<PortalGunItem>() != null);
        Do("press Mouse0");
        Assert.Contains("Portal A FIZZLE: no surface within 120m", Log);
        Assert.DoesNotContain("Portal Gun", Log.Substring(Log.LastIndexOf("FIZZLE")));
        Assert.Same(placed, A);
        // The floor takes one too: falling into B there, the player comes out of A, the fall turned along A's facing.
        Fire("Mouse1", 0f, 50f);
        Assert.Contains("Portal B PLACED on 'Floor'", Log);
        Do("pos 0 0 2.5", "vel 0 -1 0", "frames 45");
        Assert.Contains("Teleported player PortalRenderSpike_B -> PortalRenderSpike_A", Log);
        Near(A.Quad.forward, Level.Player.rb.velocity);
    }

    [Fact]
    public void PortalMustFitAndIsSlidToTheNearestFit()
    {
        HoldGunInPortalMode();
        // The 1 m pillar cannot hold a 1.3 m portal anywhere.
        Fire("Mouse0", 44.5f);
        Assert.Contains("Portal A FIZZLE: no spot near", Log);
        Near(new Vector3(4.5f, 1.6f, 4.58f), Played("fizzle").Single().transform.position, 0.05f);
        Assert.Null(A);
        // Aimed 0.4 m under the 4 m wall top, the 2.2 m portal slides down by the 0.8 m ring.
        Fire("Mouse0", 0f, -11.3f);
        Near(new Vector3(0f, 2.8f, 9.95f), A.Quad.position, 0.05f);
    }

    [Fact]
    public void SecondPortalKeepsItsDistanceAndRefiringMoves()
    {
        HoldGunInPortalMode();
        Fire("Mouse0", 0f);
        // 1.25 m and 1.35 m along the wall from A: the portal width 1.3 m is the limit.
        Fire("Mouse1", 7.125f);
        Assert.Contains("Portal B FIZZLE: aim point is only 1.25m from the other portal", Log);
        Assert.Null(B);
        Fire("Mouse1", 7.6885f);
        Near(new Vector3(1.35f, 1.6f, 9.95f), B.Quad.position);
        // A again, 0.5 m from where it was: it moves (only the other colour keeps the distance).
        var old = A;
        Fire("Mouse0", -2.862f);
        Near(new Vector3(-0.5f, 1.6f, 9.95f), A.Quad.position);
        Do("frames 1");
        Assert.True(old.Quad == null);
        Assert.Single(Object.FindObjectsOfType<Transform>(), t => t.name == "PortalRenderSpike_A");
    }

    [Fact]
    public void DevKeysAndTheItemFireWithoutPortalMode()
    {
        Do("aim 0 0", "press G", "aim 90 0", "press H");
        Assert.Equal("Wall North", A.Hit.name);
        Assert.Equal("Wall East", B.Hit.name);
        Do("aim -90 0");
        Plugin.FirePortalFromItem(true);
        Assert.Equal("Wall West", A.Hit.name);
        Plugin.FirePortalFromItem(false);
        Assert.Contains("Portal B FIZZLE: aim point is only", Log);
    }
}

public class PortalClearTests : PortalWorld
{
    [Fact]
    public void MiddleMouseInPortalModeClearsBoth()
    {
        PlacePairAtRightAngles();
        Vector3 at = A.Quad.position;
        Do("press E", "press Mouse2");
        Assert.NotNull(A);
        Do("press E", "press Mouse2");
        Assert.Null(A);
        Assert.Null(B);
        Assert.Contains("cleared all placed portals (middle mouse)", Log);
        Near(at, Played("close").Single().transform.position);
        Do("frames 1");
        Assert.DoesNotContain(Object.FindObjectsOfType<Transform>(), t => t.name.StartsWith("PortalRenderSpike_"));
    }
}

public class PortalViewTests : PortalWorld
{
    // Clip-space depth of a point through a portal camera: inside the view when -1 < z < 1.
    static float NdcZ(Camera cam, Vector3 p)
    {
        Vector3 v = cam.worldToCameraMatrix.MultiplyPoint(p);
        Vector4 c = cam.projectionMatrix * new Vector4(v.x, v.y, v.z, 1f);
        return c.z / c.w;
    }

    [Fact]
    public void PortalCameraTakesTheMirroredPoseWhileItsScreenIsSeen()
    {
        PlacePairAtRightAngles();
        // Eye (2, 1.6, -1) is 7.95 m in front of B and 1 m to its right: mapped 7.95 m behind A, 1 m to A's right.
        Do("pos 2 0 -1", "aim 60 10", "frames 1");
        Camera cam = A.PortalCam;
        Near(new Vector3(-1f, 1.6f, 17.9f), cam.transform.position);
        Near(new Vector3(0.492f, -0.174f, -0.853f), cam.transform.forward);
        Assert.Equal(8.013f + 31f, cam.farClipPlane, 2);
        Assert.Contains("RENDER-DEBUG PortalRenderSpike_A_Camera", Log);
        // The near plane lies on A: the wall between the camera and A is clipped, the room before A is not.
        Assert.True(NdcZ(cam, A.Quad.position + Vector3.forward * 0.5f) < -1f);
        Assert.InRange(NdcZ(cam, A.Quad.position + Vector3.back), -1f, 1f);

        // Looking west, neither screen is in view: no camera moves or renders.
        int renders = A.RenderCount + B.RenderCount;
        Do("aim -90 0", "pos 0 0 0", "frames 3");
        Near(new Vector3(-1f, 1.6f, 17.9f), cam.transform.position);
        Assert.Equal(renders, A.RenderCount + B.RenderCount);

        // 200 m away the far plane stops at 150 m.
        Do("pos 0 0 -200", "aim 3 0", "frames 1");
        Assert.Equal(150f, cam.farClipPlane);
    }

    [Fact]
    public void AutoQualityInterleavesAndSkipsUnderLoadThenRestores()
    {
        Do("press F3", "frames 40 40");
        Assert.Contains("AUTO-QUALITY", Log);
        Assert.True(Get<bool>("portalInterleave"));
        Assert.Equal(2, Get<int>("_autoRenderSkip"));
        // One frame in three renders, one portal at a time: 12 frames give 4 renders.
        int renders = A.RenderCount + B.RenderCount;
        Do("frames 12 40");
        Assert.Equal(renders + 4, A.RenderCount + B.RenderCount);
        Do("frames 60 8");
        Assert.False(Get<bool>("portalInterleave"));
        Assert.Equal(0, Get<int>("_autoRenderSkip"));
    }
}

public class PortalHighQualityTests : PortalWorld
{
    public PortalHighQualityTests() : base("[Debug]\nDevKeys = true\n[Visual]\nPortalQuality = High\n") { }

    [Fact]
    public void SemicolonInterleavesAndHighNeverDegrades()
    {
        Do("press F3", "frames 60 40");
        Assert.DoesNotContain("AUTO-QUALITY", Log);
        int a = A.RenderCount, b = B.RenderCount;
        Do("frames 4");
        Assert.Equal((a + 4, b + 4), (A.RenderCount, B.RenderCount));
        Do("press Semicolon");
        Assert.Contains("interleave = ON (1 cam/frame)", Log);
        a = A.RenderCount; b = B.RenderCount;
        Do("frames 4");
        Assert.Equal((a + 2, b + 2), (A.RenderCount, B.RenderCount));
    }
}

public class PortalDevKeyTests : PortalWorld
{
    [Fact]
    public void F6SpawnsAGunThenEquipsItInPortalMode()
    {
        Do("press F6");
        Assert.Contains("DEV F6: no gun present - spawned one", Log);
        PhysGrabObject gun = Object.FindObjectOfType<PortalGunItem>().GetComponent<PhysGrabObject>();
        Do("press F6");
        Assert.Same(gun, Call("LocalHeldObject"));
        Assert.True(Get<bool>("portalMode"));
        Fire("Mouse0", 0f);
        Assert.Contains("Portal A PLACED on 'Wall North'", Log);
    }

    [Fact]
    public void SpawnPairsWhereTheRoomHasPlaceAndToggleAmbient()
    {
        Do("press F3");
        Assert.Equal(("Wall North", "Wall North"), (A.Hit.name, B.Hit.name));
        Near(new Vector3(0f, 0.5f, 9.95f), A.Quad.position);
        Assert.Equal(10f, Vector3.Distance(A.Quad.position, B.Quad.position), 2);

        Do("press LeftShift+F3");
        Near(new Vector3(0f, 1.6f, 4f), A.Quad.position);
        Near(new Vector3(0f, 1.6f, 9f), B.Quad.position);
        Assert.Null(A.Hit);
        Assert.NotNull(GameObject.Find("PortalRenderSpike_LivenessMarker"));

        // The vase 3 m ahead of A and the south wall 4 m behind the eye leave no room for B.
        Do("pos 0 0 -6", "place Vase 0 1.6 1", "press LeftShift+F3");
        Assert.Contains("SHOWCASE ABORTED", Log);
        Assert.Null(A);
        Do("frames 1");
        Assert.Null(GameObject.Find("PortalRenderSpike_LivenessMarker"));
        // Outside the room no wall is within 10 m.
        Do("pos 0 0 30", "press F3");
        Assert.Contains("F3: no wall found within 10m", Log);
        Assert.Null(A);

        var level = new Color(0.1f, 0.2f, 0.3f);
        RenderSettings.ambientLight = level;
        Do("press B");
        Assert.Equal((UnityEngine.Rendering.AmbientMode.Flat, 1.4f), (RenderSettings.ambientMode, RenderSettings.ambientIntensity));
        Do("press B");
        Assert.Equal(level, RenderSettings.ambientLight);
        Assert.Equal((UnityEngine.Rendering.AmbientMode.Skybox, 1f), (RenderSettings.ambientMode, RenderSettings.ambientIntensity));
    }
}

public class PortalNoDevKeysTests : PortalWorld
{
    public PortalNoDevKeysTests() : base("") { }

    [Fact]
    public void DeveloperKeysAreOffButThePlayersKeysWork()
    {
        RenderSettings.ambientIntensity = 0.5f;
        Do("press G", "press H", "press F3", "press B", "press Semicolon", "press J", "press F6");
        Assert.Null(A);
        Assert.Null(Object.FindObjectOfType<PortalGunItem>());
        Assert.DoesNotContain("J pressed", Log);
        Assert.Equal(0.5f, RenderSettings.ambientIntensity);
        Assert.DoesNotContain("interleave =", Log);
        HoldGunInPortalMode();
        Fire("Mouse0", 0f);
        Assert.NotNull(A);
    }
}
