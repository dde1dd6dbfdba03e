/*
 * Represents one spawner at a fixed block position. While the player is within ActivationRadius,
 * it counts down SpawnInterval and then asks AnimalManager to add at most one animal. The target
 * population is drawn fresh each time between MinCount and MaxCount, and a spawn is attempted only
 * if fewer living animals than that are within the same radius of the spawner.
 */
using System;
using Microsoft.Xna.Framework;

namespace Buildaria.Entities
{
    /// <summary>
    /// A mob spawner placed in the world during generation.
    /// Periodically attempts to spawn animals within a short radius.
    /// </summary>
    public class MobSpawner
    {
        public int X { get; }
        public int Y { get; }
        public SpawnerType Type { get; }

        private const float SpawnInterval = 10f; // 10 seconds per spawn
        private const int MinCount = 4;
        private const int MaxCount = 12;         // 4 + up to 8 more
        public const float ActivationRadius = 25f; // blocks away from player

        private float _spawnTimer;

        public MobSpawner(int x, int y, SpawnerType type)
        {
            X = x;
            Y = y;
            Type = type;
            // Starting at the full interval means the first spawn comes after 10 seconds spent in
            // range.
            _spawnTimer = SpawnInterval;
        }

        public void Update(float deltaTime, Vector2 playerPos, AnimalManager animalManager, Random rng)
        {
            float dist = Vector2.Distance(new Vector2(X, Y), playerPos);
            // While the player is away, the timer is frozen rather than reset.
            if (dist > ActivationRadius)
                return;

            _spawnTimer -= deltaTime;
            if (_spawnTimer > 0f)
                return;

            // The timer resets whether or not a spawn happens or succeeds.
            _spawnTimer = SpawnInterval;

            // rng.Next(9) gives 0 to 8, so the target is 4 to 12.
            int needed = MinCount + rng.Next(MaxCount - MinCount + 1);
            int currentCount = animalManager.CountAnimalsNear(new Vector2(X, Y), ActivationRadius);
            if (currentCount >= needed)
                return;

            var type = ResolveAnimalType(rng);
            // The result is ignored, so a failed placement simply waits for the next interval.
            animalManager.TrySpawnFromSpawner(new Vector2(X, Y), type, rng);
        }

        private AnimalType ResolveAnimalType(Random rng)
        {
            // Unlisted spawner types fall back to the food animal pool.
            return Type switch
            {
                SpawnerType.FoodAnimals => FoodAnimals[rng.Next(FoodAnimals.Length)],
                SpawnerType.BoarMob => BoarMobs[rng.Next(BoarMobs.Length)],
                SpawnerType.FlyingMob1 => FlyingMob1s[rng.Next(FlyingMob1s.Length)],
                SpawnerType.Skeleton1 => Skeleton1s[rng.Next(Skeleton1s.Length)],
                SpawnerType.FlyingMob2 => FlyingMob2s[rng.Next(FlyingMob2s.Length)],
                SpawnerType.Skeleton2 => Skeleton2s[rng.Next(Skeleton2s.Length)],
                _ => FoodAnimals[rng.Next(FoodAnimals.Length)]
            };
        }

        private static readonly AnimalType[] FoodAnimals = { AnimalType.Chicken, AnimalType.Sheep, AnimalType.Deer, AnimalType.Rabbit, AnimalType.Goat };
        private static readonly AnimalType[] BoarMobs = { AnimalType.Boar };
        private static readonly AnimalType[] FlyingMob1s = { AnimalType.FlyingMob1 };
        private static readonly AnimalType[] Skeleton1s = { AnimalType.Skeleton1 };
        private static readonly AnimalType[] FlyingMob2s = { AnimalType.FlyingMob2 };
        private static readonly AnimalType[] Skeleton2s = { AnimalType.Skeleton2 };
    }
}
