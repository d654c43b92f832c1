/*
 * Decides whether a ship may be handed to a target peer by reading its passenger list through a
 * reflected field.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;

namespace TooManyLagsStandalone
{
    internal static class ShipTransferGuard
    {
        static readonly Func<Ship, List<Player>> passengers = Bind();

        /// <summary>
        /// Runs during static initialization; if the field is missing, static or of another type,
        /// it throws and the type cannot be used.
        /// </summary>
        private static Func<Ship, List<Player>> Bind()
        {
            System.Reflection.FieldInfo field = AccessTools.Field(typeof(Ship), "m_players");
            if (field == null || field.IsStatic || field.FieldType != typeof(List<Player>)) throw new NotSupportedException("Native ship passenger contract changed.");
            return FieldReader.Create<Ship, List<Player>>(field);
        }

        internal static void Validate() { if (passengers == null) throw new NotSupportedException("Native ship passenger reader unavailable."); }
        /// <summary>
        /// A missing ship is allowed. A passenger owned by the target allows at once; otherwise any
        /// passenger with a non-zero owner blocks. With owners {0, 5}, target 5 is allowed and
        /// target 7 is not.
        /// </summary>
        internal static bool Allows(Ship ship, long target)
        {
            if (!ship) return true;
            bool foreign = false;
            foreach (Player player in passengers(ship)) if (player)
            {
                long owner = player.GetOwner();
                if (owner == target) return true;
                if (owner != 0) foreign = true;
            }
            return !foreign;
        }
    }
}
