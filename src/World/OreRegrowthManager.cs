using System;
using System.Collections.Generic;

namespace Buildaria.World
{
    /// <summary>Queued ore regrowth entry.</summary>
    public readonly struct RegrowthEntry
    {
        /// <summary>X coordinate of the mined block in world block coordinates.</summary>
        public readonly int X;
        /// <summary>Y coordinate of the mined block in world block coordinates.</summary>
        public readonly int Y;
        /// <summary>Type of ore to regrow at this position.</summary>
        public readonly BlockType BlockType;
        /// <summary>Absolute UTC time at which regrowth should occur.</summary>
        public readonly DateTime RegrowAt;

        /// <summary>Creates a RegrowthEntry.</summary>
        public RegrowthEntry(int x, int y, BlockType blockType, DateTime regrowAt)
        {
            X = x;
            Y = y;
            BlockType = blockType;
            RegrowAt = regrowAt;
        }
    }

    /// <summary>
    /// Manages deferred ore regrowth. When an ore block is mined, it is scheduled
    /// to regrow after a configurable duration. Each frame, expired entries are
    /// processed and the ore is restored to the world layer.
    /// </summary>
    public class OreRegrowthManager
    {
        private readonly List<RegrowthEntry> _entries = new List<RegrowthEntry>();

        /// <summary>Number of pending regrowth entries.</summary>
        public int Count { get { return _entries.Count; } }

        /// <summary>Schedule the given block to regrow after its configured interval.</summary>
        /// <param name="x">Block X position (global coordinates).</param>
        /// <param name="y">Block Y position (global coordinates).</param>
        /// <param name="blockType">The block type that was mined.</param>
        public void ScheduleRegrowth(int x, int y, BlockType blockType)
        {
            // A null interval means this block type never regrows, and nothing is queued.
            float? regrowSec = BlockProperties.GetRegrowSeconds(blockType);
            if (!regrowSec.HasValue) return;

            DateTime regrowAt = DateTime.UtcNow.AddSeconds(regrowSec.Value);
            // Sorted insertion so ProcessExpired can check only index 0.
            var entry = new RegrowthEntry(x, y, blockType, regrowAt);
            int lo = 0, hi = _entries.Count;
            // Upper-bound binary search keeps the list ordered by RegrowAt, and entries with equal
            // times stay in insertion order (FIFO).
            while (lo < hi) { int m = (lo+hi)/2; if (_entries[m].RegrowAt <= regrowAt) lo=m+1; else hi=m; }
            _entries.Insert(lo, entry);
        }

        /// <summary>Process all expired regrowth entries and restore blocks to the world.</summary>
        public void ProcessExpired(GameWorld world)
        {
            var now = DateTime.UtcNow;
            // Because the list is sorted, the loop stops at the first entry that is not yet due;
            // each pass costs O(removed times n) because of RemoveAt(0).
            while (_entries.Count > 0 && _entries[0].RegrowAt <= now)
            {
                var entry = _entries[0];
                // The entry is removed before the world check, so a blocked regrowth is dropped
                // and never retried.
                _entries.RemoveAt(0);

                // Only restore if the spot is still air and lies on a
                // natural wall.
                if (world.GetBlock(BlockLayer.Front, entry.X, entry.Y) == BlockType.Air &&
                    world.IsNaturalWall(entry.X, entry.Y))
                {
                    world.SetBlock(BlockLayer.Front, entry.X, entry.Y, entry.BlockType);
                }
            }
        }

        /// <summary>Gets a readonly view of the pending regrowth entries.</summary>
        public IReadOnlyList<RegrowthEntry> Entries { get { return _entries; } }

        /// <summary>Adds a pre-existing regrowth entry (used during load).</summary>
        public void AddRaw(RegrowthEntry entry)
        {
            // This appends without sorting, so entries must arrive in RegrowAt order or
            // ProcessExpired may hold back due entries behind a later one.
            _entries.Add(entry);
        }
    }
}
