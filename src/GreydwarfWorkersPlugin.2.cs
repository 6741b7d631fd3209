/*
 * Makes Greydwarf prefabs, and goblin prefabs when the config allows it, into tameable workers. A
 * client asks the server for its config once per connection. It rebuilds taming when the reply
 * arrives or when the server goes away. Worker commands go from RequestWorkerCommand to the
 * server, which runs them if it owns the worker's ZDO and otherwise forwards them to the owner.
 * Planting requests go from the owning client to the server, and a result comes back. A throttled
 * pass keeps one labelled trophy-icon minimap pin for each tracked worker. Harmony prefixes hold
 * back camera, mouse, attack and menu input while the worker UI is open.
 */
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using HarmonyLib;
using System.Collections.Generic;

namespace GreydwarfWorkers
{
    /// <summary>
    /// Registers the plugin with BepInEx under this GUID, and Awake names its Harmony instance with
    /// the same string. The dependency attribute makes BepInEx load Jotunn first, which Awake needs
    /// because it subscribes to Jotunn's CreatureManager event.
    /// </summary>
    [BepInPlugin("com.modder.greydwarfworkers", "Greydwarf Workers", "3.11.0")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class GreydwarfWorkersPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// These numeric codes cross the network as an int in WorkerCommandRPC, and receivers
        /// accept 0 through 14 (StopWorking through Plant). Value 11 has no member, so it passes
        /// that range check but matches no case in ExecuteWorkerCommand and changes nothing.
        /// Renumbering a member changes what every peer reads the number as.
        /// </summary>
        public enum WorkerCommand
        {
            StopWorking = 0,
            Gathering = 1,
            RefuelSmelter = 2,
            PutOreInSmelter = 3,
            RefuelLightsources = 4,
            RefuelCharcoalKiln = 5,
            DropInventory = 6,
            PreviousGatherResource = 7,
            NextGatherResource = 8,
            RepairStructures = 9,
            Harvest = 10,
            PreviousFarmCrop = 12,
            NextFarmCrop = 13,
            Plant = 14
        }

        /// <summary>
        /// Holds the data for one minimap pin. WorkerId lets UpdateWorkerMapTracking move the pin
        /// from the ZDO's stored position when the worker itself is not loaded. TrophyIcon caches
        /// the sprite so it is not looked up again on every refresh.
        /// </summary>
        private sealed class WorkerMapPin
        {
            public ZDOID WorkerId;
            public Minimap.PinData Pin;
            public Sprite TrophyIcon;
        }

        /// <summary>
        /// Pins currently on the minimap, keyed by the ZDOID string that TryGetWorkerMapIdentity
        /// produces.
        /// </summary>
        private readonly Dictionary<string, WorkerMapPin> m_workerMapPins = new Dictionary<string, WorkerMapPin>();
        /// <summary>
        /// Per-worker tracking flags under the same keys. A missing entry means tracking is on, so
        /// only workers the player has toggled get an entry here.
        /// </summary>
        private readonly Dictionary<string, bool> m_workerMapTrackingPreferences = new Dictionary<string, bool>();
        /// <summary>
        /// Unscaled time at which UpdateWorkerMapTracking may run next. Setting it to 0 makes the
        /// next Update refresh pins at once.
        /// </summary>
        private float m_nextWorkerMapTrackingUpdate;
        /// <summary>
        /// Master switch for all pins. Turning it off removes the pins but keeps the per-worker
        /// preferences for when it is turned back on.
        /// </summary>
        private bool m_workerMapTrackingGloballyEnabled = true;
        /// <summary>
        /// Seconds between tracking passes, so pins refresh twice a second.
        /// </summary>
        private const float WorkerMapTrackingUpdateInterval = 0.5f;

        public bool WorkerMapTrackingGloballyEnabled => m_workerMapTrackingGloballyEnabled;

        /// <summary>
        /// The UI component is created in Awake on its own persistent GameObject, and Update
        /// toggles it with F4.
        /// </summary>
        private GreydwarfWorkerUI m_workerUI;
        /// <summary>
        /// Set in Awake so the static RPC handlers and the Harmony patch classes can reach instance
        /// methods and the BepInEx logger.
        /// </summary>
        private static GreydwarfWorkersPlugin s_instance;
        /// <summary>
        /// Routed RPC names. A peer can only receive a call under a name it has registered in
        /// RegisterWorkerRPC, so senders and receivers must use these same strings.
        /// </summary>
        private const string WorkerCommandRPC = "GreydwarfWorkers_RequestWorkerCommand";
        private const string ConfigRequestRPC = "GreydwarfWorkers_RequestConfig";
        private const string ConfigResponseRPC = "GreydwarfWorkers_SendConfig";
        private const string FarmPlantRequestRPC = "GreydwarfWorkers_FarmPlantRequest";
        private const string FarmPlantResultRPC = "GreydwarfWorkers_FarmPlantResult";
        /// <summary>
        /// The ZRoutedRpc that last received this plugin's handlers. It is compared by reference,
        /// so repeat calls on the same instance are skipped while a different instance is
        /// registered again.
        /// </summary>
        private static ZRoutedRpc s_registeredRoutedRpc;
        /// <summary>
        /// True once this client has asked the current server for its config. It is cleared when
        /// the server peer changes or disappears, which lets a new request go out.
        /// </summary>
        private bool m_configRequested;
        /// <summary>
        /// UID of the server peer whose config was requested. A value of 0 means no server peer has
        /// been seen since the last disconnect.
        /// </summary>
        private long m_configServerUid;

        /// <summary>
        /// Order matters here: the config is initialized before the patches and taming code that
        /// read its effective values. Static state is set first so that handlers can find the
        /// instance.
        /// </summary>
        private void Awake()
        {
            s_instance = this;
            
            Logger.LogInfo("Greydwarf Workers loaded!");
            GreydwarfWorkersConfig.Initialize(Config);
            Logger.LogInfo("Greydwarf Workers configuration initialized.");

        // PatchAll applies every [HarmonyPatch] class in this assembly, including the nested
        // input-blocking and map classes at the end of this class.
        var harmony = new Harmony("com.modder.greydwarfworkers");
        harmony.PatchAll();
            // MakeGreydwarvesTameable edits creature prefabs, so it waits for Jotunn to report
            // that the vanilla creatures are available. It unsubscribes itself once it has
            // finished.
            CreatureManager.OnVanillaCreaturesAvailable += MakeGreydwarvesTameable;

            GameObject uiObject = new GameObject("GreydwarfWorkerUI");
            // DontDestroyOnLoad keeps the UI object, and the component added to it, alive across
            // scene loads.
            DontDestroyOnLoad(uiObject);

            m_workerUI = uiObject.AddComponent<GreydwarfWorkerUI>();
            m_workerUI.Initialize(this);

            // Each scene load clears worker caches and map pins. OnDestroy removes this handler
            // again.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
        }

        /// <summary>
        /// Runs every frame. The client block keeps the server config in step with the connection.
        /// With no server peer it drops any server config and restores local taming. When a new
        /// server peer UID appears, it resets the config and sends exactly one request.
        /// </summary>
        private void Update()
        {
            if (ZNet.instance != null && !ZNet.instance.IsServer())
            {
                ZNetPeer serverPeer = ZNet.instance.GetServerPeer();
                if (serverPeer == null)
                {
                    // This runs only on the first frame after losing a server, or while server
                    // config is still applied. Without the check, the taming setup would rerun on
                    // every frame while there is no server peer.
                    if (m_configServerUid != 0 || GreydwarfWorkersConfig.ServerConfigApplied)
                    {
                        GreydwarfWorkersConfig.ResetServerConfig();
                        // The prefabs still hold the server's taming values, so the local ones are
                        // applied again, as RPC_ReceiveConfig applies the server's.
                        MakeGreydwarvesTameable();
                        ApplyFulingTamingSettingFromServer();
                    }

                    m_configRequested = false;
                    m_configServerUid = 0;
                }
                else
                {
                    // A different UID means a new server connection. The old server's values must
                    // not carry over, so they are reset before asking again.
                    if (m_configServerUid != serverPeer.m_uid)
                    {
                        m_configServerUid = serverPeer.m_uid;
                        m_configRequested = false;
                        GreydwarfWorkersConfig.ResetServerConfig();
                    }

                    // m_configRequested limits this to one request per server peer. The reply is
                    // handled by RPC_ReceiveConfig.
                    if (ZRoutedRpc.instance != null && !m_configRequested)
                    {
                        Logger.LogInfo("[Greydwarf Workers] Requesting server configuration.");
                        ZRoutedRpc.instance.InvokeRoutedRPC(serverPeer.m_uid, ConfigRequestRPC);
                        m_configRequested = true;
                    }
                }
            }
            // F4 toggles the worker UI on every kind of peer, host included, and whether or not a
            // session is running.
            if (ZInput.GetKeyDown(KeyCode.F4))
            {
                if (m_workerUI != null)
                {
                    m_workerUI.Toggle();
                }
            }

            // Both map updates are called every frame. The tracking pass throttles itself with
            // m_nextWorkerMapTrackingUpdate, while the hover check follows the mouse on each
            // frame.
            UpdateWorkerMapTracking();
            UpdateWorkerMapPinHover();
        }

        /// <summary>
        /// Clears the static caches held by GreydwarfWorker and FarmCropScanner so entries from the
        /// previous scene are not reused. It also drops every pin and every per-worker preference.
        /// </summary>
        private void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            GreydwarfWorker.ResetContainerCache();
            GreydwarfWorker.ResetSmelterCache();
            GreydwarfWorker.ResetFireplaceCache();
            FarmCropScanner.ResetCache();
            ResetWorkerMapTracking();
        }

        /// <summary>
        /// Gives the map key and ZDOID for a worker. It fails for a null worker, a missing or
        /// invalid ZNetView, or a missing ZDO. The key is ZDOID.ToString(), so one worker keeps the
        /// same key for as long as its ZDO id stays the same.
        /// </summary>
        private static bool TryGetWorkerMapIdentity(GreydwarfWorker worker, out string key, out ZDOID workerId)
        {
            key = null;
            workerId = default;

            if (worker == null)
            {
                return false;
            }

            ZNetView workerView = worker.GetComponent<ZNetView>();
            if (workerView == null || !workerView.IsValid())
            {
                return false;
            }

            ZDO zdo = workerView.GetZDO();
            if (zdo == null)
            {
                return false;
            }

            workerId = zdo.m_uid;
            key = workerId.ToString();
            return true;
        }

        private bool IsWorkerMapTrackingEnabledByKey(string key)
        {
            // When TryGetValue finds no entry, the negation makes the result true, so unknown
            // workers count as tracked. Otherwise the stored flag is returned.
            return !m_workerMapTrackingPreferences.TryGetValue(key, out bool enabled) || enabled;
        }

        /// <summary>
        /// Returns false for a worker with no network identity, which is the same answer given for
        /// a worker whose tracking is off.
        /// </summary>
        public bool IsWorkerMapTrackingEnabled(GreydwarfWorker worker)
        {
            if (!TryGetWorkerMapIdentity(worker, out string key, out _))
            {
                return false;
            }

            return IsWorkerMapTrackingEnabledByKey(key);
        }

        /// <summary>
        /// Flips the stored preference and returns the new value. Turning tracking off removes the
        /// pin at once. Turning it on zeroes the timer so the pin returns on the next frame rather
        /// than up to 0.5 s later. Without an identity it returns false and stores nothing.
        /// </summary>
        public bool ToggleWorkerMapTracking(GreydwarfWorker worker)
        {
            if (!TryGetWorkerMapIdentity(worker, out string key, out _))
            {
                return false;
            }

            bool enabled = !IsWorkerMapTrackingEnabledByKey(key);
            m_workerMapTrackingPreferences[key] = enabled;

            if (!enabled)
            {
                RemoveWorkerMapPin(key);
            }
            else
            {
                m_nextWorkerMapTrackingUpdate = 0f;
            }

            return enabled;
        }

        /// <summary>
        /// Flips the master switch and returns its new value. Per-worker preferences are not
        /// touched in either direction.
        /// </summary>
        public bool ToggleWorkerMapTrackingGlobally()
        {
            m_workerMapTrackingGloballyEnabled = !m_workerMapTrackingGloballyEnabled;

            if (!m_workerMapTrackingGloballyEnabled)
            {
                // The keys are copied first because RemoveWorkerMapPin deletes from
                // m_workerMapPins, and a Dictionary cannot change while it is being enumerated.
                List<string> keys = new List<string>(m_workerMapPins.Keys);
                foreach (string key in keys)
                {
                    RemoveWorkerMapPin(key);
                }
            }
            else
            {
                // Zeroing the timer brings the pins back on the next Update instead of after the
                // interval.
                m_nextWorkerMapTrackingUpdate = 0f;
            }

            return m_workerMapTrackingGloballyEnabled;
        }

        /// <summary>
        /// Builds the pin text from the hover name, falling back to the GameObject name, followed
        /// by a job group for the current state. For example, a worker with hover name Greydwarf in
        /// state MovingToKiln gives "Greydwarf - Fueling kiln".
        /// </summary>
        private static string GetWorkerMapPinLabel(GreydwarfWorker worker)
        {
            Character character = worker.GetComponent<Character>();
            string workerName = character != null ? character.GetHoverName() : worker.name;

            string jobText;
            // States are grouped by job, so every step of one job shows the same text. Any state
            // not listed here falls to the default and shows "Working".
            switch (worker.CurrentState)
            {
                case GreydwarfWorker.WorkerState.Inactive:
                    jobText = "Idle";
                    break;

                case GreydwarfWorker.WorkerState.Gathering:
                case GreydwarfWorker.WorkerState.MovingToResource:
                case GreydwarfWorker.WorkerState.SearchingForChest:
                case GreydwarfWorker.WorkerState.MovingToChest:
                case GreydwarfWorker.WorkerState.WaitingForChest:
                    jobText = "Gathering";
                    break;

                case GreydwarfWorker.WorkerState.SearchingForSupplyChest:
                case GreydwarfWorker.WorkerState.MovingToSupplyChest:
                case GreydwarfWorker.WorkerState.RetrievingFromChest:
                case GreydwarfWorker.WorkerState.SearchingForSmelter:
                case GreydwarfWorker.WorkerState.MovingToSmelter:
                case GreydwarfWorker.WorkerState.DepositingToSmelter:
                case GreydwarfWorker.WorkerState.WaitingForSmelter:
                    jobText = "Fueling smelter";
                    break;

                case GreydwarfWorker.WorkerState.SearchingForOreChest:
                case GreydwarfWorker.WorkerState.MovingToOreChest:
                case GreydwarfWorker.WorkerState.RetrievingOreFromChest:
                case GreydwarfWorker.WorkerState.SearchingForOreSmelter:
                case GreydwarfWorker.WorkerState.MovingToOreSmelter:
                case GreydwarfWorker.WorkerState.DepositingOreToSmelter:
                case GreydwarfWorker.WorkerState.WaitingForOreSmelter:
                    jobText = "Supplying smelter";
                    break;

                case GreydwarfWorker.WorkerState.SearchingForFireplace:
                case GreydwarfWorker.WorkerState.MovingToFireplace:
                case GreydwarfWorker.WorkerState.SearchingForFireplaceFuel:
                case GreydwarfWorker.WorkerState.MovingToFireplaceFuelChest:
                case GreydwarfWorker.WorkerState.RetrievingFireplaceFuel:
                case GreydwarfWorker.WorkerState.MovingToFireplaceWithFuel:
                case GreydwarfWorker.WorkerState.DepositingToFireplace:
                case GreydwarfWorker.WorkerState.WaitingForFireplace:
                    jobText = "Refueling fires";
                    break;

                case GreydwarfWorker.WorkerState.SearchingForKiln:
                case GreydwarfWorker.WorkerState.MovingToKiln:
                case GreydwarfWorker.WorkerState.DepositingToKiln:
                case GreydwarfWorker.WorkerState.WaitingForKiln:
                case GreydwarfWorker.WorkerState.SearchingForKilnChest:
                case GreydwarfWorker.WorkerState.MovingToKilnChest:
                case GreydwarfWorker.WorkerState.RetrievingKilnMaterial:
                    jobText = "Fueling kiln";
                    break;

                case GreydwarfWorker.WorkerState.SearchingForRepairTarget:
                case GreydwarfWorker.WorkerState.MovingToRepairTarget:
                case GreydwarfWorker.WorkerState.RepairingStructure:
                case GreydwarfWorker.WorkerState.WaitingForRepair:
                    jobText = "Repairing";
                    break;

                case GreydwarfWorker.WorkerState.SearchingForFarmField:
                case GreydwarfWorker.WorkerState.MovingToFarmField:
                case GreydwarfWorker.WorkerState.SearchingForFarmCrop:
                case GreydwarfWorker.WorkerState.MovingToFarmCrop:
                case GreydwarfWorker.WorkerState.HarvestingFarmCrop:
                case GreydwarfWorker.WorkerState.WaitingForFarmCrop:
                    jobText = "Harvesting crops";
                    break;

                // Picking up harvested drops and carrying them to a chest get their own label,
                // separate from cutting the crops.
                case GreydwarfWorker.WorkerState.SearchingForFarmDrop:
                case GreydwarfWorker.WorkerState.MovingToFarmDrop:
                case GreydwarfWorker.WorkerState.CollectingFarmDrop:
                case GreydwarfWorker.WorkerState.SearchingForFarmChest:
                case GreydwarfWorker.WorkerState.MovingToFarmChest:
                case GreydwarfWorker.WorkerState.WaitingForFarmChest:
                    jobText = "Handling harvest";
                    break;

                case GreydwarfWorker.WorkerState.SearchingForFarmSeedChest:
                case GreydwarfWorker.WorkerState.MovingToFarmSeedChest:
                case GreydwarfWorker.WorkerState.RetrievingFarmSeeds:
                case GreydwarfWorker.WorkerState.WaitingForFarmSeedChest:
                    jobText = "Fetching seeds";
                    break;

                case GreydwarfWorker.WorkerState.SearchingForFarmPlantPosition:
                case GreydwarfWorker.WorkerState.MovingToFarmPlantPosition:
                case GreydwarfWorker.WorkerState.PlantingFarmCrop:
                case GreydwarfWorker.WorkerState.WaitingForFarmPlant:
                case GreydwarfWorker.WorkerState.MovingToFarmPlantField:
                    jobText = "Planting crops";
                    break;

                default:
                    jobText = "Working";
                    break;
            }

            return workerName + " - " + jobText;
        }

        /// <summary>
        /// Changes the label only when the text differs, so the name text object is written only
        /// when the job or the name changes, not on every tracking pass. Null or empty labels are
        /// ignored.
        /// </summary>
        private static void ApplyWorkerMapPinLabel(WorkerMapPin tracked, string label)
        {
            if (tracked == null || tracked.Pin == null || string.IsNullOrEmpty(label))
            {
                return;
            }

            if (tracked.Pin.m_name == label)
            {
                return;
            }

            tracked.Pin.m_name = label;

            // The name UI data may be missing. In that case only m_name is stored, and the visible
            // text is left alone.
            if (tracked.Pin.m_NamePinData != null && tracked.Pin.m_NamePinData.PinNameText != null)
            {
                tracked.Pin.m_NamePinData.PinNameText.SetText(label);
            }
        }

        /// <summary>
        /// Returns the icon of the first drop whose prefab name starts with "Trophy"
        /// (case-insensitive) and whose ItemDrop has a non-null first icon. It returns null if no
        /// drop qualifies, and UpdateWorkerMapTracking retries the lookup while TrophyIcon stays
        /// null.
        /// </summary>
        private static Sprite GetWorkerTrophyIcon(GreydwarfWorker worker)
        {
            CharacterDrop characterDrop = worker.GetComponent<CharacterDrop>();
            if (characterDrop == null || characterDrop.m_drops == null)
            {
                return null;
            }

            foreach (CharacterDrop.Drop drop in characterDrop.m_drops)
            {
                if (drop == null || drop.m_prefab == null)
                {
                    continue;
                }

                if (!drop.m_prefab.name.StartsWith("Trophy", System.StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                ItemDrop itemDrop = drop.m_prefab.GetComponent<ItemDrop>();
                if (itemDrop == null || itemDrop.m_itemData == null || itemDrop.m_itemData.m_shared == null)
                {
                    continue;
                }

                Sprite[] icons = itemDrop.m_itemData.m_shared.m_icons;
                if (icons != null && icons.Length > 0 && icons[0] != null)
                {
                    return icons[0];
                }
            }

            return null;
        }

        /// <summary>
        /// When a trophy sprite is cached, puts it on both the pin data and the pin's UI image. The
        /// image is scaled to 1.5 in x and y in every case, so a pin without a trophy still gets
        /// the larger size.
        /// </summary>
        private static void ApplyWorkerMapPinIcon(WorkerMapPin tracked)
        {
            if (tracked == null || tracked.Pin == null)
            {
                return;
            }

            if (tracked.TrophyIcon != null)
            {
                tracked.Pin.m_icon = tracked.TrophyIcon;

                if (tracked.Pin.m_iconElement != null)
                {
                    tracked.Pin.m_iconElement.sprite = tracked.TrophyIcon;
                }
            }

            if (tracked.Pin.m_iconElement != null)
            {
                tracked.Pin.m_iconElement.rectTransform.localScale = new Vector3(1.5f, 1.5f, 1f);
            }
        }

        /// <summary>
        /// Called after each Minimap.UpdatePins. For every tracked pin it sets the icon and scale
        /// again, then shows the name only while the cursor is over the icon.
        /// </summary>
        private void ReapplyWorkerMapPinIcons()
        {
            if (Minimap.instance == null)
            {
                return;
            }

            foreach (KeyValuePair<string, WorkerMapPin> pair in m_workerMapPins)
            {
                WorkerMapPin tracked = pair.Value;
                // The icon call comes before the null checks below because ApplyWorkerMapPinIcon
                // makes its own checks. Only the hover step needs the name data.
                ApplyWorkerMapPinIcon(tracked);

                if (tracked == null || tracked.Pin == null)
                {
                    continue;
                }

                Minimap.PinData pin = tracked.Pin;

                if (pin.m_NamePinData == null || pin.m_NamePinData.PinNameGameObject == null)
                {
                    continue;
                }

                bool hovered = false;
                if (pin.m_iconElement != null)
                {
                    hovered = RectTransformUtility.RectangleContainsScreenPoint(
                        pin.m_iconElement.rectTransform,
                        Input.mousePosition);
                }

                // The name label is active only while the mouse position lies inside the icon's
                // rectangle and hidden otherwise.
                pin.m_NamePinData.PinNameGameObject.SetActive(hovered);
            }
        }

        /// <summary>
        /// Applies the same hover rule on every frame. Pins without a name object are skipped, and
        /// a pin with no icon element counts as not hovered.
        /// </summary>
        private void UpdateWorkerMapPinHover()
        {
            if (Minimap.instance == null)
            {
                return;
            }

            foreach (KeyValuePair<string, WorkerMapPin> pair in m_workerMapPins)
            {
                WorkerMapPin tracked = pair.Value;
                if (tracked == null || tracked.Pin == null || tracked.Pin.m_NamePinData == null ||
                    tracked.Pin.m_NamePinData.PinNameGameObject == null)
                {
                    continue;
                }

                bool hovered = false;
                if (tracked.Pin.m_iconElement != null)
                {
                    hovered = RectTransformUtility.RectangleContainsScreenPoint(
                        tracked.Pin.m_iconElement.rectTransform,
                        Input.mousePosition);
                }

                tracked.Pin.m_NamePinData.PinNameGameObject.SetActive(hovered);
            }
        }

        /// <summary>
        /// Removes the pin from the minimap when one exists, then from the dictionary. An unknown
        /// key does nothing, and the worker's preference is left as it is.
        /// </summary>
        private void RemoveWorkerMapPin(string key)
        {
            if (!m_workerMapPins.TryGetValue(key, out WorkerMapPin tracked))
            {
                return;
            }

            if (Minimap.instance != null && tracked.Pin != null)
            {
                Minimap.instance.RemovePin(tracked.Pin);
            }

            m_workerMapPins.Remove(key);
        }

        /// <summary>
        /// Full reset used on scene load and on destroy. It removes all pins, forgets every
        /// per-worker preference and forces an immediate tracking pass. The master switch keeps its
        /// value.
        /// </summary>
        private void ResetWorkerMapTracking()
        {
            if (Minimap.instance != null)
            {
                foreach (WorkerMapPin tracked in m_workerMapPins.Values)
                {
                    if (tracked != null && tracked.Pin != null)
                    {
                        Minimap.instance.RemovePin(tracked.Pin);
                    }
                }
            }

            m_workerMapPins.Clear();
            m_workerMapTrackingPreferences.Clear();
            m_nextWorkerMapTrackingUpdate = 0f;
        }

        /// <summary>
        /// Throttled sync between workers and pins. The first pass handles workers loaded here:
        /// each tamed, living worker gets or updates a pin unless its preference is off, and
        /// untamed or dead ones lose pin and preference. The second pass handles pins for workers
        /// not seen in the first pass. Those pins follow their ZDO and are dropped once the ZDO is
        /// gone or tracking is off.
        /// </summary>
        private void UpdateWorkerMapTracking()
        {
            if (!m_workerMapTrackingGloballyEnabled)
            {
                return;
            }

            if (Time.unscaledTime < m_nextWorkerMapTrackingUpdate)
            {
                return;
            }

            // The next time is set before the early returns below, so a missing minimap or scene
            // is retried only after the interval.
            m_nextWorkerMapTrackingUpdate = Time.unscaledTime + WorkerMapTrackingUpdateInterval;

            Minimap minimap = Minimap.instance;
            if (minimap == null)
            {
                // Without a minimap there is nothing to call RemovePin on, so only the dictionary
                // is cleared.
                m_workerMapPins.Clear();
                return;
            }

            if (ZNetScene.instance == null)
            {
                return;
            }

            // GetAllCharacters covers only characters that exist as instances here. That is why
            // workers outside this set are handled through their ZDO further down.
            List<Character> allCharacters = Character.GetAllCharacters();
            HashSet<string> activeKeys = new HashSet<string>();

            foreach (Character character in allCharacters)
            {
                if (character == null)
                {
                    continue;
                }

                GreydwarfWorker worker = character.GetComponent<GreydwarfWorker>();
                if (worker == null)
                {
                    continue;
                }

                if (!TryGetWorkerMapIdentity(worker, out string key, out ZDOID workerId))
                {
                    continue;
                }

                Tameable tameable = worker.GetComponent<Tameable>();
                // A worker that is no longer tamed, or has no health left, loses both its pin and
                // its preference. If it is tracked again later, it starts with tracking on.
                if (tameable == null || !tameable.IsTamed() || character.GetHealth() <= 0f)
                {
                    RemoveWorkerMapPin(key);
                    m_workerMapTrackingPreferences.Remove(key);
                    continue;
                }

                // The key is marked active before the preference check, so the ZDO pass does not
                // handle a loaded worker whose tracking is off a second time.
                activeKeys.Add(key);

                if (!IsWorkerMapTrackingEnabledByKey(key))
                {
                    RemoveWorkerMapPin(key);
                    continue;
                }

                string label = GetWorkerMapPinLabel(worker);

                if (!m_workerMapPins.TryGetValue(key, out WorkerMapPin tracked))
                {
                    // The pin uses type Icon3, with save and checked both false and owner 0. With
                    // save false it is not kept among the map's saved pins. ApplyWorkerMapPinIcon
                    // later replaces the sprite with the trophy.
                    Minimap.PinData pin = minimap.AddPin(
                        worker.transform.position,
                        Minimap.PinType.Icon3,
                        label,
                        false,
                        false,
                        0L,
                        default);

                    // If AddPin returns nothing, no entry is stored, so the next pass tries again.
                    if (pin == null)
                    {
                        continue;
                    }

                    tracked = new WorkerMapPin
                    {
                        WorkerId = workerId,
                        Pin = pin,
                        TrophyIcon = GetWorkerTrophyIcon(worker)
                    };

                    m_workerMapPins[key] = tracked;
                }
                else if (tracked.TrophyIcon == null)
                {
                    // Retries the trophy lookup for a pin that was created while the lookup found
                    // nothing.
                    tracked.TrophyIcon = GetWorkerTrophyIcon(worker);
                }

                // Position, label and icon are refreshed on every pass, so a loaded worker's pin
                // moves at most 0.5 s behind it.
                tracked.Pin.m_pos = worker.transform.position;
                ApplyWorkerMapPinLabel(tracked, label);
                ApplyWorkerMapPinIcon(tracked);
            }

            // Without ZDOMan, pins for unloaded workers keep their last state until a later pass.
            if (ZDOMan.instance == null)
            {
                return;
            }

            // Changes are collected here and applied after the loop, since m_workerMapPins cannot
            // change while it is being enumerated. Keys in staleKeys lose their pin, and keys in
            // keysToUntrack also lose their preference.
            List<string> staleKeys = new List<string>();
            List<string> keysToUntrack = new List<string>();

            foreach (KeyValuePair<string, WorkerMapPin> pair in m_workerMapPins)
            {
                if (activeKeys.Contains(pair.Key))
                {
                    continue;
                }

                WorkerMapPin tracked = pair.Value;
                ZDO zdo = ZDOMan.instance.GetZDO(tracked.WorkerId);
                // No valid ZDO means the worker no longer exists in the world data, so both its
                // pin and its preference go.
                if (zdo == null || !zdo.IsValid())
                {
                    staleKeys.Add(pair.Key);
                    keysToUntrack.Add(pair.Key);
                    continue;
                }

                // Tracking is off for this unloaded worker, so only its pin is removed and its
                // preference stays.
                if (!IsWorkerMapTrackingEnabledByKey(pair.Key))
                {
                    staleKeys.Add(pair.Key);
                    continue;
                }

                if (tracked.Pin != null)
                {
                    // An unloaded worker's pin is placed at the position stored in its ZDO.
                    tracked.Pin.m_pos = zdo.GetPosition();
                    ApplyWorkerMapPinIcon(tracked);
                }
            }

            foreach (string key in staleKeys)
            {
                RemoveWorkerMapPin(key);
            }

            foreach (string key in keysToUntrack)
            {
                m_workerMapTrackingPreferences.Remove(key);
            }
        }

        /// <summary>
        /// Checks whether the local player stands on a cultivated field. It shows a centre message
        /// with the field's cell count and logs how many harvestable crops FarmCropScanner reports
        /// in that field.
        /// </summary>
        private void TestFarmField()
        {
            if (Player.m_localPlayer == null)
            {
                return;
            }

            Vector3 playerPosition = Player.m_localPlayer.transform.position;

            if (!FarmField.TryCreate(playerPosition, out FarmField farmField))
            {
                MessageHud.instance.ShowMessage(
                    MessageHud.MessageType.Center,
                    "No cultivated field found here.");
                return;
            }

            MessageHud.instance.ShowMessage(
                MessageHud.MessageType.Center,
                $"Farm field found: {farmField.CellCount} cultivated cells.");

            List<Pickable> harvestables = new List<Pickable>();

            // FindHarvestableCrops fills the list that is passed in, and only its count is used
            // here.
            FarmCropScanner.FindHarvestableCrops(farmField, harvestables);

            UnityEngine.Debug.Log(
                $"[Greydwarf Workers] Harvestable crops in field: {harvestables.Count}");
        }

        /// <summary>
        /// Removes the pins from the minimap and unhooks the scene handler attached in Awake.
        /// </summary>
        private void OnDestroy()
        {
            ResetWorkerMapTracking();
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        /// <summary>
        /// Registers the five routed RPC handlers and is called from the Game.Start postfix. The
        /// reference check on s_registeredRoutedRpc prevents a second registration on the same
        /// ZRoutedRpc. The argument types must match what the senders pass: ZDOID, int and Vector3
        /// for commands; ZDOID, string and Vector3 for planting; ZDOID and bool for results; none
        /// for a config request; and a string for the reply.
        /// </summary>
        private static void RegisterWorkerRPC()
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }

            if (s_registeredRoutedRpc == ZRoutedRpc.instance)
            {
                return;
            }

            s_registeredRoutedRpc = ZRoutedRpc.instance;

            ZRoutedRpc.instance.Register<ZDOID, int, Vector3>(
                WorkerCommandRPC,
                RPC_RequestWorkerCommand);

            ZRoutedRpc.instance.Register<ZDOID, string, Vector3>(
                FarmPlantRequestRPC,
                RPC_RequestFarmPlant);

            ZRoutedRpc.instance.Register<ZDOID, bool>(
                FarmPlantResultRPC,
                RPC_ReceiveFarmPlantResult);

            ZRoutedRpc.instance.Register(
                ConfigRequestRPC,
                RPC_RequestConfig);

            ZRoutedRpc.instance.Register<string>(
                ConfigResponseRPC,
                RPC_ReceiveConfig);

            if (s_instance != null)
            {
                s_instance.Logger.LogInfo(
                    "[Greydwarf Workers] Worker command RPC registered.");
            }
        }

	    /// <summary>
	    /// Server side of the config handshake. It answers any peer's request by sending the
	    /// serialized server config back to that sender only. Peers that are not the server ignore
	    /// the request.
	    /// </summary>
	    private static void RPC_RequestConfig(long sender)
	    {
		if (s_instance == null || ZNet.instance == null || ZRoutedRpc.instance == null)
		{
		    return;
		}

		if (!ZNet.instance.IsServer())
		{
		    return;
		}

		s_instance.Logger.LogInfo(
		    "[Greydwarf Workers] Server received config request.");

		string configData =
		    GreydwarfWorkersConfig.SerializeServerConfig();

		ZRoutedRpc.instance.InvokeRoutedRPC(
		    sender,
		    ConfigResponseRPC,
		    configData);
	    }

	    /// <summary>
	    /// Client side of the config handshake. A reply is accepted only when its sender is the
	    /// current server peer's UID. After applying it, taming is rebuilt from the new effective
	    /// values.
	    /// </summary>
	    private static void RPC_ReceiveConfig(
		long sender,
		string configData)
	    {
		if (s_instance == null || ZNet.instance == null)
		{
		    return;
		}

		if (ZNet.instance.IsServer())
		{
		    return;
		}

		ZNetPeer serverPeer = ZNet.instance.GetServerPeer();
		if (serverPeer == null || sender != serverPeer.m_uid)
		{
		    return;
		}

		s_instance.Logger.LogInfo(
		    "[Greydwarf Workers] Client received config response.");

		GreydwarfWorkersConfig.ApplyServerConfig(configData);

		s_instance.Logger.LogInfo(
		    "[Greydwarf Workers] Server config applied: " +
		    $"Applied={GreydwarfWorkersConfig.ServerConfigApplied}, " +
		    $"TamingSpeed={GreydwarfWorkersConfig.EffectiveTamingSpeedMultiplier}, " +
		    $"FedDuration={GreydwarfWorkersConfig.EffectiveFedDuration}");


		// MakeGreydwarvesTameable resets Greydwarf taming and clears goblin food on a client, and
		// the next call then enables goblins if the server's setting allows. Removing an event
		// handler that is already gone does nothing in C#, so calling it again here is harmless.
		s_instance.MakeGreydwarvesTameable();
		s_instance.ApplyFulingTamingSettingFromServer();

		s_instance.Logger.LogInfo(
		    "[Greydwarf Workers] Received server configuration.");
	    }


	    /// <summary>
	    /// Looks up the boar's Tameable, whose effects are copied, and the Ruby item used as food.
	    /// It then lets ApplyFulingTamingSetting enable or disable goblin taming from the effective
	    /// config. A missing prefab or component logs an error and changes nothing.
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
		    PrefabManager.Instance.GetPrefab("Ruby");

		if (rubyPrefab == null)
		{
		    Logger.LogError("Could not find the Ruby prefab!");
		    return;
		}

		ItemDrop rubyItem =
		    rubyPrefab.GetComponent<ItemDrop>();

		if (rubyItem == null)
		{
		    Logger.LogError("Ruby prefab does not have an ItemDrop component!");
		    return;
		}

		ApplyFulingTamingSetting(boarTameable, rubyItem);
	    }
        /// <summary>
        /// Entry point for a command chosen in the UI. The command position is the local player's
        /// position, or the worker's own when there is no local player, and Harvest and Plant pass
        /// it on to the worker. On the server the request is routed directly with the server's own
        /// UID as sender, while a client sends it to the server. Nothing happens without a valid
        /// network object or running networking.
        /// </summary>
        public void RequestWorkerCommand(GreydwarfWorker worker, WorkerCommand command)
        {
            if (worker == null)
            {
                return;
            }

            ZNetView workerView = worker.GetComponent<ZNetView>();
            if (workerView == null || !workerView.IsValid())
            {
                return;
            }

            ZDO workerZDO = workerView.GetZDO();
            if (workerZDO == null)
            {
                return;
            }

            if (ZRoutedRpc.instance == null || ZNet.instance == null)
            {
                return;
            }

            Vector3 commandPosition = Player.m_localPlayer != null
                ? Player.m_localPlayer.transform.position
                : worker.transform.position;

            ZDOID workerId = workerZDO.m_uid;

            // Harvest requests also write diagnostic log lines at each routing step, tagged
            // [HarvestDiag].
            if (command == WorkerCommand.Harvest)
            {
                UnityEngine.Debug.Log(
                    "[HarvestDiag] RequestWorkerCommand called. " +
                    $"workerId={workerId}, " +
                    $"commandPosition={commandPosition}, " +
                    $"isServer={ZNet.instance.IsServer()}, " +
                    $"ownerId={workerZDO.GetOwner()}.");
            }

            // A host or dedicated server skips the RPC and uses the same routing that a remote
            // request goes through.
            if (ZNet.instance.IsServer())
            {
                HandleWorkerCommandRequest(
                    ZNet.GetUID(),
                    workerId,
                    (int)command,
                    commandPosition);

                return;
            }

            ZNetPeer serverPeer = ZNet.instance.GetServerPeer();
            if (serverPeer == null)
            {
                return;
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(
                serverPeer.m_uid,
                WorkerCommandRPC,
                workerId,
                (int)command,
                commandPosition);
        }

        /// <summary>
        /// Client step of planting: the worker's owner asks the server to spawn the plant prefab at
        /// the given position. It returns true once the request is sent, and the outcome arrives
        /// later through RPC_ReceiveFarmPlantResult. It returns false, and sends nothing, on the
        /// server, for a non-owner, for an empty prefab name, or without a valid ZDO or server
        /// peer.
        /// </summary>
        public static bool RequestFarmPlant(
            GreydwarfWorker worker,
            string prefabName,
            Vector3 position)
        {
            // Only the owning peer may ask. RPC_RequestFarmPlant checks on the server that the
            // sender owns the worker's ZDO.
            if (worker == null || !worker.IsNetworkOwner)
            {
                return false;
            }

            if (ZNet.instance == null || ZNet.instance.IsServer())
            {
                return false;
            }

            if (ZRoutedRpc.instance == null || string.IsNullOrEmpty(prefabName))
            {
                return false;
            }

            ZNetView workerView = worker.GetComponent<ZNetView>();

            if (workerView == null || !workerView.IsValid())
            {
                return false;
            }

            ZDO workerZDO = workerView.GetZDO();

            if (workerZDO == null)
            {
                return false;
            }

            ZNetPeer serverPeer = ZNet.instance.GetServerPeer();

            if (serverPeer == null)
            {
                return false;
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(
                serverPeer.m_uid,
                FarmPlantRequestRPC,
                workerZDO.m_uid,
                prefabName,
                position);

            UnityEngine.Debug.Log(
                "[Greydwarf Workers] Sent server planting request for '" +
                prefabName +
                "' at " +
                position +
                ".");

            return true;
        }
        /// <summary>
        /// Handles the command RPC on two kinds of peer. On the server it routes the request
        /// through HandleWorkerCommandRequest. On a client it is a command forwarded by the server,
        /// and it runs only when the sender is the server peer. Values outside 0 to 14 are dropped
        /// before the cast.
        /// </summary>
        private static void RPC_RequestWorkerCommand(
            long sender,
            ZDOID workerId,
            int commandValue,
            Vector3 commandPosition)
        {
            // The log line comes before the null checks, so a Harvest request is logged even when
            // it is then dropped.
            if (commandValue == (int)WorkerCommand.Harvest)
            {
                UnityEngine.Debug.Log(
                    "[HarvestDiag] RPC_RequestWorkerCommand received. " +
                    $"sender={sender}, workerId={workerId}, " +
                    $"position={commandPosition}, " +
                    $"isServer={ZNet.instance != null && ZNet.instance.IsServer()}.");
            }

            if (s_instance == null || ZNet.instance == null || ZRoutedRpc.instance == null)
            {
                return;
            }

            if (commandValue < (int)WorkerCommand.StopWorking
                || commandValue > (int)WorkerCommand.Plant)
            {
                return;
            }

            WorkerCommand command = (WorkerCommand)commandValue;

            if (ZNet.instance.IsServer())
            {
                HandleWorkerCommandRequest(
                    sender,
                    workerId,
                    commandValue,
                    commandPosition);

                return;
            }

            ZNetPeer serverPeer = ZNet.instance.GetServerPeer();
            // Clients accept forwarded commands only from the server peer, not from any other
            // peer.
            if (serverPeer == null || sender != serverPeer.m_uid)
            {
                return;
            }

            s_instance.ExecuteWorkerCommand(
                workerId,
                command,
                commandPosition);
        }
        /// <summary>
        /// Server handler for planting. It spawns the plant only when the worker's ZDO exists and
        /// its current owner is the sender. An exception thrown by FarmPlanter counts as a failure.
        /// The sender receives a result RPC in every case, success or not.
        /// </summary>
        private static void RPC_RequestFarmPlant(
            long sender,
            ZDOID workerId,
            string prefabName,
            Vector3 position)
        {
            if (s_instance == null
                || ZNet.instance == null
                || !ZNet.instance.IsServer()
                || ZRoutedRpc.instance == null
                || ZDOMan.instance == null)
            {
                return;
            }

            bool success = false;

            ZDO workerZDO = ZDOMan.instance.GetZDO(workerId);

            if (workerZDO != null
                && workerZDO.IsValid()
                && workerZDO.GetOwner() == sender)
            {
                try
                {
                    // Plants are always spawned with no rotation.
                    success = FarmPlanter.TrySpawnPlantOnServer(
                        prefabName,
                        position,
                        Quaternion.identity);
                }
                catch (System.Exception exception)
                {
                    UnityEngine.Debug.LogError(
                        "[Greydwarf Workers] Server planting request threw an exception: " +
                        exception);
                }
            }
            else
            {
                UnityEngine.Debug.LogWarning(
                    "[Greydwarf Workers] Rejected planting request: request sender does not own the worker.");
            }

            UnityEngine.Debug.Log(
                "[Greydwarf Workers] Server planting request result: prefab='" +
                prefabName +
                "', success=" +
                success +
                ".");

            // The reply goes only to the requesting peer and carries the worker id, so that peer
            // can find the worker it belongs to.
            ZRoutedRpc.instance.InvokeRoutedRPC(
                sender,
                FarmPlantResultRPC,
                workerId,
                success);
        }

        /// <summary>
        /// Client handler for the planting result, accepted only from the server peer. The worker
        /// is looked up by ZDOID among the instances loaded here and told the outcome. If it is not
        /// loaded, a warning is logged and the result is dropped.
        /// </summary>
        private static void RPC_ReceiveFarmPlantResult(
            long sender,
            ZDOID workerId,
            bool success)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer() || ZNetScene.instance == null)
            {
                return;
            }

            ZNetPeer serverPeer = ZNet.instance.GetServerPeer();

            if (serverPeer == null || sender != serverPeer.m_uid)
            {
                return;
            }

            GameObject workerObject = ZNetScene.instance.FindInstance(workerId);

            if (workerObject == null)
            {
                UnityEngine.Debug.LogWarning(
                    "[Greydwarf Workers] Received planting result, but the worker instance could not be found.");
                return;
            }

            GreydwarfWorker worker = workerObject.GetComponent<GreydwarfWorker>();

            if (worker == null)
            {
                return;
            }

            worker.OnFarmPlantServerResult(success);
        }
        /// <summary>
        /// Server routing shared by local and remote requests. After checking the range and the
        /// ZDO, it runs the command here when the server owns the worker's ZDO. Otherwise it
        /// forwards the same arguments to the owner, whose RPC_RequestWorkerCommand takes the
        /// client branch. For example, a command sent by client A for a worker owned by client B is
        /// received by the server and sent on to B.
        /// </summary>
        private static void HandleWorkerCommandRequest(
            long sender,
            ZDOID workerId,
            int commandValue,
            Vector3 commandPosition)
        {
            if (s_instance == null || ZNet.instance == null || ZRoutedRpc.instance == null)
            {
                return;
            }

            if (ZDOMan.instance == null)
            {
                return;
            }

            // The range is checked again because the server's own requests reach this method
            // without passing through RPC_RequestWorkerCommand.
            if (commandValue < (int)WorkerCommand.StopWorking
                || commandValue > (int)WorkerCommand.Plant)
            {
                return;
            }

            ZDO workerZDO = ZDOMan.instance.GetZDO(workerId);
            if (workerZDO == null || !workerZDO.IsValid())
            {
                if (commandValue == (int)WorkerCommand.Harvest)
                {
                    UnityEngine.Debug.LogWarning(
                        "[HarvestDiag] Harvest request rejected: worker ZDO is missing or invalid.");
                }

                return;
            }

            // The ZDO owner is the peer whose UID decides where the command runs. ZNet.GetUID
            // below is this server's own UID.
            long workerOwner = workerZDO.GetOwner();

            if (commandValue == (int)WorkerCommand.Harvest)
            {
                UnityEngine.Debug.Log(
                    "[HarvestDiag] Routing Harvest request. " +
                    $"sender={sender}, worker={workerId}, " +
                    $"workerOwner={workerOwner}, " +
                    $"serverUID={ZNet.GetUID()}, " +
                    $"position={commandPosition}.");
            }

            if (workerOwner == ZNet.GetUID())
            {
                s_instance.ExecuteWorkerCommand(
                    workerId,
                    (WorkerCommand)commandValue,
                    commandPosition);

                return;
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(
                workerOwner,
                WorkerCommandRPC,
                workerId,
                commandValue,
                commandPosition);
        }

        /// <summary>
        /// Runs on the peer that owns the worker. It finds the loaded instance by ZDOID and does
        /// nothing if the worker is missing, not owned here, or not tamed.
        /// </summary>
        private void ExecuteWorkerCommand(
            ZDOID workerId,
            WorkerCommand command,
            Vector3 commandPosition)
        {
            if (command == WorkerCommand.Harvest)
            {
                UnityEngine.Debug.Log(
                    "[HarvestDiag] ExecuteWorkerCommand entered. " +
                    $"workerId={workerId}, " +
                    $"isServer={ZNet.instance != null && ZNet.instance.IsServer()}, " +
                    $"hasZNetScene={ZNetScene.instance != null}.");
            }

            if (ZNetScene.instance == null)
            {
                return;
            }

            GameObject workerObject = ZNetScene.instance.FindInstance(workerId);
            if (workerObject == null)
            {
                return;
            }

            GreydwarfWorker worker = workerObject.GetComponent<GreydwarfWorker>();
            if (worker == null)
            {
                return;
            }

            if (!worker.IsNetworkOwner)
            {
                return;
            }

            Tameable tameable = worker.GetComponent<Tameable>();
            if (tameable == null || !tameable.IsTamed())
            {
                return;
            }

            // Job commands first set Inactive to end the current job, then set the starting state
            // of the new job. For example, Gathering on a worker in MovingToKiln goes
            // MovingToKiln, then Inactive, then Gathering. Resource and crop cycling and
            // DropInventory leave the state as it is.
            switch (command)
            {
                case WorkerCommand.StopWorking:
                    worker.SetState(GreydwarfWorker.WorkerState.Inactive);
                    break;

                case WorkerCommand.Gathering:
                    worker.SetState(GreydwarfWorker.WorkerState.Inactive);
                    worker.SetState(GreydwarfWorker.WorkerState.Gathering);
                    break;

                case WorkerCommand.RefuelSmelter:
                    worker.SetState(GreydwarfWorker.WorkerState.Inactive);

                    WorkerInventory smelterInventory = worker.GetComponent<WorkerInventory>();
                    if (smelterInventory == null)
                    {
                        break;
                    }

                    // With any coal in the inventory the worker starts at the smelter. Otherwise
                    // it first looks for a chest to fetch coal from.
                    if (smelterInventory.GetAmount("$item_coal") > 0)
                    {
                        worker.SetState(GreydwarfWorker.WorkerState.SearchingForSmelter);
                    }
                    else
                    {
                        worker.SetState(GreydwarfWorker.WorkerState.SearchingForSupplyChest);
                    }
                    break;

                case WorkerCommand.PutOreInSmelter:
                    worker.SetState(GreydwarfWorker.WorkerState.Inactive);
                    worker.SetState(GreydwarfWorker.WorkerState.SearchingForOreSmelter);
                    break;

                case WorkerCommand.RefuelLightsources:
                    worker.SetState(GreydwarfWorker.WorkerState.Inactive);
                    worker.SetState(GreydwarfWorker.WorkerState.SearchingForFireplace);
                    break;

                case WorkerCommand.RefuelCharcoalKiln:
                    worker.SetState(GreydwarfWorker.WorkerState.Inactive);
                    worker.SetState(GreydwarfWorker.WorkerState.SearchingForKiln);
                    break;

                case WorkerCommand.RepairStructures:
                    worker.SetState(GreydwarfWorker.WorkerState.Inactive);
                    worker.SetState(GreydwarfWorker.WorkerState.SearchingForRepairTarget);
                    break;

                case WorkerCommand.Harvest:
                    worker.SetState(GreydwarfWorker.WorkerState.Inactive);

                    UnityEngine.Debug.Log(
                        "[HarvestDiag] Calling StartHarvesting. " +
                        $"worker={worker.name}, " +
                        $"isOwner={worker.IsNetworkOwner}, " +
                        $"commandPosition={commandPosition}.");

                    // StartHarvesting receives the command position, which is where the local
                    // player stood when giving the command, and a false result is only logged.
                    if (!worker.StartHarvesting(commandPosition))
                    {
                        UnityEngine.Debug.LogWarning(
                            "[HarvestDiag] StartHarvesting returned false.");
                    }

                    break;

                case WorkerCommand.PreviousFarmCrop:
                    worker.PreviousFarmCrop();
                    break;

                case WorkerCommand.NextFarmCrop:
                    worker.NextFarmCrop();
                    break;

                case WorkerCommand.Plant:
                    worker.SetState(GreydwarfWorker.WorkerState.Inactive);
                    // Planting likewise starts from the command position.
                    worker.StartPlanting(commandPosition);
                    break;

                case WorkerCommand.DropInventory:
                    WorkerInventory workerInventory = worker.GetComponent<WorkerInventory>();
                    // An empty or missing inventory leaves nothing to drop, so nothing happens.
                    if (workerInventory == null || workerInventory.IsEmpty())
                    {
                        break;
                    }

                    workerInventory.DropAllItems();
                    break;

                case WorkerCommand.PreviousGatherResource:
                    worker.PreviousGatherResource();
                    break;

                case WorkerCommand.NextGatherResource:
                    worker.NextGatherResource();
                    break;
            }
        }

            /// <summary>
            /// Starts gathering locally and reports to the player. Unlike ExecuteWorkerCommand, it
            /// refuses a busy worker instead of resetting it, and it calls SetState directly
            /// without network routing. The message names the resource returned by
            /// GetCurrentResourceDefinition.
            /// </summary>
            public void StartGathering(GreydwarfWorker worker)
            {
                if (worker == null)
                {
                    return;
                }

                if (worker.CurrentState != GreydwarfWorker.WorkerState.Inactive)
                {
                    MessageHud.instance.ShowMessage(
                        MessageHud.MessageType.Center,
                        "Greydwarf must be idle before starting gathering.");

                    return;
                }

                bool started = worker.SetState(GreydwarfWorker.WorkerState.Gathering);

                if (!started)
                {
                    MessageHud.instance.ShowMessage(
                        MessageHud.MessageType.Center,
                        "Could not start gathering.");

                    return;
                }

                Character character = worker.GetComponent<Character>();
                string workerName = character != null
                    ? character.GetHoverName()
                    : "Greydwarf";

                MessageHud.instance.ShowMessage(
                    MessageHud.MessageType.Center,
                    workerName + " started gathering " +
                    worker.GetCurrentResourceDefinition().DisplayName + ".");
            }

            /// <summary>
            /// Follows the same idle rule as StartGathering. With no coal it starts the supply trip
            /// at SearchingForSupplyChest. With at least one coal it goes straight to
            /// SearchingForSmelter. Each branch reports whether SetState succeeded.
            /// </summary>
            public void RefuelSmelter(GreydwarfWorker worker)
            {
                if (worker == null)
                {
                    return;
                }

                if (worker.CurrentState != GreydwarfWorker.WorkerState.Inactive)
                {
                    MessageHud.instance.ShowMessage(
                        MessageHud.MessageType.Center,
                        "Greydwarf must be idle before using the smelter.");

                    return;
                }

                WorkerInventory inventory = worker.GetComponent<WorkerInventory>();

                if (inventory == null)
                {
                    MessageHud.instance.ShowMessage(
                        MessageHud.MessageType.Center,
                        "Greydwarf has no worker inventory.");

                    return;
                }

                Character character = worker.GetComponent<Character>();
                string workerName = character != null
                    ? character.GetHoverName()
                    : "Greydwarf";

                if (inventory.GetAmount("$item_coal") <= 0)
                {
                    bool supplyJobStarted = worker.SetState(
                        GreydwarfWorker.WorkerState.SearchingForSupplyChest);

                    if (!supplyJobStarted)
                    {
                        MessageHud.instance.ShowMessage(
                            MessageHud.MessageType.Center,
                            "Could not start the Smelter job.");

                        return;
                    }

                    MessageHud.instance.ShowMessage(
                        MessageHud.MessageType.Center,
                        workerName + " is looking for coal.");

                    return;
                }

                bool started = worker.SetState(
                    GreydwarfWorker.WorkerState.SearchingForSmelter);

                if (!started)
                {
                    MessageHud.instance.ShowMessage(
                        MessageHud.MessageType.Center,
                        "Could not send Greydwarf to the smelter.");

                    return;
                }

                MessageHud.instance.ShowMessage(
                    MessageHud.MessageType.Center,
                    workerName + " is going to the smelter.");
            }

            /// <summary>
            /// Works only on an idle worker. It starts the ore job at SearchingForOreSmelter and
            /// reports failure when SetState refuses.
            /// </summary>
            public void PutOreInSmelter(GreydwarfWorker worker)
            {
                if (worker == null)
                {
                    return;
                }

                if (worker.CurrentState != GreydwarfWorker.WorkerState.Inactive)
                {
                    MessageHud.instance.ShowMessage(
                        MessageHud.MessageType.Center,
                        "Greydwarf must be idle before feeding a Smelter.");

                    return;
                }

                bool started = worker.SetState(
                    GreydwarfWorker.WorkerState.SearchingForOreSmelter);

                if (!started)
                {
                    MessageHud.instance.ShowMessage(
                        MessageHud.MessageType.Center,
                        "Could not start the Smelter ore job.");

                    return;
                }

                Character character = worker.GetComponent<Character>();
                string workerName = character != null
                    ? character.GetHoverName()
                    : "Greydwarf";

                MessageHud.instance.ShowMessage(
                    MessageHud.MessageType.Center,
                    workerName + " is going to feed a Smelter.");
            }

        /// <summary>
        /// Toggles the nearest tamed worker within 30 m of the local player: an idle worker starts
        /// gathering, and a worker in any other state stops. Only characters whose object name
        /// contains "Greydwarf" are considered, so goblin workers are never picked. It reads the
        /// local player's position, so a local player must exist.
        /// </summary>
        private void SetNearestGreydwarfToWork()
        {
            List<Character> allCharacters = new();
            Character.GetCharactersInRange(Player.m_localPlayer.transform.position, 30f, allCharacters);

            GreydwarfWorker closestWorker = null;
            float closestDistance = float.MaxValue;

            foreach (var character in allCharacters)
            {
                if (!character.name.Contains("Greydwarf"))
                    continue;

                Tameable tameable = character.GetComponent<Tameable>();
                if (tameable == null || !tameable.IsTamed())
                    continue;

                GreydwarfWorker worker = character.GetComponent<GreydwarfWorker>();
                if (worker == null)
                    continue;

                float dist = Vector3.Distance(Player.m_localPlayer.transform.position, character.transform.position);
                // The strict less-than keeps the first worker found when two are at equal
                // distance.
                if (dist < closestDistance)
                {
                    closestDistance = dist;
                    closestWorker = worker;
                }
            }

            if (closestWorker == null)
            {
                MessageHud.instance.ShowMessage(
                    MessageHud.MessageType.Center,
                    "No tamed Greydwarf nearby.");
                return;
            }

            Character foundCharacter = closestWorker.GetComponent<Character>();
            string name = foundCharacter != null ? foundCharacter.GetHoverName() : "Greydwarf";

            if (closestWorker.CurrentState == GreydwarfWorker.WorkerState.Inactive)
            {
                bool started = closestWorker.SetState(GreydwarfWorker.WorkerState.Gathering);
                if (started)
                {
                    MessageHud.instance.ShowMessage(
                        MessageHud.MessageType.Center,
                        name + " started gathering " + closestWorker.GetCurrentResourceDefinition().DisplayName + ".");
                }
                else
                {
                    MessageHud.instance.ShowMessage(
                        MessageHud.MessageType.Center,
                        "Greydwarf could not start working.");
                }
            }
            else
            {
                closestWorker.SetState(GreydwarfWorker.WorkerState.Inactive);
                MessageHud.instance.ShowMessage(
                    MessageHud.MessageType.Center,
                    name + " stopped working.");
            }
        }

        /// <summary>
        /// Uses the same nearest-worker search as SetNearestGreydwarfToWork, then cycles that
        /// worker's gather resource and reports the new one. The worker's state is not checked.
        /// </summary>
        private void CycleNearestGreydwarfResource()
        {
            List<Character> allCharacters = new();
            Character.GetCharactersInRange(Player.m_localPlayer.transform.position, 30f, allCharacters);

            GreydwarfWorker closestWorker = null;
            float closestDistance = float.MaxValue;

            foreach (var character in allCharacters)
            {
                if (!character.name.Contains("Greydwarf"))
                    continue;

                Tameable tameable = character.GetComponent<Tameable>();
                if (tameable == null || !tameable.IsTamed())
                    continue;

                GreydwarfWorker worker = character.GetComponent<GreydwarfWorker>();
                if (worker == null)
                    continue;

                float dist = Vector3.Distance(Player.m_localPlayer.transform.position, character.transform.position);
                if (dist < closestDistance)
                {
                    closestDistance = dist;
                    closestWorker = worker;
                }
            }

            if (closestWorker == null)
            {
                MessageHud.instance.ShowMessage(
                    MessageHud.MessageType.Center,
                    "No tamed Greydwarf nearby.");
                return;
            }

            closestWorker.CycleGatherResource();
            MessageHud.instance.ShowMessage(
                MessageHud.MessageType.Center,
                "Greydwarf will gather " + closestWorker.GetCurrentResourceDefinition().DisplayName + ".");
        }

        /// <summary>
        /// Called directly rather than through RequestWorkerCommand. The count is read before
        /// DropAllItems, because the inventory is emptied by that call.
        /// </summary>
        public void DropInventory(GreydwarfWorker worker)
        {
            if (worker == null)
            {
                return;
            }

            Character character = worker.GetComponent<Character>();
            string workerName = character != null
                ? character.GetHoverName()
                : "Greydwarf";

            WorkerInventory inventory = worker.GetComponent<WorkerInventory>();

            if (inventory == null || inventory.IsEmpty())
            {
                MessageHud.instance.ShowMessage(
                    MessageHud.MessageType.Center,
                    workerName + " inventory is empty.");

                return;
            }

            int droppedAmount = inventory.GetTotalItemCount();
            inventory.DropAllItems();

            MessageHud.instance.ShowMessage(
                MessageHud.MessageType.Center,
                string.Format("{0} dropped {1} resources.", workerName, droppedAmount));
        }

        /// <summary>
        /// Scans all characters and applies the 30 m limit by hand, with the same name, tamed and
        /// component filters as the other searches. It then sends an idle worker to fetch coal,
        /// unless IsFull reports that its coal is already full.
        /// </summary>
        private void RetrieveCoalWithNearestGreydwarf()
        {
            List<Character> allCharacters = Character.GetAllCharacters();

            GreydwarfWorker closestWorker = null;
            float closestDistance = float.MaxValue;

            foreach (var character in allCharacters)
            {
                if (character == null)
                    continue;

                if (!character.name.Contains("Greydwarf"))
                    continue;

                Tameable tameable = character.GetComponent<Tameable>();
                if (tameable == null || !tameable.IsTamed())
                    continue;

                GreydwarfWorker worker = character.GetComponent<GreydwarfWorker>();
                if (worker == null)
                    continue;

                float dist = Vector3.Distance(
                    Player.m_localPlayer.transform.position,
                    character.transform.position);

                // Characters farther than 30 m are skipped before the distance comparison, so a
                // nearer out-of-range worker cannot be chosen.
                if (dist > 30f)
                    continue;

                if (dist < closestDistance)
                {
                    closestDistance = dist;
                    closestWorker = worker;
                }
            }

            if (closestWorker == null)
            {
                MessageHud.instance.ShowMessage(
                    MessageHud.MessageType.Center,
                    "No tamed Greydwarf nearby.");
                return;
            }

            if (closestWorker.CurrentState != GreydwarfWorker.WorkerState.Inactive)
            {
                MessageHud.instance.ShowMessage(
                    MessageHud.MessageType.Center,
                    "Greydwarf must be idle before retrieving coal.");
                return;
            }

            WorkerInventory inventory = closestWorker.GetComponent<WorkerInventory>();

            if (inventory == null)
            {
                MessageHud.instance.ShowMessage(
                    MessageHud.MessageType.Center,
                    "Greydwarf has no worker inventory.");
                return;
            }

            Character foundCharacter = closestWorker.GetComponent<Character>();
            string name = foundCharacter != null
                ? foundCharacter.GetHoverName()
                : "Greydwarf";

            if (inventory.IsFull("$item_coal"))
            {
                MessageHud.instance.ShowMessage(
                    MessageHud.MessageType.Center,
                    name + " already has enough coal.");
                return;
            }

            bool started = closestWorker.SetState(
                GreydwarfWorker.WorkerState.SearchingForSupplyChest);

            if (!started)
            {
                MessageHud.instance.ShowMessage(
                    MessageHud.MessageType.Center,
                    "Could not start coal retrieval.");
                return;
            }

            MessageHud.instance.ShowMessage(
                MessageHud.MessageType.Center,
                name + " is retrieving coal.");
        }

        /// <summary>
        /// Works only on an idle worker. It starts at SearchingForFireplace and reports the result
        /// by name.
        /// </summary>
        public void RefuelLightsources(GreydwarfWorker worker)
            {
                if (worker == null)
                {
                    return;
                }

                if (worker.CurrentState != GreydwarfWorker.WorkerState.Inactive)
                {
                    MessageHud.instance.ShowMessage(
                        MessageHud.MessageType.Center,
                        "Greydwarf must be idle before refueling fireplaces.");
                    return;
                }

                bool started = worker.SetState(
                    GreydwarfWorker.WorkerState.SearchingForFireplace);

                if (!started)
                {
                    MessageHud.instance.ShowMessage(
                        MessageHud.MessageType.Center,
                        "Could not start fireplace job.");
                    return;
                }

                Character character = worker.GetComponent<Character>();
                string workerName = character != null
                    ? character.GetHoverName()
                    : "Greydwarf";

                MessageHud.instance.ShowMessage(
                    MessageHud.MessageType.Center,
                    workerName + " is going to refuel fireplaces.");
            }
            
            /// <summary>
            /// Works only on an idle worker. It starts at SearchingForKiln and reports the result
            /// by name.
            /// </summary>
            public void RefuelCharcoalKiln(GreydwarfWorker worker)
            {
                if (worker == null)
                {
                    return;
                }

                if (worker.CurrentState != GreydwarfWorker.WorkerState.Inactive)
                {
                    MessageHud.instance.ShowMessage(
                        MessageHud.MessageType.Center,
                        "Greydwarf must be idle before using the charcoal kiln.");
                    return;
                }

                bool started = worker.SetState(GreydwarfWorker.WorkerState.SearchingForKiln);

                if (!started)
                {
                    MessageHud.instance.ShowMessage(
                        MessageHud.MessageType.Center,
                        "Could not start charcoal kiln job.");
                    return;
                }

                Character character = worker.GetComponent<Character>();
                string workerName = character != null
                    ? character.GetHoverName()
                    : "Greydwarf";

                MessageHud.instance.ShowMessage(
                    MessageHud.MessageType.Center,
                    workerName + " is going to feed a charcoal kiln.");
            }

        /// <summary>
        /// Taming setup, run from the Jotunn event and again whenever the server config changes or
        /// goes away. The boar's food list and Tameable serve as templates: all three Greydwarf
        /// prefabs eat the boar's food and copy its effects and texts. If boar data or Ruby is
        /// missing, it returns before any prefab is changed and stays subscribed.
        /// </summary>
        private void MakeGreydwarvesTameable()
        {
            GameObject boarPrefab = CreatureManager.Instance.GetCreaturePrefab("Boar");

            if (boarPrefab == null)
            {
                Logger.LogError("Could not find the Boar prefab!");
                return;
            }

            MonsterAI boarMonsterAI = boarPrefab.GetComponent<MonsterAI>();

            if (boarMonsterAI == null)
            {
                Logger.LogError("Boar does not have a MonsterAI component!");
                return;
            }

            if (boarMonsterAI.m_consumeItems == null || boarMonsterAI.m_consumeItems.Count == 0)
            {
                Logger.LogError("Boar has no consume items!");
                return;
            }

            // The boar's food list is copied into a new list, and MakeCreatureTameable copies it
            // again for each prefab.
            List<ItemDrop> boarFoodItems = new(boarMonsterAI.m_consumeItems);
            Logger.LogInfo($"Boar food list contains {boarFoodItems.Count} items.");

            Tameable boarTameable = boarPrefab.GetComponent<Tameable>();
            if (boarTameable == null)
            {
                Logger.LogError("Boar does not have a Tameable component!");
                return;
            }

            // Look up the Ruby item used for Fuling taming.
            GameObject rubyPrefab = PrefabManager.Instance.GetPrefab("Ruby");
            if (rubyPrefab == null)
            {
                Logger.LogError("Could not find the Ruby prefab!");
                return;
            }

            ItemDrop rubyItem = rubyPrefab.GetComponent<ItemDrop>();
            if (rubyItem == null)
            {
                Logger.LogError("Ruby prefab does not have an ItemDrop component!");
                return;
            }

            // Make Greydwarf, Greydwarf_Elite, and Greydwarf_Shaman tameable with the same food list.
            MakeCreatureTameable(
                "Greydwarf",
                boarFoodItems,
                boarTameable);

            MakeCreatureTameable(
                "Greydwarf_Elite",
                boarFoodItems,
                boarTameable);

            MakeCreatureTameable(
                "Greydwarf_Shaman",
                boarFoodItems,
                boarTameable);

            // Make goblins tameable only with Ruby.
            if (ZNet.instance == null || ZNet.instance.IsServer())
            {
		// With no ZNet, or on the server, the local config decides goblin taming. On a client,
		// goblins are disabled until RPC_ReceiveConfig applies the server's choice.
		ApplyFulingTamingSetting(
		    boarTameable,
		    rubyItem);
	    }
	    else
	    {
		DisableFulingTaming();
	    }

            Logger.LogInfo("Finished configuring Creature taming.");
            // Unsubscribing here means the Jotunn event triggers this method only once. Later runs
            // come from config changes.
            CreatureManager.OnVanillaCreaturesAvailable -= MakeGreydwarvesTameable;
        }
        /// <summary>
        /// When the effective setting allows it, enables taming for the four goblin prefabs with
        /// Ruby as their only food, using the same taming values and boar effects as the
        /// Greydwarves. Otherwise it clears their food lists through DisableFulingTaming.
        /// </summary>
        private void ApplyFulingTamingSetting(
		Tameable boarTameable,
		ItemDrop rubyItem)
	    {
		string[] goblinTypePrefabNames =
		{
		    "Goblin",
		    "GoblinBrute",
		    "GoblinShaman",
		    "GoblinArcher"
		};

		if (GreydwarfWorkersConfig.EffectiveEnableFulingTaming)
		{
		    List<ItemDrop> rubyList = new()
		    {
			rubyItem
		    };

		    foreach (string prefabName in goblinTypePrefabNames)
		    {
			MakeCreatureTameable(
			    prefabName,
			    rubyList,
			    boarTameable);
		    }
		}
		else
		{
		    DisableFulingTaming();
		}
	    }

	    /// <summary>
	    /// Gives each goblin prefab's MonsterAI an empty consume list so it has no food to eat. A
	    /// missing prefab or AI is skipped silently. Any Tameable or GreydwarfWorker already on the
	    /// prefab stays in place.
	    /// </summary>
	    private void DisableFulingTaming()
	    {
		string[] goblinTypePrefabNames =
		{
		    "Goblin",
		    "GoblinBrute",
		    "GoblinShaman",
		    "GoblinArcher"
		};

		foreach (string prefabName in goblinTypePrefabNames)
		{
		    GameObject prefab =
			CreatureManager.Instance.GetCreaturePrefab(prefabName);

		    if (prefab == null)
		    {
			continue;
		    }

		    MonsterAI monsterAI =
			prefab.GetComponent<MonsterAI>();

		    if (monsterAI == null)
		    {
			continue;
		    }

		    monsterAI.m_consumeItems =
			new List<ItemDrop>();
		}
	    }
        /// <summary>
        /// Applies taming to one prefab. It sets its own copy of the food list, a Tameable (added
        /// if absent) with taming time and fed duration from config plus the boar's effects and
        /// texts, and a GreydwarfWorker (added if absent). Changes go to the prefab, so creatures
        /// spawned afterwards carry them. Calling it again only overwrites values and never adds a
        /// component twice.
        /// </summary>
        private void MakeCreatureTameable(
            string prefabName,
            List<ItemDrop> foodItems,
            Tameable boarTameable)
        {
            GameObject creaturePrefab =
                CreatureManager.Instance.GetCreaturePrefab(prefabName);

            if (creaturePrefab == null)
            {
                Logger.LogError($"Could not find creature prefab: {prefabName}");
                return;
            }

            MonsterAI monsterAI = creaturePrefab.GetComponent<MonsterAI>();
            if (monsterAI == null)
            {
                Logger.LogError($"{prefabName} does not have a MonsterAI!");
                return;
            }

            // Each prefab gets a new list, so no two prefabs share the same list object.
            monsterAI.m_consumeItems =
                new List<ItemDrop>(foodItems);

            Tameable tameable = creaturePrefab.GetComponent<Tameable>();
            if (tameable == null)
            {
                tameable = creaturePrefab.AddComponent<Tameable>();
                Logger.LogInfo($"Added Tameable to {prefabName}.");
            }

		    // The taming time is 1800 seconds divided by the multiplier, so a multiplier of 2
		    // gives 900 s and 0.5 gives 3600 s.
		    tameable.m_tamingTime =
		    1800f / GreydwarfWorkersConfig.EffectiveTamingSpeedMultiplier;

		    tameable.m_fedDuration =
			GreydwarfWorkersConfig.EffectiveFedDuration;
            tameable.m_startsTamed = false;

            tameable.m_sootheEffect = boarTameable.m_sootheEffect;
            tameable.m_tamedEffect = boarTameable.m_tamedEffect;
            tameable.m_petEffect = boarTameable.m_petEffect;
            // Tamed creatures of this prefab can be given follow and stay commands, like a tamed
            // boar.
            tameable.m_commandable = true;
            tameable.m_tameText = boarTameable.m_tameText;
            tameable.m_nameBeforeText = boarTameable.m_nameBeforeText;

            GreydwarfWorker greydwarfWorker =
                creaturePrefab.GetComponent<GreydwarfWorker>();

            if (greydwarfWorker == null)
            {
                greydwarfWorker =
                    creaturePrefab.AddComponent<GreydwarfWorker>();

                Logger.LogInfo($"Added GreydwarfWorker to {prefabName}.");
            }

            Logger.LogInfo(
                $"{prefabName}: " +
                $"Food={monsterAI.m_consumeItems.Count}, " +
                $"SearchRange={monsterAI.m_consumeSearchRange}, " +
                $"ConsumeRange={monsterAI.m_consumeRange}, " +
                $"SearchInterval={monsterAI.m_consumeSearchInterval}, " +
                $"TamingTime={tameable.m_tamingTime}, " +
                $"FedDuration={tameable.m_fedDuration}");
        }

        /// <summary>
        /// While the worker UI is open, this prefix skips the original method. Look input returns
        /// false, other input returns true. In a Harmony prefix, returning false skips the
        /// original, and __result becomes its return value.
        /// </summary>
        [HarmonyPatch(typeof(PlayerController), nameof(PlayerController.TakeInput), new System.Type[] { typeof(bool) })]
        private static class PlayerControllerTakeInputPatch
        {
            private static bool Prefix(bool look, ref bool __result)
            {
                if (!GreydwarfWorkerUI.IsOpen)
                {
                    return true;
                }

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
        /// While the UI is open, skips the camera's mouse-capture update and instead unlocks and
        /// shows the cursor on each call, so the cursor stays free for the UI.
        /// </summary>
        [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateMouseCapture))]
        private static class GameCameraUpdateMouseCapturePatch
        {
            private static bool Prefix()
            {
                if (!GreydwarfWorkerUI.IsOpen)
                {
                    return true;
                }

                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;

                return false;
            }
        }

        /// <summary>
        /// While the UI is open, mouse-button down reads false for every button, and the two
        /// patches that follow do the same for held and released.
        /// </summary>
        [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseButtonDown))]
        private static class BlockMouseButtonDownWhileUIOpen
        {
            private static bool Prefix(int button, ref bool __result)
            {
                if (!GreydwarfWorkerUI.IsOpen)
                {
                    return true;
                }

                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseButton))]
        private static class BlockMouseButtonWhileUIOpen
        {
            private static bool Prefix(int button, ref bool __result)
            {
                if (!GreydwarfWorkerUI.IsOpen)
                {
                    return true;
                }

                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseButtonUp))]
        private static class BlockMouseButtonUpWhileUIOpen
        {
            private static bool Prefix(int button, ref bool __result)
            {
                if (!GreydwarfWorkerUI.IsOpen)
                {
                    return true;
                }

                __result = false;
                return false;
            }
        }

        /// <summary>
        /// Only the four attack button names are blocked. Every other button name falls through to
        /// the original, so other actions keep working with the UI open.
        /// </summary>
        [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonDown))]
        private static class BlockAttackButtonDownWhileUIOpen
        {
            private static bool Prefix(string name, ref bool __result)
            {
                if (!GreydwarfWorkerUI.IsOpen)
                {
                    return true;
                }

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

        [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButton))]
        private static class BlockAttackButtonWhileUIOpen
        {
            private static bool Prefix(string name, ref bool __result)
            {
                if (!GreydwarfWorkerUI.IsOpen)
                {
                    return true;
                }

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

        [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonUp))]
        private static class BlockAttackButtonUpWhileUIOpen
        {
            private static bool Prefix(string name, ref bool __result)
            {
                if (!GreydwarfWorkerUI.IsOpen)
                {
                    return true;
                }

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
        /// Skips the menu's Update while the worker UI is open or SuppressGameMenu is set, so the
        /// menu's per-frame handling does not run during that time.
        /// </summary>
        [HarmonyPatch(typeof(Menu), "Update")]
        private static class BlockGameMenuWhileWorkerUIOpen
        {
            private static bool Prefix()
            {
                if (GreydwarfWorkerUI.IsOpen || GreydwarfWorkerUI.SuppressGameMenu)
                {
                    return false;
                }

                return true;
            }
        }
        /// <summary>
        /// Registers the RPCs after each Game.Start. The reference check in RegisterWorkerRPC
        /// limits this to one registration per ZRoutedRpc instance.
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
        /// After each Minimap.UpdatePins, sets the trophy icon, scale and name visibility of the
        /// worker pins again.
        /// </summary>
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdatePins))]
        private static class MinimapUpdatePinsWorkerMapPatch
        {
            private static void Postfix()
            {
                if (s_instance != null)
                {
                    s_instance.ReapplyWorkerMapPinIcons();
                }
            }
        }
    }
}
