/*
 * Drives the farming jobs end to end: each test builds a small world from text lines with
 * TestWorld.Start, presses F4 so the window text appears in GUI.Screen, clicks buttons by name and
 * lets simulated seconds pass with Wait. It then checks the world through Object.FindObjectsByType
 * and the TestWorld lookups. Positions in the lines and in At are x and z on the ground plane, so
 * a plant or chest is found by its place on the ground. Some tests also call FarmField,
 * FarmPlantPositionScanner or FarmPlanter directly, without the window, to pin down field shape
 * and planting rules.
 */
using System.Collections.Generic;
using GreydwarfWorkersHost;
using UnityEngine;
using Xunit;

namespace GreydwarfWorkers.Tests
{
    public class FarmingTests
    {
        /// <summary>
        /// Item name counted in chests and worker loads; the planting test works out seeds taken as
        /// 20 minus this count, so the chest line CarrotSeeds:20 must give items of this name.
        /// </summary>
        private const string Seeds = "$item_carrotseeds";

        [Fact]
        public void HarvestPicksTheFieldsRipeCropsAndStoresThemInTheCarrotChestAtCapacity()
        {
            // The config sets a load of 3. The size-6 field holds the four crops at (±2, ±2), and
            // the crop at (0, 8) lies outside it. Chest (-6, -6) already holds one carrot, and
            // chest (4, -4) is empty.
            GameHost host = TestWorld.Start(false, "[Inventory]\nDefaultResourceCapacity = 3\n",
                "player 0 0", "field 0 0 size=6",
                "crop -2 -2 Carrot", "crop 2 -2 Carrot", "crop -2 2 Carrot", "crop 2 2 Carrot", "crop 0 8 Carrot",
                "creature 4 3 Greydwarf name=Grim tamed", "chest -6 -6 Carrot:1", "chest 4 -4");
            host.Press(KeyCode.F4);
            host.Click("Harvest");
            host.Wait(15f);

            // Four crops picked: the chest goes from 1 to 4, so one full load of 3 was stored and
            // the fourth carrot is still carried. The one Pickable left is the crop off the field.
            Assert.Equal(4, TestWorld.Count(TestWorld.At<Container>(-6, -6), "$item_carrot"));
            Assert.Equal(1, TestWorld.Carried(TestWorld.Worker("Grim"), "$item_carrot"));
            Assert.Single(UnityEngine.Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None));
            Assert.NotNull(TestWorld.At<Pickable>(0, 8));
        }

        [Fact]
        public void HarvestWithThePlayerOffTheFieldDoesNotStartTheWorker()
        {
            // The player stands at (0, 20), off the field around the origin, so 3 s later the
            // worker must still be Inactive and the crop at (2, 2) unpicked.
            GameHost host = TestWorld.Start("player 0 20", "field 0 0 size=6", "crop 2 2 Carrot",
                "creature 4 3 Greydwarf name=Grim tamed");
            host.Press(KeyCode.F4);
            host.Click("Harvest");
            host.Wait(3f);

            Assert.Equal(GreydwarfWorker.WorkerState.Inactive, TestWorld.Worker("Grim").CurrentState);
            Assert.NotNull(TestWorld.At<Pickable>(2, 2));
        }

        [Fact]
        public void FarmCropButtonsCycleTheCultivatorCropsAndTheWindowNamesTheSelection()
        {
            GameHost host = TestWorld.Start("player 0 0", "creature 2 0 Greydwarf name=Grim tamed");
            host.Press(KeyCode.F4);
            // With two crops the selection wraps both ways: Next goes Carrot, Turnip, Carrot, and
            // Previous from Carrot goes back to Turnip.
            Assert.Contains("Farm crop: Carrot", GUI.Screen);

            host.Click("NextFarmCrop");
            Assert.Contains("Farm crop: Turnip", GUI.Screen);
            host.Click("NextFarmCrop");
            Assert.Contains("Farm crop: Carrot", GUI.Screen);
            host.Click("PreviousFarmCrop");
            Assert.Contains("Farm crop: Turnip", GUI.Screen);
        }

        [Fact]
        public void PlantFetchesSeedsAndPlantsEveryListedSpotInTheField()
        {
            GameHost host = TestWorld.Start("player 20 0", "field 20 0 size=3",
                "creature 17 0 Greydwarf name=Grim tamed", "chest 16 -2 CarrotSeeds:20");
            // The spots are computed here, before the job runs, so the planted result can be
            // checked against the scanner's list.
            Vector3 fieldPoint = new Vector3(20f, 0f, 0f);
            Assert.True(FarmField.TryCreate(fieldPoint, out FarmField field));
            List<Vector3> spots = new List<Vector3>();
            FarmPlantPositionScanner.FindCandidatePositions(field, fieldPoint, spots);

            host.Press(KeyCode.F4);
            host.Click("Plant");
            host.Wait(12f);

            GreydwarfWorker grim = TestWorld.Worker("Grim");
            Plant[] plants = UnityEngine.Object.FindObjectsByType<Plant>(FindObjectsSortMode.None);
            // 3 x 3 cells, 1 m apart: every spot has room for a carrot (grow radius 0.5 m).
            Assert.Equal(9, spots.Count);
            Assert.Equal(spots.Count, plants.Length);
            foreach (Vector3 spot in spots)
            {
                Assert.NotNull(TestWorld.At<Plant>(spot.x, spot.z));
            }

            foreach (Plant plant in plants)
            {
                Assert.Equal("Carrot", plant.m_name);
                Assert.True(field.IsInside(plant.transform.position));
                // PlantsWithin counts the plant itself, so 1 means no other plant stands within
                // its grow radius.
                Assert.Equal(1, PlantsWithin(plant.transform.position, plant.m_growRadius));
            }

            // Seeds leave the chest only into plants or the worker's load. For example, with 9
            // plants and 2 seeds still carried, the chest drops from 20 to 9.
            int seedsTaken = 20 - TestWorld.Count(TestWorld.At<Container>(16, -2), Seeds);
            Assert.Equal(plants.Length + TestWorld.Carried(grim, Seeds), seedsTaken);
            Assert.Equal(GreydwarfWorker.WorkerState.Inactive, grim.CurrentState);
        }

        [Fact]
        public void PlantingTheLastSpotWithTheLastSeedEndsTheJob()
        {
            // With nine seeds for nine spots, the worker runs out of seeds and spots together and
            // must still return to Inactive.
            GameHost host = TestWorld.Start("player 20 0", "field 20 0 size=3",
                "creature 17 0 Greydwarf name=Grim tamed", "chest 16 -2 CarrotSeeds:9");
            host.Press(KeyCode.F4);
            host.Click("Plant");
            host.Wait(12f);

            Assert.Equal(9, UnityEngine.Object.FindObjectsByType<Plant>(FindObjectsSortMode.None).Length);
            Assert.Equal(GreydwarfWorker.WorkerState.Inactive, TestWorld.Worker("Grim").CurrentState);
        }

        [Fact]
        public void AWorkerLoadedAgainWhileWalkingToAPlantingSpotEndsTheJobWhereItStands()
        {
            GameHost host = TestWorld.Start("player 20 20", "creature 20 20 Greydwarf name=Grim tamed");
            GreydwarfWorker grim = TestWorld.Worker("Grim");
            // Only the state is saved with the worker; the spot it walked to was in memory.
            TestWorld.Zdo(grim).Set("GreydwarfWorkers_State", (int)GreydwarfWorker.WorkerState.MovingToFarmPlantPosition);
            // The job is dropped rather than resumed: after 5 s the worker is Inactive, and its x
            // is still 20 to one decimal place.
            host.Wait(5f);

            Assert.Equal(GreydwarfWorker.WorkerState.Inactive, grim.CurrentState);
            Assert.Equal(20f, grim.transform.position.x, 1);
        }

        [Fact]
        public void FieldFillFollowsEdgesButNotCornersAndNeedsCultivatedGroundToStart()
        {
            GameHost host = TestWorld.Start("player 0 0");
            // Cell (x, y) lies at world (x - 64, y - 64) on the host's 128-cell terrain.
            // An L of five cells joined by edges, world (10,10) to (12,12) ...
            Paint(host.Terrain, 74, 74, 76, 74);
            Paint(host.Terrain, 76, 75, 76, 76);
            // ... and a 2 x 2 square touching its end only at a corner, world (13,13) to (14,14).
            Paint(host.Terrain, 77, 77, 78, 78);

            // (13, 13) meets the L's end at (12, 12) only at a corner, so the L keeps 5 cells and
            // excludes it. (11, 11) is unpainted and lies in the L's bend, so it is outside too
            // and starts no field.
            Assert.True(FarmField.TryCreate(new Vector3(10f, 0f, 10f), out FarmField ell));
            Assert.Equal(5, ell.CellCount);
            Assert.True(ell.IsInside(new Vector3(12f, 0f, 12f)));
            Assert.False(ell.IsInside(new Vector3(13f, 0f, 13f)));
            Assert.False(ell.IsInside(new Vector3(11f, 0f, 11f)));

            Assert.True(FarmField.TryCreate(new Vector3(14f, 0f, 14f), out FarmField square));
            Assert.Equal(4, square.CellCount);
            Assert.False(square.IsInside(new Vector3(12f, 0f, 12f)));

            Assert.False(FarmField.TryCreate(new Vector3(11f, 0f, 11f), out FarmField none));
            Assert.Null(none);
        }

        [Fact]
        public void PlanterRefusesWithoutSeedsOffCultivatedGroundAndWithoutGrowSpaceAndKeepsTheSeeds()
        {
            TestWorld.Start("player 0 0", "field 0 0 size=6", "creature 4 3 Greydwarf name=Grim tamed");
            FarmCropDefinition carrot = FarmCropCatalog.Crops[0];
            WorkerInventory inventory = TestWorld.Worker("Grim").GetComponent<WorkerInventory>();

            // Each refusal is checked for no new plant and, once seeds are held, for an unchanged
            // seed count. The refusals are: no seeds, then (10, 0, 10) outside the size-6 field,
            // then a spot 0.3 m from the first plant. Only the plant at the origin uses a seed,
            // taking the count from 5 to 4.
            Assert.False(FarmPlanter.TryPlantOne(carrot, Vector3.zero, Quaternion.identity, inventory));
            Assert.Equal(0, PlantsWithin(Vector3.zero, 100f));

            inventory.AddItem(Seeds, 5);
            Assert.False(FarmPlanter.TryPlantOne(carrot, new Vector3(10f, 0f, 10f), Quaternion.identity, inventory));
            Assert.Equal(0, PlantsWithin(Vector3.zero, 100f));
            Assert.Equal(5, inventory.GetAmount(Seeds));

            Assert.True(FarmPlanter.TryPlantOne(carrot, Vector3.zero, Quaternion.identity, inventory));
            Assert.False(FarmPlanter.TryPlantOne(carrot, new Vector3(0.3f, 0f, 0f), Quaternion.identity, inventory));
            Assert.Equal(1, PlantsWithin(Vector3.zero, 100f));
            Assert.Equal(4, inventory.GetAmount(Seeds));
        }

        private static void Paint(Heightmap terrain, int x1, int y1, int x2, int y2)
        {
            // Paints the inclusive cell rectangle x1..x2 by y1..y2; the second cell index maps to
            // world z.
            for (int x = x1; x <= x2; x++)
            {
                for (int y = y1; y <= y2; y++)
                {
                    terrain.SetPaint(x, y, true);
                }
            }
        }

        private static int PlantsWithin(Vector3 point, float radius)
        {
            int count = 0;
            foreach (Plant plant in UnityEngine.Object.FindObjectsByType<Plant>(FindObjectsSortMode.None))
            {
                Vector3 offset = plant.transform.position - point;
                // Distance is measured on x and z only, ignoring height, and must be strictly
                // below the radius; a plant exactly at the point still counts.
                if (offset.x * offset.x + offset.z * offset.z < radius * radius)
                {
                    count++;
                }
            }

            return count;
        }
    }
}
