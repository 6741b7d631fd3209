/*
 * Keeps a tamed worker's per-resource item counts in a local dictionary and mirrors them into the
 * creature's networked ZDO, with one integer key per known resource plus a version counter. Each
 * public read or write first calls SyncFromNetwork, which reloads the dictionary when the ZDO's
 * owner or version differs from the last values seen. Changes are made to the dictionary and then
 * passed to SaveInventory, which writes only on the owning peer and bumps the version.
 * TransferResourceToChest and DropAllItems turn counts into real item stacks through ObjectDB
 * prefabs before removing them.
 */
namespace GreydwarfWorkers;

using System.Collections.Generic;
using UnityEngine;

public class WorkerInventory : MonoBehaviour
{
    private Tameable m_tameable;
    /// <summary>
    /// Version last loaded or written; -1 until the first sync.
    /// </summary>
    private int m_lastKnownInventoryVersion = -1;

    private long m_lastKnownOwnerId = 0;

    /// <summary>
    /// While false, SyncFromNetwork always reloads and ignores the owner and version comparisons.
    /// </summary>
    private bool m_networkStateInitialized = false;

    private ZNetView m_nview;

    /// <summary>
    /// Counts keyed by the item token, such as "$item_wood"; zero counts are not kept, since
    /// LoadInventory skips non-positive values and RemoveItem deletes keys that reach zero.
    /// </summary>
    private readonly Dictionary<string, int> m_items = new();

    public int CapacityPerResource => GreydwarfWorkersConfig.EffectiveDefaultResourceCapacity;

    private void Start()
    {
        m_nview = GetComponent<ZNetView>();
        m_tameable = GetComponent<Tameable>();

        // Untamed creatures never load; SyncFromNetwork also returns early for them, so every read
        // sees an empty cache.
        if (m_tameable == null || !m_tameable.IsTamed())
        {
            return;
        }

        SyncFromNetwork(true);
    }

    private void SyncFromNetwork(bool force)
    {
        if (m_tameable == null || !m_tameable.IsTamed())
        {
            return;
        }

        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }

        var zdo = m_nview.GetZDO();

        if (zdo == null)
        {
            return;
        }

        var currentOwnerId = zdo.GetOwner();
        var currentInventoryVersion = zdo.GetInt(InventoryVersionZdoKey, 0);

        // Both comparisons only count after a first load, because the -1 version and 0 owner
        // defaults mean nothing before then.
        var ownerChanged = m_networkStateInitialized && currentOwnerId != m_lastKnownOwnerId;
        var inventoryChanged = m_networkStateInitialized && currentInventoryVersion != m_lastKnownInventoryVersion;

        // For example, if another peer saved version 4 while this one last saw 3, the cache is
        // replaced from the ZDO; an owner change also reloads, so a peer taking over starts from
        // the stored counts.
        if (force || !m_networkStateInitialized || ownerChanged || inventoryChanged)
        {
            LoadInventory();

            m_lastKnownOwnerId = currentOwnerId;
            m_lastKnownInventoryVersion = currentInventoryVersion;
            m_networkStateInitialized = true;
        }
    }

    private string GetInventoryZdoKey(string itemName)
    {
        return $"{InventoryZdoPrefix}{itemName}";
    }

    private void SaveInventory()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }

        var zdo = m_nview.GetZDO();

        if (zdo == null)
        {
            return;
        }

        // Every known resource key is written, zeros included, so a removed item overwrites its
        // old stored count; names outside ItemPrefabNames are not written. GetAmount syncs here
        // without discarding the pending change, because each caller has just synced and the
        // version and owner still match.
        foreach (var itemName in ItemPrefabNames.Keys)
        {
            var amount = GetAmount(itemName);
            zdo.Set(GetInventoryZdoKey(itemName), amount);
        }

        var currentVersion = zdo.GetInt(InventoryVersionZdoKey, 0);
        // Bumping the version is what makes other peers' SyncFromNetwork reload.
        zdo.Set(InventoryVersionZdoKey, currentVersion + 1);

        // Track the version we just wrote so we don't immediately reload our own change.
        m_lastKnownInventoryVersion = currentVersion + 1;
    }

    private void LoadInventory()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }

        var zdo = m_nview.GetZDO();

        if (zdo == null)
        {
            return;
        }

        // Cleared first so items whose stored count is now zero drop out of the cache.
        m_items.Clear();

        foreach (var itemName in ItemPrefabNames.Keys)
        {
            var amount = zdo.GetInt(GetInventoryZdoKey(itemName), 0);

            if (amount <= 0)
            {
                continue;
            }

            m_items[itemName] = amount;
        }
    }

    public bool AddItem(string itemName, int amount = 1)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return false;
        }

        // Syncing before the capacity check makes it use current network counts.
        SyncFromNetwork(false);

        if (amount <= 0)
        {
            return false;
        }

        var currentAmount = GetAmount(itemName);

        // All or nothing: with 45 wood held and a capacity of 50, adding 10 fails and nothing is
        // added.
        if (currentAmount + amount > GetCapacity(itemName))
        {
            return false;
        }

        m_items[itemName] = currentAmount + amount;
        SaveInventory();

        return true;
    }

    public int GetAmount(string itemName)
    {
        SyncFromNetwork(false);

        if (m_items.TryGetValue(itemName, out var amount))
        {
            return amount;
        }

        return 0;
    }

    public bool TryGetAnyItem(List<string> itemNames, out string itemName)
    {
        itemName = null;

        if (itemNames == null)
        {
            return false;
        }

        SyncFromNetwork(false);

        for (var i = 0; i < itemNames.Count; i++)
        {
            var candidateItemName = itemNames[i];

            // The first name in list order with a positive count wins, so the caller's list order
            // sets priority.
            if (!m_items.TryGetValue(candidateItemName, out var amount))
            {
                continue;
            }

            if (amount <= 0)
            {
                continue;
            }

            itemName = candidateItemName;
            return true;
        }

        return false;
    }

    public int GetCapacity(string itemName)
    {
        // Only these four tokens have their own limits; every other resource uses the shared
        // default capacity.
        return itemName switch
        {
            "$item_wood"     => GreydwarfWorkersConfig.EffectiveWoodCapacity,
            "$item_stone"    => GreydwarfWorkersConfig.EffectiveStoneCapacity,
            "$item_coal"     => GreydwarfWorkersConfig.EffectiveCoalCapacity,
            "$item_iron"     => GreydwarfWorkersConfig.EffectiveIronCapacity,
            _                => CapacityPerResource,
        };
    }

    public bool RemoveItem(string itemName, int amount)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return false;
        }

        SyncFromNetwork(false);

        if (amount <= 0)
        {
            return false;
        }

        var currentAmount = GetAmount(itemName);

        // Asking for more than is held changes nothing and returns false.
        if (currentAmount < amount)
        {
            return false;
        }

        currentAmount -= amount;

        if (currentAmount == 0)
        {
            m_items.Remove(itemName);
        }
        else
        {
            m_items[itemName] = currentAmount;
        }

        SaveInventory();

        return true;
    }

    public bool IsFull(string itemName)
    {
        return GetAmount(itemName) >= GetCapacity(itemName);
    }

    public bool IsEmpty()
    {
        SyncFromNetwork(false);

        return m_items.Count == 0;
    }

    public void Clear()
    {
        // SaveInventory writes only on the owner. Syncing first keeps it from reloading stale items
        // before it writes.
        SyncFromNetwork(false);
        m_items.Clear();
        SaveInventory();
    }

    public int GetTotalItemCount()
    {
        SyncFromNetwork(false);

        var total = 0;

        foreach (var amount in m_items.Values)
        {
            total += amount;
        }

        return total;
    }

    public Dictionary<string, int> GetAllItems()
    {
        SyncFromNetwork(false);

        // A copy is returned, so callers cannot change the cache without going through
        // SaveInventory.
        return new Dictionary<string, int>(m_items);
    }

    public bool TryCreateItemData(string itemName, int amount, out ItemDrop.ItemData itemData)
    {
        itemData = null;

        if (amount <= 0 || ObjectDB.instance == null)
        {
            return false;
        }

        // Names without a prefab mapping cannot become items.
        if (!ItemPrefabNames.TryGetValue(itemName, out var prefabName))
        {
            return false;
        }

        var itemPrefab = ObjectDB.instance.GetItemPrefab(prefabName);

        if (itemPrefab == null)
        {
            Debug.LogWarning($"[Greydwarf Workers] Could not find item prefab '{prefabName}'.");
            return false;
        }

        var itemDrop = itemPrefab.GetComponent<ItemDrop>();

        if (itemDrop == null)
        {
            Debug.LogWarning($"[Greydwarf Workers] Prefab '{prefabName}' has no ItemDrop.");
            return false;
        }

        // The prefab's item data is cloned so the stack size and world level set below don't alter
        // the prefab's own template.
        itemData = itemDrop.m_itemData.Clone();
        itemData.m_dropPrefab = itemPrefab;
        itemData.m_stack = amount;
        itemData.m_worldLevel = (byte)Game.m_worldLevel;

        return true;
    }

    /// <summary>
    /// Transfers as much of one gathered resource type as the chest can accept.
    /// Returns the actual amount moved.
    /// </summary>
    public int TransferResourceToChest(Container chest, string itemName)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return 0;
        }

        SyncFromNetwork(false);

        if (chest == null)
        {
            return 0;
        }

        var chestInventory = chest.GetInventory();

        if (chestInventory == null)
        {
            return 0;
        }

        var requestedAmount = GetAmount(itemName);

        if (requestedAmount <= 0)
        {
            return 0;
        }

        if (!TryCreateItemData(itemName, requestedAmount, out var itemData))
        {
            return 0;
        }

        // A throwaway inventory holds the whole stack so the game's MoveItemToThis decides how
        // much fits in the chest; the drop in the probe's count afterwards is what actually moved.
        var probeInventory = new Inventory(true);

        // If the probe cannot hold the stack, nothing is moved.
        if (!probeInventory.AddItem(itemData))
        {
            return 0;
        }

        var originalItemCount = probeInventory.NrOfItemsIncludingStacks();

        // Move the items into the chest as much as possible.
        var itemsToMove = new List<ItemDrop.ItemData>(probeInventory.GetAllItems());

        foreach (var item in itemsToMove)
        {
            chestInventory.MoveItemToThis(probeInventory, item);
        }

        var remainingProbeItems = probeInventory.NrOfItemsIncludingStacks();
        // For example, 30 stone probed, 20 accepted by the chest and 10 left in the probe gives
        // 20, which is removed from the worker and returned.
        var movedAmount = originalItemCount - remainingProbeItems;

        if (movedAmount > 0)
        {
            // RemoveItem checks ownership again and saves the new count.
            RemoveItem(itemName, movedAmount);
        }

        return movedAmount;
    }

    public void DropAllItems()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }

        SyncFromNetwork(false);

        if (ObjectDB.instance == null)
        {
            Debug.LogWarning("[Greydwarf Workers] ObjectDB is not available.");
            return;
        }

        // Stacks spawn half a unit above the worker.
        var dropPosition = transform.position + Vector3.up * 0.5f;

        // A snapshot is iterated, and the cache is cleared only after the loop.
        var itemsToDrop = new Dictionary<string, int>(m_items);

        foreach (var entry in itemsToDrop)
        {
            if (entry.Value <= 0)
            {
                continue;
            }

            if (!ItemPrefabNames.TryGetValue(entry.Key, out var prefabName))
            {
                Debug.LogWarning($"[Greydwarf Workers] No prefab mapping found for {entry.Key}.");
                continue;
            }

            var itemPrefab = ObjectDB.instance.GetItemPrefab(prefabName);

            if (itemPrefab == null)
            {
                Debug.LogWarning($"[Greydwarf Workers] Could not find item prefab '{prefabName}' for {entry.Key}.");
                continue;
            }

            var itemDrop = itemPrefab.GetComponent<ItemDrop>();

            if (itemDrop == null)
            {
                Debug.LogWarning($"[Greydwarf Workers] Prefab '{prefabName}' has no ItemDrop component.");
                continue;
            }

            var itemData = itemDrop.m_itemData.Clone();
            itemData.m_dropPrefab = itemPrefab;
            itemData.m_stack = entry.Value;

            var spawnedItem = ItemDrop.DropItem(
                itemData,
                entry.Value,
                dropPosition,
                Quaternion.identity
            );

            // Failed spawns are logged and skipped, but the clear below still discards their
            // counts.
            if (spawnedItem == null)
            {
                Debug.LogWarning($"[Greydwarf Workers] Failed to spawn '{prefabName}'.");
                continue;
            }

            var body = spawnedItem.GetComponent<Rigidbody>();

            if (body != null)
            {
                // An upward toss of about 2 units per second, with up to 0.4 of random spread,
                // scatters the stacks.
                body.linearVelocity = (Vector3.up + Random.insideUnitSphere * 0.2f) * 2f;
            }
        }

        m_items.Clear();
        SaveInventory();
    }

    /// <summary>
    /// Maps item tokens to ObjectDB prefab names; its keys also set which resources are saved to
    /// and loaded from the ZDO.
    /// </summary>
    private static readonly Dictionary<string, string> ItemPrefabNames = new()
    {
        { "$item_wood",      "Wood" },
        { "$item_stone",     "Stone" },
        { "$item_coal",      "Coal" },
        { "$item_iron",      "Iron" },
        { "$item_copperore",    "CopperOre" },
        { "$item_tinore",       "TinOre" },
        { "$item_ironscrap",    "IronScrap" },
        { "$item_silverore",    "SilverOre" },
        { "$item_resin",        "Resin" },
        { "$item_greydwarf_eye","GreydwarfEye" },
        { "$item_guck",         "Guck" },
        { "$item_finewood",     "FineWood" },
        { "$item_roundlog",     "RoundLog" },
        { "$item_copper",       "Copper" },
        { "$item_tin",          "Tin" },
        { "$item_silver",       "Silver" },
        { "$item_blackmetal",   "BlackMetal" },
    };

    /// <summary>
    /// Each count's ZDO key is this prefix plus the token, such as
    /// "GreydwarfWorkers_Inventory_$item_wood".
    /// </summary>
    private const string InventoryZdoPrefix = "GreydwarfWorkers_Inventory_";
    private const string InventoryVersionZdoKey = "GreydwarfWorkers_InventoryVersion";
}
