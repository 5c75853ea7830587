/*
 * After the game's SetInvestigate runs, this hands the same position, radius and pathfind flag to
 * the plugin's portal relay. It guards against re-entry and logs any exception instead of
 * rethrowing it.
 */
using HarmonyLib;
using UnityEngine;

namespace PortalRenderSpike;

/// <summary>
/// Relays enemy investigate sounds through placed portals.
/// </summary>
[HarmonyPatch(typeof(EnemyDirector), "SetInvestigate")]
internal static class EnemyDirectorSetInvestigatePatch
{
    private static bool _relaying;

    private static void Postfix(Vector3 position, float radius, bool pathfindOnly)
    {
        if (_relaying) return;  // the relay itself calls SetInvestigate; don't recurse

        Plugin plugin = Plugin.Instance;
        if (plugin == null) return;

        // Set before the relay call so any SetInvestigate it triggers hits the early return above;
        // the finally clears it even when the relay throws.
        _relaying = true;
        try
        {
            plugin.RelaySoundThroughPortals(position, radius, pathfindOnly);
        }
        catch (System.Exception ex)
        {
            Debug.LogWarning($"[PortalRenderSpike] portal sound relay threw: {ex.Message}");
        }
        finally
        {
            _relaying = false;
        }
    }
}
