// Stand-in for the host game's items, shop, stats and run (not the game's code): Item, Value, SemiFunc, InputKey, StatsManager, ShopManager, RunManager.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName;
    public object itemNameLocalized;
    public Value value;
    public SemiFunc.itemType itemType;
    public SemiFunc.itemSecretShopType itemSecretShopType;
    public SemiFunc.itemVolume itemVolume;
    public int maxAmountInShop;
    public int maxAmount;
    public bool disabled;
    public GameObject prefab;
}

// An item's price range.
public class Value : ScriptableObject
{
    public float valueMin;
    public float valueMax;
}

public enum InputKey { Grab }

public static class SemiFunc
{
    public enum itemType { item_misc }
    public enum itemSecretShopType { NotSecret }
    public enum itemVolume { Low }

    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

    public static List<PlayerAvatar> PlayerGetList() => new List<PlayerAvatar>(Object.FindObjectsOfType<PlayerAvatar>());

    // Every object whose midPoint is within range; with doRaycast, only those nothing on layerMask hides.
    public static List<PhysGrabObject> PhysGrabObjectGetAllWithinRange(float range, Vector3 position, bool doRaycast, LayerMask layerMask)
    {
        var list = new List<PhysGrabObject>();
        foreach (var o in Object.FindObjectsOfType<PhysGrabObject>())
        {
            Vector3 d = o.midPoint - position;
            if (d.magnitude > range) continue;
            if (doRaycast && Physics.Raycast(position, d.normalized, out RaycastHit hit, d.magnitude, layerMask)
                && hit.collider.GetComponentInParent<PhysGrabObject>() != o) continue;
            list.Add(o);
        }
        return list;
    }

    // Grab is the left mouse button.
    public static bool InputDown(InputKey key) => key == InputKey.Grab && Input.GetMouseButtonDown(0);
    public static bool InputHold(InputKey key) => key == InputKey.Grab && Input.GetMouseButton(0);

    public static int StatGetItemsPurchased(string itemName)
    {
        var sm = StatsManager.instance;
        return sm != null && sm.itemsPurchased.TryGetValue(itemName, out int n) ? n : 0;
    }
}

// The run's items (keyed by the item asset's name) and what has been bought.
public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
    public Dictionary<string, int> itemsPurchased = new Dictionary<string, int>();

    void Awake() { instance = this; }

    public void ItemPurchase(string itemName)
    {
        itemsPurchased.TryGetValue(itemName, out int n);
        itemsPurchased[itemName] = n + 1;
    }
}

// The shop: the pool it draws its items from, and the team's money in thousands.
public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;
    public List<Item> potentialItems = new List<Item>();
    public int totalCurrency;

    void Awake() { instance = this; }

    // Not disabled, under its purchase cap, and one dearer than the money only by a 25% chance.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAllItemsFromStatsManager()
    {
        potentialItems.Clear();
        foreach (var item in StatsManager.instance.itemDictionary.Values)
        {
            if (item == null || item.disabled) continue;
            if (SemiFunc.StatGetItemsPurchased(item.name) >= item.maxAmountInShop) continue;
            float costUnit = item.value != null ? item.value.valueMax / 1000f : 0f;
            if (costUnit > totalCurrency && Random.value >= 0.25f) continue;
            potentialItems.Add(item);
        }
    }
}

// The run: counts levels.
public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public int levelsCompleted;

    void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevel(bool completedLevel, bool levelFailed)
    {
        if (levelFailed) levelsCompleted = 0;
        else if (completedLevel) levelsCompleted++;
        Debug.Log($"[Game] level changed to {levelsCompleted + 1}");
    }

    // A client's level, set from the master's.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateLevel(int levelsCompleted)
    {
        this.levelsCompleted = levelsCompleted;
        Debug.Log($"[Game] level changed to {levelsCompleted + 1}");
    }
}
