using System;
using GameNetcodeStuff;
using HarmonyLib;

namespace FurnitureAnywhere
{
    // The game takes along only the players in the ship's elevator when the ship moves. While
    // furniture may go outside, players standing on the ship's outside (roof, catwalk, a piece
    // placed out there) count as in it too.
    internal static class ShipRide
    {
        public static void Apply(Harmony h)
            => Patches.Patch(h, "ride on the ship's outside", AccessTools.Method(typeof(PlayerControllerB), "Update"),
                postfix: nameof(Postfix), patches: typeof(ShipRide));

        // after the game's own update has set isInElevator for this frame
        static void Postfix(PlayerControllerB __instance)
        {
            try
            {
                if (__instance.isInElevator || !Net.OutsideAllowed || StartOfRound.Instance == null) return;
                // looks down from 1 m above the player's feet
                if (Ship.IsOnShip(__instance.transform.position, 1f, null, out _)) __instance.isInElevator = true;
            }
            catch (Exception e) { DiagnosticsTelemetry.Errors++; Plugin.Log.LogWarning("Ride on the ship's outside: " + e.Message); }
        }
    }
}
