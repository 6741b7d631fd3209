/*
 * Checks the minimap pins kept for tamed workers. Each living tamed worker gets one pin named
 * "name - job" with the greydwarf trophy icon, and the pin follows the worker as it moves. Its
 * label shows only under the mouse. Pins are removed on death, on scene load, or when tracking is
 * turned off in the window.
 */
using System.Collections.Generic;
using GreydwarfWorkersHost;
using UnityEngine;
using Xunit;

namespace GreydwarfWorkers.Tests
{
    public class MapTrackingTests
    {
        /// <summary>
        /// Wild is untamed and so must get no pin; Fern sits 25 m south, and the wood drop at 12 m
        /// gives gathering Grim somewhere to walk.
        /// </summary>
        private static readonly string[] s_world =
        {
            "player 0 0",
            "creature 4 0 Greydwarf name=Grim tamed",
            "creature 0 -25 Greydwarf name=Fern tamed",
            "creature 10 10 Greydwarf name=Wild",
            "drop 12 0 Wood"
        };

        private static Minimap.PinData Pin(string workerName)
        {
            return Minimap.instance.m_pins.Find(pin => pin.m_name.StartsWith(workerName + " - "));
        }

        /// <summary>
        /// Sorted so the asserts do not depend on the order in which pins were added.
        /// </summary>
        private static List<string> PinNames()
        {
            List<string> names = Minimap.instance.m_pins.ConvertAll(pin => pin.m_name);
            names.Sort();
            return names;
        }

        [Fact]
        public void EachTamedLivingWorkerHasAPinWithItsJobAndTrophyIconThatFollowsIt()
        {
            GameHost host = TestWorld.Start(s_world);
            GreydwarfWorker grim = TestWorld.Worker("Grim");
            host.Plugin.RequestWorkerCommand(grim, GreydwarfWorkersPlugin.WorkerCommand.Gathering);
            host.Wait(0.6f);

            Assert.Equal(new[] { "Fern - Idle", "Grim - Gathering" }, PinNames());
            Assert.Equal("TrophyGreydwarfIcon", Pin("Grim").m_icon.name);
            Assert.Equal(new Vector3(0f, 0f, -25f), Pin("Fern").m_pos);

            host.Wait(2f);
            Assert.True(grim.transform.position.x > 6f);
            // After two more seconds the pin must be within about a metre of where Grim has
            // walked.
            Assert.True(Vector3.Distance(grim.transform.position, Pin("Grim").m_pos) <= 1.01f);

            // With the mouse at (500, 475) only Fern's name label is active, so labels show on
            // hover, not for every pin.
            Input.mousePosition = new Vector3(500f, 500f - 25f, 0f);
            host.RunFrames(1);
            Assert.True(Pin("Fern").m_NamePinData.PinNameGameObject.activeInHierarchy);
            Assert.False(Pin("Grim").m_NamePinData.PinNameGameObject.activeInHierarchy);

            TestWorld.Worker("Fern").GetComponent<Character>().SetHealth(0f);
            host.Wait(0.6f);
            Assert.Equal(new[] { "Grim - Gathering" }, PinNames());

            // Loading a scene clears every pin.
            Engine.LoadScene();
            Assert.Empty(Minimap.instance.m_pins);
        }

        [Fact]
        public void WindowButtonsTurnMapTrackingOffAndOnForTheSelectedWorkerAndForAll()
        {
            GameHost host = TestWorld.Start(s_world);
            host.Press(KeyCode.F4);
            host.Click("Fern");

            host.Click("Toggle map tracking");
            host.Wait(0.6f);
            Assert.Equal(new[] { "Grim - Idle" }, PinNames());
            Assert.Contains("On map: No", GUI.Screen);

            host.Click("Toggle map tracking");
            // Turning tracking back on restores the pin at once, without the wait that removal
            // needed.
            Assert.Equal(2, Minimap.instance.m_pins.Count);

            host.Click("Toggle map tracking for all workers");
            host.Wait(0.6f);
            Assert.Empty(Minimap.instance.m_pins);
            Assert.Contains("Map tracking for all workers: Off", GUI.Screen);

            host.Click("Toggle map tracking for all workers");
            Assert.Equal(2, Minimap.instance.m_pins.Count);
        }
    }
}
