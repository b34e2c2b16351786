/*
 * Stand-in for KydlCore's item/piece contributions (KydlCore.Features.Items.Contracts), from
 * their caller PieceRegistrar: a KyContribution names a buildable piece prefab with its recipe
 * (KyRecipe of KyResource item name + amount). KyItems.Contribute checks it and, with
 * RegisterInGame, puts the prefab in the game's ZNetScene and in the Hammer's PieceTable
 * (ObjectDB item "Hammer" -> ItemDrop.m_itemData.m_shared.m_buildPieces) and writes the recipe
 * as the Piece's m_resources. The KyResult says whether it was accepted and why not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KydlCore.Common;
using UnityEngine;

namespace KydlCore.Features.Items.Contracts
{
    public enum KyKind
    {
        BuildablePiece,
    }

    public sealed class KyResource
    {
        public KyResource(string item, int amount)
        {
            Item = item;
            Amount = amount;
        }

        public string Item { get; }
        public int Amount { get; }
        public override string ToString() => Item + " x" + Amount;
    }

    public sealed class KyRecipe
    {
        public KyResource[] Resources { get; set; } = new KyResource[0];
    }

    public sealed class KyContribution
    {
        public string Id { get; set; }
        public string ModGuid { get; set; }
        public string DisplayName { get; set; }
        public GameObject Prefab { get; set; }
        public KyKind Kind { get; set; }
        public KyRecipe Recipe { get; set; }
        public bool RegisterInGame { get; set; }
    }

    public sealed class KyResult
    {
        private KyResult(bool accepted, string reason)
        {
            Accepted = accepted;
            Reason = reason ?? "";
        }

        public bool Accepted { get; }
        public string Reason { get; }

        internal static KyResult Accept() => new KyResult(true, "");
        internal static KyResult Reject(string reason) => new KyResult(false, reason);
        public override string ToString() => Accepted ? "Accepted" : "Rejected: " + Reason;
    }

    public static class KyItems
    {
        private static readonly Dictionary<string, KyContribution> Contributions = new Dictionary<string, KyContribution>();

        public static KyResult Contribute(KyContribution c)
        {
            KyResult r = Check(c, out Piece piece, out Piece.Requirement[] reqs, out PieceTable hammer);
            if (!r.Accepted)
            {
                ModLog.Verbose("KyItems: rejected " + (c?.Id ?? "(null)") + ": " + r.Reason);
                return r;
            }

            if (c.RegisterInGame)
            {
                piece.m_resources = reqs;
                if (!AddToScene(c.Prefab))
                    return KyResult.Reject("ZNetScene did not take prefab " + c.Prefab.name);
                if (!hammer.m_pieces.Contains(c.Prefab)) hammer.m_pieces.Add(c.Prefab);
            }
            Contributions[c.Id] = c;
            ModLog.Verbose("KyItems: " + c.Id + " (" + c.Prefab.name + ") accepted from " + c.ModGuid
                           + (c.RegisterInGame ? ", in ZNetScene and the Hammer" : ""));
            return KyResult.Accept();
        }

        private static KyResult Check(KyContribution c, out Piece piece, out Piece.Requirement[] reqs, out PieceTable hammer)
        {
            piece = null;
            reqs = null;
            hammer = null;
            if (c == null) return KyResult.Reject("no contribution");
            if (string.IsNullOrEmpty(c.Id)) return KyResult.Reject("no id");
            if (Contributions.ContainsKey(c.Id)) return KyResult.Reject("id " + c.Id + " was already contributed");
            if (c.Prefab == null) return KyResult.Reject("no prefab");
            piece = c.Prefab.GetComponent<Piece>();
            if (c.Kind == KyKind.BuildablePiece && piece == null)
                return KyResult.Reject("prefab " + c.Prefab.name + " has no Piece");
            if (!c.RegisterInGame) return KyResult.Accept();

            if (ZNetScene.instance == null) return KyResult.Reject("the game's ZNetScene does not exist yet");
            if (ObjectDB.instance == null) return KyResult.Reject("the game's ObjectDB does not exist yet");
            GameObject existing = ZNetScene.instance.GetPrefab(c.Prefab.name);
            if (existing != null && existing != c.Prefab)
                return KyResult.Reject("ZNetScene already has another prefab named " + c.Prefab.name);

            GameObject hammerItem = ObjectDB.instance.GetItemPrefab("Hammer");
            ItemDrop hammerDrop = hammerItem != null ? hammerItem.GetComponent<ItemDrop>() : null;
            hammer = hammerDrop != null && hammerDrop.m_itemData != null && hammerDrop.m_itemData.m_shared != null
                ? hammerDrop.m_itemData.m_shared.m_buildPieces : null;
            if (hammer == null) return KyResult.Reject("the Hammer's piece table was not found");
            if (hammer.m_pieces == null) hammer.m_pieces = new List<GameObject>();

            KyResource[] res = c.Recipe?.Resources ?? new KyResource[0];
            List<Piece.Requirement> list = new List<Piece.Requirement>();
            List<string> unknown = new List<string>();
            foreach (KyResource r in res)
            {
                if (r == null) continue;
                GameObject item = ObjectDB.instance.GetItemPrefab(r.Item);
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                if (drop == null) { unknown.Add(r.Item); continue; }
                if (r.Amount <= 0) return KyResult.Reject("resource " + r.Item + " has amount " + r.Amount);
                list.Add(new Piece.Requirement { m_resItem = drop, m_amount = r.Amount, m_recover = true });
            }
            if (unknown.Count > 0) return KyResult.Reject("unknown resource item(s): " + string.Join(", ", unknown));
            reqs = list.ToArray();
            return KyResult.Accept();
        }

        /// <summary>
        /// Adds the prefab to the scene (its prefab list and name table), then asks the scene
        /// whether it finds it by name.
        /// </summary>
        private static bool AddToScene(GameObject prefab)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene.GetPrefab(prefab.name) == prefab) return true;
            scene.AddPrefab(prefab);
            return scene.GetPrefab(prefab.name) == prefab;
        }
    }
}
