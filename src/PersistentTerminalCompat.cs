/*
 * When the PersistentTerminal mod checks whether a player is in the ship, this code makes a player
 * standing near a terminal that has been placed outside the ship room count as inside. Apply only
 * patches that mod's method when the type can be found by name. Prefix sets isInHangarShipRoom on
 * the player for the length of that one call and records it in __state. Postfix then clears only
 * the flag that Prefix set itself.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace FurnitureAnywhere
{
    // PersistentTerminal hides the terminal screen for players who are not in the ship.
    // For a terminal placed outside the ship, a player near it counts as being in the
    // ship while that check runs.
    internal static class PersistentTerminalCompat
    {
        const float NearTerminal = 20f;
        static Terminal _terminal;

        public static void Apply(Harmony h)
        {
            var type = AccessTools.TypeByName("PersistentTerminal.Patches.PlayerControllerPatches");
            // A null type means PersistentTerminal is not loaded, so nothing is patched and
            // nothing is logged.
            if (type == null) return; // mod not installed
            var m = AccessTools.Method(type, "UpdateTerminalPerformanceState");
            if (m == null) { Plugin.Log.LogWarning("PersistentTerminal found, but not the part that hides the screen (newer version?). The screen may stay off for a terminal outside the ship."); return; }
            try
            {
                h.Patch(m,
                    prefix: new HarmonyMethod(typeof(PersistentTerminalCompat), nameof(Prefix)),
                    postfix: new HarmonyMethod(typeof(PersistentTerminalCompat), nameof(Postfix)));
                Plugin.Log.LogInfo("PersistentTerminal support on (terminal screen works outside the ship).");
            }
            catch (Exception e)
            {
                DiagnosticsTelemetry.Errors++;
                Plugin.Log.LogWarning("PersistentTerminal support off: " + e.Message);
            }
        }

        static void Prefix(PlayerControllerB player, out bool __state)
        {
            __state = false;
            try
            {
                if (player == null || player.isInHangarShipRoom || !Net.OutsideAllowed || StartOfRound.Instance == null) return;
                // The terminal is found on first need and cached; while the search finds nothing
                // it is repeated on each call.
                if (_terminal == null) _terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
                if (_terminal == null) return;
                Vector3 tp = _terminal.transform.position;
                // A terminal inside the ship room needs no help, so the mod's own check runs
                // unchanged.
                if (StartOfRound.Instance.shipInnerRoomBounds.bounds.Contains(tp)) return;
                // Players in the factory, or more than 20 m from the terminal, keep their real
                // state.
                if (player.isInsideFactory || Vector3.Distance(player.transform.position, tp) > NearTerminal) return;
                player.isInHangarShipRoom = true;
                // True only when this prefix set the flag. Players already in the ship return
                // earlier, so Postfix never clears their real flag.
                __state = true;
            }
            catch (Exception e) { DiagnosticsTelemetry.Errors++; Plugin.Log.LogWarning("PersistentTerminal support: " + e.Message); }
        }
        static void Postfix(PlayerControllerB player, bool __state)
        {
            if (__state && player != null) player.isInHangarShipRoom = false;
        }
    }
}
