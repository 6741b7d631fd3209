// Stand-in for Jotunn (its GUID, CreatureManager and PrefabManager), written from the plugin's
// callers. The host registers the prefabs and raises the "vanilla creatures available" event.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Managers
{
    public class CreatureManager
    {
        private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();

        private CreatureManager()
        {
        }

        public static CreatureManager Instance { get; } = new CreatureManager();

        public static event Action OnVanillaCreaturesAvailable;

        public GameObject GetCreaturePrefab(string name)
        {
            return m_prefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;
        }

        /// <summary>
        /// Stand-in: registers a creature prefab under its name.
        /// </summary>
        public void AddCreaturePrefab(GameObject prefab)
        {
            m_prefabs[prefab.name] = prefab;
        }

        /// <summary>
        /// Stand-in: raised by the host once the creature prefabs exist. Handlers may unsubscribe
        /// while it runs: the list taken here is the one invoked.
        /// </summary>
        public static void RaiseVanillaCreaturesAvailable()
        {
            Action handlers = OnVanillaCreaturesAvailable;
            handlers?.Invoke();
        }

        /// <summary>
        /// Stand-in: forgets every registered creature prefab.
        /// </summary>
        public void Clear()
        {
            m_prefabs.Clear();
        }
    }

    public class PrefabManager
    {
        private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();

        private PrefabManager()
        {
        }

        public static PrefabManager Instance { get; } = new PrefabManager();

        public GameObject GetPrefab(string name)
        {
            return m_prefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;
        }

        /// <summary>
        /// Stand-in: registers a prefab under its name.
        /// </summary>
        public void AddPrefab(GameObject prefab)
        {
            m_prefabs[prefab.name] = prefab;
        }

        /// <summary>
        /// Stand-in: forgets every registered prefab.
        /// </summary>
        public void Clear()
        {
            m_prefabs.Clear();
        }
    }
}
