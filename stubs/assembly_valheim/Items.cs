/*
 * Stand-in for the game's items (assembly_valheim): ItemDrop with its ItemData/SharedData,
 * ObjectDB (item prefabs by name) and the Inventory a player carries and pays recipes from.
 * ObjectDB.CreateVanilla() (stand-in only) makes the ObjectDB with the items the mod's recipes and
 * self-test name: Hammer (holding the build PieceTable), Wood, Iron, LeatherScraps, Resin, Tar;
 * the hammer also holds one of the game's own pieces, wood_pole (Wood 1), in the network scene too.
 * Prefabs made here are marked as assets (GameObject.MarkAsAsset of the engine stand-in): they
 * get no Awake or Update, and instances cloned from them are live scene objects. An item prefab
 * carries what the game's item prefabs carry to lie in the world: ZNetView, a small BoxCollider,
 * Rigidbody and Floating; ItemDrop.DropItem puts one into the world, as a player's drop does.
 */
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>An item lying in the world, and the definition of the item it carries.</summary>
public class ItemDrop : MonoBehaviour
{
    public enum ItemType
    {
        Material = 1,
        OneHandedWeapon = 3,
        TwoHandedWeapon = 14,
        Torch = 15,
        Misc = 16,
        Tool = 19
    }

    public ItemData m_itemData = new ItemData();

    /// <summary>Puts the item's drop prefab into the world at the pose, carrying amount of the item.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject go = Object.Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        return drop;
    }

    [System.Serializable]
    public class SharedData
    {
        public string m_name = "";
        public ItemType m_itemType = ItemType.Misc;
        public int m_maxStackSize = 1;
        public float m_weight = 1f;
        public PieceTable m_buildPieces;
    }

    [System.Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public bool m_equipped;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            ItemData c = (ItemData)MemberwiseClone();
            return c;
        }

        public bool IsEquipable() => m_shared.m_itemType == ItemType.Tool || m_shared.m_itemType == ItemType.OneHandedWeapon
                                      || m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.Torch;

        public float GetWeight() => m_shared.m_weight * m_stack;

        public override string ToString() => m_shared.m_name + " x" + m_stack;
    }
}

/// <summary>The game's item database: item prefabs by name.</summary>
public class ObjectDB : MonoBehaviour
{
    private static ObjectDB m_instance;

    public List<GameObject> m_items = new List<GameObject>();

    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    public static ObjectDB instance => m_instance;

    private void Awake()
    {
        m_instance = this;
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        return GetItemPrefab(name.GetStableHashCode());
    }

    public GameObject GetItemPrefab(int hash)
    {
        if (m_itemByHash.TryGetValue(hash, out GameObject go)) return go;
        // Items added to m_items after Awake are found too.
        foreach (GameObject item in m_items)
            if (item != null && item.name.GetStableHashCode() == hash) { m_itemByHash[hash] = item; return item; }
        return null;
    }

    // ---------------------------------------------------------------- stand-in set-up

    /// <summary>
    /// Stand-in only: a new prefab object named name, marked as an asset (GameObject.MarkAsAsset),
    /// so it gets no life-cycle messages, like the game's prefab assets; its clones are live.
    /// </summary>
    public static GameObject NewPrefab(string name)
    {
        GameObject go = new GameObject(name);
        go.MarkAsAsset();
        return go;
    }

    /// <summary>Stand-in only: an item prefab with its ZNetView, BoxCollider, Rigidbody, Floating and ItemDrop.</summary>
    public static GameObject NewItemPrefab(string prefabName, string sharedName, ItemDrop.ItemType type, int maxStack, float weight)
    {
        GameObject go = NewPrefab(prefabName);
        go.AddComponent<ZNetView>();
        go.AddComponent<BoxCollider>().size = new Vector3(0.2f, 0.2f, 0.2f);
        go.AddComponent<Rigidbody>();
        go.AddComponent<Floating>();
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = sharedName;
        drop.m_itemData.m_shared.m_itemType = type;
        drop.m_itemData.m_shared.m_maxStackSize = maxStack;
        drop.m_itemData.m_shared.m_weight = weight;
        drop.m_itemData.m_dropPrefab = go;
        return go;
    }

    /// <summary>
    /// Stand-in only: makes the "_ObjectDB" object with the Hammer (its ItemDrop's
    /// m_shared.m_buildPieces is the hammer's PieceTable, empty until pieces are added) and the
    /// materials Wood, Iron, LeatherScraps, Resin and Tar; their names are added to Localization.
    /// </summary>
    public static ObjectDB CreateVanilla()
    {
        GameObject hammer = NewItemPrefab("Hammer", "$item_hammer", ItemDrop.ItemType.Tool, 1, 2f);
        GameObject table = NewPrefab("_HammerPieceTable");
        hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table.AddComponent<PieceTable>();

        var items = new List<GameObject>
        {
            hammer,
            NewItemPrefab("Wood", "$item_wood", ItemDrop.ItemType.Material, 50, 2f),
            NewItemPrefab("Iron", "$item_iron", ItemDrop.ItemType.Material, 30, 1f),
            NewItemPrefab("LeatherScraps", "$item_leatherscraps", ItemDrop.ItemType.Material, 50, 0.5f),
            NewItemPrefab("Resin", "$item_resin", ItemDrop.ItemType.Material, 50, 0.3f),
            NewItemPrefab("Tar", "$item_tar", ItemDrop.ItemType.Material, 50, 1f)
        };
        Localization l = Localization.instance;
        l.AddWord("item_hammer", "Hammer");
        l.AddWord("item_wood", "Wood");
        l.AddWord("item_iron", "Iron");
        l.AddWord("item_leatherscraps", "Leather scraps");
        l.AddWord("item_resin", "Resin");
        l.AddWord("item_tar", "Tar");

        GameObject pole = NewPrefab("wood_pole");
        pole.AddComponent<ZNetView>().m_persistent = true;
        pole.AddComponent<BoxCollider>().size = new Vector3(0.2f, 2f, 0.2f);
        Piece polePiece = pole.AddComponent<Piece>();
        polePiece.m_name = "$piece_woodpole";
        polePiece.m_resources = new[] { new Piece.Requirement { m_resItem = items[1].GetComponent<ItemDrop>(), m_amount = 1 } };
        table.GetComponent<PieceTable>().m_pieces.Add(pole);
        if (ZNetScene.instance != null) ZNetScene.instance.AddPrefab(pole);
        l.AddWord("piece_woodpole", "Wood pole");

        GameObject go = new GameObject("_ObjectDB");
        go.SetActive(false);
        ObjectDB db = go.AddComponent<ObjectDB>();
        db.m_items = items;
        go.SetActive(true);
        if (m_instance == null) { m_instance = db; db.UpdateRegisters(); }
        return db;
    }
}

/// <summary>The items a character carries, stacked by item.</summary>
public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public System.Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        foreach (ItemDrop.ItemData i in m_inventory)
        {
            if (i.m_shared.m_name == item.m_shared.m_name && i.m_shared.m_maxStackSize > 1)
            {
                i.m_stack += item.m_stack;
                Changed();
                return true;
            }
        }
        m_inventory.Add(item);
        Changed();
        return true;
    }

    /// <summary>Adds amount of the item of a prefab (with an ItemDrop); returns the new item data.</summary>
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        item.m_equipped = false;
        AddItem(item);
        return GetItem(item.m_shared.m_name) ?? item;
    }

    public ItemDrop.ItemData GetItem(string name)
    {
        foreach (ItemDrop.ItemData i in m_inventory)
            if (i.m_shared.m_name == name) return i;
        return null;
    }

    public bool HaveItem(string name) => CountItems(name) > 0;

    public int CountItems(string name)
    {
        int n = 0;
        foreach (ItemDrop.ItemData i in m_inventory)
            if (i.m_shared.m_name == name) n += i.m_stack;
        return n;
    }

    public void RemoveItem(string name, int amount)
    {
        for (int k = m_inventory.Count - 1; k >= 0 && amount > 0; k--)
        {
            ItemDrop.ItemData i = m_inventory[k];
            if (i.m_shared.m_name != name) continue;
            int take = Mathf.Min(i.m_stack, amount);
            i.m_stack -= take;
            amount -= take;
            if (i.m_stack <= 0) m_inventory.RemoveAt(k);
        }
        Changed();
    }

    public float GetTotalWeight()
    {
        float w = 0f;
        foreach (ItemDrop.ItemData i in m_inventory) w += i.GetWeight();
        return w;
    }

    private void Changed()
    {
        if (m_onChanged != null) m_onChanged();
    }
}
