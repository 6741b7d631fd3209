/*
 * Builds a list of farm crops once per session from the Cultivator item's build-piece table in
 * ObjectDB. Each piece whose Plant needs cultivated ground yields one FarmCropDefinition for each
 * grown prefab that has a Pickable. Crops exposes the list, and TryGetCropByGrownPrefabName looks
 * a definition up by the grown object's name; both initialize lazily. Initialization is marked
 * done only after a full scan. A call made before ObjectDB or the Cultivator exists therefore
 * leaves the list empty, and the scan is retried on the next access. Reset clears the list and
 * forces a rescan.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GreydwarfWorkers
{
    public static class FarmCropCatalog
    {
        /// <summary>
        /// Ordered crop list. A plant piece with several grown prefabs contributes several entries
        /// that share the same PlantPrefab.
        /// </summary>
        private static readonly List<FarmCropDefinition> s_crops = new List<FarmCropDefinition>();
        /// <summary>
        /// Each crop is stored under its prefab name and under that name plus "(Clone)", the suffix
        /// Unity gives instantiated objects, so scene instances resolve without trimming their
        /// names. A later crop with the same key overwrites an earlier one.
        /// </summary>
        private static readonly Dictionary<string, FarmCropDefinition> s_cropsByGrownPrefabName = new Dictionary<string, FarmCropDefinition>();
        private static bool s_initialized = false;

        public static IReadOnlyList<FarmCropDefinition> Crops
        {
            get
            {
                EnsureInitialized();
                return s_crops;
            }
        }

        public static void EnsureInitialized()
        {
            if (s_initialized)
            {
                return;
            }

            // Clearing first stops repeated unfinished attempts from stacking duplicate entries in
            // the list.
            s_crops.Clear();

            if (ObjectDB.instance == null)
            {
                return;
            }

            // The Cultivator tool itself does not grow plants; its shared build piece table contains
            // the plantable pieces, and each known plant piece points at its mature grown-plant prefab.
            GameObject cultivatorPrefab = ObjectDB.instance.GetItemPrefab("Cultivator");
            if (cultivatorPrefab == null)
            {
                return;
            }

            ItemDrop cultivatorItem = cultivatorPrefab.GetComponent<ItemDrop>();
            if (cultivatorItem == null || cultivatorItem.m_itemData == null || cultivatorItem.m_itemData.m_shared == null)
            {
                return;
            }

            PieceTable cultivatorPieceTable = cultivatorItem.m_itemData.m_shared.m_buildPieces;
            if (cultivatorPieceTable == null || cultivatorPieceTable.m_pieces == null)
            {
                return;
            }

            for (int i = 0; i < cultivatorPieceTable.m_pieces.Count; i++)
            {
                GameObject piecePrefab = cultivatorPieceTable.m_pieces[i];
                if (piecePrefab == null)
                {
                    continue;
                }

                Plant plant = piecePrefab.GetComponent<Plant>();
                // Pieces without a Plant, or whose Plant does not require cultivated ground, are
                // not treated as farm crops.
                if (plant == null || !plant.m_needCultivatedGround)
                {
                    continue;
                }

                if (plant.m_grownPrefabs == null || plant.m_grownPrefabs.Length == 0)
                {
                    continue;
                }

                for (int grownIndex = 0; grownIndex < plant.m_grownPrefabs.Length; grownIndex++)
                {
                    GameObject grownPrefab = plant.m_grownPrefabs[grownIndex];
                    if (grownPrefab == null)
                    {
                        continue;
                    }

                    Pickable pickable = grownPrefab.GetComponent<Pickable>();
                    if (pickable == null)
                    {
                        continue;
                    }

                    string harvestItemName = null;
                    if (pickable.m_itemPrefab != null)
                    {
                        harvestItemName = pickable.m_itemPrefab.name;
                    }

                    Piece piece = piecePrefab.GetComponent<Piece>();
                    string plantItemName = null;
                    int plantItemAmount = 0;
                    // Only the first build requirement is treated as the planting item. With no
                    // requirement, the name stays null and the amount 0, and
                    // FarmPlanter.TryPlantOne later refuses such a crop.
                    if (piece != null && piece.m_resources != null && piece.m_resources.Length > 0)
                    {
                        Piece.Requirement requirement = piece.m_resources[0];
                        if (requirement != null)
                        {
                            if (requirement.m_resItem != null)
                            {
                                plantItemName = requirement.m_resItem.name;
                            }

                            plantItemAmount = requirement.m_amount;
                        }
                    }

                    FarmCropDefinition crop = new FarmCropDefinition(piecePrefab, grownPrefab, plantItemName, plantItemAmount, harvestItemName, plant.m_growRadius);
                    s_crops.Add(crop);
                    s_cropsByGrownPrefabName[grownPrefab.name] = crop;
                    s_cropsByGrownPrefabName[grownPrefab.name + "(Clone)"] = crop;
                }
            }

            s_initialized = true;
        }

        public static bool TryGetCropByGrownPrefabName(string prefabName, out FarmCropDefinition crop)
        {
            EnsureInitialized();
            crop = null;

            // Null or empty names are rejected before the lookup, because Dictionary.TryGetValue
            // throws on a null key.
            if (string.IsNullOrEmpty(prefabName))
            {
                return false;
            }

            return s_cropsByGrownPrefabName.TryGetValue(prefabName, out crop);
        }

        public static void Reset()
        {
            s_crops.Clear();
            s_initialized = false;
        }
    }
}
