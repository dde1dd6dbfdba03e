/*
 * Holds every spawner and ticks each one with a shared AnimalManager and a single Random seeded
 * from the world seed plus a fixed offset. Spawn choices therefore depend on the seed and on the
 * order of calls.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Buildaria.Entities
{
    /// <summary>
    /// Manages all mob spawners in the world.
    /// </summary>
    public class MobSpawnerManager
    {
        private readonly List<MobSpawner> _spawners = new();
        private readonly AnimalManager _animalManager;
        private readonly System.Random _rng;

        public IReadOnlyList<MobSpawner> Spawners => _spawners;

        public MobSpawnerManager(AnimalManager animalManager, int seed)
        {
            _animalManager = animalManager;
            _rng = new System.Random(seed + 55555);
        }

        public void AddSpawner(MobSpawner spawner) => _spawners.Add(spawner);

        /// <summary>
        /// Removes only the spawners; animals they already spawned stay in the AnimalManager.
        /// </summary>
        public void Clear() => _spawners.Clear();

        public void Update(float deltaTime, Vector2 playerPos)
        {
            foreach (var spawner in _spawners)
                spawner.Update(deltaTime, playerPos, _animalManager, _rng);
        }
    }
}
