/*
 * Drives the plug-in through the game scene that ShipLayout builds. Each test moves the player,
 * aims the camera, places or stores pieces and runs frames, then checks ghost colours, positions,
 * received settings messages, log text and the DiagnosticsTelemetry counters. GameTest's static
 * constructor routes console output into one shared writer and loads the plug-ins, and its
 * instance constructor resets the settings and counters and clears that writer. Parallel runs are
 * disabled because the scene, settings, Singleton, counters and log are all shared static state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Bootstrap;
using FurnitureAnywhere;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The plug-in starts once, as BepInEx starts it (Harmony's patches are process-wide); each test
// gets a fresh ship, and a session that it hosts alone.
public abstract class GameTest
{
    /// <summary>
    /// Listen and Send both use this message name, and the tests expect the plug-in's settings to
    /// arrive under it.
    /// </summary>
    const string Message = "gardero.FurnitureAnywhere.Settings";
    static readonly StringWriter log = new();
    protected static readonly string StartLog;
    static GameTest()
    {
        // Output is redirected before the plug-ins load, so their start-up lines land in the
        // writer. StartLog keeps a copy of them before any test constructor clears it.
        Console.SetOut(log);
        // a cfg file from an earlier run would hide the defaults
        if (Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);
        Chainloader.LoadPlugins(typeof(PersistentTerminal.Plugin).Assembly, typeof(Plugin).Assembly);
        StartLog = log.ToString();
    }

    /// <summary>
    /// These initializers run in this order before the constructor body: a fresh ship, then a new
    /// host made Singleton, then Build read after the ship exists.
    /// </summary>
    protected readonly StartOfRound Round = ShipLayout.Build();
    protected readonly NetworkManager Host = NetworkManager.Singleton = new NetworkManager();
    protected readonly ShipBuildModeManager Build = ShipBuildModeManager.Instance;
    protected GameTest()
    {
        Host.StartHost();
        // The settings and counters are static and outlive a test, so each test starts from
        // outside placement on, terrain off and all counters zero.
        Plugin.OutsideShip.Value = true;
        Plugin.OnTerrain.Value = false;
        DiagnosticsTelemetry.Errors = DiagnosticsTelemetry.PlacedOutside = DiagnosticsTelemetry.SentHomeTooFar = DiagnosticsTelemetry.SentHomeOnStore = 0;
        // Cleared after StartHost, so each test's Log holds only what happens from here on.
        log.GetStringBuilder().Clear();
        Engine.RunFrame();
    }

    protected static string Log => log.ToString();
    protected GameNetcodeStuff.PlayerControllerB Player => Round.localPlayerController;
    // 0 the terminal, 1 a piece that may go on walls, 2 one that may not
    protected static PlaceableShipObject Piece(int n) => Object.FindObjectsOfType<PlaceableShipObject>()[n];
    protected static Vector3 V(float x, float y, float z) => new Vector3(x, y, z);

    protected void Stand(float x, float y, float z)
    {
        Player.transform.position = V(x, y, z);
        Engine.RunFrame();
    }
    // the ghost's colour for the piece aimed at the spot, or null when building isn't allowed
    protected string Ghost(int piece, Vector3 spot)
    {
        var eye = Player.gameplayCamera.transform;
        eye.forward = (spot - eye.position).normalized;
        Build.StartBuildMode(Piece(piece));
        // The frame after StartBuildMode is what colours the ghost. Null means build mode is not
        // on after that frame.
        Engine.RunFrame();
        return Build.InBuildMode ? Build.ghostObjectRenderer.sharedMaterial.name : null;
    }
    protected static NetworkObjectReference Ref(PlaceableShipObject po) => new NetworkObjectReference(po.GetComponent<NetworkObject>());

    protected static List<string> Listen(NetworkManager m)
    {
        var got = new List<string>();
        // Each message is recorded as sender id, colon, text, for example "0:1|1|1" from the host.
        m.CustomMessagingManager.RegisterNamedMessageHandler(Message, (sender, r) => { r.ReadValueSafe(out string s); got.Add(sender + ":" + s); });
        return got;
    }
    protected static void Send(NetworkManager from, string text)
    {
        // The writer is sized to exactly the string's write size and is disposed by using after
        // the send.
        using var w = new FastBufferWriter(FastBufferWriter.GetWriteSize(text), Allocator.Temp);
        w.WriteValueSafe(text);
        from.CustomMessagingManager.SendNamedMessageToAll(Message, w);
    }
    protected static NetworkManager Join()
    {
        var m = new NetworkManager();
        m.StartClient();
        return m;
    }
}

public class JobTests : GameTest
{
    [Fact]
    public void StartBindsBothSettingsAndSetsUpEveryPatch()
    {
        var cfg = File.ReadAllText("BepInEx/config/gardero.FurnitureAnywhere.cfg");
        Assert.Contains("Place outside the ship = True", cfg);
        Assert.Contains("Place on terrain = False", cfg);
        Assert.Contains("[Info   :Furniture Anywhere] Furniture Anywhere 1.1.0 loaded.", StartLog);
        Assert.DoesNotContain("Couldn't", StartLog);
    }

    [Fact]
    public void HostSendsItsSettingsOnChangeAndEveryFiveSecondsButNotAlone()
    {
        var got = Listen(Join());
        // the lone host's first pass already moved the timer on
        Engine.RunFrame();
        Assert.Empty(got);
        Plugin.OnTerrain.Value = true;
        Engine.RunFrame();
        Engine.RunFrame();
        // Exactly one message arrives after the change, from sender 0 with the text "1|1|1".
        Assert.Equal(new[] { "0:1|1|1" }, got);
        // Sleeping just over five seconds lets the next frame's periodic resend go out.
        Thread.Sleep(5100);
        Engine.RunFrame();
        Assert.Equal(2, got.Count);
    }

    [Fact]
    public void ClientUsesOnlyTheHostsSettingsWhileInASession()
    {
        // Making the joined client the Singleton makes the plug-in act as a client from here on.
        var me = NetworkManager.Singleton = Join();
        Engine.RunFrame();
        Assert.False(Net.OutsideAllowed);
        Send(Host, "1|1|1");
        Assert.True(Net.TerrainAllowed);
        Assert.Contains("Using the host's settings (outside the ship: True, on terrain: True).", Log);
        // Neither another client's message nor the host's "2|0|0" changes the settings taken from
        // the host's "1|1|1".
        Send(Join(), "1|0|0");
        Send(Host, "2|0|0");
        Assert.True(Net.TerrainAllowed);
        // Once the session ends, the local values set in the constructor apply again: outside on,
        // terrain off.
        me.Shutdown();
        Engine.RunFrame();
        Assert.True(Net.OutsideAllowed);
        Assert.False(Net.TerrainAllowed);
    }

    [Fact]
    public void BuildingFromOutsideReachesSixMetresOrThirtyWithTerrain()
    {
        Stand(6.5f, 2, 0); // catwalk
        Assert.True(Build.StartBuildMode(Piece(2)));
        // Half a metre apart pins each limit: 13.5 is allowed and 14 refused, the terrain setting
        // then allows 14, and the reach ends between 37.5 and 38.
        Stand(13.5f, -1.5f, 0);
        Assert.True(Build.StartBuildMode(Piece(2)));
        Stand(14, -1.5f, 0);
        Assert.False(Build.StartBuildMode(Piece(2)));
        Plugin.OnTerrain.Value = true;
        Assert.True(Build.StartBuildMode(Piece(2)));
        Stand(37.5f, -1.5f, 0);
        Assert.True(Build.StartBuildMode(Piece(2)));
        Stand(38, -1.5f, 0);
        Assert.False(Build.StartBuildMode(Piece(2)));
        Stand(6.5f, 2, 0);
        // Being inside the factory refuses build mode even from a spot that was allowed a moment
        // before.
        Player.isInsideFactory = true;
        Assert.False(Build.StartBuildMode(Piece(2)));
    }

    [Fact]
    public void PlacesOnTheRoofFromTheCatwalk()
    {
        Stand(6.5f, 2, 0);
        Assert.Equal("green", Ghost(2, V(0, 3.3f, 0)));
        Build.ConfirmBuildMode();
        // The third argument is the precision, three decimal places.
        Assert.Equal(3.3f, Piece(2).transform.position.y, 3);
        Assert.Equal(1, DiagnosticsTelemetry.PlacedOutside);
    }

    [Fact]
    public void TerrainIsGreenOnlyWithItsSettingAndWithin30m()
    {
        Stand(6.5f, 2, 0);
        Assert.Equal("red", Ghost(2, V(17.5f, -1.5f, 0)));
        Plugin.OnTerrain.Value = true;
        Assert.Equal("green", Ghost(2, V(17.5f, -1.5f, 0)));
        Assert.Equal("red", Ghost(2, V(38, -1.5f, 0)));
    }

    [Fact]
    public void WallPiecesGoOnTheOuterWallAndTheCatwalkClipsLess()
    {
        Stand(0, -1.5f, 10);
        Assert.Equal("green", Ghost(1, V(0, 1.5f, 4.5f)));
        Assert.Equal("red", Ghost(2, V(0, 1.5f, 4.5f)));
        // 0.7 m from the front wall: inside the game's 1 m sphere
        Stand(7, 2, 2);
        Assert.Equal("green", Ghost(2, V(6.2f, 2, 0)));
    }

    [Fact]
    public void WithOutsidePlacementOffAllIsAsInTheGame()
    {
        Assert.Equal("green", Ghost(2, V(-4.5f, 0, 0))); // in the doorway
        Plugin.OutsideShip.Value = false;
        Assert.Equal("red", Ghost(2, V(-4.5f, 0, 0)));
        Assert.Equal("green", Ghost(2, V(0, 0, 2)));
        Stand(6.5f, 2, 0);
        // With outside placement off, build mode does not even start from the catwalk.
        Assert.Null(Ghost(2, V(0, 3.3f, 0)));
        var item = new GameObject("Scrap").AddComponent<GrabbableObject>();
        Player.PlaceGrabbableObject(Piece(0).transform, Vector3.up, false, item);
        Assert.False(item.isInShipRoom);
        Stand(0, 3.3f, 0);
        Round.ShipLeave();
        // A player on the roof keeps height 3.3, so with the setting off they do not ride along.
        Assert.Equal(3.3f, Player.transform.position.y);
        Round.savedItemPositions.Add(V(17.5f, -1.5f, 0));
        Round.LoadShipGrabbableItems();
        // The only GrabbableObject is the scrap made above, so the saved item at 17.5 was dropped.
        Assert.Single(Object.FindObjectsOfType<GrabbableObject>());
    }

    [Fact]
    public void FurnitureRestoredFarFromTheShipGoesHome()
    {
        var home = Piece(2).transform.position;
        Build.PlaceShipObject(V(37.5f, -1.5f, 0), Vector3.zero, Piece(2), false);
        Assert.Equal(V(37.5f, -1.5f, 0), Piece(2).transform.position);
        // A place at 38 is sent back to the home position taken before any move, and it is counted
        // and logged once.
        Build.PlaceShipObject(V(38, -1.5f, 0), Vector3.zero, Piece(2), false);
        Assert.Equal(home, Piece(2).transform.position);
        Assert.Equal(1, DiagnosticsTelemetry.SentHomeTooFar);
        Assert.Contains("Cupboard was more than 30 m from the ship", Log);
    }

    [Fact]
    public void StoringFromOffTheShipSendsThePieceHomeOnceOnTheHost()
    {
        var po = Piece(2);
        var home = po.transform.position;
        Build.PlaceShipObject(V(0, 3.3f, 0), Vector3.zero, po);
        Build.StoreObjectServerRpc(Ref(po), 0);
        // Stored from the roof, the piece keeps its position, and SentHomeOnStore stays at zero
        // until the store below.
        Assert.Equal(V(0, 3.3f, 0), po.transform.position);
        // Clearing inStorage lets the same piece be placed and stored again.
        Round.unlockablesList.unlockables[po.unlockableID].inStorage = false;
        Build.PlaceShipObject(V(15, -1.5f, 0), Vector3.zero, po);
        Build.StoreObjectServerRpc(Ref(po), 0);
        Assert.Equal(home, po.transform.position);
        Assert.Equal(1, DiagnosticsTelemetry.SentHomeOnStore);
    }

    [Fact]
    public void StoringFromOffTheShipSendsThePieceHomeOnAClient()
    {
        // Here only the client-side RPC runs, with no server call first, and the piece still goes
        // home.
        NetworkManager.Singleton = Join();
        var po = Piece(2);
        var home = po.transform.position;
        Build.PlaceShipObject(V(15, -1.5f, 0), Vector3.zero, po);
        Build.StoreShipObjectClientRpc(Ref(po), 0);
        Assert.Equal(home, po.transform.position);
    }

    [Fact]
    public void ScrapOnAPieceOutsideCountsAsInTheShip()
    {
        Build.PlaceShipObject(V(6.5f, 2, 0), Vector3.zero, Piece(2));
        Stand(6.5f, 2, 2);
        var item = new GameObject("Scrap").AddComponent<GrabbableObject>();
        Player.PlaceGrabbableObject(Piece(2).transform, Vector3.up, false, item);
        Assert.True(item.isInShipRoom && item.isInElevator);
    }

    [Fact]
    public void SavedScrapWithin30mOfTheShipIsKept()
    {
        // Of the three saved positions, the origin and x 37.5 load and x 38 does not, giving two
        // items.
        Round.savedItemPositions.AddRange(new[] { V(0, 0, 0), V(37.5f, -1.5f, 0), V(38, -1.5f, 0) });
        Round.LoadShipGrabbableItems();
        Assert.Equal(2, Object.FindObjectsOfType<GrabbableObject>().Length);
    }

    [Fact]
    public void TerminalScreenStaysOnWithin20mOfATerminalOutside()
    {
        var terminal = Object.FindObjectOfType<Terminal>();
        Build.PlaceShipObject(V(6.5f, 2, 0), Vector3.zero, Piece(0));
        // At x 20 the screen stays on although the player is outside the ship room; at x 30 it
        // turns off.
        Stand(20, -1.5f, 0);
        Assert.True(terminal.terminalUIScreen.enabled);
        Assert.False(Player.isInHangarShipRoom);
        Stand(30, -1.5f, 0);
        Assert.False(terminal.terminalUIScreen.enabled);
    }

    [Fact]
    public void PlayersOnTheRoofRideAlongButNotOnTheTerrain()
    {
        Stand(0, -1.5f, 10);
        // Standing on the ground outside, the player keeps height -1.5 when the ship leaves.
        Round.ShipLeave();
        Assert.Equal(-1.5f, Player.transform.position.y);
        Stand(0, 103.3f, 0); // the roof, now that the ship is up
        Round.ShipLeave();
        // From 103.3 the roof rider ends at 203.3, the same rise as the ship's.
        Assert.Equal(203.3f, Player.transform.position.y, 3);
    }

    [Fact]
    public void AFailingCheckIsCountedEachTimeAndLoggedOnce()
    {
        // With no ship bounds the build check fails each time. Errors counts both attempts, and
        // the log holds the message once.
        Round.shipBounds = null;
        Stand(6.5f, 2, 0);
        Assert.False(Build.StartBuildMode(Piece(2)));
        Assert.False(Build.StartBuildMode(Piece(2)));
        Assert.Equal(2, DiagnosticsTelemetry.Errors);
        Assert.Single(Log.Split('\n'), l => l.Contains("Error in build check"));
    }
}
