// Stand-in for the game's items and work targets (ItemDrop, Inventory, Container, Smelter, Switch,
// Fireplace, WearNTear, Piece, PieceTable, EffectList, Plant, Pickable, Heightmap, ObjectDB),
// written only from what the plugin calls. Plain state kept in fields and ZDOs; nothing burns,
// smelts, grows or decays on its own.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    /// <summary>
    /// Takes one unit off this world drop and removes the drop with its last unit. A peer that
    /// does not own the drop only claims it and gets false; it may try again next frame.
    /// </summary>
    public bool RemoveOne()
    {
        ZNetView nview = GetComponent<ZNetView>();
        if (nview != null && nview.IsValid() && !nview.IsOwner())
        {
            nview.ClaimOwnership();
            return false;
        }

        if (m_itemData == null || m_itemData.m_stack <= 0)
        {
            return false;
        }

        m_itemData.m_stack--;
        if (m_itemData.m_stack <= 0)
        {
            if (nview != null)
            {
                nview.Destroy();
            }
            else
            {
                UnityEngine.Object.Destroy(gameObject);
            }
        }

        return true;
    }

    /// <summary>
    /// Spawns a world drop of the item's drop prefab holding amount units; null when the item has
    /// no usable drop prefab.
    /// </summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || amount <= 0)
        {
            return null;
        }

        GameObject prefab = item.m_dropPrefab;
        if (prefab == null || prefab.GetComponent<ItemDrop>() == null)
        {
            return null;
        }

        GameObject instance = UnityEngine.Object.Instantiate(prefab, position, rotation);
        ItemDrop drop = instance.GetComponent<ItemDrop>();
        if (drop == null)
        {
            UnityEngine.Object.Destroy(instance);
            return null;
        }

        ItemData data = item.Clone();
        data.m_stack = amount;
        data.m_dropPrefab = prefab;
        drop.m_itemData = data;
        return drop;
    }

    /// <summary>
    /// Stand-in: an item prefab (out of the scene) as the game registers them: ZNetView,
    /// Rigidbody, Collider and ItemDrop on layer "item", its drop prefab being itself.
    /// </summary>
    public static GameObject CreateItemPrefab(string prefabName, string sharedName, int maxStackSize = 50)
    {
        GameObject prefab = Engine.NewPrefab(prefabName);
        prefab.layer = LayerMask.NameToLayer("item");
        prefab.AddComponent<ZNetView>();
        prefab.AddComponent<Rigidbody>();
        prefab.AddComponent<Collider>();
        ItemDrop itemDrop = prefab.AddComponent<ItemDrop>();
        itemDrop.m_itemData.m_shared.m_name = sharedName;
        itemDrop.m_itemData.m_shared.m_maxStackSize = maxStackSize;
        itemDrop.m_itemData.m_dropPrefab = prefab;
        return prefab;
    }

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public GameObject m_dropPrefab;
        public int m_worldLevel;

        /// <summary>
        /// A copy with its own stack count; the shared data stays shared.
        /// </summary>
        public ItemData Clone()
        {
            return (ItemData)MemberwiseClone();
        }

        /// <summary>
        /// Data every copy of one item kind shares by reference (not serialized, so not copied).
        /// </summary>
        public class SharedData
        {
            public string m_name;
            public int m_maxStackSize = 50;
            public Sprite[] m_icons = new Sprite[0];
            public PieceTable m_buildPieces;
        }
    }
}

/// <summary>
/// Stacks of items in a fixed number of slots. Items are told apart by their shared name.
/// </summary>
public class Inventory
{
    private const int StagingSlots = 64;

    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_slots;

    /// <summary>
    /// A roomy inventory (64 slots), as used for staging.
    /// </summary>
    public Inventory(bool staging) : this(StagingSlots)
    {
    }

    /// <summary>
    /// Stand-in: an inventory with this many slots, for chests and creatures.
    /// </summary>
    public Inventory(int slots)
    {
        m_slots = Math.Max(0, slots);
    }

    /// <summary>
    /// Adds the whole item, topping up stacks of the same kind before filling empty slots. Adds
    /// nothing and returns false when it does not all fit.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null || item.m_stack <= 0)
        {
            return false;
        }

        if (!CanAddItem(item, item.m_stack))
        {
            return false;
        }

        AddUnits(item, item.m_stack);
        return true;
    }

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared != null && item.m_shared.m_name == name)
            {
                return item;
            }
        }

        return null;
    }

    /// <summary>
    /// Takes amount units from this very stack; the stack goes at 0. False when the stack is not
    /// here or holds fewer.
    /// </summary>
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        int index = IndexOf(item);
        if (index < 0 || amount <= 0 || item.m_stack < amount)
        {
            return false;
        }

        item.m_stack -= amount;
        if (item.m_stack <= 0)
        {
            m_inventory.RemoveAt(index);
        }

        return true;
    }

    public bool ContainsItemByName(string name)
    {
        return GetItem(name) != null;
    }

    /// <summary>
    /// Whether stack units (item.m_stack when negative) of the item's kind fit.
    /// </summary>
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (item == null || item.m_shared == null)
        {
            return false;
        }

        if (stack < 0)
        {
            stack = item.m_stack;
        }

        return FreeRoomFor(item) >= stack;
    }

    public int NrOfItemsIncludingStacks()
    {
        int total = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            total += item.m_stack;
        }

        return total;
    }

    /// <summary>
    /// The stacks themselves (the live list).
    /// </summary>
    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    /// <summary>
    /// Moves as much of the stack as fits here out of fromInventory. True when anything moved.
    /// </summary>
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (fromInventory == null || ReferenceEquals(fromInventory, this) || item == null || item.m_shared == null)
        {
            return false;
        }

        if (fromInventory.IndexOf(item) < 0)
        {
            return false;
        }

        long room = FreeRoomFor(item);
        int moved = (int)Math.Min(item.m_stack, room);
        if (moved <= 0)
        {
            return false;
        }

        AddUnits(item, moved);
        fromInventory.RemoveItem(item, moved);
        return true;
    }

    /// <summary>
    /// Takes one unit of the item from a user: from that stack when it is here, else from the
    /// first stack of its kind. False when none is held.
    /// </summary>
    internal bool RemoveOneOf(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null)
        {
            return false;
        }

        ItemDrop.ItemData stack = IndexOf(item) >= 0 ? item : GetItem(item.m_shared.m_name);
        return stack != null && RemoveItem(stack, 1);
    }

    private static int MaxStack(ItemDrop.ItemData item)
    {
        return item.m_shared.m_maxStackSize > 0 ? item.m_shared.m_maxStackSize : 1;
    }

    private static bool SameKind(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        return a.m_shared != null && b.m_shared != null && a.m_shared.m_name == b.m_shared.m_name;
    }

    private long FreeRoomFor(ItemDrop.ItemData item)
    {
        int maxStack = MaxStack(item);
        long room = 0;
        foreach (ItemDrop.ItemData stack in m_inventory)
        {
            if (SameKind(stack, item) && stack.m_stack < maxStack)
            {
                room += maxStack - stack.m_stack;
            }
        }

        room += (long)(m_slots - m_inventory.Count) * maxStack;
        return room;
    }

    // Assumes the room was checked: tops up stacks of the kind, then opens new stacks.
    private void AddUnits(ItemDrop.ItemData item, int amount)
    {
        int maxStack = MaxStack(item);
        foreach (ItemDrop.ItemData stack in m_inventory)
        {
            if (amount <= 0)
            {
                return;
            }

            if (SameKind(stack, item) && stack.m_stack < maxStack)
            {
                int added = Math.Min(maxStack - stack.m_stack, amount);
                stack.m_stack += added;
                amount -= added;
            }
        }

        while (amount > 0 && m_inventory.Count < m_slots)
        {
            ItemDrop.ItemData stack = item.Clone();
            stack.m_stack = Math.Min(maxStack, amount);
            m_inventory.Add(stack);
            amount -= stack.m_stack;
        }
    }

    private int IndexOf(ItemDrop.ItemData item)
    {
        for (int i = 0; i < m_inventory.Count; i++)
        {
            if (ReferenceEquals(m_inventory[i], item))
            {
                return i;
            }
        }

        return -1;
    }
}

public class Container : MonoBehaviour
{
    public int m_width = 8;
    public int m_height = 4;

    /// <summary>
    /// Stand-in: a player has the chest open.
    /// </summary>
    public bool m_inUse;

    private Inventory m_inventory;

    /// <summary>
    /// The chest's inventory, m_width * m_height slots (sized when first asked for).
    /// </summary>
    public Inventory GetInventory()
    {
        if (m_inventory == null)
        {
            m_inventory = new Inventory(m_width * m_height);
        }

        return m_inventory;
    }

    public bool IsInUse()
    {
        return m_inUse;
    }
}

/// <summary>
/// A smelter or, named "charcoal_kiln", a kiln. Fuel (float) and the ore queue length (int) live
/// in its ZDO; nothing is smelted here.
/// </summary>
public class Smelter : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Switch m_addWoodSwitch;
    public Switch m_addOreSwitch;
    public ItemDrop m_fuelItem;
    public float m_maxFuel = 10f;
    public int m_maxOre = 10;

    /// <summary>
    /// Stand-in: gives the smelter its fuel and/or ore input switch (on its own object).
    /// </summary>
    public void AddSwitches(bool fuel, bool ore)
    {
        if (fuel && m_addWoodSwitch == null)
        {
            m_addWoodSwitch = gameObject.AddComponent<Switch>();
        }

        if (ore && m_addOreSwitch == null)
        {
            m_addOreSwitch = gameObject.AddComponent<Switch>();
        }
    }

    internal bool AddFuel(Humanoid user, ItemDrop.ItemData item)
    {
        if (user == null || item == null || item.m_shared == null)
        {
            return false;
        }

        if (m_fuelItem == null || m_fuelItem.m_itemData == null || m_fuelItem.m_itemData.m_shared == null
            || m_fuelItem.m_itemData.m_shared.m_name != item.m_shared.m_name)
        {
            return false;
        }

        ZDO zdo = GetValidZDO();
        if (zdo == null)
        {
            return false;
        }

        float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
        if (fuel + 1f > m_maxFuel)
        {
            return false;
        }

        Inventory inventory = user.GetInventory();
        if (inventory == null || !inventory.RemoveOneOf(item))
        {
            return false;
        }

        zdo.Set(ZDOVars.s_fuel, fuel + 1f);
        return true;
    }

    internal bool AddOre(Humanoid user, ItemDrop.ItemData item)
    {
        if (user == null || item == null || item.m_shared == null || !IsConvertible(item))
        {
            return false;
        }

        ZDO zdo = GetValidZDO();
        if (zdo == null)
        {
            return false;
        }

        int queued = zdo.GetInt(ZDOVars.s_queued, 0);
        if (queued >= m_maxOre)
        {
            return false;
        }

        Inventory inventory = user.GetInventory();
        if (inventory == null || !inventory.RemoveOneOf(item))
        {
            return false;
        }

        zdo.Set(ZDOVars.s_queued, queued + 1);
        return true;
    }

    private bool IsConvertible(ItemDrop.ItemData item)
    {
        if (m_conversion == null)
        {
            return false;
        }

        foreach (ItemConversion conversion in m_conversion)
        {
            if (conversion == null || conversion.m_from == null)
            {
                continue;
            }

            ItemDrop.ItemData from = conversion.m_from.m_itemData;
            if (from != null && from.m_shared != null && from.m_shared.m_name == item.m_shared.m_name)
            {
                return true;
            }

            if (item.m_dropPrefab != null && item.m_dropPrefab.name == conversion.m_from.gameObject.name)
            {
                return true;
            }
        }

        return false;
    }

    private ZDO GetValidZDO()
    {
        ZNetView nview = GetComponent<ZNetView>();
        return nview != null && nview.IsValid() ? nview.GetZDO() : null;
    }

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }
}

/// <summary>
/// An input of the smelter on the same object: its fuel switch (m_addWoodSwitch) or its ore switch
/// (m_addOreSwitch).
/// </summary>
public class Switch : MonoBehaviour
{
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        Smelter smelter = GetComponent<Smelter>();
        if (smelter == null)
        {
            return false;
        }

        if (smelter.m_addWoodSwitch == this)
        {
            return smelter.AddFuel(user, item);
        }

        if (smelter.m_addOreSwitch == this)
        {
            return smelter.AddOre(user, item);
        }

        return false;
    }
}

/// <summary>
/// A fire whose fuel (float) lives in its ZDO; it does not burn down here.
/// </summary>
public class Fireplace : MonoBehaviour
{
    public bool m_canRefill = true;
    public bool m_infiniteFuel;
    public ItemDrop m_fuelItem;
    public float m_maxFuel = 10f;

    /// <summary>
    /// Adds one unit of the fuel item from the user's inventory while the fire is not full
    /// (fuel rounded up below m_maxFuel).
    /// </summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (user == null || item == null || item.m_shared == null || !m_canRefill || m_infiniteFuel)
        {
            return false;
        }

        if (m_fuelItem == null || m_fuelItem.m_itemData == null || m_fuelItem.m_itemData.m_shared == null
            || m_fuelItem.m_itemData.m_shared.m_name != item.m_shared.m_name)
        {
            return false;
        }

        ZNetView nview = GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid())
        {
            return false;
        }

        ZDO zdo = nview.GetZDO();
        float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
        if (Mathf.CeilToInt(fuel) >= m_maxFuel)
        {
            return false;
        }

        Inventory inventory = user.GetInventory();
        if (inventory == null || !inventory.RemoveOneOf(item))
        {
            return false;
        }

        zdo.Set(ZDOVars.s_fuel, Math.Min(fuel + 1f, m_maxFuel));
        return true;
    }
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;

    /// <summary>
    /// Stand-in: the piece's current health; negative means untouched (full, m_health).
    /// </summary>
    public float m_currentHealth = -1f;

    public float GetHealthPercentage()
    {
        if (m_health <= 0f)
        {
            return 0f;
        }

        float percentage = CurrentHealth() / m_health;
        return percentage < 0f ? 0f : percentage > 1f ? 1f : percentage;
    }

    /// <summary>
    /// Restores full health; false when there was nothing to repair.
    /// </summary>
    public bool Repair()
    {
        if (CurrentHealth() >= m_health)
        {
            return false;
        }

        m_currentHealth = m_health;
        return true;
    }

    private float CurrentHealth()
    {
        return m_currentHealth < 0f ? m_health : m_currentHealth;
    }
}

public class Piece : MonoBehaviour
{
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();

    /// <summary>
    /// Stand-in: a player built this piece.
    /// </summary>
    public bool m_placedByPlayer;

    public bool IsPlacedByPlayer()
    {
        return m_placedByPlayer;
    }

    /// <summary>
    /// Appends the live, active pieces within the radius of the point.
    /// </summary>
    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
        {
            if (Vector3.Distance(p, piece.transform.position) <= radius)
            {
                pieces.Add(piece);
            }
        }
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

/// <summary>
/// Effects play nothing here (no renderer).
/// </summary>
[Serializable]
public class EffectList
{
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID id = default)
    {
        return new GameObject[0];
    }
}

/// <summary>
/// A seedling. It does not grow by itself; a host grows it with Grow.
/// </summary>
public class Plant : MonoBehaviour
{
    public string m_name;
    public bool m_needCultivatedGround;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_growRadius = 0.5f;

    public string GetHoverName()
    {
        return m_name;
    }

    // Room to grow: no other live plant stands closer than m_growRadius on the ground plane.
    private bool HaveGrowSpace()
    {
        Vector3 position = transform.position;
        foreach (Plant other in UnityEngine.Object.FindObjectsByType<Plant>(FindObjectsSortMode.None))
        {
            if (ReferenceEquals(other, this))
            {
                continue;
            }

            float dx = other.transform.position.x - position.x;
            float dz = other.transform.position.z - position.z;
            if (dx * dx + dz * dz < m_growRadius * m_growRadius)
            {
                return false;
            }
        }

        return true;
    }
}

/// <summary>
/// A ripe crop: picking it drops its item next to it and uses the crop up.
/// </summary>
public class Pickable : MonoBehaviour
{
    private const string PickedKey = "picked";

    public bool m_harvestable = true;
    public GameObject m_itemPrefab;
    public int m_amount = 1;

    /// <summary>
    /// Stand-in: already picked.
    /// </summary>
    public bool m_picked;

    public bool CanBePicked()
    {
        if (m_picked)
        {
            return false;
        }

        ZNetView nview = GetComponent<ZNetView>();
        return nview == null || !nview.IsValid() || nview.GetZDO().GetInt(PickedKey, 0) == 0;
    }

    /// <summary>
    /// Drops m_amount of m_itemPrefab's item next to the crop, then removes the crop through its
    /// ZNetView. False when it cannot be picked or nothing could be dropped.
    /// </summary>
    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (!CanBePicked() || m_itemPrefab == null)
        {
            return false;
        }

        ItemDrop prefabDrop = m_itemPrefab.GetComponent<ItemDrop>();
        if (prefabDrop == null || prefabDrop.m_itemData == null)
        {
            return false;
        }

        ItemDrop.ItemData item = prefabDrop.m_itemData.Clone();
        item.m_dropPrefab = m_itemPrefab;
        item.m_stack = m_amount;
        ItemDrop drop = ItemDrop.DropItem(item, m_amount, transform.position + Vector3.up * 0.2f, Quaternion.identity);
        if (drop == null)
        {
            return false;
        }

        m_picked = true;
        ZNetView nview = GetComponent<ZNetView>();
        if (nview != null && nview.IsValid())
        {
            nview.GetZDO().Set(PickedKey, 1);
        }

        if (nview != null)
        {
            nview.Destroy();
        }
        else
        {
            UnityEngine.Object.Destroy(gameObject);
        }

        return true;
    }
}

/// <summary>
/// A square terrain tile of m_width cells of m_scale metres, centred on its transform, with
/// (m_width + 1)^2 vertices on flat ground. Each vertex has a paint-mask colour
/// whose green channel above 0.5 marks cultivated ground.
/// </summary>
public class Heightmap : MonoBehaviour
{
    public int m_width = 32;
    public float m_scale = 1f;

    private Color[] m_paintMask;
    private Texture2D m_paintMaskTexture;

    private int VertexCount => m_width >= 0 ? m_width + 1 : 0;

    /// <summary>
    /// The first live tile whose square contains the point, or null.
    /// </summary>
    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap heightmap in UnityEngine.Object.FindObjectsByType<Heightmap>(FindObjectsSortMode.None))
        {
            if (heightmap.IsPointInside(point))
            {
                return heightmap;
            }
        }

        return null;
    }

    /// <summary>
    /// Inside the tile's square (x, z), shrunk by radius on every side.
    /// </summary>
    public bool IsPointInside(Vector3 point, float radius = 0f)
    {
        Vector3 center = transform.position;
        float half = m_width * m_scale * 0.5f - radius;
        return Math.Abs(point.x - center.x) <= half && Math.Abs(point.z - center.z) <= half;
    }

    /// <summary>
    /// The vertex nearest the point: world = centre + (vertex - width / 2) * scale.
    /// </summary>
    public void WorldToVertexMask(Vector3 p, out int x, out int y)
    {
        Vector3 center = transform.position;
        x = Mathf.FloorToInt((p.x - center.x) / m_scale + m_width / 2f + 0.5f);
        y = Mathf.FloorToInt((p.z - center.z) / m_scale + m_width / 2f + 0.5f);
    }

    public Texture2D GetPaintMask()
    {
        int size = VertexCount;
        if (m_paintMaskTexture == null || m_paintMaskTexture.width != size)
        {
            m_paintMaskTexture = new Texture2D(size, size);
        }

        return m_paintMaskTexture;
    }

    /// <summary>
    /// The vertex's paint colour; outside the grid it is clear (not cultivated).
    /// </summary>
    public Color GetPaintMask(int x, int y)
    {
        if (!InGrid(x, y))
        {
            return default(Color);
        }

        EnsureGrid();
        return m_paintMask[y * VertexCount + x];
    }

    /// <summary>
    /// The ground is flat: every vertex stands at the tile's height.
    /// </summary>
    public float GetHeight(int x, int z)
    {
        return 0f;
    }

    public bool IsCultivated(Vector3 p)
    {
        WorldToVertexMask(p, out int x, out int y);
        return GetPaintMask(x, y).g > 0.5f;
    }

    /// <summary>
    /// Stand-in: cultivates every vertex within halfSize of the point on x and z.
    /// </summary>
    public void Cultivate(Vector3 worldPos, float halfSize)
    {
        Vector3 center = transform.position;
        const float epsilon = 0.0001f;
        int minX = Mathf.CeilToInt((worldPos.x - halfSize - center.x) / m_scale + m_width / 2f - epsilon);
        int maxX = Mathf.FloorToInt((worldPos.x + halfSize - center.x) / m_scale + m_width / 2f + epsilon);
        int minY = Mathf.CeilToInt((worldPos.z - halfSize - center.z) / m_scale + m_width / 2f - epsilon);
        int maxY = Mathf.FloorToInt((worldPos.z + halfSize - center.z) / m_scale + m_width / 2f + epsilon);
        for (int y = minY; y <= maxY; y++)
        {
            for (int x = minX; x <= maxX; x++)
            {
                SetPaint(x, y, true);
            }
        }
    }

    /// <summary>
    /// Stand-in: marks one vertex cultivated (green 1) or not (green 0); outside the grid it is
    /// ignored.
    /// </summary>
    public void SetPaint(int x, int y, bool cultivated)
    {
        if (!InGrid(x, y))
        {
            return;
        }

        EnsureGrid();
        m_paintMask[y * VertexCount + x] = cultivated ? new Color(0f, 1f, 0f, 1f) : default(Color);
    }

    private bool InGrid(int x, int y)
    {
        return x >= 0 && y >= 0 && x < VertexCount && y < VertexCount;
    }

    // Made when first used and remade (cleared) if m_width changed since.
    private void EnsureGrid()
    {
        int count = VertexCount * VertexCount;
        if (m_paintMask == null || m_paintMask.Length != count)
        {
            m_paintMask = new Color[count];
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }

    /// <summary>
    /// The item prefabs (each with an ItemDrop).
    /// </summary>
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this))
        {
            instance = null;
        }
    }

    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject item in m_items)
        {
            if (item != null && item.name == name)
            {
                return item;
            }
        }

        return null;
    }
}
