/*
 * Registers the mod with BepInEx, applies the Harmony patches nested in this class, and makes
 * vanilla Greydwarves tameable by copying the Boar's food list and taming effects onto their
 * prefabs. Fulings are made tameable the same way when the config allows it. F4 opens a worker
 * panel; while it is open, the input patches block camera look, mouse buttons, attack buttons and
 * the game menu. A command for a worker goes out as a routed RPC: a client sends it to the server,
 * the server forwards it to whichever peer owns the worker's ZDO, and only that owner changes the
 * worker's state. Each client also asks the server for its config once per connection and
 * reapplies the Fuling taming setting when the answer arrives or when the connection ends.
 */
using BepInEx;
using UnityEngine.SceneManagement;
using HarmonyLib;
using Jotunn.Managers;
using System.Collections.Generic;
using UnityEngine;

namespace GreydwarfWorkers
{
    /// <summary>
    /// The Harmony ID created in Awake repeats this plugin GUID. The Jotunn dependency is needed
    /// because CreatureManager and PrefabManager supply every prefab this class edits.
    /// </summary>
    [BepInPlugin("com.modauthor.greydwarfworkers", "Greydwarf Workers", "3.10.2")]
    [BepInDependency("com.jotunn.jotunn")]
    public class GreydwarfWorkersPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Commands cross the network as plain ints, so the order here fixes each wire value:
        /// StopWorking is 0 and RepairStructures is 9. RPC_RequestWorkerCommand and
        /// HandleWorkerCommandRequest both reject anything outside 0 to 9, so a new member must
        /// also widen those checks.
        /// </summary>
        public enum WorkerCommand
        {
            StopWorking,
            Gathering,
            RefuelSmelter,
            PutOreInSmelter,
            RefuelLightsources,
            RefuelCharcoalKiln,
            /// <summary>
            /// ExecuteWorkerCommand handles this without first setting the worker Inactive, so the
            /// current job keeps running after the drop.
            /// </summary>
            DropInventory,
            /// <summary>
            /// The two cycle commands change the gather resource and leave the worker's state as it
            /// is.
            /// </summary>
            PreviousGatherResource,
            NextGatherResource,
            RepairStructures
        }

        /// <summary>
        /// Lives on its own DontDestroyOnLoad object made in Awake. Update only toggles it.
        /// </summary>
        private GreydwarfWorkerUI m_workerUI;
        /// <summary>
        /// Assigned in Awake. The static RPC handlers reach the logger and the instance methods
        /// through it, and they return early while it is null.
        /// </summary>
        private static GreydwarfWorkersPlugin s_instance;
        /// <summary>
        /// ZRoutedRpc routes by name, so these strings must match on every peer. The worker command
        /// carries a ZDOID and an int.
        /// </summary>
        private const string WorkerCommandRPC = "GreydwarfWorkers_RequestWorkerCommand";
        /// <summary>
        /// A client sends this with no payload, and the server answers with ConfigResponseRPC
        /// carrying the serialized config string.
        /// </summary>
        private const string ConfigRequestRPC = "GreydwarfWorkers_RequestConfig";
        private const string ConfigResponseRPC = "GreydwarfWorkers_SendConfig";
        /// <summary>
        /// Holds the ZRoutedRpc the handlers were registered on. Game.Start running again with the
        /// same instance registers nothing, while a new instance is registered.
        /// </summary>
        private static ZRoutedRpc s_registeredRoutedRpc;
        /// <summary>
        /// True once a config request has gone to the current server. It is cleared when the server
        /// changes or the connection is lost, so the next Update asks again.
        /// </summary>
        private bool m_configRequested;
        /// <summary>
        /// Uid of the server peer whose config is in use; 0 means no server is known.
        /// </summary>
        private long m_configServerUid;

        private void Awake()
        {
            // Assigned before anything else, so the static RPC handlers have an instance as soon
            // as any of them run.
            s_instance = this;

            Logger.LogInfo("Greydwarf Workers loaded!");

            // The config must be bound before creature setup, because MakeCreatureTameable and
            // ApplyFulingTamingSetting read its values.
            GreydwarfWorkersConfig.Initialize(Config);

            Logger.LogInfo("Greydwarf Workers configuration initialized.");

            // PatchAll applies every HarmonyPatch class in this assembly, including the nested
            // input, menu and Game.Start patches below.
            Harmony harmony = new Harmony("com.modauthor.greydwarfworkers");
            harmony.PatchAll();

            // Prefab editing waits for Jotunn's signal that vanilla creatures exist. The handler
            // unsubscribes itself after a successful run.
            CreatureManager.OnVanillaCreaturesAvailable += MakeGreydwarvesTameable;

            // The panel sits on its own GameObject marked DontDestroyOnLoad, so it survives scene
            // loads.
            GameObject uiObject = new GameObject("GreydwarfWorkerUI");
            DontDestroyOnLoad(uiObject);

            m_workerUI = uiObject.AddComponent<GreydwarfWorkerUI>();
            m_workerUI.Initialize(this);

            // Removed again in OnDestroy.
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private void Update()
        {
            // A server never requests config; it answers requests in RPC_RequestConfig. With no
            // ZNet at all, config sync is skipped, but the F4 check below still runs.
            if (ZNet.instance != null && !ZNet.instance.IsServer())
            {
                ZNetPeer serverPeer = ZNet.instance.GetServerPeer();

                if (serverPeer == null)
                {
                    // The reset runs only when server state was actually in effect. Without this
                    // condition, a client with no server peer would reset and rewrite the Fuling
                    // prefabs on every frame.
                    if (m_configServerUid != 0 || GreydwarfWorkersConfig.ServerConfigApplied)
                    {
                        GreydwarfWorkersConfig.ResetServerConfig();
                        // The Fuling prefabs still hold the server's choice, so the local one is
                        // applied again.
                        ApplyFulingTamingSettingFromServer();
                    }

                    // Clearing both values means the next server peer seen triggers a fresh
                    // request, even if it has the same uid.
                    m_configRequested = false;
                    m_configServerUid = 0;
                }
                else
                {
                    // A different uid means a different connection. The old server's values are
                    // dropped before the new request so they are never mixed with the new
                    // server's.
                    if (m_configServerUid != serverPeer.m_uid)
                    {
                        m_configServerUid = serverPeer.m_uid;
                        m_configRequested = false;
                        GreydwarfWorkersConfig.ResetServerConfig();
                    }

                    // If ZRoutedRpc does not exist yet, m_configRequested stays false and the
                    // request is tried again on a later frame.
                    if (ZRoutedRpc.instance != null && !m_configRequested)
                    {
                        Logger.LogInfo("[Greydwarf Workers] Requesting server configuration.");

                        ZRoutedRpc.instance.InvokeRoutedRPC(
                            serverPeer.m_uid,
                            ConfigRequestRPC
                        );

                        // Nothing clears this while the same server uid stays connected, so one
                        // request is sent per connection.
                        m_configRequested = true;
                    }
                }
            }

            // F4 toggles the worker panel on server and client alike. m_workerUI may be null if
            // its component was destroyed.
            if (ZInput.GetKeyDown(KeyCode.F4, true))
            {
                if (m_workerUI != null)
                    m_workerUI.Toggle();
            }
        }

        /// <summary>
        /// Clears GreydwarfWorker's static container, smelter and fireplace caches on every scene
        /// load, so nothing cached in the previous scene carries over.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            GreydwarfWorker.ResetContainerCache();
            GreydwarfWorker.ResetSmelterCache();
            GreydwarfWorker.ResetFireplaceCache();
        }

        /// <summary>
        /// Only the scene hook is removed here; the Harmony patches and the prefab changes stay in
        /// place.
        /// </summary>
        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        // --- HARMONY PATCHES ---

        [HarmonyPatch(typeof(PlayerController), "TakeInput", new System.Type[] { typeof(bool) })]
        private static class PlayerControllerTakeInputPatch
        {
            // With the panel open, the original TakeInput is skipped. Look input returns false, so
            // the mouse no longer turns the camera. Every other call returns true, so that input
            // is still taken while the cursor is free.
            private static bool Prefix(bool look, ref bool __result)
            {
                // Returning true lets the original method run and produce the result.
                if (!GreydwarfWorkerUI.IsOpen)
                    return true;

                if (look)
                {
                    __result = false;
                    return false;
                }

                __result = true;
                return false;
            }
        }

        /// <summary>
        /// While the panel is open, the camera's own mouse capture is skipped. The cursor is forced
        /// unlocked and visible on every call, so the game cannot relock it over the panel.
        /// </summary>
        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        private static class GameCameraUpdateMouseCapturePatch
        {
            private static bool Prefix()
            {
                if (!GreydwarfWorkerUI.IsOpen)
                    return true;

                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;

                return false;
            }
        }

        /// <summary>
        /// The three mouse-button patches report every button index as not pressed while the panel
        /// is open. Game code that polls ZInput therefore never sees clicks meant for the panel.
        /// </summary>
        [HarmonyPatch(typeof(ZInput), "GetMouseButtonDown")]
        private static class BlockMouseButtonDownWhileUIOpen
        {
            /// <summary>
            /// Setting __result and returning false makes Harmony skip ZInput's own check and hand
            /// false to the caller.
            /// </summary>
            private static bool Prefix(int button, ref bool __result)
            {
                if (!GreydwarfWorkerUI.IsOpen)
                    return true;

                __result = false;
                return false;
            }
        }

        /// <summary>
        /// The held state is reported false as well, so a button already held when the panel opens
        /// stops counting as held.
        /// </summary>
        [HarmonyPatch(typeof(ZInput), "GetMouseButton")]
        private static class BlockMouseButtonWhileUIOpen
        {
            private static bool Prefix(int button, ref bool __result)
            {
                if (!GreydwarfWorkerUI.IsOpen)
                    return true;

                __result = false;
                return false;
            }
        }

        /// <summary>
        /// Release is blocked too, so code waiting for a button-up event sees none while the panel
        /// is open.
        /// </summary>
        [HarmonyPatch(typeof(ZInput), "GetMouseButtonUp")]
        private static class BlockMouseButtonUpWhileUIOpen
        {
            private static bool Prefix(int button, ref bool __result)
            {
                if (!GreydwarfWorkerUI.IsOpen)
                    return true;

                __result = false;
                return false;
            }
        }

        /// <summary>
        /// Only the four attack button names are blocked. All other named buttons go through to
        /// ZInput unchanged.
        /// </summary>
        [HarmonyPatch(typeof(ZInput), "GetButtonDown")]
        private static class BlockAttackButtonDownWhileUIOpen
        {
            private static bool Prefix(string name, ref bool __result)
            {
                if (!GreydwarfWorkerUI.IsOpen)
                    return true;

                // Names are matched by exact string comparison, covering both the mouse and the
                // joystick variants of primary and secondary attack.
                if (name == "Attack" ||
                    name == "SecondaryAttack" ||
                    name == "JoyAttack" ||
                    name == "JoySecondaryAttack")
                {
                    __result = false;
                    return false;
                }

                // Non-attack buttons fall through to the original method even while the panel is
                // open.
                return true;
            }
        }

        /// <summary>
        /// Same name filter as the button-down patch, applied to the held state.
        /// </summary>
        [HarmonyPatch(typeof(ZInput), "GetButton")]
        private static class BlockAttackButtonWhileUIOpen
        {
            private static bool Prefix(string name, ref bool __result)
            {
                if (!GreydwarfWorkerUI.IsOpen)
                    return true;

                if (name == "Attack" ||
                    name == "SecondaryAttack" ||
                    name == "JoyAttack" ||
                    name == "JoySecondaryAttack")
                {
                    __result = false;
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Same filter applied to release, so down, held and up all agree while the panel is open.
        /// </summary>
        [HarmonyPatch(typeof(ZInput), "GetButtonUp")]
        private static class BlockAttackButtonUpWhileUIOpen
        {
            private static bool Prefix(string name, ref bool __result)
            {
                if (!GreydwarfWorkerUI.IsOpen)
                    return true;

                if (name == "Attack" ||
                    name == "SecondaryAttack" ||
                    name == "JoyAttack" ||
                    name == "JoySecondaryAttack")
                {
                    __result = false;
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Menu.Update is skipped entirely while the panel is open or while
        /// GreydwarfWorkerUI.SuppressGameMenu is set, so the game menu cannot react to input during
        /// those times.
        /// </summary>
        [HarmonyPatch(typeof(Menu), "Update")]
        private static class BlockGameMenuWhileWorkerUIOpen
        {
            private static bool Prefix()
            {
                if (GreydwarfWorkerUI.IsOpen || GreydwarfWorkerUI.SuppressGameMenu)
                    return false;

                return true;
            }
        }

        /// <summary>
        /// Registration is tied to Game.Start rather than Awake. RegisterWorkerRPC returns early if
        /// ZRoutedRpc.instance is still null.
        /// </summary>
        [HarmonyPatch(typeof(Game), "Start")]
        private static class GameStartPatch
        {
            private static void Postfix()
            {
                RegisterWorkerRPC();
            }
        }

        /// <summary>
        /// Registers the three handlers on the current ZRoutedRpc. The comparison with
        /// s_registeredRoutedRpc makes repeat calls for the same instance do nothing.
        /// </summary>
        private static void RegisterWorkerRPC()
        {
            if (ZRoutedRpc.instance == null)
                return;

            if (s_registeredRoutedRpc == ZRoutedRpc.instance)
                return;

            s_registeredRoutedRpc = ZRoutedRpc.instance;

            // The generic arguments must match what RequestWorkerCommand and
            // HandleWorkerCommandRequest send: a ZDOID followed by an int.
            ZRoutedRpc.instance.Register<ZDOID, int>(
                WorkerCommandRPC,
                RPC_RequestWorkerCommand
            );

            // The config request has no payload, so the non-generic Register is used and the
            // handler receives only the sender's uid.
            ZRoutedRpc.instance.Register(
                ConfigRequestRPC,
                RPC_RequestConfig
            );

            ZRoutedRpc.instance.Register<string>(
                ConfigResponseRPC,
                RPC_ReceiveConfig
            );

            if (s_instance != null)
            {
                s_instance.Logger.LogInfo(
                    "[Greydwarf Workers] Worker command RPC registered."
                );
            }
        }

        /// <summary>
        /// Server side of the config handshake. It serializes the server's config and sends it back
        /// only to the peer that asked, using that sender uid as the target.
        /// </summary>
        private static void RPC_RequestConfig(long sender)
        {
            if (s_instance == null ||
                ZNet.instance == null ||
                ZRoutedRpc.instance == null)
                return;

            // A client that receives this request ignores it, so only the server ever answers.
            if (!ZNet.instance.IsServer())
                return;

            s_instance.Logger.LogInfo(
                "[Greydwarf Workers] Server received config request."
            );

            string configData =
                GreydwarfWorkersConfig.SerializeServerConfig();

            ZRoutedRpc.instance.InvokeRoutedRPC(
                sender,
                ConfigResponseRPC,
                configData
            );
        }

        /// <summary>
        /// Client side of the handshake. The payload is applied only when it comes from the current
        /// server peer; a response from any other sender, or one arriving on the server, is
        /// dropped. After applying it, the Fuling prefabs are rewritten to match the server's
        /// setting.
        /// </summary>
        private static void RPC_ReceiveConfig(
            long sender,
            string configData
        )
        {
            if (s_instance == null || ZNet.instance == null)
                return;

            if (ZNet.instance.IsServer())
                return;

            ZNetPeer serverPeer = ZNet.instance.GetServerPeer();

            // Comparing against the current server uid also drops a late answer from a server the
            // client is no longer connected to.
            if (serverPeer == null || sender != serverPeer.m_uid)
                return;

            s_instance.Logger.LogInfo(
                "[Greydwarf Workers] Client received config response."
            );

            GreydwarfWorkersConfig.ApplyServerConfig(configData);

            // Must follow ApplyServerConfig, because ApplyFulingTamingSetting reads
            // GreydwarfWorkersConfig.EffectiveEnableFulingTaming.
            s_instance.ApplyFulingTamingSettingFromServer();

            s_instance.Logger.LogInfo(
                "[Greydwarf Workers] Received server configuration."
            );
        }

        /// <summary>
        /// Looks up the Boar's Tameable and the Ruby item again, then applies the Fuling setting. A
        /// missing prefab or component is logged, and the Fuling prefabs are left as they were.
        /// </summary>
        private void ApplyFulingTamingSettingFromServer()
        {
            GameObject boarPrefab =
                CreatureManager.Instance.GetCreaturePrefab("Boar");

            if (boarPrefab == null)
            {
                Logger.LogError("Could not find the Boar prefab!");
                return;
            }

            Tameable boarTameable =
                boarPrefab.GetComponent<Tameable>();

            if (boarTameable == null)
            {
                Logger.LogError("Boar does not have a Tameable component!");
                return;
            }

            GameObject rubyPrefab =
                Jotunn.Managers.PrefabManager.Instance.GetPrefab("Ruby");

            if (rubyPrefab == null)
            {
                Logger.LogError("Could not find the Ruby prefab!");
                return;
            }

            ItemDrop rubyItem =
                rubyPrefab.GetComponent<ItemDrop>();

            if (rubyItem == null)
            {
                Logger.LogError(
                    "Ruby prefab does not have an ItemDrop component!"
                );
                return;
            }

            ApplyFulingTamingSetting(
                boarTameable,
                rubyItem
            );
        }

        // --- SERVER AUTHORITY ---

        public void RequestWorkerCommand(
            GreydwarfWorker worker,
            WorkerCommand command
        )
        {
            // Entry point for worker commands issued on this peer. It resolves the worker's ZDOID,
            // then handles the request directly when this peer is the server, or sends it to the
            // server otherwise. A missing worker, invalid ZNetView, missing ZDO, missing RPC
            // system or missing server peer ends the call silently.
            if (worker == null)
                return;

            ZNetView workerNetView =
                worker.GetComponent<ZNetView>();

            if (workerNetView == null || !workerNetView.IsValid())
                return;

            ZDO workerZDO = workerNetView.GetZDO();

            if (workerZDO == null)
                return;

            if (ZRoutedRpc.instance == null || ZNet.instance == null)
                return;

            // The ZDOID is sent instead of the object because it names the same worker on every
            // peer.
            ZDOID workerId = workerZDO.m_uid;

            if (ZNet.instance.IsServer())
            {
                // The server passes its own uid as sender and goes straight to the owner lookup,
                // with no RPC to itself.
                HandleWorkerCommandRequest(
                    ZNet.GetUID(),
                    workerId,
                    (int)command
                );
            }
            else
            {
                ZNetPeer serverPeer =
                    ZNet.instance.GetServerPeer();

                if (serverPeer == null)
                    return;

                // The enum is cast to int to match the registered ZDOID and int handler.
                ZRoutedRpc.instance.InvokeRoutedRPC(
                    serverPeer.m_uid,
                    WorkerCommandRPC,
                    workerId,
                    (int)command
                );
            }
        }

        /// <summary>
        /// Receives WorkerCommandRPC on both server and clients. On the server, the request goes to
        /// HandleWorkerCommandRequest, which runs it or forwards it. On a client this is the last
        /// hop: the command runs only if the current server sent it, so one client's request
        /// reaches another client's worker only through the server.
        /// </summary>
        private static void RPC_RequestWorkerCommand(
            long sender,
            ZDOID workerId,
            int commandValue
        )
        {
            if (s_instance == null ||
                ZNet.instance == null ||
                ZRoutedRpc.instance == null)
                return;

            // Only 0 to 9, the ten WorkerCommand values, pass; a value such as 10 or -1 is ignored
            // before the cast.
            if (commandValue < 0 || commandValue > 9)
                return;

            WorkerCommand command =
                (WorkerCommand)commandValue;

            if (ZNet.instance.IsServer())
            {
                HandleWorkerCommandRequest(
                    sender,
                    workerId,
                    commandValue
                );
                return;
            }

            ZNetPeer serverPeer =
                ZNet.instance.GetServerPeer();

            if (serverPeer == null ||
                sender != serverPeer.m_uid)
                return;

            s_instance.ExecuteWorkerCommand(
                workerId,
                command
            );
        }

        /// <summary>
        /// Runs only on the server. It reads the worker's ZDO and sends the command to the peer
        /// that owns it, because ExecuteWorkerCommand acts only on the owner. When the server
        /// itself owns the worker, the command runs here without an RPC.
        /// </summary>
        private static void HandleWorkerCommandRequest(
            long sender,
            ZDOID workerId,
            int commandValue
        )
        {
            if (s_instance == null ||
                ZNet.instance == null ||
                ZRoutedRpc.instance == null ||
                ZDOMan.instance == null)
                return;

            // Checked again because the server's own path from RequestWorkerCommand reaches here
            // without passing through RPC_RequestWorkerCommand.
            if (commandValue < 0 || commandValue > 9)
                return;

            ZDO workerZDO =
                ZDOMan.instance.GetZDO(workerId);

            // A ZDOID the server does not know, or whose ZDO is invalid, ends the request here.
            if (workerZDO == null || !workerZDO.IsValid())
                return;

            long workerOwner =
                workerZDO.GetOwner();

            if (workerOwner == ZNet.GetUID())
            {
                s_instance.ExecuteWorkerCommand(
                    workerId,
                    (WorkerCommand)commandValue
                );
            }
            else
            {
                // The owner's RPC_RequestWorkerCommand accepts this forward because its sender is
                // the server.
                ZRoutedRpc.instance.InvokeRoutedRPC(
                    workerOwner,
                    WorkerCommandRPC,
                    workerId,
                    commandValue
                );
            }
        }

        /// <summary>
        /// Applies a command to this peer's instance of the worker. The object must be loaded here,
        /// owned by this peer and tamed; otherwise nothing happens. Job commands first set the
        /// worker Inactive and then the job's starting state, so a command given during another job
        /// still starts from idle.
        /// </summary>
        private void ExecuteWorkerCommand(
            ZDOID workerId,
            WorkerCommand command
        )
        {
            if (ZNetScene.instance == null)
                return;

            GameObject workerObject =
                ZNetScene.instance.FindInstance(workerId);

            if (workerObject == null)
                return;

            GreydwarfWorker worker =
                workerObject.GetComponent<GreydwarfWorker>();

            if (worker == null)
                return;

            // Ownership is checked again where the command actually runs, so only the owning peer
            // changes the worker's state.
            if (!worker.IsNetworkOwner)
                return;

            Tameable workerTameable =
                worker.GetComponent<Tameable>();

            // Untamed creatures ignore commands even when a request names them.
            if (workerTameable == null ||
                !workerTameable.IsTamed())
                return;

            switch (command)
            {
                case WorkerCommand.StopWorking:
                    worker.SetState(
                        GreydwarfWorker.WorkerState.Inactive
                    );
                    break;

                // Unlike StartGathering, there is no idle check here. The worker is forced
                // Inactive first, and the results of both SetState calls are not reported.
                case WorkerCommand.Gathering:
                    worker.SetState(
                        GreydwarfWorker.WorkerState.Inactive
                    );
                    worker.SetState(
                        GreydwarfWorker.WorkerState.Gathering
                    );
                    break;

                // Mirrors RefuelSmelter. With no coal in the worker inventory, the worker first
                // looks for a supply chest; otherwise it heads to a smelter. For example, 0 coal
                // leads to SearchingForSupplyChest and 5 coal leads to SearchingForSmelter.
                case WorkerCommand.RefuelSmelter:
                    worker.SetState(
                        GreydwarfWorker.WorkerState.Inactive
                    );

                    WorkerInventory smelterInventory =
                        worker.GetComponent<WorkerInventory>();

                    // A worker without a WorkerInventory stays Inactive, since the state was
                    // already reset above.
                    if (smelterInventory == null)
                        break;

                    if (
                        smelterInventory.GetAmount(
                            "$item_coal"
                        ) <= 0
                    )
                        worker.SetState(
                            GreydwarfWorker.WorkerState
                                .SearchingForSupplyChest
                        );
                    else
                        worker.SetState(
                            GreydwarfWorker.WorkerState
                                .SearchingForSmelter
                        );

                    break;

                case WorkerCommand.PutOreInSmelter:
                    worker.SetState(
                        GreydwarfWorker.WorkerState.Inactive
                    );
                    worker.SetState(
                        GreydwarfWorker.WorkerState
                            .SearchingForOreSmelter
                    );
                    break;

                case WorkerCommand.RefuelLightsources:
                    worker.SetState(
                        GreydwarfWorker.WorkerState.Inactive
                    );
                    worker.SetState(
                        GreydwarfWorker.WorkerState
                            .SearchingForFireplace
                    );
                    break;

                case WorkerCommand.RefuelCharcoalKiln:
                    worker.SetState(
                        GreydwarfWorker.WorkerState.Inactive
                    );
                    worker.SetState(
                        GreydwarfWorker.WorkerState
                            .SearchingForKiln
                    );
                    break;

                case WorkerCommand.RepairStructures:
                    worker.SetState(
                        GreydwarfWorker.WorkerState.Inactive
                    );
                    worker.SetState(
                        GreydwarfWorker.WorkerState
                            .SearchingForRepairTarget
                    );
                    break;

                // Dropping does not touch the worker's state, and a missing or empty inventory
                // makes this a no-op.
                case WorkerCommand.DropInventory:
                    WorkerInventory workerInventory =
                        worker.GetComponent<WorkerInventory>();

                    if (
                        workerInventory == null ||
                        workerInventory.IsEmpty()
                    )
                        break;

                    workerInventory.DropAllItems();
                    break;

                // Resource cycling also leaves the current state unchanged.
                case WorkerCommand.PreviousGatherResource:
                    worker.PreviousGatherResource();
                    break;

                case WorkerCommand.NextGatherResource:
                    worker.NextGatherResource();
                    break;
            }
        }
        // --- ACTIONS ---

        public void StartGathering(GreydwarfWorker worker)
        {
            // Acts on the worker directly and reports to the player through MessageHud. It refuses
            // unless the worker is Inactive, unlike ExecuteWorkerCommand, which resets the worker
            // first.
            if (worker == null)
                return;

            if (worker.CurrentState != GreydwarfWorker.WorkerState.Inactive)
            {
                MessageHud.instance.ShowMessage(
                    MessageHud.MessageType.Center,
                    "Greydwarf must be idle before starting gathering.");

                return;
            }

            // SetState reports whether the change took effect; false shows the failure message
            // instead of the gathering message.
            bool started =
                worker.SetState(
                    GreydwarfWorker.WorkerState.Gathering
                );

            if (!started)
            {
                MessageHud.instance.ShowMessage(
                    MessageHud.MessageType.Center,
                    "Could not start gathering.");

                return;
            }

            Character character =
                worker.GetComponent<Character>();

            string name =
                character != null
                    ? character.GetHoverName()
                    : "Greydwarf";

            // The resource name comes from the worker's current gather resource, which the cycle
            // commands choose.
            MessageHud.instance.ShowMessage(
                MessageHud.MessageType.Center,
                name + " started gathering " +
                worker.GetCurrentResourceDefinition().DisplayName + "."
            );
        }

        /// <summary>
        /// Picks the first step by the coal on hand: without coal the worker fetches some from a
        /// supply chest, and with coal it goes straight to a smelter. Only an idle worker is
        /// accepted.
        /// </summary>
        public void RefuelSmelter(
            GreydwarfWorker worker
        )
        {
            if (worker == null)
                return;

            if (
                worker.CurrentState !=
                GreydwarfWorker.WorkerState.Inactive
            )
            {
                MessageHud.instance.ShowMessage(
                    MessageHud.MessageType.Center,
                    "Greydwarf must be idle before using the smelter."
                );
                return;
            }

            WorkerInventory inv =
                worker.GetComponent<WorkerInventory>();

            if (inv == null)
            {
                MessageHud.instance.ShowMessage(
                    MessageHud.MessageType.Center,
                    "Greydwarf has no worker inventory."
                );
                return;
            }

            Character character =
                worker.GetComponent<Character>();

            string name =
                character != null
                    ? character.GetHoverName()
                    : "Greydwarf";

            // A GetAmount of 0 or less counts as no coal; a worker holding 3 coal skips the chest
            // search.
            if (inv.GetAmount("$item_coal") <= 0)
            {
                bool started =
                    worker.SetState(
                        GreydwarfWorker.WorkerState
                            .SearchingForSupplyChest
                    );

                if (!started)
                    MessageHud.instance.ShowMessage(
                        MessageHud.MessageType.Center,
                        "Could not start the Smelter job."
                    );
                else
                    MessageHud.instance.ShowMessage(
                        MessageHud.MessageType.Center,
                        name + " is looking for coal."
                    );

                return;
            }

            bool smelterStarted =
                worker.SetState(
                    GreydwarfWorker.WorkerState.SearchingForSmelter
                );

            if (!smelterStarted)
                MessageHud.instance.ShowMessage(
                    MessageHud.MessageType.Center,
                    "Could not send Greydwarf to the smelter."
                );
            else
                MessageHud.instance.ShowMessage(
                    MessageHud.MessageType.Center,
                    name + " is going to the smelter."
                );
        }

        public void PutOreInSmelter(
            GreydwarfWorker worker
        )
        {
            // Same idle check as the other jobs. The ore job always begins by searching for an ore
            // smelter, with no inventory check first.
            if (worker == null)
                return;

            if (
                worker.CurrentState !=
                GreydwarfWorker.WorkerState.Inactive
            )
            {
                MessageHud.instance.ShowMessage(
                    MessageHud.MessageType.Center,
                    "Greydwarf must be idle before feeding a Smelter."
                );
                return;
            }

            bool started =
                worker.SetState(
                    GreydwarfWorker.WorkerState
                        .SearchingForOreSmelter
                );

            if (!started)
            {
                MessageHud.instance.ShowMessage(
                    MessageHud.MessageType.Center,
                    "Could not start the Smelter ore job."
                );
                return;
            }

            Character character =
                worker.GetComponent<Character>();

            string name =
                character != null
                    ? character.GetHoverName()
                    : "Greydwarf";

            MessageHud.instance.ShowMessage(
                MessageHud.MessageType.Center,
                name + " is going to feed a Smelter."
            );
        }

        /// <summary>
        /// Toggles the nearest tamed worker within 30 units of the local player: an idle one starts
        /// gathering, and one in any other state is set back to Inactive. Matching requires the
        /// object name to contain Greydwarf, which includes Elite and Shaman instances but not
        /// Fulings.
        /// </summary>
        private void SetNearestGreydwarfToWork()
        {
            List<Character> nearbyCharacters =
                new List<Character>();

            // Needs a spawned local player, since Player.m_localPlayer is read without a check.
            Character.GetCharactersInRange(
                Player.m_localPlayer.transform.position,
                30f,
                nearbyCharacters
            );

            GreydwarfWorker closestWorker = null;
            float closestDistance = float.MaxValue;

            foreach (Character character in nearbyCharacters)
            {
                if (!character.name.Contains("Greydwarf"))
                    continue;

                Tameable tameable =
                    character.GetComponent<Tameable>();

                if (tameable == null || !tameable.IsTamed())
                    continue;

                GreydwarfWorker worker =
                    character.GetComponent<GreydwarfWorker>();

                if (worker == null)
                    continue;

                // Only a strictly smaller distance replaces the current pick. For workers at 12
                // and 7 units the one at 7 wins; between equal distances, the first found is kept.
                float distance = Vector3.Distance(
                    Player.m_localPlayer.transform.position,
                    character.transform.position
                );

                if (distance < closestDistance)
                {
                    closestDistance = distance;
                    closestWorker = worker;
                }
            }

            if (closestWorker == null)
            {
                MessageHud.instance.ShowMessage(
                    MessageHud.MessageType.Center,
                    "No tamed Greydwarf nearby."
                );
                return;
            }

            Character workerCharacter =
                closestWorker.GetComponent<Character>();

            string workerName =
                workerCharacter != null
                    ? workerCharacter.GetHoverName()
                    : "Greydwarf";

            if (closestWorker.CurrentState ==
                GreydwarfWorker.WorkerState.Inactive)
            {
                bool started =
                    closestWorker.SetState(
                        GreydwarfWorker.WorkerState.Gathering
                    );

                if (started)
                {
                    MessageHud.instance.ShowMessage(
                        MessageHud.MessageType.Center,
                        workerName + " started gathering " +
                        closestWorker.GetCurrentResourceDefinition().DisplayName + "."
                    );
                }
                else
                {
                    MessageHud.instance.ShowMessage(
                        MessageHud.MessageType.Center,
                        "Greydwarf could not start working."
                    );
                }
            }
            else
            {
                // The result of setting Inactive is not checked, so the stopped message always
                // shows.
                closestWorker.SetState(
                    GreydwarfWorker.WorkerState.Inactive
                );

                MessageHud.instance.ShowMessage(
                    MessageHud.MessageType.Center,
                    workerName + " stopped working."
                );
            }
        }

        /// <summary>
        /// Same nearest-worker search as SetNearestGreydwarfToWork, but it only advances the gather
        /// resource and leaves the worker's state alone.
        /// </summary>
        private void CycleNearestGreydwarfResource()
        {
            List<Character> nearbyCharacters =
                new List<Character>();

            Character.GetCharactersInRange(
                Player.m_localPlayer.transform.position,
                30f,
                nearbyCharacters
            );

            GreydwarfWorker closestWorker = null;
            float closestDistance = float.MaxValue;

            foreach (Character character in nearbyCharacters)
            {
                if (!character.name.Contains("Greydwarf"))
                    continue;

                Tameable tameable =
                    character.GetComponent<Tameable>();

                if (tameable == null || !tameable.IsTamed())
                    continue;

                GreydwarfWorker worker =
                    character.GetComponent<GreydwarfWorker>();

                if (worker == null)
                    continue;

                float distance = Vector3.Distance(
                    Player.m_localPlayer.transform.position,
                    character.transform.position
                );

                if (distance < closestDistance)
                {
                    closestDistance = distance;
                    closestWorker = worker;
                }
            }

            if (closestWorker == null)
            {
                MessageHud.instance.ShowMessage(
                    MessageHud.MessageType.Center,
                    "No tamed Greydwarf nearby."
                );

                return;
            }

            closestWorker.CycleGatherResource();

            // The resource is read after cycling, so the message shows the new choice.
            MessageHud.instance.ShowMessage(
                MessageHud.MessageType.Center,
                "Greydwarf will gather " +
                closestWorker.GetCurrentResourceDefinition().DisplayName + "."
            );
        }

        /// <summary>
        /// Drops everything the worker carries and reports how much was dropped. It needs no idle
        /// state, and a missing inventory is reported as empty.
        /// </summary>
        public void DropInventory(GreydwarfWorker worker)
        {
            if (worker == null)
                return;

            Character character =
                worker.GetComponent<Character>();

            string name =
                character != null
                    ? character.GetHoverName()
                    : "Greydwarf";

            WorkerInventory inv =
                worker.GetComponent<WorkerInventory>();

            if (inv == null || inv.IsEmpty())
            {
                MessageHud.instance.ShowMessage(
                    MessageHud.MessageType.Center,
                    name + " inventory is empty."
                );

                return;
            }

            // The count is read before DropAllItems, since afterwards there is nothing left to
            // count; a GetTotalItemCount of 16 reports 16 resources.
            int amount =
                inv.GetTotalItemCount();

            inv.DropAllItems();

            MessageHud.instance.ShowMessage(
                MessageHud.MessageType.Center,
                string.Format(
                    "{0} dropped {1} resources.",
                    name,
                    amount
                )
            );
        }

        /// <summary>
        /// Searches all characters for the nearest tamed worker within 30 units. If that worker is
        /// idle and not already full of coal, it is sent to a supply chest.
        /// </summary>
        private void RetrieveCoalWithNearestGreydwarf()
        {
            List<Character> allCharacters =
                Character.GetAllCharacters();

            GreydwarfWorker closestWorker = null;
            float closestDistance = float.MaxValue;

            foreach (Character character in allCharacters)
            {
                if (character == null)
                    continue;

                if (!character.name.Contains("Greydwarf"))
                    continue;

                Tameable tameable =
                    character.GetComponent<Tameable>();

                if (tameable == null || !tameable.IsTamed())
                    continue;

                GreydwarfWorker worker =
                    character.GetComponent<GreydwarfWorker>();

                if (worker == null)
                    continue;

                float distance = Vector3.Distance(
                    Player.m_localPlayer.transform.position,
                    character.transform.position
                );

                // GetAllCharacters applies no range filter, so the 30 unit limit is enforced here;
                // a worker at 31 units is skipped even if it is the only one.
                if (distance > 30f)
                    continue;

                if (distance < closestDistance)
                {
                    closestDistance = distance;
                    closestWorker = worker;
                }
            }

            if (closestWorker == null)
            {
                MessageHud.instance.ShowMessage(
                    MessageHud.MessageType.Center,
                    "No tamed Greydwarf nearby."
                );

                return;
            }

            if (closestWorker.CurrentState !=
                GreydwarfWorker.WorkerState.Inactive)
            {
                MessageHud.instance.ShowMessage(
                    MessageHud.MessageType.Center,
                    "Greydwarf must be idle before retrieving coal."
                );

                return;
            }

            // -------- Get inventory --------

            WorkerInventory inv =
                closestWorker.GetComponent<WorkerInventory>();

            // A missing inventory ends the request, because the coal check below needs it.
            if (inv == null)
            {
                MessageHud.instance.ShowMessage(
                    MessageHud.MessageType.Center,
                    "Greydwarf has no worker inventory."
                );

                return;
            }

            Character workerCharacter =
                closestWorker.GetComponent<Character>();

            string workerName =
                workerCharacter != null
                    ? workerCharacter.GetHoverName()
                    : "Greydwarf";

            // When IsFull reports coal as full, the request ends with a message and the state is
            // not changed.
            if (inv.IsFull("$item_coal"))
            {
                MessageHud.instance.ShowMessage(
                    MessageHud.MessageType.Center,
                    workerName +
                    " already has enough coal."
                );

                return;
            }

            bool started =
                closestWorker.SetState(
                    GreydwarfWorker.WorkerState
                        .SearchingForSupplyChest
                );

            if (!started)
            {
                MessageHud.instance.ShowMessage(
                    MessageHud.MessageType.Center,
                    "Could not start coal retrieval."
                );

                return;
            }

            MessageHud.instance.ShowMessage(
                MessageHud.MessageType.Center,
                workerName +
                " is retrieving coal."
            );
        }

        /// <summary>
        /// Starts the fireplace job on an idle worker. From SearchingForFireplace on, the worker's
        /// own state handling drives the job.
        /// </summary>
        public void RefuelLightsources(
            GreydwarfWorker worker
        )
        {
            if (worker == null)
                return;

            if (
                worker.CurrentState !=
                GreydwarfWorker.WorkerState.Inactive
            )
            {
                MessageHud.instance.ShowMessage(
                    MessageHud.MessageType.Center,
                    "Greydwarf must be idle before refueling fireplaces."
                );
                return;
            }

            bool started =
                worker.SetState(
                    GreydwarfWorker.WorkerState
                        .SearchingForFireplace
                );

            if (!started)
            {
                MessageHud.instance.ShowMessage(
                    MessageHud.MessageType.Center,
                    "Could not start fireplace job."
                );
                return;
            }

            Character character =
                worker.GetComponent<Character>();

            string name =
                character != null
                    ? character.GetHoverName()
                    : "Greydwarf";

            MessageHud.instance.ShowMessage(
                MessageHud.MessageType.Center,
                name + " is going to refuel fireplaces."
            );
        }

        public void RefuelCharcoalKiln(
            GreydwarfWorker worker
        )
        {
            // Same pattern as RefuelLightsources, using the kiln search state. The message names
            // the creature by its hover name, or Greydwarf when it has no Character.
            if (worker == null)
                return;

            if (
                worker.CurrentState !=
                GreydwarfWorker.WorkerState.Inactive
            )
            {
                MessageHud.instance.ShowMessage(
                    MessageHud.MessageType.Center,
                    "Greydwarf must be idle before using the charcoal kiln."
                );
                return;
            }

            bool started =
                worker.SetState(
                    GreydwarfWorker.WorkerState
                        .SearchingForKiln
                );

            if (!started)
            {
                MessageHud.instance.ShowMessage(
                    MessageHud.MessageType.Center,
                    "Could not start charcoal kiln job."
                );
                return;
            }

            Character character =
                worker.GetComponent<Character>();

            string name =
                character != null
                    ? character.GetHoverName()
                    : "Greydwarf";

            MessageHud.instance.ShowMessage(
                MessageHud.MessageType.Center,
                name + " is going to feed a charcoal kiln."
            );
        }

        // --- MAKE GREYDWARVES EAT LIKE BOARS ---

        private void MakeGreydwarvesTameable()
        {
            // Runs when Jotunn reports vanilla creatures available. It copies the Boar's food list
            // and Tameable settings onto the three Greydwarf prefabs, then sets up Fuling taming:
            // with no ZNet or on the server the local config decides, while a connected client
            // disables it until the server's config arrives. A missing Boar or Ruby piece aborts
            // before any prefab is changed and leaves the handler subscribed.
            GameObject boarPrefab =
                CreatureManager.Instance.GetCreaturePrefab("Boar");

            if (boarPrefab == null)
            {
                Logger.LogError("Could not find the Boar prefab!");
                return;
            }

            MonsterAI boarAI = boarPrefab.GetComponent<MonsterAI>();
            if (boarAI == null)
            {
                Logger.LogError("Boar does not have a MonsterAI component!");
                return;
            }

            if (boarAI.m_consumeItems == null || boarAI.m_consumeItems.Count == 0)
            {
                Logger.LogError("Boar has no consume items!");
                return;
            }

            // Copied from the Boar's list; MakeCreatureTameable copies it once more for each
            // prefab.
            List<ItemDrop> boarFoodItems =
                new List<ItemDrop>(boarAI.m_consumeItems);

            Logger.LogInfo(
                $"Boar food list contains {boarFoodItems.Count} items."
            );

            Tameable boarTameable =
                boarPrefab.GetComponent<Tameable>();
            if (boarTameable == null)
            {
                Logger.LogError("Boar does not have a Tameable component!");
                return;
            }

            // Ruby is fetched here because ApplyFulingTamingSetting uses it as the only Fuling
            // food.
            GameObject rubyPrefab =
                Jotunn.Managers.PrefabManager.Instance.GetPrefab("Ruby");

            if (rubyPrefab == null)
            {
                Logger.LogError(
                    "Could not find the Ruby prefab!"
                );
                return;
            }

            ItemDrop rubyItem =
                rubyPrefab.GetComponent<ItemDrop>();

            if (rubyItem == null)
            {
                Logger.LogError(
                    "Ruby prefab does not have an ItemDrop component!"
                );
                return;
            }

            MakeCreatureTameable(
                "Greydwarf",
                boarFoodItems,
                boarTameable
            );

            MakeCreatureTameable(
                "Greydwarf_Elite",
                boarFoodItems,
                boarTameable
            );

            MakeCreatureTameable(
                "Greydwarf_Shaman",
                boarFoodItems,
                boarTameable
            );

            // With no ZNet instance or on the server, the local config decides; a client waits for
            // RPC_ReceiveConfig to apply the server's choice.
            if (
                ZNet.instance == null ||
                ZNet.instance.IsServer()
            )
            {
                ApplyFulingTamingSetting(
                    boarTameable,
                    rubyItem
                );
            }
            else
            {
                DisableFulingTaming();
            }

            Logger.LogInfo(
                "Finished configuring Creature taming."
            );

            // Reached only after the setup succeeds; unsubscribing stops later raises of the event
            // from running this again.
            CreatureManager.OnVanillaCreaturesAvailable -=
                MakeGreydwarvesTameable;
        }

        private void ApplyFulingTamingSetting(
            Tameable boarTameable,
            ItemDrop rubyItem
        )
        {
            // Reads GreydwarfWorkersConfig.EffectiveEnableFulingTaming. When true, the four Fuling
            // prefabs become tameable with Ruby as their only food and the Boar's taming effects.
            // When false, their food lists are emptied.
            string[] fulingPrefabs =
                new string[]
                {
                    "Goblin",
                    "GoblinBrute",
                    "GoblinShaman",
                    "GoblinArcher"
                };

            if (
                GreydwarfWorkersConfig
                    .EffectiveEnableFulingTaming
            )
            {
                List<ItemDrop> fulingFoodItems =
                    new List<ItemDrop>()
                    {
                        rubyItem
                    };

                foreach (
                    string fulingPrefab
                    in fulingPrefabs
                )
                {
                    MakeCreatureTameable(
                        fulingPrefab,
                        fulingFoodItems,
                        boarTameable
                    );
                }
            }
            else
            {
                DisableFulingTaming();
            }
        }
        /// <summary>
        /// Gives each Fuling prefab an empty consume list, leaving it nothing it will eat. A
        /// Tameable or GreydwarfWorker added earlier stays on the prefab. Missing prefabs or
        /// MonsterAI components are skipped without logging.
        /// </summary>
        private void DisableFulingTaming()
        {
            string[] fulingPrefabs =
                new string[]
                {
                    "Goblin",
                    "GoblinBrute",
                    "GoblinShaman",
                    "GoblinArcher"
                };

            foreach (string fulingPrefab in fulingPrefabs)
            {
                GameObject creaturePrefab =
                    CreatureManager.Instance.GetCreaturePrefab(
                        fulingPrefab
                    );

                if (creaturePrefab == null)
                    continue;

                MonsterAI monsterAI =
                    creaturePrefab.GetComponent<MonsterAI>();

                if (monsterAI == null)
                    continue;

                monsterAI.m_consumeItems =
                    new List<ItemDrop>();
            }
        }

        /// <summary>
        /// Edits one creature prefab in place: sets its food list, adds or updates a Tameable using
        /// the Boar's effects and texts, and adds a GreydwarfWorker if it has none. A missing
        /// prefab or MonsterAI is logged and leaves the prefab untouched.
        /// </summary>
        private void MakeCreatureTameable(
            string prefabName,
            List<ItemDrop> foodItems,
            Tameable boarTameable
        )
        {
            GameObject creaturePrefab =
                CreatureManager.Instance.GetCreaturePrefab(prefabName);

            if (creaturePrefab == null)
            {
                Logger.LogError("Could not find creature prefab: " + prefabName);
                return;
            }

            MonsterAI monsterAI = creaturePrefab.GetComponent<MonsterAI>();
            if (monsterAI == null)
            {
                Logger.LogError(prefabName + " does not have a MonsterAI!");
                return;
            }

            // Each prefab gets its own copy of the list, so a later change to one prefab's food
            // does not reach the others.
            monsterAI.m_consumeItems = new List<ItemDrop>(foodItems);

            Tameable creatureTameable = creaturePrefab.GetComponent<Tameable>();

            if (creatureTameable == null)
            {
                creatureTameable = creaturePrefab.AddComponent<Tameable>();
                Logger.LogInfo("Added Tameable to " + prefabName + ".");
            }

            // A base of 1800 is divided by the config multiplier: a multiplier of 2 gives 900, and
            // 0.5 gives 3600.
            creatureTameable.m_tamingTime =
                1800f /
                GreydwarfWorkersConfig.TamingSpeedMultiplier.Value;

            creatureTameable.m_fedDuration =
                GreydwarfWorkersConfig.FedDuration.Value;
            // New spawns still have to be tamed; none start out tamed.
            creatureTameable.m_startsTamed = false;
            // The soothe, tamed and pet effects and both texts are taken from the Boar, so these
            // creatures give the Boar's taming feedback.
            creatureTameable.m_sootheEffect = boarTameable.m_sootheEffect;
            creatureTameable.m_tamedEffect = boarTameable.m_tamedEffect;
            creatureTameable.m_petEffect = boarTameable.m_petEffect;
            creatureTameable.m_commandable = true;
            creatureTameable.m_tameText = boarTameable.m_tameText;
            creatureTameable.m_nameBeforeText = boarTameable.m_nameBeforeText;

            // Adding GreydwarfWorker to the prefab means every spawned instance carries the worker
            // logic. Fulings get it too when their taming is enabled.
            GreydwarfWorker greydwarfWorker = creaturePrefab.GetComponent<GreydwarfWorker>();
            if (greydwarfWorker == null)
            {
                greydwarfWorker = creaturePrefab.AddComponent<GreydwarfWorker>();
                Logger.LogInfo("Added GreydwarfWorker to " + prefabName + ".");
            }

            // The consume search and range values are logged as the prefab already has them; this
            // method does not change them.
            Logger.LogInfo(
                prefabName + ": " +
                $"Food={monsterAI.m_consumeItems.Count}, " +
                $"SearchRange={monsterAI.m_consumeSearchRange}, " +
                $"ConsumeRange={monsterAI.m_consumeRange}, " +
                $"SearchInterval={monsterAI.m_consumeSearchInterval}, " +
                $"TamingTime={creatureTameable.m_tamingTime}, " +
                $"FedDuration={creatureTameable.m_fedDuration}"
            );
        }
    }
}
