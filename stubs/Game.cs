// Stand-in for the game's own code: its ship, build mode, players, items and terminal, with
// only what the plug-in patches and calls, and ShipLayout, which lays the ship out as the
// game's scene does.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public bool isInHangarShipRoom, isInElevator, isInsideFactory;
        public Camera gameplayCamera;

        // only the room counts as in the ship
        void Update() => isInHangarShipRoom = isInElevator = StartOfRound.Instance.shipInnerRoomBounds.bounds.Contains(transform.position);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlaceGrabbableObject(Transform parentObject, Vector3 positionOffset, bool matchRotationOfParent, GrabbableObject placeObject)
        {
            placeObject.transform.parent = parentObject;
            placeObject.transform.localPosition = positionOffset;
            SetItemInElevator(isInHangarShipRoom, isInElevator, placeObject);
        }

        public void SetItemInElevator(bool droppedInShipRoom, bool droppedInElevator, GrabbableObject gObject)
        {
            gObject.isInShipRoom = droppedInShipRoom;
            gObject.isInElevator = droppedInElevator;
        }
    }
}

public class GrabbableObject : NetworkBehaviour { public bool isInShipRoom, isInElevator; }
public class Terminal : NetworkBehaviour { public Canvas terminalUIScreen; }
public class UnlockableItem { public string unlockableName; public bool inStorage; }
public class UnlockablesList { public List<UnlockableItem> unlockables = new(); }

// the piece's default spot, as an offset from the ship
public class AutoParentToShip : MonoBehaviour { public Vector3 startingPosition, startingRotation; }

public class PlaceableShipObject : MonoBehaviour
{
    public int unlockableID;
    public float yOffset;
    public bool AllowPlacementOnWalls;
    public Collider placeObjectCollider;
    public AutoParentToShip parentObject;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public Transform elevatorTransform;
    public Collider shipBounds, shipInnerRoomBounds;
    public UnlockablesList unlockablesList = new();
    public PlayerControllerB localPlayerController;
    // what the save file holds of the items left in the ship
    public List<Vector3> savedItemPositions = new();

    void Awake() => Instance = this;

    // only items that the ship's bounds hold are spawned again
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadShipGrabbableItems()
    {
        foreach (var p in savedItemPositions)
            if (shipBounds.bounds.Contains(p))
                new GameObject("Item").AddComponent<GrabbableObject>().transform.position = p;
    }

    // takes off with the players in its elevator
    public void ShipLeave()
    {
        var by = Vector3.up * 100f;
        foreach (var p in FindObjectsOfType<PlayerControllerB>().Where(p => p.isInElevator)) p.transform.position += by;
        elevatorTransform.position += by;
    }
}

public class ShipBuildModeManager : NetworkBehaviour
{
    public static ShipBuildModeManager Instance;
    public bool InBuildMode;
    public Renderer ghostObjectRenderer;
    public Material ghostObjectGreen, ghostObjectRed;
    PlaceableShipObject placingObject;
    int placementMask = 1 << 8; // the room
    bool CanConfirmPosition;
    RaycastHit rayHit;

    void Awake() => Instance = this;

    // the local player picks up a piece to move it
    public bool StartBuildMode(PlaceableShipObject placeableObject)
    {
        placingObject = placeableObject;
        return InBuildMode = PlayerMeetsConditionsToBuild();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool PlayerMeetsConditionsToBuild()
    {
        var player = StartOfRound.Instance.localPlayerController;
        return player.isInHangarShipRoom && !player.isInsideFactory;
    }

    void Update()
    {
        if (!InBuildMode) return;
        if (!PlayerMeetsConditionsToBuild()) { InBuildMode = false; return; }
        var eye = StartOfRound.Instance.localPlayerController.gameplayCamera.transform;
        CanConfirmPosition = false;
        if (Physics.Raycast(eye.position, eye.forward, out rayHit, 100f, placementMask, QueryTriggerInteraction.Ignore))
        {
            Vector3 p = rayHit.point, size = placingObject.placeObjectCollider.bounds.extents;
            int clipMask = placementMask | 1 << 11; // and the placement blockers
            bool inRoom = StartOfRound.Instance.shipInnerRoomBounds.bounds.Contains(p);
            // the surface the piece stands on never counts as clipping
            rayHit.collider.enabled = false;
            CanConfirmPosition = inRoom
                && !Physics.CheckBox(p + Vector3.up * size.y, size * 0.57f, Quaternion.identity, clipMask, QueryTriggerInteraction.Ignore)
                && !Physics.CheckSphere(p, 1f, clipMask, QueryTriggerInteraction.Collide);
            rayHit.collider.enabled = true;
        }
        ghostObjectRenderer.sharedMaterial = CanConfirmPosition ? ghostObjectGreen : ghostObjectRed;
    }

    // the player's "place" key
    public void ConfirmBuildMode()
    {
        if (!InBuildMode || !CanConfirmPosition) return;
        InBuildMode = false;
        PlaceShipObject(rayHit.point, Vector3.zero, placingObject);
    }

    // The piece is under the ship, so its offset from the ship is kept.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlaceShipObject(Vector3 placementPosition, Vector3 placementRotation, PlaceableShipObject placeableObject, bool placementSFX = true)
        => placeableObject.parentObject.transform.position = placementPosition;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StoreObjectServerRpc(NetworkObjectReference objectRef, int playerWhoStored)
    {
        if (!objectRef.TryGet(out var no)) return;
        Unlockable(no).inStorage = true;
        StoreShipObjectClientRpc(objectRef, playerWhoStored);
    }

    // runs on every player's game, the host's too
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StoreShipObjectClientRpc(NetworkObjectReference objectRef, int playerWhoStored)
    {
        if (!objectRef.TryGet(out var no)) return;
        Unlockable(no).inStorage = true;
        no.gameObject.SetActive(false);
    }

    static UnlockableItem Unlockable(NetworkObject no) =>
        StartOfRound.Instance.unlockablesList.unlockables[no.GetComponentInChildren<PlaceableShipObject>().unlockableID];
}

// Not game API: the game's scene, for the host program. The ship stands at the origin: its room
// is x -5..5, z -4..4, floor at y 0, 3 m high, with the door in the back wall (x -5, z -1..1).
// The roof's top is at y 3.3, the catwalk runs 2 m up along the front (x 5.5..7.5), and the
// terrain lies at y -1.5 all round.
public static class ShipLayout
{
    public static StartOfRound Build()
    {
        Engine.LoadScene();
        var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        var ship = round.elevatorTransform = new GameObject("HangarShip").transform;
        ship.parent = new GameObject("Environment").transform;
        var blockers = new GameObject("PlacementBlockers").transform;
        blockers.parent = ship;
        // layer 8: the room, 26: the ship's outside, 25: terrain, 11: placement blockers
        Box("Floor", ship, new(0, -0.1f, 0), new(11, 0.2f, 9), 8);
        Box("Wall", ship, new(5.25f, 1.5f, 0), new(0.5f, 3, 9), 8);
        Box("Wall", ship, new(0, 1.5f, 4.25f), new(10, 3, 0.5f), 8);
        Box("Wall", ship, new(0, 1.5f, -4.25f), new(10, 3, 0.5f), 8);
        Box("Wall", ship, new(-5.25f, 1.5f, 2.75f), new(0.5f, 3, 3.5f), 8);
        Box("Wall", ship, new(-5.25f, 1.5f, -2.75f), new(0.5f, 3, 3.5f), 8);
        Box("Roof", ship, new(0, 3.15f, 0), new(11, 0.3f, 9), 26);
        Box("Catwalk", ship, new(6.5f, 1.9f, 0), new(2, 0.2f, 9), 26);
        Box("PlacementBlocker", blockers, new(-5, 1.5f, 0), new(2, 3, 2), 11).isTrigger = true;
        (round.shipInnerRoomBounds = Box("ShipInnerRoomBounds", ship, new(0, 1.5f, 0), new(10, 3, 8), 0)).isTrigger = true;
        (round.shipBounds = Box("ShipBounds", ship, new(1, 0.9f, 0), new(13, 4.8f, 9), 0)).isTrigger = true;
        Box("Terrain", null, new(0, -51.5f, 0), new(400, 100, 400), 25);

        var player = round.localPlayerController = new GameObject("Player").AddComponent<PlayerControllerB>();
        var eye = player.gameplayCamera = new GameObject("Camera").AddComponent<Camera>();
        eye.transform.parent = player.transform;
        eye.transform.localPosition = new(0, 1.6f, 0);

        var build = new GameObject("ShipBuildModeManager").AddComponent<ShipBuildModeManager>();
        build.ghostObjectRenderer = build.gameObject.AddComponent<Renderer>();
        build.ghostObjectGreen = new Material { name = "green" };
        build.ghostObjectRed = new Material { name = "red" };

        var terminal = Piece(round, "Terminal", new(-4, 0, -3), false).gameObject.AddComponent<Terminal>();
        terminal.terminalUIScreen = terminal.gameObject.AddComponent<Canvas>();
        Piece(round, "Shelf", new(-4, 0, 3), true);
        Piece(round, "Cupboard", new(3, 0, -3), false);
        return round;
    }

    static PlaceableShipObject Piece(StartOfRound round, string name, Vector3 home, bool onWalls)
    {
        var box = Box(name, round.elevatorTransform, home, new(1, 1, 1), 0);
        box.center = new(0, 0.5f, 0);
        var po = box.gameObject.AddComponent<PlaceableShipObject>();
        po.gameObject.AddComponent<NetworkObject>();
        (po.parentObject = po.gameObject.AddComponent<AutoParentToShip>()).startingPosition = home;
        po.placeObjectCollider = box;
        po.unlockableID = round.unlockablesList.unlockables.Count;
        po.AllowPlacementOnWalls = onWalls;
        round.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = name });
        return po;
    }

    static BoxCollider Box(string name, Transform parent, Vector3 center, Vector3 size, int layer)
    {
        var box = new GameObject(name) { layer = layer }.AddComponent<BoxCollider>();
        box.transform.parent = parent;
        box.transform.localPosition = center;
        box.size = size;
        return box;
    }
}
