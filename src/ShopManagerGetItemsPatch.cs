/*
 * Postfix on the shop's item gathering that logs where the Portal Gun stands in potentialItems and
 * may move it to the end of that list. It finds the gun by item name, both in the stats manager's
 * dictionary and in the pool. It stops once purchases reach the shop cap, and otherwise counts a
 * miss. A config-driven chance roll, or a guarantee once the miss count reaches the configured
 * threshold, moves or appends the gun and resets the count. The count is static, so it carries
 * over from one shop to the next.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace PortalRenderSpike;

/// <summary>
/// Priority slot for the Portal Gun in the shop item pool.
///
/// Logs the pool state on every shop item refresh. While the gun has not reached its purchase cap, each
/// refresh counts as a miss; a chance roll (or a guarantee after N misses) moves the gun to the end of the
/// pool and resets the miss streak.
/// </summary>
[HarmonyPatch(typeof(ShopManager), "GetAllItemsFromStatsManager")]
internal static class ShopManagerGetItemsPatch
{
    /// <summary>Consecutive shops since the Portal Gun was last present in the pool (Miss streak).</summary>
    private static int _shopsSincePortalGunSeen;

    private static void Postfix(ShopManager __instance)
    {
        try
        {
            var pool = __instance.potentialItems;
            int gunIdx = -1;
            Item gun = null;
            // The gun is taken from the full item dictionary, not the pool, so it can be added
            // even when the game left it out of potentialItems.
            var itemDict = StatsManager.instance != null ? StatsManager.instance.itemDictionary : null;
            if (itemDict != null)
                foreach (var value in itemDict.Values)
                    if (value != null && value.itemName == "Portal Gun") { gun = value; break; }
            if (pool != null)
                for (int i = 0; i < pool.Count; i++)
                    if (pool[i] != null && pool[i].itemName == "Portal Gun") { gunIdx = i; break; }
            // Logged before any change; -1 and ? mark values that could not be read.
            UnityEngine.Debug.Log(string.Format(
                "[PortalRenderSpike] [SHOP-PICK] poolSize={0} PortalGunInPool={1} | gunKnown={2} priced={3} maxInShop={4} alreadyPurchased={5} costUnit={6:F1} totalCurrency={7} (if costUnit>totalCurrency it has only a 25% include chance)",
                pool?.Count ?? -1, gunIdx >= 0 ? "YES" : "NO",
                gun != null, gun?.value != null ? $"{gun.value.valueMin:F0}-{gun.value.valueMax:F0}" : "?", gun?.maxAmountInShop,
                gun != null ? SemiFunc.StatGetItemsPurchased(gun.name) : -1,
                gun != null && gun.value != null ? gun.value.valueMax / 1000f : -1f, __instance.totalCurrency));

            if (gun == null || pool == null) return;
            int purchased = SemiFunc.StatGetItemsPurchased(gun.name);
            // At or past maxAmountInShop, the streak is left untouched and the pool unchanged.
            if (purchased >= gun.maxAmountInShop)
            {
                UnityEngine.Debug.Log($"[PortalRenderSpike] [SHOP-BOOST] Portal Gun purchased (count={purchased} >= max={gun.maxAmountInShop}); no boost needed.");
                return;
            }

            // Counted before rolling, so a boost always reports a streak of at least 1.
            _shopsSincePortalGunSeen++;

            Plugin plugin = Plugin.Instance;
            float shopChance = plugin?.CfgPortalGunShopChance?.Value ?? 0.6f;
            int guaranteeEvery = plugin?.CfgPortalGunGuaranteeEveryNShops?.Value ?? 3;
            // With the default of 3, the third uncapped refresh since the last boost forces it; a
            // value of 0 or below disables the guarantee and leaves only the roll, e.g. a chance
            // of 0.6 passes for rolls below 0.6.
            bool guaranteeNow = guaranteeEvery > 0 && _shopsSincePortalGunSeen >= guaranteeEvery;
            float roll = UnityEngine.Random.value;
            if (guaranteeNow || roll < shopChance)
            {
                // Removing first avoids a duplicate entry, and the gun ends at index pool.Count -
                // 1.
                if (gunIdx >= 0) pool.RemoveAt(gunIdx);
                pool.Add(gun);
                int missStreak = _shopsSincePortalGunSeen;
                _shopsSincePortalGunSeen = 0;
                string how = gunIdx >= 0 ? $"moved from idx {gunIdx}" : "inserted (was filtered out)";
                string reason = guaranteeNow
                    ? $"GUARANTEE (missStreak={missStreak} >= guaranteeEvery={guaranteeEvery})"
                    : $"chance roll passed (roll={roll:F2} < chance={shopChance:F2})";
                UnityEngine.Debug.Log($"[PortalRenderSpike] [SHOP-BOOST] Portal Gun {how} to priority slot (pos {pool.Count - 1}) — {reason}. Pool now {pool.Count} items.");
            }
            else
            {
                // The streak is kept, so each failed roll brings the guarantee one refresh closer.
                UnityEngine.Debug.Log($"[PortalRenderSpike] [SHOP-BOOST] No boost this shop (roll={roll:F2} >= chance={shopChance:F2}, missStreak={_shopsSincePortalGunSeen}, guaranteeN={guaranteeEvery}); Portal Gun {(gunIdx >= 0 ? $"left in pool at idx {gunIdx} for the natural draw" : "not in pool")}.");
            }
        }
        catch (Exception ex)
        {
            // A failure is only logged, and the pool stays as it was at the point of the throw.
            UnityEngine.Debug.LogWarning($"[PortalRenderSpike] SHOP-PICK log threw: {ex.Message}");
        }
    }
}
