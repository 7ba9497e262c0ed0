/*
 * Keeps one placed/total count per order id and raises Version on every real change, so comparing
 * Version tells whether anything changed.
 */
using System.Collections.Generic;

namespace FullQueue.Core
{
    /// <summary>How many build things of a store's order are already placed, remembered by
    /// the order's id (pure object).</summary>
    public sealed class StoreCounts
    {
        private readonly Dictionary<long, StoreCount> _counts = new();
        public int Version { get; private set; }

        public void Set(long parentId, int placed, int total)
        {
            // A total of 0 or less removes the entry instead of storing it, and Version moves only
            // if an entry was there.
            if (total <= 0)
            {
                if (_counts.Remove(parentId)) Version++;
                return;
            }

            var count = new StoreCount(placed, total);
            // Setting an equal count again leaves Version unchanged.
            if (_counts.TryGetValue(parentId, out var old) && old == count) return;
            _counts[parentId] = count;
            Version++;
        }

        public StoreCount? Of(long parentId) =>
            _counts.TryGetValue(parentId, out var count) ? count : null;

        public void Clear()
        {
            if (_counts.Count == 0) return;
            _counts.Clear();
            Version++;
        }
    }
}
