using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace FurnitureAnywhere
{
    internal static class Patches
    {
        static readonly AccessTools.FieldRef<ShipBuildModeManager, int> PlacementMask =
            AccessTools.FieldRefAccess<ShipBuildModeManager, int>("placementMask");
        static readonly AccessTools.FieldRef<ShipBuildModeManager, bool> CanConfirmPosition =
            AccessTools.FieldRefAccess<ShipBuildModeManager, bool>("CanConfirmPosition");
        static readonly AccessTools.FieldRef<ShipBuildModeManager, PlaceableShipObject> PlacingObject =
            AccessTools.FieldRefAccess<ShipBuildModeManager, PlaceableShipObject>("placingObject");
        static readonly AccessTools.FieldRef<ShipBuildModeManager, RaycastHit> RayHit =
            AccessTools.FieldRefAccess<ShipBuildModeManager, RaycastHit>("rayHit");
        /// <summary>
        /// Only calls to this exact overload are matched by the transpilers.
        /// </summary>
        static readonly MethodInfo BoundsContains = AccessTools.Method(typeof(Bounds), nameof(Bounds.Contains),
            new[] { typeof(Vector3) });
        static readonly FieldInfo InShipRoomField = AccessTools.Field(typeof(PlayerControllerB), nameof(PlayerControllerB.isInHangarShipRoom));
        /// <summary>
        /// Only this four-argument overload of CheckSphere gets its radius replaced.
        /// </summary>
        static readonly MethodInfo CheckSphere = AccessTools.Method(typeof(Physics), nameof(Physics.CheckSphere),
            new[] { typeof(Vector3), typeof(float), typeof(int), typeof(QueryTriggerInteraction) });

        // kinds of error already logged
        static readonly HashSet<string> _failedOnce = new HashSet<string>();

        // ---- add the patches ---------------------------------------------
        public static void Apply(Harmony h)
        {
            var mgr = typeof(ShipBuildModeManager);

            // 1. Who is allowed to build at all.
            Patch(h, "build from outside",
                AccessTools.Method(mgr, "PlayerMeetsConditionsToBuild"),
                transpiler: nameof(BuildConditionsTranspiler));

            // 2. The colour of the spot for the person doing the building
            Patch(h, "place outside",
                AccessTools.Method(mgr, "Update"),
                prefix: nameof(UpdatePrefix), postfix: nameof(UpdatePostfix),
                transpiler: nameof(UpdateTranspiler));

            // 3. The host's check when they actually place it
            Patch(h, "far furniture check",
                AccessTools.Method(mgr, nameof(ShipBuildModeManager.PlaceShipObject)),
                prefix: nameof(PlaceShipObjectPrefix));

            // 4. Storing furniture that stands outside the ship. Hit both: the host's own
            //    game and everyone else's.
            Patch(h, "store from outside (host)",
                AccessTools.Method(mgr, nameof(ShipBuildModeManager.StoreObjectServerRpc)),
                prefix: nameof(StorePrefix), postfix: nameof(StoreServerPostfix));
            // Both store patches share StorePrefix; the two postfixes decide which side acts.
            Patch(h, "store from outside",
                AccessTools.Method(mgr, nameof(ShipBuildModeManager.StoreShipObjectClientRpc)),
                prefix: nameof(StorePrefix), postfix: nameof(StoreClientPostfix));

            // 5. Scrap put on furniture outside the ship
            Patch(h, "scrap on outside furniture",
                AccessTools.Method(typeof(PlayerControllerB), nameof(PlayerControllerB.PlaceGrabbableObject)),
                postfix: nameof(PlaceGrabbablePostfix));

            // 6. Scrap near the ship is kept when the saved items are loaded.
            Patch(h, "keep scrap near the ship",
                AccessTools.Method(typeof(StartOfRound), nameof(StartOfRound.LoadShipGrabbableItems)),
                transpiler: nameof(LoadItemsTranspiler));
        }

        // One failed lookup, transpiler or missing method must stay contained: leave
        // the vanilla instructions in place rather than letting a patch exception
        // surface into the game (this mod must never crash the game, only log).
        internal static void Patch(Harmony h, string what, MethodBase target,
            string prefix = null, string postfix = null, string transpiler = null, Type patches = null)
        {
            // A null name means no patch of that kind.
            HarmonyMethod M(string n) => n == null ? null : new HarmonyMethod(patches ?? typeof(Patches), n);
            try
            {
                // AccessTools returns null for a missing method; thrown so it takes the same log
                // path.
                if (target == null) throw new MissingMethodException("game method not found");
                h.Patch(target, prefix: M(prefix), postfix: M(postfix), transpiler: M(transpiler));
            }
            catch (Exception e)
            {
                DiagnosticsTelemetry.Errors++;
                Plugin.Log.LogWarning($"Couldn't set up \"{what}\", that part stays vanilla: {e.Message}");
            }
        }

        // turns every matching instruction into a call to a function of ours, logs if
        // nothing was found (game update / other mod) instead of failing in silence
        static IEnumerable<CodeInstruction> Swap(
            IEnumerable<CodeInstruction> code,
            Func<CodeInstruction, bool> match, string with, string what)
        {
            var list = new List<CodeInstruction>(code);
            var to = AccessTools.Method(typeof(Patches), with);
            int n = 0;
            // Instructions are changed in place so labels and blocks stay attached. The
            // replacement has to take the same stack values and leave the same type, e.g. ldfld on
            // a player becomes a static bool(PlayerControllerB).
            foreach (var ci in list)
                if (match(ci))
                {
                    ci.opcode = OpCodes.Call;
                    ci.operand = to;
                    n++;
                }
            // With no match the list comes back unchanged.
            if (n == 0) Plugin.Log.LogWarning($"Couldn't find the {what} check in the game code (game update or another mod?), that part stays vanilla.");
            return list;
        }

        // ---- who is allowed to build at all -------------------------------
        static IEnumerable<CodeInstruction> BuildConditionsTranspiler(IEnumerable<CodeInstruction> code)
            => Swap(
                code,
                ci => ci.LoadsField(InShipRoomField),
                nameof(CanBuildFrom),
                "\"standing in the ship\"");

        // in the ship as before, or near enough to it while furniture may go outside
        static bool CanBuildFrom(PlayerControllerB p)
        {
            // The game's own condition comes first and needs no setting.
            if (p.isInHangarShipRoom) return true;
            try
            {
                if (!Net.OutsideAllowed || p.isInsideFactory || StartOfRound.Instance == null) return false;
                // 30 m matches the placement limit when terrain is allowed; otherwise 6 m.
                float limit = Net.TerrainAllowed ? 30f : 6f;
                return Ship.DistanceTo(p.transform.position) <= limit;
            }
            catch (Exception e) { Fail("build check", e); return false; }
        }

        // The doorway's "no furniture here" box: switched off while furniture may go
        // outside the ship, so the doorway doesn't block it.
        static Collider _doorBlocker; static StartOfRound _doorBlockerRound; static bool _doorBlockerSearched;
        static bool _doorBlockerOff;
        static int _addedBits; // bits we added ourselves: for in-game changes to the setting

        static void SyncDoorBlocker()
        {
            var s = StartOfRound.Instance;
            // Forget the lookup so it runs again once a round exists.
            if (s == null || s.elevatorTransform == null) { _doorBlockerSearched = false; _doorBlocker = null; return; }
            // Searched once per StartOfRound instance. A newly found box is taken to start
            // enabled.
            if (!_doorBlockerSearched || _doorBlockerRound != s)
            {
                _doorBlockerSearched = true;
                _doorBlockerRound = s;
                _doorBlockerOff = false;
                var pb = s.elevatorTransform.Find("PlacementBlockers");
                var blocker = pb != null ? pb.Find("PlacementBlocker") : null;
                // Falls back to the full scene path when the box isn't under elevatorTransform.
                if (blocker == null) blocker = GameObject.Find("Environment/HangarShip/PlacementBlockers/PlacementBlocker")?.transform;
                _doorBlocker = blocker != null ? blocker.GetComponent<Collider>() : null;
                // Not found: no further search this round, so the warning appears once per round.
                if (_doorBlocker == null) Plugin.Log.LogWarning("Couldn't find the doorway's \"no placing\" box (ship changed by a game update or another mod?), the doorway stays blocked.");
            }
            if (_doorBlocker == null) return;
            bool want = Net.OutsideAllowed;
            // The collider is only written when the wanted state changes.
            if (want == _doorBlockerOff) return;
            _doorBlocker.enabled = !want;
            _doorBlockerOff = want;
        }

        // ---- the colour of the spot while building ------------------------
        static void UpdatePrefix(ShipBuildModeManager __instance)
        {
            SyncDoorBlocker();
            // Runs before the game's Update, so that frame uses the current settings.
            SyncMaskBit(__instance, 33554432, Net.TerrainAllowed);
            SyncMaskBit(__instance, 67108864, Net.OutsideAllowed);
        }

        // Adds or removes one bit of the game's placement mask as the setting says.
        // Only bits we added ourselves are removed, the rest of the mask is the game's.
        static void SyncMaskBit(ShipBuildModeManager mgr, int bit, bool want)
        {
            ref int m = ref PlacementMask(mgr);
            // A bit the game's mask already had isn't recorded, so turning the setting off never
            // removes it.
            if (want && (m & bit) == 0) { m |= bit; _addedBits |= bit; }
            else if (!want && (_addedBits & bit) != 0) { m &= ~bit; _addedBits &= ~bit; }
        }

        static IEnumerable<CodeInstruction> UpdateTranspiler(IEnumerable<CodeInstruction> code)
        {
            var list = new List<CodeInstruction>(Swap(code,
                ci => ci.Calls(BoundsContains),
                nameof(CanPlaceAt),
                "\"inside the ship\""));
            // The wall clipping checks: a smaller box and a smaller sphere while
            // furniture may go outside the ship, the game's sizes otherwise.
            int nBox = 0, nRadius = 0;
            // Every 0.57 in Update is replaced. A call returning a float keeps the stack as it
            // was.
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].opcode == OpCodes.Ldc_R4 && list[i].operand is float f
                    && Mathf.Approximately(f, 0.57f)) { list[i].opcode = OpCodes.Call; list[i].operand = AccessTools.Method(typeof(Patches), nameof(BoxScale)); nBox++; continue; }
                // Searches back at most 4 instructions and replaces only the nearest 1f before
                // each call.
                if (list[i].Calls(CheckSphere))
                    // the radius is pushed a few instructions before the call
                    for (int j = i - 1; j >= Math.Max(0, i - 4); j--)
                        if (list[j].opcode == OpCodes.Ldc_R4 && list[j].operand is float g
                            && Mathf.Approximately(g, 1f))
                        {
                            list[j].opcode = OpCodes.Call; list[j].operand = AccessTools.Method(typeof(Patches), nameof(SphereRadius)); nRadius++;
                            break;
                        }
            }
            // Whatever was found stays patched; the counts show what is missing.
            if (nBox == 0 || nRadius == 0) Plugin.Log.LogWarning($"Couldn't find all of the wall clipping checks in the game code (box {nBox}, sphere {nRadius}), the missing part stays vanilla.");
            return list;
        }
        /// <summary>
        /// With outside placement off these return the game's values, so the patched code behaves
        /// as before.
        /// </summary>
        static float BoxScale() => Net.OutsideAllowed ? 0.4f : 0.57f;
        static float SphereRadius() => Net.OutsideAllowed ? 0.55f : 1f;

        // the game's "is this spot inside the ship?" test while placing
        static bool CanPlaceAt(ref Bounds innerRoom, Vector3 p)
        {
            // ref Bounds takes the receiver address the instance call used.
            if (innerRoom.Contains(p)) return true;
            try
            {
                if (!Net.OutsideAllowed) return false;
                // Same 30 m limit as PlaceShipObjectPrefix and KeepItemAt.
                if (Ship.DistanceTo(p) > 30f) return false;
                var mgr = ShipBuildModeManager.Instance;
                var po = mgr != null ? PlacingObject(mgr) : null;
                // on the outside of the ship itself
                float y = (po != null ? po.yOffset : 0f) + 1.5f;
                if (Ship.IsOnShip(p, y, null, out string where))
                {
                    DiagnosticsTelemetry.LastSurface = where;
                    return true;
                }
                // a piece that may go on walls, aimed at a wall of the ship
                if (mgr != null && po != null && po.AllowPlacementOnWalls && Ship.IsShipCollider(RayHit(mgr).collider))
                {
                    // IsOnShip always sets where, so the last surface is recorded even when it
                    // didn't match.
                    DiagnosticsTelemetry.LastSurface = where;
                    return true;
                }
                DiagnosticsTelemetry.LastSurface = where;
                // With terrain allowed, any spot within 30 m passes.
                return Net.TerrainAllowed;
            }
            catch (Exception e) { Fail("placement check", e); return false; }
        }
        static void UpdatePostfix(ShipBuildModeManager __instance)
        {
            // Only turns the ghost red, never green: runs after the game's Update and leaves
            // accepted spots alone.
            if (!__instance.InBuildMode || !Net.OutsideAllowed) return;
            // The game says the spot is fine: nothing to change.
            if (CanConfirmPosition(__instance)) return;

            // Otherwise show the red ghost.
            if (__instance.ghostObjectRenderer != null && __instance.ghostObjectRed != null)
                __instance.ghostObjectRenderer.sharedMaterial = __instance.ghostObjectRed;
        }

        // ---- the host places it --------------------------------------------
        // Furniture further than 30 m from the ship is sent back to its default spot instead.
        static bool PlaceShipObjectPrefix(Vector3 placementPosition, PlaceableShipObject placeableObject, bool placementSFX)
        {
            try
            {
                // Nothing to check: the game places it as usual.
                if (placeableObject == null || StartOfRound.Instance == null) return true;
                // placed with sound: only counted
                if (placementSFX)
                {
                    if (!StartOfRound.Instance.shipInnerRoomBounds.bounds.Contains(placementPosition))
                        DiagnosticsTelemetry.PlacedOutside++;
                    return true;
                }
                if (Ship.DistanceTo(placementPosition) <= 30f) return true;

                Ship.SendHome(placeableObject);
                DiagnosticsTelemetry.SentHomeTooFar++;
                Plugin.Log.LogInfo($"{Name(placeableObject)} was more than 30 m from the ship, put it back in its default spot.");
                // False skips the game's placement; SendHome has already moved it.
                return false;
            }
            catch (Exception e) { Fail("far furniture check", e); return true; }
        }

        // ---- storing furniture ----------------------------------------------
        struct StoreState
        {
            public PlaceableShipObject Obj;
            public bool OffShip;
        }
        // before storing: remember furniture that stands off the ship
        static void StorePrefix(NetworkObjectReference objectRef, out StoreState __state)
        {
            // Obj stays null on every early return, so AfterStore then does nothing.
            __state = default;
            try
            {
                if (StartOfRound.Instance == null) return;
                if (!objectRef.TryGet(out var no, null) || no == null) return;
                var po = no.GetComponentInChildren<PlaceableShipObject>();
                if (po == null) return;
                if (StartOfRound.Instance.unlockablesList.unlockables[po.unlockableID].inStorage) return;
                __state.Obj = po;
                // Measured before the game stores it; the postfix only sees the result.
                __state.OffShip = !Ship.IsOnShip(po, out _);
            }
            catch (Exception e) { Fail("store check", e); }
        }
        // Each side acts once: the host in the server RPC, everyone else in the client RPC.
        static void StoreServerPostfix(StoreState __state)
        {
            var nm = NetworkManager.Singleton;
            // On the host only the server RPC acts, so the object is sent home once per game.
            if (nm != null && nm.IsServer) AfterStore(__state);
        }
        static void StoreClientPostfix(StoreState __state)
        {
            var nm = NetworkManager.Singleton;
            if (nm != null && !nm.IsServer) AfterStore(__state);
        }
        static void AfterStore(StoreState s)
        {
            try
            {
                // only furniture that was stored from off the ship
                if (!s.OffShip || s.Obj == null) return;
                // Only acts if the game really stored it.
                if (!StartOfRound.Instance.unlockablesList.unlockables[s.Obj.unlockableID].inStorage) return;
                Ship.SendHome(s.Obj);
                DiagnosticsTelemetry.SentHomeOnStore++;
                Plugin.Log.LogInfo($"{Name(s.Obj)} was stored from outside the ship, it will come back out inside.");
            }
            catch (Exception e) { Fail("store", e); }
        }

        // ---- scrap put on furniture outside the ship ------------------------
        static void PlaceGrabbablePostfix(PlayerControllerB __instance, Transform parentObject, GrabbableObject placeObject)
        {
            try
            {
                // Items already counted in the ship room are left alone.
                if (placeObject == null || parentObject == null || placeObject.isInShipRoom) return;
                if (!Net.OutsideAllowed) return;
                // Only parents with AutoParentToShip somewhere above them count.
                if (parentObject.GetComponentInParent<AutoParentToShip>() == null) return; // not furniture, leave it
                // Marks the item as in the ship, as if it had been placed inside.
                __instance.SetItemInElevator(true, true, placeObject);
                DiagnosticsTelemetry.ScrapOnFurniture++;
            }
            catch (Exception e) { Fail("scrap on furniture", e); }
        }

        // ---- scrap near the ship when the saved items are loaded ----
        static IEnumerable<CodeInstruction> LoadItemsTranspiler(IEnumerable<CodeInstruction> code)
            => Swap(
                code,
                ci => ci.Calls(BoundsContains),
                nameof(KeepItemAt),
                "\"scrap outside the ship\"");

        // inside the ship, or within 30 m of it while furniture may go outside: keep it
        static bool KeepItemAt(ref Bounds shipBounds, Vector3 p)
        {
            if (shipBounds.Contains(p)) return true;
            try
            {
                // Same 30 m limit as placement.
                if (!Net.OutsideAllowed || Ship.DistanceTo(p) > 30f) return false;
                DiagnosticsTelemetry.ScrapKeptOutside++;
                return true;
            }
            catch (Exception e) { Fail("scrap load check", e); return false; }
        }

        static string Name(PlaceableShipObject o)
        {
            // Falls back to the GameObject name if the lookup throws, e.g. an index out of range.
            try { return StartOfRound.Instance.unlockablesList.unlockables[o.unlockableID].unlockableName; }
            catch { return o.name; }
        }
        // log once per kind: no log flood, still logged
        static void Fail(string what, Exception e)
        {
            DiagnosticsTelemetry.Errors++;
            // Every error is counted, but each kind is logged only once.
            if (_failedOnce.Add(what)) Plugin.Log.LogWarning($"Error in {what}: {e}");
        }
    }
}
