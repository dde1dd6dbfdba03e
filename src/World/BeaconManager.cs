/*
 * Keeps an in-memory list of named beacons with at most one beacon per block coordinate, because
 * adding at an occupied spot first removes the old entry there.
 */
using System.Collections.Generic;

namespace Buildaria.World
{
    /// <summary>
    /// Manages named beacons placed at block coordinates.
    /// </summary>
    public class BeaconManager
    {
        private readonly List<BeaconEntry> _beacons = new List<BeaconEntry>();

        public IReadOnlyList<BeaconEntry> Beacons => _beacons;

        /// <summary>
        /// Count plus one, so an empty list yields 1. Removals lower the count, so it can return a
        /// value it has returned before.
        /// </summary>
        public int NextSequentialIndex => _beacons.Count + 1;

        public void AddBeacon(string name, int x, int y)
        {
            RemoveBeacon(x, y);
            _beacons.Add(new BeaconEntry(name, x, y));
        }

        public bool RemoveBeacon(int x, int y)
        {
            return _beacons.RemoveAll(b => b.X == x && b.Y == y) > 0;
        }
    }

    /// <summary>
    /// A named beacon at a block position.
    /// </summary>
    public sealed class BeaconEntry
    {
        public string Name { get; }
        public int X { get; }
        public int Y { get; }

        public BeaconEntry(string name, int x, int y)
        {
            Name = name;
            X = x;
            Y = y;
        }
    }
}
