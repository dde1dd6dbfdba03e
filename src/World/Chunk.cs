/*
 * Stores one square chunk of blocks: three block layers, per-cell front-layer damage and a
 * natural-wall flag, plus three lazily built meshes. Block edits set MeshDirty, and BuildMeshes
 * rebuilds the wall, back and front meshes at increasing depth and then clears the flag.
 * Coordinates are local, from 0 to Size - 1. Reads outside that range return Air, 0 or false, and
 * writes outside it are ignored.
 */
using System;
using Buildaria.Rendering;

namespace Buildaria.World
{
    /// <summary>
    /// 16x16 section of the world
    /// </summary>
    public class Chunk
    {
        public const int Size = 16;

        /// <summary>
        /// The first index is the BlockLayer's integer value, with room for three layers; the next
        /// two are local X and Y.
        /// </summary>
        private readonly BlockType[,,] _blocks;
        /// <summary>
        /// Damage value per cell, kept only for the front layer and never negative.
        /// </summary>
        private readonly float[,] _frontDamage;
        private readonly bool[,] _naturalWall;

        public int ChunkX { get; }
        public int ChunkY { get; }

        public ChunkMesh FrontMesh { get; private set; }
        public ChunkMesh BackMesh { get; private set; }
        public ChunkMesh WallMesh { get; private set; }

        /// <summary>
        /// Starts true, so a new chunk reports that it needs meshes.
        /// </summary>
        public bool MeshDirty { get; set; } = true;
        public bool IsLoaded { get; private set; }

        public Chunk(int chunkX, int chunkY)
        {
            ChunkX = chunkX;
            ChunkY = chunkY;
            _blocks = new BlockType[3, Size, Size];
            _frontDamage = new float[Size, Size];
            _naturalWall = new bool[Size, Size];
            IsLoaded = false;
        }

        public BlockType GetBlock(BlockLayer layer, int localX, int localY)
        {
            if (localX < 0 || localX >= Size || localY < 0 || localY >= Size)
            {
                return BlockType.Air;
            }

            return _blocks[(int)layer, localX, localY];
        }

        public void SetBlock(BlockLayer layer, int localX, int localY, BlockType type)
        {
            if (localX < 0 || localX >= Size || localY < 0 || localY >= Size)
            {
                return;
            }

            _blocks[(int)layer, localX, localY] = type;

            // If we are setting or clearing the front layer, reset the damage
            if (layer == BlockLayer.Front)
            {
                _frontDamage[localX, localY] = 0f;
            }

            // Set for every layer, since each layer has its own mesh.
            MeshDirty = true;
        }

        public float GetFrontDamage(int localX, int localY)
        {
            if (localX < 0 || localX >= Size || localY < 0 || localY >= Size)
            {
                return 0f;
            }

            return _frontDamage[localX, localY];
        }

        public void SetFrontDamage(int localX, int localY, float damage)
        {
            if (localX < 0 || localX >= Size || localY < 0 || localY >= Size)
            {
                return;
            }

            // Negative damage is clamped to 0. There is no upper bound, and the mesh is not marked
            // dirty.
            _frontDamage[localX, localY] = Math.Max(0f, damage);
        }

        /// <summary>
        /// Returns true if the wall at (localX, localY) is flagged as natural.
        /// </summary>
        public bool IsNaturalWall(int localX, int localY)
        {
            if (localX < 0 || localX >= Size || localY < 0 || localY >= Size)
            {
                return false;
            }

            return _naturalWall[localX, localY];
        }

        public void SetNaturalWall(int localX, int localY, bool natural)
        {
            if (localX < 0 || localX >= Size || localY < 0 || localY >= Size)
            {
                return;
            }

            _naturalWall[localX, localY] = natural;
        }

        public void BuildMeshes(Microsoft.Xna.Framework.Graphics.GraphicsDevice graphicsDevice, GameWorld world, Block3DRenderer renderer)
        {
            // Meshes are created on first use and after DisposeMeshes, then rebuilt in place.
            FrontMesh ??= new ChunkMesh(graphicsDevice);
            BackMesh ??= new ChunkMesh(graphicsDevice);
            WallMesh ??= new ChunkMesh(graphicsDevice);

            // The Z offsets put the wall layer at -2, back at -1 and front at 0, one unit apart,
            // which matches each mesh's one-unit-deep cubes.
            WallMesh.Build(this, world, BlockLayer.Wall, -2.0f, renderer);
            BackMesh.Build(this, world, BlockLayer.Back, -1.0f, renderer);
            FrontMesh.Build(this, world, BlockLayer.Front, 0.0f, renderer);

            MeshDirty = false;
        }

        /// <summary>
        /// Sets the chunk to be active and renderable
        /// </summary>
        public void Load()
        {
            // Only flips the flag; meshes and block data are untouched.
            IsLoaded = true;
        }

        /// <summary>
        /// Marks the chunk as unloaded.
        /// </summary>
        public void Unload()
        {
            IsLoaded = false;
        }

        /// <summary>
        /// Marks the chunk as needing a mesh rebuild without clearing block data.
        /// </summary>
        public void MarkDirty()
        {
            MeshDirty = true;
        }

        public void DisposeMeshes()
        {
            FrontMesh?.Dispose();
            BackMesh?.Dispose();
            WallMesh?.Dispose();
            // Nulling the references makes the next BuildMeshes create fresh meshes.
            FrontMesh = null;
            BackMesh = null;
            WallMesh = null;
        }

        /// <summary>
        /// Block coordinate of the chunk's left column: chunk -2 starts at -32, and chunk 3 starts
        /// at 48.
        /// </summary>
        public int WorldX => ChunkX * Size;
        public int WorldY => ChunkY * Size;
    }
}
