/*
 * Entry point: binds the two settings, applies the three groups of Harmony patches and starts a
 * hidden object that runs the settings sync. The settings are bound before patching, because the
 * patched code reads them through Net.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace FurnitureAnywhere
{
    /// <summary>
    /// The soft dependency lets this plugin load without PersistentTerminal but orders loading
    /// after it when present, so its type can be found by name.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("mrbub.persistentterminal", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "gardero.FurnitureAnywhere";
        public const string Name = "Furniture Anywhere";
        public const string Version = "1.1.0";

        internal static ManualLogSource Log;

        // the host's settings are the ones that count; see Net.cs
        internal static ConfigEntry<bool> OutsideShip;
        internal static ConfigEntry<bool> OnTerrain;

        void Awake()
        {
            Log = Logger;
            OutsideShip = Config.Bind("General", "Place outside the ship", true,
                "Lets you place furniture on the outside of the ship too, like the catwalk and the roof. The host's setting is used.");
            OnTerrain = Config.Bind("General", "Place on terrain", false,
                "Lets you place furniture anywhere near the ship, even on the ground (up to 30 m away). It still moves with the ship. The host's setting is used.");

            var harmony = new Harmony(Guid);
            Patches.Apply(harmony);
            ShipRide.Apply(harmony);
            PersistentTerminalCompat.Apply(harmony);

            // a helper GameObject to run the repeating work from (the settings sync)
            var runner = new GameObject("FurnitureAnywhere");
            // Kept across scene loads and hidden from the scene, so the sync keeps running on
            // every level.
            DontDestroyOnLoad(runner);
            runner.hideFlags = HideFlags.HideAndDontSave;
            runner.AddComponent<Runner>();

            Log.LogInfo($"{Name} {Version} loaded.");
        }
    }

    // Runs the settings sync every frame.
    internal sealed class Runner : MonoBehaviour
    {
        void Update()
        {
            // An exception is counted and logged here, so one failing frame does not stop the next
            // frame's sync.
            try { Net.Update(); }
            catch (System.Exception e) { DiagnosticsTelemetry.Errors++; Plugin.Log.LogWarning("Settings sync: " + e.Message); }
        }
    }
}
