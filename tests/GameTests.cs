// Jobs 9-18: light, hearing, sight and voice through the pair, level change, shop, one gun per run, impact guard, multiplayer, view model.
using System;
using System.Linq;
using System.Reflection;
using Photon.Realtime;
using PortalRenderSpike;
using REPOLib.Modules;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests;

/// <summary>
/// Helpers shared by the game tests below: placing the standard pair, finding objects by name,
/// comparing points and counting log text.
/// </summary>
public abstract class GameWorld : World
{
    // A on the north wall at (0, 1.6, 9.95) facing -z, B on the south wall at (0, 1.6, -9.95) facing +z.
    protected void Pair() => Do("aim 0 0", "press G", "aim 180 0", "press H", "aim 0 0");

    /// <summary>
    /// Inactive objects are searched too. The result is null rather than an exception when no
    /// transform has exactly that name, so Assert.Null can show that an object is gone.
    /// </summary>
    protected static Transform Obj(string name) => Object.FindObjectsOfType<Transform>(true).FirstOrDefault(t => t.name == name);

    /// <summary>
    /// Passes only when the two points are strictly closer than tol, which is 2 cm by default, and
    /// the message shows both points.
    /// </summary>
    protected static void Near(Vector3 want, Vector3 got, float tol = 0.02f) => Assert.True(Vector3.Distance(want, got) < tol, $"want {want}, got {got}");

    /// <summary>
    /// Counts each ordinal match of text in Log from index from onward. Tests pass a saved
    /// Log.Length as from so that only text written after that mark is counted.
    /// </summary>
    protected int Count(string text, int from = 0)
    {
        int n = 0;
        // Each search restarts one character past the last hit, so overlapping matches each count:
        // "aa" is found twice in "aaa", at 0 and at 1.
        for (int i = Log.IndexOf(text, from, StringComparison.Ordinal); i >= 0; i = Log.IndexOf(text, i + 1, StringComparison.Ordinal)) n++;
        return n;
    }
}

public class GameFlashlightTests : GameWorld
{
    [Fact]
    public void FlashlightIntoAShinesOutOfB()
    {
        Pair();
        // At a 3 degree yaw the beam still meets A, so a proxy light appears 0.1 m out from B's
        // centre and points along that same yaw.
        Do("flashlight on", "aim 3 0", "frames 2");
        Transform proxy = Obj("PortalRenderSpike_FlashlightProxy");
        Near(new Vector3(0f, 1.6f, -9.85f), proxy.position);
        Assert.True(Vector3.Angle(Quaternion.Euler(0f, 3f, 0f) * Vector3.forward, proxy.forward) < 0.5f);
        // Turning 90 degrees away from A takes the beam off the opening, and the proxy is removed.
        Do("aim 90 0", "frames 2");
        Assert.Null(Obj("PortalRenderSpike_FlashlightProxy"));
        // Turning back to A and then switching the flashlight off leaves no proxy.
        Do("aim 0 0", "frames 2", "flashlight off", "frames 2");
        Assert.Null(Obj("PortalRenderSpike_FlashlightProxy"));
    }

    [Fact]
    public void BeamMustHitTheOpeningWithinTwelveMetres()
    {
        Pair();
        Do("flashlight on");
        // 5.74 deg hits A 1.0 m off centre: outside 0.65 + 0.2 slack, inside the 0.55 kept while lit.
        Do("aim 5.74 0", "frames 2");
        Assert.Null(Obj("PortalRenderSpike_FlashlightProxy"));
        // At 4.31 deg the beam meets A about 0.75 m off centre, close enough to light the proxy.
        // Going back to 5.74 deg afterwards keeps it, because it is already lit.
        Do("aim 4.31 0", "frames 2", "aim 5.74 0", "frames 2");
        Assert.NotNull(Obj("PortalRenderSpike_FlashlightProxy"));
        // At 7.5 deg the beam meets A about 1.31 m off centre, past even the bound kept while lit.
        Do("aim 7.5 0", "frames 2");
        Assert.Null(Obj("PortalRenderSpike_FlashlightProxy"));
        // From z -5 the eye is 14.95 m from A, past twelve metres, so even a beam aimed straight
        // at A makes no proxy.
        Do("pos 0 0 -5", "aim 0 0", "frames 2");
        Assert.Null(Obj("PortalRenderSpike_FlashlightProxy"));
    }
}

public class GameHearingTests : GameWorld
{
    /// <summary>
    /// Clears the enemy's investigate points, raises the noise at the given point and returns what
    /// was recorded, so each call sees only its own noise.
    /// </summary>
    Vector3[] Heard(string noise)
    {
        Level.Enemy.investigatePoints.Clear();
        Do("noise " + noise + " 40");
        return Level.Enemy.investigatePoints.ToArray();
    }

    [Fact]
    public void NoiseNearAIsAlsoHeardOutOfB()
    {
        Pair();
        Vector3[] heard = Heard("1 0 7");
        // The first point is the noise itself and the second is its copy out of the far portal.
        Assert.Equal(2, heard.Length);
        Near(new Vector3(1f, 0f, 7f), heard[0]);
        // (1, 0, 7) is 2.95 m in front of A. Its copy comes out 0.5 m in front of B, at z -9.45,
        // with x and y unchanged.
        Near(new Vector3(1f, 0f, -9.45f), heard[1]);
    }

    [Fact]
    public void OnlyWithinTwelveMetresThroughTheNearerPortal()
    {
        Pair();
        // 12.1 m from A (nearer), then 12.1 m from B (nearer).
        Assert.Single(Heard("9 0 2"));
        Assert.Single(Heard("9 0 -2"));
        // (0, 1, -7) is nearer B, so the copy comes out 0.5 m in front of A at the same height.
        Near(new Vector3(0f, 1f, 9.45f), Heard("0 1 -7")[1]);
        // Equally far from both: through A.
        Near(new Vector3(0f, 0f, -9.45f), Heard("0 0 0")[1]);
    }
}

public class GameSightTests : GameWorld
{
    /// <summary>
    /// Clears the enemy's seen list, moves the player and runs 20 frames, then reports whether the
    /// local avatar was recorded.
    /// </summary>
    bool Seen(string pos)
    {
        Level.Enemy.seenPlayers.Clear();
        Do("pos " + pos, "frames 20");
        return Level.Enemy.seenPlayers.Contains(PlayerAvatar.instance);
    }

    [Fact]
    public void EnemyLookingIntoBSeesThePlayerInFrontOfA()
    {
        Pair();
        Assert.True(Seen("0 0 5"));
    }

    [Fact]
    public void SightNeedsRangeAndAClearLine()
    {
        Pair();
        // 10.47 m and 9.58 m from A's centre.
        Assert.False(Seen("0 0 -0.4"));
        Assert.True(Seen("0 0 0.5"));
        Level.Enemy.VisionDistance = 6f; // B's sight point is 7.0 m from the head
        Assert.False(Seen("0 0 0.5"));
        // The pillar hides A (11.1 m) from here; B is too far from a player in front of B.
        Level.Enemy.VisionDistance = 15f;
        Level.Enemy.transform.position = new Vector3(8f, 0f, 2f);
        Assert.False(Seen("0 0 -5"));
    }
}

public class GameVoiceTests : GameWorld
{
    /// <summary>
    /// The voice source of the first avatar that is not local. First throws if no such avatar
    /// exists.
    /// </summary>
    static AudioSource Voice => Object.FindObjectsOfType<PlayerAvatar>().First(a => !a.isLocal).voiceSource;

    /// <summary>
    /// Finds a PortalVoiceGain component by type name and reads its non-public Gain through
    /// reflection. A voice with no such component counts as full gain, 1.
    /// </summary>
    static float Gain(Component on)
    {
        Component g = on.GetComponents<Component>().FirstOrDefault(c => c.GetType().Name == "PortalVoiceGain");
        return g == null ? 1f : (float)g.GetType().GetProperty("Gain", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(g);
    }

    [Fact]
    public void TalkerInFrontOfAIsHeardOutOfB()
    {
        Pair();
        // The listener is 3.95 m in front of B and the talker 2.95 m in front of A, so the remote
        // voice is moved to 0.5 m in front of B at head height.
        Do("pos 0 0 -6", "talker 0 0 7", "frames 2");
        Near(new Vector3(0f, 1.6f, -9.45f), Voice.transform.position);
        float at3 = Gain(Voice);
        // At z 4 the talker is 5.95 m from A: 1 - 5.95 / 12 is about 0.50, below at3 - 0.2, which
        // is about 0.55.
        Do("talker 0 0 4", "frames 2");
        Assert.InRange(at3, 0.7f, 0.8f); // 1 - 2.95 / 12
        Assert.InRange(Gain(Voice), 0.01f, at3 - 0.2f);
        // The local avatar's own voice stays at the listener's head and is not routed.
        Near(new Vector3(0f, 1.6f, -6f), PlayerAvatar.instance.voiceSource.transform.position);
    }

    [Fact]
    public void RoutedOnlyInRangeShorterAndForOthers()
    {
        // Both on the north wall: A at x = -8, B at x = 8, the listener 1.95 m in front of B.
        Do("aim -38.66 0", "press G", "aim 38.66 0", "press H", "pos 8 0 8", "talker -8 0 -2", "frames 2");
        Near(new Vector3(8f, 1.6f, 9.45f), Voice.transform.position);
        Assert.InRange(Gain(Voice), 0.001f, 0.01f); // 11.95 m of 12
        // At z -2.1 the talker is 12.05 m from A, out of range, so the voice stays on the talker
        // at full gain.
        Do("talker -8 0 -2.1", "frames 2");
        Near(new Vector3(-8f, 1.6f, -2.1f), Voice.transform.position);
        Assert.Equal(1f, Gain(Voice));
        // In range both ends, but 12.7 m through the pair against 6.3 m direct.
        Do("talker 2 0 6", "frames 2");
        Near(new Vector3(2f, 1.6f, 6f), Voice.transform.position);
        // The local avatar's voice stays put even where another's would be routed.
        Transform local = PlayerAvatar.instance.voiceSource.transform;
        local.position = new Vector3(-8f, 1.6f, -1f);
        Do("frames 2");
        Near(new Vector3(-8f, 1.6f, -1f), local.position);
        // After a level change closes the portals, a talker at the same point keeps its own
        // position and full gain.
        Do("talker -8 0 -1", "frames 2", "level", "frames 2");
        Near(new Vector3(-8f, 1.6f, -1f), Voice.transform.position);
        Assert.Equal(1f, Gain(Voice));
    }

    [Fact]
    public void VoiceGainScalesTheBufferBelowFullGain()
    {
        // The type, its audio callback and its Gain property are reached through reflection, with
        // non-public binding for the two members.
        Type type = typeof(Plugin).Assembly.GetType("PortalRenderSpike.PortalVoiceGain");
        Component gain = new GameObject("voice").AddComponent(type);
        MethodInfo read = type.GetMethod("OnAudioFilterRead", BindingFlags.Instance | BindingFlags.NonPublic);
        float[] buffer = { 0.5f, -1f, 0.25f, 1f };
        type.GetProperty("Gain", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(gain, 0.5f);
        // The 2 is the channel count. Each of the four samples is multiplied by the 0.5 gain: 0.5
        // becomes 0.25 and -1 becomes -0.5.
        read.Invoke(gain, new object[] { buffer, 2 });
        Assert.Equal(new[] { 0.25f, -0.5f, 0.125f, 0.5f }, buffer);
    }
}

public class GameLevelTests : GameWorld
{
    [Fact]
    public void LevelChangeClosesThePortals()
    {
        HoldGunInPortalMode();
        Pair();
        Do("level", "frames 1");
        Assert.Contains("Level changing - portals closed", Log);
        Assert.Null(Obj("PortalRenderSpike_A"));
        Assert.Null(Obj("PortalRenderSpike_B"));
        // portalMode is read by field name through Get, and it is reset together with the portals.
        Assert.False(Get<bool>("portalMode"));
        // A client's level change comes through UpdateLevel.
        Pair();
        // Calling UpdateLevel directly, with no level command, closes the portals as well.
        RunManager.instance.UpdateLevel(3);
        Do("frames 1");
        Assert.Null(Obj("PortalRenderSpike_A"));
        // A teardown that destroys one portal's geometry: the dead pair is pruned and the gun places again.
        Pair();
        // Only A's object is destroyed. Within two frames the broken pair is found, the prune is
        // logged and B is removed, which leaves the gun free to place a fresh A with G.
        Do("destroy PortalRenderSpike_A", "frames 2");
        Assert.Contains("pruning the dead pair", Log);
        Assert.Null(Obj("PortalRenderSpike_B"));
        Do("press G");
        Assert.NotNull(Obj("PortalRenderSpike_A"));
    }
}

public class GameShopTests : GameWorld
{
    /// <summary>
    /// Name of the last candidate in the shop pool, or null when the pool is empty.
    /// </summary>
    static string Last => ShopManager.instance.potentialItems.LastOrDefault()?.itemName;

    [Fact]
    public void GunFixedUpInTheShop()
    {
        Do("frames 29");
        Assert.Contains("SHOP-FIXUP: Portal Gun priced 15000-20000", Log);
        // Single fails unless exactly one item is registered.
        Item gun = Items.RegisteredItems.Single();
        Assert.Equal((15000f, 20000f, 1), (gun.value.valueMin, gun.value.valueMax, gun.maxAmountInShop));
    }

    [Fact]
    public void ChanceGuaranteeAndCap()
    {
        Do("frames 30");
        // With chance 0 the gun is never boosted by chance, so only the miss streak can put it in
        // the pool.
        Plugin.CfgPortalGunShopChance.Value = 0f;
        Do("shop", "shop");
        Assert.Equal(2, Count("No boost this shop"));
        Do("shop");
        Assert.Contains("GUARANTEE (missStreak=3 >= guaranteeEvery=3)", Log);
        Assert.Equal("Portal Gun", Last);
        // The streak starts again once the gun is in the pool, so the next shop is not forced.
        Do("shop");
        // The first miss and this shop each log a streak of 1, so the text is found twice.
        Assert.Equal(2, Count("missStreak=1, guaranteeN=3"));
        // Setting the guarantee to 0 turns it off: the four shops after the mark are all plain
        // misses.
        Plugin.CfgPortalGunGuaranteeEveryNShops.Value = 0;
        int mark = Log.Length;
        Do("shop", "shop", "shop", "shop");
        Assert.Equal(4, Count("No boost this shop", mark));
        // Affordable, it is in the pool by itself; chance 1 moves it last.
        Plugin.CfgPortalGunShopChance.Value = 1f;
        Do("currency 50", "shop");
        Assert.Contains("Portal Gun moved from idx 3 to priority slot (pos 3)", Log);
        Assert.Equal("Portal Gun", Last);
        // After one gun is bought its cap of one is reached, and the gun is left out of later
        // pools.
        Do("buy Portal", "shop");
        Assert.Contains("Portal Gun purchased (count=1 >= max=1); no boost needed.", Log);
        Assert.DoesNotContain(ShopManager.instance.potentialItems, i => i.itemName == "Portal Gun");
    }
}

public class GameSingletonTests : GameWorld
{
    /// <summary>
    /// The grab object of each active gun. Tests call Single on it to require exactly one.
    /// </summary>
    static PhysGrabObject[] Guns => PortalGunItem.Active.Select(g => g.GetComponent<PhysGrabObject>()).ToArray();

    [Fact]
    public void SecondGunDespawnedFirstKept()
    {
        // Y spawns a second gun. After 30 frames the guard has removed it and the first gun is
        // still the only active one.
        Do("press Y", "frames 30");
        PhysGrabObject first = Guns.Single();
        Do("press Y", "frames 30");
        Assert.Contains("SINGLETON GUARD: a second Portal Gun exists", Log);
        Assert.Same(first, Guns.Single());
    }

    [Fact]
    public void FallingGunRecoveredToWhereItWasHeld()
    {
        // The gun is grabbed, carried to (2, 0, 0) and dropped there, so its recovery point is
        // tied to that spot.
        Do("press Y", "grab Gun", "frames 30", "pos 2 0 0", "frames 30", "drop", "frames 2");
        // 10 m/s is a throw, not a fall through the world.
        Do("push Gun 0 -10 0", "frames 120");
        Assert.DoesNotContain("Gun-loss safety", Log);
        // A 20 m/s fall is not flagged within 60 frames, but it is flagged after 60 more.
        Do("push Gun 0 -20 0", "frames 60");
        Assert.DoesNotContain("Gun-loss safety", Log);
        Do("frames 60");
        Assert.Contains("Gun-loss safety", Log);
        Near(new Vector3(2f, 2.1f, 0f), Guns.Single().rb.position); // the holder's camera + 0.5 m
        // The recovered gun is left at rest.
        Assert.Equal(Vector3.zero, Guns.Single().rb.velocity);
    }

    [Fact]
    public void DroppedOrDestroyedGunNoticed()
    {
        HoldGunInPortalMode();
        Assert.NotNull(Get<PhysGrabObject>("_activeGun"));
        Object.Destroy(Guns.Single().gameObject);
        Do("frames 2");
        // The destroyed gun is reported exactly once, although two frames pass.
        Assert.Equal(1, Count("GUN-LOSS: _activeGun object was DESTROYED"));
    }
}

public class GameImpactGuardTests : GameWorld
{
    [Fact]
    public void DetectorWithoutObjectOrLevelSkipsItsFrame()
    {
        // With both present the detector runs: a 12 m/s stop is an impact.
        Do("push Vase 0 0 12", "frames 2", "push Vase 0 0 0", "frames 2");
        Assert.Contains("[Game] impact on 'Valuable Vase'", Log);
        // A detector on a fresh object, and then a destroyed LevelGenerator, must each get through
        // a frame with no exception logged.
        new GameObject("Loose Detector").AddComponent<PhysGrabObjectImpactDetector>();
        Do("frames 2");
        Object.Destroy(LevelGenerator.Instance);
        Do("frames 2");
        Assert.DoesNotContain("[Exception]", Log);
    }
}

public class GameSyncTests : GameWorld
{
    [Fact]
    public void PlacementAndClearSentAndApplied()
    {
        // With a second peer in the room, placements and clears are sent and logged as received by
        // peer 2.
        Do("room 2");
        HoldGunInPortalMode();
        Do("press Mouse0", "press Mouse2");
        // The Fire payload holds the PGUN.v1 tag, index 0 for A, the hit point and the portal's
        // rotation.
        Assert.Contains("peer 2 received PortalGunFire: [PGUN.v1, 0, (0.00, 1.60, 9.95), (0.00000, 1.00000, 0.00000, 0.00000)]", Log);
        Assert.Contains("peer 2 received PortalGunClear: [PGUN.v1]", Log);
        // A remote fire of B at (-10, 1.5, 2) with yaw 90 is applied as if from sender 2 and moves
        // B there.
        Do("remote fire B -10 1.5 2 90");
        Assert.Contains("MP: applied remote portal placement from sender 2", Log);
        Near(new Vector3(-10f, 1.5f, 2f), Obj("PortalRenderSpike_B").position);
        Do("remote fire A 10 1.5 0 -90", "remote clear", "frames 1");
        Assert.Null(Obj("PortalRenderSpike_A"));
        Assert.Null(Obj("PortalRenderSpike_B"));
        int mark = Log.Length;
        // With one player in the room, firing sends nothing to anyone.
        Do("room 1", "press Mouse0");
        Assert.DoesNotContain("peer 2 received", Log.Substring(mark));
    }

    [Fact]
    public void SelfTestAndBadPayloadsIgnored()
    {
        Do("press N");
        Assert.Contains("MP path WORKS ✓", Log);
        Do("room 2", "remote fire A 0 1.6 9.95 180");
        // Peer 3 sends three malformed events: a short fire with no rotation, a fire whose index
        // is an int instead of a byte, and a clear with another tag. None of them changes the
        // portals, so B is never made and A from the earlier remote fire remains.
        var peer = new RemotePeer(3);
        byte fire = NetworkedEvent.Find("PortalGunFire").EventByteCode, clear = NetworkedEvent.Find("PortalGunClear").EventByteCode;
        peer.RaiseEvent(fire, new object[] { "PGUN.v1", (byte)1, Vector3.zero });
        peer.RaiseEvent(fire, new object[] { "PGUN.v1", 1, Vector3.zero, Quaternion.identity });
        peer.RaiseEvent(clear, new object[] { "OTHER.v1" });
        Do("frames 1");
        Assert.Equal(1, Count("portal FIRE receive failed")); // the int id; the short payload is dropped quietly
        Assert.Null(Obj("PortalRenderSpike_B"));
        Assert.NotNull(Obj("PortalRenderSpike_A"));
    }
}

public class GameViewmodelTests : GameWorld
{
    [Fact]
    public void ViewModelAndReskinnedWorldGun()
    {
        Assert.Contains("loaded portalgunvisuals bundle", Log);
        Assert.Contains("viewmodel ready: layer=8 parentCam='Main Camera'", Log);
        // Let the 0.4 s check re-skin it first: re-skinned after E, the new model shows under the view model.
        Do("spawngun", "frames 30", "grab Gun", "frames 2", "press E", "frames 1");
        Transform vm = Obj("PortalGunViewmodel(rt)");
        PhysGrabObject gun = PortalGunItem.Active.Single().GetComponent<PhysGrabObject>();
        Assert.True(vm.gameObject.activeSelf);
        // The view model is parented to the level camera.
        Assert.Same(Level.Camera.transform, vm.parent);
        Assert.All(gun.GetComponentsInChildren<Renderer>(), r => Assert.False(r.enabled));
        Do("press Mouse0", "frames 30");
        // A's portal camera leaves layer 8 out of its culling mask, so the view model is not drawn
        // through the portal.
        Assert.Equal(0, Obj("PortalRenderSpike_A_Camera").GetComponent<Camera>().cullingMask & (1 << 8));
        Do("press E", "frames 1");
        // Leaving portal mode hides the view model and shows the re-skinned world model, while the
        // gun's own mesh stays off.
        Assert.False(vm.gameObject.activeSelf);
        Transform skin = gun.GetComponentsInChildren<Transform>().Single(t => t.name == "PortalGunWorldModel(rt)");
        Assert.True(skin.GetComponent<Renderer>().enabled);
        Assert.False(gun.GetComponent<MeshRenderer>().enabled);
        // F4 brings the view model back.
        Do("press F4", "frames 1");
        Assert.True(vm.gameObject.activeSelf);
    }

    [Fact]
    public void RecoilKicksAndSettles()
    {
        HoldGunInPortalMode();
        // F8 runs the view-model animation check over 120 frames, and the world gun is re-skinned
        // only once in that time.
        Do("press F8", "frames 120");
        Assert.Contains("viewmodel anims WORK ✓", Log);
        Assert.Contains("orange orb HIDDEN ✓", Log);
        Assert.Equal(1, Count("Re-skinned world gun"));
    }
}
