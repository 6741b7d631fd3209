/*
 * Lists the harvestable Pickables that lie inside a FarmField. A static cache of every Pickable in
 * the scene is rebuilt at most once per second of game time and shared by all callers. Each query
 * filters that cache for active, harvestable, pickable objects inside the field, keeping Unity's
 * returned order. ResetCache forces the next query to rebuild the cache.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GreydwarfWorkers
{
    public static class FarmCropScanner
    {
        private static Pickable[] s_pickableCache;
        private static float s_pickableCacheNextRefreshTime;
        private const float PickableCacheRefreshInterval = 1.0f;

        private static Pickable[] GetPickableCache()
        {
            // Keep the same Pickable ordering Unity returns, but avoid rebuilding the
            // complete scene query on every tiny harvesting decision. Missing, harvested,
            // relocated, or outside-field pickables are still filtered on every call below.
            if (s_pickableCache == null || Time.time >= s_pickableCacheNextRefreshTime)
            {
                s_pickableCache = Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None);
                s_pickableCacheNextRefreshTime = Time.time + PickableCacheRefreshInterval;
            }

            return s_pickableCache;
        }

        public static void ResetCache()
        {
            s_pickableCache = null;
            s_pickableCacheNextRefreshTime = 0.0f;
        }

        /// <summary>
        /// results is cleared and refilled in place so callers can reuse one list; a null field
        /// leaves it empty.
        /// </summary>
        public static void FindHarvestableCrops(FarmField field, List<Pickable> results)
        {
            if (results == null)
            {
                return;
            }

            results.Clear();
            if (field == null)
            {
                return;
            }

            Pickable[] pickables = GetPickableCache();
            for (int i = 0; i < pickables.Length; i++)
            {
                Pickable pickable = pickables[i];
                // An entry may have been destroyed since the cache was built, hence the Unity null
                // check before gameObject is touched.
                if (pickable == null || !pickable.gameObject.activeInHierarchy)
                {
                    continue;
                }

                if (!pickable.m_harvestable)
                {
                    continue;
                }

                if (!pickable.CanBePicked())
                {
                    continue;
                }

                if (!field.IsInside(pickable.transform.position))
                {
                    continue;
                }

                results.Add(pickable);
            }
        }
    }
}
