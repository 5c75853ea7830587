using HarmonyLib;
using UnityEngine;

namespace PortalRenderSpike;

/// <summary>
/// Flushes portal state when the run changes level.
/// </summary>
[HarmonyPatch(typeof(RunManager), "ChangeLevel")]
internal static class RunManagerChangeLevelPatch
{
    /// <summary>
    /// Postfix, so the flush runs only after ChangeLevel itself completes; Harmony skips it if the
    /// original throws.
    /// </summary>
    private static void Postfix()
    {
        // A throw here would escape into the game's level change, so it is logged and swallowed
        // instead.
        try { Plugin.Instance?.OnLevelChanging(); }
        catch (System.Exception ex) { UnityEngine.Debug.LogWarning($"[PortalRenderSpike] OnLevelChanging threw during level transition: {ex.Message}"); }
    }
}

/// <summary>
/// Same flush for level changes that go through RunManager.UpdateLevel.
/// </summary>
[HarmonyPatch(typeof(RunManager), "UpdateLevel")]
internal static class RunManagerUpdateLevelPatch
{
    /// <summary>
    /// Both entry points are patched; OnLevelChanging may therefore run twice on one transition and
    /// must tolerate that.
    /// </summary>
    private static void Postfix()
    {
        try { Plugin.Instance?.OnLevelChanging(); }
        catch (System.Exception ex) { UnityEngine.Debug.LogWarning($"[PortalRenderSpike] OnLevelChanging (UpdateLevel) threw: {ex.Message}"); }
    }
}
