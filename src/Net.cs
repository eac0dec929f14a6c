using System;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace FurnitureAnywhere
{
    // The two options have to be the same on every player's game, otherwise some
    // players see different ghost colours or a different door for the same furniture.
    // The host's settings are the ones that count: their game tells everyone else.
    // Each player still keeps their own copy of the setting, which is used again if they start hosting.
    // Everything is sent as one text: "1|outside|terrain" (1=yes, 0=no).
    internal static class Net
    {
        const string MsgName = "gardero.FurnitureAnywhere.Settings";
        const float Heartbeat = 5f; // even if nothing changed, say where the settings stand (someone joining)

        /// <summary>
        /// Handlers belong to one messaging manager; a new instance means a new session, so the
        /// handler is registered again there.
        /// </summary>
        static CustomMessagingManager _registered;
        static bool _isClient;
        static bool _gotHost;
        static bool _hostOutside;
        static bool _hostTerrain;
        static string _lastSent;
        static float _nextSend;

        // The settings the hangar code has to use right now.
        // Host or playing alone: their own setting counts.
        // Joined a host: the host's setting counts.
        public static bool OutsideAllowed => _isClient ? _gotHost && _hostOutside : Plugin.OutsideShip.Value;
        /// <summary>
        /// Terrain is never allowed unless outside placement is, on either side.
        /// </summary>
        public static bool TerrainAllowed => OutsideAllowed && (_isClient ? _hostTerrain : Plugin.OnTerrain.Value);

        public static void Update()
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening || nm.CustomMessagingManager == null)
            {
                // With no session the host's values stop counting and OutsideAllowed falls back to
                // the local setting.
                _registered = null;
                _isClient = false;
                _gotHost = false;
                return;
            }

            // handler on the game's message system, every time it (re)starts
            if (_registered != nm.CustomMessagingManager)
            {
                _registered = nm.CustomMessagingManager;
                _registered.RegisterNamedMessageHandler(MsgName, OnSettings);
                // New session: forget the host's values, and the null text forces a send on this
                // same pass.
                _gotHost = false;
                _lastSent = null;
                _nextSend = 0f;
            }

            _isClient = !nm.IsServer;
            if (_isClient) return; // the host's setting is the one that counts

            // Host: tell the others our settings.
            string msg = "1|" + (Plugin.OutsideShip.Value ? "1" : "0") + "|" + (Plugin.OnTerrain.Value ? "1" : "0");
            // Sends when the text changes, otherwise every Heartbeat seconds; toggling a setting
            // sends at once.
            if (msg == _lastSent && Time.realtimeSinceStartup < _nextSend) return;
            _lastSent = msg;
            _nextSend = Time.realtimeSinceStartup + Heartbeat;

            // The timer is already moved on, so a lone host skips sending until the next change or
            // heartbeat. The count includes the host.
            if (nm.ConnectedClientsIds.Count <= 1) return; // we are on our own
            try
            {
                // The buffer is sized from the string so the write fits; using frees the Temp
                // allocation.
                using var w = new FastBufferWriter(FastBufferWriter.GetWriteSize(msg), Allocator.Temp);
                w.WriteValueSafe(msg);
                _registered.SendNamedMessageToAll(MsgName, w, NetworkDelivery.Reliable);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Couldn't send settings to the other players: " + e.Message); }
        }

        // client: the host said what the hangar options should be
        static void OnSettings(ulong sender, FastBufferReader r)
        {
            try
            {
                if (sender != NetworkManager.ServerClientId) return; // not from the host, ignore
                r.ReadValueSafe(out string msg);
                var p = msg.Split('|');
                // The leading "1" is the format version; extra fields after the third are ignored,
                // and a rejected message keeps the previous values.
                if (p.Length < 3 || p[0] != "1") return; // not a version we understand
                bool o = p[1] == "1";
                bool t = p[2] == "1";
                // Logs only the first message or a change, so heartbeats stay quiet.
                if (!_gotHost || o != _hostOutside || t != _hostTerrain)
                    Plugin.Log.LogInfo($"Using the host's settings (outside the ship: {o}, on terrain: {t}).");
                _hostOutside = o;
                _hostTerrain = t;
                // Set last, so a failed read leaves the previous values in place.
                _gotHost = true;
                DiagnosticsTelemetry.HostSettingsReceived = true;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Couldn't read the host's settings: " + e.Message); }
        }
    }
}
