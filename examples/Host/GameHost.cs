// The start: a short host that does BepInEx's and the game's part around the plugin, on the
// stand-in in stubs/. It loads the plugin, registers the prefabs the plugin looks up, starts a
// world session, spawns a world from text lines, runs frames and prints what the screen shows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using GreydwarfWorkers;
using Jotunn.Managers;
using UnityEngine;

namespace GreydwarfWorkersHost
{
    /// <summary>
    /// Holds one hosted session. Start is the only way to build one, and each public input method
    /// (Go, Press, Click, Wait) advances the engine by whole frames of FrameTime so the plugin's
    /// Update and OnGUI see the change.
    /// </summary>
    public class GameHost
    {
        /// <summary>
        /// Step in seconds passed to every Engine.RunFrame and Engine.RunSeconds call made by this
        /// host.
        /// </summary>
        public const float FrameTime = 0.05f;
        /// <summary>
        /// Peer id the host joins with in client mode; world objects are still spawned under the
        /// server's uid in Start.
        /// </summary>
        public const long ClientUid = 2;

        // Item prefab names with their shared names, as WorkerInventory and the gather resources
        // name them, and the crop, food, trophy and tool items the world needs.
        private static readonly string[] s_items =
        {
            "Wood:$item_wood", "Stone:$item_stone", "Coal:$item_coal", "Iron:$item_iron", "CopperOre:$item_copperore",
            "TinOre:$item_tinore", "IronScrap:$item_ironscrap", "SilverOre:$item_silverore", "Resin:$item_resin",
            "GreydwarfEye:$item_greydwarf_eye", "Guck:$item_guck", "FineWood:$item_finewood", "RoundLog:$item_roundlog",
            "YggdrasilWood:$item_yggdrasilwood", "Blackwood:$item_blackwood", "Frostwood:$item_frostwood",
            "Copper:$item_copper", "Tin:$item_tin", "Bronze:$item_bronze", "Silver:$item_silver",
            "BlackMetal:$item_blackmetal", "FlametalNew:$item_flametal", "Gold:$item_gold",
            "BlackMetalScrap:$item_blackmetalscrap", "FlametalOre:$item_flametalore", "GoldOre:$item_goldore",
            "Ruby:$item_ruby", "Raspberry:$item_raspberries", "Blueberries:$item_blueberries", "Mushroom:$item_mushroomcommon",
            "Carrot:$item_carrot", "CarrotSeeds:$item_carrotseeds", "Turnip:$item_turnip", "TurnipSeeds:$item_turnipseeds",
            "TrophyGreydwarf:$item_trophy_greydwarf", "TrophyGoblin:$item_trophy_goblin", "Cultivator:$item_cultivator"
        };

        /// <summary>
        /// Creature prefabs built in RegisterPrefabs, in this order; a creature named in a without
        /// line is not built at all.
        /// </summary>
        private static readonly string[] s_creatures =
        {
            "Boar", "Greydwarf", "Greydwarf_Elite", "Greydwarf_Shaman", "Goblin", "GoblinBrute", "GoblinShaman", "GoblinArcher"
        };

        // Crop name, seed item, harvest item.
        private static readonly string[][] s_crops =
        {
            new[] { "Carrot", "CarrotSeeds", "Carrot" },
            new[] { "Turnip", "TurnipSeeds", "Turnip" }
        };

        /// <summary>
        /// True when the host, after starting the session as server, also joins as a client peer
        /// (see StartSession).
        /// </summary>
        private readonly bool m_client;
        /// <summary>
        /// Prefab names from the world's without lines. Such items are still built but kept out of
        /// ObjectDB, PrefabManager and ZNetScene, crops and saplings are kept out of ZNetScene, and
        /// such creatures are skipped entirely.
        /// </summary>
        private readonly HashSet<string> m_withoutPrefabs = new HashSet<string>();

        public GreydwarfWorkersPlugin Plugin { get; private set; }
        public Heightmap Terrain { get; private set; }
        public ZNetScene NetScene { get; private set; }

        /// <summary>
        /// Private so hosts come only from Start, which fills Plugin, Terrain and NetScene.
        /// </summary>
        private GameHost(bool client)
        {
            m_client = client;
        }

        /// <summary>
        /// Loads the plugin, sets up the game and spawns the world the lines describe.
        /// </summary>
        public static GameHost Start(IEnumerable<string> worldLines, bool client)
        {
            // Engine and both Jotunn managers are cleared first so a second Start in the same
            // process begins from an empty scene and empty registries.
            Engine.Reset();
            CreatureManager.Instance.Clear();
            PrefabManager.Instance.Clear();

            List<string[]> objects = new List<string[]>();
            GameHost host = new GameHost(client);
            // All lines are read before anything is spawned, so a without line takes effect even
            // when it comes after the objects it affects; blank lines and lines starting with #
            // are skipped.
            foreach (string line in worldLines)
            {
                string trimmed = line.Trim();
                if (trimmed.Length == 0 || trimmed.StartsWith("#"))
                {
                    continue;
                }

                // Empty entries are dropped, so several spaces between words act as one.
                string[] words = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words[0] == "without")
                {
                    host.m_withoutPrefabs.Add(words[1]);
                }
                else
                {
                    objects.Add(words);
                }
            }

            // BepInEx's part: the plugin's object and component; Awake binds the config, patches
            // and creates the window.
            GameObject manager = new GameObject("BepInEx_Manager");
            host.Plugin = manager.AddComponent<GreydwarfWorkersPlugin>();

            // Order matters: the session creates ObjectDB.instance and NetScene, which
            // RegisterPrefabs fills, and the creatures must be in CreatureManager before the
            // vanilla-creatures event is raised so its handlers can find them.
            host.StartSession();
            host.RegisterPrefabs();
            CreatureManager.RaiseVanillaCreaturesAvailable();

            foreach (string[] words in objects)
            {
                // Every object is spawned under the server's uid, even when the host has joined as
                // a client; SpawnCreature then hands tamed creatures to the local peer.
                ZNet.RunAs(ZNet.instance.ServerUid, () => host.Spawn(words));
            }

            Engine.LoadScene();
            // One frame runs before the host is returned, so the caller's first command follows a
            // completed frame.
            host.RunFrames(1);
            return host;
        }

        private void StartSession()
        {
            GameObject session = new GameObject("_GameMain");
            session.AddComponent<ZNet>();
            NetScene = session.AddComponent<ZNetScene>();
            session.AddComponent<ObjectDB>();
            session.AddComponent<Minimap>();
            session.AddComponent<MessageHud>();
            session.AddComponent<Menu>();
            session.AddComponent<GameCamera>();
            Game game = session.AddComponent<Game>();

            Terrain = new GameObject("Terrain").AddComponent<Heightmap>();
            Terrain.m_width = 128;

            // Each peer runs Game.Start, where the plugin registers its RPCs.
            game.StartSession();
            // In client mode StartSession runs twice in the same process, once as the server and
            // once after joining as ClientUid, so both peers register their RPCs.
            if (m_client)
            {
                ZNet.instance.JoinAsClient(ClientUid);
                game.StartSession();
            }
        }

        private GameObject Item(string prefabName)
        {
            // Lookups go through ObjectDB, so an item named in a without line is not found here.
            return ObjectDB.instance.GetItemPrefab(prefabName);
        }

        private void Register(GameObject prefab)
        {
            // Every ZNetScene registration passes through here so that without lines apply to
            // items, grown crops, saplings and creatures alike.
            if (!m_withoutPrefabs.Contains(prefab.name))
            {
                NetScene.m_prefabs.Add(prefab);
            }
        }

        /// <summary>
        /// The game's prefabs: items in ObjectDB, creatures in Jotunn's CreatureManager, Ruby in
        /// its PrefabManager, the Cultivator's plant pieces and their grown crops in ZNetScene.
        /// </summary>
        private void RegisterPrefabs()
        {
            foreach (string pair in s_items)
            {
                // Each entry splits at ':' into prefab name and shared name, e.g.
                // "Wood:$item_wood" gives prefab Wood whose shared name is $item_wood.
                string[] names = pair.Split(':');
                GameObject prefab = ItemDrop.CreateItemPrefab(names[0], names[1]);
                // Only trophies get an icon sprite, named after the prefab plus Icon, e.g.
                // TrophyGoblinIcon; Look prints pin icons by this sprite name.
                if (names[0].StartsWith("Trophy"))
                {
                    prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { new Sprite(names[0] + "Icon") };
                }

                if (!m_withoutPrefabs.Contains(names[0]))
                {
                    ObjectDB.instance.m_items.Add(prefab);
                    PrefabManager.Instance.AddPrefab(prefab);
                }

                Register(prefab);
            }

            // The Cultivator builds from a piece table holding one sapling per crop. Each sapling
            // costs one seed item and grows into its Pickable_ prefab, which yields the harvest
            // item, e.g. sapling_carrot costs 1 CarrotSeeds and grows into Pickable_Carrot, which
            // gives Carrot.
            GameObject pieceTableObject = Engine.NewPrefab("_CultivatorPieceTable");
            PieceTable pieceTable = pieceTableObject.AddComponent<PieceTable>();
            Item("Cultivator").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = pieceTable;
            foreach (string[] crop in s_crops)
            {
                GameObject grown = Engine.NewPrefab("Pickable_" + crop[0]);
                grown.AddComponent<ZNetView>();
                grown.AddComponent<Pickable>().m_itemPrefab = Item(crop[2]);
                Register(grown);

                // Sapling names are lower case (sapling_turnip) while grown prefabs keep the
                // crop's case (Pickable_Turnip); crop lines in the world look up Pickable_ plus
                // the name given.
                GameObject sapling = Engine.NewPrefab("sapling_" + crop[0].ToLowerInvariant());
                sapling.AddComponent<ZNetView>();
                Plant plant = sapling.AddComponent<Plant>();
                plant.m_name = crop[0];
                plant.m_needCultivatedGround = true;
                plant.m_grownPrefabs = new[] { grown };
                Piece piece = sapling.AddComponent<Piece>();
                piece.m_resources = new[] { new Piece.Requirement { m_resItem = Item(crop[1]).GetComponent<ItemDrop>(), m_amount = 1 } };
                pieceTable.m_pieces.Add(sapling);
                Register(sapling);
            }

            foreach (string name in s_creatures)
            {
                if (m_withoutPrefabs.Contains(name))
                {
                    continue;
                }

                GameObject creature = Engine.NewPrefab(name);
                creature.AddComponent<ZNetView>();
                creature.AddComponent<Humanoid>().m_name = name;
                MonsterAI monsterAI = creature.AddComponent<MonsterAI>();
                // Every Goblin kind drops TrophyGoblin, and other names use the text before '_':
                // Greydwarf_Shaman gives TrophyGreydwarf. Boar gives TrophyBoar, which s_items
                // does not list, so the guard below adds no drop.
                string trophy = name.StartsWith("Goblin") ? "TrophyGoblin" : "Trophy" + name.Split('_')[0];
                if (Item(trophy) != null)
                {
                    creature.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = Item(trophy) });
                }

                // Only the boar gets a Tameable: 1800 s taming time, fed raspberries, blueberries,
                // mushrooms and carrots, with empty effect lists.
                if (name == "Boar")
                {
                    monsterAI.m_consumeItems.AddRange(new[]
                    {
                        Item("Raspberry").GetComponent<ItemDrop>(), Item("Blueberries").GetComponent<ItemDrop>(),
                        Item("Mushroom").GetComponent<ItemDrop>(), Item("Carrot").GetComponent<ItemDrop>()
                    });
                    Tameable tameable = creature.AddComponent<Tameable>();
                    tameable.m_tamingTime = 1800f;
                    tameable.m_tameText = "$hud_tamedboar";
                    tameable.m_sootheEffect = new EffectList();
                    tameable.m_tamedEffect = new EffectList();
                    tameable.m_petEffect = new EffectList();
                }

                // Creatures go to CreatureManager, where SpawnCreature instantiates them from, and
                // also to ZNetScene.
                CreatureManager.Instance.AddCreaturePrefab(creature);
                Register(creature);
            }
        }

        /// <summary>
        /// One world object from a line: kind, x, z, then its options.
        /// </summary>
        private void Spawn(string[] words)
        {
            // A line gives x and z, and y is always 0. Words from the fourth on are options when
            // they hold '=' after at least one character, else flags, e.g. "creature 5 -3
            // Greydwarf tamed name=Bob" spawns a tamed Greydwarf named Bob at (5, 0, -3).
            Vector3 position = new Vector3(Number(words[1]), 0f, Number(words[2]));
            Dictionary<string, string> options = new Dictionary<string, string>();
            List<string> flags = new List<string>();
            for (int i = 3; i < words.Length; i++)
            {
                int equals = words[i].IndexOf('=');
                if (equals > 0)
                {
                    options[words[i].Substring(0, equals)] = words[i].Substring(equals + 1);
                }
                else
                {
                    flags.Add(words[i]);
                }
            }

            switch (words[0])
            {
                case "player":
                    // This player also becomes Player.m_localPlayer, which Go and the worker
                    // window's range search use; a later player line replaces it.
                    GameObject playerObject = NewObject("Player", position);
                    Player player = playerObject.AddComponent<Player>();
                    player.m_name = "Player";
                    playerObject.AddComponent<PlayerController>();
                    Player.m_localPlayer = player;
                    break;

                case "creature":
                    // The first flag is the prefab name, so the name must come before the tamed
                    // flag; "tamed Greydwarf" would look up a prefab called tamed.
                    SpawnCreature(flags[0], position, options, flags.Contains("tamed"));
                    break;

                case "chest":
                    Container chest = NewObject("piece_chest_wood", position).AddComponent<Container>();
                    // Each flag is ITEM or ITEM:COUNT, e.g. Wood:20 adds a stack of 20 Wood and
                    // Stone adds one Stone.
                    foreach (string item in flags)
                    {
                        string[] parts = item.Split(':');
                        AddItems(chest.GetInventory(), parts[0], parts.Length > 1 ? int.Parse(parts[1]) : 1);
                    }
                    break;

                case "drop":
                    ItemDrop.ItemData data = Item(flags[0]).GetComponent<ItemDrop>().m_itemData.Clone();
                    // The optional second flag is the stack size, so "drop 2 2 Resin 5" drops five
                    // Resin at (2, 0, 2).
                    ItemDrop.DropItem(data, flags.Count > 1 ? int.Parse(flags[1]) : 1, position, Quaternion.identity);
                    break;

                case "smelter":
                case "kiln":
                    // Kiln and smelter share one setup with different defaults. A kiln holds 25
                    // ore, has no fuel item and turns Wood into Coal. A smelter holds 10, burns
                    // Coal and turns CopperOre into Copper and TinOre into Tin. An ore= option
                    // lists FROM:TO pairs separated by commas.
                    bool kiln = words[0] == "kiln";
                    Smelter smelter = NewObject(kiln ? "charcoal_kiln" : "smelter", position).AddComponent<Smelter>();
                    smelter.m_maxOre = (int)Number(Option(options, "maxore", kiln ? "25" : "10"));
                    smelter.m_maxFuel = Number(Option(options, "maxfuel", "20"));
                    smelter.m_fuelItem = kiln ? null : Item(Option(options, "fuel", "Coal")).GetComponent<ItemDrop>();
                    foreach (string conversion in Option(options, "ore", kiln ? "Wood:Coal" : "CopperOre:Copper,TinOre:Tin").Split(','))
                    {
                        string[] parts = conversion.Split(':');
                        smelter.m_conversion.Add(new Smelter.ItemConversion
                        {
                            m_from = Item(parts[0]).GetComponent<ItemDrop>(),
                            m_to = Item(parts[1]).GetComponent<ItemDrop>()
                        });
                    }

                    smelter.AddSwitches(!kiln, true);
                    break;

                case "fireplace":
                    // Options are name (default fire_pit), the fuel item (Wood), max (10) and
                    // fuel_now, the starting fuel written to the ZDO where Look reads it back. The
                    // infinite flag sets m_infiniteFuel.
                    Fireplace fireplace = NewObject(Option(options, "name", "fire_pit"), position).AddComponent<Fireplace>();
                    fireplace.m_fuelItem = Item(Option(options, "fuel", "Wood")).GetComponent<ItemDrop>();
                    fireplace.m_maxFuel = Number(Option(options, "max", "10"));
                    fireplace.m_infiniteFuel = flags.Contains("infinite");
                    fireplace.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, Number(Option(options, "fuel_now", "0")));
                    break;

                case "piece":
                    // health=P sets current health to P percent of m_health, e.g. health=50 halves
                    // it. A wild flag marks the piece as not placed by a player.
                    GameObject wall = NewObject(Option(options, "name", "wood_wall"), position);
                    wall.AddComponent<Piece>().m_placedByPlayer = !flags.Contains("wild");
                    WearNTear wearNTear = wall.AddComponent<WearNTear>();
                    wearNTear.m_currentHealth = wearNTear.m_health * Number(Option(options, "health", "100")) / 100f;
                    break;

                case "field":
                    // The size option is a width, halved into the radius given to Cultivate: the
                    // default 6 cultivates a radius of 3 around the point.
                    Terrain.Cultivate(position, Number(Option(options, "size", "6")) / 2f);
                    break;

                case "crop":
                    // Instantiates the registered grown prefab for the named crop, e.g. "crop 4 4
                    // Carrot" places Pickable_Carrot.
                    UnityEngine.Object.Instantiate(NetScene.GetPrefab("Pickable_" + flags[0]), position, Quaternion.identity);
                    break;

                default:
                    // An unknown kind stops Start, with the whole line in the message.
                    throw new FormatException("Unknown world object: " + string.Join(" ", words));
            }
        }

        private static GameObject NewObject(string name, Vector3 position)
        {
            GameObject gameObject = new GameObject(name);
            gameObject.transform.position = position;
            // Every object built here gets a ZNetView, since the fireplace setup and Look read
            // fuel and queue state from its ZDO.
            gameObject.AddComponent<ZNetView>();
            return gameObject;
        }

        private void SpawnCreature(string prefabName, Vector3 position, Dictionary<string, string> options, bool tamed)
        {
            GameObject creature = UnityEngine.Object.Instantiate(CreatureManager.Instance.GetCreaturePrefab(prefabName), position, Quaternion.identity);
            // A name= option replaces the creature's m_name; without it the prefab name is used.
            creature.GetComponent<Character>().m_name = Option(options, "name", prefabName);
            if (!tamed)
            {
                return;
            }

            // A creature the player tamed belongs to the player's peer.
            creature.GetComponent<ZNetView>().GetZDO().SetOwner(ZNet.instance.LocalUid);
            // Tame runs as the local peer, matching the owner set on the line before.
            ZNet.RunAs(ZNet.instance.LocalUid, () => creature.GetComponent<Tameable>().Tame());
        }

        public void AddItems(Inventory inventory, string prefabName, int amount)
        {
            // The stack size is set on the cloned item data before it is added, so amount decides
            // the stack, e.g. Wood with 20 adds one stack of 20.
            ItemDrop.ItemData item = Item(prefabName).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = amount;
            inventory.AddItem(item);
        }

        private static string Option(Dictionary<string, string> options, string key, string fallback)
        {
            // The fallback is used only when the key is absent; an option given with an empty
            // value returns the empty text.
            return options.TryGetValue(key, out string value) ? value : fallback;
        }

        private static float Number(string text)
        {
            // Invariant culture, so "1.5" parses the same under any locale; malformed text throws
            // FormatException.
            return float.Parse(text, CultureInfo.InvariantCulture);
        }

        public void RunFrames(int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                Engine.RunFrame(FrameTime);
            }
        }

        public void Wait(float seconds)
        {
            // The whole span goes to Engine.RunSeconds with the same step as RunFrames.
            Engine.RunSeconds(seconds, FrameTime);
        }

        /// <summary>
        /// The player walks to a point.
        /// </summary>
        public void Go(float x, float z)
        {
            // The player is placed at the point at once, at y 0, rather than walked there, and one
            // frame runs so the plugin sees the new position.
            Player.m_localPlayer.transform.position = new Vector3(x, 0f, z);
            RunFrames(1);
        }

        public void Press(KeyCode key)
        {
            // One frame runs after the press so the plugin's Update sees the key, e.g. Escape with
            // the worker window open closes it.
            Input.PressKey(key);
            RunFrames(1);
        }

        /// <summary>
        /// Clicks a window button; a second frame draws the window after the click.
        /// </summary>
        public void Click(string label)
        {
            GUI.Click(label);
            RunFrames(2);
        }

        /// <summary>
        /// What the screen shows and the state of the world, as text.
        /// </summary>
        public string Look()
        {
            // Sections are written in a fixed order: window, menu flag, messages, pins, then world
            // objects grouped by type. Within a type, FindObjectsSortMode.None gives no defined
            // order.
            StringBuilder text = new StringBuilder();
            text.AppendLine("== Window ==");
            foreach (string line in GUI.Screen)
            {
                text.AppendLine(line);
            }

            if (Menu.instance.m_visible)
            {
                text.AppendLine("== Game menu is open ==");
            }

            text.AppendLine("== Messages ==");
            foreach (string message in MessageHud.instance.m_messages)
            {
                text.AppendLine(message);
            }

            text.AppendLine("== Map pins ==");
            foreach (Minimap.PinData pin in Minimap.instance.m_pins)
            {
                bool nameShown = pin.m_NamePinData.PinNameGameObject.activeInHierarchy;
                text.AppendLine(pin.m_name + " at " + pin.m_pos + ", icon " + (pin.m_icon != null ? pin.m_icon.name : "default") + (nameShown ? ", name shown" : ""));
            }

            text.AppendLine("== World ==");
            foreach (Container chest in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
            {
                text.AppendLine("Chest at " + chest.transform.position + ": " + Items(chest.GetInventory()));
            }

            foreach (Smelter smelter in UnityEngine.Object.FindObjectsByType<Smelter>(FindObjectsSortMode.None))
            {
                ZDO zdo = smelter.GetComponent<ZNetView>().GetZDO();
                // Fuel and queued ore come from the smelter's ZDO, so a line reads like "fuel
                // 5/20, queue 3/10".
                text.AppendLine(smelter.name + " at " + smelter.transform.position + ": fuel " + zdo.GetFloat(ZDOVars.s_fuel, 0f) + "/" + smelter.m_maxFuel + ", queue " + zdo.GetInt(ZDOVars.s_queued, 0) + "/" + smelter.m_maxOre);
            }

            foreach (Fireplace fireplace in UnityEngine.Object.FindObjectsByType<Fireplace>(FindObjectsSortMode.None))
            {
                float fuel = fireplace.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
                text.AppendLine(fireplace.name + " at " + fireplace.transform.position + ": fuel " + fuel + "/" + fireplace.m_maxFuel + (fireplace.m_infiniteFuel ? " (infinite)" : ""));
            }

            foreach (WearNTear piece in UnityEngine.Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None))
            {
                // The health percentage is multiplied by 100 and rounded, so 0.5 prints as 50%.
                text.AppendLine(piece.name + " at " + piece.transform.position + ": health " + Math.Round(piece.GetHealthPercentage() * 100f) + "%");
            }

            foreach (Pickable crop in UnityEngine.Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None))
            {
                text.AppendLine("Crop " + crop.name + " at " + crop.transform.position + (crop.CanBePicked() ? ", ripe" : ""));
            }

            foreach (Plant plant in UnityEngine.Object.FindObjectsByType<Plant>(FindObjectsSortMode.None))
            {
                text.AppendLine("Plant " + plant.name + " at " + plant.transform.position);
            }

            foreach (ItemDrop drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                text.AppendLine("Drop " + drop.m_itemData.m_stack + " " + drop.m_itemData.m_shared.m_name + " at " + drop.transform.position);
            }

            // Untamed workers are listed too and marked (untamed), unlike the worker window, which
            // shows only tamed ones; an empty load prints "carrying nothing".
            foreach (GreydwarfWorker worker in UnityEngine.Object.FindObjectsByType<GreydwarfWorker>(FindObjectsSortMode.None))
            {
                StringBuilder carried = new StringBuilder();
                foreach (KeyValuePair<string, int> item in worker.GetComponent<WorkerInventory>().GetAllItems())
                {
                    carried.Append(" " + item.Value + " " + item.Key);
                }

                bool tamed = worker.GetComponent<Tameable>().IsTamed();
                text.AppendLine("Worker " + worker.GetComponent<Character>().GetHoverName() + (tamed ? "" : " (untamed)") + " at " + worker.transform.position + ": " + worker.CurrentState + ", carrying" + (carried.Length > 0 ? carried.ToString() : " nothing"));
            }

            return text.ToString();
        }

        private static string Items(Inventory inventory)
        {
            List<string> parts = new List<string>();
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                parts.Add(item.m_stack + " " + item.m_shared.m_name);
            }

            // An empty inventory prints "empty"; otherwise stacks are joined with commas by shared
            // name, e.g. "20 $item_wood, 3 $item_stone".
            return parts.Count > 0 ? string.Join(", ", parts) : "empty";
        }
    }
}
