/*
 * Deletes structures near the local player: it first makes the local player the creator of nearby
 * non-Misc pieces, then destroys every piece within pieceRadius that the player created.
 */
using Jotunn.Entities;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

namespace MyDirtyHoe.ConsoleCommands
{
    public class RemovePieces : ConsoleCommand

    {
        public static List<Vector3> treeRadiuses = new List<Vector3>();
        public static List<Piece> nearbyPieces = new List<Piece>();
        public override string Name => "remove_pieces";

        public override string Help => "removes all structures around the player in a " + MyDirtyHoeMod.pieceRadius.Value + "m radius";

        public override void Run(string[] args)

        {

            Piece[] pieces = UnityEngine.Object.FindObjectsOfType<Piece>();
            Player p = Player.m_localPlayer;
            // This must run before the loop, because it is what makes IsCreator true for nearby
            // pieces that others built.
            ClaimNearbyPieces();


            for (int i = 0; i < pieces.Length; i++)
            {
                // Distance uses a strict less-than, so a piece exactly at the radius is kept.
                if (pieces[i].IsCreator() && Vector3.Distance(pieces[i].transform.position, p.transform.position) < MyDirtyHoeMod.pieceRadius.Value)
                {
                    pieces[i].GetComponent<ZNetView>().Destroy();
                }
            }
        }


        private static void ClaimNearbyPieces()
        {
            Player p = Player.m_localPlayer;
            // This drops pieces left from an earlier run before the new search fills the list.
            nearbyPieces.Clear();
            Piece.GetAllPiecesInRadius(p.transform.position, MyDirtyHoeMod.pieceRadius.Value, nearbyPieces);
            // Misc pieces are not claimed.
            nearbyPieces = nearbyPieces.Where(pc => pc.m_category != Piece.PieceCategory.Misc).ToList();
            foreach (Piece piece in nearbyPieces)
                piece.SetCreator(Game.instance.GetPlayerProfile().GetPlayerID());
        }
    }
}
