/*
 * Loads the plugin by adding it to a manager object, first on a fresh config file. The test checks
 * that every section and default is written. It then loads again after one value is edited,
 * checking that the edited value is used and the others keep their defaults.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace GreydwarfWorkers.Tests
{
    public class PluginLoadTests
    {
        [Fact]
        public void ConfigFileHoldsEverySectionAndAnEditedValueIsReadOnTheNextLoad()
        {
            TestWorld.NewConfig();
            // Server values are cleared first; otherwise they would override what the file says.
            GreydwarfWorkersConfig.ResetServerConfig();
            Engine.Reset();
            new GameObject("BepInEx_Manager").AddComponent<GreydwarfWorkersPlugin>();

            string text = File.ReadAllText(TestWorld.ConfigFile);
            Assert.Contains("[Taming]", text);
            Assert.Contains("TamingSpeedMultiplier = 1", text);
            Assert.Contains("[Worker]", text);
            Assert.Contains("ChestSearchRange = 30", text);
            Assert.Contains("[Inventory]", text);
            Assert.Contains("IngotCapacity = 10", text);
            Assert.Contains("[Farming]", text);
            Assert.Contains("FarmSeedChestSearchInterval = 60", text);

            // Replace needs the exact default text; if it did not match, the file would be
            // unchanged and the capacity would still read 20.
            File.WriteAllText(TestWorld.ConfigFile, text.Replace("WoodCapacity = 20", "WoodCapacity = 7"));
            Engine.Reset();
            new GameObject("BepInEx_Manager").AddComponent<GreydwarfWorkersPlugin>();

            Assert.Equal(7, GreydwarfWorkersConfig.EffectiveWoodCapacity);
            Assert.Equal(20, GreydwarfWorkersConfig.EffectiveStoneCapacity);
        }
    }
}
