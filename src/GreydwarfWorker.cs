using System.Collections.Generic;
using UnityEngine;

namespace GreydwarfWorkers
{
    public class GreydwarfWorker : MonoBehaviour
    {
        /// <summary>
        /// Each member is stored in the ZDO as its int position, so reordering or inserting members
        /// changes what states already stored on worker ZDOs decode to. Update dispatches members
        /// to handlers through its switch; a new member also needs a case there, otherwise the
        /// worker sits in it with no handler running until a follow command or SetState moves it
        /// on.
        /// </summary>
        public enum WorkerState
        {
            /// <summary>
            /// Value 0. Start writes it when the ZDO has no stored state, and its handler
            /// UpdateIdle does nothing, so a worker here only moves on when SetState,
            /// StartHarvesting or StartPlanting is called.
            /// </summary>
            Inactive,
            Gathering,
            MovingToResource,
            SearchingForChest,
            MovingToChest,
            WaitingForChest,
            SearchingForSupplyChest,
            MovingToSupplyChest,
            RetrievingFromChest,
            SearchingForSmelter,
            MovingToSmelter,
            DepositingToSmelter,
            WaitingForSmelter,
            SearchingForOreChest,
            MovingToOreChest,
            RetrievingOreFromChest,
            SearchingForOreSmelter,
            MovingToOreSmelter,
            DepositingOreToSmelter,
            WaitingForOreSmelter,
            SearchingForFireplace,
            MovingToFireplace,
            SearchingForFireplaceFuel,
            MovingToFireplaceFuelChest,
            RetrievingFireplaceFuel,
            MovingToFireplaceWithFuel,
            DepositingToFireplace,
            WaitingForFireplace,
            SearchingForKiln,
            MovingToKiln,
            DepositingToKiln,
            WaitingForKiln,
            SearchingForKilnChest,
            MovingToKilnChest,
            RetrievingKilnMaterial,
            SearchingForRepairTarget,
            MovingToRepairTarget,
            RepairingStructure,
            WaitingForRepair,
            SearchingForFarmField,
            MovingToFarmField,
            SearchingForFarmCrop,
            MovingToFarmCrop,
            HarvestingFarmCrop,
            WaitingForFarmCrop,
            SearchingForFarmDrop,
            MovingToFarmDrop,
            CollectingFarmDrop,
            SearchingForFarmChest,
            MovingToFarmChest,
            WaitingForFarmChest,
            SearchingForFarmSeedChest,
            MovingToFarmSeedChest,
            RetrievingFarmSeeds,
            SearchingForFarmPlantPosition,
            MovingToFarmPlantPosition,
            PlantingFarmCrop,
            /// <summary>
            /// Pass-through state: its handler sets Inactive on the next owner update, so the
            /// failure paths that choose it end the planting job one frame later.
            /// </summary>
            WaitingForFarmPlant,
            WaitingForFarmSeedChest,
            MovingToFarmPlantField,
        }

        /// <summary>
        /// ZDO key for CurrentState's int value; Start writes Inactive under it when GetInt with a
        /// -1 default shows the key missing.
        /// </summary>
        private const string StateZdoKey = "GreydwarfWorkers_State";
        /// <summary>
        /// ZDO key for the gather resource type; Start writes Wood under it when missing.
        /// </summary>
        private const string GatherResourceZdoKey = "GreydwarfWorkers_GatherResource";
        /// <summary>
        /// The farm field position is kept as three float keys, one per axis. GetFarmFieldPosition
        /// reads each with the worker's current coordinate as its default, so a worker that never
        /// had a field set walks to where it already stands.
        /// </summary>
        private const string FarmFieldPositionXKey = "GreydwarfWorkers_FarmFieldPositionX";
        private const string FarmFieldPositionYKey = "GreydwarfWorkers_FarmFieldPositionY";
        private const string FarmFieldPositionZKey = "GreydwarfWorkers_FarmFieldPositionZ";
        /// <summary>
        /// ZDO key for the selected crop index; CurrentFarmCropIndex clamps whatever is stored here
        /// into the catalog's range when reading.
        /// </summary>
        private const string FarmCropSelectionZdoKey = "GreydwarfWorkers_FarmCropSelection";

        /// <summary>
        /// Network view of this worker. The ZDO-backed properties fall back to the m_local fields
        /// when it is null or invalid, and their setters return early unless this peer owns it.
        /// </summary>
        private ZNetView m_nview;
        private Character m_character;
        private MonsterAI m_monsterAI;
        private Tameable m_tameable;
        /// <summary>
        /// Dropped item the gathering job walks to; chosen by FindNearestResource and cleared after
        /// each collection attempt, by SetState(Inactive), or by the follow override in Update.
        /// </summary>
        private ItemDrop m_targetResource;
        private ItemDrop m_targetFarmDrop;
        /// <summary>
        /// Per-item carry store for every job; Awake adds a WorkerInventory when the GameObject has
        /// none. It is separate from the Humanoid inventory, which the deposit handlers use only to
        /// stage one unit at a time before calling UseItem.
        /// </summary>
        private WorkerInventory m_inventory;
        /// <summary>
        /// Each job keeps its own chest field, so one job's search never overwrites another job's
        /// target; SetState(Inactive) clears all of them.
        /// </summary>
        private Container m_targetChest;
        private Container m_targetSupplyChest;
        private Container m_targetOreChest;
        private Container m_targetFireplaceFuelChest;
        private Container m_targetKilnChest;
        private Container m_targetFarmChest;
        private Container m_targetFarmSeedChest;
        /// <summary>
        /// Shared name of the ore currently being fetched or deposited. It comes from a chest scan
        /// or from what the inventory holds, and the ore deposit loop replaces it on every pass.
        /// </summary>
        private string m_targetOreItemName;
        /// <summary>
        /// Shared name of the target fireplace's fuel item, read from its m_fuelItem; it decides
        /// which item the fuel chest search, the retrieval and the deposit use.
        /// </summary>
        private string m_targetFireplaceFuelItemName;
        /// <summary>
        /// Kiln input the worker carries or is fetching. FindNearestKiln leaves it null when the
        /// inventory holds none of the kiln's inputs, which sends MovingToKiln to the chest search.
        /// </summary>
        private string m_targetKilnItemName;
        /// <summary>
        /// Harvest item that reached capacity and is being carried to a chest; null while the farm
        /// job is harvesting.
        /// </summary>
        private string m_targetFarmItemName;
        /// <summary>
        /// Shared name of the seed item, resolved from the crop's PlantItemName through ObjectDB by
        /// TryGetFarmSeedItemName.
        /// </summary>
        private string m_targetFarmSeedItemName;
        /// <summary>
        /// Smelter that receives coal through m_addWoodSwitch; FindNearestSmelter accepts any
        /// smelter that has that switch.
        /// </summary>
        private Smelter m_targetSmelter;
        /// <summary>
        /// Smelter that receives ore through m_addOreSwitch; charcoal kilns are never chosen for
        /// this target.
        /// </summary>
        private Smelter m_targetOreSmelter;
        /// <summary>
        /// Charcoal kiln, a Smelter recognised by prefab name and fed through its m_addOreSwitch.
        /// </summary>
        private Smelter m_targetKiln;
        private Fireplace m_targetFireplace;
        private Piece m_targetRepairPiece;
        /// <summary>
        /// Crop the farm job walks to and picks; every frame before use it is checked again for
        /// being active, harvestable and pickable.
        /// </summary>
        private Pickable m_targetFarmCrop;
        /// <summary>
        /// Cached field built from the stored field position. TryGetCurrentFarmField builds it once
        /// and reuses it until StartHarvesting replaces it or SetState(Inactive) clears it.
        /// </summary>
        private FarmField m_currentFarmField;
        /// <summary>
        /// Crop being planted. Only StartPlanting sets it and it is held only in memory, so the
        /// planting handlers read a null value as no planting job and end the job.
        /// </summary>
        private FarmCropDefinition m_targetFarmPlantCrop;
        /// <summary>
        /// Candidate spot currently being walked to or planted at; copied from
        /// m_farmPlantCandidatePositions at m_farmPlantCandidateIndex.
        /// </summary>
        private Vector3 m_targetFarmPlantPosition;
        /// <summary>
        /// Seed name captured when a planting request is sent; on success OnFarmPlantServerResult
        /// removes seeds under this name rather than resolving it again.
        /// </summary>
        private string m_pendingFarmPlantSeedName;

        // Timers for searching (not coroutines, so they pause when inactive)
        private float m_searchTimer;
        /// <summary>
        /// These wait timers are kept apart from m_searchTimer so a job's wait and its search
        /// cadence do not reset each other. Each counts seconds of owner updates from 0 up to the
        /// matching interval.
        /// </summary>
        private float m_smelterWaitTimer;
        private float m_oreSmelterWaitTimer;
        private float m_fireplaceWaitTimer;
        private float m_kilnWaitTimer;
        private float m_repairWaitTimer;

        /// <summary>
        /// Seconds between rebuilds of the shared ore-name list in GetSmelterOreItemNames.
        /// </summary>
        private const float SmelterOreItemNamesRefreshInterval = 5f;

        // A server planting request with no answer after this many seconds counts as rejected.
        private const float FarmPlantRequestTimeout = 10f;

        /// <summary>
        /// Scene-wide arrays shared by every worker instance. A FindObjectsByType scan runs at most
        /// once per refresh interval for all workers together, so objects built in between are not
        /// seen until the next refresh, and destroyed ones read as null through Unity's overloaded
        /// equality.
        /// </summary>
        private static Container[] s_containerCache;
        /// <summary>
        /// Seconds a container scan is reused before GetContainerCache scans again.
        /// </summary>
        private const float ContainerCacheRefreshInterval = 5f;

        private static Smelter[] s_smelterCache;
        private const float SmelterCacheRefreshInterval = 5f;

        private static Fireplace[] s_fireplaceCache;
        private const float FireplaceCacheRefreshInterval = 5f;

        /// <summary>
        /// State as other peers see it: read from the ZDO and written only by the owner. Handlers
        /// change it through this property, which skips SetState's tame and follow checks and its
        /// clearing of targets.
        /// </summary>
        public WorkerState CurrentState
        {
            get
            {
                if (m_nview != null && m_nview.IsValid())
                {
                    var zdo = m_nview.GetZDO();
                    if (zdo != null)
                    {
                        // The stored ZDO value wins; m_localState only serves as the default for a
                        // ZDO that lacks the key, so on non-owner peers the local field is not
                        // kept in step.
                        return (WorkerState)zdo.GetInt(StateZdoKey, (int)m_localState);
                    }
                }
                return m_localState;
            }
            private set
            {
                // Writes from a non-owner are dropped without error, including the local copy, so
                // a handler running after ownership moves away cannot change the state.
                if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
                {
                    return;
                }

                m_localState = value;
                var zdo = m_nview.GetZDO();
                if (zdo != null)
                {
                    zdo.Set(StateZdoKey, (int)value);
                }
            }
        }

        /// <summary>
        /// True for every state except Inactive, including waiting and farm states.
        /// </summary>
        public bool IsWorking => CurrentState != WorkerState.Inactive;

        /// <summary>
        /// Resource type the gathering job collects; stored in the ZDO like CurrentState and
        /// written only by the owner.
        /// </summary>
        public GatherResourceType CurrentGatherResource
        {
            get
            {
                if (m_nview != null && m_nview.IsValid())
                {
                    var zdo = m_nview.GetZDO();
                    if (zdo != null)
                    {
                        // As with CurrentState, the stored value wins and the local field is only
                        // the default.
                        return (GatherResourceType)zdo.GetInt(GatherResourceZdoKey, (int)m_localGatherResource);
                    }
                }
                return m_localGatherResource;
            }
            private set
            {
                if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
                {
                    return;
                }

                m_localGatherResource = value;
                var zdo = m_nview.GetZDO();
                if (zdo != null)
                {
                    zdo.Set(GatherResourceZdoKey, (int)value);
                }
            }
        }

        // Index into FarmCropCatalog.Crops
        public int CurrentFarmCropIndex
        {
            // Clamps on read rather than wrapping: with three crops a stored 7 reads as 2 and a
            // stored -1 as 0. An empty catalog reads as 0, which callers must not use as an index.
            get
            {
                var crops = FarmCropCatalog.Crops;
                if (crops.Count == 0)
                {
                    return 0;
                }
                if (m_nview != null && m_nview.IsValid())
                {
                    var zdo = m_nview.GetZDO();
                    if (zdo != null)
                    {
                        int storedValue = zdo.GetInt(FarmCropSelectionZdoKey, m_localFarmCropIndex);
                        return Mathf.Clamp(storedValue, 0, crops.Count - 1);
                    }
                }
                return Mathf.Clamp(m_localFarmCropIndex, 0, crops.Count - 1);
            }
            private set
            {
                // Only the owner may change the selection; the wrap below keeps the stored index
                // inside the catalog.
                if (!IsNetworkOwner)
                {
                    return;
                }
                var crops = FarmCropCatalog.Crops;
                if (crops.Count == 0)
                {
                    return;
                }

                // Modulo that also handles negatives: with three crops, -1 gives ((-1 % 3) + 3) %
                // 3 = 2 and 3 gives (0 + 3) % 3 = 0, so stepping past either end cycles round.
                var wrapped = ((value % crops.Count) + crops.Count) % crops.Count;
                m_localFarmCropIndex = wrapped;
                if (m_nview == null || !m_nview.IsValid())
                {
                    return;
                }
                var zdo = m_nview.GetZDO();
                if (zdo != null)
                {
                    zdo.Set(FarmCropSelectionZdoKey, wrapped);
                }
            }
        }

        /// <summary>
        /// Null when the catalog is empty; otherwise the crop at the clamped index.
        /// </summary>
        public FarmCropDefinition GetCurrentFarmCropDefinition()
        {
            var crops = FarmCropCatalog.Crops;
            if (crops.Count == 0)
            {
                return null;
            }
            int index = CurrentFarmCropIndex;
            // The getter already clamps, so this range check only guards against the catalog
            // changing size between the two reads.
            if (index < 0 || index >= crops.Count)
            {
                return null;
            }
            return crops[index];
        }

        /// <summary>
        /// Prefers the hover name of the Plant component on the crop's plant prefab, then falls
        /// back to the seed item name, and returns No Crop when nothing is selected.
        /// </summary>
        public string GetCurrentFarmCropDisplayName()
        {
            var crop = GetCurrentFarmCropDefinition();
            if (crop == null)
            {
                return "No Crop";
            }
            if (crop.PlantPrefab != null)
            {
                var plant = crop.PlantPrefab.GetComponent<Plant>();
                if (plant != null)
                {
                    return plant.GetHoverName();
                }
            }
            return crop.PlantItemName;
        }

        /// <summary>
        /// Steps the crop selection back by one, wrapping from the first crop to the last.
        /// </summary>
        public void PreviousFarmCrop()
        {
            ChangeFarmCrop(-1);
        }

        /// <summary>
        /// Steps the crop selection forward by one, wrapping from the last crop to the first.
        /// </summary>
        public void NextFarmCrop()
        {
            ChangeFarmCrop(1);
        }

        /// <summary>
        /// Steps the crop selection by direction; non-owners and an empty catalog leave it
        /// unchanged.
        /// </summary>
        private void ChangeFarmCrop(int direction)
        {
            if (!IsNetworkOwner)
            {
                return;
            }
            var crops = FarmCropCatalog.Crops;
            if (crops.Count == 0)
            {
                return;
            }

            // The setter wraps the sum, so stepping past either end of the catalog cycles round.
            CurrentFarmCropIndex = CurrentFarmCropIndex + direction;
        }

        /// <summary>
        /// Ownership gate used by every public entry point, and by Update before any handler runs.
        /// </summary>
        public bool IsNetworkOwner => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();

        /// <summary>
        /// Returns the shared container array, scanning the scene again when none is cached or the
        /// refresh time has passed. Example: a scan at Time.time 12 sets the next refresh to 17, so
        /// calls from any worker until then reuse the same array.
        /// </summary>
        private static Container[] GetContainerCache()
        {
            if (s_containerCache == null || Time.time >= s_containerCacheNextRefreshTime)
            {
                s_containerCache = Object.FindObjectsByType<Container>(FindObjectsSortMode.None);
                s_containerCacheNextRefreshTime = Time.time + ContainerCacheRefreshInterval;
            }
            return s_containerCache;
        }

        /// <summary>
        /// Same scheme for smelters. Charcoal kilns are included, and callers that need only ore
        /// smelters or only kilns filter them by prefab name.
        /// </summary>
        private static Smelter[] GetSmelterCache()
        {
            if (s_smelterCache == null || Time.time >= s_smelterCacheNextRefreshTime)
            {
                s_smelterCache = Object.FindObjectsByType<Smelter>(FindObjectsSortMode.None);
                s_smelterCacheNextRefreshTime = Time.time + SmelterCacheRefreshInterval;
            }
            return s_smelterCache;
        }

        /// <summary>
        /// Same scheme for fireplaces.
        /// </summary>
        private static Fireplace[] GetFireplaceCache()
        {
            if (s_fireplaceCache == null || Time.time >= s_fireplaceCacheNextRefreshTime)
            {
                s_fireplaceCache = Object.FindObjectsByType<Fireplace>(FindObjectsSortMode.None);
                s_fireplaceCacheNextRefreshTime = Time.time + FireplaceCacheRefreshInterval;
            }
            return s_fireplaceCache;
        }

        /// <summary>
        /// Config-backed values are read on every access, so a config change applies at the next
        /// read without restarting a job.
        /// </summary>
        private static float FarmHarvestDropSearchRange => GreydwarfWorkersConfig.EffectiveFarmHarvestDropSearchRange;
        private static float FarmSeedChestSearchRange => GreydwarfWorkersConfig.EffectiveFarmSeedChestSearchRange;
        private static float FarmSeedChestSearchInterval => GreydwarfWorkersConfig.EffectiveFarmSeedChestSearchInterval;
        /// <summary>
        /// Built from the layer named item on every access; the physics searches use it to limit
        /// their overlap queries to that layer.
        /// </summary>
        private static int ResourceLayerMask => LayerMask.GetMask(new string[] { "item" });

        /// <summary>
        /// Clearing the array and zeroing the refresh time forces a scan on the next
        /// GetContainerCache call from any worker.
        /// </summary>
        public static void ResetContainerCache()
        {
            s_containerCache = null;
            s_containerCacheNextRefreshTime = 0f;
        }

        public static void ResetSmelterCache()
        {
            s_smelterCache = null;
            s_smelterCacheNextRefreshTime = 0f;
        }

        public static void ResetFireplaceCache()
        {
            s_fireplaceCache = null;
            s_fireplaceCacheNextRefreshTime = 0f;
        }

        /// <summary>
        /// The chest search range also limits the searches for smelters, fireplaces, kilns and
        /// repair targets. The interval paces most searches, but not the gathering and farm-crop
        /// searches or the seed-chest retry.
        /// </summary>
        private static float ChestSearchRange => GreydwarfWorkersConfig.EffectiveChestSearchRange;
        private static float ChestSearchInterval => GreydwarfWorkersConfig.EffectiveChestSearchInterval;
        private static float ResourceSearchRange => GreydwarfWorkersConfig.EffectiveResourceSearchRange;
        private static float ResourceSearchInterval => GreydwarfWorkersConfig.EffectiveResourceSearchInterval;
        /// <summary>
        /// Stop distance handed to WorkerMovement.MoveTo for every target except planting spots,
        /// which use a fixed 0.5.
        /// </summary>
        private static float ResourceCollectRange => GreydwarfWorkersConfig.EffectiveResourceCollectRange;
        private static float SmelterWaitInterval => GreydwarfWorkersConfig.EffectiveSmelterWaitInterval;
        private static float OreSmelterWaitInterval => GreydwarfWorkersConfig.EffectiveOreSmelterWaitInterval;
        private static float FireplaceWaitInterval => GreydwarfWorkersConfig.EffectiveFireplaceWaitInterval;
        private static float KilnWaitInterval => GreydwarfWorkersConfig.EffectiveKilnWaitInterval;
        private static float RepairWaitInterval => GreydwarfWorkersConfig.EffectiveRepairWaitInterval;

        /// <summary>
        /// Returns the cached field or builds one from the stored field position; a failed build
        /// leaves the cache null, so the next call tries again.
        /// </summary>
        private bool TryGetCurrentFarmField(out FarmField field)
        {
            if (m_currentFarmField != null)
            {
                field = m_currentFarmField;
                return true;
            }

            Vector3 fieldPosition = GetFarmFieldPosition();
            if (!FarmField.TryCreate(fieldPosition, out field))
            {
                return false;
            }

            m_currentFarmField = field;
            return true;
        }

        /// <summary>
        /// Reads the stored field centre. It returns Vector3.zero when the worker has no valid
        /// network view or ZDO, and each missing axis defaults to the worker's own coordinate.
        /// </summary>
        private Vector3 GetFarmFieldPosition()
        {
            if (m_nview == null || !m_nview.IsValid())
            {
                return Vector3.zero;
            }

            var zdo = m_nview.GetZDO();
            if (zdo == null)
            {
                return Vector3.zero;
            }

            return new Vector3(
                zdo.GetFloat(FarmFieldPositionXKey, transform.position.x),
                zdo.GetFloat(FarmFieldPositionYKey, transform.position.y),
                zdo.GetFloat(FarmFieldPositionZKey, transform.position.z));
        }

        /// <summary>
        /// Stores the field position on the owner's ZDO. It returns false when this peer is not the
        /// owner or there is no ZDO, and StartHarvesting and StartPlanting then refuse the job.
        /// </summary>
        private bool SetFarmFieldPosition(Vector3 position)
        {
            if (!IsNetworkOwner)
            {
                return false;
            }

            if (m_nview == null || !m_nview.IsValid())
            {
                return false;
            }

            var zdo = m_nview.GetZDO();
            if (zdo == null)
            {
                return false;
            }

            zdo.Set(FarmFieldPositionXKey, position.x);
            zdo.Set(FarmFieldPositionYKey, position.y);
            zdo.Set(FarmFieldPositionZKey, position.z);
            return true;
        }

        /// <summary>
        /// Collects sibling components once. Only WorkerInventory is added when missing; Character,
        /// MonsterAI and Tameable stay null if absent.
        /// </summary>
        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            m_character = GetComponent<Character>();
            m_monsterAI = GetComponent<MonsterAI>();
            m_tameable = GetComponent<Tameable>();
            m_inventory = GetComponent<WorkerInventory>();
            if (m_inventory == null)
            {
                m_inventory = gameObject.AddComponent<WorkerInventory>();
            }

            if (m_character != null)
            {
                // Subscribes OnDeath so carried items are handed to the inventory's drop routine
                // when the worker dies.
                m_character.m_onDeath += OnDeath;
            }
        }

        /// <summary>
        /// Fills missing ZDO keys with defaults: Inactive, Wood and crop index 0. GetInt with a -1
        /// default detects a missing key, so values already stored for a saved or remote worker are
        /// kept.
        /// </summary>
        private void Start()
        {
            if (m_nview == null)
            {
                Debug.LogError("[Greydwarf Workers] GreydwarfWorker has no ZNetView.");
                return;
            }

            if (!m_nview.IsValid())
            {
                return;
            }

            var zdo = m_nview.GetZDO();
            if (zdo == null)
            {
                return;
            }

            // -1 is never a stored state, so it safely marks a missing key.
            if (zdo.GetInt(StateZdoKey, -1) == -1)
            {
                zdo.Set(StateZdoKey, (int)WorkerState.Inactive);
            }

            if (zdo.GetInt(GatherResourceZdoKey, -1) == -1)
            {
                zdo.Set(GatherResourceZdoKey, (int)GatherResourceType.Wood);
            }

            if (zdo.GetInt(FarmCropSelectionZdoKey, -1) == -1)
            {
                zdo.Set(FarmCropSelectionZdoKey, 0);
            }
        }

        /// <summary>
        /// Runs on every peer, but only the owner of a tamed worker advances the state machine;
        /// other peers only log. Every 120 frames a diagnostic line is written while the worker is
        /// in one of the harvest states listed below.
        /// </summary>
        private void Update()
        {
            WorkerState state = CurrentState;
            bool logHarvestTick = false;
            // With Time.frameCount % 120, the log appears about every two seconds at 60 frames per
            // second rather than every frame.
            if (Time.frameCount % 120 == 0)
            {
                switch (state)
                {
                    case WorkerState.MovingToFarmField:
                    case WorkerState.SearchingForFarmDrop:
                    case WorkerState.MovingToFarmDrop:
                    case WorkerState.CollectingFarmDrop:
                    case WorkerState.SearchingForFarmCrop:
                    case WorkerState.MovingToFarmCrop:
                    case WorkerState.HarvestingFarmCrop:
                    case WorkerState.WaitingForFarmCrop:
                    case WorkerState.SearchingForFarmChest:
                    case WorkerState.MovingToFarmChest:
                    case WorkerState.WaitingForFarmChest:
                        logHarvestTick = true;
                        break;
                }
            }

            if (logHarvestTick)
            {
                // The follow target is read here for the log only, and MonsterAI may be missing,
                // so null is guarded.
                GameObject followTarget = m_monsterAI != null ? m_monsterAI.GetFollowTarget() : null;
                Debug.Log("[HarvestDiag] Update tick. "
                    + "worker=" + name + ", state=" + state + ", "
                    + "owner=" + IsNetworkOwner + ", "
                    + "tameableMissing=" + (m_tameable == null) + ", "
                    + "tamed=" + (m_tameable != null && m_tameable.IsTamed()) + ", "
                    + "monsterAIMissing=" + (m_monsterAI == null) + ", "
                    + "followTarget=" + (followTarget != null ? followTarget.name : "<null>") + ", "
                    + "position=" + transform.position + ".");
            }

            // Non-owners stop here; the owner's ZDO writes carry the state to them.
            if (!IsNetworkOwner)
                return;

            // Untamed creatures never work, even when a working state is stored; the stored state
            // is left as it is.
            if (m_tameable == null || !m_tameable.IsTamed())
                return;

            switch (CurrentState)
            {
                case WorkerState.Inactive:
                    UpdateIdle();
                    break;
                case WorkerState.Gathering:
                    UpdateGathering();
                    break;
                case WorkerState.MovingToResource:
                    UpdateMovingToResource();
                    break;
                case WorkerState.SearchingForChest:
                    UpdateSearchingForChest();
                    break;
                case WorkerState.MovingToChest:
                    UpdateMovingToChest();
                    break;
                case WorkerState.WaitingForChest:
                    UpdateWaitingForChest();
                    break;
                case WorkerState.SearchingForSupplyChest:
                    UpdateSearchingForSupplyChest();
                    break;
                case WorkerState.MovingToSupplyChest:
                    UpdateMovingToSupplyChest();
                    break;
                case WorkerState.RetrievingFromChest:
                    UpdateRetrievingFromChest();
                    break;
                case WorkerState.SearchingForSmelter:
                    UpdateSearchingForSmelter();
                    break;
                case WorkerState.MovingToSmelter:
                    UpdateMovingToSmelter();
                    break;
                case WorkerState.DepositingToSmelter:
                    UpdateDepositingToSmelter();
                    break;
                case WorkerState.WaitingForSmelter:
                    UpdateWaitingForSmelter();
                    break;
                case WorkerState.SearchingForOreChest:
                    UpdateSearchingForOreChest();
                    break;
                case WorkerState.MovingToOreChest:
                    UpdateMovingToOreChest();
                    break;
                case WorkerState.RetrievingOreFromChest:
                    UpdateRetrievingOreFromChest();
                    break;
                case WorkerState.SearchingForOreSmelter:
                    UpdateSearchingForOreSmelter();
                    break;
                case WorkerState.MovingToOreSmelter:
                    UpdateMovingToOreSmelter();
                    break;
                case WorkerState.DepositingOreToSmelter:
                    UpdateDepositingOreToSmelter();
                    break;
                case WorkerState.WaitingForOreSmelter:
                    UpdateWaitingForOreSmelter();
                    break;
                case WorkerState.SearchingForFireplace:
                    UpdateSearchingForFireplace();
                    break;
                case WorkerState.MovingToFireplace:
                    UpdateMovingToFireplace();
                    break;
                case WorkerState.SearchingForFireplaceFuel:
                    UpdateSearchingForFireplaceFuel();
                    break;
                case WorkerState.MovingToFireplaceFuelChest:
                    UpdateMovingToFireplaceFuelChest();
                    break;
                case WorkerState.RetrievingFireplaceFuel:
                    UpdateRetrievingFireplaceFuel();
                    break;
                case WorkerState.MovingToFireplaceWithFuel:
                    UpdateMovingToFireplaceWithFuel();
                    break;
                case WorkerState.DepositingToFireplace:
                    UpdateDepositingToFireplace();
                    break;
                case WorkerState.WaitingForFireplace:
                    UpdateWaitingForFireplace();
                    break;
                case WorkerState.SearchingForKiln:
                    UpdateSearchingForKiln();
                    break;
                case WorkerState.MovingToKiln:
                    UpdateMovingToKiln();
                    break;
                case WorkerState.DepositingToKiln:
                    UpdateDepositingToKiln();
                    break;
                case WorkerState.WaitingForKiln:
                    UpdateWaitingForKiln();
                    break;
                case WorkerState.SearchingForKilnChest:
                    UpdateSearchingForKilnChest();
                    break;
                case WorkerState.MovingToKilnChest:
                    UpdateMovingToKilnChest();
                    break;
                case WorkerState.RetrievingKilnMaterial:
                    UpdateRetrievingKilnMaterial();
                    break;
                case WorkerState.SearchingForRepairTarget:
                    UpdateSearchingForRepairTarget();
                    break;
                case WorkerState.MovingToRepairTarget:
                    UpdateMovingToRepairTarget();
                    break;
                case WorkerState.RepairingStructure:
                    UpdateRepairingStructure();
                    break;
                case WorkerState.WaitingForRepair:
                    UpdateWaitingForRepair();
                    break;
                case WorkerState.SearchingForFarmField:
                    UpdateSearchingForFarmField();
                    break;
                case WorkerState.MovingToFarmField:
                    UpdateMovingToFarmField();
                    break;
                case WorkerState.SearchingForFarmCrop:
                    UpdateSearchingForFarmCrop();
                    break;
                case WorkerState.MovingToFarmCrop:
                    UpdateMovingToFarmCrop();
                    break;
                case WorkerState.HarvestingFarmCrop:
                    UpdateHarvestingFarmCrop();
                    break;
                case WorkerState.WaitingForFarmCrop:
                    UpdateWaitingForFarmCrop();
                    break;
                case WorkerState.SearchingForFarmDrop:
                    UpdateSearchingForFarmDrop();
                    break;
                case WorkerState.MovingToFarmDrop:
                    UpdateMovingToFarmDrop();
                    break;
                case WorkerState.CollectingFarmDrop:
                    UpdateCollectingFarmDrop();
                    break;
                case WorkerState.SearchingForFarmChest:
                    UpdateSearchingForFarmChest();
                    break;
                case WorkerState.MovingToFarmChest:
                    UpdateMovingToFarmChest();
                    break;
                case WorkerState.WaitingForFarmChest:
                    UpdateWaitingForFarmChest();
                    break;
                case WorkerState.SearchingForFarmPlantPosition:
                    UpdateSearchingForFarmPlantPosition();
                    break;
                case WorkerState.MovingToFarmPlantPosition:
                    UpdateMovingToFarmPlantPosition();
                    break;
                case WorkerState.PlantingFarmCrop:
                    UpdatePlantingFarmCrop();
                    break;
                case WorkerState.WaitingForFarmPlant:
                    UpdateWaitingForFarmPlant();
                    break;
                case WorkerState.SearchingForFarmSeedChest:
                    UpdateSearchingForFarmSeedChest();
                    break;
                case WorkerState.MovingToFarmSeedChest:
                    UpdateMovingToFarmSeedChest();
                    break;
                case WorkerState.RetrievingFarmSeeds:
                    UpdateRetrievingFarmSeeds();
                    break;
                case WorkerState.WaitingForFarmSeedChest:
                    UpdateWaitingForFarmSeedChest();
                    break;
                case WorkerState.MovingToFarmPlantField:
                    UpdateMovingToFarmPlantField();
                    break;
            }

            // A follow command from the player overrides any work state.
            if (CurrentState != WorkerState.Inactive && m_monsterAI.GetFollowTarget() != null)
            {
                Debug.LogWarning("[HarvestDiag] Worker forced to Inactive by follow-target check. "
                    + "previousState=" + CurrentState + ", "
                    + "followTarget=" + m_monsterAI.GetFollowTarget().name + ", "
                    + "owner=" + IsNetworkOwner + ".");
                // The state is set through the property, not SetState, so only the gathering
                // target is cleared here; other targets and timers stay until the next job start
                // or SetState(Inactive).
                CurrentState = WorkerState.Inactive;
                m_targetResource = null;
            }
        }

        /// <summary>
        /// Inactive does nothing each frame; only an outside call moves the worker on.
        /// </summary>
        private void UpdateIdle()
        {
        }

        /// <summary>
        /// Clears any crop target and heads for the stored field; no search is needed because the
        /// field position is already known.
        /// </summary>
        private void UpdateSearchingForFarmField()
        {
            m_targetFarmCrop = null;
            CurrentState = WorkerState.MovingToFarmField;
        }

        private void UpdateMovingToFarmField()
        {
            Vector3 fieldPosition = GetFarmFieldPosition();
            // Walks toward the stored field centre; the returned bool is treated as arrival within
            // ResourceCollectRange.
            bool arrived = WorkerMovement.MoveTo(m_monsterAI, Time.deltaTime, fieldPosition, ResourceCollectRange);
            if (Time.frameCount % 120 == 0)
            {
                Debug.Log("[HarvestDiag] MoveToFarmField. "
                    + "owner=" + IsNetworkOwner + ", "
                    + "monsterAIMissing=" + (m_monsterAI == null) + ", "
                    + "workerPosition=" + transform.position + ", "
                    + "fieldPosition=" + fieldPosition + ", "
                    + string.Format("distance={0:F2}, ", Vector3.Distance(transform.position, fieldPosition))
                    + "stopRange=" + ResourceCollectRange + ", "
                    + "reached=" + arrived + ", state=" + CurrentState + ".");
            }

            if (!arrived)
            {
                return;
            }

            // On arrival the drop search comes first, so items already on the ground are collected
            // before more crops are picked.
            m_searchTimer = ResourceSearchInterval;
            CurrentState = WorkerState.SearchingForFarmDrop;
        }

        /// <summary>
        /// Crop searches run once per ResourceSearchInterval. A missing field or no harvestable
        /// crop leads to WaitingForFarmCrop with the timer at 0, which waits one interval and then
        /// comes back here to wait another, so failed searches repeat about every two intervals.
        /// </summary>
        private void UpdateSearchingForFarmCrop()
        {
            m_searchTimer += Time.deltaTime;
            if (m_searchTimer < ResourceSearchInterval)
            {
                return;
            }

            m_searchTimer = 0f;
            FarmField field;
            if (!TryGetCurrentFarmField(out field))
            {
                CurrentState = WorkerState.WaitingForFarmCrop;
                return;
            }

            Pickable crop;
            // Looks for the harvestable crop inside the field nearest the worker's position;
            // m_farmHarvestableCrops is passed along on each search.
            if (!FarmHarvester.TryFindNearestCrop(field, transform.position, m_farmHarvestableCrops, out crop))
            {
                CurrentState = WorkerState.WaitingForFarmCrop;
                return;
            }

            m_targetFarmCrop = crop;
            CurrentState = WorkerState.MovingToFarmCrop;
        }

        /// <summary>
        /// Whenever a caller sends the worker back to SearchingForFarmCrop it also preloads
        /// m_searchTimer, so losing the target triggers a search on the next frame rather than
        /// after a full interval.
        /// </summary>
        private void UpdateMovingToFarmCrop()
        {
            if (m_targetFarmCrop == null)
            {
                CurrentState = WorkerState.SearchingForFarmCrop;
                m_searchTimer = ResourceSearchInterval;
                return;
            }

            // The crop may be picked by someone else or deactivated while the worker walks, so it
            // is checked every frame before moving.
            if (!m_targetFarmCrop.gameObject.activeInHierarchy || !m_targetFarmCrop.m_harvestable || !m_targetFarmCrop.CanBePicked())
            {
                m_targetFarmCrop = null;
                CurrentState = WorkerState.SearchingForFarmCrop;
                m_searchTimer = ResourceSearchInterval;
                return;
            }

            bool arrived = WorkerMovement.MoveTo(m_monsterAI, Time.deltaTime, m_targetFarmCrop.transform.position, ResourceCollectRange);
            if (!arrived)
            {
                return;
            }

            CurrentState = WorkerState.HarvestingFarmCrop;
        }

        /// <summary>
        /// Checks the crop again, and that it still lies inside the field, then picks it with the
        /// worker's Humanoid as the picker.
        /// </summary>
        private void UpdateHarvestingFarmCrop()
        {
            if (m_targetFarmCrop == null)
            {
                CurrentState = WorkerState.SearchingForFarmCrop;
                m_searchTimer = ResourceSearchInterval;
                return;
            }

            if (!m_targetFarmCrop.gameObject.activeInHierarchy || !m_targetFarmCrop.m_harvestable || !m_targetFarmCrop.CanBePicked())
            {
                m_targetFarmCrop = null;
                CurrentState = WorkerState.SearchingForFarmCrop;
                m_searchTimer = ResourceSearchInterval;
                return;
            }

            FarmField field;
            // A crop outside the current field is never picked, even when it was reachable.
            if (!TryGetCurrentFarmField(out field) || !field.IsInside(m_targetFarmCrop.transform.position))
            {
                m_targetFarmCrop = null;
                CurrentState = WorkerState.SearchingForFarmCrop;
                m_searchTimer = ResourceSearchInterval;
                return;
            }

            // Without a Humanoid there is nothing to pick with, so the job ends.
            Humanoid worker = GetComponent<Humanoid>();
            if (worker == null)
            {
                m_targetFarmCrop = null;
                CurrentState = WorkerState.Inactive;
                return;
            }

            // The result only decides the log line; whether or not the pick worked, the worker
            // looks for drops next.
            if (FarmHarvester.TryHarvest(m_targetFarmCrop, worker))
            {
                Debug.Log("[Greydwarf Workers] " + name + " harvested " + m_targetFarmCrop.gameObject.name + ".");
            }

            // Going to the drop search lets the worker pick up whatever the harvest spawned before
            // it looks for another crop.
            m_targetFarmCrop = null;
            m_targetFarmDrop = null;
            CurrentState = WorkerState.SearchingForFarmDrop;
        }

        /// <summary>
        /// Idles for one ResourceSearchInterval after a failed crop search, then hands over to the
        /// crop search with its timer at 0.
        /// </summary>
        private void UpdateWaitingForFarmCrop()
        {
            m_searchTimer += Time.deltaTime;
            if (m_searchTimer < ResourceSearchInterval)
            {
                return;
            }

            m_searchTimer = 0f;
            CurrentState = WorkerState.SearchingForFarmCrop;
        }

        /// <summary>
        /// Finds the first catalog crop, in catalog order, whose harvest item the worker carries at
        /// capacity. HarvestItemName is a prefab name, so it is resolved through ObjectDB to the
        /// shared item name that the inventory calls use.
        /// </summary>
        private bool TryGetFullFarmHarvestItem(out string itemName)
        {
            itemName = null;
            if (m_inventory == null || ObjectDB.instance == null)
            {
                return false;
            }

            foreach (FarmCropDefinition crop in FarmCropCatalog.Crops)
            {
                if (crop == null || string.IsNullOrEmpty(crop.HarvestItemName))
                {
                    continue;
                }

                // Crops whose harvest prefab cannot be found are skipped rather than ending the
                // check.
                GameObject itemPrefab = ObjectDB.instance.GetItemPrefab(crop.HarvestItemName);
                if (itemPrefab == null)
                {
                    continue;
                }

                ItemDrop itemDrop = itemPrefab.GetComponent<ItemDrop>();
                if (itemDrop == null || itemDrop.m_itemData == null || itemDrop.m_itemData.m_shared == null)
                {
                    continue;
                }

                string harvestItemName = itemDrop.m_itemData.m_shared.m_name;
                if (string.IsNullOrEmpty(harvestItemName))
                {
                    continue;
                }

                // The first full item wins; other full items are handled on later passes after
                // this one is deposited.
                if (m_inventory.IsFull(harvestItemName))
                {
                    itemName = harvestItemName;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Hands the carried items to WorkerInventory.DropAllItems when the worker dies; nothing
        /// happens when the inventory is empty or missing.
        /// </summary>
        private void OnDeath()
        {
            if (m_inventory == null || m_inventory.IsEmpty())
            {
                return;
            }

            m_inventory.DropAllItems();
        }

        /// <summary>
        /// Gathering loop: once the chosen item is at capacity the worker goes to deposit it.
        /// Otherwise it searches for the nearest matching drop every ResourceSearchInterval and
        /// switches to MovingToResource once one is found.
        /// </summary>
        private void UpdateGathering()
        {
            var gatherDef = GetCurrentResourceDefinition();
            // Going to SearchingForChest with the timer preloaded makes the first chest search run
            // on the next frame.
            if (m_inventory != null && m_inventory.IsFull(gatherDef.ItemName))
            {
                m_targetChest = null;
                CurrentState = WorkerState.SearchingForChest;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            // Accumulate search timer
            m_searchTimer += Time.deltaTime;

            // Search for resources periodically (not every frame)
            if (m_targetResource == null && m_searchTimer >= ResourceSearchInterval)
            {
                m_searchTimer = 0f;
                FindNearestResource();
            }

            // If we have a target, transition to moving towards it
            if (m_targetResource != null)
            {
                CurrentState = WorkerState.MovingToResource;
            }
            // Otherwise stay in Gathering state and keep searching
        }

        /// <summary>
        /// Searches once per ChestSearchInterval while the item stays at capacity; if a player
        /// takes items out of the worker, the job goes straight back to Gathering.
        /// </summary>
        private void UpdateSearchingForChest()
        {
            var gatherDef = GetCurrentResourceDefinition();
            // Check if inventory is no longer full (item was removed)
            if (m_inventory == null || !m_inventory.IsFull(gatherDef.ItemName))
            {
                m_targetChest = null;
                CurrentState = WorkerState.Gathering;
                m_searchTimer = ResourceSearchInterval;
                return;
            }

            // Accumulate search timer
            m_searchTimer += Time.deltaTime;
            if (m_searchTimer < ChestSearchInterval)
            {
                return;
            }

            // Reset timer and do the actual search
            m_searchTimer = 0f;
            // FindNearestChest rechecks capacity itself, so a worker that stopped being full in
            // between ends up with no chest.
            FindNearestChest();

            // If we found a chest, move towards it
            if (m_targetChest != null)
            {
                CurrentState = WorkerState.MovingToChest;
            }
            // Otherwise wait (which increments timer)
            else
            {
                // With no chest found the worker waits; UpdateWaitingForChest retries the search
                // every ChestSearchInterval without coming back here.
                CurrentState = WorkerState.WaitingForChest;
                m_searchTimer = 0f;
            }
        }

        /// <summary>
        /// Only chests that already hold the gathered item and can take at least one more unit
        /// qualify, so the worker adds to stored stacks and never starts a new item in an empty
        /// chest. A one-unit preview item is built to ask CanAddItem.
        /// </summary>
        private void FindNearestChest()
        {
            var gatherDef = GetCurrentResourceDefinition();
            if (m_inventory == null || !m_inventory.IsFull(gatherDef.ItemName))
            {
                m_targetChest = null;
                return;
            }

            ItemDrop.ItemData stackPreview;
            // If TryCreateItemData fails, the preview for CanAddItem cannot be built, so no chest
            // is chosen.
            if (!m_inventory.TryCreateItemData(gatherDef.ItemName, 1, out stackPreview))
            {
                m_targetChest = null;
                return;
            }

            Container nearestChest = null;
            float nearestDistance = float.MaxValue;

            Container[] containers = GetContainerCache();

            foreach (Container container in containers)
            {
                if (container == null || !container.gameObject.activeInHierarchy)
                {
                    continue;
                }

                // Chests a player has open are skipped here and are checked again while walking.
                if (container.IsInUse())
                {
                    continue;
                }

                float distance = Vector3.Distance(transform.position, container.transform.position);
                if (distance > ChestSearchRange)
                {
                    continue;
                }

                var inventory = container.GetInventory();
                if (inventory == null)
                {
                    continue;
                }

                // Chests without the item are skipped, so a chest is only found once a player has
                // stored some of that item there.
                if (!inventory.ContainsItemByName(gatherDef.ItemName))
                {
                    continue;
                }

                // The one-unit preview stands in for the carried stack; a chest that fits one unit
                // qualifies even if the whole load will not fit.
                if (!inventory.CanAddItem(stackPreview, 1))
                {
                    continue;
                }

                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearestChest = container;
                }
            }

            m_targetChest = nearestChest;
        }

        /// <summary>
        /// Each frame checks the target, the carried amount and the chest's state again before
        /// moving, then deposits on arrival.
        /// </summary>
        private void UpdateMovingToChest()
        {
            if (m_targetChest == null)
            {
                CurrentState = WorkerState.SearchingForChest;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            var gatherDef = GetCurrentResourceDefinition();
            // Check if inventory is no longer full (item was removed)
            if (m_inventory == null || !m_inventory.IsFull(gatherDef.ItemName))
            {
                m_targetChest = null;
                CurrentState = WorkerState.Gathering;
                m_searchTimer = ResourceSearchInterval;
                return;
            }

            if (!m_targetChest.gameObject.activeInHierarchy)
            {
                m_targetChest = null;
                CurrentState = WorkerState.SearchingForChest;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            if (m_targetChest.IsInUse())
            {
                m_targetChest = null;
                CurrentState = WorkerState.SearchingForChest;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            bool arrived = WorkerMovement.MoveTo(m_monsterAI, Time.deltaTime, m_targetChest.transform.position, ResourceCollectRange);
            if (!arrived)
            {
                return;
            }

            // Called on every arrival frame; when the deposit only requests ownership, the state
            // stays MovingToChest, so the next frame arrives again and retries.
            DepositCurrentResource();
        }

        /// <summary>
        /// Deposits into the target chest once the worker owns the chest's network view; the item
        /// must still be stocked there and the chest must still fit one more unit.
        /// </summary>
        private void DepositCurrentResource()
        {
            if (m_targetChest == null || m_inventory == null)
            {
                CurrentState = WorkerState.Gathering;
                m_targetChest = null;
                return;
            }

            var gatherDef = GetCurrentResourceDefinition();
            ZNetView chestNview = m_targetChest.GetComponent<ZNetView>();
            if (chestNview == null || !chestNview.IsValid())
            {
                m_targetChest = null;
                CurrentState = WorkerState.SearchingForChest;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            // Changing another peer's inventory needs ownership. The request is sent and this
            // method returns without changing state, so the attempt repeats each frame until
            // ownership is held or the chest becomes invalid.
            if (!chestNview.IsOwner())
            {
                WorkerWorldOwnership.Request(this, chestNview, WorkerWorldObjectType.Container);
                return;
            }

            var inventory = m_targetChest.GetInventory();
            if (inventory == null)
            {
                m_targetChest = null;
                CurrentState = WorkerState.SearchingForChest;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            if (!inventory.ContainsItemByName(gatherDef.ItemName))
            {
                m_targetChest = null;
                CurrentState = WorkerState.SearchingForChest;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            ItemDrop.ItemData stackPreview;
            if (!m_inventory.TryCreateItemData(gatherDef.ItemName, 1, out stackPreview))
            {
                CurrentState = WorkerState.Gathering;
                m_targetChest = null;
                return;
            }

            if (!inventory.CanAddItem(stackPreview, 1))
            {
                // Chest can no longer accept the item (e.g. filled by a player
                // while we were walking). Look for another chest / wait rather
                // than hammering the same full one every tick.
                m_targetChest = null;
                CurrentState = WorkerState.SearchingForChest;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            // TransferResourceToChest decides how much goes across; the capacity check below
            // handles the worker still being full afterwards.
            m_inventory.TransferResourceToChest(m_targetChest, gatherDef.ItemName);
            m_targetChest = null;

            // If the worker is still full after the transfer, it looks for another chest at once;
            // otherwise gathering resumes with an immediate resource search.
            if (m_inventory.IsFull(gatherDef.ItemName))
            {
                CurrentState = WorkerState.SearchingForChest;
                m_searchTimer = ChestSearchInterval;
            }
            else
            {
                CurrentState = WorkerState.Gathering;
                m_searchTimer = ResourceSearchInterval;
            }
        }

        /// <summary>
        /// Waits without changing state until a chest search succeeds or the carried amount drops
        /// below capacity.
        /// </summary>
        private void UpdateWaitingForChest()
        {
            var gatherDef = GetCurrentResourceDefinition();
            // Check if inventory is no longer full (item was removed)
            if (m_inventory == null || !m_inventory.IsFull(gatherDef.ItemName))
            {
                CurrentState = WorkerState.Gathering;
                m_searchTimer = ResourceSearchInterval;
                return;
            }

            m_searchTimer += Time.deltaTime;
            if (m_searchTimer >= ChestSearchInterval)
            {
                m_searchTimer = 0f;
                FindNearestChest();
                if (m_targetChest != null)
                {
                    CurrentState = WorkerState.MovingToChest;
                }
            }
        }

        /// <summary>
        /// Coal supply loop entry. The job stops when the worker already carries coal at capacity;
        /// otherwise it searches every ChestSearchInterval for the nearest chest holding coal and
        /// stays here while none is found.
        /// </summary>
        private void UpdateSearchingForSupplyChest()
        {
            if (m_inventory == null || m_inventory.IsFull("$item_coal"))
            {
                m_targetSupplyChest = null;
                CurrentState = WorkerState.Inactive;
                return;
            }

            m_searchTimer += Time.deltaTime;
            if (m_searchTimer < ChestSearchInterval)
            {
                return;
            }

            m_searchTimer = 0f;
            // Unlike the gathering search, any chest that holds coal qualifies; free space is not
            // checked because the worker takes from the chest rather than adding to it.
            FindNearestSupplyChest("$item_coal");

            if (m_targetSupplyChest != null)
            {
                CurrentState = WorkerState.MovingToSupplyChest;
            }
            // Otherwise wait and search again
        }

        /// <summary>
        /// Checks the chest again each frame, and ends the job if the carried coal reached capacity
        /// in the meantime.
        /// </summary>
        private void UpdateMovingToSupplyChest()
        {
            if (m_targetSupplyChest == null)
            {
                CurrentState = WorkerState.SearchingForSupplyChest;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            if (m_inventory == null || m_inventory.IsFull("$item_coal"))
            {
                m_targetSupplyChest = null;
                CurrentState = WorkerState.Inactive;
                return;
            }

            if (!m_targetSupplyChest.gameObject.activeInHierarchy)
            {
                m_targetSupplyChest = null;
                CurrentState = WorkerState.SearchingForSupplyChest;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            if (m_targetSupplyChest.IsInUse())
            {
                m_targetSupplyChest = null;
                CurrentState = WorkerState.SearchingForSupplyChest;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            bool arrived = WorkerMovement.MoveTo(m_monsterAI, Time.deltaTime, m_targetSupplyChest.transform.position, ResourceCollectRange);
            if (!arrived)
            {
                return;
            }

            CurrentState = WorkerState.RetrievingFromChest;
        }

        /// <summary>
        /// Takes coal from the chest once the worker owns it, moving only as much as fits. The
        /// worker's inventory is filled first and the chest emptied second, and if the chest
        /// removal fails the added coal is taken back out, so no coal is created.
        /// </summary>
        private void UpdateRetrievingFromChest()
        {
            if (m_targetSupplyChest == null || m_inventory == null)
            {
                m_targetSupplyChest = null;
                CurrentState = WorkerState.Inactive;
                return;
            }

            if (!m_targetSupplyChest.gameObject.activeInHierarchy || m_targetSupplyChest.IsInUse())
            {
                m_targetSupplyChest = null;
                CurrentState = WorkerState.SearchingForSupplyChest;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            ZNetView chestNview = m_targetSupplyChest.GetComponent<ZNetView>();
            if (chestNview == null || !chestNview.IsValid())
            {
                m_targetSupplyChest = null;
                CurrentState = WorkerState.SearchingForSupplyChest;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            if (!chestNview.IsOwner())
            {
                WorkerWorldOwnership.Request(this, chestNview, WorkerWorldObjectType.Container);
                return;
            }

            Inventory chestInventory = m_targetSupplyChest.GetInventory();
            if (chestInventory == null)
            {
                m_targetSupplyChest = null;
                CurrentState = WorkerState.SearchingForSupplyChest;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            // GetItem returns one stack, and only that stack's count is drawn from on this visit.
            ItemDrop.ItemData coalItem = chestInventory.GetItem("$item_coal", -1, false);
            if (coalItem == null || coalItem.m_stack <= 0)
            {
                m_targetSupplyChest = null;
                CurrentState = WorkerState.SearchingForSupplyChest;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            // Free space is capacity minus the amount held; for example, capacity 50 holding 30
            // takes min(20, stack).
            int amountInInventory = m_inventory.GetAmount("$item_coal");
            int maxInventory = m_inventory.GetCapacity("$item_coal");
            int freeSpace = maxInventory - amountInInventory;

            if (freeSpace <= 0)
            {
                // We're already full, no need to take more
                m_targetSupplyChest = null;
                CurrentState = WorkerState.Inactive;
                return;
            }

            // Take only what we need to fill up, or all available coal if less than needed
            int toTake = Mathf.Min(freeSpace, coalItem.m_stack);

            // Retrieve from chest
            if (!m_inventory.AddItem("$item_coal", toTake))
            {
                // A refused add leaves both inventories untouched, so the worker looks for another
                // chest.
                m_targetSupplyChest = null;
                CurrentState = WorkerState.SearchingForSupplyChest;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            // Remove from chest
            if (!chestInventory.RemoveItem(coalItem, toTake))
            {
                // Rollback: remove what we just added
                m_inventory.RemoveItem("$item_coal", toTake);
                m_targetSupplyChest = null;
                CurrentState = WorkerState.SearchingForSupplyChest;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            // Successfully retrieved coal, now go to smelter
            m_targetSupplyChest = null;
            // With coal in hand the worker heads for a smelter; the preloaded timer makes the
            // smelter search run on the next frame.
            CurrentState = WorkerState.SearchingForSmelter;
            m_searchTimer = ChestSearchInterval;
        }

        /// <summary>
        /// Picks the nearest chest within ChestSearchRange that is not in use and holds itemName,
        /// or null when none does.
        /// </summary>
        private void FindNearestSupplyChest(string itemName)
        {
            m_targetSupplyChest = null;

            Container nearestChest = null;
            float nearestDistance = float.MaxValue;

            Container[] containers = GetContainerCache();

            foreach (Container container in containers)
            {
                if (container == null || !container.gameObject.activeInHierarchy)
                {
                    continue;
                }

                if (container.IsInUse())
                {
                    continue;
                }

                float distance = Vector3.Distance(transform.position, container.transform.position);
                if (distance > ChestSearchRange)
                {
                    continue;
                }

                var inventory = container.GetInventory();
                if (inventory == null)
                {
                    continue;
                }

                if (!inventory.ContainsItemByName(itemName))
                {
                    continue;
                }

                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearestChest = container;
                }
            }

            m_targetSupplyChest = nearestChest;
        }

        /// <summary>
        /// Builds the shared, deduplicated list of every input item name that a non-kiln smelter in
        /// the scene converts, and reuses it for SmelterOreItemNamesRefreshInterval seconds across
        /// all workers. On a rebuild the same list instance is cleared and refilled, so code
        /// holding it across a rebuild sees its contents change.
        /// </summary>
        private List<string> GetSmelterOreItemNames()
        {
            if (s_smelterOreItemNamesInitialized && Time.time < s_smelterOreItemNamesNextRefreshTime)
            {
                return s_smelterOreItemNames;
            }
            // Rebuilt from the smelter cache, so it is only as fresh as that array.
            s_smelterOreItemNames.Clear();
            Smelter[] smelters = GetSmelterCache();
            foreach (Smelter smelter in smelters)
            {
                if (smelter == null || !smelter.gameObject.activeInHierarchy)
                    continue;
                // Skip kilns - ores shouldn't go to kilns
                if (IsCharcoalKiln(smelter))
                    continue;
                if (smelter.m_conversion == null)
                    continue;
                foreach (var conversion in smelter.m_conversion)
                {
                    if (conversion.m_from == null || conversion.m_from.m_itemData == null || conversion.m_from.m_itemData.m_shared == null)
                        continue;
                    string oreItemName = conversion.m_from.m_itemData.m_shared.m_name;
                    if (string.IsNullOrEmpty(oreItemName))
                        continue;
                    if (!s_smelterOreItemNames.Contains(oreItemName))
                    {
                        s_smelterOreItemNames.Add(oreItemName);
                    }
                }
            }
            s_smelterOreItemNamesInitialized = true;
            s_smelterOreItemNamesNextRefreshTime = Time.time + SmelterOreItemNamesRefreshInterval;
            return s_smelterOreItemNames;
        }

        /// <summary>
        /// Asks the inventory for any carried item named in the ore list; when several are carried,
        /// TryGetAnyItem decides which is reported.
        /// </summary>
        private bool TryGetAnyOreInInventory(out string oreItemName)
        {
            oreItemName = null;
            if (m_inventory == null)
                return false;
            var ores = GetSmelterOreItemNames();
            return m_inventory.TryGetAnyItem(ores, out oreItemName);
        }

        /// <summary>
        /// Requires carried coal. It keeps the previous smelter if that is still active and has a
        /// fuel switch, and otherwise looks for the nearest one; with none in range the worker
        /// stays here and retries every ChestSearchInterval.
        /// </summary>
        private void UpdateSearchingForSmelter()
        {
            if (m_inventory == null || m_inventory.GetAmount("$item_coal") <= 0)
            {
                m_targetSmelter = null;
                CurrentState = WorkerState.Inactive;
                return;
            }

            m_searchTimer += Time.deltaTime;
            if (m_searchTimer < ChestSearchInterval)
            {
                return;
            }

            m_searchTimer = 0f;

            // First try to refresh target smelter if it's invalid
            if (m_targetSmelter == null
                || !m_targetSmelter.gameObject.activeInHierarchy
                || m_targetSmelter.m_addWoodSwitch == null)
            {
                // The target is cleared before the search, so a failed search leaves no target and
                // the worker stays in this state.
                m_targetSmelter = null;
                FindNearestSmelter();
            }

            if (m_targetSmelter != null)
            {
                CurrentState = WorkerState.MovingToSmelter;
            }
            // Otherwise wait and search again
        }

        /// <summary>
        /// Nearest active smelter within ChestSearchRange that has m_addWoodSwitch. Unlike the ore
        /// searches, this one does not skip charcoal kilns.
        /// </summary>
        private void FindNearestSmelter()
        {
            m_targetSmelter = null;

            Smelter nearestSmelter = null;
            float nearestDistance = float.MaxValue;

            Smelter[] smelters = GetSmelterCache();

            foreach (Smelter smelter in smelters)
            {
                if (smelter == null || !smelter.gameObject.activeInHierarchy)
                {
                    continue;
                }

                float distance = Vector3.Distance(transform.position, smelter.transform.position);
                if (distance > ChestSearchRange)
                {
                    continue;
                }

                if (smelter.m_addWoodSwitch == null)
                {
                    continue;
                }

                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearestSmelter = smelter;
                }
            }

            m_targetSmelter = nearestSmelter;
        }

        /// <summary>
        /// Walks to the coal smelter, ending the job if the coal is gone and searching again if the
        /// smelter became inactive or lost its fuel switch.
        /// </summary>
        private void UpdateMovingToSmelter()
        {
            if (m_targetSmelter == null)
            {
                CurrentState = WorkerState.SearchingForSmelter;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            if (m_inventory == null || m_inventory.GetAmount("$item_coal") <= 0)
            {
                m_targetSmelter = null;
                CurrentState = WorkerState.Inactive;
                return;
            }

            if (!m_targetSmelter.gameObject.activeInHierarchy)
            {
                m_targetSmelter = null;
                CurrentState = WorkerState.SearchingForSmelter;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            if (m_targetSmelter.m_addWoodSwitch == null)
            {
                m_targetSmelter = null;
                CurrentState = WorkerState.SearchingForSmelter;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            bool arrived = WorkerMovement.MoveTo(m_monsterAI, Time.deltaTime, m_targetSmelter.transform.position, ResourceCollectRange);
            if (!arrived)
            {
                return;
            }

            CurrentState = WorkerState.DepositingToSmelter;
        }

        /// <summary>
        /// Feeds carried coal one unit at a time, all within one frame, until the smelter is almost
        /// full, a unit is refused, or the coal runs out. Each unit is first created in the
        /// Humanoid inventory, and UseItem is handed that copy.
        /// </summary>
        private void UpdateDepositingToSmelter()
        {
            if (m_targetSmelter == null || m_inventory == null)
            {
                m_targetSmelter = null;
                CurrentState = WorkerState.Inactive;
                return;
            }

            if (!m_targetSmelter.gameObject.activeInHierarchy || m_targetSmelter.m_addWoodSwitch == null)
            {
                m_targetSmelter = null;
                CurrentState = WorkerState.SearchingForSmelter;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            ZNetView smelterNview = m_targetSmelter.GetComponent<ZNetView>();
            if (smelterNview == null || !smelterNview.IsValid())
            {
                m_targetSmelter = null;
                CurrentState = WorkerState.SearchingForSmelter;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            if (!smelterNview.IsOwner())
            {
                WorkerWorldOwnership.Request(this, smelterNview, WorkerWorldObjectType.Smelter);
                return;
            }

            // With no coal left the job goes back to fetching more rather than ending.
            if (m_inventory.GetAmount("$item_coal") <= 0)
            {
                CurrentState = WorkerState.SearchingForSupplyChest;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            Humanoid worker = GetComponent<Humanoid>();
            if (worker == null)
            {
                m_targetSmelter = null;
                CurrentState = WorkerState.Inactive;
                return;
            }

            Inventory workerInventory = worker.GetInventory();
            if (workerInventory == null)
            {
                m_targetSmelter = null;
                CurrentState = WorkerState.Inactive;
                return;
            }

            while (m_inventory.GetAmount("$item_coal") > 0)
            {
                float fuel = GetSmelterFuel(m_targetSmelter);
                // Stops one unit short of m_maxFuel: with m_maxFuel 10, a stored fuel of 9.5
                // waits, while 9.0 still takes a unit. The fuel is read from the ZDO again before
                // every unit.
                if (fuel > m_targetSmelter.m_maxFuel - 1f)
                {
                    m_smelterWaitTimer = 0f;
                    CurrentState = WorkerState.WaitingForSmelter;
                    return;
                }

                ItemDrop.ItemData fuelItem;
                if (!m_inventory.TryCreateItemData("$item_coal", 1, out fuelItem))
                {
                    m_targetSmelter = null;
                    CurrentState = WorkerState.Inactive;
                    return;
                }

                // The unit is created in the Humanoid inventory first; if that is refused, the job
                // ends.
                if (!workerInventory.AddItem(fuelItem))
                {
                    m_targetSmelter = null;
                    CurrentState = WorkerState.Inactive;
                    return;
                }

                ItemDrop.ItemData smelterFuelItem = workerInventory.GetItem("$item_coal", -1, false);
                if (smelterFuelItem == null)
                {
                    m_targetSmelter = null;
                    CurrentState = WorkerState.Inactive;
                    return;
                }

                // The smelter's fuel switch gets the Humanoid's copy of the unit; the carried
                // count is reduced only after the switch accepts it.
                bool depositSucceeded = m_targetSmelter.m_addWoodSwitch.UseItem(worker, smelterFuelItem);
                if (!depositSucceeded)
                {
                    // A refused unit is taken back out of the Humanoid inventory so staged copies
                    // do not build up there; the carried count is untouched.
                    workerInventory.RemoveItem(smelterFuelItem, 1);
                    m_smelterWaitTimer = 0f;
                    CurrentState = WorkerState.WaitingForSmelter;
                    return;
                }

                m_inventory.RemoveItem("$item_coal", 1);
            }

            // All carried coal went in, so the worker fetches more with an immediate chest search.
            CurrentState = WorkerState.SearchingForSupplyChest;
            m_searchTimer = ChestSearchInterval;
        }

        /// <summary>
        /// Waits SmelterWaitInterval and then tries depositing again at the same smelter. With no
        /// coal left the worker goes to the supply chest; a lost smelter sends it back to the
        /// smelter search.
        /// </summary>
        private void UpdateWaitingForSmelter()
        {
            if (m_inventory == null)
            {
                m_targetSmelter = null;
                CurrentState = WorkerState.Inactive;
                return;
            }

            if (m_inventory.GetAmount("$item_coal") <= 0)
            {
                CurrentState = WorkerState.SearchingForSupplyChest;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            if (m_targetSmelter == null || !m_targetSmelter.gameObject.activeInHierarchy)
            {
                m_targetSmelter = null;
                CurrentState = WorkerState.SearchingForSmelter;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            m_smelterWaitTimer += Time.deltaTime;
            if (m_smelterWaitTimer < SmelterWaitInterval)
            {
                return;
            }

            m_smelterWaitTimer = 0f;
            CurrentState = WorkerState.DepositingToSmelter;
        }

        /// <summary>
        /// Waits OreSmelterWaitInterval and then retries the deposit at the same smelter.
        /// </summary>
        private void UpdateWaitingForOreSmelter()
        {
            if (m_targetOreSmelter == null)
            {
                // SetState applies the owner, tame and follow checks, which already hold inside
                // Update; for this state it changes nothing beyond the stored state.
                SetState(WorkerState.SearchingForOreSmelter);
                return;
            }

            m_oreSmelterWaitTimer += Time.deltaTime;
            if (m_oreSmelterWaitTimer < OreSmelterWaitInterval)
            {
                return;
            }

            m_oreSmelterWaitTimer = 0f;
            CurrentState = WorkerState.DepositingOreToSmelter;
        }

        /// <summary>
        /// Reads the stored fuel level from the smelter's ZDO, looking for the network view on the
        /// smelter and then on its parents. Without a valid view it reports 0, which the coal
        /// deposit loop treats as room for more.
        /// </summary>
        private float GetSmelterFuel(Smelter smelter)
        {
            if (smelter == null)
            {
                return 0f;
            }

            ZNetView nview = smelter.GetComponent<ZNetView>();
            if (nview == null)
            {
                nview = smelter.GetComponentInParent<ZNetView>();
            }

            if (nview == null || !nview.IsValid())
            {
                return 0f;
            }

            return nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
        }

        /// <summary>
        /// Reads the kiln's queued count from its ZDO in the same way; without a valid view it
        /// returns 0, which reads as an empty queue.
        /// </summary>
        private int GetKilnQueueSize(Smelter kiln)
        {
            if (kiln == null)
            {
                return 0;
            }

            ZNetView nview = kiln.GetComponent<ZNetView>();
            if (nview == null)
            {
                nview = kiln.GetComponentInParent<ZNetView>();
            }

            if (nview == null || !nview.IsValid())
            {
                return 0;
            }

            return nview.GetZDO().GetInt(ZDOVars.s_queued, 0);
        }

        /// <summary>
        /// Ore loop entry. Carried ore sends the worker straight to the smelter search; otherwise
        /// it searches chests every ChestSearchInterval and stays here while none holds ore.
        /// </summary>
        private void UpdateSearchingForOreChest()
        {
            if (m_inventory == null)
            {
                CurrentState = WorkerState.Inactive;
                return;
            }

            // First check if we already have ore in inventory
            string oreItemName;
            if (TryGetAnyOreInInventory(out oreItemName))
            {
                m_targetOreItemName = oreItemName;
                CurrentState = WorkerState.SearchingForOreSmelter;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            // No ore in inventory, search for it in chests
            m_searchTimer += Time.deltaTime;
            if (m_searchTimer < ChestSearchInterval)
            {
                return;
            }

            m_searchTimer = 0f;
            FindNearestOreChest();

            if (m_targetOreChest != null)
            {
                CurrentState = WorkerState.MovingToOreChest;
            }
            // Otherwise wait and search again
        }

        /// <summary>
        /// Nearest chest in range that is not in use and holds any ore some smelter converts. For
        /// each chest the first matching ore in list order becomes the candidate, and a nearer
        /// chest replaces both the chest and the ore name. An empty ore list, such as with no
        /// smelters in the scene, finds nothing.
        /// </summary>
        private void FindNearestOreChest()
        {
            m_targetOreChest = null;
            m_targetOreItemName = null;

            // Get list of ore item names that smelters can use
            List<string> oreItemNames = GetSmelterOreItemNames();
            if (oreItemNames.Count == 0)
            {
                return; // No smelters available with ore conversions
            }

            Container nearestChest = null;
            string nearestOreItemName = null;
            float nearestDistance = float.MaxValue;

            Container[] containers = GetContainerCache();

            foreach (Container container in containers)
            {
                if (container == null || !container.gameObject.activeInHierarchy)
                {
                    continue;
                }

                if (container.IsInUse())
                {
                    continue;
                }

                float distance = Vector3.Distance(transform.position, container.transform.position);
                if (distance > ChestSearchRange)
                {
                    continue;
                }

                var inventory = container.GetInventory();
                if (inventory == null)
                {
                    continue;
                }

                // Check for any ore item that smelters can use
                foreach (string oreName in oreItemNames)
                {
                    // GetItem with -1 matches any quality, so any stack of that ore counts.
                    ItemDrop.ItemData oreItem = inventory.GetItem(oreName, -1, false);
                    if (oreItem != null && oreItem.m_stack > 0)
                    {
                        if (distance < nearestDistance)
                        {
                            nearestDistance = distance;
                            nearestChest = container;
                            nearestOreItemName = oreName;
                        }
                        // Only one ore per chest is considered: whether or not this chest was
                        // nearer, its remaining ores are skipped.
                        break; // Found a valid ore, no need to check others
                    }
                }
            }

            m_targetOreChest = nearestChest;
            m_targetOreItemName = nearestOreItemName;
        }

        /// <summary>
        /// Walks to the ore chest, checking again each frame that the chest is still usable and
        /// that there is room for the target ore.
        /// </summary>
        private void UpdateMovingToOreChest()
        {
            if (m_targetOreChest == null || string.IsNullOrEmpty(m_targetOreItemName))
            {
                CurrentState = WorkerState.SearchingForOreChest;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            if (m_inventory == null)
            {
                CurrentState = WorkerState.Inactive;
                return;
            }

            // A worker already at capacity for this ore goes to smelt instead of taking more.
            if (m_inventory.IsFull(m_targetOreItemName))
            {
                m_targetOreChest = null;
                CurrentState = WorkerState.SearchingForOreSmelter;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            if (!m_targetOreChest.gameObject.activeInHierarchy)
            {
                m_targetOreChest = null;
                CurrentState = WorkerState.SearchingForOreChest;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            if (m_targetOreChest.IsInUse())
            {
                m_targetOreChest = null;
                CurrentState = WorkerState.SearchingForOreChest;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            bool arrived = WorkerMovement.MoveTo(m_monsterAI, Time.deltaTime, m_targetOreChest.transform.position, ResourceCollectRange);
            if (!arrived)
            {
                return;
            }

            CurrentState = WorkerState.RetrievingOreFromChest;
        }

        /// <summary>
        /// Same fill-then-remove transfer with rollback as the coal retrieval, for
        /// m_targetOreItemName. An emptied stack clears the ore name as well as the chest, so the
        /// next search may choose a different ore.
        /// </summary>
        private void UpdateRetrievingOreFromChest()
        {
            if (m_targetOreChest == null || m_inventory == null || string.IsNullOrEmpty(m_targetOreItemName))
            {
                m_targetOreChest = null;
                m_targetOreItemName = null;
                CurrentState = WorkerState.SearchingForOreChest;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            if (!m_targetOreChest.gameObject.activeInHierarchy || m_targetOreChest.IsInUse())
            {
                m_targetOreChest = null;
                CurrentState = WorkerState.SearchingForOreChest;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            ZNetView oreContainerNview = m_targetOreChest.GetComponent<ZNetView>();
            if (oreContainerNview == null || !oreContainerNview.IsValid())
            {
                m_targetOreChest = null;
                CurrentState = WorkerState.SearchingForOreChest;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            if (!oreContainerNview.IsOwner())
            {
                WorkerWorldOwnership.Request(this, oreContainerNview, WorkerWorldObjectType.Container);
                return;
            }

            Inventory chestInventory = m_targetOreChest.GetInventory();
            if (chestInventory == null)
            {
                m_targetOreChest = null;
                CurrentState = WorkerState.SearchingForOreChest;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            ItemDrop.ItemData oreItem = chestInventory.GetItem(m_targetOreItemName, -1, false);
            if (oreItem == null || oreItem.m_stack <= 0)
            {
                m_targetOreChest = null;
                m_targetOreItemName = null;
                CurrentState = WorkerState.SearchingForOreChest;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            // Example: capacity 30 holding 10, with a chest stack of 50, takes min(20, 50) = 20.
            int amountInInventory = m_inventory.GetAmount(m_targetOreItemName);
            int maxInventory = m_inventory.GetCapacity(m_targetOreItemName);
            int freeSpace = maxInventory - amountInInventory;

            if (freeSpace <= 0)
            {
                // We're already full, no need to take more
                m_targetOreChest = null;
                CurrentState = WorkerState.SearchingForOreSmelter;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            // Take only what we need to fill up, or all available ore if less than needed
            int toTake = Mathf.Min(freeSpace, oreItem.m_stack);

            if (!m_inventory.AddItem(m_targetOreItemName, toTake))
            {
                m_targetOreChest = null;
                CurrentState = WorkerState.SearchingForOreChest;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            // If the chest removal fails after the add, the same amount is taken back out of the
            // worker, so ore is not duplicated.
            if (!chestInventory.RemoveItem(oreItem, toTake))
            {
                m_inventory.RemoveItem(m_targetOreItemName, toTake);
                m_targetOreChest = null;
                CurrentState = WorkerState.SearchingForOreChest;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            m_targetOreChest = null;
            CurrentState = WorkerState.SearchingForOreSmelter;
            m_searchTimer = ChestSearchInterval;
        }

        /// <summary>
        /// Runs every ChestSearchInterval. It refreshes the ore name from what is carried, keeps
        /// the current smelter if it converts that ore, and otherwise picks the nearest one that
        /// does. No carried ore sends the worker back to the chest search.
        /// </summary>
        private void UpdateSearchingForOreSmelter()
        {
            if (m_inventory == null)
            {
                CurrentState = WorkerState.Inactive;
                return;
            }

            m_searchTimer += Time.deltaTime;
            if (m_searchTimer < ChestSearchInterval)
            {
                return;
            }

            m_searchTimer = 0f;

            // Find any ore in inventory that a smelter can use
            string oreItemName;
            if (!TryGetAnyOreInInventory(out oreItemName))
            {
                // No ore in inventory, go back to searching for ore chest
                m_targetOreItemName = null;
                CurrentState = WorkerState.SearchingForOreChest;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            // Update to the actual ore we found
            m_targetOreItemName = oreItemName;

            // CanUseOreSmelter does not check distance, so a previously chosen smelter is kept
            // even after the worker has moved beyond ChestSearchRange.
            if (!CanUseOreSmelter(m_targetOreSmelter, m_targetOreItemName))
            {
                FindNearestOreSmelter(m_targetOreItemName);
            }

            if (m_targetOreSmelter != null)
            {
                CurrentState = WorkerState.MovingToOreSmelter;
            }
        }

        /// <summary>
        /// True when the smelter is active, is not a charcoal kiln, has an ore switch, and lists
        /// oreItemName as the input of one of its conversions.
        /// </summary>
        private bool CanUseOreSmelter(Smelter smelter, string oreItemName)
        {
            if (smelter == null
                || !smelter.gameObject.activeInHierarchy
                || IsCharcoalKiln(smelter)
                || smelter.m_addOreSwitch == null
                || string.IsNullOrEmpty(oreItemName))
            {
                return false;
            }

            if (smelter.m_conversion == null)
            {
                return false;
            }

            foreach (var conversion in smelter.m_conversion)
            {
                if (conversion.m_from == null || conversion.m_from.m_itemData == null || conversion.m_from.m_itemData.m_shared == null)
                    continue;
                if (conversion.m_from.m_itemData.m_shared.m_name == oreItemName)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Nearest smelter within ChestSearchRange that passes the same checks as CanUseOreSmelter
        /// for oreItemName; null when none does or when the name is empty.
        /// </summary>
        private void FindNearestOreSmelter(string oreItemName)
        {
            m_targetOreSmelter = null;

            if (string.IsNullOrEmpty(oreItemName))
            {
                return;
            }

            Smelter nearestSmelter = null;
            float nearestDistance = float.MaxValue;

            Smelter[] smelters = GetSmelterCache();

            foreach (Smelter smelter in smelters)
            {
                if (smelter == null || !smelter.gameObject.activeInHierarchy)
                {
                    continue;
                }

                // Skip charcoal kilns - ores shouldn't go to kilns
                if (IsCharcoalKiln(smelter))
                {
                    continue;
                }

                if (smelter.m_addOreSwitch == null)
                {
                    continue;
                }

                bool supportsOre = false;
                if (smelter.m_conversion != null)
                {
                    foreach (var conversion in smelter.m_conversion)
                    {
                        if (conversion.m_from == null || conversion.m_from.m_itemData == null || conversion.m_from.m_itemData.m_shared == null)
                            continue;
                        if (conversion.m_from.m_itemData.m_shared.m_name == oreItemName)
                        {
                            supportsOre = true;
                            break;
                        }
                    }
                }

                if (!supportsOre)
                {
                    continue;
                }

                float distance = Vector3.Distance(transform.position, smelter.transform.position);
                if (distance > ChestSearchRange)
                {
                    continue;
                }

                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearestSmelter = smelter;
                }
            }

            m_targetOreSmelter = nearestSmelter;
        }

        /// <summary>
        /// Walks to the ore smelter, checking again that the ore is still carried and the smelter
        /// still usable.
        /// </summary>
        private void UpdateMovingToOreSmelter()
        {
            if (m_targetOreSmelter == null)
            {
                CurrentState = WorkerState.SearchingForOreSmelter;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            // Losing the carried ore ends this trip and sends the worker to fetch more.
            if (m_inventory == null || string.IsNullOrEmpty(m_targetOreItemName) || m_inventory.GetAmount(m_targetOreItemName) <= 0)
            {
                m_targetOreSmelter = null;
                m_targetOreItemName = null;
                CurrentState = WorkerState.SearchingForOreChest;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            // A smelter that is inactive or has no ore switch cannot take ore, so a new one is
            // searched for.
            if (!m_targetOreSmelter.gameObject.activeInHierarchy || m_targetOreSmelter.m_addOreSwitch == null)
            {
                m_targetOreSmelter = null;
                CurrentState = WorkerState.SearchingForOreSmelter;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            bool arrived = WorkerMovement.MoveTo(m_monsterAI, Time.deltaTime, m_targetOreSmelter.transform.position, ResourceCollectRange);
            if (!arrived)
            {
                return;
            }

            CurrentState = WorkerState.DepositingOreToSmelter;
        }

        /// <summary>
        /// Feeds carried ore one unit per pass within a single frame. Each pass takes whatever ore
        /// the inventory reports, so mixed ores are fed one after another; a refused unit moves the
        /// worker to WaitingForOreSmelter, and running out moves it back to the ore chest search.
        /// </summary>
        private void UpdateDepositingOreToSmelter()
        {
            if (m_targetOreSmelter == null || m_inventory == null)
            {
                m_targetOreSmelter = null;
                CurrentState = WorkerState.Inactive;
                return;
            }

            if (!m_targetOreSmelter.gameObject.activeInHierarchy || m_targetOreSmelter.m_addOreSwitch == null)
            {
                m_targetOreSmelter = null;
                CurrentState = WorkerState.SearchingForOreSmelter;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            ZNetView smelterNview = m_targetOreSmelter.GetComponent<ZNetView>();
            if (smelterNview == null || !smelterNview.IsValid())
            {
                m_targetOreSmelter = null;
                CurrentState = WorkerState.SearchingForOreSmelter;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            if (!smelterNview.IsOwner())
            {
                WorkerWorldOwnership.Request(this, smelterNview, WorkerWorldObjectType.Smelter);
                return;
            }

            Humanoid worker = GetComponent<Humanoid>();
            if (worker == null)
            {
                m_targetOreSmelter = null;
                CurrentState = WorkerState.Inactive;
                return;
            }

            Inventory workerInventory = worker.GetInventory();
            if (workerInventory == null)
            {
                m_targetOreSmelter = null;
                CurrentState = WorkerState.Inactive;
                return;
            }

            while (true)
            {
                string candidateOreItemName;
                if (!TryGetAnyOreInInventory(out candidateOreItemName))
                {
                    break;
                }

                m_targetOreItemName = candidateOreItemName;

                ItemDrop.ItemData oreItem;
                // The unit is created in the Humanoid inventory and handed to the smelter's ore
                // switch; only an accepted unit is removed from the carried count.
                if (!m_inventory.TryCreateItemData(candidateOreItemName, 1, out oreItem))
                {
                    m_targetOreItemName = null;
                    CurrentState = WorkerState.SearchingForOreChest;
                    m_searchTimer = ChestSearchInterval;
                    return;
                }

                if (!workerInventory.AddItem(oreItem))
                {
                    CurrentState = WorkerState.Inactive;
                    return;
                }

                ItemDrop.ItemData smelterOreItem = workerInventory.GetItem(candidateOreItemName, -1, false);
                if (smelterOreItem == null)
                {
                    CurrentState = WorkerState.Inactive;
                    return;
                }

                bool depositSucceeded = m_targetOreSmelter.m_addOreSwitch.UseItem(worker, smelterOreItem);
                if (!depositSucceeded)
                {
                    // A refused unit is removed from the Humanoid inventory again so staged copies
                    // do not build up there.
                    workerInventory.RemoveItem(smelterOreItem, 1);
                    m_oreSmelterWaitTimer = 0f;
                    CurrentState = WorkerState.WaitingForOreSmelter;
                    return;
                }

                m_inventory.RemoveItem(candidateOreItemName, 1);
            }

            // Everything carried went in, so the worker returns to fetching ore.
            m_targetOreItemName = null;
            CurrentState = WorkerState.SearchingForOreChest;
            m_searchTimer = ChestSearchInterval;
        }

        /// <summary>
        /// Walks to the targeted drop, gives it up once its network view is gone, and collects on
        /// arrival.
        /// </summary>
        private void UpdateMovingToResource()
        {
            if (m_targetResource == null)
            {
                CurrentState = WorkerState.Gathering;
                return;
            }

            ZNetView nview = m_targetResource.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
            {
                m_targetResource = null;
                CurrentState = WorkerState.Gathering;
                return;
            }

            bool arrived = WorkerMovement.MoveTo(m_monsterAI, Time.deltaTime, m_targetResource.transform.position, ResourceCollectRange);
            if (!arrived)
            {
                return;
            }

            CollectResource();
        }

        /// <summary>
        /// Searches within ResourceSearchRange for drops of the selected gather item.
        /// </summary>
        private void FindNearestResource()
        {
            var gatherDef = GetCurrentResourceDefinition();
            m_targetResource = FindNearestItemDrop(gatherDef.ItemName, ResourceSearchRange);
        }

        /// <summary>
        /// Nearest dropped item within searchRange whose shared name equals itemName. The overlap
        /// query fills the 128-entry m_resourceSearchResults buffer; colliders beyond that are not
        /// returned, so in crowded areas the nearest item can be missed.
        /// </summary>
        private ItemDrop FindNearestItemDrop(string itemName, float searchRange)
        {
            if (string.IsNullOrEmpty(itemName))
            {
                return null;
            }

            int count = Physics.OverlapSphereNonAlloc(transform.position, searchRange, m_resourceSearchResults, ResourceLayerMask);
            ItemDrop nearestItem = null;
            float nearestDistance = float.MaxValue;

            for (int i = 0; i < count; i++)
            {
                Collider col = m_resourceSearchResults[i];
                if (col == null || col.attachedRigidbody == null)
                {
                    continue;
                }

                // Only colliders on a rigidbody are considered, and the ItemDrop is taken from
                // that body.
                ItemDrop itemDrop = col.attachedRigidbody.GetComponent<ItemDrop>();
                if (itemDrop == null)
                {
                    continue;
                }

                ZNetView nview = itemDrop.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid())
                {
                    continue;
                }

                if (itemDrop.m_itemData == null || itemDrop.m_itemData.m_shared == null)
                {
                    continue;
                }

                if (itemDrop.m_itemData.m_shared.m_name != itemName)
                {
                    continue;
                }

                float distance = Vector3.Distance(transform.position, itemDrop.transform.position);
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearestItem = itemDrop;
                }
            }

            return nearestItem;
        }

        /// <summary>
        /// Same scan as FindNearestItemDrop, but it accepts any drop IsFarmHarvestItem recognises
        /// and skips drops of items the worker already carries at capacity.
        /// </summary>
        private ItemDrop FindNearestFarmHarvestDrop(float searchRange)
        {
            int count = Physics.OverlapSphereNonAlloc(transform.position, searchRange, m_resourceSearchResults, ResourceLayerMask);
            ItemDrop nearestItem = null;
            float nearestDistance = float.MaxValue;

            for (int i = 0; i < count; i++)
            {
                Collider col = m_resourceSearchResults[i];
                if (col == null || col.attachedRigidbody == null)
                {
                    continue;
                }

                ItemDrop itemDrop = col.attachedRigidbody.GetComponent<ItemDrop>();
                if (itemDrop == null || !itemDrop.gameObject.activeInHierarchy)
                {
                    continue;
                }

                ZNetView nview = itemDrop.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid())
                {
                    continue;
                }

                if (itemDrop.m_itemData == null || itemDrop.m_itemData.m_shared == null)
                {
                    continue;
                }

                string itemName = itemDrop.m_itemData.m_shared.m_name;
                if (!IsFarmHarvestItem(itemDrop))
                {
                    continue;
                }

                if (m_inventory != null && m_inventory.IsFull(itemName))
                {
                    continue;
                }

                float distance = Vector3.Distance(transform.position, itemDrop.transform.position);
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearestItem = itemDrop;
                }
            }

            return nearestItem;
        }

        /// <summary>
        /// Matches the drop's prefab name against each catalog crop's HarvestItemName; the shared
        /// item name is not used here.
        /// </summary>
        private bool IsFarmHarvestItem(ItemDrop item)
        {
            if (item == null || item.m_itemData == null || item.m_itemData.m_dropPrefab == null)
            {
                return false;
            }

            string dropPrefabName = item.m_itemData.m_dropPrefab.name;
            foreach (FarmCropDefinition crop in FarmCropCatalog.Crops)
            {
                if (crop == null)
                {
                    continue;
                }

                if (crop.HarvestItemName == dropPrefabName)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Collects one unit from the targeted drop per arrival, then returns to Gathering, which
        /// searches again when its timer comes due.
        /// </summary>
        private void CollectResource()
        {
            if (m_targetResource == null)
            {
                CurrentState = WorkerState.Gathering;
                return;
            }

            if (m_inventory == null)
            {
                CurrentState = WorkerState.Gathering;
                return;
            }

            var gatherDef = GetCurrentResourceDefinition();
            if (m_inventory.IsFull(gatherDef.ItemName))
            {
                m_targetResource = null;
                CurrentState = WorkerState.Gathering;
                return;
            }

            // A failed removal from the drop keeps the target and the state, so the next frame
            // arrives again and retries.
            TryCollectItemDrop(m_targetResource, gatherDef.ItemName, out bool shouldRetry);
            if (shouldRetry)
            {
                return;
            }
            m_targetResource = null;
            CurrentState = WorkerState.Gathering;
        }

        /// <summary>
        /// Adds one unit to the worker before removing one from the drop, so a failed removal can
        /// be undone. shouldRetry is set only in that case; every other false return means the drop
        /// should be given up.
        /// </summary>
        private bool TryCollectItemDrop(ItemDrop item, string itemName, out bool shouldRetry)
        {
            shouldRetry = false;
            if (item == null || m_inventory == null || string.IsNullOrEmpty(itemName))
            {
                return false;
            }

            if (!item.gameObject.activeInHierarchy)
            {
                return false;
            }

            if (m_inventory.IsFull(itemName))
            {
                return false;
            }

            bool added = m_inventory.AddItem(itemName, 1);
            if (!added)
            {
                return false;
            }

            // RemoveOne takes a single unit from the drop; this is the step that can fail after
            // the worker's side already changed.
            bool removed = item.RemoveOne();
            if (!removed)
            {
                m_inventory.RemoveItem(itemName, 1);
                shouldRetry = true;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Starts the harvest job at fieldPosition, but only for the owner of a tamed worker with
        /// no follow target. A field must be creatable there, and its position is stored in the ZDO
        /// before the state changes; each refusal is logged with its reason.
        /// </summary>
        public bool StartHarvesting(Vector3 fieldPosition)
        {
            Debug.Log("[HarvestDiag] StartHarvesting entered. worker=" + name + ", " +
                "isServer=" + (ZNet.instance != null && ZNet.instance.IsServer()) + ", " +
                "isOwner=" + IsNetworkOwner + ", fieldPosition=" + fieldPosition + ".");
            if (!IsNetworkOwner)
            {
                Debug.LogWarning("[HarvestDiag] StartHarvesting rejected: worker is not the network owner.");
                return false;
            }

            if (m_tameable == null || !m_tameable.IsTamed())
            {
                Debug.LogWarning("[HarvestDiag] StartHarvesting rejected: " +
                    "tameableMissing=" + (m_tameable == null) + ", " +
                    "isTamed=" + (m_tameable != null && m_tameable.IsTamed()) + ".");
                return false;
            }

            if (m_monsterAI != null && m_monsterAI.GetFollowTarget() != null)
            {
                Debug.LogWarning("[HarvestDiag] StartHarvesting rejected: worker currently has a follow target.");
                return false;
            }

            FarmField field;
            if (!FarmField.TryCreate(fieldPosition, out field))
            {
                Debug.LogWarning("[HarvestDiag] StartHarvesting rejected: "
                    + "FarmField.TryCreate failed at " + fieldPosition + ". "
                    + "isServer=" + (ZNet.instance != null && ZNet.instance.IsServer()) + ".");
                return false;
            }

            // The new field replaces any cached one before the position is stored.
            m_currentFarmField = field;
            if (!SetFarmFieldPosition(fieldPosition))
            {
                Debug.LogWarning("[HarvestDiag] StartHarvesting rejected: SetFarmFieldPosition failed.");
                return false;
            }

            m_targetFarmCrop = null;
            m_searchTimer = 0f;
            // Arrival at the field primes the next search, so the timer reset here only matters
            // until then.
            CurrentState = WorkerState.MovingToFarmField;
            Debug.Log("[HarvestDiag] StartHarvesting succeeded. fieldCells=" + field.CellCount + ", "
                + "state=" + CurrentState + ".");
            return true;
        }

        /// <summary>
        /// Starts planting the selected crop across the field at fieldPosition. Candidate spots
        /// come from FarmPlantPositionScanner and are kept in memory, and the worker first walks to
        /// the field; seeds are checked only after it arrives.
        /// </summary>
        public bool StartPlanting(Vector3 fieldPosition)
        {
            if (!IsNetworkOwner)
            {
                return false;
            }

            // Only one server request can be outstanding, because its result is matched to this
            // worker and not to a particular job. A request that has timed out is given up.
            if (m_farmPlantRequestPending && Time.time - m_farmPlantRequestTime < FarmPlantRequestTimeout)
            {
                Debug.LogWarning("[Greydwarf Workers] Cannot start another planting job: a server planting request is still pending.");
                return false;
            }

            // Any earlier request that reaches this point has timed out. Clearing the flag makes
            // OnFarmPlantServerResult ignore that request's answer if it ever arrives, so its
            // seeds are not removed.
            m_farmPlantRequestPending = false;

            if (m_tameable == null || !m_tameable.IsTamed())
            {
                return false;
            }

            if (m_monsterAI != null && m_monsterAI.GetFollowTarget() != null)
            {
                return false;
            }

            FarmField field;
            if (!FarmField.TryCreate(fieldPosition, out field))
            {
                Debug.LogWarning("[Greydwarf Workers] Plant position is not inside a cultivated field.");
                return false;
            }

            if (!SetFarmFieldPosition(fieldPosition))
            {
                return false;
            }

            FarmCropDefinition plantCrop = GetCurrentFarmCropDefinition();
            // A crop needs a plant prefab, a seed item name and a positive seed count per plant.
            if (plantCrop == null || plantCrop.PlantPrefab == null || plantCrop.PlantItemAmount <= 0 || string.IsNullOrEmpty(plantCrop.PlantItemName))
            {
                Debug.LogWarning("[Greydwarf Workers] " + name + " has no valid farm crop selected for planting.");
                return false;
            }

            if (m_inventory == null)
            {
                return false;
            }

            List<Vector3> candidates = new List<Vector3>();
            // The scanner fills a fresh list, which is then copied into the reusable candidate
            // list.
            FarmPlantPositionScanner.FindCandidatePositions(field, fieldPosition, candidates);
            if (candidates.Count == 0)
            {
                Debug.LogWarning("[Greydwarf Workers] " + name + " could not find any valid planting positions.");
                return false;
            }

            m_farmPlantCandidatePositions.Clear();
            m_farmPlantCandidatePositions.AddRange(candidates);
            // Planting starts at the first candidate and advances by one per attempt.
            m_farmPlantCandidateIndex = 0;
            m_targetFarmPlantPosition = Vector3.zero;
            m_targetFarmPlantCrop = plantCrop;
            m_targetFarmSeedChest = null;
            m_targetFarmSeedItemName = null;
            m_searchTimer = 0f;
            // The field position stored above is where UpdateMovingToFarmPlantField walks before
            // the first candidate.
            CurrentState = WorkerState.MovingToFarmPlantField;
            return true;
        }

        /// <summary>
        /// Public way to start a job or stop the worker. It refuses non-owners, untamed creatures
        /// and, for any state but Inactive, a worker with a follow target. Gathering and repair
        /// searches are primed to run on the first frame; Inactive stops movement and clears every
        /// target, timer and planting candidate.
        /// </summary>
        public bool SetState(WorkerState newState)
        {
            if (!IsNetworkOwner)
            {
                return false;
            }

            if (m_tameable == null || !m_tameable.IsTamed())
            {
                return false;
            }

            if (newState != WorkerState.Inactive && m_monsterAI.GetFollowTarget() != null)
            {
                return false;
            }

            CurrentState = newState;
            if (newState == WorkerState.Gathering)
            {
                // Search immediately on assignment instead of waiting out the
                // first resource-search interval.
                m_searchTimer = ResourceSearchInterval;
            }
            if (newState == WorkerState.SearchingForRepairTarget)
            {
                // Search immediately on assignment instead of waiting out the first
                // repair-target interval.
                m_searchTimer = ChestSearchInterval;
            }
            // Full reset for Inactive. The crop selection, gather resource and stored field
            // position in the ZDO are kept.
            if (newState == WorkerState.Inactive)
            {
                if (m_monsterAI != null)
                {
                    m_monsterAI.StopMoving();
                }
                m_targetResource = null;
                m_targetChest = null;
                m_targetSupplyChest = null;
                m_targetSmelter = null;
                m_targetOreChest = null;
                m_targetOreSmelter = null;
                m_targetOreItemName = null;
                m_targetFireplace = null;
                m_targetFireplaceFuelChest = null;
                m_targetFireplaceFuelItemName = null;
                m_oreSmelterWaitTimer = 0f;
                m_smelterWaitTimer = 0f;
                m_fireplaceWaitTimer = 0f;
                m_kilnWaitTimer = 0f;
                m_targetKiln = null;
                m_targetKilnChest = null;
                m_targetKilnItemName = null;
                m_targetRepairPiece = null;
                m_repairWaitTimer = 0f;
                m_targetFarmCrop = null;
                m_searchTimer = 0f;
                m_targetFarmDrop = null;
                m_targetFarmChest = null;
                m_targetFarmItemName = null;
                m_targetFarmPlantCrop = null;
                m_farmPlantCandidatePositions.Clear();
                m_farmPlantCandidateIndex = 0;
                m_targetFarmPlantPosition = Vector3.zero;
                m_targetFarmSeedChest = null;
                m_targetFarmSeedItemName = null;
                m_currentFarmField = null;
            }

            return true;
        }

        public void PreviousGatherResource()
        {
            ChangeGatherResource(-1);
        }

        public void NextGatherResource()
        {
            ChangeGatherResource(1);
        }

        /// <summary>
        /// Steps forward, the same as NextGatherResource.
        /// </summary>
        public void CycleGatherResource()
        {
            NextGatherResource();
        }

        /// <summary>
        /// Cycles the gather resource and drops every gathering, smelter, kiln and fireplace
        /// target. A working worker, whatever job it was doing, restarts in Gathering with an
        /// immediate search; an idle one stays Inactive.
        /// </summary>
        private void ChangeGatherResource(int direction)
        {
            if (!IsNetworkOwner)
            {
                return;
            }
            // Wraps over 16 values; adding 16 keeps the sum non-negative, so stepping back from 0
            // gives (0 - 1 + 16) % 16 = 15.
            int nextValue = ((int)CurrentGatherResource + direction + 16) % 16;
            CurrentGatherResource = (GatherResourceType)nextValue;
            // Read after the resource change, which leaves the state alone, so it still reflects
            // the job running before the call.
            bool wasWorking = IsWorking;
            m_targetResource = null;
            m_targetChest = null;
            m_targetSupplyChest = null;
            m_targetSmelter = null;
            m_targetKiln = null;
            m_targetKilnChest = null;
            m_targetKilnItemName = null;
            m_targetFireplace = null;
            m_targetFireplaceFuelChest = null;
            m_targetFireplaceFuelItemName = null;
            m_smelterWaitTimer = 0f;
            m_fireplaceWaitTimer = 0f;
            m_kilnWaitTimer = 0f;
            if (wasWorking)
            {
                CurrentState = WorkerState.Gathering;
                m_searchTimer = ResourceSearchInterval;
            }
            else
            {
                CurrentState = WorkerState.Inactive;
            }
        }

        /// <summary>
        /// Fireplace loop entry. It searches every ChestSearchInterval; a fireplace that is found
        /// gets approached, otherwise the worker waits FireplaceWaitInterval before searching
        /// again.
        /// </summary>
        private void UpdateSearchingForFireplace()
        {
            if (m_inventory == null)
            {
                CurrentState = WorkerState.Inactive;
                return;
            }

            m_searchTimer += Time.deltaTime;
            if (m_searchTimer < ChestSearchInterval)
            {
                return;
            }

            m_searchTimer = 0f;
            FindNearestFireplace();

            if (m_targetFireplace != null)
            {
                CurrentState = WorkerState.MovingToFireplace;
            }
            else
            {
                m_fireplaceWaitTimer = 0f;
                CurrentState = WorkerState.WaitingForFireplace;
            }
        }

        /// <summary>
        /// Nearest fireplace within ChestSearchRange that is active and refillable, does not have
        /// infinite fuel, and has stored fuel that, rounded up, is below m_maxFuel. Its fuel item
        /// name is recorded with it. Whether the worker already carries that fuel does not change
        /// the choice, because both branches below record the same values.
        /// </summary>
        private void FindNearestFireplace()
        {
            m_targetFireplace = null;
            m_targetFireplaceFuelItemName = null;

            Fireplace nearestFireplace = null;
            float nearestDistance = float.MaxValue;

            Fireplace[] fireplaces = GetFireplaceCache();

            foreach (Fireplace fireplace in fireplaces)
            {
                if (fireplace == null || !fireplace.gameObject.activeInHierarchy)
                {
                    continue;
                }

                // Fireplaces that cannot be refilled or never run out need no delivery.
                if (!fireplace.m_canRefill || fireplace.m_infiniteFuel)
                {
                    continue;
                }

                if (fireplace.m_fuelItem == null || fireplace.m_fuelItem.m_itemData == null || fireplace.m_fuelItem.m_itemData.m_shared == null)
                {
                    continue;
                }

                string fuelItemName = fireplace.m_fuelItem.m_itemData.m_shared.m_name;
                if (string.IsNullOrEmpty(fuelItemName))
                {
                    continue;
                }

                // Check if fireplace needs fuel
                ZNetView fireplaceNview = fireplace.GetComponent<ZNetView>();
                if (fireplaceNview == null || !fireplaceNview.IsValid())
                {
                    continue;
                }

                float currentFuel = fireplaceNview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
                // Rounding up treats a partly burned unit as full: with m_maxFuel 10, a stored
                // fuel of 9.2 rounds to 10 and the fireplace is skipped, while 8.7 rounds to 9 and
                // qualifies.
                int currentFuelCeil = Mathf.CeilToInt(currentFuel);

                // Skip if fireplace is already full
                if (currentFuelCeil >= fireplace.m_maxFuel)
                {
                    continue;
                }

                float distance = Vector3.Distance(transform.position, fireplace.transform.position);
                if (distance > ChestSearchRange)
                {
                    continue;
                }

                // Check if we have fuel in inventory
                if (m_inventory != null && m_inventory.GetAmount(fuelItemName) > 0)
                {
                    if (distance < nearestDistance)
                    {
                        nearestDistance = distance;
                        nearestFireplace = fireplace;
                        m_targetFireplaceFuelItemName = fuelItemName;
                    }
                }
                else
                {
                    // Need to get fuel from chest
                    if (distance < nearestDistance)
                    {
                        nearestDistance = distance;
                        nearestFireplace = fireplace;
                        m_targetFireplaceFuelItemName = fuelItemName;
                    }
                }
            }

            m_targetFireplace = nearestFireplace;
        }

        /// <summary>
        /// Checks the fireplace again, refreshes the fuel name from it, and goes to fetch fuel when
        /// none is carried; otherwise it walks to the fireplace and deposits on arrival.
        /// </summary>
        private void UpdateMovingToFireplace()
        {
            if (m_targetFireplace == null)
            {
                CurrentState = WorkerState.SearchingForFireplace;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            if (!m_targetFireplace.gameObject.activeInHierarchy)
            {
                m_targetFireplace = null;
                CurrentState = WorkerState.SearchingForFireplace;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            if (m_targetFireplace.m_fuelItem == null || m_targetFireplace.m_fuelItem.m_itemData == null || m_targetFireplace.m_fuelItem.m_itemData.m_shared == null)
            {
                m_targetFireplace = null;
                CurrentState = WorkerState.SearchingForFireplace;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            // Read from the fireplace again each frame; the fuel search, retrieval and deposit all
            // use this name.
            m_targetFireplaceFuelItemName = m_targetFireplace.m_fuelItem.m_itemData.m_shared.m_name;

            ZNetView fireplaceNview = m_targetFireplace.GetComponent<ZNetView>();
            if (fireplaceNview == null || !fireplaceNview.IsValid())
            {
                m_targetFireplace = null;
                CurrentState = WorkerState.SearchingForFireplace;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            float currentFuel = fireplaceNview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
            int currentFuelCeil = Mathf.CeilToInt(currentFuel);

            // Check if fireplace is already full
            if (currentFuelCeil >= m_targetFireplace.m_maxFuel)
            {
                m_targetFireplace = null;
                CurrentState = WorkerState.SearchingForFireplace;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            // Check if we have fuel, if not go get it
            if (m_inventory == null || m_inventory.GetAmount(m_targetFireplaceFuelItemName) <= 0)
            {
                // Without fuel the fireplace target is kept, and the fuel search uses its fuel
                // name.
                CurrentState = WorkerState.SearchingForFireplaceFuel;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            // Move to fireplace to deposit fuel
            bool arrived = WorkerMovement.MoveTo(m_monsterAI, Time.deltaTime, m_targetFireplace.transform.position, ResourceCollectRange);
            if (!arrived)
            {
                return;
            }

            CurrentState = WorkerState.DepositingToFireplace;
        }

        /// <summary>
        /// Carried fuel skips the chest trip; otherwise chests are searched every
        /// ChestSearchInterval, and the worker stays here while no chest holds the fuel.
        /// </summary>
        private void UpdateSearchingForFireplaceFuel()
        {
            if (m_inventory == null || string.IsNullOrEmpty(m_targetFireplaceFuelItemName))
            {
                CurrentState = WorkerState.SearchingForFireplace;
                return;
            }

            // Check if we already have fuel
            if (m_inventory.GetAmount(m_targetFireplaceFuelItemName) > 0)
            {
                CurrentState = WorkerState.MovingToFireplaceWithFuel;
                return;
            }

            // Search for fuel in chests
            m_searchTimer += Time.deltaTime;
            if (m_searchTimer < ChestSearchInterval)
            {
                return;
            }

            m_searchTimer = 0f;
            FindNearestFireplaceFuelChest(m_targetFireplaceFuelItemName);

            if (m_targetFireplaceFuelChest != null)
            {
                CurrentState = WorkerState.MovingToFireplaceFuelChest;
            }
        }

        /// <summary>
        /// Nearest chest within ChestSearchRange that is not in use and holds itemName.
        /// </summary>
        private void FindNearestFireplaceFuelChest(string itemName)
        {
            m_targetFireplaceFuelChest = null;

            if (string.IsNullOrEmpty(itemName))
            {
                return;
            }

            Container nearestChest = null;
            float nearestDistance = float.MaxValue;

            Container[] containers = GetContainerCache();

            foreach (Container container in containers)
            {
                if (container == null || !container.gameObject.activeInHierarchy)
                {
                    continue;
                }

                if (container.IsInUse())
                {
                    continue;
                }

                float distance = Vector3.Distance(transform.position, container.transform.position);
                if (distance > ChestSearchRange)
                {
                    continue;
                }

                var inventory = container.GetInventory();
                if (inventory == null)
                {
                    continue;
                }

                if (!inventory.ContainsItemByName(itemName))
                {
                    continue;
                }

                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearestChest = container;
                }
            }

            m_targetFireplaceFuelChest = nearestChest;
        }

        /// <summary>
        /// Walks to the fuel chest; fuel that appears in the inventory meanwhile means the chest is
        /// skipped.
        /// </summary>
        private void UpdateMovingToFireplaceFuelChest()
        {
            if (m_targetFireplaceFuelChest == null)
            {
                CurrentState = WorkerState.SearchingForFireplaceFuel;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            if (m_inventory == null || string.IsNullOrEmpty(m_targetFireplaceFuelItemName))
            {
                CurrentState = WorkerState.Inactive;
                return;
            }

            if (m_inventory.GetAmount(m_targetFireplaceFuelItemName) > 0)
            {
                m_targetFireplaceFuelChest = null;
                CurrentState = WorkerState.MovingToFireplaceWithFuel;
                return;
            }

            if (!m_targetFireplaceFuelChest.gameObject.activeInHierarchy || m_targetFireplaceFuelChest.IsInUse())
            {
                m_targetFireplaceFuelChest = null;
                CurrentState = WorkerState.SearchingForFireplaceFuel;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            bool arrived = WorkerMovement.MoveTo(m_monsterAI, Time.deltaTime, m_targetFireplaceFuelChest.transform.position, ResourceCollectRange);
            if (!arrived)
            {
                return;
            }

            CurrentState = WorkerState.RetrievingFireplaceFuel;
        }

        /// <summary>
        /// Takes as much fuel as fits from the chest once it is owned, with the same
        /// fill-then-remove rollback as the coal and ore retrievals.
        /// </summary>
        private void UpdateRetrievingFireplaceFuel()
        {
            if (m_targetFireplaceFuelChest == null || m_inventory == null || string.IsNullOrEmpty(m_targetFireplaceFuelItemName))
            {
                m_targetFireplaceFuelChest = null;
                CurrentState = WorkerState.SearchingForFireplace;
                return;
            }

            ZNetView chestNview = m_targetFireplaceFuelChest.GetComponent<ZNetView>();
            if (chestNview == null || !chestNview.IsValid())
            {
                m_targetFireplaceFuelChest = null;
                CurrentState = WorkerState.SearchingForFireplaceFuel;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            if (!chestNview.IsOwner())
            {
                WorkerWorldOwnership.Request(this, chestNview, WorkerWorldObjectType.Container);
                return;
            }

            Inventory chestInventory = m_targetFireplaceFuelChest.GetInventory();
            if (chestInventory == null)
            {
                m_targetFireplaceFuelChest = null;
                CurrentState = WorkerState.SearchingForFireplaceFuel;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            // Only the first stack of the fuel that is found is drawn from on this visit.
            ItemDrop.ItemData fuelItem = chestInventory.GetItem(m_targetFireplaceFuelItemName, -1, false);
            if (fuelItem == null || fuelItem.m_stack <= 0)
            {
                m_targetFireplaceFuelChest = null;
                CurrentState = WorkerState.SearchingForFireplaceFuel;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            int amountInInventory = m_inventory.GetAmount(m_targetFireplaceFuelItemName);
            int maxInventory = m_inventory.GetCapacity(m_targetFireplaceFuelItemName);
            int freeSpace = maxInventory - amountInInventory;

            // Already being at capacity counts as having fuel, so the worker heads to the
            // fireplace.
            if (freeSpace <= 0)
            {
                // We're already full, no need to take more
                m_targetFireplaceFuelChest = null;
                CurrentState = WorkerState.MovingToFireplaceWithFuel;
                return;
            }

            // Take only what we need to fill up, or all available fuel if less than needed
            int toTake = Mathf.Min(freeSpace, fuelItem.m_stack);

            if (!m_inventory.AddItem(m_targetFireplaceFuelItemName, toTake))
            {
                m_targetFireplaceFuelChest = null;
                CurrentState = WorkerState.SearchingForFireplaceFuel;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            if (!chestInventory.RemoveItem(fuelItem, toTake))
            {
                m_inventory.RemoveItem(m_targetFireplaceFuelItemName, toTake);
                m_targetFireplaceFuelChest = null;
                CurrentState = WorkerState.SearchingForFireplaceFuel;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            m_targetFireplaceFuelChest = null;
            CurrentState = WorkerState.MovingToFireplaceWithFuel;
        }

        /// <summary>
        /// Walks back to the fireplace with fuel; whether the fireplace is full is checked again at
        /// deposit time rather than here.
        /// </summary>
        private void UpdateMovingToFireplaceWithFuel()
        {
            if (m_targetFireplace == null || m_inventory == null || string.IsNullOrEmpty(m_targetFireplaceFuelItemName))
            {
                CurrentState = WorkerState.SearchingForFireplace;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            if (m_inventory.GetAmount(m_targetFireplaceFuelItemName) <= 0)
            {
                CurrentState = WorkerState.SearchingForFireplaceFuel;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            if (!m_targetFireplace.gameObject.activeInHierarchy)
            {
                m_targetFireplace = null;
                CurrentState = WorkerState.SearchingForFireplace;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            bool arrived = WorkerMovement.MoveTo(m_monsterAI, Time.deltaTime, m_targetFireplace.transform.position, ResourceCollectRange);
            if (!arrived)
            {
                return;
            }

            CurrentState = WorkerState.DepositingToFireplace;
        }

        /// <summary>
        /// Deposits one unit of fuel per frame while the fireplace is below full and fuel remains.
        /// Unlike the smelter loops, each unit takes its own frame, so the fuel level is read from
        /// the ZDO again before each one.
        /// </summary>
        private void UpdateDepositingToFireplace()
        {
            if (m_targetFireplace == null || m_inventory == null || string.IsNullOrEmpty(m_targetFireplaceFuelItemName))
            {
                m_targetFireplace = null;
                CurrentState = WorkerState.SearchingForFireplace;
                return;
            }

            if (!m_targetFireplace.gameObject.activeInHierarchy)
            {
                m_targetFireplace = null;
                CurrentState = WorkerState.SearchingForFireplace;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            ZNetView fireplaceNview = m_targetFireplace.GetComponent<ZNetView>();
            if (fireplaceNview == null || !fireplaceNview.IsValid())
            {
                m_targetFireplace = null;
                CurrentState = WorkerState.SearchingForFireplace;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            // The fuel is read before ownership is requested, but the fullness check below only
            // runs once the worker owns the fireplace.
            float currentFuel = fireplaceNview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);

            if (!fireplaceNview.IsOwner())
            {
                WorkerWorldOwnership.Request(this, fireplaceNview, WorkerWorldObjectType.Fireplace);
                return;
            }

            // Same rounded-up fullness test as the search; a full fireplace ends this delivery and
            // starts a fresh search.
            int currentFuelCeil = Mathf.CeilToInt(currentFuel);
            if (currentFuelCeil >= m_targetFireplace.m_maxFuel)
            {
                m_targetFireplace = null;
                m_targetFireplaceFuelItemName = null;
                CurrentState = WorkerState.SearchingForFireplace;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            if (m_inventory.GetAmount(m_targetFireplaceFuelItemName) <= 0)
            {
                CurrentState = WorkerState.SearchingForFireplaceFuel;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            Humanoid worker = GetComponent<Humanoid>();
            if (worker == null)
            {
                m_targetFireplace = null;
                CurrentState = WorkerState.Inactive;
                return;
            }

            Inventory workerInventory = worker.GetInventory();
            if (workerInventory == null)
            {
                m_targetFireplace = null;
                CurrentState = WorkerState.Inactive;
                return;
            }

            if (m_targetFireplace.m_fuelItem == null || m_targetFireplace.m_fuelItem.m_itemData == null)
            {
                m_targetFireplace = null;
                CurrentState = WorkerState.Inactive;
                return;
            }

            // Hand over a single-item clone of the fireplace's fuel item.
            ItemDrop.ItemData deposited = m_targetFireplace.m_fuelItem.m_itemData.Clone();
            // The clone carries the fireplace's own fuel item data, so its shared name matches
            // m_targetFireplaceFuelItemName and GetItem below finds it.
            deposited.m_stack = 1;
            if (!workerInventory.AddItem(deposited))
            {
                m_targetFireplace = null;
                CurrentState = WorkerState.Inactive;
                return;
            }

            ItemDrop.ItemData fireplaceFuelItem = workerInventory.GetItem(m_targetFireplaceFuelItemName, -1, false);
            if (fireplaceFuelItem == null)
            {
                m_targetFireplace = null;
                CurrentState = WorkerState.Inactive;
                return;
            }

            // A refused unit is removed from the Humanoid inventory again, and the worker waits
            // before searching anew; the carried count is unchanged.
            bool depositSucceeded = m_targetFireplace.UseItem(worker, fireplaceFuelItem);
            if (!depositSucceeded)
            {
                workerInventory.RemoveItem(fireplaceFuelItem, 1);
                m_fireplaceWaitTimer = 0f;
                CurrentState = WorkerState.WaitingForFireplace;
                return;
            }

            // One carried unit is removed only after the fireplace has accepted the staged copy.
            m_inventory.RemoveItem(m_targetFireplaceFuelItemName, 1);
            // Keep depositing on the next update while fuel remains.
            if (m_inventory.GetAmount(m_targetFireplaceFuelItemName) > 0)
            {
                return;
            }

            m_targetFireplace = null;
            m_targetFireplaceFuelItemName = null;
            CurrentState = WorkerState.SearchingForFireplace;
            m_searchTimer = ChestSearchInterval;
        }

        /// <summary>
        /// After FireplaceWaitInterval the worker forgets the fireplace and searches again at once.
        /// </summary>
        private void UpdateWaitingForFireplace()
        {
            m_fireplaceWaitTimer += Time.deltaTime;
            if (m_fireplaceWaitTimer < FireplaceWaitInterval)
            {
                return;
            }

            // Re-check from scratch: the fireplace may have burned out, been
            // refilled by someone else, or stayed at max fuel while we waited.
            m_fireplaceWaitTimer = 0f;
            m_targetFireplace = null;
            m_targetFireplaceFuelItemName = null;
            CurrentState = WorkerState.SearchingForFireplace;
            m_searchTimer = ChestSearchInterval;
        }

        /// <summary>
        /// Returns the fuel name of the first cached fireplace, among the active, refillable ones
        /// without infinite fuel, whose fuel the worker carries, checked against the inventory's
        /// item-to-amount map.
        /// </summary>
        private bool TryGetAnyFireplaceFuelInInventory(out string fuelItemName)
        {
            fuelItemName = null;
            if (m_inventory == null)
            {
                return false;
            }

            Fireplace[] fireplaces = GetFireplaceCache();

            var inventoryDict = m_inventory.GetAllItems();
            // Check each fireplace to see if worker has its fuel item in inventory
            foreach (Fireplace fireplace in fireplaces)
            {
                if (fireplace == null || !fireplace.gameObject.activeInHierarchy)
                {
                    continue;
                }
                if (!fireplace.m_canRefill || fireplace.m_infiniteFuel)
                {
                    continue;
                }
                if (fireplace.m_fuelItem == null || fireplace.m_fuelItem.m_itemData == null || fireplace.m_fuelItem.m_itemData.m_shared == null)
                {
                    continue;
                }

                string itemName = fireplace.m_fuelItem.m_itemData.m_shared.m_name;
                if (inventoryDict.TryGetValue(itemName, out int amount) && amount > 0)
                {
                    fuelItemName = itemName;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Kiln loop entry. It searches every ChestSearchInterval for a kiln with room in its
        /// queue; if none is found the worker goes to WaitingForKiln.
        /// </summary>
        private void UpdateSearchingForKiln()
        {
            if (m_inventory == null)
            {
                CurrentState = WorkerState.Inactive;
                return;
            }

            m_searchTimer += Time.deltaTime;
            if (m_searchTimer < ChestSearchInterval)
            {
                return;
            }

            m_searchTimer = 0f;
            FindNearestKiln();

            if (m_targetKiln != null)
            {
                CurrentState = WorkerState.MovingToKiln;
            }
            else
            {
                // No kiln available, wait and search again
                m_kilnWaitTimer = 0f;
                CurrentState = WorkerState.WaitingForKiln;
            }
        }

        /// <summary>
        /// Nearest active charcoal kiln within ChestSearchRange that has an ore switch and a queue
        /// below m_maxOre. The material name is set only when the worker already carries one of
        /// that kiln's inputs.
        /// </summary>
        private void FindNearestKiln()
        {
            m_targetKiln = null;
            m_targetKilnItemName = null;

            Smelter nearestKiln = null;
            float nearestDistance = float.MaxValue;

            Smelter[] smelters = GetSmelterCache();

            foreach (Smelter smelter in smelters)
            {
                if (smelter == null || !smelter.gameObject.activeInHierarchy)
                {
                    continue;
                }

                // Check if this is a charcoal kiln (has name "charcoal_kiln")
                string prefabName = smelter.gameObject.name.Replace("(Clone)", "");
                if (prefabName != "charcoal_kiln")
                {
                    continue;
                }

                if (smelter.m_addOreSwitch == null)
                {
                    continue;
                }

                // Check kiln queue - skip kilns that are full
                int queueSize = GetKilnQueueSize(smelter);
                // Example: with m_maxOre 25, a queue of 25 skips the kiln, while 24 leaves room
                // for at least one unit.
                if (queueSize >= smelter.m_maxOre)
                {
                    continue; // Kiln is full
                }

                float distance = Vector3.Distance(transform.position, smelter.transform.position);
                if (distance > ChestSearchRange)
                {
                    continue;
                }

                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearestKiln = smelter;
                }
            }

            m_targetKiln = nearestKiln;

            // Try to find what material the kiln needs
            if (m_targetKiln == null)
            {
                return;
            }

            string kilnMaterial;
            // The material choice depends on what is carried; if nothing is carried the name stays
            // null.
            if (TryGetKilnMaterialInInventory(m_targetKiln, out kilnMaterial))
            {
                m_targetKilnItemName = kilnMaterial;
            }
        }

        /// <summary>
        /// Waits when the queue is full, fetches material when none is carried, and otherwise walks
        /// to the kiln and deposits on arrival.
        /// </summary>
        private void UpdateMovingToKiln()
        {
            if (m_targetKiln == null)
            {
                CurrentState = WorkerState.SearchingForKiln;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            if (!m_targetKiln.gameObject.activeInHierarchy || m_targetKiln.m_addOreSwitch == null)
            {
                m_targetKiln = null;
                m_targetKilnItemName = null;
                CurrentState = WorkerState.SearchingForKiln;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            // Check if kiln queue is full
            int queueSize = GetKilnQueueSize(m_targetKiln);
            // The full queue is checked before the material, so the worker waits at a full kiln
            // instead of fetching more.
            if (queueSize >= m_targetKiln.m_maxOre)
            {
                // Kiln is full, wait
                m_kilnWaitTimer = 0f;
                CurrentState = WorkerState.WaitingForKiln;
                return;
            }

            // Check if we have material, if not go get it
            if (string.IsNullOrEmpty(m_targetKilnItemName) || m_inventory.GetAmount(m_targetKilnItemName) <= 0)
            {
                CurrentState = WorkerState.SearchingForKilnChest;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            // Move to kiln
            bool arrived = WorkerMovement.MoveTo(m_monsterAI, Time.deltaTime, m_targetKiln.transform.position, ResourceCollectRange);
            if (!arrived)
            {
                return;
            }

            CurrentState = WorkerState.DepositingToKiln;
        }

        /// <summary>
        /// Carried material sends the worker straight back to MovingToKiln; otherwise chests are
        /// searched every ChestSearchInterval. When no chest has material, the kiln target is
        /// dropped, and WaitingForKiln, finding no kiln, starts a fresh kiln search on the next
        /// frame.
        /// </summary>
        private void UpdateSearchingForKilnChest()
        {
            if (m_inventory == null || m_targetKiln == null)
            {
                CurrentState = WorkerState.SearchingForKiln;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            // First check if we already have material in inventory
            string kilnMaterial;
            if (TryGetKilnMaterialInInventory(m_targetKiln, out kilnMaterial))
            {
                m_targetKilnItemName = kilnMaterial;
                m_targetKilnChest = null;
                CurrentState = WorkerState.MovingToKiln;
                return;
            }

            // No material in inventory, search for it in chests
            m_searchTimer += Time.deltaTime;
            if (m_searchTimer < ChestSearchInterval)
            {
                return;
            }

            m_searchTimer = 0f;
            FindNearestKilnChest();

            if (m_targetKilnChest != null)
            {
                CurrentState = WorkerState.MovingToKilnChest;
            }
            else
            {
                // No chest with material, wait for kiln queue to clear
                m_targetKiln = null;
                m_targetKilnItemName = null;
                m_kilnWaitTimer = 0f;
                CurrentState = WorkerState.WaitingForKiln;
            }
        }

        /// <summary>
        /// Name test used both to keep ores away from kilns and to find kilns.
        /// </summary>
        private bool IsCharcoalKiln(Smelter smelter)
        {
            if (smelter == null)
                return false;
            string prefabName = smelter.gameObject.name.Replace("(Clone)", "");
            return prefabName == "charcoal_kiln";
        }

        /// <summary>
        /// Collects the kiln's conversion inputs into the reusable m_kilnInputItemNames, then asks
        /// the inventory for any carried one.
        /// </summary>
        private bool TryGetKilnMaterialInInventory(Smelter kiln, out string itemName)
        {
            itemName = null;
            if (kiln == null || m_inventory == null || kiln.m_conversion == null)
            {
                return false;
            }

            m_kilnInputItemNames.Clear();
            foreach (var conversion in kiln.m_conversion)
            {
                if (conversion == null || conversion.m_from == null || conversion.m_from.m_itemData == null || conversion.m_from.m_itemData.m_shared == null)
                    continue;

                string fromItemName = conversion.m_from.m_itemData.m_shared.m_name;
                if (string.IsNullOrEmpty(fromItemName))
                    continue;

                m_kilnInputItemNames.Add(fromItemName);
            }

            return m_inventory.TryGetAnyItem(m_kilnInputItemNames, out itemName);
        }

        /// <summary>
        /// Nearest chest in range, not in use, that holds any input of the target kiln. The item
        /// name is then found by walking the same set again over the chosen chest; an unchanged
        /// HashSet iterates in the same order, so this finds the same first stocked input the scan
        /// stopped at.
        /// </summary>
        private void FindNearestKilnChest()
        {
            m_targetKilnChest = null;

            if (m_targetKiln == null || m_targetKiln.m_conversion == null)
            {
                return;
            }

            // Get list of materials kiln can accept
            HashSet<string> kilnInputItems = new HashSet<string>();
            foreach (var conversion in m_targetKiln.m_conversion)
            {
                if (conversion == null || conversion.m_from == null || conversion.m_from.m_itemData == null || conversion.m_from.m_itemData.m_shared == null)
                    continue;

                string fromItemName = conversion.m_from.m_itemData.m_shared.m_name;
                if (!string.IsNullOrEmpty(fromItemName))
                {
                    kilnInputItems.Add(fromItemName);
                }
            }

            if (kilnInputItems.Count == 0)
            {
                return;
            }

            Container nearestChest = null;
            string nearestItemName = null;
            float nearestDistance = float.MaxValue;

            Container[] containers = GetContainerCache();

            foreach (Container container in containers)
            {
                if (container == null || !container.gameObject.activeInHierarchy)
                {
                    continue;
                }

                if (container.IsInUse())
                {
                    continue;
                }

                float distance = Vector3.Distance(transform.position, container.transform.position);
                if (distance > ChestSearchRange)
                {
                    continue;
                }

                var inventory = container.GetInventory();
                if (inventory == null)
                {
                    continue;
                }

                // Check for any material item that kilns can use
                foreach (string itemName in kilnInputItems)
                {
                    ItemDrop.ItemData item = inventory.GetItem(itemName, -1, false);
                    if (item != null && item.m_stack > 0)
                    {
                        if (distance < nearestDistance)
                        {
                            nearestDistance = distance;
                            nearestChest = container;
                            nearestItemName = itemName;
                        }
                        break; // Found a valid material, no need to check others
                    }
                }
            }

            m_targetKilnChest = nearestChest;

            // Set the item name if we found a chest
            if (m_targetKilnChest != null)
            {
                var inventory = m_targetKilnChest.GetInventory();
                foreach (string itemName in kilnInputItems)
                {
                    ItemDrop.ItemData item = inventory.GetItem(itemName, -1, false);
                    if (item != null && item.m_stack > 0)
                    {
                        m_targetKilnItemName = itemName;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Needs a chest, a kiln and a material name; reaching capacity of the material on the way
        /// means the chest is skipped.
        /// </summary>
        private void UpdateMovingToKilnChest()
        {
            if (m_targetKilnChest == null || m_targetKiln == null || string.IsNullOrEmpty(m_targetKilnItemName))
            {
                m_targetKilnChest = null;
                CurrentState = WorkerState.SearchingForKilnChest;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            if (!m_targetKilnChest.gameObject.activeInHierarchy || m_targetKilnChest.IsInUse())
            {
                m_targetKilnChest = null;
                CurrentState = WorkerState.SearchingForKilnChest;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            if (m_inventory.IsFull(m_targetKilnItemName))
            {
                // We have enough material, go to kiln
                m_targetKilnChest = null;
                CurrentState = WorkerState.MovingToKiln;
                return;
            }

            bool arrived = WorkerMovement.MoveTo(m_monsterAI, Time.deltaTime, m_targetKilnChest.transform.position, ResourceCollectRange);
            if (!arrived)
            {
                return;
            }

            CurrentState = WorkerState.RetrievingKilnMaterial;
        }

        /// <summary>
        /// Same fill-then-remove transfer with rollback as the other retrievals, for the kiln
        /// material.
        /// </summary>
        private void UpdateRetrievingKilnMaterial()
        {
            if (m_targetKilnChest == null || m_inventory == null || string.IsNullOrEmpty(m_targetKilnItemName))
            {
                m_targetKilnChest = null;
                CurrentState = WorkerState.SearchingForKilnChest;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            if (!m_targetKilnChest.gameObject.activeInHierarchy || m_targetKilnChest.IsInUse())
            {
                m_targetKilnChest = null;
                CurrentState = WorkerState.SearchingForKilnChest;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            ZNetView chestNview = m_targetKilnChest.GetComponent<ZNetView>();
            if (chestNview == null || !chestNview.IsValid())
            {
                m_targetKilnChest = null;
                CurrentState = WorkerState.SearchingForKilnChest;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            if (!chestNview.IsOwner())
            {
                WorkerWorldOwnership.Request(this, chestNview, WorkerWorldObjectType.Container);
                return;
            }

            Inventory chestInventory = m_targetKilnChest.GetInventory();
            if (chestInventory == null)
            {
                m_targetKilnChest = null;
                CurrentState = WorkerState.SearchingForKilnChest;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            ItemDrop.ItemData materialItem = chestInventory.GetItem(m_targetKilnItemName, -1, false);
            if (materialItem == null || materialItem.m_stack <= 0)
            {
                m_targetKilnChest = null;
                CurrentState = WorkerState.SearchingForKilnChest;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            int amountInInventory = m_inventory.GetAmount(m_targetKilnItemName);
            int maxInventory = m_inventory.GetCapacity(m_targetKilnItemName);
            int freeSpace = maxInventory - amountInInventory;

            if (freeSpace <= 0)
            {
                // We're already full, no need to take more
                m_targetKilnChest = null;
                CurrentState = WorkerState.MovingToKiln;
                return;
            }

            // Take only what we need to fill up, or all available material if less than needed
            int toTake = Mathf.Min(freeSpace, materialItem.m_stack);

            if (!m_inventory.AddItem(m_targetKilnItemName, toTake))
            {
                m_targetKilnChest = null;
                CurrentState = WorkerState.SearchingForKilnChest;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            if (!chestInventory.RemoveItem(materialItem, toTake))
            {
                m_inventory.RemoveItem(m_targetKilnItemName, toTake);
                m_targetKilnChest = null;
                CurrentState = WorkerState.SearchingForKilnChest;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            m_targetKilnChest = null;
            CurrentState = WorkerState.MovingToKiln;
        }

        /// <summary>
        /// Feeds kiln material one unit per pass within a single frame, until the queue reaches
        /// m_maxOre, no input is carried, or a unit is refused. The loop has no ordinary exit; it
        /// leaves only through the state changes below.
        /// </summary>
        private void UpdateDepositingToKiln()
        {
            if (m_targetKiln == null || m_inventory == null)
            {
                m_targetKiln = null;
                m_targetKilnItemName = null;
                CurrentState = WorkerState.Inactive;
                return;
            }

            if (!m_targetKiln.gameObject.activeInHierarchy || m_targetKiln.m_addOreSwitch == null)
            {
                m_targetKiln = null;
                m_targetKilnItemName = null;
                CurrentState = WorkerState.SearchingForKiln;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            ZNetView kilnNview = m_targetKiln.GetComponent<ZNetView>();
            if (kilnNview == null || !kilnNview.IsValid())
            {
                m_targetKiln = null;
                CurrentState = WorkerState.SearchingForKiln;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            if (!kilnNview.IsOwner())
            {
                WorkerWorldOwnership.Request(this, kilnNview, WorkerWorldObjectType.Smelter);
                return;
            }

            Humanoid worker = GetComponent<Humanoid>();
            if (worker == null)
            {
                m_targetKiln = null;
                m_targetKilnItemName = null;
                CurrentState = WorkerState.Inactive;
                return;
            }

            Inventory workerInventory = worker.GetInventory();
            if (workerInventory == null)
            {
                m_targetKiln = null;
                m_targetKilnItemName = null;
                CurrentState = WorkerState.Inactive;
                return;
            }

            // The queue size is read from the ZDO again before every unit.
            while (true)
            {
                // Check if kiln queue is full
                int queueSize = GetKilnQueueSize(m_targetKiln);
                if (queueSize >= m_targetKiln.m_maxOre)
                {
                    // Kiln is full, wait
                    m_kilnWaitTimer = 0f;
                    CurrentState = WorkerState.WaitingForKiln;
                    return;
                }

                // Find material in inventory
                string candidateKilnItemName;
                if (!TryGetKilnMaterialInInventory(m_targetKiln, out candidateKilnItemName))
                {
                    m_targetKilnItemName = null;
                    CurrentState = WorkerState.SearchingForKilnChest;
                    m_searchTimer = ChestSearchInterval;
                    return;
                }

                m_targetKilnItemName = candidateKilnItemName;

                ItemDrop.ItemData materialItem;
                if (!m_inventory.TryCreateItemData(candidateKilnItemName, 1, out materialItem))
                {
                    m_targetKilnItemName = null;
                    CurrentState = WorkerState.SearchingForKilnChest;
                    m_searchTimer = ChestSearchInterval;
                    return;
                }

                if (!workerInventory.AddItem(materialItem))
                {
                    CurrentState = WorkerState.Inactive;
                    return;
                }

                ItemDrop.ItemData kilnMaterialItem = workerInventory.GetItem(candidateKilnItemName, -1, false);
                if (kilnMaterialItem == null)
                {
                    CurrentState = WorkerState.Inactive;
                    return;
                }

                // Kilns take their input through the ore switch, like smelters; a refused unit is
                // removed from the Humanoid inventory again.
                bool depositSucceeded = m_targetKiln.m_addOreSwitch.UseItem(worker, kilnMaterialItem);
                if (!depositSucceeded)
                {
                    workerInventory.RemoveItem(kilnMaterialItem, 1);
                    m_kilnWaitTimer = 0f;
                    CurrentState = WorkerState.WaitingForKiln;
                    return;
                }

                m_inventory.RemoveItem(candidateKilnItemName, 1);
            }
        }

        /// <summary>
        /// Moves on to depositing as soon as the queue has room. Otherwise it retries depositing
        /// after KilnWaitInterval, which brings the worker back here if the queue is still full.
        /// </summary>
        private void UpdateWaitingForKiln()
        {
            if (m_inventory == null)
            {
                m_targetKiln = null;
                m_targetKilnItemName = null;
                CurrentState = WorkerState.Inactive;
                return;
            }

            // Check if kiln is still valid and has room
            if (m_targetKiln == null || !m_targetKiln.gameObject.activeInHierarchy)
            {
                m_targetKiln = null;
                m_targetKilnItemName = null;
                CurrentState = WorkerState.SearchingForKiln;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            int queueSize = GetKilnQueueSize(m_targetKiln);
            // Room in the queue skips the rest of the wait.
            if (queueSize < m_targetKiln.m_maxOre)
            {
                // Kiln has room now
                CurrentState = WorkerState.DepositingToKiln;
                return;
            }

            m_kilnWaitTimer += Time.deltaTime;
            if (m_kilnWaitTimer < KilnWaitInterval)
            {
                return;
            }

            m_kilnWaitTimer = 0f;
            CurrentState = WorkerState.DepositingToKiln;
        }

        /// <summary>
        /// The timer is checked before it is incremented, so the preload from SetState runs the
        /// first search on the first frame.
        /// </summary>
        private void UpdateSearchingForRepairTarget()
        {
            if (m_searchTimer < ChestSearchInterval)
            {
                m_searchTimer += Time.deltaTime;
            }
            else
            {
                m_searchTimer = 0f;
                FindNearestRepairTarget();

                if (m_targetRepairPiece != null)
                {
                    CurrentState = WorkerState.MovingToRepairTarget;
                }
                else
                {
                    m_repairWaitTimer = 0f;
                    CurrentState = WorkerState.WaitingForRepair;
                }
            }
        }

        /// <summary>
        /// Nearest damaged piece placed by a player within ChestSearchRange of the worker. A health
        /// fraction of 0.9999 or more counts as fully repaired.
        /// </summary>
        private void FindNearestRepairTarget()
        {
            m_targetRepairPiece = null;
            float nearestDistance = float.MaxValue;

            List<Piece> pieces = new List<Piece>();
            // A fresh list is filled on each search with every piece in the radius.
            Piece.GetAllPiecesInRadius(transform.position, ChestSearchRange, pieces);
            foreach (Piece piece in pieces)
            {
                if (piece == null || !piece.gameObject.activeInHierarchy)
                {
                    continue;
                }

                // Only repair pieces that have been placed by a player.
                if (!piece.IsPlacedByPlayer())
                {
                    continue;
                }

                WearNTear wearNTear = piece.GetComponent<WearNTear>();
                if (wearNTear == null)
                {
                    continue;
                }

                // Check if piece needs repair (is damaged)
                float healthPercentage = wearNTear.GetHealthPercentage();
                if (healthPercentage >= 0.9999f)
                {
                    continue; // Piece is fully repaired
                }

                float distance = Vector3.Distance(transform.position, piece.transform.position);
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    m_targetRepairPiece = piece;
                }
            }
        }

        /// <summary>
        /// Checks the piece again each frame, so a piece that someone else repaired or removed is
        /// dropped before arrival.
        /// </summary>
        private void UpdateMovingToRepairTarget()
        {
            if (m_targetRepairPiece == null)
            {
                CurrentState = WorkerState.SearchingForRepairTarget;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            if (!m_targetRepairPiece.gameObject.activeInHierarchy)
            {
                m_targetRepairPiece = null;
                CurrentState = WorkerState.SearchingForRepairTarget;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            if (!m_targetRepairPiece.IsPlacedByPlayer())
            {
                m_targetRepairPiece = null;
                CurrentState = WorkerState.SearchingForRepairTarget;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            WearNTear wearNTear = m_targetRepairPiece.GetComponent<WearNTear>();
            if (wearNTear == null || wearNTear.GetHealthPercentage() >= 0.9999f)
            {
                m_targetRepairPiece = null;
                CurrentState = WorkerState.SearchingForRepairTarget;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            bool arrived = WorkerMovement.MoveTo(m_monsterAI, Time.deltaTime, m_targetRepairPiece.transform.position, ResourceCollectRange);
            if (!arrived)
            {
                return;
            }

            CurrentState = WorkerState.RepairingStructure;
        }

        /// <summary>
        /// Repairs the piece once through WearNTear after owning its network view, plays the
        /// piece's place effect on success, and always drops the target. Success searches again at
        /// once; a refused repair waits RepairWaitInterval first.
        /// </summary>
        private void UpdateRepairingStructure()
        {
            if (m_targetRepairPiece == null)
            {
                CurrentState = WorkerState.SearchingForRepairTarget;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            if (!m_targetRepairPiece.gameObject.activeInHierarchy || !m_targetRepairPiece.IsPlacedByPlayer())
            {
                m_targetRepairPiece = null;
                CurrentState = WorkerState.SearchingForRepairTarget;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            WearNTear wearNTear = m_targetRepairPiece.GetComponent<WearNTear>();
            if (wearNTear == null || wearNTear.GetHealthPercentage() >= 0.9999f)
            {
                m_targetRepairPiece = null;
                CurrentState = WorkerState.SearchingForRepairTarget;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            ZNetView pieceNview = m_targetRepairPiece.GetComponent<ZNetView>();
            if (pieceNview == null || !pieceNview.IsValid())
            {
                m_targetRepairPiece = null;
                CurrentState = WorkerState.SearchingForRepairTarget;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            // Ownership request as elsewhere: the state stays RepairingStructure and the attempt
            // repeats next frame.
            if (!pieceNview.IsOwner())
            {
                WorkerWorldOwnership.Request(this, pieceNview, WorkerWorldObjectType.WearNTear);
                return;
            }

            // Perform repair
            bool repaired = wearNTear.Repair();
            
            // Play repair effect
            if (repaired && m_targetRepairPiece.m_placeEffect != null)
            {
                m_targetRepairPiece.m_placeEffect.Create(
                    m_targetRepairPiece.transform.position, 
                    m_targetRepairPiece.transform.rotation, 
                    null, 
                    1f, 
                    -1, 
                    default(ZDOID)
                );
            }

            // The target is always dropped, so the next search picks the nearest damaged piece
            // afresh, which may be the same one.
            m_targetRepairPiece = null;
            if (repaired)
            {
                CurrentState = WorkerState.SearchingForRepairTarget;
                m_searchTimer = ChestSearchInterval;
            }
            else
            {
                m_repairWaitTimer = 0f;
                CurrentState = WorkerState.WaitingForRepair;
            }
        }

        /// <summary>
        /// Counts up RepairWaitInterval seconds, then starts a search that runs at once.
        /// </summary>
        private void UpdateWaitingForRepair()
        {
            m_repairWaitTimer += Time.deltaTime;
            if (m_repairWaitTimer < RepairWaitInterval)
            {
                return;
            }

            // Re-check from scratch: a new repair target may have appeared, and
            // the old one may have been fully repaired (or otherwise changed)
            // while we waited.
            m_repairWaitTimer = 0f;
            m_targetRepairPiece = null;
            CurrentState = WorkerState.SearchingForRepairTarget;
            m_searchTimer = ChestSearchInterval;
        }

        /// <summary>
        /// Runs its scan each time it is entered, with no timer. Any catalog harvest item at
        /// capacity sends the worker to a chest first; otherwise it targets the nearest harvest
        /// drop within FarmHarvestDropSearchRange, or, when there is none, goes to the crop search
        /// primed to run on the next frame.
        /// </summary>
        private void UpdateSearchingForFarmDrop()
        {
            string fullItemName;
            if (TryGetFullFarmHarvestItem(out fullItemName))
            {
                m_targetFarmItemName = fullItemName;
                m_targetFarmChest = null;
                CurrentState = WorkerState.SearchingForFarmChest;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            // A null result leads to the crop search, so crops are picked only when no harvest
            // drops are in range.
            m_targetFarmDrop = FindNearestFarmHarvestDrop(FarmHarvestDropSearchRange);

            if (m_targetFarmDrop != null)
            {
                CurrentState = WorkerState.MovingToFarmDrop;
            }
            else
            {
                CurrentState = WorkerState.SearchingForFarmCrop;
                m_searchTimer = ResourceSearchInterval;
            }
        }

        /// <summary>
        /// Walks to the drop; a vanished drop returns the worker to the drop search, which scans
        /// again immediately.
        /// </summary>
        private void UpdateMovingToFarmDrop()
        {
            if (m_targetFarmDrop == null)
            {
                CurrentState = WorkerState.SearchingForFarmDrop;
                return;
            }

            if (!m_targetFarmDrop.gameObject.activeInHierarchy)
            {
                m_targetFarmDrop = null;
                CurrentState = WorkerState.SearchingForFarmDrop;
                return;
            }

            bool arrived = WorkerMovement.MoveTo(m_monsterAI, Time.deltaTime, m_targetFarmDrop.transform.position, ResourceCollectRange);
            if (!arrived)
            {
                return;
            }

            CurrentState = WorkerState.CollectingFarmDrop;
        }

        /// <summary>
        /// Collects one unit of the drop, then either carries the item to a chest if it reached
        /// capacity or scans for the next drop.
        /// </summary>
        private void UpdateCollectingFarmDrop()
        {
            if (m_targetFarmDrop == null)
            {
                CurrentState = WorkerState.SearchingForFarmDrop;
                return;
            }

            if (!m_targetFarmDrop.gameObject.activeInHierarchy)
            {
                m_targetFarmDrop = null;
                CurrentState = WorkerState.SearchingForFarmDrop;
                return;
            }

            if (m_inventory == null)
            {
                m_targetFarmDrop = null;
                CurrentState = WorkerState.SearchingForFarmCrop;
                return;
            }

            // The shared name is what the inventory calls below are given; a drop without item
            // data yields null here and is rejected by IsFarmHarvestItem's own guard.
            string itemName = m_targetFarmDrop.m_itemData != null && m_targetFarmDrop.m_itemData.m_shared != null
                ? m_targetFarmDrop.m_itemData.m_shared.m_name
                : null;

            if (!IsFarmHarvestItem(m_targetFarmDrop))
            {
                m_targetFarmDrop = null;
                CurrentState = WorkerState.SearchingForFarmDrop;
                return;
            }

            // As in gathering, a failed removal from the drop keeps the target and state so the
            // next frame retries.
            TryCollectItemDrop(m_targetFarmDrop, itemName, out bool shouldRetry);
            if (shouldRetry)
            {
                return;
            }

            m_targetFarmDrop = null;

            // Capacity after this unit decides the next step; the item name is kept for the chest
            // search.
            if (m_inventory.IsFull(itemName))
            {
                m_targetFarmItemName = itemName;
                m_targetFarmChest = null;
                CurrentState = WorkerState.SearchingForFarmChest;
                m_searchTimer = ChestSearchInterval;
            }
            else
            {
                CurrentState = WorkerState.SearchingForFarmDrop;
            }
        }

        /// <summary>
        /// Like FindNearestChest for gathering: only chests already holding the harvest item that
        /// accept one more unit qualify, and nothing is searched unless the worker carries that
        /// item at capacity.
        /// </summary>
        private void FindNearestFarmChest()
        {
            m_targetFarmChest = null;

            if (m_inventory == null || string.IsNullOrEmpty(m_targetFarmItemName) || !m_inventory.IsFull(m_targetFarmItemName))
                return;

            ItemDrop.ItemData stackPreview;
            if (!m_inventory.TryCreateItemData(m_targetFarmItemName, 1, out stackPreview))
                return;

            Container nearestChest = null;
            float nearestDistance = float.MaxValue;

            Container[] containers = GetContainerCache();
            foreach (Container container in containers)
            {
                if (container == null || !container.gameObject.activeInHierarchy) continue;
                if (container.IsInUse()) continue;

                float distance = Vector3.Distance(transform.position, container.transform.position);
                if (distance > ChestSearchRange) continue;

                var inventory = container.GetInventory();
                if (inventory == null) continue;

                if (!inventory.ContainsItemByName(m_targetFarmItemName)) continue;
                if (!inventory.CanAddItem(stackPreview, 1)) continue;

                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearestChest = container;
                }
            }

            m_targetFarmChest = nearestChest;
        }

        /// <summary>
        /// Searches every ChestSearchInterval while the harvest item stays at capacity; if it no
        /// longer is, or the name is missing, the worker goes back to the field.
        /// </summary>
        private void UpdateSearchingForFarmChest()
        {
            if (m_inventory == null || string.IsNullOrEmpty(m_targetFarmItemName))
            {
                m_targetFarmChest = null;
                CurrentState = WorkerState.MovingToFarmField;
                return;
            }

            if (!m_inventory.IsFull(m_targetFarmItemName))
            {
                m_targetFarmChest = null;
                m_targetFarmItemName = null;
                CurrentState = WorkerState.MovingToFarmField;
                return;
            }

            m_searchTimer += Time.deltaTime;
            if (m_searchTimer < ChestSearchInterval)
            {
                return;
            }

            m_searchTimer = 0f;
            FindNearestFarmChest();

            if (m_targetFarmChest != null)
            {
                CurrentState = WorkerState.MovingToFarmChest;
            }
            else
            {
                CurrentState = WorkerState.WaitingForFarmChest;
                m_searchTimer = 0f;
            }
        }

        /// <summary>
        /// Checks target, capacity and chest again every frame and deposits on arrival; the
        /// ownership retry in DepositFarmResource relies on the worker staying in this state.
        /// </summary>
        private void UpdateMovingToFarmChest()
        {
            if (m_targetFarmChest == null)
            {
                CurrentState = WorkerState.SearchingForFarmChest;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            if (m_inventory == null || string.IsNullOrEmpty(m_targetFarmItemName) || !m_inventory.IsFull(m_targetFarmItemName))
            {
                m_targetFarmChest = null;
                CurrentState = WorkerState.MovingToFarmField;
                return;
            }

            if (!m_targetFarmChest.gameObject.activeInHierarchy)
            {
                m_targetFarmChest = null;
                CurrentState = WorkerState.SearchingForFarmChest;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            if (m_targetFarmChest.IsInUse())
            {
                m_targetFarmChest = null;
                CurrentState = WorkerState.SearchingForFarmChest;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            bool arrived = WorkerMovement.MoveTo(m_monsterAI, Time.deltaTime, m_targetFarmChest.transform.position, ResourceCollectRange);
            if (!arrived)
            {
                return;
            }

            DepositFarmResource();
        }

        /// <summary>
        /// Retries the chest search every ChestSearchInterval, and returns to the field once the
        /// item drops below capacity.
        /// </summary>
        private void UpdateWaitingForFarmChest()
        {
            if (m_inventory == null || string.IsNullOrEmpty(m_targetFarmItemName) || !m_inventory.IsFull(m_targetFarmItemName))
            {
                m_targetFarmChest = null;
                m_targetFarmItemName = null;
                CurrentState = WorkerState.MovingToFarmField;
                return;
            }

            m_searchTimer += Time.deltaTime;
            if (m_searchTimer < ChestSearchInterval)
            {
                return;
            }

            m_searchTimer = 0f;
            FindNearestFarmChest();

            if (m_targetFarmChest != null)
            {
                CurrentState = WorkerState.MovingToFarmChest;
            }
        }

        /// <summary>
        /// Same checks and transfer as DepositCurrentResource, for the farm item. Afterwards an
        /// item that is still full sends the worker to look for another chest; otherwise it returns
        /// to the field, where arrival starts a drop search.
        /// </summary>
        private void DepositFarmResource()
        {
            if (m_targetFarmChest == null || m_inventory == null || string.IsNullOrEmpty(m_targetFarmItemName))
            {
                m_targetFarmChest = null;
                m_targetFarmItemName = null;
                CurrentState = WorkerState.MovingToFarmField;
                return;
            }

            ZNetView chestNview = m_targetFarmChest.GetComponent<ZNetView>();
            if (chestNview == null || !chestNview.IsValid())
            {
                m_targetFarmChest = null;
                CurrentState = WorkerState.SearchingForFarmChest;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            if (!chestNview.IsOwner())
            {
                WorkerWorldOwnership.Request(this, chestNview, WorkerWorldObjectType.Container);
                return;
            }

            Inventory chestInventory = m_targetFarmChest.GetInventory();
            if (chestInventory == null)
            {
                m_targetFarmChest = null;
                CurrentState = WorkerState.SearchingForFarmChest;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            if (!chestInventory.ContainsItemByName(m_targetFarmItemName))
            {
                m_targetFarmChest = null;
                CurrentState = WorkerState.SearchingForFarmChest;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            ItemDrop.ItemData stackPreview;
            if (!m_inventory.TryCreateItemData(m_targetFarmItemName, 1, out stackPreview))
            {
                m_targetFarmChest = null;
                m_targetFarmItemName = null;
                CurrentState = WorkerState.MovingToFarmField;
                return;
            }

            if (!chestInventory.CanAddItem(stackPreview, 1))
            {
                m_targetFarmChest = null;
                CurrentState = WorkerState.SearchingForFarmChest;
                m_searchTimer = ChestSearchInterval;
                return;
            }

            m_inventory.TransferResourceToChest(m_targetFarmChest, m_targetFarmItemName);
            m_targetFarmChest = null;

            if (m_inventory.IsFull(m_targetFarmItemName))
            {
                CurrentState = WorkerState.SearchingForFarmChest;
                m_searchTimer = ChestSearchInterval;
            }
            else
            {
                m_targetFarmItemName = null;
                CurrentState = WorkerState.MovingToFarmField;
                m_searchTimer = 0f;
            }
        }

        /// <summary>
        /// Checks that enough seeds are carried for one plant and hands out the next candidate
        /// spot. Too few seeds send the worker to the seed chest search; with no candidates left
        /// the job ends.
        /// </summary>
        private void UpdateSearchingForFarmPlantPosition()
        {
            if (m_targetFarmPlantCrop == null || m_inventory == null)
            {
                CurrentState = WorkerState.WaitingForFarmPlant;
                return;
            }

            GameObject itemPrefab = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab(m_targetFarmPlantCrop.PlantItemName)
                : null;

            if (itemPrefab == null)
            {
                CurrentState = WorkerState.WaitingForFarmPlant;
                return;
            }

            ItemDrop itemDrop = itemPrefab.GetComponent<ItemDrop>();
            if (itemDrop == null || itemDrop.m_itemData == null || itemDrop.m_itemData.m_shared == null)
            {
                CurrentState = WorkerState.WaitingForFarmPlant;
                return;
            }

            string seedItemName = itemDrop.m_itemData.m_shared.m_name;
            // Example: with PlantItemAmount 1 and no seeds carried, the worker goes to fetch
            // seeds; the candidate index is kept, so planting resumes where it stopped.
            if (m_inventory.GetAmount(seedItemName) < m_targetFarmPlantCrop.PlantItemAmount)
            {
                Debug.Log("[Greydwarf Workers] " + name + " has no planting seeds remaining.");
                m_targetFarmSeedItemName = null;
                CurrentState = WorkerState.SearchingForFarmSeedChest;
                m_searchTimer = 0f;
                return;
            }

            // Once every candidate has been tried the job ends here, after the seeds have already
            // been confirmed.
            if (m_farmPlantCandidateIndex >= m_farmPlantCandidatePositions.Count)
            {
                Debug.Log(
                    "[Greydwarf Workers] " + name + " exhausted all planting candidates.");
                CurrentState = WorkerState.Inactive;
                return;
            }

            m_targetFarmPlantPosition = m_farmPlantCandidatePositions[m_farmPlantCandidateIndex];

            Debug.Log(
                "[Greydwarf Workers] " + name + " moving to planting candidate "
                + (m_farmPlantCandidateIndex + 1) + "/" + m_farmPlantCandidatePositions.Count + ": "
                + m_targetFarmPlantPosition + ".");

            CurrentState = WorkerState.MovingToFarmPlantPosition;
        }

        private void UpdateMovingToFarmPlantPosition()
        {
            // The spot is held only in memory. A worker loaded again mid-walk has none, so the job
            // ends instead of walking to the world origin.
            if (m_targetFarmPlantCrop == null)
            {
                CurrentState = WorkerState.WaitingForFarmPlant;
                return;
            }

            // Uses a fixed 0.5 stop distance instead of ResourceCollectRange, so the worker stops
            // nearer the exact spot.
            bool arrived = WorkerMovement.MoveTo(m_monsterAI, Time.deltaTime, m_targetFarmPlantPosition, 0.5f);
            if (!arrived)
            {
                return;
            }

            CurrentState = WorkerState.PlantingFarmCrop;
        }

        /// <summary>
        /// On the server, or with no ZNet instance, plants directly through FarmPlanter using the
        /// worker's inventory; clients use the server request path instead. Both success and
        /// rejection advance the candidate index.
        /// </summary>
        private void UpdatePlantingFarmCrop()
        {
            // Clients ask the server to place the plant.
            if (ZNet.instance != null && !ZNet.instance.IsServer())
            {
                UpdatePlantingFarmCropViaServer();
                return;
            }

            if (m_targetFarmPlantCrop == null || m_inventory == null)
            {
                CurrentState = WorkerState.WaitingForFarmPlant;
                return;
            }

            Debug.Log("[Greydwarf Workers] " + name + " reached planting position " + m_targetFarmPlantPosition + ".");
            // The plant is placed with identity rotation at the candidate spot; the branch below
            // depends only on TryPlantOne's result.
            if (FarmPlanter.TryPlantOne(m_targetFarmPlantCrop, m_targetFarmPlantPosition, Quaternion.identity, m_inventory))
            {
                Debug.Log("[Greydwarf Workers] " + name + " successfully planted at " + m_targetFarmPlantPosition + ".");
                // The index advances after success, so the planted spot is never tried again.
                m_farmPlantCandidateIndex++;
                string seedItemName;
                if (!TryGetFarmSeedItemName(out seedItemName))
                {
                    CurrentState = WorkerState.Inactive;
                }
                else if (m_inventory.GetAmount(seedItemName) < m_targetFarmPlantCrop.PlantItemAmount)
                {
                    m_targetFarmSeedItemName = null;
                    CurrentState = WorkerState.SearchingForFarmSeedChest;
                    m_searchTimer = 0f;
                }
                else
                {
                    CurrentState = WorkerState.SearchingForFarmPlantPosition;
                }
            }
            else
            {
                Debug.Log("[Greydwarf Workers] " + name + " planting candidate was rejected.");
                // Example: with 5 candidates, a rejection at index 4 raises it to 5, which is not
                // below 5, so the job ends through WaitingForFarmPlant.
                m_farmPlantCandidateIndex++;
                if (m_farmPlantCandidateIndex >= m_farmPlantCandidatePositions.Count)
                {
                    Debug.LogWarning("[Greydwarf Workers] " + name + " could not find a valid planting position.");
                    CurrentState = WorkerState.WaitingForFarmPlant;
                }
                else
                {
                    CurrentState = WorkerState.SearchingForFarmPlantPosition;
                }
            }
        }

        /// <summary>
        /// Client planting: checks the seeds, records the seed name and count, marks a request
        /// pending and asks the plugin to send it. While the request is pending the worker stays in
        /// PlantingFarmCrop and only checks the timeout.
        /// </summary>
        private void UpdatePlantingFarmCropViaServer()
        {
            // While a request is in flight the worker stays in PlantingFarmCrop and does nothing.
            // An answer that never comes, lost or sent while another peer owned the worker, counts
            // as a rejection once the request has timed out.
            if (m_farmPlantRequestPending)
            {
                // Example: a request sent at Time.time 40 counts as rejected on the first update
                // at or after 50.
                if (Time.time - m_farmPlantRequestTime >= FarmPlantRequestTimeout)
                {
                    OnFarmPlantServerResult(false);
                }

                return;
            }

            if (m_targetFarmPlantCrop == null || m_targetFarmPlantCrop.PlantPrefab == null || m_inventory == null)
            {
                CurrentState = WorkerState.WaitingForFarmPlant;
                return;
            }

            string seedItemName;
            if (!TryGetFarmSeedItemName(out seedItemName))
            {
                CurrentState = WorkerState.Inactive;
                return;
            }

            int seedAmount = m_targetFarmPlantCrop.PlantItemAmount;
            if (m_inventory.GetAmount(seedItemName) < seedAmount)
            {
                m_targetFarmSeedItemName = null;
                m_searchTimer = 0f;
                CurrentState = WorkerState.SearchingForFarmSeedChest;
                return;
            }

            // The request is recorded before sending, so an answer delivered while
            // RequestFarmPlant is still running already finds it pending.
            m_pendingFarmPlantSeedName = seedItemName;
            m_pendingFarmPlantSeedAmount = seedAmount;
            m_farmPlantRequestPending = true;
            m_farmPlantRequestTime = Time.time;
            Debug.Log("[Greydwarf Workers] " + name + " requesting server planting of '"
                + m_targetFarmPlantCrop.PlantPrefab.name + "' at " + m_targetFarmPlantPosition + ".");
            // The plant prefab is sent by name together with the chosen spot;
            // OnFarmPlantServerResult handles the answer when it is delivered.
            bool requested = GreydwarfWorkersPlugin.RequestFarmPlant(this, m_targetFarmPlantCrop.PlantPrefab.name, m_targetFarmPlantPosition);
            if (!requested)
            {
                Debug.LogWarning("[Greydwarf Workers] " + name + " could not send its server planting request.");
                // A send failure is handled as a rejection, so the candidate is skipped rather
                // than retried.
                OnFarmPlantServerResult(false);
            }
        }

        /// <summary>
        /// Handles the answer to the pending planting request. Calls from a non-owner or with
        /// nothing pending are ignored, so duplicate, late or timed-out answers do nothing. On
        /// success the seeds recorded at send time are removed, and the candidate index then
        /// advances if the worker is still planting.
        /// </summary>
        public void OnFarmPlantServerResult(bool success)
        {
            // The pending flag is what ties an answer to a request; clearing it below makes any
            // second answer a no-op.
            if (!IsNetworkOwner || !m_farmPlantRequestPending)
            {
                return;
            }

            m_farmPlantRequestPending = false;
            string seedItemName = m_pendingFarmPlantSeedName;
            int seedAmount = m_pendingFarmPlantSeedAmount;
            m_pendingFarmPlantSeedName = null;
            m_pendingFarmPlantSeedAmount = 0;

            if (success)
            {
                // Seeds are removed before the state check, so a success that arrives after the
                // worker has left PlantingFarmCrop still pays its seeds while the candidate index
                // stays where it was.
                if (m_inventory == null || string.IsNullOrEmpty(seedItemName) || !m_inventory.RemoveItem(seedItemName, seedAmount))
                {
                    Debug.LogError("[Greydwarf Workers] Server confirmed a plant, but " + name + " could not remove the corresponding seeds.");
                    if (CurrentState == WorkerState.PlantingFarmCrop)
                    {
                        CurrentState = WorkerState.Inactive;
                    }
                    return;
                }
            }

            // A worker moved to another state while waiting ignores the answer beyond the seed
            // payment above.
            if (CurrentState != WorkerState.PlantingFarmCrop || m_targetFarmPlantCrop == null)
            {
                return;
            }

            if (success)
            {
                Debug.Log("[Greydwarf Workers] " + name + " confirmed server planting at " + m_targetFarmPlantPosition + ".");
                // Same continuation as direct planting: the next spot, or a seed fetch when too
                // few seeds remain.
                m_farmPlantCandidateIndex++;
                string remainingSeedItemName;
                if (!TryGetFarmSeedItemName(out remainingSeedItemName))
                {
                    CurrentState = WorkerState.Inactive;
                }
                else if (m_inventory.GetAmount(remainingSeedItemName) < m_targetFarmPlantCrop.PlantItemAmount)
                {
                    m_targetFarmSeedItemName = null;
                    CurrentState = WorkerState.SearchingForFarmSeedChest;
                    m_searchTimer = 0f;
                }
                else
                {
                    CurrentState = WorkerState.SearchingForFarmPlantPosition;
                }
            }
            else
            {
                Debug.Log("[Greydwarf Workers] Server rejected planting candidate at " + m_targetFarmPlantPosition + ".");
                m_farmPlantCandidateIndex++;
                if (m_farmPlantCandidateIndex >= m_farmPlantCandidatePositions.Count)
                {
                    Debug.LogWarning("[Greydwarf Workers] " + name + " could not find a valid planting position.");
                    CurrentState = WorkerState.WaitingForFarmPlant;
                }
                else
                {
                    CurrentState = WorkerState.SearchingForFarmPlantPosition;
                }
            }
        }

        /// <summary>
        /// Ends a planting job one owner update after a failure path chose this state.
        /// </summary>
        private void UpdateWaitingForFarmPlant()
        {
            CurrentState = WorkerState.Inactive;
        }

        /// <summary>
        /// Resolves the crop's PlantItemName through ObjectDB to the seed's shared name; returns
        /// false when the crop, the database, the prefab or its item data is missing.
        /// </summary>
        private bool TryGetFarmSeedItemName(out string seedItemName)
        {
            seedItemName = null;
            if (m_targetFarmPlantCrop == null || ObjectDB.instance == null)
            {
                return false;
            }

            GameObject itemPrefab = ObjectDB.instance.GetItemPrefab(m_targetFarmPlantCrop.PlantItemName);
            if (itemPrefab == null)
            {
                return false;
            }

            ItemDrop itemDrop = itemPrefab.GetComponent<ItemDrop>();
            if (itemDrop == null || itemDrop.m_itemData == null || itemDrop.m_itemData.m_shared == null)
            {
                return false;
            }

            seedItemName = itemDrop.m_itemData.m_shared.m_name;
            return !string.IsNullOrEmpty(seedItemName);
        }

        /// <summary>
        /// Nearest chest not in use that holds itemName within FarmSeedChestSearchRange, a range
        /// separate from the general chest range.
        /// </summary>
        private void FindNearestFarmSeedChest(string itemName)
        {
            m_targetFarmSeedChest = null;

            if (string.IsNullOrEmpty(itemName))
            {
                return;
            }

            Container nearestChest = null;
            float nearestDistance = float.MaxValue;

            Container[] containers = GetContainerCache();

            foreach (Container container in containers)
            {
                if (container == null || !container.gameObject.activeInHierarchy)
                {
                    continue;
                }

                if (container.IsInUse())
                {
                    continue;
                }

                float distance = Vector3.Distance(transform.position, container.transform.position);
                if (distance > FarmSeedChestSearchRange)
                {
                    continue;
                }

                var inventory = container.GetInventory();
                if (inventory == null)
                {
                    continue;
                }

                if (!inventory.ContainsItemByName(itemName))
                {
                    continue;
                }

                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearestChest = container;
                }
            }

            m_targetFarmSeedChest = nearestChest;
        }

        /// <summary>
        /// No timer gates this search. Carried seeds send the worker straight to the field;
        /// otherwise the nearest seed chest is targeted, and if none is found the worker waits
        /// FarmSeedChestSearchInterval.
        /// </summary>
        private void UpdateSearchingForFarmSeedChest()
        {
            if (m_targetFarmPlantCrop == null || m_inventory == null)
            {
                CurrentState = WorkerState.Inactive;
                return;
            }

            // The last seeds went into the last candidate spot, so the job is finished.
            if (m_farmPlantCandidateIndex >= m_farmPlantCandidatePositions.Count)
            {
                CurrentState = WorkerState.Inactive;
                return;
            }

            string seedItemName;
            if (!TryGetFarmSeedItemName(out seedItemName))
            {
                CurrentState = WorkerState.Inactive;
                return;
            }

            m_targetFarmSeedItemName = seedItemName;
            if (m_inventory.GetAmount(seedItemName) >= m_targetFarmPlantCrop.PlantItemAmount)
            {
                // Seeds already in inventory: go straight to the planting field.
                CurrentState = WorkerState.MovingToFarmPlantField;
                return;
            }

            // Seed chests are matched by the seed's shared name.
            FindNearestFarmSeedChest(seedItemName);
            if (m_targetFarmSeedChest != null)
            {
                CurrentState = WorkerState.MovingToFarmSeedChest;
                return;
            }

            Debug.LogWarning(
                "[Greydwarf Workers] " + name + " could not find a seed chest within "
                + FarmSeedChestSearchRange + "m. Waiting before retrying.");
            m_searchTimer = 0f;
            CurrentState = WorkerState.WaitingForFarmSeedChest;
        }

        /// <summary>
        /// Checks the inventory every frame, so seeds handed over meanwhile resume planting at
        /// once; otherwise the search runs again after FarmSeedChestSearchInterval.
        /// </summary>
        private void UpdateWaitingForFarmSeedChest()
        {
            if (m_targetFarmPlantCrop == null || m_inventory == null)
            {
                CurrentState = WorkerState.Inactive;
                return;
            }

            string seedItemName;
            if (!TryGetFarmSeedItemName(out seedItemName))
            {
                CurrentState = WorkerState.Inactive;
                return;
            }

            m_targetFarmSeedItemName = seedItemName;
            if (m_inventory.GetAmount(seedItemName) >= m_targetFarmPlantCrop.PlantItemAmount)
            {
                m_searchTimer = 0f;
                CurrentState = WorkerState.MovingToFarmPlantField;
                return;
            }

            m_searchTimer += Time.deltaTime;
            if (m_searchTimer < FarmSeedChestSearchInterval)
            {
                return;
            }

            m_searchTimer = 0f;
            CurrentState = WorkerState.SearchingForFarmSeedChest;
        }

        /// <summary>
        /// Walks to the seed chest; enough seeds for one plant mean the chest is skipped.
        /// </summary>
        private void UpdateMovingToFarmSeedChest()
        {
            if (m_targetFarmSeedChest == null || m_inventory == null || string.IsNullOrEmpty(m_targetFarmSeedItemName))
            {
                m_searchTimer = 0f;
                CurrentState = WorkerState.SearchingForFarmSeedChest;
                return;
            }

            if (m_inventory.GetAmount(m_targetFarmSeedItemName) >= m_targetFarmPlantCrop.PlantItemAmount)
            {
                m_targetFarmSeedChest = null;
                CurrentState = WorkerState.MovingToFarmPlantField;
                return;
            }

            if (!m_targetFarmSeedChest.gameObject.activeInHierarchy || m_targetFarmSeedChest.IsInUse())
            {
                m_targetFarmSeedChest = null;
                m_searchTimer = 0f;
                CurrentState = WorkerState.SearchingForFarmSeedChest;
                return;
            }

            bool arrived = WorkerMovement.MoveTo(m_monsterAI, Time.deltaTime, m_targetFarmSeedChest.transform.position, ResourceCollectRange);
            if (!arrived)
            {
                return;
            }

            CurrentState = WorkerState.RetrievingFarmSeeds;
        }

        /// <summary>
        /// Takes as many seeds as fit, with the same fill-then-remove rollback as the other
        /// retrievals, then walks back to the field.
        /// </summary>
        private void UpdateRetrievingFarmSeeds()
        {
            if (m_targetFarmSeedChest == null || m_inventory == null || string.IsNullOrEmpty(m_targetFarmSeedItemName))
            {
                m_searchTimer = 0f;
                CurrentState = WorkerState.SearchingForFarmSeedChest;
                return;
            }

            ZNetView chestNview = m_targetFarmSeedChest.GetComponent<ZNetView>();
            if (chestNview == null || !chestNview.IsValid())
            {
                m_targetFarmSeedChest = null;
                m_searchTimer = 0f;
                CurrentState = WorkerState.SearchingForFarmSeedChest;
                return;
            }

            if (!chestNview.IsOwner())
            {
                WorkerWorldOwnership.Request(this, chestNview, WorkerWorldObjectType.Container);
                return;
            }

            Inventory chestInventory = m_targetFarmSeedChest.GetInventory();
            if (chestInventory == null)
            {
                m_targetFarmSeedChest = null;
                m_searchTimer = 0f;
                CurrentState = WorkerState.SearchingForFarmSeedChest;
                return;
            }

            ItemDrop.ItemData seedItem = chestInventory.GetItem(m_targetFarmSeedItemName, -1, false);
            if (seedItem == null || seedItem.m_stack <= 0)
            {
                m_targetFarmSeedChest = null;
                m_searchTimer = 0f;
                CurrentState = WorkerState.SearchingForFarmSeedChest;
                return;
            }

            int amountInInventory = m_inventory.GetAmount(m_targetFarmSeedItemName);
            int maxInventory = m_inventory.GetCapacity(m_targetFarmSeedItemName);
            int freeSpace = maxInventory - amountInInventory;

            if (freeSpace <= 0)
            {
                // Already holding as many seeds as possible: straight to the field.
                m_targetFarmSeedChest = null;
                CurrentState = WorkerState.MovingToFarmPlantField;
                return;
            }

            // Example: capacity 50 holding 5 seeds, with a chest stack of 20, takes min(45, 20) =
            // 20.
            int toTake = Mathf.Min(freeSpace, seedItem.m_stack);

            if (!m_inventory.AddItem(m_targetFarmSeedItemName, toTake))
            {
                m_targetFarmSeedChest = null;
                m_searchTimer = 0f;
                CurrentState = WorkerState.SearchingForFarmSeedChest;
                return;
            }

            if (!chestInventory.RemoveItem(seedItem, toTake))
            {
                m_inventory.RemoveItem(m_targetFarmSeedItemName, toTake);
                m_targetFarmSeedChest = null;
                m_searchTimer = 0f;
                CurrentState = WorkerState.SearchingForFarmSeedChest;
                return;
            }

            m_targetFarmSeedChest = null;
            m_searchTimer = 0f;
            CurrentState = WorkerState.MovingToFarmPlantField;
        }

        /// <summary>
        /// Walks back to the stored field position before the next candidate; when no position is
        /// stored, each axis defaults to the worker's own coordinate.
        /// </summary>
        private void UpdateMovingToFarmPlantField()
        {
            Vector3 fieldPosition = GetFarmFieldPosition();
            bool arrived = WorkerMovement.MoveTo(m_monsterAI, Time.deltaTime, fieldPosition, ResourceCollectRange);
            if (!arrived)
            {
                return;
            }

            m_searchTimer = 0f;
            CurrentState = WorkerState.SearchingForFarmPlantPosition;
        }

        /// <summary>
        /// Maps the stored gather type to the shared item name that drops, inventories and chests
        /// are matched by, plus a display label. A new definition is built on every call.
        /// </summary>
        public GatherResourceDefinition GetCurrentResourceDefinition()
        {
            switch (CurrentGatherResource)
            {
                case GatherResourceType.Wood:
                    return new GatherResourceDefinition(GatherResourceType.Wood, "$item_wood", "wood");
                case GatherResourceType.Stone:
                    return new GatherResourceDefinition(GatherResourceType.Stone, "$item_stone", "stone");
                case GatherResourceType.Coal:
                    return new GatherResourceDefinition(GatherResourceType.Coal, "$item_coal", "coal");
                case GatherResourceType.Iron:
                    return new GatherResourceDefinition(GatherResourceType.Iron, "$item_iron", "iron");
                case GatherResourceType.FineWood:
                    return new GatherResourceDefinition(GatherResourceType.FineWood, "$item_finewood", "fine wood");
                case GatherResourceType.CoreWood:
                    return new GatherResourceDefinition(GatherResourceType.CoreWood, "$item_roundlog", "core wood");
                case GatherResourceType.Copper:
                    return new GatherResourceDefinition(GatherResourceType.Copper, "$item_copper", "copper");
                case GatherResourceType.Tin:
                    return new GatherResourceDefinition(GatherResourceType.Tin, "$item_tin", "tin");
                case GatherResourceType.Silver:
                    return new GatherResourceDefinition(GatherResourceType.Silver, "$item_silver", "silver");
                case GatherResourceType.BlackMetal:
                    return new GatherResourceDefinition(GatherResourceType.BlackMetal, "$item_blackmetal", "black metal");
                case GatherResourceType.Bronze:
                    return new GatherResourceDefinition(GatherResourceType.Bronze, "$item_bronze", "bronze");
                case GatherResourceType.Flametal:
                    return new GatherResourceDefinition(GatherResourceType.Flametal, "$item_flametal", "flametal");
                case GatherResourceType.Bloodgold:
                    return new GatherResourceDefinition(GatherResourceType.Bloodgold, "$item_gold", "bloodgold");
                case GatherResourceType.YggdrasilWood:
                    return new GatherResourceDefinition(GatherResourceType.YggdrasilWood, "$item_yggdrasilwood", "yggdrasil wood");
                case GatherResourceType.Ashwood:
                    return new GatherResourceDefinition(GatherResourceType.Ashwood, "$item_blackwood", "ashwood");
                case GatherResourceType.Timberwood:
                    return new GatherResourceDefinition(GatherResourceType.Timberwood, "$item_frostwood", "timberwood");
                // Any stored value outside the listed cases falls back to wood.
                default:
                    return new GatherResourceDefinition(GatherResourceType.Wood, "$item_wood", "wood");
            }
        }

        // Local state cache (for when ZNetView not available)
        private WorkerState m_localState = WorkerState.Inactive;
        /// <summary>
        /// Local fallbacks for the ZDO-backed properties; only the owner's setters update them.
        /// </summary>
        private GatherResourceType m_localGatherResource = GatherResourceType.Wood;
        /// <summary>
        /// Default crop index, clamped by the getter just like stored values.
        /// </summary>
        private int m_localFarmCropIndex = 0;

        /// <summary>
        /// Reused by TryGetKilnMaterialInInventory, which clears and refills this same list on each
        /// call.
        /// </summary>
        private readonly List<string> m_kilnInputItemNames = new List<string>();
        /// <summary>
        /// Handed to FarmHarvester.TryFindNearestCrop on each crop search; this class never reads
        /// or clears it itself.
        /// </summary>
        private readonly List<Pickable> m_farmHarvestableCrops = new List<Pickable>();
        /// <summary>
        /// Candidate spots from StartPlanting, used in order through m_farmPlantCandidateIndex and
        /// cleared by SetState(Inactive); kept only in memory and lost when the worker is loaded
        /// again.
        /// </summary>
        private readonly List<Vector3> m_farmPlantCandidatePositions = new List<Vector3>();
        /// <summary>
        /// Next candidate to try; reaching the list's Count ends the job.
        /// </summary>
        private int m_farmPlantCandidateIndex = 0;
        /// <summary>
        /// True from sending a planting request until its answer is handled or it times out.
        /// </summary>
        private bool m_farmPlantRequestPending = false;
        /// <summary>
        /// Time.time of the last send, compared against FarmPlantRequestTimeout both in
        /// StartPlanting and while waiting.
        /// </summary>
        private float m_farmPlantRequestTime = 0f;
        /// <summary>
        /// Seeds per plant, recorded together with m_pendingFarmPlantSeedName at send time.
        /// </summary>
        private int m_pendingFarmPlantSeedAmount = 0;

        // Reusable result array for non-allocating physics queries
        private Collider[] m_resourceSearchResults = new Collider[128];

        /// <summary>
        /// Shared by all workers and returned directly by GetSmelterOreItemNames.
        /// </summary>
        private static readonly List<string> s_smelterOreItemNames = new List<string>();
        /// <summary>
        /// False until the first build, so the first call always scans.
        /// </summary>
        private static bool s_smelterOreItemNamesInitialized = false;
        private static float s_smelterOreItemNamesNextRefreshTime = 0f;
        /// <summary>
        /// Zero together with a null array makes the first call to each cache getter scan the
        /// scene.
        /// </summary>
        private static float s_containerCacheNextRefreshTime = 0f;
        private static float s_smelterCacheNextRefreshTime = 0f;
        private static float s_fireplaceCacheNextRefreshTime = 0f;
    }
}
