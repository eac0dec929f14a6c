using UnityEngine;

namespace FurnitureAnywhere
{
    // Where things stand relative to the ship. The callers catch and count what throws here.
    internal static class Ship
    {
        // Metres to the nearest point of the ship's bounds, 0 inside: measured from the centre,
        // 6 m wouldn't reach past the catwalk and the roof.
        public static float DistanceTo(Vector3 p)
            => Vector3.Distance(p, StartOfRound.Instance.shipBounds.bounds.ClosestPoint(p));

        // Looks straight down from height above p for the surface under p, past ignore (a piece's
        // own collider). where is the surface's name, or "nothing" when there is none.
        public static bool IsOnShip(Vector3 p, float height, Collider ignore, out string where)
        {
            where = "nothing";
            Collider surface = null;
            float nearest = float.MaxValue;
            // down to 1 m below p, so a spot a little above the surface still finds it
            foreach (var hit in Physics.RaycastAll(p + Vector3.up * height, Vector3.down, height + 1f, ~0, QueryTriggerInteraction.Ignore))
                if (hit.collider != ignore && hit.distance < nearest) { nearest = hit.distance; surface = hit.collider; }
            if (surface == null) return false;
            where = surface.name;
            return IsShipCollider(surface);
        }

        // where a piece stands now, from the same height as Patches.CanPlaceAt looks
        public static bool IsOnShip(PlaceableShipObject po, out string where)
            => IsOnShip(po.transform.position, po.yOffset + 1.5f, po.placeObjectCollider, out where);

        // room, roof, catwalk and the furniture all sit under the ship's transform
        public static bool IsShipCollider(Collider c)
            => c != null && c.transform.IsChildOf(StartOfRound.Instance.elevatorTransform);

        // Back to its default spot, through the game's own placement so that it is saved and
        // every player sees it there; no sound.
        public static void SendHome(PlaceableShipObject po)
        {
            var home = po.parentObject;
            ShipBuildModeManager.Instance.PlaceShipObject(StartOfRound.Instance.elevatorTransform.position + home.startingPosition,
                home.startingRotation, po, placementSFX: false);
        }
    }
}
