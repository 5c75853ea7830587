// The host game's part: a small level built on the engine stand-in, as the game would load it.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using REPOLib.Modules;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example;

/// <summary>
/// Builds the test room, managers, player, enemy and Portal Gun item, and keeps the references
/// Host's commands act on. Plugin is set later by LoadPlugin.
/// </summary>
public class Level
{
    // The game's named layers; 8 stays free for the plug-in's view model.
    public const int PlayerLayer = 9, PlayerVisualsLayer = 10, PlayerVisualsLocalLayer = 11, RoomVolumeLayer = 12, PhysGrabObjectLayer = 16;

    public PlayerController Player;
    public Camera Camera;
    public PhysGrabObject Valuable;
    public EnemyVision Enemy;
    public Item PortalGun;
    public BaseUnityPlugin Plugin;

    // A 20 x 20 m room (floor, four 4 m walls, a pillar) with the player in the middle facing +z.
    public static Level Build()
    {
        // Names are registered before any component is added, because PhysGrabber's Awake (on the
        // camera below) builds its mask with LayerMask.GetMask("Default", "PhysGrabObject").
        LayerMask.SetLayerName(PlayerLayer, "Player");
        LayerMask.SetLayerName(PlayerVisualsLayer, "PlayerVisuals");
        LayerMask.SetLayerName(PlayerVisualsLocalLayer, "PlayerVisualsLocal");
        LayerMask.SetLayerName(RoomVolumeLayer, "RoomVolume");
        LayerMask.SetLayerName(PhysGrabObjectLayer, "PhysGrabObject");
        var level = new Level();
        // The floor's top is at y = 0. The walls are centred 10.25 m out and are 0.5 m thick, so
        // their inner faces bound the room at plus or minus 10 m.
        Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(20f, 1f, 20f));
        Box("Wall North", new Vector3(0f, 2f, 10.25f), new Vector3(20f, 4f, 0.5f));
        Box("Wall South", new Vector3(0f, 2f, -10.25f), new Vector3(20f, 4f, 0.5f));
        Box("Wall East", new Vector3(10.25f, 2f, 0f), new Vector3(0.5f, 4f, 20f));
        Box("Wall West", new Vector3(-10.25f, 2f, 0f), new Vector3(0.5f, 4f, 20f));
        Box("Pillar", new Vector3(5f, 2f, 5f), new Vector3(1f, 4f, 1f));
        // At 0.2 m thick and x = -9.8, it spans -9.9 to -9.7, standing just inside the west wall's
        // face at -10.
        Box("Breakable Wall", new Vector3(-9.8f, 1.5f, -5f), new Vector3(0.2f, 3f, 2f)).AddComponent<BreakableWall>();

        var managers = new GameObject("Game Managers");
        // StatsManager is added before the AddShopItem calls, which write into
        // StatsManager.instance.
        managers.AddComponent<RunManager>();
        managers.AddComponent<StatsManager>();
        managers.AddComponent<ShopManager>().totalCurrency = 5;
        managers.AddComponent<EnemyDirector>();
        managers.AddComponent<Aim>();
        // Needed by every impact detector, whose Update and FixedUpdate read
        // LevelGenerator.Instance.enabled.
        new GameObject("Level Generator").AddComponent<LevelGenerator>();
        new GameObject("Truck Safety Spawn").AddComponent<TruckSafetySpawnPoint>().transform.position = new Vector3(0f, 0.5f, -8f);
        AddShopItem("Item Health Pack Small", "Small Health Pack", 1000f, 2000f, 5);
        AddShopItem("Item Grenade Explosive", "Explosive Grenade", 3000f, 4000f, 3);
        AddShopItem("Item Drone Battery", "Battery Drone", 6000f, 8000f, 2);

        var player = new GameObject("Player");
        player.layer = PlayerLayer;
        player.AddComponent<Rigidbody>().useGravity = false;
        var body = player.AddComponent<BoxCollider>();
        // A 1.8 m box centred 0.9 m up, so its bottom sits at the player's origin.
        body.center = new Vector3(0f, 0.9f, 0f);
        body.size = new Vector3(0.6f, 1.8f, 0.6f);
        level.Player = player.AddComponent<PlayerController>();
        player.AddComponent<PlayerAvatar>().isLocal = true;
        var cam = new GameObject("Main Camera");
        // Tagged so Camera.main finds it; PhysGrabber falls back to Camera.main when the player
        // has no camera object.
        cam.tag = "MainCamera";
        cam.transform.SetParent(player.transform, false);
        cam.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        level.Camera = cam.AddComponent<Camera>();
        // Covers every layer but 11, so the local player's own visuals stay out of this view: 1 <<
        // 11 is 0x800, giving 0xFFFFF7FF.
        level.Camera.cullingMask = ~(1 << PlayerVisualsLocalLayer);
        cam.AddComponent<PlayerLocalCamera>();
        cam.AddComponent<CameraAim>();
        cam.AddComponent<PhysGrabber>();
        // Read by PhysGrabber for the grab view and by Host's 'aim', which pitches this camera.
        level.Player.cameraGameObject = cam;
        var flashlight = new GameObject("Flashlight");
        flashlight.transform.SetParent(cam.transform, false);
        flashlight.AddComponent<FlashlightController>();

        // It is 0.6 m tall and centred 0.3 m up, so it rests on the floor.
        level.Valuable = Grabbable(Box("Valuable Vase", new Vector3(-3f, 0.3f, 6f), new Vector3(0.4f, 0.6f, 0.4f)));

        var enemy = new GameObject("Enemy");
        enemy.transform.position = new Vector3(-6f, 0f, -6f);
        var head = new GameObject("Enemy Head");
        head.transform.SetParent(enemy.transform, false);
        head.transform.localPosition = new Vector3(0f, 1.5f, 0f);
        level.Enemy = enemy.AddComponent<EnemyVision>();
        level.Enemy.VisionTransform = head.transform;
        level.Enemy.VisionDistance = 15f;
        // The box is centred 0.8 m up and 1.6 m tall, so it stands on the floor. Being kinematic,
        // its impact detector never counts it in play. SetParent keeps the world placement,
        // leaving it at (-6, 0.8, -6).
        var enemyBody = Grabbable(Box("Enemy Body", enemy.transform.position + new Vector3(0f, 0.8f, 0f), new Vector3(0.6f, 1.6f, 0.6f)));
        enemyBody.rb.isKinematic = true;
        enemyBody.transform.SetParent(enemy.transform, true);
        enemy.AddComponent<EnemyRigidbody>();

        // The Portal Gun item as its content bundle ships it: a grabbable prefab with the plug-in's PortalGunItem.
        var gun = GameObject.CreateAsset("Portal Gun");
        // Gets the same tag, layer and grab components that Grabbable gives, plus a placeholder
        // mesh, a renderer and the plug-in's component.
        gun.tag = "Phys Grab Object";
        gun.layer = PhysGrabObjectLayer;
        gun.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Portal Gun placeholder" };
        gun.AddComponent<MeshRenderer>();
        gun.AddComponent<BoxCollider>().size = new Vector3(0.2f, 0.25f, 0.6f);
        gun.AddComponent<Rigidbody>().useGravity = false;
        gun.AddComponent<PhysGrabObject>();
        gun.AddComponent<PhysGrabObjectImpactDetector>();
        gun.AddComponent<PhysGrabObjectCollider>();
        gun.AddComponent<PortalRenderSpike.PortalGunItem>();
        // The name "Portal Gun" keeps it out of itemDictionary, which leaves it for
        // Items.RegisterItem in LoadPlugin.
        level.PortalGun = AddShopItem("Item Portal Gun", "Portal Gun", 5000f, 9000f, 2);
        level.PortalGun.prefab = gun;
        return level;
    }

    // Loads the plug-in from beside this program as BepInEx does, then registers the Portal Gun as REPOLib does for its bundle.
    public BaseUnityPlugin LoadPlugin()
    {
        // Program calls this after Build, so PortalGun is already set when it is registered. The
        // DLL is looked for in the program's base directory.
        Plugin = Chainloader.LoadPlugin(Path.Combine(AppContext.BaseDirectory, "PortalRenderSpike.dll"));
        Items.RegisterItem(PortalGun);
        return Plugin;
    }

    static GameObject Box(string name, Vector3 position, Vector3 size)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        go.transform.position = position;
        go.transform.localScale = size;
        return go;
    }

    /// <summary>
    /// The Rigidbody is added before PhysGrabObject, whose Awake picks the body up with
    /// GetComponent.
    /// </summary>
    static PhysGrabObject Grabbable(GameObject go)
    {
        go.tag = "Phys Grab Object";
        go.layer = PhysGrabObjectLayer;
        go.AddComponent<Rigidbody>().useGravity = false;
        var pgo = go.AddComponent<PhysGrabObject>();
        go.AddComponent<PhysGrabObjectImpactDetector>();
        go.AddComponent<PhysGrabObjectCollider>();
        return pgo;
    }

    static Item AddShopItem(string name, string itemName, float min, float max, int maxInShop)
    {
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = name;
        item.itemName = itemName;
        item.value = ScriptableObject.CreateInstance<Value>();
        item.value.valueMin = min;
        item.value.valueMax = max;
        item.maxAmountInShop = maxInShop;
        item.maxAmount = maxInShop;
        if (itemName != "Portal Gun") StatsManager.instance.itemDictionary[name] = item;
        return item;
    }
}
