/*
 * Checks how the plugin makes greydwarfs and fulings tameable by copying parts of the boar prefab,
 * and how Taming config values reach those prefabs. Each test starts a new world through
 * TestWorld.Start with config text and scene lines. It then reads the resulting prefabs from the
 * creature manager or drives a spawned worker. The first test also shows the order a worker needs:
 * a gathering command is ignored while the creature is wild and takes effect once Tame has run.
 */
using GreydwarfWorkersHost;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace GreydwarfWorkers.Tests
{
    public class TamingTests
    {
        /// <summary>
        /// The three greydwarf prefabs, which must all receive the boar's food list and taming
        /// settings.
        /// </summary>
        private static readonly string[] s_greydwarfs = { "Greydwarf", "Greydwarf_Elite", "Greydwarf_Shaman" };
        /// <summary>
        /// Fuling prefabs, whose food list depends on the EnableFulingTaming setting.
        /// </summary>
        private static readonly string[] s_fulings = { "Goblin", "GoblinBrute", "GoblinShaman", "GoblinArcher" };

        /// <summary>
        /// The prefab is fetched again on every call, so checks made after a second Start see what
        /// that start produced.
        /// </summary>
        private static GameObject Prefab(string name)
        {
            return CreatureManager.Instance.GetCreaturePrefab(name);
        }

        [Fact]
        public void GreydwarfsTakeTheBoarsFoodAndTamingWithTheConfiguredSpeedAndBecomeWorkersOnceTamed()
        {
            // The multiplier is 2 and the fed duration 300. The elite stands three units from the
            // player, with a wood drop three units beyond it to gather.
            GameHost host = TestWorld.Start(
                false,
                "[Taming]\nTamingSpeedMultiplier = 2\nFedDuration = 300\n",
                "player 0 0",
                "creature 3 0 Greydwarf_Elite name=Elite",
                "drop 6 0 Wood");

            MonsterAI boarAI = Prefab("Boar").GetComponent<MonsterAI>();
            Tameable boar = Prefab("Boar").GetComponent<Tameable>();
            foreach (string name in s_greydwarfs)
            {
                MonsterAI monsterAI = Prefab(name).GetComponent<MonsterAI>();
                Tameable tameable = Prefab(name).GetComponent<Tameable>();
                Assert.Equal(boarAI.m_consumeItems, monsterAI.m_consumeItems);
                // The lists have equal contents but are separate objects, so changing a
                // greydwarf's food list leaves the boar's untouched.
                Assert.NotSame(boarAI.m_consumeItems, monsterAI.m_consumeItems);
                // 900 is the value expected with TamingSpeedMultiplier at 2; fulings under the
                // default config expect 1800.
                Assert.Equal(900f, tameable.m_tamingTime);
                Assert.Equal(300f, tameable.m_fedDuration);
                Assert.True(tameable.m_commandable);
                // The tamed effect is shared by reference, while the food list above is a separate
                // object.
                Assert.Same(boar.m_tamedEffect, tameable.m_tamedEffect);
                Assert.Equal(boar.m_tameText, tameable.m_tameText);
                Assert.NotNull(Prefab(name).GetComponent<GreydwarfWorker>());
            }

            GreydwarfWorker elite = TestWorld.Worker("Elite");
            Assert.NotNull(elite.GetComponent<WorkerInventory>());
            host.Plugin.RequestWorkerCommand(elite, GreydwarfWorkersPlugin.WorkerCommand.Gathering);
            // A command given to an untamed creature leaves it Inactive.
            Assert.Equal(GreydwarfWorker.WorkerState.Inactive, elite.CurrentState);

            ZNet.RunAs(ZNet.instance.LocalUid, () => elite.GetComponent<Tameable>().Tame());
            host.Plugin.RequestWorkerCommand(elite, GreydwarfWorkersPlugin.WorkerCommand.Gathering);
            // After taming, the same command starts gathering, and three seconds is enough to pick
            // up the single wood drop.
            host.Wait(3f);
            // Carried matches on the shared name, so the Wood drop is counted as $item_wood.
            Assert.Equal(1, TestWorld.Carried(elite, "$item_wood"));
        }

        [Fact]
        public void FulingsEatOnlyRubyWhileFulingTamingIsOnAndNothingWhenItIsOff()
        {
            // With no config text, fuling taming is on.
            TestWorld.Start("player 0 0");
            GameObject ruby = PrefabManager.Instance.GetPrefab("Ruby");
            foreach (string name in s_fulings)
            {
                // Ruby is the whole food list of every fuling.
                Assert.Equal(new[] { ruby.GetComponent<ItemDrop>() }, Prefab(name).GetComponent<MonsterAI>().m_consumeItems);
                Assert.Equal(1800f, Prefab(name).GetComponent<Tameable>().m_tamingTime);
                Assert.NotNull(Prefab(name).GetComponent<GreydwarfWorker>());
            }

            // A second world in the same test turns fuling taming off, and the prefabs are read
            // again after that start.
            TestWorld.Start(false, "[Taming]\nEnableFulingTaming = false\n", "player 0 0");
            foreach (string name in s_fulings)
            {
                Assert.Empty(Prefab(name).GetComponent<MonsterAI>().m_consumeItems);
            }

            // The greydwarf list still holds four items, so the setting affects only fulings.
            Assert.Equal(4, Prefab("Greydwarf").GetComponent<MonsterAI>().m_consumeItems.Count);
        }

        [Fact]
        public void WithoutTheBoarPrefabNoCreatureIsMadeTameable()
        {
            // With no boar to copy from, neither creature gets a Tameable, a worker component or
            // any food.
            TestWorld.Start("without Boar", "player 0 0");

            foreach (string name in new[] { "Greydwarf", "Goblin" })
            {
                Assert.Null(Prefab(name).GetComponent<Tameable>());
                Assert.Null(Prefab(name).GetComponent<GreydwarfWorker>());
                Assert.Empty(Prefab(name).GetComponent<MonsterAI>().m_consumeItems);
            }
        }
    }
}
