using System;
using Microsoft.Xna.Framework;
using Buildaria.Items;

namespace Buildaria.World
{
    /// <summary>
    /// Handles mining and block placement logic for the game world.
    /// </summary>
    public class MiningSystem
    {
        /// <summary> Maximum distance (blocks) the player can mine or place from. </summary>
        public const float MiningReach = 6f;

        private GameWorld _world;
        private Inventory _inventory;

        // Mining state
        private int _miningX;
        private int _miningY;
        private float _miningProgress;
        private float _miningDuration;
        private bool _isMining;
        private BlockType _miningBlockType;
        private BlockLayer _miningLayer;
        private float _lastHitTimer;
        private const float MiningDisplayTimeout = 0.5f;

        // Events
        public event Action<int, int, BlockType> OnBlockMined;
        public event Action<int, int, BlockType> OnBlockPlaced;

        /// <summary>Optional fairness check – return false to block mining.</summary>
        public Func<int, int, BlockType, bool> CanMineBlock { get; set; }

        public bool IsMining { get { return _isMining; } }
        public int MiningX { get { return _miningX; } }
        public int MiningY { get { return _miningY; } }
        public BlockLayer MiningLayer { get { return _miningLayer; } }
        public float MiningProgress { get { return _miningDuration > 0 ? _miningProgress / _miningDuration : 0; } }

        /// <summary>Creates a new MiningSystem.</summary>
        public MiningSystem(GameWorld world, Inventory inventory)
        {
            _world = world;
            _inventory = inventory;
        }

        /// <summary>Called on each arm-swing. Applies damage and starts/continues mining.</summary>
        public void ApplyHit(int blockX, int blockY, Vector2 playerPos, float hitDamage)
        {
            // The player's centre is taken as position plus (0.3, 0.7), half of the 0.6 by 1.4 box
            // used for the overlap test in TryPlaceBlock; reach is measured centre to centre.
            float playerCenterX = playerPos.X + 0.3f;
            float playerCenterY = playerPos.Y + 0.7f;
            Vector2 playerCenter = new Vector2(playerCenterX, playerCenterY);
            Vector2 blockCenter = new Vector2(blockX + 0.5f, blockY + 0.5f);
            float dist = Vector2.Distance(playerCenter, blockCenter);

            // Out of reach is ignored outright, so a miss leaves stored damage and the current
            // mining target as they were.
            if (dist > MiningReach) return;

            // Determine which layer has a mineable block
            BlockType bt = _world.GetBlock(BlockLayer.Front, blockX, blockY);
            BlockLayer layer = BlockLayer.Front;

            // Layers are searched Front, then Back, then Wall, and the first non-air one is mined;
            // an unmineable Front block stops the hit instead of falling through to the layers
            // behind it.
            if (bt != BlockType.Air)
            {
                if (!BlockProperties.IsMineable(bt))
                    return;
            }
            else
            {
                // Front is air, check Back
                BlockType bgType = _world.GetBlock(BlockLayer.Back, blockX, blockY);
                if (bgType != BlockType.Air)
                {
                    bt = bgType;
                    layer = BlockLayer.Back;
                }
                else
                {
                    // Back is also air, check Wall
                    BlockType wallType = _world.GetBlock(BlockLayer.Wall, blockX, blockY);
                    if (wallType != BlockType.Air)
                    {
                        bt = wallType;
                        layer = BlockLayer.Wall;
                    }
                }
            }

            // When all three layers are air, bt stays Air and this check rejects it.
            if (!BlockProperties.IsMineable(bt))
                return; // unbreakable block or empty column

            // Natural wall blocks in the Back layer cannot be mined.
            if (layer == BlockLayer.Back && _world.IsNaturalWall(blockX, blockY))
                return;

            // Fairness check: let the caller reject mining (e.g. region protection)
            if (CanMineBlock != null && !CanMineBlock(blockX, blockY, bt))
                return;

            // If switching to a different block, reset progress
            if (!_isMining || _miningX != blockX || _miningY != blockY || _miningLayer != layer || _miningBlockType != bt)
            {
                // Progress is not reset here despite the target change; damage lives per cell in
                // the world, so returning to a half-mined block resumes from its stored damage.
                _miningX = blockX;
                _miningY = blockY;
                _miningBlockType = bt;
                _miningLayer = layer;
            }

            // Keep damage continuous across mouse-up / reclick so mining behaves like accumulated work over time.
            float durability = BlockProperties.GetDurability(bt);
            // A durability of zero or less becomes 0.01 so the block breaks on the first hit and
            // MiningProgress never divides by zero.
            _miningDuration = durability <= 0 ? 0.01f : durability;

            // Damage is always stored through the Front damage slot, even when the Back or Wall
            // layer is being mined.
            float total = _world.GetFrontDamage(blockX, blockY);
            // Each hit adds at least 0.1, so a zero or negative hitDamage still makes progress;
            // with durability 1 that is at most ten hits.
            total += Math.Max(0.1f, hitDamage);
            _world.SetFrontDamage(blockX, blockY, total);

            // Show actual total damage so UI matches true mined state.
            _miningProgress = Math.Min(total, _miningDuration);

            _isMining = true;
            _lastHitTimer = MiningDisplayTimeout;

            // Complete mining if we've taken enough damage
            if (total >= _miningDuration)
            {
                // Second fairness check at completion time (chests may have been placed during mining)
                if (CanMineBlock != null && !CanMineBlock(_miningX, _miningY, _miningBlockType))
                {
                    // A completion veto wipes the stored damage, so mining has to start again from
                    // zero.
                    _world.SetFrontDamage(_miningX, _miningY, 0f);
                    _isMining = false;
                    _miningProgress = 0f;
                    return;
                }
                CompleteMining();
            }
        }

        /// <summary>
        /// Per-frame timer: stops mining display if no hit is received
        /// within MiningDisplayTimeout seconds.
        /// </summary>
        /// <param name="deltaTime">Time since last frame in seconds.</param>
        /// <param name="speedMultiplier">Unused.</param>
        public void UpdateMining(float deltaTime, float speedMultiplier = 1.0f)
        {
            if (!_isMining) return;

            // Each hit refills the timer to 0.5 s; once it runs out only the crack display stops,
            // and stored damage stays.
            _lastHitTimer -= deltaTime;
            if (_lastHitTimer <= 0)
            {
                // No hit for displayTimeout seconds - stop showing cracks.
                // Damage remains stored so mining can continue from current state.
                _isMining = false;
                _miningProgress = 0;
            }
        }

        private void CompleteMining()
        {
            BlockType minedType = _miningBlockType;
            // The mined layer is cleared together with its damage so a later block placed here
            // does not begin already cracked.
            _world.SetBlock(_miningLayer, _miningX, _miningY, BlockType.Air);
            _world.SetFrontDamage(_miningX, _miningY, 0f);
            // Mark this chunk + any adjacent chunk whose light may be affected by the removed block
            int cx = _miningX / Chunk.Size;
            int cy = _miningY / Chunk.Size;
            Chunk chunk = _world.GetChunk(cx, cy);
            if (chunk != null)
            {
                chunk.MarkDirty();
                int lx = _miningX % Chunk.Size;
                int ly = _miningY % Chunk.Size;
                // A block on a chunk edge can change light in the neighbouring chunk, so that
                // neighbour is marked dirty too; a missing neighbour is skipped.
                if (lx == 0) _world.GetChunk(cx - 1, cy)?.MarkDirty();
                if (lx == 15) _world.GetChunk(cx + 1, cy)?.MarkDirty();
                if (ly == 0) _world.GetChunk(cx, cy - 1)?.MarkDirty();
                if (ly == 15) _world.GetChunk(cx, cy + 1)?.MarkDirty();
            }
            // The event fires before the mining flags are cleared, so handlers still see IsMining
            // as true.
            OnBlockMined?.Invoke(_miningX, _miningY, minedType);
            _isMining = false;
            _miningProgress = 0;
        }

        /// <summary>Manually stops mining and resets state.</summary>
        public void StopMining()
        {
            _isMining = false;
            _miningProgress = 0;
            // Zeroing the timer means UpdateMining has nothing pending; stored world damage is
            // left untouched.
            _lastHitTimer = 0;
        }

        /// <summary>Attempts to place the currently selected block at the given position.</summary>
        public bool TryPlaceBlock(int blockX, int blockY, Vector2 playerPos)
        {
            // Check distance from the player's centre
            float playerCenterX = playerPos.X + 0.3f;
            float playerCenterY = playerPos.Y + 0.7f;
            Vector2 playerCenter = new Vector2(playerCenterX, playerCenterY);
            Vector2 blockCenter = new Vector2(blockX + 0.5f, blockY + 0.5f);
            float dist = Vector2.Distance(playerCenter, blockCenter);

            if (dist > MiningReach) return false;

            Item selectedItem = _inventory.SelectedItem;
            if (selectedItem == null || !selectedItem.BlockType.HasValue)
                return false;

            // Only Block and Station items place; an item that has a BlockType but some other
            // ItemType is refused.
            if (selectedItem.Type != ItemType.Block && selectedItem.Type != ItemType.Station)
                return false;

            BlockType toPlace = selectedItem.BlockType.Value;
            // The result of this call is discarded.
            BlockProperties.GetPlacementCategory(toPlace);
            if (!BlockProperties.IsPlaceable(toPlace))
                return false;

            // Choose the target layer from what is already placed here.
            BlockType wall  = _world.GetBlock(BlockLayer.Wall,  blockX, blockY);
            BlockType back  = _world.GetBlock(BlockLayer.Back,  blockX, blockY);
            BlockType front = _world.GetBlock(BlockLayer.Front, blockX, blockY);

            // A station needs Back to be free, whatever Wall and Front hold.
            bool isStation = selectedItem.Type == ItemType.Station;

            // Stations always go to Back layer (wall stays visible behind them).
            if (isStation && back != BlockType.Air) return false;

            // Ordinary blocks fill Wall first, then Back, then Front. Wall is used only when Back
            // is also empty, so nothing is placed behind an existing Back block.
            BlockLayer layer;
            if (isStation)
                layer = BlockLayer.Back;
            else if (wall == BlockType.Air && back == BlockType.Air)
                layer = BlockLayer.Wall;
            else if (back == BlockType.Air)
                layer = BlockLayer.Back;
            else if (front == BlockType.Air)
                layer = BlockLayer.Front;
            else
                return false;

            // A block needs a neighbour in any layer, or another block in a different layer at the same spot.
            bool hasNeighbors =
                _world.GetBlock(BlockLayer.Wall,  blockX - 1, blockY) != BlockType.Air ||
                _world.GetBlock(BlockLayer.Wall,  blockX + 1, blockY) != BlockType.Air ||
                _world.GetBlock(BlockLayer.Wall,  blockX,     blockY - 1) != BlockType.Air ||
                _world.GetBlock(BlockLayer.Wall,  blockX,     blockY + 1) != BlockType.Air ||
                _world.GetBlock(BlockLayer.Back,  blockX - 1, blockY) != BlockType.Air ||
                _world.GetBlock(BlockLayer.Back,  blockX + 1, blockY) != BlockType.Air ||
                _world.GetBlock(BlockLayer.Back,  blockX,     blockY - 1) != BlockType.Air ||
                _world.GetBlock(BlockLayer.Back,  blockX,     blockY + 1) != BlockType.Air ||
                _world.GetBlock(BlockLayer.Front, blockX - 1, blockY) != BlockType.Air ||
                _world.GetBlock(BlockLayer.Front, blockX + 1, blockY) != BlockType.Air ||
                _world.GetBlock(BlockLayer.Front, blockX,     blockY - 1) != BlockType.Air ||
                _world.GetBlock(BlockLayer.Front, blockX,     blockY + 1) != BlockType.Air;

            // Support is any non-air orthogonal neighbour in any layer, or another layer already
            // filled in the same cell; a block alone in empty space is refused.
            bool isSupported =
                hasNeighbors ||
                (layer != BlockLayer.Wall && wall != BlockType.Air) ||
                (layer != BlockLayer.Back && back != BlockType.Air) ||
                (layer != BlockLayer.Front && front != BlockType.Air);

            if (!isSupported)
                return false;

            // Block placement if player would be intersecting it
            if (layer == BlockLayer.Front)
            {
                // The player's box is 0.6 by 1.4 shrunk by 0.05 on each side, so a block that only
                // touches the player's edge can still be placed.
                float pMinX = playerPos.X + 0.05f;
                float pMaxX = playerPos.X + 0.6f - 0.05f;
                float pMinY = playerPos.Y + 0.05f;
                float pMaxY = playerPos.Y + 1.4f - 0.05f;
                if (blockX < pMaxX && blockX + 1 > pMinX &&
                    blockY < pMaxY && blockY + 1 > pMinY)
                {
                    return false;
                }
            }

            // Place the block
            _world.SetBlock(layer, blockX, blockY, toPlace);

            // Mark affected chunk dirty
            int cx = blockX / Chunk.Size;
            int cy = blockY / Chunk.Size;
            _world.GetChunk(cx, cy)?.MarkDirty();

            // Mark the chunk above/below/left/right if the block is at their edge
            int localX = blockX % Chunk.Size;
            int localY = blockY % Chunk.Size;
            // Neighbour chunks are dirtied even when this chunk is missing, unlike CompleteMining,
            // which dirties neighbours only when its own chunk exists.
            if (localX == 0) _world.GetChunk(cx - 1, cy)?.MarkDirty();
            if (localX == 15) _world.GetChunk(cx + 1, cy)?.MarkDirty();
            if (localY == 0) _world.GetChunk(cx, cy - 1)?.MarkDirty();
            if (localY == 15) _world.GetChunk(cx, cy + 1)?.MarkDirty();

            // Consume one block from selected stack
            _inventory.RemoveFromSelected(1);

            OnBlockPlaced?.Invoke(blockX, blockY, toPlace);
            return true;
        }
    }
}
