/*
 * Binds the mod's BepInEx settings for taming, worker search and wait timing, and carry
 * capacities, and lets a server-sent snapshot override them. Initialize must run before any
 * Effective property or SerializeServerConfig is read, because both read the bound ConfigEntry
 * fields. SerializeServerConfig turns the local values into a pipe-delimited string.
 * ApplyServerConfig parses such a string into the private server fields and raises the applied
 * flag, which makes each Effective property return the server value. ResetServerConfig lowers the
 * flag, so reads fall back to local values.
 */
using System;
using System.Globalization;
using BepInEx.Configuration;

namespace GreydwarfWorkers
{
    public static class GreydwarfWorkersConfig
    {
        // Taming configuration
        public static ConfigEntry<float> TamingSpeedMultiplier;
        /// <summary>
        /// Raw local entries; gameplay reads should go through the matching Effective property so a
        /// server override is honoured.
        /// </summary>
        public static ConfigEntry<float> FedDuration;
        public static ConfigEntry<bool> EnableFulingTaming;

        // Worker configuration
        public static ConfigEntry<float> ChestSearchRange;
        public static ConfigEntry<float> ChestSearchInterval;
        public static ConfigEntry<float> ResourceSearchRange;
        public static ConfigEntry<float> ResourceSearchInterval;
        public static ConfigEntry<float> ResourceCollectRange;
        public static ConfigEntry<float> SmelterWaitInterval;
        public static ConfigEntry<float> OreSmelterWaitInterval;
        public static ConfigEntry<float> FireplaceWaitInterval;
        public static ConfigEntry<float> KilnWaitInterval;
        public static ConfigEntry<float> RepairWaitInterval;

        // Inventory configuration
        public static ConfigEntry<int> DefaultResourceCapacity;
        public static ConfigEntry<int> WoodCapacity;
        public static ConfigEntry<int> StoneCapacity;
        public static ConfigEntry<int> CoalCapacity;
        public static ConfigEntry<int> IronCapacity;

        // Server override values (received from the dedicated server).
        private static bool s_serverConfigApplied;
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
        private static int s_serverDefaultResourceCapacity;
        private static int s_serverWoodCapacity;
        private static int s_serverStoneCapacity;
        private static int s_serverCoalCapacity;
        private static int s_serverIronCapacity;

        public static bool ServerConfigApplied => s_serverConfigApplied;

        /// <summary>
        /// Each Effective property picks between the parsed server field and the local entry, based
        /// only on s_serverConfigApplied.
        /// </summary>
        public static float EffectiveTamingSpeedMultiplier => s_serverConfigApplied ? s_serverTamingSpeedMultiplier : TamingSpeedMultiplier.Value;
        public static float EffectiveFedDuration => s_serverConfigApplied ? s_serverFedDuration : FedDuration.Value;
        /// <summary>
        /// The Fuling toggle is declared third but travels last in the serialized string, because
        /// it is optional when parsing.
        /// </summary>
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

        public static int EffectiveDefaultResourceCapacity => s_serverConfigApplied ? s_serverDefaultResourceCapacity : DefaultResourceCapacity.Value;
        public static int EffectiveWoodCapacity => s_serverConfigApplied ? s_serverWoodCapacity : WoodCapacity.Value;
        public static int EffectiveStoneCapacity => s_serverConfigApplied ? s_serverStoneCapacity : StoneCapacity.Value;
        public static int EffectiveCoalCapacity => s_serverConfigApplied ? s_serverCoalCapacity : CoalCapacity.Value;
        public static int EffectiveIronCapacity => s_serverConfigApplied ? s_serverIronCapacity : IronCapacity.Value;

        /// <summary>
        /// Field order here must match the parse order in ApplyServerConfig exactly: twelve floats,
        /// then five ints, then the bool. With defaults the result is
        /// "1|30|30|5|20|2|2.5|15|30|30|15|15|20|20|20|20|10|True".
        /// </summary>
        public static string SerializeServerConfig()
        {
            // Invariant culture keeps 2.5f as "2.5" rather than "2,5" on comma-decimal locales, so
            // the peer's invariant parse reads the same number.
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
                IronCapacity.Value,
                EnableFulingTaming.Value
            }, value => Convert.ToString(value, CultureInfo.InvariantCulture)));
        }

        public static void ApplyServerConfig(string data)
        {
            // A null string throws here. An empty string yields one part and is rejected by the
            // length check below.
            string[] parts = data.Split('|');
            // Any count other than 17 or 18 returns silently and leaves the flag and the stored
            // server values as they were.
            if (parts.Length != 17 && parts.Length != 18)
            {
                return;
            }

            // The index walks parts in the same order the serializer wrote them, so it maps
            // position to field.
            int i = 0;
            // A malformed part throws FormatException mid-sequence, after earlier fields were
            // already overwritten, and the flag assignment at the end is not reached.
            s_serverTamingSpeedMultiplier = float.Parse(parts[i++], CultureInfo.InvariantCulture);
            s_serverFedDuration = float.Parse(parts[i++], CultureInfo.InvariantCulture);
            s_serverChestSearchRange = float.Parse(parts[i++], CultureInfo.InvariantCulture);
            s_serverChestSearchInterval = float.Parse(parts[i++], CultureInfo.InvariantCulture);
            s_serverResourceSearchRange = float.Parse(parts[i++], CultureInfo.InvariantCulture);
            s_serverResourceSearchInterval = float.Parse(parts[i++], CultureInfo.InvariantCulture);
            s_serverResourceCollectRange = float.Parse(parts[i++], CultureInfo.InvariantCulture);
            s_serverSmelterWaitInterval = float.Parse(parts[i++], CultureInfo.InvariantCulture);
            s_serverOreSmelterWaitInterval = float.Parse(parts[i++], CultureInfo.InvariantCulture);
            s_serverFireplaceWaitInterval = float.Parse(parts[i++], CultureInfo.InvariantCulture);
            s_serverKilnWaitInterval = float.Parse(parts[i++], CultureInfo.InvariantCulture);
            s_serverRepairWaitInterval = float.Parse(parts[i++], CultureInfo.InvariantCulture);
            // int.Parse uses integer number style, so a part such as "20.5" throws instead of
            // rounding.
            s_serverDefaultResourceCapacity = int.Parse(parts[i++], CultureInfo.InvariantCulture);
            s_serverWoodCapacity = int.Parse(parts[i++], CultureInfo.InvariantCulture);
            s_serverStoneCapacity = int.Parse(parts[i++], CultureInfo.InvariantCulture);
            s_serverCoalCapacity = int.Parse(parts[i++], CultureInfo.InvariantCulture);
            s_serverIronCapacity = int.Parse(parts[i++], CultureInfo.InvariantCulture);
            // Only an 18-part string carries the toggle. bool.Parse accepts "True" or "False"
            // case-insensitively, which matches what Convert.ToString writes for a bool.
            if (parts.Length == 18)
            {
                s_serverEnableFulingTaming = bool.Parse(parts[i++]);
            }
            else
            {
                // Old config format without the Fuling taming toggle — allow Fulings
                // for backwards compatibility.
                s_serverEnableFulingTaming = true;
            }
            // The flag is set only after every field has parsed, so a string that fails to parse
            // never switches the getters over.
            s_serverConfigApplied = true;
        }

        /// <summary>
        /// Only the flag is cleared. The stored server values stay in place unused until a later
        /// ApplyServerConfig overwrites them.
        /// </summary>
        public static void ResetServerConfig()
        {
            s_serverConfigApplied = false;
        }

        /// <summary>
        /// Each Bind registers a section, key, default and description, and returns an entry
        /// holding the value from the config file, or the default when the key is absent.
        /// </summary>
        public static void Initialize(ConfigFile config)
        {
            // A value of 1.0 is neutral per its description. How the multiplier scales taming
            // progress is decided by its callers.
            TamingSpeedMultiplier = config.Bind(
                "Taming",
                "TamingSpeedMultiplier",
                1.0f,
                "Taming speed multiplier. 1.0 = normal speed, 2.0 = twice as fast, 0.5 = half speed."
            );

            FedDuration = config.Bind(
                "Taming",
                "FedDuration",
                30.0f,
                "Duration in seconds that a fed worker remains fed."
            );

            // A local value of false can be superseded by a server sending true, or by an older
            // 17-part server string.
            EnableFulingTaming = config.Bind(
                "Taming",
                "EnableFulingTaming",
                true,
                "Whether Fulings can be tamed and used as workers."
            );

            // Chest range and interval also govern searches for world workstations, per the
            // description below.
            ChestSearchRange = config.Bind(
                "Worker",
                "ChestSearchRange",
                30.0f,
                "Maximum distance in meters at which workers search for chests and world workstations."
            );

            ChestSearchInterval = config.Bind(
                "Worker",
                "ChestSearchInterval",
                5.0f,
                "Interval in seconds between searches for chests and world workstations."
            );

            ResourceSearchRange = config.Bind(
                "Worker",
                "ResourceSearchRange",
                20.0f,
                "Maximum distance in meters at which workers search for dropped resources."
            );

            // The resource scan runs more often by default (2 s) than the chest scan (5 s).
            ResourceSearchInterval = config.Bind(
                "Worker",
                "ResourceSearchInterval",
                2.0f,
                "Interval in seconds between searches for dropped resources."
            );

            // Distance used both for picking up items and for interacting with targets, so raising
            // it affects every interaction check that reads it.
            ResourceCollectRange = config.Bind(
                "Worker",
                "ResourceCollectRange",
                2.5f,
                "Distance in meters at which a worker can collect or interact with a target."
            );
            
            // Covers smelters that are full or unavailable, while the ore variant below covers
            // only the unavailable case, with a longer 30 s default.
            SmelterWaitInterval = config.Bind(
                "Worker",
                "SmelterWaitInterval",
                15.0f,
                "How long a worker waits before retrying a full or unavailable smelter."
            );

            OreSmelterWaitInterval = config.Bind(
                "Worker",
                "OreSmelterWaitInterval",
                30.0f,
                "How long a worker waits before retrying an unavailable ore smelter."
            );

            FireplaceWaitInterval = config.Bind(
                "Worker",
                "FireplaceWaitInterval",
                30.0f,
                "How long a worker waits before searching for a lightsource that needs fuel again."
            );

            KilnWaitInterval = config.Bind(
                "Worker",
                "KilnWaitInterval",
                15.0f,
                "How long a worker waits before retrying a full charcoal kiln."
            );

            // Delay before the next search for damaged structures.
            RepairWaitInterval = config.Bind(
                "Worker",
                "RepairWaitInterval",
                15.0f,
                "How long a worker waits before searching for damaged structures again."
            );

            // Fallback cap for any resource that has no capacity entry of its own.
            DefaultResourceCapacity = config.Bind(
                "Inventory",
                "DefaultResourceCapacity",
                20,
                "Maximum amount of a resource a worker can carry when no special capacity is configured."
            );

            WoodCapacity = config.Bind(
                "Inventory",
                "WoodCapacity",
                20,
                "Maximum amount of wood a worker can carry."
            );

            StoneCapacity = config.Bind(
                "Inventory",
                "StoneCapacity",
                20,
                "Maximum amount of stone a worker can carry."
            );

            CoalCapacity = config.Bind(
                "Inventory",
                "CoalCapacity",
                20,
                "Maximum amount of coal a worker can carry."
            );

            // Iron defaults to 10 while the other capacities default to 20.
            IronCapacity = config.Bind(
                "Inventory",
                "IronCapacity",
                10,
                "Maximum amount of iron a worker can carry."
            );
        }
    }
}
