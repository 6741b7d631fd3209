/*
 * Describes a farm field as the connected set of cultivated paint-mask cells on one Heightmap.
 * TryCreate finds the heightmap under a world point and checks that point's cell. If its green
 * mask channel is above 0.5, it flood-fills outward through 4-neighbours that pass the same test,
 * staying within the mask texture bounds. IsInside maps a world point to the same vertex-mask
 * coordinates and checks membership, so points off this heightmap are outside. The cell set is
 * captured at creation and does not follow later repainting.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GreydwarfWorkers
{
    public sealed class FarmField
    {
        /// <summary>
        /// Four-way neighbours only, so two cultivated cells that touch only at a corner are not
        /// joined into one field.
        /// </summary>
        private static readonly Vector2Int[] s_directions = new Vector2Int[]
        {
            new Vector2Int(1, 0),
            new Vector2Int(-1, 0),
            new Vector2Int(0, 1),
            new Vector2Int(0, -1)
        };

        private readonly Heightmap m_heightmap;
        private readonly HashSet<Vector2Int> m_cells;

        public Heightmap Heightmap
        {
            get { return m_heightmap; }
        }

        public int CellCount
        {
            get { return m_cells.Count; }
        }

        private FarmField(Heightmap heightmap, HashSet<Vector2Int> cells)
        {
            m_heightmap = heightmap;
            m_cells = cells;
        }

        public bool IsInside(Vector3 worldPos)
        {
            if (m_heightmap == null)
            {
                return false;
            }

            if (!m_heightmap.IsPointInside(worldPos, 0f))
            {
                return false;
            }

            int x;
            int y;
            m_heightmap.WorldToVertexMask(worldPos, out x, out y);
            return m_cells.Contains(new Vector2Int(x, y));
        }

        public IEnumerable<Vector2Int> GetCells()
        {
            return m_cells;
        }

        public static bool TryCreate(Vector3 worldPos, out FarmField field)
        {
            field = null;

            Heightmap heightmap = Heightmap.FindHeightmap(worldPos);
            if (heightmap == null)
            {
                return false;
            }

            Texture2D paintMask = heightmap.GetPaintMask();
            if (paintMask == null)
            {
                return false;
            }

            int startX;
            int startY;
            heightmap.WorldToVertexMask(worldPos, out startX, out startY);
            // A point whose mask coordinates fall outside the texture cannot start a field.
            if (startX < 0 || startY < 0 || startX >= paintMask.width || startY >= paintMask.height)
            {
                return false;
            }

            // A green channel above 0.5 counts as cultivated; a start point that fails this yields
            // no field.
            if (heightmap.GetPaintMask(startX, startY).g <= 0.5f)
            {
                return false;
            }

            HashSet<Vector2Int> cells = new HashSet<Vector2Int>();
            Queue<Vector2Int> queue = new Queue<Vector2Int>();
            Vector2Int start = new Vector2Int(startX, startY);
            cells.Add(start);
            queue.Enqueue(start);

            // Breadth-first fill. Each cell enters the set when it is enqueued, so it is enqueued
            // only once. For example, a 3x3 cultivated block started at its center ends with 9
            // cells after 9 dequeues.
            while (queue.Count > 0)
            {
                Vector2Int current = queue.Dequeue();

                for (int i = 0; i < s_directions.Length; i++)
                {
                    Vector2Int next = new Vector2Int(current.x + s_directions[i].x, current.y + s_directions[i].y);

                    if (next.x < 0 || next.y < 0 || next.x >= paintMask.width || next.y >= paintMask.height)
                    {
                        continue;
                    }

                    if (cells.Contains(next))
                    {
                        continue;
                    }

                    if (heightmap.GetPaintMask(next.x, next.y).g <= 0.5f)
                    {
                        continue;
                    }

                    cells.Add(next);
                    queue.Enqueue(next);
                }
            }

            field = new FarmField(heightmap, cells);
            return true;
        }
    }
}
