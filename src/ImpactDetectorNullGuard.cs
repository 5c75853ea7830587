/*
 * Harmony prefixes that skip the impact detector's Update and FixedUpdate whenever the reflected
 * physGrabObject field is null or destroyed, or no level generator instance exists. Returning
 * false from a prefix stops the original method from running.
 */
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace PortalRenderSpike;

/// <summary>
/// Skips impact detector updates while its physGrabObject is gone or no level generator exists.
/// </summary>
[HarmonyPatch(typeof(PhysGrabObjectImpactDetector))]
internal static class ImpactDetectorNullGuard
{
    private static readonly FieldInfo PgoField = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "physGrabObject");

    private static bool Ok(PhysGrabObjectImpactDetector detector)
    {
        try
        {
            // The cast to UnityEngine.Object makes != use Unity's overloaded null check, so a
            // destroyed object counts as missing; an unresolved field also yields false.
            return PgoField != null
                && PgoField.GetValue(detector) as UnityEngine.Object != null
                && LevelGenerator.Instance != null;
        }
        catch
        {
            // Any reflection failure lets the original method run.
            return true;
        }
    }

    [HarmonyPrefix]
    [HarmonyPatch("Update")]
    private static bool UpdatePrefix(PhysGrabObjectImpactDetector __instance)
    {
        return Ok(__instance);
    }

    [HarmonyPrefix]
    [HarmonyPatch("FixedUpdate")]
    private static bool FixedUpdatePrefix(PhysGrabObjectImpactDetector __instance)
    {
        return Ok(__instance);
    }
}
