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
}

/// <summary>Something the player can use (Use key; hold = repeated, alt = with AltPlace held).</summary>
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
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
        public bool m_randomRotation;
        public bool m_scale;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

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

    [System.Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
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
    public bool m_canRotate = true;
    public EffectList m_placeEffect = new EffectList();
    public Requirement[] m_resources = new Requirement[0];

    private ZNetView m_nview;

    private void Awake()
    {
        s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
    }

    private void OnDestroy()
    {
        s_allPieces.Remove(this);
    }

    public void SetCreator(long uid)
    {
        if (m_nview != null && m_nview.IsOwner()) m_nview.GetZDO().Set("creator", uid);
    }
}

/// <summary>
/// The piece list of a build tool (the hammer). The player picks from the pieces it knows
/// (UpdateAvailable fills m_availablePieces); GetSelectedPiece is the current pick.
/// </summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();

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

    public Piece GetSelectedPiece() => m_selected;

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
        Wood
    }

    public float m_health = 100f;
    public MaterialType m_materialType;
    public bool m_supports = true;
    public bool m_noSupportWear = true;
    public bool m_noRoofWear = true;
    public bool m_burnable = true;
    public bool m_autoCreateFragments = true;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();

    private ZNetView m_nview;
    private Piece m_piece;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO().GetFloat("health", -1f) < 0f)
            m_nview.GetZDO().Set("health", m_health);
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
