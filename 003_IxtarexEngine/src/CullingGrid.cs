/*
 * Buckets objects into grid cells keyed by integer cell coordinates, so a lookup by position reads
 * only one cell's list. Add derives each object's key from PositionSelector and CellSize, and
 * GetValues and HasCell derive the same key from a query position. Changing CellSize or
 * PositionSelector through its property rebuilds the whole dictionary via Recell, so stored
 * objects stay in the cells that the current settings imply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Grid of cells that points can be hashed to.
    /// Information stored per-cell.
    /// </summary>
    public class CullingGrid
    {
        float cellSize;
        public struct Key : IEquatable<Key>
        {
            public int X;
            public int Y;

            public Key(Vector2 position, float cellSize)
            {
                X = GameMath.FloorInt(position.X / cellSize);
                Y = GameMath.FloorInt(position.Y / cellSize);
            }

            /// <summary>
            /// Gives the keys of the cells holding the box's min and max corners, using the same
            /// division as the Key constructor so they match the keys Add produces.
            /// </summary>
            public static void GetRangeEdgeKeys(AxisBox2 box, float cellSize, out Key minKey, out Key maxKey)
            {
                var minX = GameMath.FloorInt(box.MinEdge.X / cellSize);
                var minY = GameMath.FloorInt(box.MinEdge.Y / cellSize);
                var maxX = GameMath.FloorInt(box.MaxEdge.X / cellSize);
                var maxY = GameMath.FloorInt(box.MaxEdge.Y / cellSize);

                minKey = new Key { X = minX, Y = minY };
                maxKey = new Key { X = maxX, Y = maxY };
            }

            public bool Equals(Key other)
            {
                return X == other.X && Y == other.Y;
            }

            public override int GetHashCode()
            {
                // Distinct keys can share a hash: (1,0) and (0,23) both give 414, and Equals still
                // keeps them apart.
                return 391 + 23 * X + Y;
            }
        }

        public CullingGrid(float cellSize, Func<PvsManager.ObjectInfo, Vector2> positionSelector)
        {
            // Fields are assigned directly rather than through the properties, whose setters call
            // Recell and would read cells before it exists.
            this.cellSize = cellSize;
            this.positionSelector = positionSelector;
            cells = new Dictionary<Key, List<PvsManager.ObjectInfo>>();
        }

        public float CellSize
        {
            get { return cellSize; }
            set
            {
                if (cellSize != value)
                {
                    cellSize = value;
                    Recell();
                }
            }
        }

        public void Add(PvsManager.ObjectInfo value)
        {
            var pos = PositionSelector(value);
            var key = new Key(pos, CellSize);
            if (cells.ContainsKey(key))
            {
                cells[key].Add(value);
            }
            else
            {
                cells.Add(key, new List<PvsManager.ObjectInfo> { value });
            }
        }

        public IEnumerable<PvsManager.ObjectInfo> GetValues(Vector2 position)
        {
            var key = new Key(position, CellSize);
            // Returns null, not an empty sequence, when no cell exists for that key.
            cells.TryGetValue(key, out var ret);
            return ret;
        }

        public List<PvsManager.ObjectInfo> GetValues(Key key)
        {
            cells.TryGetValue(key, out var ret);
            return ret;
        }

        public bool HasCell(Vector2 position)
        {
            return cells.ContainsKey(new Key(position, CellSize));
        }

        Func<PvsManager.ObjectInfo, Vector2> positionSelector;
        public Func<PvsManager.ObjectInfo, Vector2> PositionSelector
        {
            get { return positionSelector; }
            set
            {
                if (positionSelector != value)
                {
                    positionSelector = value;
                    Recell();
                }
            }
        }

        Dictionary<Key, List<PvsManager.ObjectInfo>> cells;
        public IEnumerable<PvsManager.ObjectInfo> AllPoints
        {
            get { return cells.Values.SelectMany(x => x); }
        }

        void Recell()
        {
            // Keeps the old dictionary so its objects can be re-added under the new CellSize and
            // PositionSelector; the lists are new, so per-cell capacity is not carried over.
            var oldCells = cells;
            cells = new Dictionary<Key, List<PvsManager.ObjectInfo>>();
            foreach (var point in oldCells.Values.SelectMany(x => x))
                Add(point);
        }

        public void TrimExcess()
        {
            // Shrinks each cell list's spare capacity; any later Add to that cell may grow it
            // again.
            cells.Values.ForEach(l => l.TrimExcess());
        }
    }
}
