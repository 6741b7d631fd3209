/*
 * Helpers that every test uses to build a world and read its results. Start points BepInEx at a
 * new temporary config folder, removes the plugin's Harmony patches, and clears the server config
 * and the farm crop catalog before the host builds the world from its lines. As a result, no state
 * carries over from one test to the next. Lookup helpers scan the live scene by component type,
 * using hover name or position, and counting helpers sum stacks by an item's shared name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using GreydwarfWorkersHost;
using HarmonyLib;
using UnityEngine;
using Xunit;

// The stand-in's world is global, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GreydwarfWorkers.Tests
{
    /// <summary>
    /// Starts the host's world from lines, with a fresh config folder, as the program does.
    /// </summary>
    internal static class TestWorld
    {
        /// <summary>
        /// Used both for the config file name and as the Harmony id whose patches are removed.
        /// </summary>
        public const string PluginGuid = "com.modder.greydwarfworkers";

        /// <summary>
        /// Follows Paths.ConfigPath, so it points into whichever folder NewConfig chose last.
        /// </summary>
        public static string ConfigFile => Path.Combine(Paths.ConfigPath, PluginGuid + ".cfg");

        /// <summary>
        /// A fresh config folder, holding the given config text when there is one.
        /// </summary>
        public static void NewConfig(string configText = null)
        {
            // A GUID names each folder, so no test reads a file left by another. The folder is
            // created only when there is text to write, so with null the plugin finds no file at
            // all.
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "greydwarf-tests", Guid.NewGuid().ToString("N"));
            if (configText != null)
            {
                Directory.CreateDirectory(Paths.ConfigPath);
                File.WriteAllText(ConfigFile, configText);
            }
        }

        public static GameHost Start(params string[] lines)
        {
            // Runs as the server, with no config text.
            return Start(false, null, lines);
        }

        public static GameHost Start(bool client, string configText, params string[] lines)
        {
            NewConfig(configText);
            // A process loads the plugin once: the previous world's patches and server values go.
            new Harmony(PluginGuid).UnpatchAll(PluginGuid);
            // These resets happen before GameHost.Start builds the new world.
            GreydwarfWorkersConfig.ResetServerConfig();
            FarmCropCatalog.Reset();
            return GameHost.Start(lines, client);
        }

        public static GreydwarfWorker Worker(string name)
        {
            foreach (GreydwarfWorker worker in UnityEngine.Object.FindObjectsByType<GreydwarfWorker>(FindObjectsSortMode.None))
            {
                // Returns the first worker whose hover name matches, or null. If two workers share
                // a name, the one returned depends on the unsorted scene order.
                if (worker.GetComponent<Character>().GetHoverName() == name)
                {
                    return worker;
                }
            }

            return null;
        }

        public static T At<T>(float x, float z) where T : Component
        {
            foreach (T found in UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None))
            {
                // Matches only x and z within 0.01 and ignores height. Returns the first hit, or
                // null.
                if (Math.Abs(found.transform.position.x - x) < 0.01f && Math.Abs(found.transform.position.z - z) < 0.01f)
                {
                    return found;
                }
            }

            return null;
        }

        public static int Count(Container chest, string sharedName)
        {
            int count = 0;
            foreach (ItemDrop.ItemData item in chest.GetInventory().GetAllItems())
            {
                if (item.m_shared.m_name == sharedName)
                {
                    // Sums stack sizes, so 30 coal split across several stacks still counts as 30.
                    count += item.m_stack;
                }
            }

            return count;
        }

        public static int Carried(GreydwarfWorker worker, string sharedName)
        {
            // Reads the worker's own carried inventory, not a chest's.
            return worker.GetComponent<WorkerInventory>().GetAmount(sharedName);
        }

        public static ZDO Zdo(Component component)
        {
            // The ZDO holds the networked values the tests read, such as fuel and queue counts.
            return component.GetComponent<ZNetView>().GetZDO();
        }

        /// <summary>
        /// Collects every loose item in the scene with the given shared name.
        /// </summary>
        public static List<ItemDrop> Drops(string sharedName)
        {
            List<ItemDrop> drops = new List<ItemDrop>();
            foreach (ItemDrop drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                if (drop.m_itemData.m_shared.m_name == sharedName)
                {
                    drops.Add(drop);
                }
            }

            return drops;
        }
    }
}
