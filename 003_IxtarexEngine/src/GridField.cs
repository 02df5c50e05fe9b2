using System;
using System.Collections;
using System.Collections.Generic;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Inclusive cell bounds: (0, 0, 2, 1) covers 3 by 2 cells.
    /// </summary>
    public struct GridFieldBounds
    {
        public int MinX;
        public int MinY;
        public int MaxX;
        public int MaxY;

        public bool Contains(int x, int y)
        {
            return x >= MinX && x <= MaxX && y >= MinY && y <= MaxY;
        }
    }

    /// <summary>
    /// An unbounded grid of values; cells never set read as default(T). Bounds grow to cover every
    /// cell set or reserved (a new or cleared field covers cell (0, 0)), and the field enumerates
    /// them row by row: X inside Y.
    /// </summary>
    public class GridField<T> : IEnumerable<T>
    {
        readonly Dictionary<(int, int), T> cells = new Dictionary<(int, int), T>();
        bool empty = true;
        int updating;
        bool changedWhileUpdating;

        public GridFieldBounds Bounds { get; private set; }

        /// <summary>
        /// Raised after a cell changes, or once at EndUpdate for the changes made since
        /// BeginUpdate.
        /// </summary>
        public event EventHandler Changed;

        public T this[int x, int y]
        {
            get {
                T value;
                cells.TryGetValue((x, y), out value);
                return value;
            }
            set {
                Reserve(new GridFieldBounds { MinX = x, MinY = y, MaxX = x, MaxY = y });
                cells[(x, y)] = value;
                OnChanged();
            }
        }

        /// <summary>
        /// Grows the bounds to cover the given ones (a cleared field takes them as they are).
        /// </summary>
        public void Reserve(GridFieldBounds bounds)
        {
            if (!empty)
                bounds = new GridFieldBounds {
                    MinX = Math.Min(bounds.MinX, Bounds.MinX), MinY = Math.Min(bounds.MinY, Bounds.MinY),
                    MaxX = Math.Max(bounds.MaxX, Bounds.MaxX), MaxY = Math.Max(bounds.MaxY, Bounds.MaxY) };
            Bounds = bounds;
            empty = false;
        }

        public void Clear()
        {
            cells.Clear();
            Bounds = new GridFieldBounds();
            empty = true;
            OnChanged();
        }

        public void BeginUpdate()
        {
            updating++;
        }

        public void EndUpdate()
        {
            if (--updating == 0 && changedWhileUpdating)
            {
                changedWhileUpdating = false;
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }

        void OnChanged()
        {
            if (updating > 0)
                changedWhileUpdating = true;
            else
                Changed?.Invoke(this, EventArgs.Empty);
        }

        public IEnumerator<T> GetEnumerator()
        {
            var bounds = Bounds;
            for (int y = bounds.MinY; y <= bounds.MaxY; y++)
                for (int x = bounds.MinX; x <= bounds.MaxX; x++)
                    yield return this[x, y];
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
