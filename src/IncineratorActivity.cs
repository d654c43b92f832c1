using System;
using HarmonyLib;
using UnityEngine;

namespace TooManyLagsStandalone
{
    // While the Incinerator is in use, remote inventory requests to its
    // container are answered with a refusal.
    [HarmonyPatch(typeof(Container), "RPC_RequestOpen")]
    internal static class IncineratorOpenPatch
    {
        [HarmonyPrefix] private static bool Prefix(Container __instance, long __0, bool __runOriginal)
        {
            // Returning false skips the original handler, so the refusal sent in Allow is the only
            // reply.
            return __runOriginal && IncineratorProtection.Allow(__instance, __0, "RPC_OpenResponse");
        }
    }

    [HarmonyPatch(typeof(Container), "RPC_RequestStack")]
    internal static class IncineratorStackPatch
    {
        [HarmonyPrefix] private static bool Prefix(Container __instance, long __0, bool __runOriginal)
        {
            return __runOriginal && IncineratorProtection.Allow(__instance, __0, "RPC_StackResponse");
        }
    }

    [HarmonyPatch(typeof(Container), "RPC_RequestTakeAll")]
    internal static class IncineratorTakeAllPatch
    {
        [HarmonyPrefix] private static bool Prefix(Container __instance, long __0, bool __runOriginal)
        {
            return __runOriginal && IncineratorProtection.Allow(__instance, __0, "RPC_TakeAllResponse");
        }
    }

    // Reads the Incinerator's private isInUse flag. If it is absent, only this
    // protection is disabled.
    internal static class IncineratorProtection
    {
        internal static bool Active;
        internal static bool Supported { get { return read != null; } }

        private static Func<Incinerator, bool> Bind()
        {
            try { return FieldReader.Create<Incinerator, bool>(typeof(Incinerator).GetField("isInUse", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)); }
            catch (Exception) { return null; }
        }

        internal static bool Busy(Incinerator station)
        {
            // Without the reflected field the station is never reported busy.
            return station && read != null && read(station);
        }

        // Only requests from a remote player to the local owner are considered.
        internal static bool Allow(Container inventory, long sender, string response)
        {
            if (!Active || !inventory) return true;
            // The root override, when set, is the object whose owner answers for this container.
            var view = inventory.m_rootObjectOverride ? inventory.m_rootObjectOverride : inventory.GetComponentInParent<ZNetView>(true);
            // Only the owner answers these RPCs, and the owner's own requests always pass.
            if (!view || !view.IsValid() || !view.IsOwner() || sender == view.GetZDO().GetOwner()) return true;
            var station = view.GetComponent<Incinerator>();
            // Only the Incinerator's own container is guarded, and only while it is in use.
            if (!station || station.m_container != inventory || !Busy(station)) return true;
            // Complete only the requester's own inventory RPC.
            view.InvokeRPC(sender, response, false);
            return false;
        }

        private static readonly Func<Incinerator, bool> read = Bind();
    }
}
