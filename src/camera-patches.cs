/*
 * Hooks the game camera so that the plugin samples camera facing once per LateUpdate, after other
 * postfixes, and drops the published heading when the active camera is destroyed.
 */
using HarmonyLib;

namespace TooManyLagsStandalone;

// Read the vanilla GameCamera left by its own LateUpdate.
[HarmonyPatch(typeof(GameCamera), "LateUpdate"), HarmonyPriority(Priority.Last)]
internal static class CameraSamplePatch
{
    [HarmonyPostfix]
    private static void Postfix() => Plugin.SampleCamera();
}

[HarmonyPatch(typeof(GameCamera), "OnDestroy")]
internal static class CameraLossPatch
{
    [HarmonyPrefix]
    private static void Prefix(GameCamera __instance) { if (GameCamera.instance == __instance) Plugin.InvalidateCamera(); }
}
