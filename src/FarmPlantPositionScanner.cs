/*
 * Generates planting spots across a FarmField in walking order. It takes the bounding box of the
 * field's cells, converts it to world X/Z and steps through it on a grid whose spacing comes from
 * configuration. It keeps points inside the field and lifts each onto the terrain by bilinear
 * interpolation of heightmap heights. The list is then sorted into a serpentine sweep: columns of
 * equal X start from the box side nearer the caller, and the Z direction flips between consecutive
 * columns.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GreydwarfWorkers
{
    public static class FarmPlantPositionScanner
    {
        private static float SearchSpacing
        {
            get { return GreydwarfWorkersConfig.EffectiveFarmPlantSearchSpacing; }
        }

        public static void FindCandidatePositions(FarmField field, Vector3 fromPosition, List<Vector3> positions)
        {
            if (positions == null)
            {
                return;
            }

            positions.Clear();
            if (field == null || field.Heightmap == null)
            {
                return;
            }

            Heightmap heightmap = field.Heightmap;
            int width = heightmap.m_width;
            float scale = heightmap.m_scale;
            if (width <= 0 || scale <= 0f)
            {
                return;
            }

            bool foundCell = false;
            int minX = int.MaxValue;
            int maxX = int.MinValue;
            int minY = int.MaxValue;
            int maxY = int.MinValue;

            foreach (Vector2Int cell in field.GetCells())
            {
                foundCell = true;
                if (cell.x < minX) minX = cell.x;
                if (cell.x > maxX) maxX = cell.x;
                if (cell.y < minY) minY = cell.y;
                if (cell.y > maxY) maxY = cell.y;
            }

            if (!foundCell)
            {
                return;
            }

            // The cell-to-world mapping treats the heightmap transform as the center: world =
            // center + (cell - width/2) * scale. For example, width 64, scale 1, center.x 100 and
            // minX 10 give minWorldX = 100 + (10 - 32) = 78.
            Vector3 center = heightmap.transform.position;
            float half = width / 2f;
            float minWorldX = center.x + (minX - half) * scale;
            float maxWorldX = center.x + (maxX - half) * scale;
            float minWorldZ = center.z + (minY - half) * scale;
            float maxWorldZ = center.z + (maxY - half) * scale;

            for (float x = minWorldX; x <= maxWorldX; x += SearchSpacing)
            {
                for (float z = minWorldZ; z <= maxWorldZ; z += SearchSpacing)
                {
                    // The Y value here is replaced by the interpolated ground height below the
                    // point.
                    Vector3 candidate = new Vector3(x, fromPosition.y, z);
                    if (!field.IsInside(candidate))
                    {
                        continue;
                    }

                    Vector3 grounded;
                    if (!TryGetGroundPosition(heightmap, candidate, out grounded))
                    {
                        continue;
                    }

                    positions.Add(grounded);
                }
            }

            // Ties go to the minimum side.
            bool startFromMinX = Mathf.Abs(fromPosition.x - minWorldX) <= Mathf.Abs(fromPosition.x - maxWorldX);
            bool startFromMinZ = Mathf.Abs(fromPosition.z - minWorldZ) <= Mathf.Abs(fromPosition.z - maxWorldZ);

            // Distinct X values in order of first appearance. Every X comes straight from the loop
            // variable and grounding changes only Y, so exact float equality identifies columns.
            List<float> candidateRows = new List<float>();
            for (int i = 0; i < positions.Count; i++)
            {
                if (!candidateRows.Contains(positions[i].x))
                {
                    candidateRows.Add(positions[i].x);
                }
            }

            candidateRows.Sort();
            if (!startFromMinX)
            {
                candidateRows.Reverse();
            }

            positions.Sort(delegate(Vector3 a, Vector3 b)
            {
                int rowA = candidateRows.IndexOf(a.x);
                int rowB = candidateRows.IndexOf(b.x);
                int rowCompare = rowA.CompareTo(rowB);
                if (rowCompare != 0)
                {
                    return rowCompare;
                }

                // Even-indexed columns run in the starting Z direction and odd ones reverse it.
                // With startFromMinZ true, column 0 goes from low to high Z, column 1 from high to
                // low, and column 2 low to high again.
                bool ascending = rowA % 2 == 0 ? startFromMinZ : !startFromMinZ;
                return ascending ? a.z.CompareTo(b.z) : b.z.CompareTo(a.z);
            });
        }

        private static bool TryGetGroundPosition(Heightmap heightmap, Vector3 position, out Vector3 groundPosition)
        {
            groundPosition = position;
            if (heightmap == null)
            {
                return false;
            }

            int width = heightmap.m_width;
            float scale = heightmap.m_scale;
            Vector3 center = heightmap.transform.position;
            // Inverse of the cell mapping above, giving fractional vertex coordinates. With
            // center.x 100, scale 1 and width 64, world x 78.25 gives 10.25, so x1 = 10 and tx =
            // 0.25.
            float x = (position.x - center.x) / scale + width * 0.5f;
            float z = (position.z - center.z) / scale + width * 0.5f;

            if (x < 0f || x > width || z < 0f || z > width)
            {
                return false;
            }

            int x1 = Mathf.Clamp(Mathf.FloorToInt(x), 0, width - 1);
            int z1 = Mathf.Clamp(Mathf.FloorToInt(z), 0, width - 1);
            int x2 = Mathf.Min(x1 + 1, width);
            int z2 = Mathf.Min(z1 + 1, width);

            float tx = x - x1;
            float tz = z - z1;

            float h00 = heightmap.GetHeight(x1, z1);
            float h10 = heightmap.GetHeight(x2, z1);
            float h01 = heightmap.GetHeight(x1, z2);
            float h11 = heightmap.GetHeight(x2, z2);

            // Bilinear blend: interpolate along X on both rows, then along Z between them. The
            // result is relative to the heightmap origin, hence center.y is added.
            float h0 = Mathf.Lerp(h00, h10, tx);
            float h1 = Mathf.Lerp(h01, h11, tx);
            float h = Mathf.Lerp(h0, h1, tz);

            groundPosition.y = center.y + h;
            return true;
        }
    }
}
