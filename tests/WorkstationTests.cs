/*
 * Tests the station jobs a tamed worker runs from the window: refuelling smelters with coal,
 * feeding ore, filling charcoal kilns with wood and fuelling fires. Each test places the player,
 * Grim two units away, and the given stations and chests. It then opens the window with F4, clicks
 * a job button and lets time pass. Finally it reads fuel and queue counts from the stations' ZDOs
 * and item counts from chests and Grim's inventory. The last test calls the plugin's job methods
 * directly and checks each job's message and first state, and that a second call on a busy worker
 * is refused.
 */
using System.Linq;
using GreydwarfWorkersHost;
using UnityEngine;
using Xunit;

namespace GreydwarfWorkers.Tests
{
    public class WorkstationTests
    {
        // The player, Grim beside it and the given stations and chests, with the window open.
        private static GameHost StartWithWindow(params string[] lines)
        {
            // The fixed lines come first, so every test has the player and Grim before its own
            // stations.
            GameHost host = TestWorld.Start(new[] { "player 0 0", "creature 2 0 Greydwarf name=Grim tamed" }.Concat(lines).ToArray());
            host.Press(KeyCode.F4);
            return host;
        }

        /// <summary>
        /// Looked up again by hover name on every use.
        /// </summary>
        private static GreydwarfWorker Grim => TestWorld.Worker("Grim");

        private static int InChestAndCarried(Container chest, string item)
        {
            // Adding what Grim carries makes the result independent of how much was taken from the
            // chest but not yet delivered.
            return TestWorld.Count(chest, item) + TestWorld.Carried(Grim, item);
        }

        [Fact]
        public void RefuelSmelterFetchesCoalFromAChestUntilTheSmelterIsFull()
        {
            // Max fuel is 20 and the chest holds 30 coal, so 20 go into the smelter and 10 remain
            // between the chest and Grim.
            GameHost host = StartWithWindow("smelter 8 0 maxfuel=20", "chest 4 4 Coal:30");

            host.Click("RefuelSmelter");
            host.Wait(20f);

            Assert.Equal(20f, TestWorld.Zdo(TestWorld.At<Smelter>(8, 0)).GetFloat(ZDOVars.s_fuel));
            Assert.Equal(10, InChestAndCarried(TestWorld.At<Container>(4, 4), "$item_coal"));
        }

        [Fact]
        public void RefuelSmelterWaitsWhileNoChestHoldsCoal()
        {
            // The chest holds only wood, so the job stays at searching for a supply chest, the
            // smelter stays at 0 and the wood is untouched.
            GameHost host = StartWithWindow("smelter 8 0 maxfuel=20", "chest 4 4 Wood:30");

            host.Click("RefuelSmelter");
            host.Wait(20f);

            Assert.Equal(GreydwarfWorker.WorkerState.SearchingForSupplyChest, Grim.CurrentState);
            Assert.Equal(0f, TestWorld.Zdo(TestWorld.At<Smelter>(8, 0)).GetFloat(ZDOVars.s_fuel));
            Assert.Equal(30, TestWorld.Count(TestWorld.At<Container>(4, 4), "$item_wood"));
        }

        [Fact]
        public void SmelterFeedingStopsOnceAnotherCoalWouldNotFitWhole()
        {
            GameHost host = StartWithWindow("smelter 8 0 maxfuel=20", "chest 4 4 Coal:30");
            ZDO smelter = TestWorld.Zdo(TestWorld.At<Smelter>(8, 0));
            // Fuel starts at 19.5 of 20, leaving room for only half a coal.
            smelter.Set(ZDOVars.s_fuel, 19.5f);

            host.Click("RefuelSmelter");
            host.Wait(12f);

            // Fuel is still 19.5 while Grim carries 20 coal, so a coal that would not fit whole is
            // never added.
            Assert.Equal(19.5f, smelter.GetFloat(ZDOVars.s_fuel));
            Assert.Equal(20, TestWorld.Carried(Grim, "$item_coal"));

            // Lowering fuel to 19 frees exactly one unit: one coal goes in, and Grim's count drops
            // from 20 to 19.
            smelter.Set(ZDOVars.s_fuel, 19f);
            host.Wait(16f);

            Assert.Equal(20f, smelter.GetFloat(ZDOVars.s_fuel));
            Assert.Equal(19, TestWorld.Carried(Grim, "$item_coal"));
        }

        [Fact]
        public void PutOreInSmelterQueuesOreTheSmelterConvertsAndLeavesStonesAndKilnWood()
        {
            // The kiln is also found as a Smelter component, so the test checks that it receives
            // no ore. The chest holds wood and stone besides the ore.
            GameHost host = StartWithWindow("kiln 8 -8", "smelter 8 0 maxore=10", "chest 4 4 Wood:10 CopperOre:15 Stone:5");

            host.Click("PutOreInSmelter");
            host.Wait(15f);

            Container chest = TestWorld.At<Container>(4, 4);
            // Max ore is 10 and the chest holds 15 copper ore, so 10 are queued and 5 remain
            // between the chest and Grim. Stone and wood stay in the chest.
            Assert.Equal(10, TestWorld.Zdo(TestWorld.At<Smelter>(8, 0)).GetInt(ZDOVars.s_queued));
            Assert.Equal(5, InChestAndCarried(chest, "$item_copperore"));
            Assert.Equal(5, TestWorld.Count(chest, "$item_stone"));
            Assert.Equal(10, TestWorld.Count(chest, "$item_wood"));
            Assert.Equal(0, TestWorld.Zdo(TestWorld.At<Smelter>(8, -8)).GetInt(ZDOVars.s_queued));
        }

        [Fact]
        public void RefuelCharcoalKilnQueuesWoodUntilTheKilnIsFull()
        {
            // Max is 25 and the chest holds 30 wood, so 25 are queued and 5 are left.
            GameHost host = StartWithWindow("kiln 8 0 maxore=25", "chest 4 4 Wood:30");

            host.Click("RefuelCharcoalKiln");
            host.Wait(20f);

            Assert.Equal(25, TestWorld.Zdo(TestWorld.At<Smelter>(8, 0)).GetInt(ZDOVars.s_queued));
            Assert.Equal(5, InChestAndCarried(TestWorld.At<Container>(4, 4), "$item_wood"));
        }

        [Fact]
        public void RefuelLightsourcesFillsEachFireWithItsFuelAndSkipsAnInfiniteOne()
        {
            // The pit starts at 2 of 10 and needs 8 wood, the torch starts empty and needs 4
            // resin, and the infinite brazier needs nothing. Each chest holds one kind of fuel.
            GameHost host = StartWithWindow(
                "fireplace 6 4 name=fire_pit fuel=Wood max=10 fuel_now=2",
                "fireplace 6 -5 name=piece_groundtorch fuel=Resin max=4",
                "fireplace 10 0 name=piece_brazier fuel=Coal max=10 infinite",
                "chest 4 8 Wood:20",
                "chest 4 -8 Resin:10",
                "chest 12 2 Coal:10");

            host.Click("RefuelLightsources");
            host.Wait(25f);

            Assert.Equal(10f, TestWorld.Zdo(TestWorld.At<Fireplace>(6, 4)).GetFloat(ZDOVars.s_fuel));
            Assert.Equal(4f, TestWorld.Zdo(TestWorld.At<Fireplace>(6, -5)).GetFloat(ZDOVars.s_fuel));
            Assert.Equal(0f, TestWorld.Zdo(TestWorld.At<Fireplace>(10, 0)).GetFloat(ZDOVars.s_fuel));
            // 20 wood less the 8 used leaves 12, and 10 resin less 4 leaves 6. The coal chest
            // stays at 10 because the brazier is infinite.
            Assert.Equal(12, InChestAndCarried(TestWorld.At<Container>(4, 8), "$item_wood"));
            Assert.Equal(6, InChestAndCarried(TestWorld.At<Container>(4, -8), "$item_resin"));
            Assert.Equal(10, TestWorld.Count(TestWorld.At<Container>(12, 2), "$item_coal"));
        }

        [Fact]
        public void RefuelLightsourcesLeavesFullAndInfiniteFiresAndTheirFuelAlone()
        {
            GameHost host = StartWithWindow(
                "fireplace 6 4 name=fire_pit fuel=Wood max=10 fuel_now=10",
                "fireplace 10 0 name=piece_brazier fuel=Coal max=10 infinite",
                "chest 4 4 Wood:20 Coal:10");

            host.Click("RefuelLightsources");
            host.Wait(10f);

            // With nothing to fill, Grim waits for a fireplace and takes no fuel.
            Assert.Equal(GreydwarfWorker.WorkerState.WaitingForFireplace, Grim.CurrentState);
            Assert.Equal(20, TestWorld.Count(TestWorld.At<Container>(4, 4), "$item_wood"));
            Assert.Equal(10, TestWorld.Count(TestWorld.At<Container>(4, 4), "$item_coal"));
        }

        [Fact]
        public void RefuelLightsourcesWaitsWhileNoChestHoldsTheFuel()
        {
            // The pit needs wood, but the only chest holds coal, so Grim keeps searching for fuel
            // and the pit stays at 2.
            GameHost host = StartWithWindow("fireplace 6 4 name=fire_pit fuel=Wood max=10 fuel_now=2", "chest 4 4 Coal:10");

            host.Click("RefuelLightsources");
            host.Wait(15f);

            Assert.Equal(GreydwarfWorker.WorkerState.SearchingForFireplaceFuel, Grim.CurrentState);
            Assert.Equal(2f, TestWorld.Zdo(TestWorld.At<Fireplace>(6, 4)).GetFloat(ZDOVars.s_fuel));
        }

        [Fact]
        public void PluginStartsEachStationJobOnAnIdleWorkerAndSaysSo()
        {
            // There are no stations or chests, so each job stops at its first state.
            GameHost host = StartWithWindow();
            GreydwarfWorkersPlugin plugin = host.Plugin;
            GreydwarfWorker worker = Grim;

            AssertStarts(() => plugin.RefuelSmelter(worker), "Grim is looking for coal.", GreydwarfWorker.WorkerState.SearchingForSupplyChest);
            // A second call on the now-busy worker produces only the refusal message checked next.
            plugin.RefuelSmelter(worker);
            Assert.Equal("Greydwarf must be idle before using the smelter.", MessageHud.instance.m_messages[^1]);

            // With coal already carried, refuelling skips the chest search and heads straight for
            // the smelter.
            worker.GetComponent<WorkerInventory>().AddItem("$item_coal", 3);
            AssertStarts(() => plugin.RefuelSmelter(worker), "Grim is going to the smelter.", GreydwarfWorker.WorkerState.SearchingForSmelter);
            AssertStarts(() => plugin.PutOreInSmelter(worker), "Grim is going to feed a Smelter.", GreydwarfWorker.WorkerState.SearchingForOreSmelter);
            plugin.PutOreInSmelter(worker);
            Assert.Equal("Greydwarf must be idle before feeding a Smelter.", MessageHud.instance.m_messages[^1]);

            AssertStarts(() => plugin.RefuelCharcoalKiln(worker), "Grim is going to feed a charcoal kiln.", GreydwarfWorker.WorkerState.SearchingForKiln);
            plugin.RefuelCharcoalKiln(worker);
            Assert.Equal("Greydwarf must be idle before using the charcoal kiln.", MessageHud.instance.m_messages[^1]);
        }

        // Starts the job on an idle worker and checks its message and first state.
        private static void AssertStarts(System.Action start, string message, GreydwarfWorker.WorkerState state)
        {
            // Forcing Inactive first makes each call start from idle, whatever the previous job
            // left behind.
            Grim.SetState(GreydwarfWorker.WorkerState.Inactive);

            start();

            // The index ^1 reads the newest HUD message.
            Assert.Equal(message, MessageHud.instance.m_messages[^1]);
            Assert.Equal(state, Grim.CurrentState);
        }
    }
}
