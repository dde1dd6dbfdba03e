/*
 * Models dropped items and moves them every frame. An ItemDrop holds one item, or a backpack's
 * item list, together with position, velocity, spin and bob state. ItemDropManager owns all drops:
 * Spawn, SpawnMany and SpawnBackpack add them with a random upward toss. Update then animates spin
 * and bob, pulls nearby drops toward the player, applies gravity and a one-tile floor check, and
 * removes drops once their contents reach the inventory or the profile's coin count. Draw projects
 * each drop through the camera to size and place a rotating icon looked up with GetIcon.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Buildaria.Core;
using Buildaria.Items;
using Buildaria.Rendering;
using Buildaria.World;

namespace Buildaria.Entities
{
    /// <summary>
    /// A dropped item sitting in the world that bobs and spins until picked up.
    /// Backpacks carry a list of items that are picked up together.
    /// </summary>
    public sealed class ItemDrop
    {
        /// <summary>
        /// For a backpack this is the Backpack item, used for the icon; the items handed over on
        /// pickup come from BackpackContents.
        /// </summary>
        public Item Item { get; }
        public List<Item>? BackpackContents { get; }
        /// <summary>
        /// A non-null but empty list does not count, so such a drop is picked up as its single
        /// Item.
        /// </summary>
        public bool IsBackpack => BackpackContents != null && BackpackContents.Count > 0;

        /// <summary>
        /// Treated as the top-left corner with y growing downward; the floor check uses Position.Y
        /// + Size as the bottom edge.
        /// </summary>
        public Vector2 Position;
        public Vector2 Velocity;
        public float Rotation;
        public float SpinSpeed;
        /// <summary>
        /// Added only when drawing; the bob does not affect physics or pickup distance.
        /// </summary>
        public float BobOffset;
        public float BobTimer;
        public float Size; // world units (square)

        public ItemDrop(Item item, Vector2 position, Vector2 velocity, float size, List<Item>? backpackContents = null)
        {
            Item = item;
            Position = position;
            Velocity = velocity;
            Size = size;
            BackpackContents = backpackContents;
            Rotation = 0f;
            // Radians per second, since Rotation is passed straight to SpriteBatch.Draw.
            SpinSpeed = 3.2f;
            BobOffset = 0f;
            BobTimer = 0f;
        }
    }

    /// <summary>
    /// Manages all dropped items in the world; picks up when player is near.
    /// Dropped items get attracted toward the player when in range.
    /// </summary>
    public sealed class ItemDropManager
    {
        private readonly List<ItemDrop> _drops = new();
        private Texture2D _pixel;

        // Physics
        private const float Gravity = 18f; // world units/sec²
        /// <summary>
        /// Caps downward speed after gravity is added in Update.
        /// </summary>
        private const float MaxFallSpeed = 12f;

        // Pickup
        private const float PickupRadius = 0.75f; // world units — fallback instant pickup
        private const float AttractRadius = 2.6f; // world units — drops fly toward player inside this range
        private const float AttractForce = 28f; // world units/sec² of pull toward player
        private const float MaxAttractSpeed = 14f;

        public void LoadContent(GraphicsDevice graphicsDevice, string assetsPath)
        {
            _pixel = new Texture2D(graphicsDevice, 1, 1);
            _pixel.SetData(new[] { Color.White });
        }

        public void Spawn(Item item, Vector2 position)
        {
            // A null item is ignored and adds no drop.
            if (item == null) return;
            var rng = Random.Shared;
            // vx falls in [-1.2, 1.2), and vy falls in (-5.2, -3.4]; negative is upward, so every
            // drop is first tossed up.
            float vx = (float)(rng.NextDouble() * 2.0 - 1.0) * 1.2f;
            float vy = -3.4f - (float)rng.NextDouble() * 1.8f;
            float size = 0.35f; // small icon
            _drops.Add(new ItemDrop(item, position, new Vector2(vx, vy), size));
        }

        public void SpawnMany(IEnumerable<Item> items, Vector2 position)
        {
            if (items == null) return;
            int k = 0;
            foreach (var it in items)
            {
                // Arranges items in rows of three: k 0, 1 and 2 get x offsets -0.2, 0 and 0.2, and
                // each later row is lifted 0.15 higher, so k 3 gets (-0.2, -0.15).
                var offset = new Vector2((k % 3) * 0.2f - 0.2f, -((k / 3) * 0.15f));
                Spawn(it, position + offset);
                k++;
            }
        }

        public void SpawnBackpack(List<Item> items, Vector2 position)
        {
            // Null or empty lists drop nothing, which matches IsBackpack treating empty lists as
            // ordinary items.
            if (items == null || items.Count == 0) return;
            var rng = Random.Shared;
            float vx = (float)(rng.NextDouble() * 2.0 - 1.0) * 0.6f;
            float vy = -3.8f - (float)rng.NextDouble() * 1.4f;
            float size = 0.55f;
            var drop = new ItemDrop(ItemRegistry.CreateItem("Backpack", 1), position, new Vector2(vx, vy), size, items);
            // Spins more slowly than the 3.2 default given to single items.
            drop.SpinSpeed = 1.2f;
            _drops.Add(drop);
        }

        /// <summary>
        /// When allowPickup is false, both pickup and attraction are skipped, but bobbing, spinning
        /// and falling still run.
        /// </summary>
        public void Update(float deltaTime, Vector2 playerPos, Inventory inventory, GameWorld world, CharacterProfile? profile = null, bool allowPickup = true)
        {
            for (int i = _drops.Count - 1; i >= 0; i--)
            {
                var d = _drops[i];
                d.BobTimer += deltaTime * 3.5f;
                d.BobOffset = MathF.Sin(d.BobTimer) * 0.07f;
                d.Rotation += d.SpinSpeed * deltaTime;

                // The target is the player position plus half a unit on each axis.
                var toPlayer = (playerPos + new Vector2(0.5f, 0.5f)) - d.Position;
                float dist = toPlayer.Length();

                // Fallback: instant pickup when within pickup radius.
                if (allowPickup && dist <= PickupRadius)
                {
                    if (d.IsBackpack)
                    {
                        // Backpack pickup is all or nothing, and clones of the contents are added.
                        // If they do not fit, the drop stays, and because attraction sits in an
                        // else branch, it is not pulled while it is inside PickupRadius.
                        if (inventory.CanFitItems(d.BackpackContents!))
                        {
                            foreach (var it in d.BackpackContents!)
                                inventory.AddItem(it.Clone());
                            _drops.RemoveAt(i);
                            continue;
                        }
                    }
                    else if (d.Item.ItemId == "Coin" && profile != null)
                    {
                        profile.Coins += d.Item.StackSize;
                        _drops.RemoveAt(i);
                        continue;
                    }
                    else if (inventory.AddItem(d.Item))
                    {
                        _drops.RemoveAt(i);
                        continue;
                    }
                }
                else if (allowPickup && dist <= AttractRadius && dist > 0.01f)
                {
                    // At 60 frames per second this adds about 0.47 units/sec per frame toward the
                    // player, with total speed capped at 14.
                    var dir = toPlayer / dist;
                    d.Velocity += dir * (AttractForce * deltaTime);

                    if (d.Velocity.LengthSquared() > MaxAttractSpeed * MaxAttractSpeed)
                        d.Velocity = Vector2.Normalize(d.Velocity) * MaxAttractSpeed;
                }

                // Gravity is added after attraction, so on the vertical axis the 28 pull competes
                // with the 18 of gravity.
                d.Velocity = new Vector2(d.Velocity.X, MathF.Min(d.Velocity.Y + Gravity * deltaTime, MaxFallSpeed));
                Vector2 nextPos = d.Position + d.Velocity * deltaTime;

                // Only the single tile under the bottom-left point is tested; there is no wall or
                // ceiling check.
                float bottom = nextPos.Y + d.Size;
                int tileX = (int)MathF.Floor(nextPos.X);
                int tileY = (int)MathF.Floor(bottom);
                if (BlockProperties.IsSolid(world.GetBlock(BlockLayer.Front, tileX, tileY)))
                {
                    // This snaps the bottom onto the tile's top edge. For tileY 7 and Size 0.35, Y
                    // becomes 6.65, and horizontal speed is cut to 20% on each landing.
                    nextPos.Y = tileY - d.Size;
                    d.Velocity = new Vector2(d.Velocity.X * 0.2f, 0f);
                }

                d.Position = nextPos;
            }
        }

        public void Draw(SpriteBatch spriteBatch, Camera3D camera)
        {
            if (_drops.Count == 0) return;
            var vp = spriteBatch.GraphicsDevice.Viewport;
            foreach (var d in _drops)
            {
                var tex = GetIcon(d.Item);
                if (tex == null) continue;

                float wsize = d.Size;
                // World y is negated for the camera; the corners sit at a fixed depth of 0.7.
                var topLeft = new Vector3(d.Position.X, -(d.Position.Y + d.BobOffset), 0.7f);
                var topRight = new Vector3(d.Position.X + wsize, -(d.Position.Y + d.BobOffset), 0.7f);
                var bottomLeft = new Vector3(d.Position.X, -(d.Position.Y + wsize + d.BobOffset), 0.7f);
                var p0 = vp.Project(topLeft, camera.ProjectionMatrix, camera.ViewMatrix, Matrix.Identity);
                var p1 = vp.Project(topRight, camera.ProjectionMatrix, camera.ViewMatrix, Matrix.Identity);
                var p2 = vp.Project(bottomLeft, camera.ProjectionMatrix, camera.ViewMatrix, Matrix.Identity);
                float w = MathF.Abs(p1.X - p0.X);
                float h = MathF.Abs(p2.Y - p0.Y);
                // Uses the smaller projected side but never less than 10 pixels, so distant drops
                // stay visible.
                float drawSize = MathF.Max(10f, MathF.Min(w, h));
                // Because rotation is about the texture centre, the destination is the drop's
                // projected centre, so the icon is centred on the drop.
                var origin = new Vector2(p0.X + w / 2f, p0.Y + h / 2f);
                var dest = new Rectangle((int)origin.X, (int)origin.Y, (int)drawSize, (int)drawSize);

                spriteBatch.Draw(
                    tex,
                    dest,
                    null,
                    Color.White,
                    d.Rotation,
                    new Vector2(tex.Width / 2f, tex.Height / 2f),
                    SpriteEffects.None,
                    0f);
            }
        }

        /// <summary>
        /// A block item is looked up only in BlockIcons by its BlockType; if that lookup misses, it
        /// returns null without trying ItemIcons. Draw skips any drop whose icon is null.
        /// </summary>
        internal static Texture2D? GetIcon(Item? item)
        {
            if (item == null) return null;
            if (item.Type == ItemType.Block && item.BlockType.HasValue)
            {
                if (IconCache.BlockIcons != null && IconCache.BlockIcons.TryGetValue(item.BlockType.Value, out var blockTex))
                    return blockTex;
                return null;
            }
            if (IconCache.ItemIcons != null && IconCache.ItemIcons.TryGetValue(item.ItemId, out var itemTex))
                return itemTex;
            return null;
        }

        public void Unload()
        {
            // Setting the field to null afterwards makes a second Unload harmless; LoadContent
            // creates a new texture.
            _pixel?.Dispose();
            _pixel = null!;
        }
    }
}
