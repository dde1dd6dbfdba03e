/*
 * Keeps the live list of animals, loads each type's sprite animations from disk, spawns animals on
 * request from spawners, and passes per-frame updates, hit tests, damage and drawing on to each
 * animal. LoadContent must run before Draw, because the 1x1 white texture given to every animal's
 * Draw is created there. It must also run before spawning, because each new animal takes whatever
 * animation set was loaded for its type at that moment. Update walks the list backwards so that
 * removing dead or distant animals does not skip entries, and it raises OnDrops for dead animals
 * that still have drops.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Buildaria.Items;
using Buildaria.Rendering;
using Buildaria.World;

namespace Buildaria.Entities
{
    /// <summary>
    /// Manages animals in the game world with sprite-based animations
    /// </summary>
    public class AnimalManager
    {
        /// <summary>
        /// Filled only by LoadAnimations; a type with no folder or no frames has no entry, so its
        /// animals are built with whatever TryGetValue yields for a missing key.
        /// </summary>
        private readonly Dictionary<AnimalType, AnimalAnimationSet> _animationsByType = new();
        private List<Animal> _animals;
        private readonly GameWorld _world;
        /// <summary>
        /// Passed unchanged to every Animal this manager creates; it may be null.
        /// </summary>
        private readonly Action<float>? _dealDamageToPlayer;
        private Random _random;
        /// <summary>
        /// An animal farther than this from the player, in the same units as positions, is removed
        /// in Update whether it is alive or dead.
        /// </summary>
        private const float DespawnDistance = 80f;
        private Texture2D _pixelTexture;

        public AnimalManager(GameWorld world, Action<float>? dealDamageToPlayer = null)
        {
            _world = world;
            _animals = new List<Animal>();
            _random = new Random();
            _dealDamageToPlayer = dealDamageToPlayer;
        }

        public void LoadContent(GraphicsDevice graphicsDevice, string assetsPath, Action<string>? onProgress = null)
        {
            _pixelTexture = new Texture2D(graphicsDevice, 1, 1);
            _pixelTexture.SetData(new[] { Color.White });
            LoadAnimations(graphicsDevice, assetsPath, onProgress);
        }

        public event Action<Vector2, List<Item>>? OnDrops;

        public void Update(float deltaTime, Vector2 playerPos)
        {
            // Iterating from the end keeps the indices of unvisited animals valid when RemoveAt
            // shifts later entries down.
            for (int i = _animals.Count - 1; i >= 0; i--)
            {
                var animal = _animals[i];
                animal.Update(deltaTime, playerPos);

                if (animal.IsDead)
                {
                    // This runs on any update in which the animal is dead, before the removal
                    // check, so even a dead animal that is about to be despawned for distance gets
                    // its drops raised.
                    var drops = animal.GetDrops();
                    if (drops.Count > 0)
                    {
                        OnDrops?.Invoke(animal.Position, drops);
                    }
                }

                // Distance is measured after the animal's own Update, so an animal that wanders
                // beyond 80 units in this frame is dropped immediately.
                float distance = Vector2.Distance(animal.Position, playerPos);
                if (animal.ShouldRemove || distance > DespawnDistance)
                {
                    _animals.RemoveAt(i);
                }
            }
        }

        public int CountAnimalsNear(Vector2 pos, float radius)
        {
            // Comparing squared lengths avoids a square root; dead animals are skipped so that
            // corpses do not count toward a spawner's population cap.
            float radiusSq = radius * radius;
            int count = 0;
            foreach (var a in _animals)
            {
                if (!a.IsDead && (a.Position - pos).LengthSquared() <= radiusSq)
                    count++;
            }
            return count;
        }

        public bool TrySpawnFromSpawner(Vector2 spawnerPos, AnimalType type, Random rng)
        {
            bool isFlying = type == AnimalType.FlyingMob1 || type == AnimalType.FlyingMob2;

            // Makes up to 8 attempts; each picks x within 6 blocks of the spawner (Next's upper
            // bound is exclusive) and clamps it to 10 blocks from either world edge.
            for (int attempt = 0; attempt < 8; attempt++)
            {
                int dx = rng.Next(-6, 7);
                int x = (int)spawnerPos.X + dx;
                x = Math.Clamp(x, 10, _world.WidthInBlocks - 10);

                if (isFlying)
                {
                    // Flying mobs take a row offset of -3 to +1 from the spawner and need both
                    // that cell and the cell one row up to be air.
                    int y = (int)spawnerPos.Y + rng.Next(-3, 2);
                    y = Math.Clamp(y, 5, _world.HeightInBlocks - 5);
                    if (_world.GetBlock(BlockLayer.Front, x, y) == BlockType.Air &&
                        _world.GetBlock(BlockLayer.Front, x, y - 1) == BlockType.Air)
                    {
                        _animationsByType.TryGetValue(type, out var flyAnimSet);
                        _animals.Add(new Animal(type, new Vector2(x, y), _world, flyAnimSet, _dealDamageToPlayer));
                        return true;
                    }
                }
                else
                {
                    // For example, with the spawner at y 40 and the first solid block below it at
                    // 43, groundY is 43 and the animal is placed at row 42.
                    int groundY = FindGroundLevelNear(x, (int)spawnerPos.Y);
                    // A groundY of -1 means no solid block exists below in this column, and the
                    // attempt fails.
                    if (groundY >= 0 && groundY <= _world.HeightInBlocks - 5 && IsValidSpawnLocation(x, groundY))
                    {
                        _animationsByType.TryGetValue(type, out var groundAnimSet);
                        _animals.Add(new Animal(type, new Vector2(x, groundY - 1), _world, groundAnimSet, _dealDamageToPlayer));
                        return true;
                    }
                }
            }
            // Reached only after all 8 attempts fail; no animal is added.
            return false;
        }

        private int FindGroundLevelNear(int x, int nearY)
        {
            // Scans with increasing y, so it returns the first solid block at or below nearY;
            // larger y is lower, as placing animals at groundY - 1 shows.
            for (int y = Math.Max(0, nearY); y < _world.HeightInBlocks; y++)
            {
                if (BlockProperties.IsSolid(_world.GetBlock(BlockLayer.Front, x, y)))
                    return y;
            }
            return -1;
        }

        private bool IsValidSpawnLocation(int x, int groundY)
        {
            // Requires two empty cells stacked on the ground block, one for the feet and one above
            // it.
            var feet = _world.GetBlock(BlockLayer.Front, x, groundY - 1);
            var above = _world.GetBlock(BlockLayer.Front, x, groundY - 2);
            return feet == BlockType.Air && above == BlockType.Air;
        }

        /// <summary>
        /// Returns the first living match in list order, not the nearest one. For a 1x1 animal at
        /// (10, 5), the centre is (10.5, 5.5), and with radius 0.5 the point must lie closer than
        /// 1.0 to that centre.
        /// </summary>
        public Animal? GetAnimalAt(Vector2 position, float radius)
        {
            foreach (var animal in _animals)
            {
                if (animal.IsDead) continue;
                
                Vector2 animalCenter = new Vector2(
                    animal.Position.X + animal.Width / 2f,
                    animal.Position.Y + animal.Height / 2f
                );

                if (Vector2.Distance(animalCenter, position) < radius + Math.Max(animal.Width, animal.Height) / 2f)
                {
                    return animal;
                }
            }
            return null;
        }

        public void AttackAt(Vector2 position, float radius, float damage)
        {
            foreach (var animal in _animals)
            {
                if (animal.IsDead) continue;

                float animalX = animal.Position.X + animal.Width / 2f;
                float animalY = animal.Position.Y + animal.Height / 2f;

                // Unlike GetAnimalAt, this adds the full larger dimension rather than half of it,
                // and it damages every living animal in range. For a 1x2 animal and radius 1, a
                // hit needs a distance under 3.
                if (Vector2.Distance(new Vector2(animalX, animalY), position) < radius + Math.Max(animal.Width, animal.Height))
                {
                    animal.TakeDamage(damage);
                }
            }
        }

        public void Draw(SpriteBatch spriteBatch, Camera3D camera)
        {
            foreach (var animal in _animals)
            {
                animal.Draw(spriteBatch, camera, _pixelTexture);
            }
        }

        /// <summary>
        /// Includes dead animals that Update has not yet removed.
        /// </summary>
        public int AnimalCount => _animals.Count;

        private void LoadAnimations(GraphicsDevice graphicsDevice, string assetsPath, Action<string>? onProgress = null)
        {
            // Clearing first means a repeated LoadContent replaces the sets instead of mixing old
            // and new entries.
            _animationsByType.Clear();

            var folderByType = new Dictionary<AnimalType, string>
            {
                { AnimalType.Chicken, "Bird" },
                { AnimalType.Boar, "Boar" },
                { AnimalType.Sheep, "Snail" },
                { AnimalType.Deer, "Hedgehog" },
                { AnimalType.Rabbit, "Mouse" },
                { AnimalType.Goat, "Monkey" },
                { AnimalType.FlyingMob1, "flyingmob1" },
                { AnimalType.Skeleton1, "skeleton1" },
                { AnimalType.FlyingMob2, "flyingmob2" },
                { AnimalType.Skeleton2, "skeleton2" }
            };

            int loaded = 0;
            int total = folderByType.Count;
            foreach (var (type, folder) in folderByType)
            {
                // The counter advances before the folder check, so progress reaches total/total
                // even when some folders are absent.
                onProgress?.Invoke($"Loading animals... ({folder} {++loaded}/{total})");
                string basePath = Path.Combine(assetsPath, "Animals", folder);
                if (!Directory.Exists(basePath))
                    continue;

                var animSet = new AnimalAnimationSet();
                // Each subdirectory is one animation keyed by its directory name. Frames are
                // sorted by their full path string, so numbered file names need equal-width
                // numbers to stay in numeric order.
                foreach (var dir in Directory.GetDirectories(basePath))
                {
                    string animationName = Path.GetFileName(dir);
                    var frameFiles = Directory.GetFiles(dir, "*.png")
                        .OrderBy(f => f)
                        .ToArray();
                    if (frameFiles.Length == 0) continue;

                    var frames = new List<Texture2D>();
                    foreach (var framePath in frameFiles)
                    {
                        // The using declaration closes each file as soon as its texture has been
                        // read.
                        using var stream = File.OpenRead(framePath);
                        frames.Add(Texture2D.FromStream(graphicsDevice, stream));
                    }

                    if (frames.Count > 0)
                        animSet.Animations[animationName] = frames.ToArray();
                }

                // A type is registered only if at least one of its animations had frames.
                if (animSet.Animations.Count > 0)
                    _animationsByType[type] = animSet;
            }
        }
    }
}
