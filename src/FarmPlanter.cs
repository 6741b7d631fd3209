/*
 * Places crops as networked plants. TrySpawnPlantOnServer is a server-only entry that accepts a
 * prefab name only if it matches a PlantPrefab in FarmCropCatalog. TryPlantOne plants a given crop
 * at a cultivated spot and pays with the planting item from a WorkerInventory. Both resolve the
 * prefab through ZNetScene, instantiate it, make this peer the owner of its ZNetView, and ask the
 * game's non-public Plant.HaveGrowSpace by reflection whether the plant may stay. Failures after
 * instantiation remove the spawned object again before returning false.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace GreydwarfWorkers
{
    public static class FarmPlanter
    {
        /// <summary>
        /// Looked up once. If the method cannot be found, the field is null, HasVanillaGrowSpace
        /// returns false and every planting attempt fails at the grow-space step.
        /// </summary>
        private static readonly MethodInfo HaveGrowSpaceMethod = typeof(Plant).GetMethod("HaveGrowSpace", BindingFlags.Instance | BindingFlags.NonPublic);

        public static bool TrySpawnPlantOnServer(string prefabName, Vector3 position, Quaternion rotation)
        {
            // Only the server instantiates the plant. Clients never place world objects.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                Debug.LogError("[Greydwarf Workers] Plant spawn rejected: this machine is not the server.");
                return false;
            }

            if (ZNetScene.instance == null || string.IsNullOrEmpty(prefabName))
            {
                return false;
            }

            // Keep this generic RPC aligned with the crop catalog. Only prefabs that Valheim
            // itself exposes through a cultivated farmland build-piece table may be spawned.
            FarmCropCatalog.EnsureInitialized();
            // Linear scan by exact prefab name. The comparison uses PlantPrefab, so passing a
            // grown prefab name is rejected.
            bool isSupportedCropSpawn = false;
            for (int i = 0; i < FarmCropCatalog.Crops.Count; i++)
            {
                FarmCropDefinition knownCrop = FarmCropCatalog.Crops[i];
                if (knownCrop != null && knownCrop.PlantPrefab != null && knownCrop.PlantPrefab.name == prefabName)
                {
                    isSupportedCropSpawn = true;
                    break;
                }
            }

            if (!isSupportedCropSpawn)
            {
                Debug.LogWarning("[Greydwarf Workers] Server rejected unsupported planting prefab '" + prefabName + "'.");
                return false;
            }

            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            // The registered scene prefab must itself carry a Plant component, even when its name
            // matches a catalog entry.
            if (prefab == null || prefab.GetComponent<Plant>() == null)
            {
                Debug.LogWarning("[Greydwarf Workers] Server could not find a valid plant prefab '" + prefabName + "'.");
                return false;
            }

            GameObject planted = NetworkInstantiate(prefab, position, rotation);
            if (planted == null)
            {
                Debug.LogError("[Greydwarf Workers] Server could not instantiate '" + prefabName + "'.");
                return false;
            }

            // Do not trust Object.Instantiate alone. A synchronized plant must have a ZNetView,
            // a valid ZDO, a server-owned ZDO, and the vanilla growth space check must pass
            // before the plant is reported as successfully planted.
            ZNetView plantedView = planted.GetComponent<ZNetView>();
            // This check runs before FinalizeSpawnedPlant so that a missing ZDO is reported with
            // its own message.
            if (plantedView == null || !plantedView.IsValid() || plantedView.GetZDO() == null)
            {
                Debug.LogError("[Greydwarf Workers] Server instantiation of '" + prefabName + "' did not produce a valid ZNetView and ZDO. The plant will not be reported as successfully planted.");
                CleanupFailedServerPlant(planted);
                return false;
            }

            if (!FinalizeSpawnedPlant(planted))
            {
                Debug.LogError("[Greydwarf Workers] Server could not establish ownership for plant '" + prefabName + "'.");
                CleanupFailedServerPlant(planted);
                return false;
            }

            Plant plant = planted.GetComponent<Plant>();
            if (!HasVanillaGrowSpace(plant))
            {
                Debug.LogWarning("[Greydwarf Workers] Server rejected plant '" + prefabName + "': vanilla HaveGrowSpace() returned false.");
                CleanupFailedServerPlant(planted);
                return false;
            }

            // Read after ownership was claimed, so the log shows the resulting owner.
            ZDO acceptedPlantZdo = plantedView.GetZDO();
            Debug.Log(
                "[Greydwarf Workers] SERVER created plant '" + prefabName +
                "'. ZDO=" + acceptedPlantZdo.m_uid.ToString() +
                ", Owner=" + acceptedPlantZdo.GetOwner().ToString() +
                ", Persistent=" + acceptedPlantZdo.Persistent.ToString() +
                ", Position=" + position.ToString() +
                ".");
            return true;
        }

        /// <summary>
        /// Removes a spawned object that failed validation. With a valid view, it tries to become
        /// owner so removal goes through ZNetView.Destroy. Otherwise, or if ownership cannot be
        /// taken, it falls back to a local Unity destroy of the GameObject.
        /// </summary>
        private static void CleanupFailedServerPlant(GameObject planted)
        {
            if (planted == null)
            {
                return;
            }

            ZNetView view = planted.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
            {
                if (!view.IsOwner())
                {
                    view.ClaimOwnership();
                }

                if (view.IsOwner())
                {
                    view.Destroy();
                    return;
                }
            }

            UnityEngine.Object.Destroy(planted);
        }

        public static bool TryPlantOne(FarmCropDefinition crop, Vector3 position, Quaternion rotation, WorkerInventory inventory)
        {
            if (crop == null || crop.PlantPrefab == null || inventory == null)
            {
                return false;
            }

            // A crop whose piece had no first requirement arrives with a null name or zero amount
            // and cannot be planted.
            if (crop.PlantItemAmount <= 0 || string.IsNullOrEmpty(crop.PlantItemName))
            {
                return false;
            }

            Plant plantPrefab = crop.PlantPrefab.GetComponent<Plant>();
            if (plantPrefab == null)
            {
                Debug.LogWarning("[Greydwarf Workers] Plant prefab '" + crop.PlantPrefab.name + "' has no Plant component.");
                return false;
            }

            if (ObjectDB.instance == null)
            {
                return false;
            }

            GameObject seedPrefab = ObjectDB.instance.GetItemPrefab(crop.PlantItemName);
            if (seedPrefab == null)
            {
                Debug.LogWarning("[Greydwarf Workers] Could not find planting item prefab '" + crop.PlantItemName + "'.");
                return false;
            }

            ItemDrop seedItemDrop = seedPrefab.GetComponent<ItemDrop>();
            if (seedItemDrop == null || seedItemDrop.m_itemData == null || seedItemDrop.m_itemData.m_shared == null)
            {
                Debug.LogWarning("[Greydwarf Workers] Planting item '" + crop.PlantItemName + "' has no valid ItemDrop data.");
                return false;
            }

            // The inventory is queried and charged by the item's shared name rather than its
            // prefab name.
            string inventoryName = seedItemDrop.m_itemData.m_shared.m_name;
            if (string.IsNullOrEmpty(inventoryName))
            {
                return false;
            }

            // Seeds are only counted here. They are removed after the plant passes the ownership
            // and grow-space checks, so a rejected spot costs nothing.
            if (inventory.GetAmount(inventoryName) < crop.PlantItemAmount)
            {
                return false;
            }

            Heightmap heightmap = Heightmap.FindHeightmap(position);
            // Planting is refused unless the point is cultivated ground on the heightmap found
            // there.
            if (heightmap == null || !heightmap.IsCultivated(position))
            {
                return false;
            }

            GameObject planted = NetworkInstantiate(crop.PlantPrefab, position, rotation);
            if (planted == null)
            {
                return false;
            }

            if (!FinalizeSpawnedPlant(planted))
            {
                Debug.LogWarning("[Greydwarf Workers] Plant '" + crop.PlantPrefab.name + "' was spawned, but ownership could not be established.");
                CleanupFailedServerPlant(planted);
                return false;
            }

            Plant spawnedPlant = planted.GetComponent<Plant>();
            if (!HasVanillaGrowSpace(spawnedPlant))
            {
                Debug.Log("[Greydwarf Workers] Cannot plant '" + crop.PlantPrefab.name + "': vanilla HaveGrowSpace() rejected the position.");
                ZNetView spawnedView = planted.GetComponent<ZNetView>();
                if (spawnedView != null && spawnedView.IsValid())
                {
                    spawnedView.Destroy();
                }
                return false;
            }

            // If removal fails, the plant is removed again and the call returns false.
            if (!inventory.RemoveItem(inventoryName, crop.PlantItemAmount))
            {
                Debug.LogError("[Greydwarf Workers] Plant '" + crop.PlantPrefab.name + "' was spawned, but the seed could not be removed from the worker inventory.");
                CleanupFailedServerPlant(planted);
                return false;
            }

            Piece piecePrefabComponent = crop.PlantPrefab.GetComponent<Piece>();
            if (piecePrefabComponent != null && piecePrefabComponent.m_placeEffect != null)
            {
                // The place effect comes from the piece prefab and plays only once the plant is
                // accepted and paid for.
                piecePrefabComponent.m_placeEffect.Create(position, rotation);
            }

            Debug.Log("[Greydwarf Workers] " + string.Format(
                "Planted '{0}' at {1} using {2}x {3}.",
                crop.PlantPrefab.name,
                position,
                crop.PlantItemAmount,
                inventoryName));

            return true;
        }

        /// <summary>
        /// Looks the prefab up again in ZNetScene by name so the instance comes from the registered
        /// network prefab. An exception during instantiation is logged and turned into null.
        /// </summary>
        private static GameObject NetworkInstantiate(GameObject prefab, Vector3 position, Quaternion rotation)
        {
            if (prefab == null || ZNetScene.instance == null)
            {
                return null;
            }

            GameObject synchronizedPrefab = ZNetScene.instance.GetPrefab(prefab.name);
            if (synchronizedPrefab == null)
            {
                Debug.LogWarning("[Greydwarf Workers] Could not find network prefab '" + prefab.name + "' in ZNetScene.");
                return null;
            }

            try
            {
                return UnityEngine.Object.Instantiate(synchronizedPrefab, position, rotation);
            }
            catch (Exception exception)
            {
                Debug.LogError("[Greydwarf Workers] Failed to instantiate plant '" + prefab.name + "': " + exception.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns true only when the object has a valid ZNetView that this peer owns after trying
        /// to claim ownership.
        /// </summary>
        private static bool FinalizeSpawnedPlant(GameObject planted)
        {
            if (planted == null)
            {
                return false;
            }

            ZNetView view = planted.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                return false;
            }

            if (!view.IsOwner())
            {
                view.ClaimOwnership();
            }

            return view.IsOwner();
        }

        /// <summary>
        /// No plant, no method, a non-bool result or an exception from the invoked method all count
        /// as no grow space.
        /// </summary>
        private static bool HasVanillaGrowSpace(Plant plant)
        {
            if (plant == null || HaveGrowSpaceMethod == null)
            {
                return false;
            }

            try
            {
                object result = HaveGrowSpaceMethod.Invoke(plant, null);
                return result is bool hasGrowSpace && hasGrowSpace;
            }
            catch (Exception exception)
            {
                Debug.LogError("[Greydwarf Workers] Failed to call Plant.HaveGrowSpace(): " + exception.Message);
                return false;
            }
        }
    }
}
