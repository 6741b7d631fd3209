/*
 * Tests the repair job: the worker restores every damaged piece a player placed within its range,
 * skips pieces nobody placed and those far away, then waits in WaitingForRepair.
 */
using GreydwarfWorkersHost;
using UnityEngine;
using Xunit;

namespace GreydwarfWorkers.Tests
{
    public class RepairTests
    {
        /// <summary>
        /// Player and Grim always take the first two lines; the pieces follow.
        /// </summary>
        private static GameHost StartWithWindow(params string[] pieces)
        {
            string[] lines = new string[pieces.Length + 2];
            lines[0] = "player 0 0";
            lines[1] = "creature 2 0 Greydwarf name=Grim tamed";
            pieces.CopyTo(lines, 2);
            GameHost host = TestWorld.Start(lines);
            host.Press(KeyCode.F4);
            return host;
        }

        private static float Health(float x, float z)
        {
            return TestWorld.At<WearNTear>(x, z).GetHealthPercentage();
        }

        [Fact]
        public void RepairStructuresRepairsEveryDamagedPlayerPieceInRangeThenWaits()
        {
            // Three walls 6 m west, one of them undamaged, and one damaged wall 50 m east that
            // must stay at half health.
            GameHost host = StartWithWindow(
                "piece -6 2 name=wood_wall health=50",
                "piece -6 -2 name=wood_wall health=20",
                "piece -6 0 name=wood_wall",
                "piece 50 0 name=wood_wall health=50");

            host.Click("RepairStructures");
            host.Wait(10f);

            Assert.Equal(1f, Health(-6, 2));
            Assert.Equal(1f, Health(-6, -2));
            Assert.Equal(1f, Health(-6, 0));
            Assert.Equal(0.5f, Health(50, 0));
            Assert.Equal(GreydwarfWorker.WorkerState.WaitingForRepair, TestWorld.Worker("Grim").CurrentState);
        }

        [Fact]
        public void RepairStructuresPassesOverADamagedPieceNobodyPlaced()
        {
            GameHost host = StartWithWindow(
                "piece -1 0 name=rock_wall health=40 wild",
                "piece -8 0 name=wood_wall health=50");

            host.Click("RepairStructures");
            host.Wait(10f);

            // The third argument compares to 3 decimals; the nearer wild wall keeps its 40 percent
            // while the farther placed wall is repaired.
            Assert.Equal(0.4f, Health(-1, 0), 3);
            Assert.Equal(1f, Health(-8, 0));
        }
    }
}
