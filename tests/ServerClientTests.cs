/*
 * Runs a networked world with two peers, Server and Client, and checks the plugin's client and
 * server rules. The client takes the server's config answer on connect and drops it when the
 * connection is lost or the server id changes. It runs its own workers' commands locally, gets
 * world objects handed over before working on them, and asks the server to plant for it. Config
 * answers and requests are sent with ZNet.RunAs to pose as either peer. Wrong senders, wrong
 * object kinds and wrong field counts must change nothing.
 */
using System;
using System.Globalization;
using System.Linq;
using GreydwarfWorkersHost;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace GreydwarfWorkers.Tests
{
    public class ServerClientTests : IDisposable
    {
        /// <summary>
        /// Peer ids; ZNet.RunAs runs a call as that peer, and the ownership asserts compare against
        /// them.
        /// </summary>
        private const long Server = 1;
        private const long Client = 2;
        private const string Seeds = "$item_carrotseeds";

        // Server values outlive the world; a test that loads the plugin alone must not see them.
        public void Dispose()
        {
            GreydwarfWorkersConfig.ResetServerConfig();
        }

        [Fact]
        public void OnConnectTheClientAppliesTheServerConfigOnceAndSetsUpTamingAgain()
        {
            // With true as the first argument, the config answer has already arrived when Start
            // returns.
            GameHost host = TestWorld.Start(true, null, "player 0 0");

            Assert.True(GreydwarfWorkersConfig.ServerConfigApplied);
            // Loaded as a client the fulings were left untameable; the server's answer turns it back on.
            MonsterAI goblin = CreatureManager.Instance.GetCreaturePrefab("Goblin").GetComponent<MonsterAI>();
            Assert.Contains(goblin.m_consumeItems, item => item.name == "Ruby");

            // The answer is not asked for again: an answer applied since stays in force.
            GreydwarfWorkersConfig.ApplyServerConfig(Fields(22));
            // Fields(22) sets wood capacity 8; five frames later it is still 8, so nothing asked
            // for and applied the server's values over it.
            host.RunFrames(5);
            Assert.Equal(8, GreydwarfWorkersConfig.EffectiveWoodCapacity);
        }

        [Fact]
        public void LosingOrChangingTheServerDropsItsValuesAndAsksAgain()
        {
            GameHost host = TestWorld.Start(true, null, "player 0 0");
            MonsterAI goblin = CreatureManager.Instance.GetCreaturePrefab("Goblin").GetComponent<MonsterAI>();
            Tameable greydwarf = CreatureManager.Instance.GetCreaturePrefab("Greydwarf").GetComponent<Tameable>();
            // The server sends Fields(22), whose fuling taming field is off, so the goblin prefab
            // loses its consumable items.
            ZNet.RunAs(Server, () => ZRoutedRpc.instance.InvokeRoutedRPC(Client, "GreydwarfWorkers_SendConfig", Fields(22)));
            Assert.Empty(goblin.m_consumeItems);

            // Losing the connection clears the applied flag and returns wood capacity to 20.
            ZNet.instance.SetServerConnection(false, Server);
            host.RunFrames(1);
            Assert.False(GreydwarfWorkersConfig.ServerConfigApplied);
            Assert.Equal(20, GreydwarfWorkersConfig.EffectiveWoodCapacity);
            // The prefabs take the local taming values again.
            Assert.Contains(goblin.m_consumeItems, item => item.name == "Ruby");
            Assert.Equal(1800f, greydwarf.m_tamingTime);

            ZNet.instance.SetServerConnection(true, Server);
            host.RunFrames(1);
            Assert.True(GreydwarfWorkersConfig.ServerConfigApplied);

            // A new server id is a new server: the values it answers replace the old ones.
            GreydwarfWorkersConfig.ApplyServerConfig(Fields(22));
            // Connecting to id 3 after an answer of 8 ends with capacity 20, so the new server's
            // answer replaced the old one.
            ZNet.instance.SetServerConnection(true, 3);
            host.RunFrames(1);
            Assert.True(GreydwarfWorkersConfig.ServerConfigApplied);
            Assert.Equal(20, GreydwarfWorkersConfig.EffectiveWoodCapacity);
        }

        [Fact]
        public void ACommandClickedOnTheClientRunsOnTheClientThatOwnsTheWorker()
        {
            GameHost host = TestWorld.Start(true, null, "player 0 0", "creature 2 0 Greydwarf name=Grim tamed");
            host.Press(KeyCode.F4);
            host.Click("RepairStructures");

            // Checked without waiting: the state changes as soon as the button is clicked, because
            // the client owns the worker.
            Assert.NotEqual(GreydwarfWorker.WorkerState.Inactive, TestWorld.Worker("Grim").CurrentState);
        }

        [Fact]
        public void ClientWorkersGetServerOwnedChestSmelterFireplaceAndWallHandedOverAndUseThem()
        {
            // The config text sets WoodCapacity to 2; 1 wood in the chest plus the 2 drops gives
            // the 3 asserted below. Each of the four workers has its own server-owned target.
            GameHost host = TestWorld.Start(true, "[Inventory]\nWoodCapacity = 2\n",
                "player 0 0",
                "creature 2 0 Greydwarf name=Grim tamed", "drop 4 0 Wood", "drop 5 0 Wood", "chest 8 0 Wood:1",
                "creature -2 0 Greydwarf name=Fern tamed", "chest -6 0 Coal:10", "smelter -8 0 maxfuel=20 maxore=10",
                "creature 0 2 Greydwarf name=Moss tamed", "chest 0 6 Resin:10",
                "fireplace 0 8 name=piece_groundtorch fuel=Resin max=4 fuel_now=1",
                "creature 0 -2 Greydwarf name=Ash tamed", "piece 0 -6 name=wood_wall health=50");
            host.Press(KeyCode.F4);
            Order(host, "Grim", "Gathering");
            Order(host, "Fern", "RefuelSmelter");
            Order(host, "Moss", "RefuelLightsources");
            Order(host, "Ash", "RepairStructures");
            host.Wait(12f);

            Container chest = TestWorld.At<Container>(8, 0);
            Smelter smelter = TestWorld.At<Smelter>(-8, 0);
            Fireplace torch = TestWorld.At<Fireplace>(0, 8);
            WearNTear wall = TestWorld.At<WearNTear>(0, -6);
            // Each target now belongs to Client, and its state shows the work was done: the torch
            // is filled from 1 to its maximum of 4.
            Assert.Equal(Client, TestWorld.Zdo(chest).GetOwner());
            Assert.Equal(3, TestWorld.Count(chest, "$item_wood"));
            Assert.Equal(Client, TestWorld.Zdo(smelter).GetOwner());
            Assert.True(TestWorld.Zdo(smelter).GetFloat(ZDOVars.s_fuel) > 0f);
            Assert.Equal(Client, TestWorld.Zdo(torch).GetOwner());
            Assert.Equal(4f, TestWorld.Zdo(torch).GetFloat(ZDOVars.s_fuel));
            Assert.Equal(Client, TestWorld.Zdo(wall).GetOwner());
            Assert.Equal(1f, wall.GetHealthPercentage());
        }

        [Fact]
        public void AClientWorkerPlantsThroughTheServerAndPaysSeedsForEachPlant()
        {
            // A 3 by 3 field takes 9 plants.
            GameHost host = TestWorld.Start(true, null, "player 20 0", "field 20 0 size=3",
                "creature 17 0 Greydwarf name=Grim tamed", "chest 16 -2 CarrotSeeds:20");
            host.Press(KeyCode.F4);
            host.Click("Plant");
            host.Wait(12f);

            GreydwarfWorker grim = TestWorld.Worker("Grim");
            Plant[] plants = UnityEngine.Object.FindObjectsByType<Plant>(FindObjectsSortMode.None);
            Assert.Equal(9, plants.Length);
            // Every plant is owned by Server, so the server created them at the client worker's
            // request.
            Assert.All(plants, plant => Assert.Equal(Server, TestWorld.Zdo(plant).GetOwner()));
            int seedsTaken = 20 - TestWorld.Count(TestWorld.At<Container>(16, -2), Seeds);
            // Each plant costs one seed: what left the chest equals the plants plus the seeds Grim
            // still carries.
            Assert.Equal(plants.Length + TestWorld.Carried(grim, Seeds), seedsTaken);
            Assert.Equal(GreydwarfWorker.WorkerState.Inactive, grim.CurrentState);
        }

        [Fact]
        public void APlantingRequestThatIsNeverAnsweredTimesOutAndPlantingCanStartAgain()
        {
            GameHost host = TestWorld.Start(true, null, "player 20 0", "field 20 0 size=3",
                "creature 17 0 Greydwarf name=Grim tamed", "chest 16 -2 CarrotSeeds:20");
            // The server gets a plant request handler that never answers, so the worker waits for
            // a reply that does not come.
            ZNet.RunAs(Server, () => ZRoutedRpc.instance.Register<ZDOID, string, Vector3>(
                "GreydwarfWorkers_FarmPlantRequest", (sender, worker, prefab, position) => { }));
            host.Press(KeyCode.F4);
            host.Click("Plant");
            // After 150 s the wait has ended and the worker is Inactive, and a new Plant click
            // starts it again.
            host.Wait(150f);

            GreydwarfWorker grim = TestWorld.Worker("Grim");
            Assert.Equal(GreydwarfWorker.WorkerState.Inactive, grim.CurrentState);
            host.Click("Plant");
            Assert.NotEqual(GreydwarfWorker.WorkerState.Inactive, grim.CurrentState);
        }

        [Fact]
        public void TheServerConfigReadsTheSameWhateverEitherSidesNumberFormat()
        {
            TestWorld.Start(false, null, "player 0 0");
            CultureInfo culture = CultureInfo.CurrentCulture;
            try
            {
                // Each pair serializes under one culture and applies under the other. de-DE writes
                // a comma as the decimal separator and en-US a dot, so 2.5 reads back only if the
                // payload ignores the current culture.
                foreach ((string server, string client) in new[] { ("de-DE", "en-US"), ("en-US", "de-DE") })
                {
                    CultureInfo.CurrentCulture = new CultureInfo(server);
                    string payload = GreydwarfWorkersConfig.SerializeServerConfig();
                    CultureInfo.CurrentCulture = new CultureInfo(client);
                    GreydwarfWorkersConfig.ApplyServerConfig(payload);
                    Assert.Equal(2.5f, GreydwarfWorkersConfig.EffectiveResourceCollectRange);
                }
            }
            finally
            {
                // Restores the culture so later tests do not run under a foreign number format.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ConfigAnswersAndWorkerCommandsAreIgnoredUnlessTheServerSendsThem()
        {
            TestWorld.Start(true, null, "player 0 0", "creature 2 0 Greydwarf name=Grim tamed");
            GreydwarfWorker grim = TestWorld.Worker("Grim");
            string payload = Fields(22);

            // Both messages come from Client, not Server, so neither may take effect.
            ZNet.RunAs(Client, () =>
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(Client, "GreydwarfWorkers_SendConfig", payload);
                ZRoutedRpc.instance.InvokeRoutedRPC(Client, "GreydwarfWorkers_RequestWorkerCommand",
                    TestWorld.Zdo(grim).m_uid, (int)GreydwarfWorkersPlugin.WorkerCommand.RepairStructures, Vector3.zero);
            });

            Assert.Equal(20, GreydwarfWorkersConfig.EffectiveWoodCapacity);
            Assert.Equal(GreydwarfWorker.WorkerState.Inactive, grim.CurrentState);
        }

        [Fact]
        public void TheServerPlantsOnlyForTheWorkersOwnerAndOnlyACataloguedCrop()
        {
            GameHost host = TestWorld.Start(true, null, "player 20 0", "field 20 0 size=3",
                "creature 17 0 Greydwarf name=Grim tamed");
            // sapling_wild is added to the network scene's prefabs so it can be spawned, but it is
            // not a catalogued crop.
            GameObject wild = Engine.NewPrefab("sapling_wild");
            wild.AddComponent<ZNetView>();
            wild.AddComponent<Plant>();
            host.NetScene.m_prefabs.Add(wild);
            ZDOID grim = TestWorld.Zdo(TestWorld.Worker("Grim")).m_uid;

            // The first request comes from Server, which does not own Grim, and the second names
            // the wild prefab; neither may plant.
            RequestPlant(Server, grim, "sapling_carrot", new Vector3(20f, 0f, 0f));
            RequestPlant(Client, grim, "sapling_wild", new Vector3(20f, 0f, 1f));
            Assert.Empty(UnityEngine.Object.FindObjectsByType<Plant>(FindObjectsSortMode.None));

            // Only the owner asking for a catalogued crop gets a plant.
            RequestPlant(Client, grim, "sapling_carrot", new Vector3(20f, 0f, 0f));
            Assert.NotNull(TestWorld.At<Plant>(20, 0));
        }

        [Fact]
        public void AnOwnershipRequestNamingTheWrongKindOfObjectLeavesTheServerTheOwner()
        {
            TestWorld.Start(true, null, "player 0 0", "creature 2 0 Greydwarf name=Grim tamed", "chest 4 0 Wood:1");
            ZDOID grim = TestWorld.Zdo(TestWorld.Worker("Grim")).m_uid;
            ZDO chest = TestWorld.Zdo(TestWorld.At<Container>(4, 0));

            // The target is a chest, but the request calls it a smelter, so ownership stays with
            // Server.
            RequestOwnership(grim, chest.m_uid, WorkerWorldObjectType.Smelter);
            Assert.Equal(Server, chest.GetOwner());

            RequestOwnership(grim, chest.m_uid, WorkerWorldObjectType.Container);
            Assert.Equal(Client, chest.GetOwner());
        }

        [Fact]
        public void ApplyServerConfigTakesOnly17_18Or22FieldsAndKeepsLocalValuesForMissingOnes()
        {
            TestWorld.Start(false, "[Taming]\nEnableFulingTaming = false\n", "player 0 0");

            // Sixteen fields are too few and are rejected.
            GreydwarfWorkersConfig.ApplyServerConfig(Fields(16));
            Assert.False(GreydwarfWorkersConfig.ServerConfigApplied);

            GreydwarfWorkersConfig.ApplyServerConfig(Fields(22));
            Assert.True(GreydwarfWorkersConfig.ServerConfigApplied);
            Assert.Equal(8, GreydwarfWorkersConfig.EffectiveWoodCapacity);
            Assert.False(GreydwarfWorkersConfig.EffectiveEnableFulingTaming);
            Assert.Equal(34f, GreydwarfWorkersConfig.EffectiveFarmSeedChestSearchRange);

            // Twenty-three fields are too many: the 99 is ignored and the earlier 8 stays.
            GreydwarfWorkersConfig.ApplyServerConfig(Fields(23).Replace("|8|", "|99|"));
            Assert.Equal(8, GreydwarfWorkersConfig.EffectiveWoodCapacity);

            // A 17-field answer is applied with wood capacity 6. It has no fuling taming or seed
            // range field, and the asserts expect taming on and the range at 30.
            GreydwarfWorkersConfig.ApplyServerConfig(Fields(17).Replace("|8|", "|6|"));
            Assert.Equal(6, GreydwarfWorkersConfig.EffectiveWoodCapacity);
            Assert.True(GreydwarfWorkersConfig.EffectiveEnableFulingTaming);
            Assert.Equal(30f, GreydwarfWorkersConfig.EffectiveFarmSeedChestSearchRange);

            // An 18-field answer carries index 17, fuling taming off, but still no seed range,
            // which stays at 30.
            GreydwarfWorkersConfig.ApplyServerConfig(Fields(18));
            Assert.False(GreydwarfWorkersConfig.EffectiveEnableFulingTaming);
            Assert.Equal(30f, GreydwarfWorkersConfig.EffectiveFarmSeedChestSearchRange);
        }

        // The first count fields of a server answer, in SerializeServerConfig's order: wood capacity
        // (index 13) 8, fuling taming (index 17) off, seed chest range (index 19) 34; 23 is too many.
        private static string Fields(int count)
        {
            string[] all =
            {
                "2", "300", "40", "6", "50", "3", "2", "10", "20", "25", "12", "14", "5", "8", "9", "11", "4",
                "false", "12", "34", "56", "2", "1"
            };
            // Take stops at the end of the array, so a count above 23 still gives 23 fields.
            return string.Join("|", all.Take(count));
        }

        /// <summary>
        /// Selects the worker by name in the open window, then clicks the command for it.
        /// </summary>
        private static void Order(GameHost host, string worker, string command)
        {
            host.Click(worker);
            host.Click(command);
        }

        /// <summary>
        /// Sends a plant request to Server, posing as the given sender.
        /// </summary>
        private static void RequestPlant(long sender, ZDOID worker, string prefab, Vector3 position)
        {
            ZNet.RunAs(sender, () => ZRoutedRpc.instance.InvokeRoutedRPC(Server, "GreydwarfWorkers_FarmPlantRequest", worker, prefab, position));
        }

        /// <summary>
        /// Always sent as Client, asking that the target be handed to Client.
        /// </summary>
        private static void RequestOwnership(ZDOID worker, ZDOID target, WorkerWorldObjectType kind)
        {
            ZNet.RunAs(Client, () => ZRoutedRpc.instance.InvokeRoutedRPC(Server, "GreydwarfWorkers_RequestWorldObjectOwnership",
                worker, target, (int)kind, Client));
        }
    }
}
