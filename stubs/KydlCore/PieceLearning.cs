/*
 * Stand-in for KydlCore's piece learning (KydlCore.Common.PieceLearning), from PieceUnlock:
 * KnowsMaterial asks the game's Player whether it knows an item (given by its prefab name, as
 * the game stores the item's shared name, e.g. "$item_iron"); Learn makes the player know a piece
 * of the network scene by prefab name and returns true only when it was not known before.
 */
using UnityEngine;

namespace KydlCore.Common
{
    public static class PieceLearning
    {
        public static bool KnowsMaterial(Player player, string itemName)
        {
            if (player == null || string.IsNullOrEmpty(itemName)) return false;
            if (player.IsMaterialKnown(itemName)) return true;
            GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemName) : null;
            ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
            string shared = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
                ? drop.m_itemData.m_shared.m_name : null;
            return !string.IsNullOrEmpty(shared) && player.IsMaterialKnown(shared);
        }

        public static bool Learn(Player player, string piecePrefabName)
        {
            if (player == null) return false;
            GameObject prefab = KyPrefabs.Get(piecePrefabName);
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null) return false;
            if (player.IsRecipeKnown(piece.m_name)) return false;
            player.AddKnownPiece(piece);
            return player.IsRecipeKnown(piece.m_name);
        }
    }
}
