/*
 * Picks and harvests field crops. TryFindNearestCrop refills the caller's candidate list through
 * FarmCropScanner and keeps only pickables whose object name FarmCropCatalog knows. It returns the
 * one with the smallest squared distance to a given position. TryHarvest rechecks that a pickable
 * is still active and pickable, then triggers its vanilla interaction as the given humanoid.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GreydwarfWorkers
{
    public static class FarmHarvester
    {
        public static bool TryFindNearestCrop(FarmField field, Vector3 fromPosition, List<Pickable> candidates, out Pickable nearestCrop)
        {
            nearestCrop = null;
            if (field == null || candidates == null)
            {
                return false;
            }

            // The candidates list is overwritten here, so its previous contents are lost.
            FarmCropScanner.FindHarvestableCrops(field, candidates);
            if (candidates.Count == 0)
            {
                return false;
            }

            float bestDistanceSqr = float.MaxValue;
            for (int i = 0; i < candidates.Count; i++)
            {
                Pickable candidate = candidates[i];
                if (candidate == null)
                {
                    continue;
                }

                // Every item the Greydwarf harvests must be mapped to its farm
                // seed/crop data so that replanting can consume the same item later.
                FarmCropDefinition cropDefinition;
                if (!FarmCropCatalog.TryGetCropByGrownPrefabName(candidate.gameObject.name, out cropDefinition))
                {
                    continue;
                }

                float distanceSqr = (candidate.transform.position - fromPosition).sqrMagnitude;
                // The strict comparison keeps the earliest candidate when distances are equal.
                // Squared distance preserves the ordering without a square root.
                if (distanceSqr < bestDistanceSqr)
                {
                    bestDistanceSqr = distanceSqr;
                    nearestCrop = candidate;
                }
            }

            return nearestCrop != null;
        }

        public static bool TryHarvest(Pickable pickable, Humanoid humanoid)
        {
            if (pickable == null || humanoid == null)
            {
                return false;
            }

            if (!pickable.gameObject.activeInHierarchy)
            {
                return false;
            }

            if (!pickable.m_harvestable || !pickable.CanBePicked())
            {
                return false;
            }

            // A true result means the interaction was invoked, not that an item reached any
            // inventory.
            pickable.Interact(humanoid, false, false);
            return true;
        }
    }
}
