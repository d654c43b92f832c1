/*
 * Runs the authority controller's poll with unscaled time just before ZDOMan releases ZDOs, but
 * only once a controller exists.
 */
using System.Reflection.Emit;
using HarmonyLib;
using Steamworks;
using UnityEngine;

namespace TooManyLagsStandalone {
    [HarmonyPatch(typeof(ZDOMan), "ReleaseZDOS")]
    internal static class CyclePatch {
        [HarmonyPrefix]
        private static void Prefix() { if (Plugin.Controller != null) Plugin.Controller.Poll(Time.unscaledTime); }
    }
}
