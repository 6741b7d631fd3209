/*
 * Immutable record pairing a plantable piece prefab with its grown prefab, the item and count
 * consumed to plant it, the harvested item name and the plant's grow radius.
 */
using UnityEngine;

namespace GreydwarfWorkers
{
    public sealed class FarmCropDefinition
    {
        public GameObject PlantPrefab { get; }
        public GameObject GrownPrefab { get; }
        /// <summary>
        /// Null, with an amount of 0, when the piece has no first build requirement.
        /// </summary>
        public string PlantItemName { get; }
        public int PlantItemAmount { get; }
        public string HarvestItemName { get; }
        public float GrowRadius { get; }

        public FarmCropDefinition(GameObject plantPrefab, GameObject grownPrefab, string plantItemName, int plantItemAmount, string harvestItemName, float growRadius)
        {
            PlantPrefab = plantPrefab;
            GrownPrefab = grownPrefab;
            PlantItemName = plantItemName;
            PlantItemAmount = plantItemAmount;
            HarvestItemName = harvestItemName;
            GrowRadius = growRadius;
        }
    }
}
