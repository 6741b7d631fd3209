/*
 * Keeps a tamed worker's carried resources as a map from item label to count, mirrored into the
 * worker's networked ZDO as one integer per mapped label plus a version counter. Each public query
 * and mutation first calls SyncFromNetwork, which reloads the map whenever the ZDO's owner or
 * saved version differs from what this instance last saw. Mutations proceed only on the ZDO owner
 * and end with SaveInventory, which bumps the version. The static ItemPrefabNames table maps
 * labels to prefab names so items can be moved into chests or dropped on the ground, and crop
 * items from FarmCropCatalog are added to it lazily once ObjectDB exists.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GreydwarfWorkers
{
    /// <summary>
    /// Manages a worker's internal inventory with per-type capacity limits.
    /// Resources are stored here instead of in the player's inventory.
    /// </summary>
    public class WorkerInventory : MonoBehaviour
    {
        private Tameable m_tameable;
        /// <summary>
        /// Network view that supplies the ZDO and the ownership checks that gate every write.
        /// </summary>
        private ZNetView m_nview;

        /// <summary>
        /// Starts at -1 so the first sync always differs from the ZDO's version, which reads as 0
        /// when unset.
        /// </summary>
        private int m_lastKnownInventoryVersion = -1;
        /// <summary>
        /// Owner ID seen at the last reload; a different owner forces a reload in SyncFromNetwork.
        /// </summary>
        private long m_lastKnownOwnerId = 0;
        /// <summary>
        /// False until the first reload, so the owner comparison counts as changed even when the
        /// owner ID happens to equal the default 0.
        /// </summary>
        private bool m_networkStateInitialized = false;

        /// <summary>
        /// In-memory counts keyed by item label; entries are removed at zero and never stored as
        /// zero or less, so Count == 0 means empty.
        /// </summary>
        private readonly Dictionary<string, int> m_items = new Dictionary<string, int>();

        /// <summary>
        /// Each item's count is stored under this prefix followed by its label, for example the
        /// prefix plus $item_wood for wood.
        /// </summary>
        private const string InventoryZdoPrefix = "GreydwarfWorkers_Inventory_";
        /// <summary>
        /// Incremented on every save so other instances can detect a change without comparing every
        /// item key.
        /// </summary>
        private const string InventoryVersionZdoKey = "GreydwarfWorkers_InventoryVersion";

        /// <summary>
        /// Static and shared by all workers, and extended at runtime by
        /// EnsureFarmHarvestItemMappings. Its keys are also the full set of labels saved and
        /// loaded, so counts under any other label stay in memory only.
        /// </summary>
        private static readonly Dictionary<string, string> ItemPrefabNames = new Dictionary<string, string>
        {
            { "$item_wood", "Wood" },
            { "$item_stone", "Stone" },
            { "$item_coal", "Coal" },
            { "$item_iron", "Iron" },
            { "$item_copperore", "CopperOre" },
            { "$item_tinore", "TinOre" },
            { "$item_ironscrap", "IronScrap" },
            { "$item_silverore", "SilverOre" },
            { "$item_resin", "Resin" },
            { "$item_greydwarf_eye", "GreydwarfEye" },
            { "$item_guck", "Guck" },
            { "$item_finewood", "FineWood" },
            { "$item_roundlog", "RoundLog" },
            { "$item_yggdrasilwood", "YggdrasilWood" },
            { "$item_blackwood", "Blackwood" },
            { "$item_frostwood", "Frostwood" },
            { "$item_copper", "Copper" },
            { "$item_tin", "Tin" },
            { "$item_bronze", "Bronze" },
            { "$item_silver", "Silver" },
            { "$item_blackmetal", "BlackMetal" },
            { "$item_flametal", "FlametalNew" },
            { "$item_gold", "Gold" },
            { "$item_blackmetalscrap", "BlackMetalScrap" },
            { "$item_flametalore", "FlametalOre" },
            { "$item_goldore", "GoldOre" },
        };

        /// <summary>
        /// Fallback limit for any label without its own case in GetCapacity.
        /// </summary>
        public int CapacityPerResource => GreydwarfWorkersConfig.EffectiveDefaultResourceCapacity;

        /// <summary>
        /// Crop mappings are registered before loading so crop counts in the ZDO are read; untamed
        /// workers skip loading entirely.
        /// </summary>
        private void Start()
        {
            m_nview = GetComponent<ZNetView>();
            m_tameable = GetComponent<Tameable>();
            EnsureFarmHarvestItemMappings();

            if (m_tameable == null || !m_tameable.IsTamed())
            {
                return;
            }

            // force makes the first load happen regardless of the tracked owner and version.
            SyncFromNetwork(true);
        }

        /// <summary>
        /// Reloads m_items from the ZDO when forced, when the owner differs from the last one seen,
        /// or when the saved version differs; otherwise the map is kept. Untamed workers or a
        /// missing ZDO leave the map as it was.
        /// </summary>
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

            ZDO zdo = m_nview.GetZDO();
            if (zdo == null)
            {
                return;
            }

            long ownerId = zdo.GetOwner();
            int inventoryVersion = zdo.GetInt(InventoryVersionZdoKey, 0);
            bool ownerChanged = !m_networkStateInitialized || ownerId != m_lastKnownOwnerId;
            bool inventoryChanged = inventoryVersion != m_lastKnownInventoryVersion;

            if (force || ownerChanged || inventoryChanged)
            {
                LoadInventory();
                // Recorded only after a reload, so the next call compares against the state just
                // loaded.
                m_lastKnownOwnerId = ownerId;
                m_lastKnownInventoryVersion = inventoryVersion;
                m_networkStateInitialized = true;
            }
        }

        /// <summary>
        /// Registers label-to-prefab entries for each crop's harvest and plant items by reading the
        /// label from the prefab's ItemDrop. Existing labels are never overwritten, so built-in
        /// entries win and repeated calls add nothing. It does nothing before ObjectDB exists,
        /// which is why loading, saving and item creation each call it again.
        /// </summary>
        private static void EnsureFarmHarvestItemMappings()
        {
            if (ObjectDB.instance == null)
            {
                return;
            }

            foreach (FarmCropDefinition crop in FarmCropCatalog.Crops)
            {
                if (crop == null)
                {
                    continue;
                }

                if (!string.IsNullOrEmpty(crop.HarvestItemName))
                {
                    GameObject harvestItemPrefab = ObjectDB.instance.GetItemPrefab(crop.HarvestItemName);
                    if (harvestItemPrefab != null)
                    {
                        ItemDrop itemDrop = harvestItemPrefab.GetComponent<ItemDrop>();
                        if (itemDrop != null && itemDrop.m_itemData != null && itemDrop.m_itemData.m_shared != null)
                        {
                            string itemLabel = itemDrop.m_itemData.m_shared.m_name;
                            if (!string.IsNullOrEmpty(itemLabel) && !ItemPrefabNames.ContainsKey(itemLabel))
                            {
                                ItemPrefabNames.Add(itemLabel, crop.HarvestItemName);
                            }
                        }
                    }
                }

                if (!string.IsNullOrEmpty(crop.PlantItemName))
                {
                    GameObject plantItemPrefab = ObjectDB.instance.GetItemPrefab(crop.PlantItemName);
                    if (plantItemPrefab != null)
                    {
                        ItemDrop itemDrop = plantItemPrefab.GetComponent<ItemDrop>();
                        if (itemDrop != null && itemDrop.m_itemData != null && itemDrop.m_itemData.m_shared != null)
                        {
                            string itemLabel = itemDrop.m_itemData.m_shared.m_name;
                            if (!string.IsNullOrEmpty(itemLabel) && !ItemPrefabNames.ContainsKey(itemLabel))
                            {
                                ItemPrefabNames.Add(itemLabel, crop.PlantItemName);
                            }
                        }
                    }
                }
            }
        }

        private string GetInventoryZdoKey(string itemName)
        {
            return InventoryZdoPrefix + itemName;
        }

        /// <summary>
        /// Saves inventory state to the worker's persistent ZDO.
        /// </summary>
        private void SaveInventory()
        {
            // Refreshing the mapping first gives newly mapped crop labels their own saved key.
            EnsureFarmHarvestItemMappings();

            // Non-owners never write the ZDO, so their in-memory changes are not persisted.
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
            {
                return;
            }

            ZDO zdo = m_nview.GetZDO();
            if (zdo == null)
            {
                return;
            }

            // Every mapped label is written, zeros included, so an item removed from the map
            // overwrites its old saved count with 0.
            foreach (string itemName in ItemPrefabNames.Keys)
            {
                int amount = GetAmount(itemName);
                zdo.Set(GetInventoryZdoKey(itemName), amount);
            }

            // Bumping the version tells other instances to reload on their next sync.
            int nextInventoryVersion = zdo.GetInt(InventoryVersionZdoKey, 0) + 1;
            zdo.Set(InventoryVersionZdoKey, nextInventoryVersion);

            // Storing the new version locally keeps this instance's next sync from treating its
            // own save as a remote change and reloading.
            m_lastKnownInventoryVersion = nextInventoryVersion;
        }

        /// <summary>
        /// Loads inventory state from the worker's persistent ZDO.
        /// </summary>
        private void LoadInventory()
        {
            EnsureFarmHarvestItemMappings();

            if (m_nview == null || !m_nview.IsValid())
            {
                return;
            }

            ZDO zdo = m_nview.GetZDO();
            if (zdo == null)
            {
                return;
            }

            // The map is rebuilt from scratch, and only positive saved counts become entries.
            m_items.Clear();

            foreach (string itemName in ItemPrefabNames.Keys)
            {
                int amount = zdo.GetInt(GetInventoryZdoKey(itemName), 0);
                if (amount > 0)
                {
                    m_items[itemName] = amount;
                }
            }
        }

        /// <summary>
        /// Adds an item to the inventory if capacity allows.
        /// </summary>
        public bool AddItem(string itemName, int amount = 1)
        {
            // Only the ZDO owner may add, so the save that follows can persist the change.
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
            {
                return false;
            }

            SyncFromNetwork(false);

            if (amount <= 0)
            {
                return false;
            }

            int current = GetAmount(itemName);
            // All-or-nothing: with a limit of 50 and 48 held, adding 5 gives 53 and is refused
            // outright rather than partly added.
            if (current + amount > GetCapacity(itemName))
            {
                return false;
            }

            m_items[itemName] = current + amount;
            SaveInventory();
            return true;
        }
        
        /// <summary>
        /// Gets the current amount of an item in inventory.
        /// </summary>
        public int GetAmount(string itemName)
        {
            // Syncs first so every caller sees the latest saved count; labels not held read as 0.
            SyncFromNetwork(false);
            return m_items.TryGetValue(itemName, out int amount) ? amount : 0;
        }
        
        /// <summary>
        /// Tries to find any matching resource from a prioritized item-name list.
        /// </summary>
        public bool TryGetAnyItem(List<string> itemNames, out string itemName)
        {
            itemName = null;

            if (itemNames == null)
            {
                return false;
            }

            SyncFromNetwork(false);

            // Returns the first name in list order with a positive count, so callers set priority
            // by ordering the list.
            for (int i = 0; i < itemNames.Count; i++)
            {
                string candidateItemName = itemNames[i];
                if (m_items.TryGetValue(candidateItemName, out int amount) && amount > 0)
                {
                    itemName = candidateItemName;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Gets current inventory capacity for a specific item type.
        /// </summary>
        public int GetCapacity(string itemName)
        {
            // Wood, stone and coal have their own limits; the listed metal labels, $item_iron
            // included, share the ingot limit; every other label, ores and crops included, uses
            // CapacityPerResource.
            switch (itemName)
            {
                case "$item_wood":
                    return GreydwarfWorkersConfig.EffectiveWoodCapacity;
                case "$item_stone":
                    return GreydwarfWorkersConfig.EffectiveStoneCapacity;
                case "$item_coal":
                    return GreydwarfWorkersConfig.EffectiveCoalCapacity;
                case "$item_copper":
                case "$item_tin":
                case "$item_bronze":
                case "$item_iron":
                case "$item_silver":
                case "$item_blackmetal":
                case "$item_flametal":
                case "$item_gold":
                    return GreydwarfWorkersConfig.EffectiveIngotCapacity;
                default:
                    return CapacityPerResource;
            }
        }
        
        /// <summary>
        /// Removes an item from inventory.
        /// Returns true if successfully removed.
        /// </summary>
        public bool RemoveItem(string itemName, int amount)
        {
            // Same owner rule as AddItem, so a removal is never made only locally.
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
            {
                return false;
            }

            SyncFromNetwork(false);

            if (amount <= 0)
            {
                return false;
            }

            int current = GetAmount(itemName);
            // Partial removal is refused: holding 3 and removing 5 changes nothing.
            if (current < amount)
            {
                return false;
            }

            current -= amount;
            // Dropping the key at zero keeps IsEmpty and TryGetAnyItem from seeing an empty entry.
            if (current == 0)
            {
                m_items.Remove(itemName);
            }
            else
            {
                m_items[itemName] = current;
            }
            SaveInventory();
            return true;
        }
        
        /// <summary>
        /// Checks if an item type has reached its capacity limit.
        /// </summary>
        public bool IsFull(string itemName)
        {
            // Uses >= so a held count above the current limit also reports full.
            return GetAmount(itemName) >= GetCapacity(itemName);
        }
        
        /// <summary>
        /// Checks if inventory is empty.
        /// </summary>
        public bool IsEmpty()
        {
            SyncFromNetwork(false);
            return m_items.Count == 0;
        }
        
        /// <summary>
        /// Clears all items from inventory.
        /// </summary>
        public void Clear()
        {
            // Only the ZDO owner persists this. On a non-owner, the next sync that sees a changed
            // version or owner restores the saved items. Syncing first keeps the save below from
            // reloading stale items before it writes.
            SyncFromNetwork(false);
            m_items.Clear();
            SaveInventory();
        }
        
        /// <summary>
        /// Gets total item count across all types.
        /// </summary>
        public int GetTotalItemCount()
        {
            // Sums counts across all labels, for example 10 wood and 4 stone give 14.
            SyncFromNetwork(false);
            int total = 0;
            foreach (int amount in m_items.Values)
            {
                total += amount;
            }
            return total;
        }
        
        /// <summary>
        /// Gets all items and their quantities.
        /// </summary>
        public Dictionary<string, int> GetAllItems()
        {
            SyncFromNetwork(false);
            // Returns a copy, so callers can iterate or change it without affecting the inventory.
            return new Dictionary<string, int>(m_items);
        }

        /// <summary>
        /// Creates a cloned item payload for transfer into another inventory.
        /// </summary>
        public bool TryCreateItemData(string itemName, int amount, out ItemDrop.ItemData itemData)
        {
            itemData = null;
            // Builds a standalone ItemData for the label without touching the stored count;
            // callers remove the amount themselves once placement succeeds.
            EnsureFarmHarvestItemMappings();

            if (amount <= 0 || ObjectDB.instance == null)
            {
                return false;
            }

            // Labels with no prefab mapping cannot be turned into items and fail without a log.
            if (!ItemPrefabNames.TryGetValue(itemName, out string itemPrefabName))
            {
                return false;
            }

            GameObject itemPrefab = ObjectDB.instance.GetItemPrefab(itemPrefabName);
            if (itemPrefab == null)
            {
                Debug.LogWarning($"[Greydwarf Workers] Could not find item prefab '{itemPrefabName}'.");
                return false;
            }

            ItemDrop itemDrop = itemPrefab.GetComponent<ItemDrop>();
            if (itemDrop == null)
            {
                Debug.LogWarning($"[Greydwarf Workers] Prefab '{itemPrefabName}' has no ItemDrop.");
                return false;
            }

            // The clone carries the requested stack size and the current world level, and
            // m_dropPrefab ties it back to its prefab.
            ItemDrop.ItemData droppedItem = itemDrop.m_itemData.Clone();
            droppedItem.m_dropPrefab = itemPrefab;
            droppedItem.m_stack = amount;
            droppedItem.m_worldLevel = (byte)Game.m_worldLevel;
            itemData = droppedItem;
            return true;
        }

        /// <summary>
        /// Transfers exactly one resource type into the provided chest.
        /// Returns the number of items successfully moved.
        /// </summary>
        public int TransferResourceToChest(Container chest, string itemName)
        {
            // Owner-only, since the transfer ends in RemoveItem, which needs ownership to persist.
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
            {
                return 0;
            }

            SyncFromNetwork(false);

            if (chest == null)
            {
                return 0;
            }

            Inventory chestInventory = chest.GetInventory();
            if (chestInventory == null)
            {
                return 0;
            }

            // The whole held amount is offered; the chest decides how much fits.
            int internalAmount = GetAmount(itemName);
            if (internalAmount <= 0)
            {
                return 0;
            }

            if (!TryCreateItemData(itemName, internalAmount, out ItemDrop.ItemData droppedItem))
            {
                return 0;
            }

            // Staging through a temporary inventory lets the game's MoveItemToThis handle chest
            // placement and stacking, and the before-and-after counts reveal how much was
            // accepted.
            Inventory transferStagingInventory = new Inventory(true);
            if (!transferStagingInventory.AddItem(droppedItem))
            {
                return 0;
            }

            int movedItemCount = transferStagingInventory.NrOfItemsIncludingStacks();

            List<ItemDrop.ItemData> itemsToMove = new List<ItemDrop.ItemData>(transferStagingInventory.GetAllItems());
            foreach (ItemDrop.ItemData itemToMove in itemsToMove)
            {
                chestInventory.MoveItemToThis(transferStagingInventory, itemToMove);
            }

            int movedRemainingItemCount = transferStagingInventory.NrOfItemsIncludingStacks();
            // Example: holding 30 wood with room for 20 in the chest leaves 10 in staging, so 20
            // are removed from the worker, which keeps 10; the staged leftovers go away with the
            // temporary inventory.
            int movedToChest = movedItemCount - movedRemainingItemCount;
            if (movedToChest > 0)
            {
                // RemoveItem saves and bumps the version; when nothing moved, the inventory stays
                // unchanged and unsaved.
                RemoveItem(itemName, movedToChest);
            }

            return movedToChest;
        }

        /// <summary>
        /// Drops all items from the worker's inventory as ground drops.
        /// </summary>
        public void DropAllItems()
        {
            EnsureFarmHarvestItemMappings();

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

            // Drops spawn half a unit above the worker's position.
            Vector3 dropPosition = transform.position + (Vector3.up * 0.5f);
            // Iterates a copy because successful drops remove entries from m_items inside the
            // loop.
            Dictionary<string, int> inventoryItems = new Dictionary<string, int>(m_items);

            foreach (KeyValuePair<string, int> inventoryItem in inventoryItems)
            {
                if (inventoryItem.Value <= 0)
                {
                    continue;
                }

                // Failures are logged and skipped, leaving that item in the inventory.
                if (!ItemPrefabNames.TryGetValue(inventoryItem.Key, out string itemPrefabName))
                {
                    Debug.LogWarning($"[Greydwarf Workers] No prefab mapping found for {inventoryItem.Key}.");
                    continue;
                }

                GameObject itemPrefab = ObjectDB.instance.GetItemPrefab(itemPrefabName);
                if (itemPrefab == null)
                {
                    Debug.LogWarning($"[Greydwarf Workers] Could not find item prefab '{itemPrefabName}' for {inventoryItem.Key}.");
                    continue;
                }

                ItemDrop itemDrop = itemPrefab.GetComponent<ItemDrop>();
                if (itemDrop == null)
                {
                    Debug.LogWarning($"[Greydwarf Workers] Prefab '{itemPrefabName}' has no ItemDrop component.");
                    continue;
                }

                ItemDrop.ItemData droppedItem = itemDrop.m_itemData.Clone();
                droppedItem.m_dropPrefab = itemPrefab;
                droppedItem.m_stack = inventoryItem.Value;

                ItemDrop groundItem = ItemDrop.DropItem(droppedItem, inventoryItem.Value, dropPosition, Quaternion.identity);
                if (groundItem == null)
                {
                    Debug.LogWarning($"[Greydwarf Workers] Failed to spawn '{itemPrefabName}'.");
                    continue;
                }

                Rigidbody rigidbody = groundItem.GetComponent<Rigidbody>();
                if (rigidbody != null)
                {
                    // The random offset is at most 0.2 long, so the launch speed is between 1.6
                    // and 2.4, mostly upward with a small scatter.
                    rigidbody.linearVelocity = (Vector3.up + (Random.insideUnitSphere * 0.2f)) * 2f;
                }

                // Only items that actually spawned are removed.
                m_items.Remove(inventoryItem.Key);
            }

            // One save after the loop persists all removals together.
            SaveInventory();
        }
    }
}
