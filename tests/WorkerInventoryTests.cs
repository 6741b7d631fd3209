/*
 * Exercises the per-worker inventory on a single tamed greydwarf, Grim, started with optional
 * config text. The tests pin down which capacity each item name falls under, that adds and removes
 * are all-or-nothing, and that Clear zeroes the per-item values stored in the worker's ZDO even
 * after another peer changed them.
 */
using Xunit;

namespace GreydwarfWorkers.Tests
{
    public class WorkerInventoryTests
    {
        /// <summary>
        /// Each capacity is distinct, so an item's limit shows which bar it uses: 3 for wood, 4 for
        /// stone, 5 for coal, 6 for metals and 7 otherwise.
        /// </summary>
        private const string Capacities =
            "[Inventory]\n" +
            "DefaultResourceCapacity = 7\n" +
            "WoodCapacity = 3\n" +
            "StoneCapacity = 4\n" +
            "CoalCapacity = 5\n" +
            "IngotCapacity = 6\n";

        private static WorkerInventory StartInventory(string configText = null)
        {
            TestWorld.Start(false, configText, "creature 0 0 Greydwarf name=Grim tamed");
            return TestWorld.Worker("Grim").GetComponent<WorkerInventory>();
        }

        [Fact]
        public void WoodStoneAndCoalHaveTheirOwnCapacityBarsShareTheIngotOneAndOthersTheDefault()
        {
            WorkerInventory inventory = StartInventory(Capacities);
            // Each entry is item:capacity. Copper, tin, iron and the other metal names share 6,
            // while copper ore, resin and fine wood fall back to the default of 7.
            string[] items =
            {
                "$item_wood:3", "$item_stone:4", "$item_coal:5", "$item_copper:6", "$item_tin:6", "$item_bronze:6",
                "$item_iron:6", "$item_silver:6", "$item_blackmetal:6", "$item_flametal:6", "$item_gold:6",
                "$item_copperore:7", "$item_resin:7", "$item_finewood:7"
            };

            foreach (string entry in items)
            {
                string item = entry.Split(':')[0];
                int capacity = int.Parse(entry.Split(':')[1]);

                // Filling exactly to capacity succeeds, one more is refused, and IsFull turns
                // true. The item name serves as the failure message.
                Assert.True(inventory.AddItem(item, capacity), item);
                Assert.False(inventory.AddItem(item, 1), item);
                Assert.True(inventory.IsFull(item), item);
            }
        }

        [Fact]
        public void AddAndRemoveEitherTakeTheWholeAmountOrNothing()
        {
            WorkerInventory inventory = StartInventory();

            // With the default config, 18 wood fits and 21 does not, so the wood limit lies
            // between 18 and 20. The refused add keeps the 18.
            Assert.True(inventory.AddItem("$item_wood", 18));
            Assert.False(inventory.AddItem("$item_wood", 3));
            Assert.Equal(18, inventory.GetAmount("$item_wood"));

            // Removing 19 when 18 are held fails and takes nothing.
            Assert.False(inventory.RemoveItem("$item_wood", 19));
            Assert.Equal(18, inventory.GetAmount("$item_wood"));

            Assert.True(inventory.RemoveItem("$item_wood", 18));
            Assert.True(inventory.IsEmpty());
        }

        [Fact]
        public void ClearEmptiesTheStoredInventoryAfterAnotherPeerWroteIt()
        {
            WorkerInventory inventory = StartInventory();
            Assert.True(inventory.AddItem("$item_wood", 5));
            // A peer that owned the worker meanwhile stored 8 wood and bumped the version.
            ZDO zdo = TestWorld.Zdo(inventory);
            zdo.Set("GreydwarfWorkers_Inventory_$item_wood", 8);
            zdo.Set("GreydwarfWorkers_InventoryVersion", zdo.GetInt("GreydwarfWorkers_InventoryVersion") + 1);

            // Clear runs after the ZDO was changed behind the local inventory's back.
            inventory.Clear();

            Assert.True(inventory.IsEmpty());
            // The stored count must read 0, neither the 8 written above nor the 5 added locally.
            Assert.Equal(0, zdo.GetInt("GreydwarfWorkers_Inventory_$item_wood"));
        }
    }
}
