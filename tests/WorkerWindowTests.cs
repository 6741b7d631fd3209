/*
 * Drives the worker window through the host's Press, Click and RunFrames, and reads what it drew
 * from GUI.Screen. The first test checks which workers are listed and that a command goes only to
 * the selected one. It also checks that the Escape press closing the window does not open the game
 * menu until a frame has passed. The second test checks that while the window is open, attack and
 * left-mouse input read as released, player control refuses input and the cursor is unlocked, all
 * reverting on close.
 */
using GreydwarfWorkersHost;
using UnityEngine;
using Xunit;

namespace GreydwarfWorkers.Tests
{
    public class WorkerWindowTests
    {
        [Fact]
        public void WindowListsNearbyTamedWorkersSendsTheSelectedOneItsCommandAndEscapeClosesItWithoutTheGameMenu()
        {
            // Grim and Fern are tamed and near the player. Wild is near but untamed, and Far is
            // tamed but forty units out, so each exclusion has a single cause.
            GameHost host = TestWorld.Start(
                "player 0 0",
                "creature 4 3 Greydwarf name=Grim tamed",
                "creature 5 -3 Greydwarf name=Fern tamed",
                "creature 10 0 Greydwarf name=Wild",
                "creature 40 0 Greydwarf name=Far tamed",
                "drop 8 -3 Wood");

            host.Press(KeyCode.F4);
            Assert.True(GreydwarfWorkerUI.IsOpen);
            Assert.Contains("[Grim]", GUI.Screen);
            Assert.Contains("[Fern]", GUI.Screen);
            Assert.DoesNotContain("[Wild]", GUI.Screen);
            Assert.DoesNotContain("[Far]", GUI.Screen);

            // Selecting Fern first makes the Gathering click apply to that worker alone, so Grim
            // stays Inactive.
            host.Click("Fern");
            host.Click("Gathering");
            Assert.Contains("Name: Fern", GUI.Screen);
            Assert.NotEqual(GreydwarfWorker.WorkerState.Inactive, TestWorld.Worker("Fern").CurrentState);
            Assert.Equal(GreydwarfWorker.WorkerState.Inactive, TestWorld.Worker("Grim").CurrentState);

            // The Escape press that closes the window must not also reach the game menu, which
            // stays hidden.
            host.Press(KeyCode.Escape);
            Assert.False(GreydwarfWorkerUI.IsOpen);
            Assert.False(Menu.instance.m_visible);
            Assert.Empty(GUI.Screen);

            // Once that press is released, Escape opens the game menu again.
            host.RunFrames(1);
            // SuppressGameMenu has dropped after one frame, so the next Escape opens the menu.
            Assert.False(GreydwarfWorkerUI.SuppressGameMenu);
            host.Press(KeyCode.Escape);
            Assert.True(Menu.instance.m_visible);
        }

        [Fact]
        public void WhileTheWindowIsOpenAttackMouseAndLookAreBlockedAndTheCursorFreedUntilItCloses()
        {
            GameHost host = TestWorld.Start("player 0 0", "creature 4 3 Greydwarf name=Grim tamed");
            PlayerController controller = Player.m_localPlayer.GetComponent<PlayerController>();
            // The buttons are held before the window opens, to show whether the window hides input
            // that is already pressed.
            ZInput.SetButton("Attack", true);
            ZInput.SetButton("Use", true);
            ZInput.SetMouseButton(0, true);
            try
            {
                host.Press(KeyCode.F4);
                Assert.False(ZInput.GetButtonDown("Attack"));
                Assert.False(ZInput.GetButton("Attack"));
                // Use still passes while the window is open, unlike Attack.
                Assert.True(ZInput.GetButtonDown("Use"));
                Assert.False(ZInput.GetMouseButtonDown(0));
                Assert.False(ZInput.GetMouseButton(0));
                // TakeInput(true) is refused while the window is open, but TakeInput(false) still
                // passes.
                Assert.False(controller.TakeInput(true));
                Assert.True(controller.TakeInput(false));
                Assert.Equal(CursorLockMode.None, Cursor.lockState);
                Assert.True(Cursor.visible);

                host.Click("Close");
                Assert.False(GreydwarfWorkerUI.IsOpen);
                Assert.True(ZInput.GetButtonDown("Attack"));
                Assert.True(ZInput.GetButton("Attack"));
                Assert.True(ZInput.GetMouseButtonDown(0));
                Assert.True(ZInput.GetMouseButton(0));
                Assert.True(controller.TakeInput(true));
                Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
                Assert.False(Cursor.visible);
            }
            finally
            {
                // Input state is global, so the held buttons are released even when an assertion
                // fails, leaving later tests unaffected.
                ZInput.SetButton("Attack", false);
                ZInput.SetButton("Use", false);
                ZInput.SetMouseButton(0, false);
            }
        }
    }
}
