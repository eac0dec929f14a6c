// The host's part and no more: lays out the stand-in ship, loads the plug-in as BepInEx does,
// hosts a session, then plays the local player from standard input, one action a line, running
// a frame after each and printing what the game shows. See README.md.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

// ShipLayout.Build runs before the plug-ins load. The round it returns supplies the player, the
// unlockable names, the elevator and the saved items used below.
var round = ShipLayout.Build();
// Both assemblies go to one Chainloader call. FurnitureAnywhere.dll is read from the program's own
// folder, and Assembly.LoadFrom throws if it is not there, before any input is read.
Chainloader.LoadPlugins(typeof(PersistentTerminal.Plugin).Assembly,
    Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "FurnitureAnywhere.dll")));
(NetworkManager.Singleton = new NetworkManager()).StartHost();
// One frame after hosting lets every enabled component's Update run once before the pieces are
// listed and the first command is read.
Engine.RunFrame();

var player = round.localPlayerController;
var eye = player.gameplayCamera.transform;
var build = ShipBuildModeManager.Instance;
// The array is taken once, so the N typed after build, store and scrap indexes it in the order
// printed at start. A number past its end throws IndexOutOfRangeException, which the catch turns
// into the usage line.
var pieces = Object.FindObjectsOfType<PlaceableShipObject>();
string Name(PlaceableShipObject po) => round.unlockablesList.unlockables[po.unlockableID].unlockableName;
const string usage = "usage: stand X Y Z | aim X Y Z | build N | place | store N | scrap N | load X Y Z | players N | terminal | leave";
Console.WriteLine("pieces: " + string.Join(", ", pieces.Select((po, i) => $"{i} {Name(po)}{(po.AllowPlacementOnWalls ? " (walls too)" : "")}")));
// Holds the last piece given to build so that place can name it. Before any build, InBuildMode is
// false, so place reports "not building" and never reads the null.
PlaceableShipObject placing = null;

// Reads until standard input ends, when ReadLine returns null.
for (string line; (line = Console.ReadLine()) != null;)
{
    // A blank line leaves a empty, so a[0] throws IndexOutOfRangeException and the usage line is
    // shown.
    var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Numbers are parsed with the invariant culture, so "1.5" means one and a half in every
    // locale. A malformed number throws FormatException and a missing one throws
    // IndexOutOfRangeException; the catch below handles both.
    float F(int i) => float.Parse(a[i], CultureInfo.InvariantCulture);
    Vector3 V() => new(F(1), F(2), F(3));
    PlaceableShipObject P() => pieces[int.Parse(a[1])];
    // Each command sets show instead of printing at once. It is called only after Engine.RunFrame,
    // so the text reflects the state after that frame's Update and LateUpdate, such as the
    // ship-room flag after stand or the ghost after aim.
    Func<string> show;
    try
    {
        switch (a[0])
        {
            case "stand":
                player.transform.position = V();
                show = () => $"standing at {player.transform.position}, {(player.isInHangarShipRoom ? "in" : "outside")} the ship room";
                break;
            case "aim":
                // The eye turns toward the point from where it stands. In build mode the next
                // frame recolours the ghost, and show prints that colour.
                eye.forward = (V() - eye.position).normalized;
                show = () => build.InBuildMode ? "ghost: " + build.ghostObjectRenderer.sharedMaterial.name : "looking at " + V();
                break;
            case "build":
                build.StartBuildMode(placing = P());
                show = () => build.InBuildMode ? $"moving {Name(placing)}, ghost: {build.ghostObjectRenderer.sharedMaterial.name}" : "building isn't allowed here";
                break;
            case "place":
                // Captured before confirming, so afterwards three cases separate: not building
                // before, still building because the spot was refused, or placed.
                bool was = build.InBuildMode;
                build.ConfirmBuildMode();
                show = () => !was ? "not building: build N first" : build.InBuildMode ? "can't place it here" : $"{Name(placing)} placed at {placing.transform.position}";
                break;
            case "store":
                var po = P();
                build.StoreObjectServerRpc(new NetworkObjectReference(po.GetComponent<NetworkObject>()), 0);
                // The spot a stored piece goes back to by default is the elevator position plus
                // its parent object's startingPosition. Show calls it the default spot when the
                // piece ends within 1 cm of it.
                var home = round.elevatorTransform.position + po.parentObject.startingPosition;
                show = () => $"{Name(po)} stored, it comes back out at {po.transform.position}" +
                    (Vector3.Distance(po.transform.position, home) < 0.01f ? " (its default spot)" : "");
                break;
            case "scrap":
                var item = new GameObject("Scrap").AddComponent<GrabbableObject>();
                // The new item is put onto the chosen piece, one unit up, and the frame then
                // decides whether it counts as in the ship.
                player.PlaceGrabbableObject(P().transform, Vector3.up, false, item);
                show = () => "the item counts as " + (item.isInShipRoom ? "in the ship" : "outside the ship");
                break;
            case "load":
                int items = Object.FindObjectsOfType<GrabbableObject>().Length;
                // The saved positions are replaced by the single typed one. The item is judged
                // kept only if loading raised the GrabbableObject count.
                round.savedItemPositions = new() { V() };
                round.LoadShipGrabbableItems();
                bool kept = Object.FindObjectsOfType<GrabbableObject>().Length > items;
                show = () => $"the saved item at {V()} is {(kept ? "kept" : "dropped")}";
                break;
            case "players":
                // A count of zero or less adds no one. Each new client registers a handler for the
                // settings message and prints every message it receives during later frames.
                for (int n = int.Parse(a[1]); n > 0; n--)
                {
                    var other = new NetworkManager();
                    other.StartClient();
                    other.CustomMessagingManager.RegisterNamedMessageHandler("gardero.FurnitureAnywhere.Settings", (sender, r) =>
                    {
                        r.ReadValueSafe(out string text);
                        Console.WriteLine($"player {other.LocalClientId} received \"{text}\" from player {sender}");
                    });
                }
                // One is subtracted to leave out the host, which Netcode lists among its own
                // connected clients.
                show = () => $"{NetworkManager.Singleton.ConnectedClientsIds.Count - 1} other players connected";
                break;
            case "terminal":
                show = () => "the terminal's screen is " + (Object.FindObjectOfType<Terminal>().terminalUIScreen.enabled ? "on" : "off");
                break;
            case "leave":
                // The ship's and the player's positions are saved first. The ride is then judged
                // by whether the player's height rose, and both positions are put back afterwards.
                Vector3 ship = round.elevatorTransform.position, stood = player.transform.position;
                round.ShipLeave();
                bool rode = player.transform.position.y > stood.y;
                // and lands again where it was
                round.elevatorTransform.position = ship;
                player.transform.position = stood;
                show = () => rode ? "the ship leaves with you on board" : "the ship leaves without you";
                break;
            default:
                show = () => usage;
                break;
        }
    }
    catch (Exception e) when (e is FormatException or IndexOutOfRangeException or OverflowException) { show = () => usage; }
    Engine.RunFrame();
    Console.WriteLine(show());
}
