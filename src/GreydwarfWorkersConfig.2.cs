/*
 * Holds the mod's settings as BepInEx config entries, plus a parallel set of values received from
 * a server that override them. Initialize binds every entry and must run before anything else
 * reads them. SerializeServerConfig turns the local values into one '|'-separated string.
 * ApplyServerConfig parses such a string into the private server fields and raises a flag. Each
 * Effective accessor then returns the server value while that flag is set and the local value
 * otherwise, until ResetServerConfig clears the flag.
 */
using System;
using System.Globalization;
using BepInEx.Configuration;

namespace GreydwarfWorkers
{
    /// <summary>
    /// All state is static, so every caller in the process reads and changes the same single set of
    /// local entries, server values and flag.
    /// </summary>
    public static class GreydwarfWorkersConfig
    {
        // --- Client-side (locally bound) configs ---
        public static ConfigEntry<float> TamingSpeedMultiplier = null!;
        /// <summary>
        /// Each entry is null until Initialize assigns it. The null! only silences nullable
        /// warnings, so reading .Value, an Effective accessor or SerializeServerConfig before
        /// Initialize throws NullReferenceException.
        /// </summary>
        public static ConfigEntry<float> FedDuration = null!;
        /// <summary>
        /// The only bool setting. It is declared third here but travels at index 17 in the
        /// serialized layout, because the layout order is fixed by position and not by declaration
        /// order.
        /// </summary>
        public static ConfigEntry<bool> EnableFulingTaming = null!;
        public static ConfigEntry<float> ChestSearchRange = null!;
        public static ConfigEntry<float> ChestSearchInterval = null!;
        public static ConfigEntry<float> ResourceSearchRange = null!;
        public static ConfigEntry<float> ResourceSearchInterval = null!;
        public static ConfigEntry<float> ResourceCollectRange = null!;
        public static ConfigEntry<float> SmelterWaitInterval = null!;
        public static ConfigEntry<float> OreSmelterWaitInterval = null!;
        public static ConfigEntry<float> FireplaceWaitInterval = null!;
        public static ConfigEntry<float> KilnWaitInterval = null!;
        public static ConfigEntry<float> RepairWaitInterval = null!;
        public static ConfigEntry<float> FarmHarvestDropSearchRange = null!;
        public static ConfigEntry<float> FarmSeedChestSearchRange = null!;
        public static ConfigEntry<float> FarmSeedChestSearchInterval = null!;
        public static ConfigEntry<float> FarmPlantSearchSpacing = null!;
        /// <summary>
        /// The capacities are ints and are read back with int.Parse. A received field such as
        /// "20.5" throws FormatException instead of being rounded.
        /// </summary>
        public static ConfigEntry<int> DefaultResourceCapacity = null!;
        public static ConfigEntry<int> WoodCapacity = null!;
        public static ConfigEntry<int> StoneCapacity = null!;
        public static ConfigEntry<int> CoalCapacity = null!;
        public static ConfigEntry<int> IngotCapacity = null!;

        // --- Server config overrides ---
        private static bool s_serverConfigApplied;
        /// <summary>
        /// These hold zero or false until ApplyServerConfig fills them. That is harmless because
        /// the Effective accessors read them only after s_serverConfigApplied is true.
        /// </summary>
        private static float s_serverTamingSpeedMultiplier;
        private static float s_serverFedDuration;
        private static bool s_serverEnableFulingTaming;
        private static float s_serverChestSearchRange;
        private static float s_serverChestSearchInterval;
        private static float s_serverResourceSearchRange;
        private static float s_serverResourceSearchInterval;
        private static float s_serverResourceCollectRange;
        private static float s_serverSmelterWaitInterval;
        private static float s_serverOreSmelterWaitInterval;
        private static float s_serverFireplaceWaitInterval;
        private static float s_serverKilnWaitInterval;
        private static float s_serverRepairWaitInterval;
        /// <summary>
        /// The four farm fields may hold copies of the local values rather than received ones, when
        /// the sender's layout has fewer than 22 fields.
        /// </summary>
        private static float s_serverFarmHarvestDropSearchRange;
        private static float s_serverFarmSeedChestSearchRange;
        private static float s_serverFarmSeedChestSearchInterval;
        private static float s_serverFarmPlantSearchSpacing;
        private static int s_serverDefaultResourceCapacity;
        private static int s_serverWoodCapacity;
        private static int s_serverStoneCapacity;
        private static int s_serverCoalCapacity;
        private static int s_serverIngotCapacity;

        /// <summary>
        /// Read-only view of the flag, so callers can tell whether the Effective values come from
        /// the server or from local config.
        /// </summary>
        public static bool ServerConfigApplied => s_serverConfigApplied;

        // --- Effective accessors: return server-synced value when connected, local value otherwise ---
        public static float EffectiveTamingSpeedMultiplier => s_serverConfigApplied ? s_serverTamingSpeedMultiplier : TamingSpeedMultiplier.Value;
        /// <summary>
        /// Example: with local FedDuration 600 and a received value of 300, this returns 300 after
        /// ApplyServerConfig and 600 again after ResetServerConfig.
        /// </summary>
        public static float EffectiveFedDuration => s_serverConfigApplied ? s_serverFedDuration : FedDuration.Value;
        public static bool EffectiveEnableFulingTaming => s_serverConfigApplied ? s_serverEnableFulingTaming : EnableFulingTaming.Value;
        public static float EffectiveChestSearchRange => s_serverConfigApplied ? s_serverChestSearchRange : ChestSearchRange.Value;
        public static float EffectiveChestSearchInterval => s_serverConfigApplied ? s_serverChestSearchInterval : ChestSearchInterval.Value;
        public static float EffectiveResourceSearchRange => s_serverConfigApplied ? s_serverResourceSearchRange : ResourceSearchRange.Value;
        public static float EffectiveResourceSearchInterval => s_serverConfigApplied ? s_serverResourceSearchInterval : ResourceSearchInterval.Value;
        public static float EffectiveResourceCollectRange => s_serverConfigApplied ? s_serverResourceCollectRange : ResourceCollectRange.Value;
        public static float EffectiveSmelterWaitInterval => s_serverConfigApplied ? s_serverSmelterWaitInterval : SmelterWaitInterval.Value;
        public static float EffectiveOreSmelterWaitInterval => s_serverConfigApplied ? s_serverOreSmelterWaitInterval : OreSmelterWaitInterval.Value;
        public static float EffectiveFireplaceWaitInterval => s_serverConfigApplied ? s_serverFireplaceWaitInterval : FireplaceWaitInterval.Value;
        public static float EffectiveKilnWaitInterval => s_serverConfigApplied ? s_serverKilnWaitInterval : KilnWaitInterval.Value;
        public static float EffectiveRepairWaitInterval => s_serverConfigApplied ? s_serverRepairWaitInterval : RepairWaitInterval.Value;
        public static float EffectiveFarmHarvestDropSearchRange => s_serverConfigApplied ? s_serverFarmHarvestDropSearchRange : FarmHarvestDropSearchRange.Value;
        public static float EffectiveFarmSeedChestSearchRange => s_serverConfigApplied ? s_serverFarmSeedChestSearchRange : FarmSeedChestSearchRange.Value;
        public static float EffectiveFarmSeedChestSearchInterval => s_serverConfigApplied ? s_serverFarmSeedChestSearchInterval : FarmSeedChestSearchInterval.Value;
        public static float EffectiveFarmPlantSearchSpacing => s_serverConfigApplied ? s_serverFarmPlantSearchSpacing : FarmPlantSearchSpacing.Value;
        public static int EffectiveDefaultResourceCapacity => s_serverConfigApplied ? s_serverDefaultResourceCapacity : DefaultResourceCapacity.Value;
        public static int EffectiveWoodCapacity => s_serverConfigApplied ? s_serverWoodCapacity : WoodCapacity.Value;
        public static int EffectiveStoneCapacity => s_serverConfigApplied ? s_serverStoneCapacity : StoneCapacity.Value;
        public static int EffectiveCoalCapacity => s_serverConfigApplied ? s_serverCoalCapacity : CoalCapacity.Value;
        public static int EffectiveIngotCapacity => s_serverConfigApplied ? s_serverIngotCapacity : IngotCapacity.Value;

        /// <summary>
        /// Joins the local values with '|' in a fixed order, which ApplyServerConfig reads by
        /// position. New fields must be appended at the end. Inserting or reordering fields breaks
        /// parsing of every existing layout. Invariant culture writes 2.5 as "2.5" on every
        /// machine, which is what the invariant parse in ApplyServerConfig expects.
        /// </summary>
        public static string SerializeServerConfig()
        {
            // Server-configurable values only: 22 total fields in fixed order
            // [0]  TamingSpeedMultiplier
            // [1]  FedDuration
            // [2]  ChestSearchRange
            // [3]  ChestSearchInterval
            // [4]  ResourceSearchRange
            // [5]  ResourceSearchInterval
            // [6]  ResourceCollectRange
            // [7]  SmelterWaitInterval
            // [8]  OreSmelterWaitInterval
            // [9]  FireplaceWaitInterval
            // [10] KilnWaitInterval
            // [11] RepairWaitInterval
            // [12] DefaultResourceCapacity
            // [13] WoodCapacity
            // [14] StoneCapacity
            // [15] CoalCapacity
            // [16] IngotCapacity
            // [17] EnableFulingTaming
            // [18] FarmHarvestDropSearchRange
            // [19] FarmSeedChestSearchRange
            // [20] FarmSeedChestSearchInterval
            // [21] FarmPlantSearchSpacing
            return string.Join("|", Array.ConvertAll(new object[]
            {
                TamingSpeedMultiplier.Value,
                FedDuration.Value,
                ChestSearchRange.Value,
                ChestSearchInterval.Value,
                ResourceSearchRange.Value,
                ResourceSearchInterval.Value,
                ResourceCollectRange.Value,
                SmelterWaitInterval.Value,
                OreSmelterWaitInterval.Value,
                FireplaceWaitInterval.Value,
                KilnWaitInterval.Value,
                RepairWaitInterval.Value,
                DefaultResourceCapacity.Value,
                WoodCapacity.Value,
                StoneCapacity.Value,
                CoalCapacity.Value,
                IngotCapacity.Value,
                EnableFulingTaming.Value,
                FarmHarvestDropSearchRange.Value,
                FarmSeedChestSearchRange.Value,
                FarmSeedChestSearchInterval.Value,
                FarmPlantSearchSpacing.Value
            }, value => Convert.ToString(value, CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Accepts three layouts, all read by position. With 17 parts it reads only the twelve
        /// floats and five int capacities. With 18 parts it adds the Fuling bool. With 22 parts it
        /// adds the four farm floats. Any other count returns with nothing changed, including the
        /// flag and earlier server values. A field that fails to parse throws partway through. The
        /// fields assigned before the throw keep their new values and the flag keeps its previous
        /// state.
        /// </summary>
        public static void ApplyServerConfig(string data)
        {
            // An empty string splits into one part, which hits the length check and returns. Null
            // data throws before any field is touched.
            string[] parts = data.Split('|');
            // Example: "1|600|...|10" with 17 parts is read. A string with 20 parts matches none
            // of the three layouts and is ignored.
            if (parts.Length != 17 && parts.Length != 18 && parts.Length != 22) return;

            // Running cursor, so each parse consumes the next position in the same order
            // SerializeServerConfig writes. The optional bool must be read before the farm fields
            // for indexes 17 to 21 to line up.
            int i = 0;
            // Invariant culture matches the serializer, so "2.5" parses as 2.5 even on a machine
            // whose culture uses a comma as the decimal separator.
            s_serverTamingSpeedMultiplier = float.Parse(parts[i++], CultureInfo.InvariantCulture);
            s_serverFedDuration           = float.Parse(parts[i++], CultureInfo.InvariantCulture);
            s_serverChestSearchRange      = float.Parse(parts[i++], CultureInfo.InvariantCulture);
            s_serverChestSearchInterval   = float.Parse(parts[i++], CultureInfo.InvariantCulture);
            s_serverResourceSearchRange   = float.Parse(parts[i++], CultureInfo.InvariantCulture);
            s_serverResourceSearchInterval = float.Parse(parts[i++], CultureInfo.InvariantCulture);
            s_serverResourceCollectRange  = float.Parse(parts[i++], CultureInfo.InvariantCulture);
            s_serverSmelterWaitInterval   = float.Parse(parts[i++], CultureInfo.InvariantCulture);
            s_serverOreSmelterWaitInterval = float.Parse(parts[i++], CultureInfo.InvariantCulture);
            s_serverFireplaceWaitInterval = float.Parse(parts[i++], CultureInfo.InvariantCulture);
            s_serverKilnWaitInterval      = float.Parse(parts[i++], CultureInfo.InvariantCulture);
            s_serverRepairWaitInterval    = float.Parse(parts[i++], CultureInfo.InvariantCulture);
            // Positions 12 to 16 are the int capacities. They are parsed as integers, so they must
            // arrive without a decimal point.
            s_serverDefaultResourceCapacity = int.Parse(parts[i++], CultureInfo.InvariantCulture);
            s_serverWoodCapacity          = int.Parse(parts[i++], CultureInfo.InvariantCulture);
            s_serverStoneCapacity         = int.Parse(parts[i++], CultureInfo.InvariantCulture);
            s_serverCoalCapacity          = int.Parse(parts[i++], CultureInfo.InvariantCulture);
            s_serverIngotCapacity         = int.Parse(parts[i++], CultureInfo.InvariantCulture);
            // The 17-part layout carries no Fuling field. It falls back to true, the same as the
            // local default bound in Initialize, not to the local setting.
            if (parts.Length >= 18)
                s_serverEnableFulingTaming = bool.Parse(parts[i++]);
            else
                s_serverEnableFulingTaming = true;
            // Only the full 22-part layout carries farm values. The 17 and 18 part layouts take
            // the else branch.
            if (parts.Length == 22)
            {
                s_serverFarmHarvestDropSearchRange  = float.Parse(parts[i++], CultureInfo.InvariantCulture);
                s_serverFarmSeedChestSearchRange    = float.Parse(parts[i++], CultureInfo.InvariantCulture);
                s_serverFarmSeedChestSearchInterval = float.Parse(parts[i++], CultureInfo.InvariantCulture);
                s_serverFarmPlantSearchSpacing      = float.Parse(parts[i++], CultureInfo.InvariantCulture);
            }
            else
            {
                // These are snapshots of the local farm entries taken at apply time. While the
                // flag stays set, the farm Effective accessors return these copies, so later local
                // edits have no effect until the next ApplyServerConfig or ResetServerConfig.
                s_serverFarmHarvestDropSearchRange  = FarmHarvestDropSearchRange.Value;
                s_serverFarmSeedChestSearchRange    = FarmSeedChestSearchRange.Value;
                s_serverFarmSeedChestSearchInterval = FarmSeedChestSearchInterval.Value;
                s_serverFarmPlantSearchSpacing      = FarmPlantSearchSpacing.Value;
            }
            // Set only after every field has been assigned, so the accessors never switch to
            // server values when a parse has thrown.
            s_serverConfigApplied = true;
        }

        /// <summary>
        /// Only clears the flag. The stored server values stay in memory but are ignored, and the
        /// next successful ApplyServerConfig overwrites them all.
        /// </summary>
        public static void ResetServerConfig() { s_serverConfigApplied = false; }

        /// <summary>
        /// Each Bind registers a section and key in the given ConfigFile and returns its entry. The
        /// default shown is used when the file has no value for that key. This must run once before
        /// any other member reads the entries.
        /// </summary>
        public static void Initialize(ConfigFile config)
        {
            // Example from the description: 2.0 halves taming time and 0.5 doubles it, relative to
            // 1.0.
            TamingSpeedMultiplier = config.Bind(
                "Taming", "TamingSpeedMultiplier", 1f,
                "Taming speed multiplier. 1.0 = normal speed, 2.0 = twice as fast, 0.5 = half speed.");

            // Given in seconds, so the default of 600 is ten minutes of being fed.
            FedDuration = config.Bind(
                "Taming", "FedDuration", 600f,
                "Duration in seconds that a fed worker remains fed.");

            EnableFulingTaming = config.Bind(
                "Taming", "EnableFulingTaming", true,
                "Whether Fulings can be tamed and used as workers.");

            // Shared by chest and world-workstation searches. It is separate from
            // FarmSeedChestSearchRange, which farming workers use instead.
            ChestSearchRange = config.Bind(
                "Worker", "ChestSearchRange", 30f,
                "Maximum distance in meters at which workers search for chests and world workstations.");

            ChestSearchInterval = config.Bind(
                "Worker", "ChestSearchInterval", 5f,
                "Interval in seconds between searches for chests and world workstations.");

            ResourceSearchRange = config.Bind(
                "Worker", "ResourceSearchRange", 20f,
                "Maximum distance in meters at which workers search for dropped resources.");

            ResourceSearchInterval = config.Bind(
                "Worker", "ResourceSearchInterval", 2f,
                "Interval in seconds between searches for dropped resources.");

            // Much smaller than the search ranges. A worker must come within this distance of a
            // target before it can collect or interact, whereas a search only finds the target.
            ResourceCollectRange = config.Bind(
                "Worker", "ResourceCollectRange", 2.5f,
                "Distance in meters at which a worker can collect or interact with a target.");

            SmelterWaitInterval = config.Bind(
                "Worker", "SmelterWaitInterval", 15f,
                "How long a worker waits before retrying a full or unavailable smelter.");

            OreSmelterWaitInterval = config.Bind(
                "Worker", "OreSmelterWaitInterval", 30f,
                "How long a worker waits before retrying an unavailable ore smelter.");

            FireplaceWaitInterval = config.Bind(
                "Worker", "FireplaceWaitInterval", 30f,
                "How long a worker waits before searching for a lightsource that needs fuel again.");

            KilnWaitInterval = config.Bind(
                "Worker", "KilnWaitInterval", 15f,
                "How long a worker waits before retrying a full charcoal kiln.");

            RepairWaitInterval = config.Bind(
                "Worker", "RepairWaitInterval", 15f,
                "How long a worker waits before searching for damaged structures again.");

            // Fallback cap for any resource that has no dedicated capacity entry below.
            DefaultResourceCapacity = config.Bind(
                "Inventory", "DefaultResourceCapacity", 20,
                "Maximum amount of a resource a worker can carry when no special capacity is configured.");

            WoodCapacity = config.Bind(
                "Inventory", "WoodCapacity", 20,
                "Maximum amount of wood a worker can carry.");

            StoneCapacity = config.Bind(
                "Inventory", "StoneCapacity", 20,
                "Maximum amount of stone a worker can carry.");

            CoalCapacity = config.Bind(
                "Inventory", "CoalCapacity", 20,
                "Maximum amount of coal a worker can carry.");

            // The only capacity whose default differs from the others, at 10 instead of 20.
            IngotCapacity = config.Bind(
                "Inventory", "IngotCapacity", 10,
                "Maximum amount of ingots a worker can carry.");

            // First of the four farming entries. These sit at the end of the serialized layout, so
            // servers that send only 17 or 18 fields leave them at local values.
            FarmHarvestDropSearchRange = config.Bind(
                "Farming", "FarmHarvestDropSearchRange", 10f,
                "Maximum distance in meters at which a worker searches for items dropped by harvesting.");

            FarmSeedChestSearchRange = config.Bind(
                "Farming", "FarmSeedChestSearchRange", 30f,
                "Maximum distance in meters at which a planting worker searches for a chest containing the required seeds.");

            FarmSeedChestSearchInterval = config.Bind(
                "Farming", "FarmSeedChestSearchInterval", 60f,
                "How often in seconds a planting worker retries searching for a chest containing the required seeds.");

            // Step between candidate points in a field scan. Example: over a 10 m row, a spacing
            // of 1 checks about 10 points and a spacing of 0.5 about 20.
            FarmPlantSearchSpacing = config.Bind(
                "Farming", "FarmPlantSearchSpacing", 1f,
                "Distance in meters between candidate positions when scanning a field for planting locations. Lower values find positions more precisely but increase scan cost.");
        }
    }
}
