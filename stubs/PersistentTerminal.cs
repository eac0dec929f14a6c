// Stand-in for the PersistentTerminal plug-in: every frame it turns the terminal's screen off
// for the local player when they are not in the ship room, and on otherwise.
using System.Runtime.CompilerServices;
using BepInEx;
using GameNetcodeStuff;
using UnityEngine;

namespace PersistentTerminal
{
    [BepInPlugin("mrbub.persistentterminal", "PersistentTerminal", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        void LateUpdate()
        {
            if (StartOfRound.Instance != null) Patches.PlayerControllerPatches.UpdateTerminalPerformanceState(StartOfRound.Instance.localPlayerController);
        }
    }
}

namespace PersistentTerminal.Patches
{
    public static class PlayerControllerPatches
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UpdateTerminalPerformanceState(PlayerControllerB player)
        {
            var terminal = Object.FindObjectOfType<Terminal>();
            if (terminal != null) terminal.terminalUIScreen.enabled = player.isInHangarShipRoom;
        }
    }
}
