/*
 * Each test builds a world from text lines through TestWorld, presses F4 for the worker window,
 * then clicks buttons by name or calls the plugin directly. It advances simulated time with Wait
 * or RunFrames, then reads chests, carried items, ground drops, screen lines and the last hud
 * message. The helpers below turn those readings into counts and strings.
 */
using System;
using System.Collections.Generic;
using GreydwarfWorkersHost;
using UnityEngine;
using Xunit;

namespace GreydwarfWorkers.Tests
{
    public class GatheringTests
    {
        // Grim stands at (2, 0): 25 single wood drops within 11 m of him, one that stays more than
        // ResourceSearchRange (20 m) away from wherever he gathers, the chest holding wood 10 m away
        // and an empty chest nearer.
        private static GameHost StartGatheringWorld()
        {
            List<string> lines = new List<string>
            {
                "player 0 0",
                "creature 2 0 Greydwarf name=Grim tamed",
                "chest 12 0 Wood:1",
                "chest 6 0",
                "drop 35 0 Wood"
            };
            // The loop lays out a 5 by 5 grid. i % 5 * 2 groups as (i % 5) * 2, so x runs 3, 5, 7,
            // 9, 11. i / 5 is integer division, so z runs -6, -3, 0, 3, 6. For i = 7 the drop
            // lands at (7, -3), and the farthest corner, (11, 6), is about 10.8 m from Grim.
            for (int i = 0; i < 25; i++)
            {
                lines.Add("drop " + (3 + i % 5 * 2) + " " + (-6 + i / 5 * 3) + " Wood");
            }

            GameHost host = TestWorld.Start(lines.ToArray());
            host.Press(KeyCode.F4);
            return host;
        }

        // A worker carrying 5 wood, with the window open.
        private static GreydwarfWorker StartCarryingWorld(out GameHost host)
        {
            host = TestWorld.Start("player 0 0", "creature 2 0 Greydwarf name=Grim tamed");
            host.Press(KeyCode.F4);
            GreydwarfWorker worker = TestWorld.Worker("Grim");
            // AddItem reports success as a bool; asserting it here makes a refused add fail at
            // setup instead of as a wrong count later.
            Assert.True(worker.GetComponent<WorkerInventory>().AddItem("$item_wood", 5));
            return worker;
        }

        /// <summary>
        /// Sums stack sizes, not drops, of wood lying within 0.01 m of the position in x and z;
        /// height is ignored, so a drop at another y still counts.
        /// </summary>
        private static int WoodOnGroundAt(Vector3 position)
        {
            int count = 0;
            foreach (ItemDrop drop in TestWorld.Drops("$item_wood"))
            {
                if (Math.Abs(drop.transform.position.x - position.x) < 0.01f && Math.Abs(drop.transform.position.z - position.z) < 0.01f)
                {
                    count += drop.m_itemData.m_stack;
                }
            }

            return count;
        }

        /// <summary>
        /// Returns the text after the prefix from the first screen line that has it, or null when
        /// no such line is shown.
        /// </summary>
        private static string ShownResource()
        {
            foreach (string line in GUI.Screen)
            {
                if (line.StartsWith("Gather resource: "))
                {
                    return line.Substring("Gather resource: ".Length);
                }
            }

            return null;
        }

        /// <summary>
        /// Matches a whole line exactly, so a partial text such as "Job:" alone would not match.
        /// </summary>
        private static bool WindowShows(string line)
        {
            return new List<string>(GUI.Screen).Contains(line);
        }

        [Fact]
        public void GatheringCarriesDropsInRangeToTheChestThatAlreadyHoldsWood()
        {
            GameHost host = StartGatheringWorld();

            host.Click("Gathering");
            host.Wait(90f);

            GreydwarfWorker worker = TestWorld.Worker("Grim");
            // 21 is the 1 wood already in the chest plus 20 delivered; with the 5 still carried
            // that accounts for all 25 nearby drops, while the nearer empty chest got none.
            Assert.Equal(21, TestWorld.Count(TestWorld.At<Container>(12, 0), "$item_wood"));
            Assert.Equal(0, TestWorld.Count(TestWorld.At<Container>(6, 0), "$item_wood"));
            Assert.Equal(5, TestWorld.Carried(worker, "$item_wood"));
            Assert.Equal(1, WoodOnGroundAt(new Vector3(35f, 0f, 0f)));
            // Single means the drop at 35 m is the only wood drop left anywhere.
            Assert.Single(TestWorld.Drops("$item_wood"));
        }

        [Fact]
        public void NextAndPreviousGatherResourceCycleTheSixteenResourcesAndWrapAround()
        {
            GameHost host = StartGatheringWorld();

            host.Click("NextGatherResource");

            // One step forward from the starting resource shows stone and only changes the
            // selection: the job stays inactive.
            Assert.Equal("stone", ShownResource());
            Assert.True(WindowShows("Job: Inactive"));

            host.Click("Gathering");
            host.Click("PreviousGatherResource");
            // From stone, one step back returns to wood and the next wraps to bloodgold; changing
            // the resource while gathering leaves the state at Gathering.
            host.Click("PreviousGatherResource");

            Assert.Equal("bloodgold", ShownResource());
            Assert.Equal(GreydwarfWorker.WorkerState.Gathering, TestWorld.Worker("Grim").CurrentState);

            HashSet<string> shown = new HashSet<string>();
            // Sixteen forward steps from bloodgold must show sixteen different names and end on
            // bloodgold again, which holds only if the cycle has exactly sixteen entries.
            for (int i = 0; i < 16; i++)
            {
                host.Click("NextGatherResource");
                shown.Add(ShownResource());
            }

            Assert.Equal(16, shown.Count);
            Assert.Equal("bloodgold", ShownResource());
        }

        [Fact]
        public void StopWorkingMakesTheWorkerIdleAndItPicksUpNothingMore()
        {
            GameHost host = StartGatheringWorld();
            host.Click("Gathering");
            host.Wait(3f);

            host.Click("StopWorking");
            // The count is taken right after the stop, so the check below covers only the ten
            // seconds that follow.
            int carried = TestWorld.Carried(TestWorld.Worker("Grim"), "$item_wood");
            host.Wait(10f);

            Assert.True(WindowShows("Job: Inactive"));
            Assert.Equal(carried, TestWorld.Carried(TestWorld.Worker("Grim"), "$item_wood"));
        }

        [Fact]
        public void DropInventoryLeavesTheCarriedItemsAtTheWorkerAndADropOfNothingChangesNothing()
        {
            GreydwarfWorker worker = StartCarryingWorld(out GameHost host);

            host.Click("DropInventory");

            Assert.Equal(5, WoodOnGroundAt(worker.transform.position));
            Assert.True(worker.GetComponent<WorkerInventory>().IsEmpty());

            // A second drop with an empty inventory must add no drop; Single with a count of 5
            // also shows the five wood lay as one stack.
            host.Click("DropInventory");

            Assert.Single(TestWorld.Drops("$item_wood"));
            Assert.Equal(5, WoodOnGroundAt(worker.transform.position));
        }

        [Fact]
        public void AWorkerKilledWhileCarryingLeavesItsItemsOnTheGround()
        {
            GreydwarfWorker worker = StartCarryingWorld(out GameHost host);
            // The position is read first because the killed worker is gone after the next frame,
            // and TestWorld.Worker then returns null.
            Vector3 position = worker.transform.position;

            worker.GetComponent<Character>().SetHealth(0f);
            host.RunFrames(1);

            Assert.Null(TestWorld.Worker("Grim"));
            Assert.Equal(5, WoodOnGroundAt(position));
        }

        [Fact]
        public void AFollowCommandMakesAWorkingWorkerIdleAndKeepsItFromStarting()
        {
            GameHost host = StartGatheringWorld();
            GreydwarfWorker worker = TestWorld.Worker("Grim");
            host.Click("Gathering");

            // Setting MonsterAI's follow target to the local player takes the worker out of its
            // job within one frame.
            worker.GetComponent<MonsterAI>().m_follow = Player.m_localPlayer.gameObject;
            host.RunFrames(1);

            Assert.Equal(GreydwarfWorker.WorkerState.Inactive, worker.CurrentState);

            // While it follows, neither the window button nor the plugin call starts it, and the
            // last hud message is the refusal.
            host.Click("Gathering");
            host.Plugin.StartGathering(worker);

            Assert.Equal(GreydwarfWorker.WorkerState.Inactive, worker.CurrentState);
            Assert.Equal("Could not start gathering.", MessageHud.instance.m_messages[^1]);
        }

        [Fact]
        public void PluginStartGatheringStartsAnIdleWorkerOnly()
        {
            GameHost host = StartGatheringWorld();
            GreydwarfWorker worker = TestWorld.Worker("Grim");

            host.Plugin.StartGathering(worker);

            Assert.Equal(GreydwarfWorker.WorkerState.Gathering, worker.CurrentState);
            Assert.Equal("Grim started gathering wood.", MessageHud.instance.m_messages[^1]);

            // A second call while it is gathering is refused with a message instead.
            host.Plugin.StartGathering(worker);

            Assert.Equal("Greydwarf must be idle before starting gathering.", MessageHud.instance.m_messages[^1]);
        }

        [Fact]
        public void PluginDropInventoryDropsEverythingAndSaysHowMuch()
        {
            GreydwarfWorker worker = StartCarryingWorld(out GameHost host);
            worker.GetComponent<WorkerInventory>().AddItem("$item_stone", 2);

            host.Plugin.DropInventory(worker);

            // The count is of items, 5 wood plus 2 stone, not of stacks or kinds.
            Assert.Equal("Grim dropped 7 resources.", MessageHud.instance.m_messages[^1]);
            Assert.Equal(5, WoodOnGroundAt(worker.transform.position));
            Assert.Single(TestWorld.Drops("$item_stone"));

            host.Plugin.DropInventory(worker);

            Assert.Equal("Grim inventory is empty.", MessageHud.instance.m_messages[^1]);
        }
    }
}
