/*
 * Runs after every PlayerAvatar Update, handing the avatar to the plugin instance if one exists. A
 * separate filter scales voice samples by a gain that another thread may set.
 */
using HarmonyLib;
using UnityEngine;

namespace PortalRenderSpike;

[HarmonyPatch(typeof(PlayerAvatar), "Update")]
internal static class PortalVoicePositionPatch
{
    [HarmonyPostfix]
    private static void Postfix(PlayerAvatar __instance)
    {
        Plugin.Instance?.RoutePlayerVoice(__instance);
    }
}

// AudioFilterRead runs on Unity's audio thread and only reads one float field.
internal sealed class PortalVoiceGain : MonoBehaviour
{
    private volatile float _gain = 1f;

    internal float Gain
    {
        get => _gain;
        set => _gain = value;
    }

    private void OnAudioFilterRead(float[] data, int channels)
    {
        var gain = _gain;
        // Gains of 0.999 or more pass audio unchanged, so values above 1 never amplify.
        if (gain >= 0.999f)
        {
            return;
        }

        for (var i = 0; i < data.Length; i++)
        {
            data[i] *= gain;
        }
    }
}
