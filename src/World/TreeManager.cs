using System;
using System.Collections.Generic;
using Buildaria.Items;

namespace Buildaria.World
{
    /// <summary>
    /// Manages all live tree instances in a world.
    /// Each tree is stored by a unique int id and its constituent blocks are
    /// written to the Back layer. A parallel 2D id array gives O(1) per-block
    /// lookup from any world (x,y) position.
    /// </summary>
    public class TreeManager
    {
        private readonly Dictionary<int, TreeInstance> _treesById = new Dictionary<int, TreeInstance>();
        private int _nextId;

        /// <summary>All live tree instances (read-only view).</summary>
        public IReadOnlyCollection<TreeInstance> Trees => _treesById.Values;

        /// <summary>
        /// Parallel 2D array: treeIdGrid[x,y] = treeId (-1 if no tree there).
        /// Matches Back layer coordinates.
        /// </summary>
        private int[,] _treeIdGrid;
        private int _worldWidth;
        private int _worldHeight;

        /// <summary>Width of the managed world in blocks (set by Initialize).</summary>
        public int WorldWidth => _worldWidth;

        /// <summary>Allocates the parallel id grid and marks all cells as empty.</summary>
        public void Initialize(int worldWidth, int worldHeight)
        {
            _worldWidth = worldWidth;
            _worldHeight = worldHeight;
            // -1 marks an empty cell, because id 0 is a valid tree id.
            _treeIdGrid = new int[worldWidth, worldHeight];
            for (int x = 0; x < worldWidth; x++)
                for (int y = 0; y < worldHeight; y++)
                    _treeIdGrid[x, y] = -1;
        }

        /// <summary>
        /// Returns true when all Back-layer cells that the tree template defines
        /// are currently Air and all such cells are within world bounds.
        /// </summary>
        public bool CanPlant(int rootX, int rootY, TreeType type, GameWorld world)
        {
            byte[,] template = TreeTemplates.Get(type);
            int rows = template.GetLength(0);
            int cols = template.GetLength(1);
            // Trees are centred horizontally (for a 5-wide template localX = 2) and the template's
            // bottom row sits at rootY, so the tree grows upward from its root.
            int localX = cols / 2;

            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < cols; col++)
                {
                    if (template[row, col] == 0) continue;

                    int wx = rootX - localX + col;
                    int wy = rootY - (rows - 1) + row;

                    // Unlike WriteBlocks, any cell out of bounds rejects the whole tree here.
                    if (wx < 0 || wx >= _worldWidth || wy < 0 || wy >= _worldHeight)
                        return false;

                    // Tree block position must be free (Air) on the back layer.
                    if (world.GetBlock(BlockLayer.Back, wx, wy) != BlockType.Air)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Plants a tree: writes its blocks to the Back layer and registers it
        /// in the tree id array for O(1) per-block lookup.
        /// </summary>
        public void PlantTree(TreeInstance tree, GameWorld world)
        {
            // PlantTree does not call CanPlant itself; the caller has to check first, or an
            // existing Back block is overwritten.
            tree.Id = _nextId++;
            _treesById[tree.Id] = tree;

            WriteBlocks(tree, world, write: true);
        }

        /// <summary>
        /// Clears the tree id grid and regenerates it from the stored
        /// tree instances. Does not write any blocks to the world.
        /// </summary>
        public void RebuildGrid()
        {
            if (_treeIdGrid == null) return;

            for (int x = 0; x < _worldWidth; x++)
                for (int y = 0; y < _worldHeight; y++)
                    _treeIdGrid[x, y] = -1;

            foreach (var tree in _treesById.Values)
                WriteBlocks(tree, world: null, write: false);
        }

        /// <summary>Core block-writing / back-id-writing loop shared by PlantTree and RebuildGrid.</summary>
        private void WriteBlocks(TreeInstance tree, GameWorld world, bool write)
        {
            byte[,] template = TreeTemplates.Get(tree.Type);
            int rows = template.GetLength(0);
            int cols = template.GetLength(1);
            int localX = cols / 2;

            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < cols; col++)
                {
                    byte val = template[row, col];
                    if (val == 0) continue;

                    int wx = tree.X - localX + col;
                    int wy = tree.Y - (rows - 1) + row;

                    // Cells outside the world are skipped without error, so a partially clipped
                    // tree can exist.
                    if (wx < 0 || wx >= _worldWidth || wy < 0 || wy >= _worldHeight)
                        continue;

                    if (write && world != null)
                    {
                        BlockType blockType = TreeTemplates.GetBlockType(tree.Type, val);
                        world.SetBlock(BlockLayer.Back, wx, wy, blockType);
                    }

                    if (_treeIdGrid != null)
                        _treeIdGrid[wx, wy] = tree.Id;
                }
            }
        }

        // ── Back-layer query ─────────────────────────────────────────────────

        /// <summary>
        /// Returns the TreeInstance whose domain covers (x, y) on the Back layer,
        /// or null when no tree occupies that cell.  O(1) id-array lookup.
        /// </summary>
        public TreeInstance GetTreeAtBlock(int x, int y)
        {
            if (_treeIdGrid == null || x < 0 || x >= _worldWidth || y < 0 || y >= _worldHeight)
                return null;

            int id = _treeIdGrid[x, y];
            if (id < 0) return null;

            // A stale grid id with no matching instance gives null.
            _treesById.TryGetValue(id, out TreeInstance tree);
            return tree;
        }

        // ── Damage ────────────────────────────────────────────────────────────

        /// <summary>
        /// Applies damage to a tree tile.  Accumulates tree.CurrentDamage;
        /// removes the tree and returns drops only when CurrentDamage >= Durability.
        /// Returns null until the tree is fully felled.
        /// </summary>
        public List<Item> HitTree(TreeInstance tree, float damage, GameWorld world)
        {
            // Damage above Durability is not capped; the tree is removed on the hit that reaches
            // it.
            tree.CurrentDamage += damage;
            if (tree.CurrentDamage < tree.Durability)
                return null;   // not yet felled

            return RemoveTree(tree.Id, world);
        }

        // ── Removal ───────────────────────────────────────────────────────────

        /// <summary>
        /// Clears all Back-layer cells for the tree, removes it from the manager,
        /// and returns the drop items (wood + rare coin).
        /// </summary>
        public List<Item> RemoveTree(int treeId, GameWorld world)
        {
            if (!_treesById.TryGetValue(treeId, out TreeInstance tree))
                return new List<Item>();

            // Clear Back-layer blocks
            byte[,] template = TreeTemplates.Get(tree.Type);
            int rows = template.GetLength(0);
            int cols = template.GetLength(1);
            int localX = cols / 2;

            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < cols; col++)
                {
                    if (template[row, col] == 0) continue;

                    int wx = tree.X - localX + col;
                    int wy = tree.Y - (rows - 1) + row;

                    if (wx < 0 || wx >= _worldWidth || wy < 0 || wy >= _worldHeight)
                        continue;

                    // Every template cell is cleared to Air, even if the grid shows another tree
                    // owning it.
                    world.SetBlock(BlockLayer.Back, wx, wy, BlockType.Air);
                    if (_treeIdGrid != null)
                        _treeIdGrid[wx, wy] = -1;
                }
            }

            _treesById.Remove(treeId);

            return BuildDrops(tree);
        }

        // ── Drop calculation ──────────────────────────────────────────────────

        private static readonly Random _rng = new Random();

        private static List<Item> BuildDrops(TreeInstance tree)
        {
            var drops = new List<Item>();
            TreeStat stat = TreeStats.Stats[tree.Type];
            string logName = TreeTemplates.GetLogType(tree.Type).ToString();

            // DropCount logs — always
            drops.Add(ItemRegistry.CreateItem(logName, stat.DropCount));

            // 5 % chance to also drop a rare coin stack (1–7)
            if (_rng.NextDouble() < 0.05)
            {
                // Next(7) gives 0 to 6, so the coin count ranges from 1 to 7.
                int count = 1 + _rng.Next(7);
                drops.Add(ItemRegistry.CreateItem("Coin", count));
            }

            return drops;
        }

        // ── Raw management (save / load) ──────────────────────────────────────

        /// <summary>
        /// Adds a pre-existing tree instance directly to the manager without
        /// modifying the world (used when loading from save data).
        /// Call RebuildGrid() after all trees are loaded to sync the id array.
        /// </summary>
        public void AddTreeRaw(TreeInstance tree)
        {
            _treesById[tree.Id] = tree;
            // Keep _nextId ahead of any loaded id so new plantings don't collide.
            if (tree.Id >= _nextId)
                _nextId = tree.Id + 1;
        }

        /// <summary>Removes all tree instances and clears the id grid.</summary>
        public void Clear()
        {
            _treesById.Clear();
            // The id counter restarts at 0, so stale ids held elsewhere may later match new trees.
            _nextId = 0;
            if (_treeIdGrid != null)
                for (int x = 0; x < _worldWidth; x++)
                    for (int y = 0; y < _worldHeight; y++)
                        _treeIdGrid[x, y] = -1;
        }
    }
}
