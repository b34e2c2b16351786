/*
 * Stand-in for the game's building pieces (assembly_valheim): Piece with its Requirement list,
 * PieceTable (the hammer's list of piece prefabs and the current selection), WearNTear (piece
 * health: hit and destroyed effects, removed at zero health), EffectList (instantiates its enabled
 * effect prefabs) and the Hoverable / Interactable interfaces the player's hover and use call.
 */
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>Something the player can look at; the HUD shows its hover text.</summary>
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

/// <summary>Something the player can use (Use key; hold = repeated, alt = with AltPlace held).</summary>
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

/// <summary>A list of effect prefabs made together (sounds, particles).</summary>
[System.Serializable]
public class EffectList
{
    [System.Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_follow;
        public bool m_inheritParentRotation;
        public bool m_inheritParentScale;
        public bool m_multiplyParentVisualScale;
        public bool m_randomRotation;
        public bool m_scale;
        public string m_childTransform;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public bool HasEffects()
    {
        if (m_effectPrefabs == null) return false;
        foreach (EffectData e in m_effectPrefabs)
            if (e != null && e.m_enabled && e.m_prefab != null) return true;
        return false;
    }

    /// <summary>Instantiates every enabled effect at the pose; each instance removes itself after 10 s.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var made = new List<GameObject>();
        if (m_effectPrefabs == null) return made.ToArray();
        foreach (EffectData e in m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || e.m_prefab == null) continue;
            if (variant >= 0 && e.m_variant >= 0 && e.m_variant != variant) continue;
            Quaternion rot = e.m_randomRotation ? Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) : baseRot;
            GameObject go = Object.Instantiate(e.m_prefab, basePos, rot);
            if (e.m_scale) go.transform.localScale = go.transform.localScale * scale;
            if (e.m_attach && baseParent != null) go.transform.SetParent(baseParent, true);
            Object.Destroy(go, 10f);
            made.Add(go);
        }
        return made.ToArray();
    }
}

/// <summary>A buildable piece: name, icon, recipe and placement rules.</summary>
public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc = 0,
        Crafting = 1,
        BuildingWorkbench = 2,
        BuildingStonecutter = 3,
        Furniture = 4,
        Feasts = 5,
        Food = 6,
        Meads = 7,
        Max = 8,
        All = 100
    }

    [System.Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_extraAmountOnlyOneIngredient;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        public int GetAmount(int qualityLevel)
        {
            if (qualityLevel <= 1) return m_amount;
            return (qualityLevel - 1) * m_amountPerLevel;
        }
    }

    private static readonly List<Piece> s_allPieces = new List<Piece>();

    public Sprite m_icon;
    public string m_name = "";
    public string m_description = "";
    public bool m_enabled = true;
    public PieceCategory m_category;
    public bool m_isUpgrade;
    public int m_comfort;
    public bool m_groundPiece;
    public bool m_allowAltGroundPlacement;
    public bool m_groundOnly;
    public bool m_cultivatedGroundOnly;
    public bool m_waterPiece;
    public bool m_clipGround;
    public bool m_clipEverything;
    public bool m_noInWater;
    public bool m_notOnWood;
    public bool m_notOnTiltingSurface;
    public bool m_inCeilingOnly;
    public bool m_notOnFloor;
    public bool m_noClipping;
    public bool m_onlyInTeleportArea;
    public bool m_allowedInDungeons;
    public float m_spaceRequirement;
    public bool m_repairPiece;
    public bool m_canRotate = true;
    public bool m_canBeRemoved = true;
    public bool m_allowRotatedOverlap;
    public bool m_vegetationGroundOnly;
    public EffectList m_placeEffect = new EffectList();
    public Requirement[] m_resources = new Requirement[0];

    private ZNetView m_nview;
    private long m_creator;

    private void Awake()
    {
        s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null)
            m_creator = m_nview.GetZDO().GetLong("creator", 0L);
    }

    private void OnDestroy()
    {
        s_allPieces.Remove(this);
    }

    public static List<Piece> GetAllPieces() => s_allPieces;

    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.IsOwner()) m_nview.GetZDO().Set("creator", uid);
    }

    public long GetCreator() => m_creator;
    public bool IsPlacedByPlayer() => m_creator != 0L;

    public bool CanBeRemoved() => m_canBeRemoved;
}

/// <summary>
/// The piece list of a build tool (the hammer). The player picks from the pieces it knows
/// (UpdateAvailable fills m_availablePieces); GetSelectedPiece is the current pick.
/// </summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public bool m_useCategories = true;
    public bool m_canRemovePieces = true;

    private readonly List<Piece> m_availablePieces = new List<Piece>();
    private Piece m_selected;

    /// <summary>Rebuilds the pieces the player may choose: known, enabled, and (unless hidden) affordable.</summary>
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        m_availablePieces.Clear();
        foreach (GameObject go in m_pieces)
        {
            Piece p = go != null ? go.GetComponent<Piece>() : null;
            if (p == null) continue;
            if (noPlacementCost || (knownRecipies.Contains(p.m_name) && p.m_enabled
                                    && (!hideUnavailable || player.HaveRequirements(p, Player.RequirementMode.CanAlmostBuild))))
                m_availablePieces.Add(p);
        }
        if (m_selected != null && !m_availablePieces.Contains(m_selected)) m_selected = null;
    }

    public List<Piece> GetAvailablePieces() => m_availablePieces;

    public Piece GetSelectedPiece() => m_selected;

    public GameObject GetSelectedPrefab() => m_selected != null ? m_selected.gameObject : null;

    /// <summary>Selects an available piece by its index in the available list.</summary>
    public void SetSelected(int index)
    {
        m_selected = index >= 0 && index < m_availablePieces.Count ? m_availablePieces[index] : null;
    }

    /// <summary>Stand-in only: selects the available piece whose prefab is named prefabName.</summary>
    public bool SelectPiece(string prefabName)
    {
        foreach (Piece p in m_availablePieces)
        {
            if (p != null && p.gameObject.name == prefabName)
            {
                m_selected = p;
                return true;
            }
        }
        return false;
    }
}

/// <summary>A piece's health; it takes hits, plays the hit effect and breaks at zero.</summary>
public class WearNTear : MonoBehaviour
{
    public enum MaterialType
    {
        Wood,
        Stone,
        Iron,
        HardWood,
        Marble,
        Ashstone,
        Ancient
    }

    public float m_health = 100f;
    public MaterialType m_materialType;
    public bool m_supports = true;
    public bool m_noSupportWear = true;
    public bool m_noRoofWear = true;
    public bool m_burnable = true;
    public bool m_autoCreateFragments = true;
    public bool m_triggerPrivateArea = true;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_switchEffect = new EffectList();

    private ZNetView m_nview;
    private Piece m_piece;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO().GetFloat("health", -1f) < 0f)
            m_nview.GetZDO().Set("health", m_health);
    }

    public float GetHealth()
    {
        if (m_nview == null || !m_nview.IsValid()) return m_health;
        return m_nview.GetZDO().GetFloat("health", m_health);
    }

    public float GetHealthPercentage() => m_health > 0f ? Mathf.Clamp01(GetHealth() / m_health) : 0f;

    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        float dmg = hit != null ? hit.GetTotalDamage() : 0f;
        if (dmg <= 0f) return;
        float health = GetHealth() - dmg;
        m_nview.GetZDO().Set("health", health);
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform);
        if (health <= 0f) Destroy();
    }

    public void Repair()
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("health", m_health);
    }

    /// <summary>Removed by its builder: the piece goes away with its destroyed effect.</summary>
    public void Remove(bool blockDrop = false) => Destroy();

    private void Destroy()
    {
        m_destroyedEffect.Create(transform.position, transform.rotation, transform);
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Object.Destroy(gameObject);
    }
}
