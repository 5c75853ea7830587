// Jobs 6-8: the player, items, held items and grab-through across the pair; the J, N, F5, F7 and F8 self-tests' parts.
using System.Collections;
using System.Reflection;
using PortalRenderSpike;
using UnityEngine;
using Xunit;

namespace Tests;

public abstract class TravelWorld : World
{
    protected PortalLink A => Get<PortalLink>("portalA");
    protected PortalLink B => Get<PortalLink>("portalB");
    protected PlayerController P => Level.Player;
    protected PhysGrabObject V => Level.Valuable;
    protected PhysGrabObject Held => (PhysGrabObject)Call("LocalHeldObject");
    protected IDictionary Travellers => Get<IDictionary>("_travellers");
    // A on the north wall (face z = 9.95, facing -z), B on the east wall (face x = 9.95, facing -x): a quarter turn.
    protected void Pair() => Do("aim 0 0", "press G", "aim 90 0", "press H", "aim 0 0");
    protected void Steps(int n) => Do($"frames {n} 20");
    protected int Count(string s) => (Log.Length - Log.Replace(s, "").Length) / s.Length;
    protected static bool Ignores(Component c, Collider wall) => Physics.GetIgnoreCollision(c.GetComponent<Collider>(), wall);
    protected static object Field(object o, string name) => o.GetType().GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    protected static void Near(Vector3 expected, Vector3 actual, float tol = 0.02f) => Assert.True((expected - actual).magnitude < tol, $"expected {expected}, got {actual}");
    // Frames of ms (20: one physics step) until the text is logged once more; false after n frames.
    protected bool StepUntil(string text, int n, int ms = 20)
    {
        int c = Count(text);
        for (int i = 0; i < n; i++) { Do($"frames 1 {ms}"); if (Count(text) > c) return true; }
        return false;
    }
}

public class TravelPlayerTests : TravelWorld
{
    const string Tp = "Teleported player";
    bool AtB => P.transform.position.x > 8f;

    [Fact]
    public void WalksThroughAOutOfBAndJWalksIn()
    {
        Pair();
        Do("pos 0 0 9.5", "vel 0 0 3", "frames 2 20");
        Assert.Contains(Tp + " PortalRenderSpike_A -> PortalRenderSpike_B", Log);
        // Set down 0.8 m out of B's face (x = 9.95), then one 0.02 s step at 3 m/s.
        Near(new Vector3(9.09f, 0f, 0f), P.transform.position);
        Near(new Vector3(-3f, 0f, 0f), P.rb.velocity);
        Near(Vector3.left, Level.Camera.transform.forward);
        Do("pos 0 0 5", "vel 0 0 0", "frames 60", "press J", "frames 100");
        Assert.Contains("SELF-WALK: teleport fired", Log);
    }

    [Fact]
    public void ZoneEdges()
    {
        Pair();
        // Feet positions; the centre is 1 m up. Zone: |x| < 0.65, |centre y - 1.6| < 1.5, 0 < depth < 0.4 in front of z = 9.95.
        var cases = new (float x, float y, float z, bool tp)[]
        {
            (0f, 0f, 9.56f, true), (0f, 0f, 9.54f, false), (0.64f, 0f, 9.8f, true), (-0.66f, 0f, 9.8f, false),
            (0f, 2.05f, 9.8f, true), (0f, 2.15f, 9.8f, false), (0f, -0.85f, 9.8f, true), (0f, -0.95f, 9.8f, false),
        };
        foreach (var c in cases)
        {
            Set("teleportCooldownUntil", 0f);
            Do($"pos {c.x} {c.y} {c.z}", "vel 0 0 0", "frames 1 20");
            Assert.True(c.tp == AtB, c.ToString());
        }
        // Walking past A beside the opening, through the wall plane.
        Set("teleportCooldownUntil", 0f);
        Do("pos 0.7 0 9", "vel 0 0 3", "frames 30 20");
        Assert.Equal(4, Count(Tp));
    }

    [Fact]
    public void SideMemoryAndSeamlessCrossing()
    {
        Pair();
        Do("press Backslash", "pos 0 0 9.65", "vel 0 0 0", "frames 1 20");
        Set("wasInFrontOfA", false);
        Do("pos 0 0 10.05", "frames 1 20");
        // In front, then 2 m behind (a respawn, not a step); in front, then behind beside the opening.
        Do("pos 0 0 9.65", "frames 1 20", "pos 0 0 12", "frames 1 20", "pos 0.7 0 9.9", "frames 1 20", "pos 0.7 0 10.05", "frames 1 20");
        Assert.DoesNotContain(Tp, Log);
        // 0.4 m a step: 0.3 m in front, then 0.1 m behind the plane.
        Do("pos 0 0 9.65", "vel 0 0 20", "frames 2 20");
        Assert.Contains(Tp + " PortalRenderSpike_A -> PortalRenderSpike_B: pos (0.00, 0.00, 10.05)", Log);
    }

    [Fact]
    public void CooldownMomentumAndExitDirection()
    {
        Pair();
        // 0.3 m along x (A's -right), moving in, sideways and down: all of it comes out turned a quarter.
        Do("pos 0.3 0 9.56", "vel 1 -0.5 3", "frames 1 20");
        Near(new Vector3(-3f, -0.5f, 1f), P.rb.velocity);
        Near(new Vector3(9.15f, 0f, 0.3f) + P.rb.velocity * 0.02f, P.transform.position);
        // Back into B's zone at once: held off by the 1 s cooldown, then sent through.
        Do("pos 9.7 0 0", "vel 0 0 0", "frames 45 20");
        Assert.Equal(1, Count(Tp));
        Steps(10);
        Assert.Equal(2, Count(Tp));
        // Standing in the zone or creeping in: out at 1 m/s.
        Set("teleportCooldownUntil", 0f);
        Do("pos 0 0 9.6", "vel 0 0 0.2", "frames 1 20");
        Near(new Vector3(-1f, 0f, 0f), P.rb.velocity);
        Do("press N");
        Assert.Contains("player crossing momentum PRESERVED ✓", Log);
        Assert.Contains("WEDGE aperture CONFIRMED ✓", Log);
    }

    [Fact]
    public void PlayerHolesOpenAndClose()
    {
        HoldGunInPortalMode();
        Do("aim 0 0", "press Mouse0", "aim 90 0", "press Mouse1", "aim 0 0", "press Backslash");
        Collider north = A.Hit, east = B.Hit;
        Do("pos 0 0 9.5", "vel 0 0 0", "frames 1 20");
        Assert.True(Ignores(P, north));
        Assert.False(Ignores(P, east));
        Do("pos 0 0 8", "frames 1 20");
        Assert.False(Ignores(P, north));
        // Behind the wall without coming through the opening: no hole.
        Do("pos 0 0 10.3", "frames 1 20");
        Assert.False(Ignores(P, north));
        Do("pos 0 0 9.5", "frames 1 20", "press Backslash");
        Assert.False(Ignores(P, north));
        Do("press Backslash", "frames 1 20");
        Assert.True(Ignores(P, north));
        // A re-fired elsewhere: the old hole closes.
        Do("aim -90 0", "press Mouse0", "frames 1 20");
        Assert.False(Ignores(P, north));
        Do("aim 0 0", "press Mouse0", "frames 1 20");
        Assert.True(Ignores(P, A.Hit));
        Do("press Mouse2");
        Assert.False(Ignores(P, north));
    }
}

public class TravelItemTests : TravelWorld
{
    const string Tp = "Item teleport: 'Valuable Vase'";

    // The valuable reshaped and turned, sent at 3 m/s into A's centre; true when it came out of B.
    bool Crosses(Vector3 scale, Quaternion rot)
    {
        V.transform.localScale = scale;
        V.Teleport(new Vector3(0f, 1.6f, 8f), rot);
        V.rb.velocity = new Vector3(0f, 0f, 3f);
        return StepUntil(Tp, 60);
    }

    [Fact]
    public void ValuablePushedIntoAComesOutOfB()
    {
        Pair();
        Do("place Valuable 0 1.5 8", "push Valuable 0 0 3", "frames 30 20");
        Assert.Contains(Tp + " PortalRenderSpike_A -> PortalRenderSpike_B", Log);
        Near(new Vector3(-3f, 0f, 0f), V.rb.velocity);
        Assert.True(V.transform.position.x > 8f);
    }

    [Fact]
    public void GrabsTheValuableThroughThePortal()
    {
        Pair();
        // Seen through A from 1.95 m: B's far side is reached to 2.05 m, so 2.7 m beyond B is too far.
        Do("press RightBracket", "pos 0 0 8", "place Valuable 7 1.6 0", "frames 2");
        Assert.Equal(Aim.State.Default, Aim.instance.state);
        // 1.95 m out of B, past the 1.8 m register slab: untracked until the grab-through.
        Do("place Valuable 8 1.6 0", "frames 2");
        Assert.Equal(Aim.State.Cursor, Aim.instance.state);
        // The grabber's hold reported late (as over the network): the 0.4 s grace keeps the grab-through.
        Do("hold Mouse0", "frames 1");
        V.playerGrabbing.Clear();
        Do("frames 2 20");
        Assert.Same(V, Get<PhysGrabObject>("_gtHeld"));
        V.playerGrabbing.Add(PhysGrabber.instance);
        Do("frames 30");
        Assert.Same(V, Held);
        Near(new Vector3(8.25f, 1.6f, 0f), V.midPoint, 0.1f);
        Do("aim 60 0", "frames 12");
        Assert.Same(V, Held);
        Do("frames 6");
        Assert.Contains("Grab-through released (aim left the portal)", Log);
        // Its hole, opened by the grab-through, gives the depenetration speed back on release.
        Assert.Equal(10f, V.rb.maxDepenetrationVelocity);
        Do("release Mouse0", "press F7", "frames 120");
        Assert.Contains("grab-through HOLDS ✓", Log);
        Assert.Contains("crossing swap FIRED ✓", Log);
    }

    [Fact]
    public void FitAcrossTheOpening()
    {
        Pair();
        // A 0.3 x 1.9 m post yawed 45 degrees fits (0.21 m across); a 1.4 x 0.3 m slab fits only rolled upright.
        Assert.True(Crosses(new Vector3(0.3f, 1.9f, 0.3f), Quaternion.Euler(0f, 45f, 0f)));
        Assert.False(Crosses(new Vector3(1.4f, 0.3f, 0.3f), Quaternion.identity));
        Assert.True(Crosses(new Vector3(1.4f, 0.3f, 0.3f), Quaternion.Euler(0f, 0f, 90f)));
        V.transform.localScale = new Vector3(0.4f, 0.6f, 0.4f);
        Do("press RightBracket", "press F5", "frames 60");
        Assert.Contains("smallItemFits=True(want T) bigItemRejectedFromSwap=True(want T) => aperture-build OK", Log);
        Assert.Contains("enemy registered=True(want T) after-shove distToB=0.4m teleported=True(want T)", Log);
    }

    [Fact]
    public void MappingTurnSpeedIgnoreAndSlack()
    {
        Pair();
        Do("place Valuable 0 1.6 9.5", "push Valuable 0 0 -1", "frames 10 20");
        Assert.DoesNotContain(Tp, Log);
        // 0.3 m along x (A's -right), 0.4 m up, moving in and sideways, spinning about x.
        V.Teleport(new Vector3(0.3f, 2f, 8.5f), Quaternion.identity);
        V.rb.velocity = new Vector3(0.5f, 0f, 3f);
        V.rb.angularVelocity = Vector3.right;
        Assert.True(StepUntil(Tp, 2));
        Near(new Vector3(-3f, 0f, 0.5f), V.rb.velocity);
        Near(new Vector3(0f, 0f, 1f), V.rb.angularVelocity);
        // Centre 0.25 m (half depth + 0.05) out of B, the offset carried over; then one step.
        Near(new Vector3(9.7f, 2f, 0.31f) + V.rb.velocity * 0.02f, V.transform.position);
        Near(Vector3.left, V.transform.forward, 0.05f);
        Near(V.rb.velocity, (Vector3)Field(V.GetComponent<PhysGrabObjectImpactDetector>(), "previousPreviousVelocityRaw"));
        // Rolling slowly on the floor under the opening: ignored 1 s after its pass, then out 1.1 m low, at 1 m/s.
        Do("place Valuable 0 0.3 8.9", "push Valuable 0 0 0.5");
        Assert.False(StepUntil(Tp, 40));
        Assert.True(StepUntil(Tp, 20));
        Near(new Vector3(9.68f, 0.5f, 0f), V.transform.position);
        Near(Vector3.left, V.rb.velocity);
    }

    [Fact]
    public void TravellerHoleCloneSwapAndParity()
    {
        Pair();
        // At 2 m/s, 0.04 m a step from 0.75 m in front of A.
        Do("press RightBracket", "place Valuable 0 1.6 9.2", "push Valuable 0 0 2", "frames 2 20");
        Assert.Contains("[TRAV-REG] 'Valuable Vase' on PortalRenderSpike_A", Log);
        Assert.False(Ignores(V, A.Hit));
        Steps(1);
        Assert.True(Ignores(V, A.Hit) && Ignores(V, B.Hit));
        Assert.Equal(2f, V.rb.maxDepenetrationVelocity);
        Steps(11);
        Assert.Null(GameObject.Find("Valuable Vase (portal clone)"));
        Steps(1);
        // Straddling 0.19 m in front of A: its copy stands 0.19 m behind B, turned.
        var clone = GameObject.Find("Valuable Vase (portal clone)").transform;
        Near(new Vector3(10.14f, 1.6f, 0f), clone.position);
        Near(Vector3.left, clone.forward);
        Assert.Null(clone.GetComponentInChildren<Collider>());
        // Drawn with copies on the slice shader, cut at B's plane (n, -n·p); the item's own materials untouched.
        Material sliced = clone.GetComponentInChildren<Renderer>().sharedMaterial;
        Assert.Equal("Custom/PortalSlice", sliced.shader.name);
        Vector4 plane = sliced.GetVector("_PortalSlicePlane");
        Near(Vector3.left, plane);
        Assert.Equal(9.95f, plane.w, 3);
        Material own = V.GetComponent<Renderer>().sharedMaterial;
        Assert.Equal("Standard", own.shader.name);
        // Without a slice shader the rebuilt clone shares the item's materials.
        Set("_sliceShader", null);
        Object.Destroy(clone.gameObject);
        Steps(1);
        clone = GameObject.Find("Valuable Vase (portal clone)").transform;
        Assert.Same(own, clone.GetComponentInChildren<Renderer>().sharedMaterial);
        Steps(4);
        Assert.DoesNotContain(Tp, Log);
        Steps(1);
        Assert.Contains(Tp + " PortalRenderSpike_A -> PortalRenderSpike_B", Log);
        Steps(1);
        Assert.True(clone == null);
        // Grabbed through A (parity 1), then pulled back through B by walking away: the swap flips it to 0.
        Do("push Valuable 0 0 0", "pos 0 0 8", "hold Mouse0", "frames 10");
        Assert.Equal(1, (int)Field(Travellers[V], "Parity"));
        // In 0.2 s frames: the steps after the swap pull it on A's side already.
        Do("vel 0 0 -2");
        Assert.True(StepUntil("'Valuable Vase' PortalRenderSpike_B -> PortalRenderSpike_A", 9, 200));
        Assert.Equal(0, (int)Field(Travellers[V], "Parity"));
        Assert.True(V.transform.position.z > 9.3f, V.transform.position.ToString());
    }

    [Fact]
    public void ItemHolesOpenAndClose()
    {
        Pair();
        Collider north = A.Hit;
        Do("press RightBracket", "place Valuable 0 1.6 9.3", "push Valuable 0 0 3", "frames 10 20");
        Assert.True(Ignores(V, north));
        // Out of B's surroundings: untracked, hole shut, depenetration speed back.
        Do("frames 50 20");
        Assert.Empty(Travellers);
        Assert.False(Ignores(V, north));
        Assert.Equal(10f, V.rb.maxDepenetrationVelocity);
        Do("place Valuable 0 1.6 9.5", "push Valuable 0 0 0.5", "frames 2 20");
        Assert.True(Ignores(V, north));
        Do("push Valuable 0 0 0", "press RightBracket");
        Assert.False(Ignores(V, north));
        Do("press RightBracket", "push Valuable 0 0 0.5", "frames 2 20");
        Assert.True(Ignores(V, north));
        Do("room 2", "remote clear");
        Assert.False(Ignores(V, north));
        // Held (legacy path): opened in the opening, shut when pulled back out, and on a drop past the plane.
        Pair();
        Do("press RightBracket", "pos 0 0 7", "place Valuable 0 1.6 8.5", "push Valuable 0 0 0", "grab Valuable", "vel 0 0 1");
        Assert.True(StepUntil("HELD-STRADDLE", 100));
        Assert.True(Ignores(V, A.Hit));
        Do("vel 0 0 -2", "frames 20 20");
        Assert.False(Ignores(V, A.Hit));
        Do("vel 0 0 1");
        Assert.True(StepUntil(Tp, 10, 200));
        Assert.True(V.transform.position.x > 9.3f, V.transform.position.ToString());
        Do("vel 0 0 0", "frames 30");
        Assert.Same(V, Held);
        Assert.True(V.midPoint.x > 9f && PhysGrabber.instance.physGrabPoint.position.x > 9f);
        Do("drop", "frames 2 20");
        Assert.False(Ignores(V, A.Hit));
        Assert.True(PhysGrabber.instance.physGrabPoint.position.z > 9f);
    }

    [Fact]
    public void FallRescueAfterAPassWithinItsWindow()
    {
        Pair();
        Do("place Valuable 0 -41 0", "frames 2 20");
        Assert.True(V.transform.position.y < -40f);
        Do("place Valuable 0 1.5 8", "push Valuable 0 0 3", "frames 30 20", "place Valuable 0 -39.9 0", "frames 2 20");
        Assert.True(V.transform.position.y > -40f && V.transform.position.y < -39f);
        Do("place Valuable 0 -41 0", "frames 1 20");
        Assert.Contains("[FALL-RESCUE] 'Valuable Vase' fell to y=-41.0 after a portal pass; moved to the truck.", Log);
        Near(new Vector3(0f, 0.5f, -8f), V.transform.position);
        Assert.Equal(Vector3.zero, V.rb.velocity);
        Do("place Valuable 0 1.5 8", "push Valuable 0 0 3", "frames 30 20", "frames 1500 20", "place Valuable 0 -41 0", "frames 2 20");
        Assert.True(V.transform.position.y < -40f);
    }

    [Fact]
    public void StraddlersDespawnOnMoveOrClearButNotGunHeldOrResting()
    {
        Pair();
        var copy = Object.Instantiate(V.gameObject, new Vector3(-5f, 0.3f, 0f), Quaternion.identity);
        // Kept: resting against the wall (back 0.01 m in front of A), across the plane beside the opening, held, the gun.
        Do("place Valuable 0 1.6 9.74", "press G", "place Valuable 1 1.6 10", "press G", "place Valuable 0 1.6 10", "grab Valuable", "press G", "drop");
        Do("place Valuable 0 1.6 5", "spawngun", "frames 2", "place Portal 0 1.6 10", "press G", "frames 1");
        Assert.True(V != null && Object.FindObjectOfType<PortalGunItem>() != null);
        Do("place Valuable 0 1.6 10", "press G", "frames 1");
        Assert.True(V == null);
        Assert.Contains("STRADDLER: 'Valuable Vase' was left across a portal's plane", Log);
        copy.GetComponent<PhysGrabObject>().Teleport(new Vector3(10f, 1.6f, 0f), Quaternion.identity);
        Do("room 2", "remote clear", "frames 1");
        Assert.True(copy == null);
        Do("press F8", "frames 150");
        Assert.Contains("gunSurvivesDestroyStraddlers=True (want True) => SAFE ✓", Log);
    }
}
