/*
 * Stand-in for the game's characters (assembly_valheim): Character (health, damage and death,
 * liquid levels and counters, messages), Humanoid (inventory, the item in the right hand), Player
 * (the local player: stamina, attaching to a point, hover and use of what it looks at, the hammer's
 * placement ghost, placing and paying pieces, known materials and pieces), HitData and
 * CharacterAnimEvent (the animator's IK callback).
 * Stand-in only: Player.CreateLocal builds the local player with a humanoid skeleton; the host
 * sets what the player looks at (m_hovering) and where the placement ghost goes
 * (SetPlacementTarget); PickUp gives items and knowledge; Damage(float) hurts.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>The damage a hit carries.</summary>
public class HitData
{
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        /// <summary>
        /// In this stub the total is a plain sum of these nine fields. The game's DamageTypes also
        /// carries chop and pickaxe damage, which this struct lacks, so no hit here can carry them.
        /// </summary>
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;

    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

/// <summary>Anything alive: health, liquids it stands in, messages.</summary>
public class Character : MonoBehaviour, IWaterInteractable
{
    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public float m_health = 10f;
    public float m_swimDepth = 2f;

    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected Collider m_collider;
    protected Animator m_animator;

    /// <summary>
    /// This stub keeps health in a private field, filled from m_health on Awake. The game's
    /// Character keeps health in its ZDO under "health", so here it is not shared through the
    /// network view.
    /// </summary>
    private float m_currentHealth = -1f;
    private bool m_dead;
    private float m_waterLevel = -10000f;
    private float m_tarLevel = -10000f;
    private float m_liquidLevel = -10000f;
    private float m_cashedInLiquidDepth;
    private int[] m_liquids = new int[2];

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<Collider>();
        m_animator = GetComponentInChildren<Animator>();
        if (m_currentHealth < 0f) m_currentHealth = m_health;
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    protected virtual void Update()
    {
        m_cashedInLiquidDepth = Mathf.Max(0f, m_liquidLevel - transform.position.y);
    }

    public static List<Character> GetAllCharacters() => s_characters;

    // ---------------------------------------------------------------- health

    public virtual bool IsDead() => m_dead;

    /// <summary>A hit on this character: health goes down by its total damage; at zero it dies.</summary>
    public void Damage(HitData hit)
    {
        // The game routes a hit to the owner by RPC and applies resistances and damage modifiers
        // before subtracting. This stub subtracts the raw total at once, and a total of zero or
        // less does nothing.
        if (hit == null || IsDead()) return;
        float dmg = hit.GetTotalDamage();
        if (dmg <= 0f) return;
        m_currentHealth -= dmg;
        OnDamaged(hit);
        if (m_currentHealth <= 0f)
        {
            m_currentHealth = 0f;
            m_dead = true;
            OnDeath();
        }
    }

    /// <summary>Stand-in only: a plain hit of the given damage.</summary>
    public void Damage(float amount)
    {
        var hit = new HitData { m_point = transform.position, m_dir = -transform.forward };
        hit.m_damage.m_damage = amount;
        Damage(hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDamaged(HitData hit)
    {
        m_lastHit = hit;
    }

    protected HitData m_lastHit;

    protected virtual void OnDeath()
    {
    }

    // ---------------------------------------------------------------- liquids

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLiquidLevel(float level, LiquidType type, Component liquidObj)
    {
        switch (type)
        {
            case LiquidType.Water:
                m_waterLevel = level;
                break;
            case LiquidType.Tar:
                m_tarLevel = level;
                break;
        }
        m_liquidLevel = Mathf.Max(m_waterLevel, m_tarLevel);
    }

    public Transform GetTransform() => transform;

    public int Increment(LiquidType type)
    {
        m_liquids[(int)type]++;
        return m_liquids[(int)type];
    }

    public int Decrement(LiquidType type)
    {
        m_liquids[(int)type]--;
        return m_liquids[(int)type];
    }
    public bool InTar() => m_tarLevel > transform.position.y;
    public bool IsSwimming() => m_liquidLevel - transform.position.y > m_swimDepth;

    // ---------------------------------------------------------------- misc

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
    }

    public virtual bool IsAttached() => false;
    public virtual bool IsEncumbered() => false;
    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void UseStamina(float stamina)
    {
    }
}

/// <summary>A character with an inventory and hands.</summary>
public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_hiddenRightItem;

    public Inventory GetInventory() => m_inventory;

    /// <summary>
    /// The game's Humanoid sorts equipment into several slots, such as the left hand, armor and
    /// utility. This stub has only the right hand, so any equipable item replaces the one held and
    /// sets place mode from its build pieces.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable()) return false;
        if (m_rightItem != null) UnequipItem(m_rightItem, false);
        m_rightItem = item;
        item.m_equipped = true;
        SetPlaceMode(item.m_shared.m_buildPieces);
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || item != m_rightItem) return;
        item.m_equipped = false;
        m_rightItem = null;
        SetPlaceMode(null);
    }

    public void HideHandItems()
    {
        if (m_rightItem == null) return;
        m_hiddenRightItem = m_rightItem;
        UnequipItem(m_rightItem, false);
    }

    public void ShowHandItems()
    {
        if (m_hiddenRightItem == null) return;
        ItemDrop.ItemData i = m_hiddenRightItem;
        m_hiddenRightItem = null;
        if (m_inventory.GetAllItems().Contains(i)) EquipItem(i, false);
    }

    protected virtual void SetPlaceMode(PieceTable buildPieces)
    {
    }
}

/// <summary>A player; the one on this machine is m_localPlayer.</summary>
public class Player : Humanoid
{
    public enum RequirementMode
    {
        CanBuild,
        IsKnown,
        CanAlmostBuild
    }

    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public float m_maxCarryWeight = 300f;
    public float m_staminaRegen = 5f;
    public float m_staminaRegenDelay = 1f;
    public float m_placeRotationDegrees = 22.5f;

    private long m_playerID;
    private string m_playerName = "";
    private float m_stamina = 100f;
    private float m_maxStamina = 100f;
    private float m_staminaRegenTimer;

    private bool m_attached;
    private Transform m_attachPoint;
    private Vector3 m_detachOffset;
    private string m_attachAnimation = "";
    private Transform m_attachPointCamera;
    private Collider[] m_attachColliders;

    private PieceTable m_buildPieces;
    private GameObject m_placementGhost;
    private int m_placeRotation;
    private bool m_noPlacementCost;

    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private readonly HashSet<string> m_knownMaterial = new HashSet<string>();

    private float m_lastHoverInteractTime;
    private float m_lastDamageTime = -1000f;

    /// <summary>Stand-in only: what the player looks at (set by the host in place of the camera ray).</summary>
    public GameObject m_hovering;

    /// <summary>Stand-in only: the hover text the HUD would show this frame ("" when none).</summary>
    public string m_hoverText = "";

    /// <summary>Stand-in only: where the placement ray hits (set by SetPlacementTarget).</summary>
    private Vector3 m_placementTarget;
    private bool m_havePlacementTarget;

    /// <summary>Stand-in only: the last piece this player placed.</summary>
    public GameObject m_lastPlacedPiece;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_inventory.m_onChanged = OnInventoryChanged;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
        if (m_placementGhost != null) Object.Destroy(m_placementGhost);
    }

    public static List<Player> GetAllPlayers() => s_players;

    public static Player GetPlayer(long playerID)
    {
        foreach (Player p in s_players)
            if (p != null && p.GetPlayerID() == playerID) return p;
        return null;
    }
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;

    /// <summary>Stand-in only: sets the id and name the player's profile would give.</summary>
    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name ?? "";
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set("playerID", playerID);
            m_nview.GetZDO().Set("playerName", m_playerName);
        }
    }

    // ---------------------------------------------------------------- frame

    protected override void Update()
    {
        base.Update();
        float dt = Time.deltaTime;
        UpdateStamina(dt);
        if (this != m_localPlayer) return;
        bool takeInput = TakeInput();
        if (takeInput && m_attached && ZInput.GetButtonDown("Jump")) AttachStop();
        UpdateHover();
        if (takeInput) UpdateUse();
        UpdatePlacement(takeInput, dt);
    }

    /// <summary>An attached player is put back on the attach point after the frame's updates (a move or teleport during the frame stays visible to them).</summary>
    private void LateUpdate()
    {
        if (m_attached) UpdateAttach();
    }

    private bool TakeInput()
    {
        bool result = !Console.IsVisible();
        if (IsDead()) result = false;
        return result;
    }

    // ---------------------------------------------------------------- stamina

    public override bool HaveStamina(float amount = 0f) => m_stamina > amount;

    public override void UseStamina(float v)
    {
        if (v == 0f) return;
        m_stamina = Mathf.Clamp(m_stamina - v, 0f, m_maxStamina);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    public float GetStamina() => m_stamina;

    private void UpdateStamina(float dt)
    {
        m_staminaRegenTimer -= dt;
        if (m_staminaRegenTimer <= 0f && m_stamina < m_maxStamina)
            m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * dt);
    }

    public override bool IsEncumbered() => m_inventory.GetTotalWeight() > m_maxCarryWeight;

    // ---------------------------------------------------------------- damage, death, messages

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDamaged(HitData hit)
    {
        base.OnDamaged(hit);
        m_lastDamageTime = Time.time;
    }

    /// <summary>
    /// On death the game's Player also makes a tombstone holding the inventory. This stub only ends
    /// the attach, hides the ghost and shows the message, so the items stay in the inventory.
    /// </summary>
    protected override void OnDeath()
    {
        if (m_attached) AttachStop();
        if (m_placementGhost != null) m_placementGhost.SetActive(false);
        Message(MessageHud.MessageType.Center, "$msg_youdied");
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    // ---------------------------------------------------------------- attach

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip,
        string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        if (m_attached || attachPoint == null) return;
        m_attached = true;
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        m_attachAnimation = attachAnimation ?? "";
        m_attachPointCamera = cameraPos;
        SetAnimatorBool(m_attachAnimation, true);
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("inBed", isBed);
        m_attachColliders = colliderRoot != null ? colliderRoot.GetComponentsInChildren<Collider>() : null;
        if (hideWeapons) HideHandItems();
        UpdateAttach();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttachStop()
    {
        if (!m_attached) return;
        if (m_attachPoint != null) transform.position = m_attachPoint.TransformPoint(m_detachOffset);
        m_attached = false;
        m_attachPoint = null;
        m_attachPointCamera = null;
        m_attachColliders = null;
        SetAnimatorBool(m_attachAnimation, false);
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("inBed", false);
        ShowHandItems();
    }

    public override bool IsAttached() => m_attached;

    private void UpdateAttach()
    {
        if (m_attachPoint == null)
        {
            AttachStop();
            return;
        }
        transform.position = m_attachPoint.position;
        transform.rotation = m_attachPoint.rotation;
    }

    private void SetAnimatorBool(string name, bool value)
    {
        if (m_animator == null || string.IsNullOrEmpty(name)) return;
        foreach (AnimatorControllerParameter p in m_animator.parameters)
        {
            if (p.name == name && p.type == AnimatorControllerParameterType.Bool)
            {
                m_animator.SetBool(name, value);
                return;
            }
        }
    }

    // ---------------------------------------------------------------- hover and use

    private void UpdateHover()
    {
        Hoverable h = m_hovering != null ? m_hovering.GetComponentInParent<Hoverable>() : null;
        m_hoverText = h != null ? h.GetHoverText() ?? "" : "";
    }

    private void UpdateUse()
    {
        bool alt = ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyAltKeys");
        if (ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse"))
        {
            if (m_hovering != null)
            {
                m_lastHoverInteractTime = Time.time;
                Interact(m_hovering, false, alt);
            }
        }
        else if ((ZInput.GetButton("Use") || ZInput.GetButton("JoyUse")) && m_hovering != null)
        {
            Interact(m_hovering, true, alt);
        }
    }

    private void Interact(GameObject go, bool hold, bool alt)
    {
        if (hold && Time.time - m_lastHoverInteractTime < 0.2f) return;
        Interactable i = go.GetComponentInParent<Interactable>();
        if (i == null) return;
        m_lastHoverInteractTime = Time.time;
        i.Interact(this, hold, alt);
    }

    // ---------------------------------------------------------------- building

    protected override void SetPlaceMode(PieceTable buildPieces)
    {
        m_buildPieces = buildPieces;
        if (m_buildPieces != null) UpdateAvailablePieces();
        else if (m_placementGhost != null)
        {
            Object.Destroy(m_placementGhost);
            m_placementGhost = null;
        }
    }

    public bool InPlaceMode() => m_buildPieces != null;

    private void UpdateAvailablePieces()
    {
        if (m_buildPieces != null) m_buildPieces.UpdateAvailable(m_knownRecipes, this, false, m_noPlacementCost);
    }

    /// <summary>Stand-in only: selects, in the hammer, the piece whose prefab is named prefabName (if known).</summary>
    public bool SelectPiece(string prefabName)
    {
        if (m_buildPieces == null) return false;
        UpdateKnownRecipesList();
        UpdateAvailablePieces();
        return m_buildPieces.SelectPiece(prefabName);
    }

    /// <summary>Stand-in only: the point the placement ray hits (the ghost goes there).</summary>
    public void SetPlacementTarget(Vector3 point)
    {
        m_placementTarget = point;
        m_havePlacementTarget = true;
    }

    /// <summary>Stand-in only: the placement ray hits nothing.</summary>
    public void ClearPlacementTarget() => m_havePlacementTarget = false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode())
        {
            if (m_placementGhost != null) m_placementGhost.SetActive(false);
            return;
        }
        if (takeInput)
        {
            float scroll = ZInput.GetMouseScrollWheel();
            if (scroll < 0f) m_placeRotation--;
            else if (scroll > 0f) m_placeRotation++;
        }
        UpdatePlacementGhost(false);
        if (takeInput && ZInput.GetButtonDown("Attack"))
        {
            Piece selected = m_buildPieces.GetSelectedPiece();
            if (selected != null && m_placementGhost != null && m_placementGhost.activeSelf) PlacePiece(selected);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        Piece selected = m_buildPieces != null ? m_buildPieces.GetSelectedPiece() : null;
        if (selected == null)
        {
            if (m_placementGhost != null)
            {
                Object.Destroy(m_placementGhost);
                m_placementGhost = null;
            }
            return;
        }
        if (m_placementGhost == null || m_placementGhost.name != selected.gameObject.name) SetupPlacementGhost(selected);
        if (!m_havePlacementTarget || IsDead())
        {
            m_placementGhost.SetActive(false);
            return;
        }
        m_placementGhost.SetActive(true);
        Quaternion rotation = Quaternion.Euler(0f, m_placeRotationDegrees * (float)m_placeRotation, 0f);
        m_placementGhost.transform.position = m_placementTarget;
        m_placementGhost.transform.rotation = rotation;
    }

    private void SetupPlacementGhost(Piece selected)
    {
        if (m_placementGhost != null) Object.Destroy(m_placementGhost);
        GameObject prefab = selected.gameObject;
        ZNetView.m_forceDisableInit = true;
        try
        {
            m_placementGhost = Object.Instantiate(prefab);
        }
        finally
        {
            ZNetView.m_forceDisableInit = false;
        }
        m_placementGhost.name = prefab.name;
        foreach (Collider c in m_placementGhost.GetComponentsInChildren<Collider>()) c.enabled = false;
    }

    /// <summary>Builds the piece at the ghost's pose and pays its recipe from the inventory.</summary>
    private bool PlacePiece(Piece piece)
    {
        if (!HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        Vector3 position = m_placementGhost.transform.position;
        Quaternion rotation = m_placementGhost.transform.rotation;
        GameObject go = Object.Instantiate(piece.gameObject, position, rotation);
        Piece placed = go.GetComponent<Piece>();
        if (placed != null) placed.SetCreator(GetPlayerID());
        piece.m_placeEffect.Create(position, rotation, go.transform);
        if (!m_noPlacementCost) ConsumeResources(piece.m_resources);
        m_lastPlacedPiece = go;
        return true;
    }

    private void ConsumeResources(Piece.Requirement[] requirements)
    {
        if (requirements == null) return;
        foreach (Piece.Requirement r in requirements)
        {
            if (r == null || r.m_resItem == null) continue;
            int amount = r.GetAmount(1);
            if (amount > 0) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, amount);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece == null) return false;
        if (mode == RequirementMode.CanBuild && m_noPlacementCost) return true;
        if (piece.m_resources == null) return true;
        foreach (Piece.Requirement r in piece.m_resources)
        {
            if (r == null || r.m_resItem == null || r.m_amount <= 0) continue;
            string name = r.m_resItem.m_itemData.m_shared.m_name;
            switch (mode)
            {
                case RequirementMode.IsKnown:
                    if (!m_knownMaterial.Contains(name)) return false;
                    break;
                case RequirementMode.CanAlmostBuild:
                    if (!m_inventory.HaveItem(name)) return false;
                    break;
                case RequirementMode.CanBuild:
                    if (m_inventory.CountItems(name) < r.m_amount) return false;
                    break;
            }
        }
        return true;
    }

    // ---------------------------------------------------------------- knowledge

    public bool IsMaterialKnown(string sharedItemName) => m_knownMaterial.Contains(sharedItemName);
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);

    public void AddKnownPiece(Piece piece)
    {
        if (piece == null || !m_knownRecipes.Add(piece.m_name)) return;
        UpdateAvailablePieces();
    }

    /// <summary>Learns every piece of the build tools carried (or held) whose materials are all known.</summary>
    public void UpdateKnownRecipesList()
    {
        var tables = new List<PieceTable>();
        if (m_buildPieces != null) tables.Add(m_buildPieces);
        foreach (ItemDrop.ItemData i in m_inventory.GetAllItems())
            if (i.m_shared.m_buildPieces != null && !tables.Contains(i.m_shared.m_buildPieces)) tables.Add(i.m_shared.m_buildPieces);
        bool added = false;
        foreach (PieceTable table in tables)
        {
            foreach (GameObject go in table.m_pieces)
            {
                Piece p = go != null ? go.GetComponent<Piece>() : null;
                if (p != null && !m_knownRecipes.Contains(p.m_name) && HaveRequirements(p, RequirementMode.IsKnown))
                {
                    m_knownRecipes.Add(p.m_name);
                    added = true;
                }
            }
        }
        if (added) UpdateAvailablePieces();
    }

    private void OnInventoryChanged()
    {
        foreach (ItemDrop.ItemData i in m_inventory.GetAllItems()) m_knownMaterial.Add(i.m_shared.m_name);
        UpdateKnownRecipesList();
    }

    /// <summary>Stand-in only: picks up amount of the ObjectDB item named itemPrefabName (and so learns it).</summary>
    public ItemDrop.ItemData PickUp(string itemPrefabName, int amount)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemPrefabName) : null;
        return prefab != null ? m_inventory.AddItem(prefab, amount) : null;
    }

    /// <summary>Stand-in only: puts the ObjectDB Hammer in the inventory and equips it.</summary>
    public bool EquipHammer()
    {
        ItemDrop.ItemData hammer = m_inventory.GetItem("$item_hammer") ?? PickUp("Hammer", 1);
        return hammer != null && EquipItem(hammer);
    }

    // ---------------------------------------------------------------- stand-in set-up

    /// <summary>
    /// Stand-in only: makes the local player at position: a "Player" object with ZNetView,
    /// Rigidbody, CapsuleCollider and this Player, and a "Visual" child with a humanoid Animator
    /// (every HumanBodyBones bone as a transform under the player, a bool parameter attach_chair)
    /// and CharacterAnimEvent. It becomes Player.m_localPlayer with the given id and name.
    /// </summary>
    public static Player CreateLocal(Vector3 position, long playerID = 1L, string name = "Player")
    {
        return Create(position, playerID, name, true);
    }

    /// <summary>
    /// Stand-in only: makes another player (as CreateLocal, but not m_localPlayer, and its ZDO is
    /// owned by another session, so it takes no input), e.g. to watch someone else pump.
    /// </summary>
    public static Player CreateRemote(Vector3 position, long playerID, string name)
    {
        return Create(position, playerID, name, false);
    }

    private static Player Create(Vector3 position, long playerID, string name, bool local)
    {
        GameObject go = new GameObject(local ? "Player" : "Player(" + name + ")");
        go.SetActive(false);
        go.transform.position = position;
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
        capsule.center = new Vector3(0f, 0.9f, 0f);
        capsule.height = 1.8f;
        capsule.radius = 0.4f;
        GameObject visual = new GameObject("Visual");
        visual.transform.SetParent(go.transform, false);
        HumanSkeleton.Build(visual);
        visual.AddComponent<CharacterAnimEvent>();
        Player p = go.AddComponent<Player>();
        p.m_name = name;
        p.m_health = 25f;
        if (local) m_localPlayer = p;
        go.SetActive(true);
        p.SetPlayerID(playerID, name);
        if (!local && p.m_nview != null && p.m_nview.IsValid()) p.m_nview.GetZDO().SetOwner(ZDOMan.GetSessionID() + 1L + System.Math.Abs(playerID));
        return p;
    }
}

/// <summary>
/// The animator's IK callback of a character model: turns the head toward where the character
/// looks. The engine stand-in has no animation pass, so it runs at the start of LateUpdate (after
/// the updates, before the other late updates), where Unity's IK pass would be.
/// </summary>
[DefaultExecutionOrder(-1000)]
public class CharacterAnimEvent : MonoBehaviour
{
    private Character m_character;
    private Animator m_animator;
    private float m_lookWeight = 0.5f;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_animator = GetComponent<Animator>();
    }

    private void LateUpdate()
    {
        if (m_animator != null) OnAnimatorIK(0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnAnimatorIK(int layerIndex)
    {
        if (m_animator == null || m_character == null) return;
        Transform head = m_animator.GetBoneTransform(HumanBodyBones.Head);
        if (head == null) return;
        Transform t = m_character.transform;
        Quaternion look = Quaternion.LookRotation(t.forward, t.up);
        head.rotation = Quaternion.Slerp(head.rotation, look, m_lookWeight);
    }
}
