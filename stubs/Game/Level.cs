// Stand-in for the host game's level and enemy classes (not the game's code): EnemyDirector, EnemyVision, EnemyRigidbody, LevelGenerator, FlashlightController, BreakableWall, TruckSafetySpawnPoint.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// Sends enemies to investigate a point: each enemy within radius records it.
public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;

    void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInvestigate(Vector3 position, float radius, bool pathfindOnly)
    {
        foreach (var ev in FindObjectsOfType<EnemyVision>())
            if (Vector3.Distance(ev.transform.position, position) <= radius) ev.investigatePoints.Add(position);
    }
}

// An enemy's sight. The host reads and clears investigatePoints (where it was sent) and seenPlayers.
public class EnemyVision : MonoBehaviour
{
    public Transform VisionTransform;
    public float VisionDistance = 20f;
    public List<Vector3> investigatePoints = new List<Vector3>();
    public List<PlayerAvatar> seenPlayers = new List<PlayerAvatar>();

    void Awake() { if (VisionTransform == null) VisionTransform = transform; }

    public void VisionTrigger(int playerID, PlayerAvatar player, bool culled, bool playerNear) { seenPlayers.Add(player); }
}

// Marks an enemy's body; its PhysGrabObject is a child.
public class EnemyRigidbody : MonoBehaviour { }

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;

    void Awake() { Instance = this; }
    void OnDestroy() { if (Instance == this) Instance = null; }
}

// The local player's flashlight: a spot light on a child, on while LightActive.
public class FlashlightController : MonoBehaviour
{
    public static FlashlightController Instance;
    public Light spotlight;
    bool _active;

    // Host side: the player's flashlight switch; the spotlight follows it.
    public bool LightActive
    {
        get => _active;
        set { _active = value; if (spotlight != null) spotlight.enabled = value; }
    }

    void Awake()
    {
        Instance = this;
        var go = new GameObject("Spotlight");
        go.transform.SetParent(transform, false);
        spotlight = go.AddComponent<Light>();
        spotlight.type = LightType.Spot;
        spotlight.enabled = false;
    }
}

public class BreakableWall : MonoBehaviour { }

public class TruckSafetySpawnPoint : MonoBehaviour
{
    public static TruckSafetySpawnPoint instance;

    void Awake() { instance = this; }
}
