/*
 * Draws an IMGUI window, while it is open, that lists the tamed GreydwarfWorker characters within
 * 30 units of the local player and shows the selected worker's job, gather resource, farm crop,
 * load and map flag. Every OnGUI pass rebuilds the list and repairs the selection before drawing
 * anything. Command and tracking buttons call into the plugin, so Initialize must run first; until
 * it does, nothing is drawn. The open state is static and shared by every instance. Update closes
 * the window on Escape and raises a flag that other code can read to ignore that same press.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GreydwarfWorkers
{
    /// <summary>
    /// The worker window, toggled with F4. It lists the tamed workers near the local player and
    /// sends the selected one the plugin's worker commands.
    /// </summary>
    public class GreydwarfWorkerUI : MonoBehaviour
    {
        // The same range the plugin's own nearest-worker searches use.
        private const float WorkerSearchRange = 30f;

        /// <summary>
        /// Static, so IsOpen can be read without an instance and all instances share one open
        /// state; OnDestroy clears both flags so a new instance starts closed and does not swallow
        /// Escape.
        /// </summary>
        private static bool s_isOpen;
        private static bool s_suppressGameMenu;

        private GreydwarfWorkersPlugin m_plugin;
        private GreydwarfWorker m_selectedWorker;
        private readonly List<GreydwarfWorker> m_workers = new List<GreydwarfWorker>();

        public static bool IsOpen => s_isOpen;

        /// <summary>
        /// True while the Escape press that closed the window is still held, so the same press
        /// does not also open the game menu.
        /// </summary>
        public static bool SuppressGameMenu => s_suppressGameMenu;

        public void Initialize(GreydwarfWorkersPlugin plugin)
        {
            m_plugin = plugin;
        }

        public void Toggle()
        {
            s_isOpen = !s_isOpen;
        }

        private void Update()
        {
            // The flag is cleared only after Escape is released, and this check runs before the
            // one below. In the frame the key goes down it is set and survives, so it lasts from
            // press to release.
            if (s_suppressGameMenu && !ZInput.GetKey(KeyCode.Escape))
            {
                s_suppressGameMenu = false;
            }

            if (s_isOpen && ZInput.GetKeyDown(KeyCode.Escape))
            {
                s_isOpen = false;
                s_suppressGameMenu = true;
            }
        }

        private void OnDestroy()
        {
            s_isOpen = false;
            s_suppressGameMenu = false;
        }

        private void OnGUI()
        {
            // m_plugin stays null until Initialize, and the tracking label and every button below
            // call into it.
            if (!s_isOpen || m_plugin == null)
            {
                return;
            }

            // The search runs on every OnGUI call, so a worker that walks out of range or stops
            // being tamed leaves the window at once.
            FindNearbyWorkers();

            GUILayout.BeginArea(new Rect(20f, 20f, 420f, 760f));
            GUILayout.Label("Greydwarf Workers");

            if (m_workers.Count == 0)
            {
                GUILayout.Label("No tamed workers nearby.");
            }

            foreach (GreydwarfWorker worker in m_workers)
            {
                if (GUILayout.Button(GetWorkerName(worker)))
                {
                    m_selectedWorker = worker;
                }
            }

            // After FindNearbyWorkers the selection is either in the current list or null, so no
            // details are drawn for a worker that has left.
            if (m_selectedWorker != null)
            {
                DrawSelectedWorker(m_selectedWorker);
            }

            GUILayout.Label("Map tracking for all workers: " + (m_plugin.WorkerMapTrackingGloballyEnabled ? "On" : "Off"));
            if (GUILayout.Button("Toggle map tracking for all workers"))
            {
                m_plugin.ToggleWorkerMapTrackingGlobally();
            }

            if (GUILayout.Button("Close"))
            {
                s_isOpen = false;
            }

            GUILayout.EndArea();
        }

        /// <summary>
        /// Tamed workers within range of the local player. A selection that left the list falls
        /// back to the first worker.
        /// </summary>
        private void FindNearbyWorkers()
        {
            m_workers.Clear();

            if (Player.m_localPlayer != null)
            {
                List<Character> characters = new List<Character>();
                Character.GetCharactersInRange(Player.m_localPlayer.transform.position, WorkerSearchRange, characters);

                foreach (Character character in characters)
                {
                    GreydwarfWorker worker = character.GetComponent<GreydwarfWorker>();
                    Tameable tameable = character.GetComponent<Tameable>();
                    if (worker == null || tameable == null || !tameable.IsTamed())
                    {
                        continue;
                    }

                    m_workers.Add(worker);
                }
            }

            // Example: with A and B in range and C selected but 40 units away, C is dropped and A
            // becomes selected. With no worker in range the selection becomes null.
            if (m_selectedWorker == null || !m_workers.Contains(m_selectedWorker))
            {
                m_selectedWorker = m_workers.Count > 0 ? m_workers[0] : null;
            }
        }

        private void DrawSelectedWorker(GreydwarfWorker worker)
        {
            GUILayout.Label("Name: " + GetWorkerName(worker));
            GUILayout.Label("Job: " + worker.CurrentState);
            GUILayout.Label("Gather resource: " + worker.GetCurrentResourceDefinition().DisplayName);
            GUILayout.Label("Farm crop: " + worker.GetCurrentFarmCropDisplayName());

            string carried = "nothing";
            WorkerInventory inventory = worker.GetComponent<WorkerInventory>();
            if (inventory != null && !inventory.IsEmpty())
            {
                List<string> parts = new List<string>();
                foreach (KeyValuePair<string, int> item in inventory.GetAllItems())
                {
                    parts.Add(item.Value + " " + item.Key);
                }

                carried = string.Join(", ", parts);
            }

            GUILayout.Label("Carrying: " + carried);
            GUILayout.Label("On map: " + (m_plugin.IsWorkerMapTrackingEnabled(worker) ? "Yes" : "No"));

            // One button a command: the enum is the list of commands, and RequestWorkerCommand
            // routes each through the server to the worker's owner.
            foreach (GreydwarfWorkersPlugin.WorkerCommand command in System.Enum.GetValues(typeof(GreydwarfWorkersPlugin.WorkerCommand)))
            {
                if (GUILayout.Button(command.ToString()))
                {
                    m_plugin.RequestWorkerCommand(worker, command);
                }
            }

            if (GUILayout.Button("Toggle map tracking"))
            {
                m_plugin.ToggleWorkerMapTracking(worker);
            }
        }

        private static string GetWorkerName(GreydwarfWorker worker)
        {
            Character character = worker.GetComponent<Character>();
            // Falls back to the GameObject's name when the worker has no Character component.
            return character != null ? character.GetHoverName() : worker.name;
        }
    }
}
