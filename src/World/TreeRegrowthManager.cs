using System;
using System.Collections.Generic;

namespace Buildaria.World
{
    /// <summary>A pending tree regrowth entry.</summary>
    public readonly struct TreeRegrowthEntry
    {
        public readonly int X;
        public readonly int Y;
        public readonly TreeType Type;
        public readonly DateTime RegrowAt;

        public TreeRegrowthEntry(int x, int y, TreeType type, DateTime regrowAt)
        {
            X = x;
            Y = y;
            Type = type;
            RegrowAt = regrowAt;
        }
    }

    /// <summary>
    /// Schedules tree regrowth.
    /// After a tree is felled, a new tree of the same type regrows at that location
    /// after a random interval defined in the TreeStats table (RegrowMinMin..RegrowMinMax minutes).
    ///
    /// Scheduling scope notes:
    /// - Timestamps use DateTime.UtcNow so queued regrowth remains comparable across process restarts.
    /// </summary>
    public class TreeRegrowthManager
    {
        private static readonly Random _rng = new Random();
        private readonly List<TreeRegrowthEntry> _entries = new List<TreeRegrowthEntry>();

        public int Count => _entries.Count;

        /// <summary>Gets a readonly view of the pending regrowth entries.</summary>
        public IReadOnlyList<TreeRegrowthEntry> Entries => _entries;

        /// <summary>Called when a tree is felled. Schedules a new tree to regrow after a random time.</summary>
        public void ScheduleRegrowth(TreeInstance tree)
        {
            TreeStat stat = TreeStats.Stats[tree.Type];
            // The time is uniform over [RegrowMinMin, RegrowMinMax) minutes; Oak, for example,
            // gets 20 to 40.
            double minutes = stat.RegrowMinMin + _rng.NextDouble() * (stat.RegrowMinMax - stat.RegrowMinMin);
            DateTime regrowAt = DateTime.UtcNow.AddMinutes(minutes);

            var entry = new TreeRegrowthEntry(tree.X, tree.Y, tree.Type, regrowAt);
            // Sorted insertion so ProcessExpired can check only index 0.
            int lo = 0, hi = _entries.Count;
            // Same upper-bound insertion as ore regrowth: ordered by time, FIFO when times are
            // equal.
            while (lo < hi) { int m = (lo+hi)/2; if (_entries[m].RegrowAt <= regrowAt) lo=m+1; else hi=m; }
            _entries.Insert(lo, entry);
        }

        /// <summary>
        /// Checks all pending regrowth entries; plants trees at positions whose time has come.
        /// Requires the plant location to be free on the Back layer.
        /// </summary>
        public void ProcessExpired(TreeManager treeManager, GameWorld world)
        {
            var now = DateTime.UtcNow;
            while (_entries.Count > 0 && _entries[0].RegrowAt <= now)
            {
                var entry = _entries[0];
                _entries.RemoveAt(0);

                var newTree = new TreeInstance { X = entry.X, Y = entry.Y, Type = entry.Type };
                // Plant only if the location is still clear (nothing was built there).
                if (treeManager.CanPlant(entry.X, entry.Y, entry.Type, world))
                {
                    treeManager.PlantTree(newTree, world);
                }
                // If blocked, the entry is discarded.
            }
        }

        /// <summary>Adds a pre-existing regrowth entry (used during load).</summary>
        public void AddRaw(TreeRegrowthEntry entry)
        {
            // This appends without sorting; the load order must be ascending by RegrowAt for
            // ProcessExpired to reach due entries.
            _entries.Add(entry);
        }
    }
}
