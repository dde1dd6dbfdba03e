/*
 * Loads every texture file named by the registered block definitions, builds a noisy solid-color
 * tile from the block's map color for any file that does not exist, packs all tiles into one
 * square power-of-two atlas, and records per-face atlas rectangles for each block type.
 * LoadContent must run before any draw call because it creates the shared effect and the 24-vertex
 * unit-cube mesh that DrawBlock and DrawGhostBlock both reuse. Both draw methods bind the block's
 * front-face texture, not the atlas, and translate that cube to the block's grid cell with world Y
 * negated. DrawGhostBlock sets its own device states and restores blend, depth and rasterizer
 * afterward. DrawBlock uses whatever device state and view/projection matrices are already in
 * place, such as those set by SetupCamera.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Buildaria.World;
using Buildaria.Core;

namespace Buildaria.Rendering;

public class Block3DRenderer
{
    private readonly GraphicsDevice _graphicsDevice;
    /// <summary>
    /// Edge length in pixels of every atlas tile, whatever the size of the source image.
    /// </summary>
    public static int TextureSize => GameSettings.TextureSize;
    public int TexturesLoaded => _textureByFile.Count;
    
    /// <summary>
    /// Case-insensitive keys, so file names differing only in case share one texture.
    /// </summary>
    private readonly Dictionary<string, Texture2D> _textureByFile;
    
    private BasicEffect _effect;
    private Texture2D _textureAtlas;
    /// <summary>
    /// Each value is (u, v, width, height) in normalized atlas coordinates, with the origin at the
    /// top-left.
    /// </summary>
    private Dictionary<string, Vector4> _atlasUVByFile;
    
    private Dictionary<BlockType, BlockFaceUV> _blockFaceUVs;
    /// <summary>
    /// Atlas edge length in pixels, always a power of two.
    /// </summary>
    private int _atlasSize;
    
    public const float BlockSize = 1f;
    
    /// <summary>
    /// Built once by BuildCubeGeometry and spanning 0..1 on each axis, so a translation alone
    /// places a cube on a grid cell.
    /// </summary>
    private VertexPositionNormalTexture[] _cubeVertices;
    private short[] _cubeIndices;

    /// <summary>
    /// Returns null for None, for a type with no definition, or when the front texture is not
    /// loaded, which is the case before LoadContent has run.
    /// </summary>
    public Texture2D GetBlockTexture(BlockType blockType)
    {
        if (blockType == BlockType.None) return null;
        BlockDefinition def = BlockRegistry.Get(blockType);
        if (def == null) return null;
        _textureByFile.TryGetValue(def.FrontTexture, out Texture2D tex);
        return tex;
    }
    public Texture2D TextureAtlas => _textureAtlas;
    public BasicEffect Effect => _effect;

    public Block3DRenderer(GraphicsDevice graphicsDevice)
    {
        _graphicsDevice = graphicsDevice;
        _textureByFile = new Dictionary<string, Texture2D>(System.StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Steps run in this order: effect and cube mesh, the distinct file list, each texture loaded
    /// or generated, then the atlas and the per-face UVs. The face UVs read from the atlas, so
    /// BuildBlockFaceUVs must run after BuildTextureAtlas.
    /// </summary>
    public void LoadContent(string assetsPath, ContentManager content = null, System.Action<string> onProgress = null)
    {
        _effect = new BasicEffect(_graphicsDevice)
        {
            TextureEnabled = true,
            VertexColorEnabled = false,
            LightingEnabled = false
        };

        BuildCubeGeometry();

        // When several blocks share a file, the first definition enumerated supplies the fallback
        // color, and later ones are skipped.
        var filesToLoad = new Dictionary<string, (byte R, byte G, byte B)>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var (blockType, def) in BlockRegistry.All)
        {
            if (blockType == BlockType.None) continue;
            
            foreach (var file in GetTextureFiles(def))
            {
                if (!filesToLoad.ContainsKey(file))
                {
                    filesToLoad[file] = def.MapColor;
                }
            }
        }

        int loaded = 0;
        int total = filesToLoad.Count;

        foreach (var kvp in filesToLoad)
        {
            string file = kvp.Key;
            (byte R, byte G, byte B) mapColor = kvp.Value;
            
            string path = TexturePackManager.ResolvePath("Blocks", file);
            if (System.IO.File.Exists(path))
            {
                // The using declaration disposes the stream at the end of this branch, after
                // FromStream has read it.
                using var fs = System.IO.File.OpenRead(path);
                _textureByFile[file] = Texture2D.FromStream(_graphicsDevice, fs);
            }
            else
            {
                // A missing file still gets an entry, so the atlas and GetBlockTexture cover every
                // referenced name.
                _textureByFile[file] = CreateFallbackTexture(mapColor);
            }
            
            loaded++;
            onProgress?.Invoke($"Block textures... ({loaded}/{total})");
        }

        onProgress?.Invoke("Building texture atlas...");
        BuildTextureAtlas();
        BuildBlockFaceUVs();
    }

    /// <summary>
    /// The random seed comes from the color, so one color always yields the same noise. For
    /// example, (100,50,20) seeds 4210; a variation of -15 gives (85,43,15), because green takes
    /// -15/2 = -7 and blue takes -15/3 = -5.
    /// </summary>
    private Texture2D CreateFallbackTexture((byte R, byte G, byte B) mapColor)
    {
        Color color = new Color(mapColor.R, mapColor.G, mapColor.B);
        
        Texture2D texture = new Texture2D(_graphicsDevice, TextureSize, TextureSize);
        Color[] pixels = new Color[TextureSize * TextureSize];
        var random = new System.Random(color.R * 31 + color.G * 17 + color.B * 13);
        for (int i = 0; i < pixels.Length; i++)
        {
            int variation = random.Next(-15, 16);
            pixels[i] = new Color(
                (byte)System.Math.Clamp(color.R + variation, 0, 255),
                (byte)System.Math.Clamp(color.G + variation / 2, 0, 255),
                (byte)System.Math.Clamp(color.B + variation / 3, 0, 255));
        }
        texture.SetData(pixels);
        return texture;
    }
    
    /// <summary>
    /// The grid side starts as ceil(sqrt(count)). The pixel size is then rounded up to a power of
    /// two and the grid side recomputed, so free slots can remain. For example, 20 textures at 16
    /// px give a side of 5, which is 80 px and rounds up to 128, giving an 8×8 grid. Tiles fill row
    /// by row in dictionary enumeration order.
    /// </summary>
    private void BuildTextureAtlas()
    {
        _atlasUVByFile = new Dictionary<string, Vector4>(System.StringComparer.OrdinalIgnoreCase);
        
        int atlasDim = (int)System.MathF.Ceiling(System.MathF.Sqrt(_textureByFile.Count));
        // With zero textures, ceil(sqrt(0)) is 0; the minimum of 1 keeps the atlas at least one
        // tile wide.
        atlasDim = System.Math.Max(1, atlasDim);
        _atlasSize = NextPowerOfTwo(atlasDim * TextureSize);
        atlasDim = _atlasSize / TextureSize;
        
        _textureAtlas = new Texture2D(_graphicsDevice, _atlasSize, _atlasSize);
        Color[] atlasPixels = new Color[_atlasSize * _atlasSize];
        
        int index = 0;
        foreach (var kvp in _textureByFile)
        {
            string file = kvp.Key;
            Texture2D tex = kvp.Value;
            int tileX = index % atlasDim;
            int tileY = index / atlasDim;

            Color[] texSrc = new Color[tex.Width * tex.Height];
            tex.GetData(texSrc);
            
            for (int ty = 0; ty < TextureSize; ty++)
            {
                for (int tx = 0; tx < TextureSize; tx++)
                {
                    int atlasX = tileX * TextureSize + tx;
                    int atlasY = tileY * TextureSize + ty;
                    
                    // Nearest-neighbor resampling: a 32 px source in a 16 px tile reads srcX = 10
                    // for tx = 5.
                    int srcX = tx * tex.Width / TextureSize;
                    int srcY = ty * tex.Height / TextureSize;
                    
                    atlasPixels[atlasY * _atlasSize + atlasX] = texSrc[srcY * tex.Width + srcX];
                }
            }
            
            // For example, index 10 in an 8-wide grid lands at tile (2,1), which gives (0.25,
            // 0.125, 0.125, 0.125).
            float u = (float)tileX / atlasDim;
            float v = (float)tileY / atlasDim;
            float tileSize = 1f / atlasDim;
            _atlasUVByFile[file] = new Vector4(u, v, tileSize, tileSize);
            
            index++;
        }
        
        _textureAtlas.SetData(atlasPixels);
    }

    /// <summary>
    /// Subtracting 1 before the bits are smeared keeps exact powers unchanged: 80 becomes 79,
    /// smears to 127 and returns 128, while 64 returns 64. Inputs of 1 or less return 1.
    /// </summary>
    private static int NextPowerOfTwo(int value)
    {
        int v = System.Math.Max(1, value) - 1;
        v |= v >> 1;
        v |= v >> 2;
        v |= v >> 4;
        v |= v >> 8;
        v |= v >> 16;
        return v + 1;
    }

    private void BuildBlockFaceUVs()
    {
        _blockFaceUVs = new Dictionary<BlockType, BlockFaceUV>();
        
        foreach (var (blockType, def) in BlockRegistry.All)
        {
            if (blockType == BlockType.None) continue;
            
            _blockFaceUVs[blockType] = new BlockFaceUV(
                GetAtlasUVForFile(def.FrontTexture),
                GetAtlasUVForFile(def.BackTexture),
                GetAtlasUVForFile(def.LeftTexture),
                GetAtlasUVForFile(def.RightTexture),
                GetAtlasUVForFile(def.TopTexture),
                GetAtlasUVForFile(def.BottomTexture));
        }
    }

    private Vector4 GetAtlasUVForFile(string file)
    {
        // A file not in the atlas maps to a zero-size rectangle at the origin.
        if (_atlasUVByFile.TryGetValue(file, out Vector4 uv)) return uv;
        return Vector4.Zero;
    }

    /// <summary>
    /// Can yield the same file more than once; LoadContent removes the duplicates.
    /// </summary>
    private IEnumerable<string> GetTextureFiles(BlockDefinition def)
    {
        yield return def.FrontTexture;
        yield return def.TopTexture;
        yield return def.BottomTexture;
        yield return def.LeftTexture;
        yield return def.RightTexture;
        yield return def.BackTexture;
    }

    /// <summary>
    /// Returns zero before LoadContent or for a type without a definition. A face value not matched
    /// below falls back to Front.
    /// </summary>
    public Vector4 GetAtlasUV(BlockType blockType, BlockFace face)
    {
        if (_blockFaceUVs == null || !_blockFaceUVs.TryGetValue(blockType, out var uv))
            return Vector4.Zero;
        
        return face switch
        {
            BlockFace.Top => uv.Top,
            BlockFace.Bottom => uv.Bottom,
            BlockFace.Left => uv.Left,
            BlockFace.Right => uv.Right,
            BlockFace.Back => uv.Back,
            _ => uv.Front
        };
    }

    /// <summary>
    /// Corners 0–3 lie on z = 1 and corners 4–7 on z = 0. V is flipped because texture rows start
    /// at the top: bottom corners use v = 1.
    /// </summary>
    private void BuildCubeGeometry()
    {
        List<VertexPositionNormalTexture> vertices = new List<VertexPositionNormalTexture>();
        List<short> indices = new List<short>();
        
        Vector3[] positions = new Vector3[]
        {
            new Vector3(0, 0, 1), new Vector3(1, 0, 1),
            new Vector3(1, 1, 1), new Vector3(0, 1, 1),  
            new Vector3(0, 0, 0), new Vector3(1, 0, 0),
            new Vector3(1, 1, 0), new Vector3(0, 1, 0),  
        };
        
        Vector2 uv00 = new Vector2(0, 1); // Bottom-left
        Vector2 uv10 = new Vector2(1, 1); // Bottom-right
        Vector2 uv11 = new Vector2(1, 0); // Top-right
        Vector2 uv01 = new Vector2(0, 0); // Top-left
        
        // Front (+Z)
        AddFace(vertices, indices, positions[0], positions[1], positions[2], positions[3], 
            Vector3.UnitZ, uv00, uv10, uv11, uv01);
        
        // Back (-Z)
        AddFace(vertices, indices, positions[5], positions[4], positions[7], positions[6], 
            -Vector3.UnitZ, uv00, uv10, uv11, uv01);
        
        // Top (+Y)
        AddFace(vertices, indices, positions[3], positions[2], positions[6], positions[7], 
            Vector3.UnitY, uv00, uv10, uv11, uv01);
        
        // Bottom (-Y)
        AddFace(vertices, indices, positions[4], positions[5], positions[1], positions[0], 
            -Vector3.UnitY, uv00, uv10, uv11, uv01);
        
        // Right (+X)
        AddFace(vertices, indices, positions[1], positions[5], positions[6], positions[2], 
            Vector3.UnitX, uv00, uv10, uv11, uv01);
        
        // Left (-X)
        AddFace(vertices, indices, positions[4], positions[0], positions[3], positions[7], 
            -Vector3.UnitX, uv00, uv10, uv11, uv01);
        
        _cubeVertices = vertices.ToArray();
        _cubeIndices = indices.ToArray();
    }

    private void AddFace(List<VertexPositionNormalTexture> vertices, List<short> indices,
        Vector3 v0, Vector3 v1, Vector3 v2, Vector3 v3, Vector3 normal,
        Vector2 uv0, Vector2 uv1, Vector2 uv2, Vector2 uv3)
    {
        // Indices are 16-bit; the 24 vertices of this mesh fit easily.
        short baseIndex = (short)vertices.Count;
        
        vertices.Add(new VertexPositionNormalTexture(v0, normal, uv0));
        vertices.Add(new VertexPositionNormalTexture(v1, normal, uv1));
        vertices.Add(new VertexPositionNormalTexture(v2, normal, uv2));
        vertices.Add(new VertexPositionNormalTexture(v3, normal, uv3));
        
        // The counterclockwise corner order is reversed to (0,2,1) and (0,3,2), making the
        // triangles clockwise when seen from outside the cube. Those are the faces that survive
        // the CullCounterClockwise state used by DrawGhostBlock.
        indices.Add(baseIndex);
        indices.Add((short)(baseIndex + 2));
        indices.Add((short)(baseIndex + 1));
        indices.Add(baseIndex);
        indices.Add((short)(baseIndex + 3));
        indices.Add((short)(baseIndex + 2));
    }

    /// <summary>
    /// Call after the camera has moved and before DrawBlock, which does not set view or projection
    /// itself.
    /// </summary>
    public void SetupCamera(Camera3D camera)
    {
        _effect.View = camera.ViewMatrix;
        _effect.Projection = camera.ProjectionMatrix;
    }

    /// <summary>
    /// Layers sit on separate Z planes. The extra -1 in the Y translation puts row blockY between y
    /// = -(blockY+1) and y = -blockY; for example, row 3 spans -4 to -3.
    /// </summary>
    public void DrawGhostBlock(BlockType type, int blockX, int blockY, Camera3D camera, BlockLayer layer = BlockLayer.Front)
    {
        if (type == BlockType.None) return;
        
        BlockDefinition def = BlockRegistry.Get(type);
        if (!_textureByFile.TryGetValue(def.FrontTexture, out Texture2D texture)) return;

        // These three states are put back at the end, so callers keep their own settings.
        var prevBlend = _graphicsDevice.BlendState;
        var prevDepthStencil = _graphicsDevice.DepthStencilState;
        var prevRasterizer = _graphicsDevice.RasterizerState;
        
        // Separate layers onto distinct Z planes.
        float ghostZ = layer == BlockLayer.Wall ? -2f
                     : layer == BlockLayer.Back ? -1f
                     : 0f;

        _effect.TextureEnabled = true;
        _effect.VertexColorEnabled = false;
        _effect.LightingEnabled = false;
        _effect.View = camera.ViewMatrix;
        _effect.Projection = camera.ProjectionMatrix;
        _effect.Texture = texture;
        _effect.World = Matrix.CreateTranslation(blockX, -(blockY + 1), ghostZ);
        _effect.DiffuseColor = new Vector3(1.0f, 1.0f, 1.0f);
        // Alpha 0.4 only shows through because of the AlphaBlend state set below.
        _effect.Alpha = 0.4f;
        
        _graphicsDevice.BlendState = BlendState.AlphaBlend;
        // The depth buffer is tested but not written, so the translucent preview does not hide
        // geometry drawn after it.
        _graphicsDevice.DepthStencilState = DepthStencilState.DepthRead;
        _graphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;
        _graphicsDevice.SamplerStates[0] = SamplerState.PointClamp;
        
        foreach (EffectPass pass in _effect.CurrentTechnique.Passes)
        {
            pass.Apply();
            _graphicsDevice.DrawUserIndexedPrimitives(
                PrimitiveType.TriangleList,
                _cubeVertices,
                0,
                _cubeVertices.Length,
                _cubeIndices,
                0,
                _cubeIndices.Length / 3);
        }
        
        // The effect is shared, so alpha is reset here; otherwise later DrawBlock calls would draw
        // at 40% opacity.
        _effect.Alpha = 1.0f;
        _graphicsDevice.BlendState = prevBlend;
        _graphicsDevice.DepthStencilState = prevDepthStencil;
        _graphicsDevice.RasterizerState = prevRasterizer;
    }

    /// <summary>
    /// Only isBackLayer chooses the Z plane: front is 0 and back is -1. For example, (4, 2) on the
    /// back layer translates to (4, -2, -1).
    /// </summary>
    public void DrawBlock(BlockType type, float worldX, float worldY, float worldZ, bool isBackLayer)
    {
        if (type == BlockType.None) return;
        
        BlockDefinition def = BlockRegistry.Get(type);
        if (!_textureByFile.TryGetValue(def.FrontTexture, out Texture2D texture)) return;

        _effect.Texture = texture;
        
        float x = worldX * BlockSize;
        float y = -worldY * BlockSize;
        float z = isBackLayer ? -1f : 0f;
        
        _effect.World = Matrix.CreateTranslation(x, y, z);
        _effect.DiffuseColor = new Vector3(1.0f, 1.0f, 1.0f);
        
        foreach (EffectPass pass in _effect.CurrentTechnique.Passes)
        {
            pass.Apply();
            _graphicsDevice.DrawUserIndexedPrimitives(
                PrimitiveType.TriangleList,
                _cubeVertices,
                0,
                _cubeVertices.Length,
                _cubeIndices,
                0,
                _cubeIndices.Length / 3);
        }
    }

    /// <summary>
    /// Holds one atlas rectangle per cube face for a block type.
    /// </summary>
    private readonly struct BlockFaceUV
    {
        public Vector4 Front { get; }
        public Vector4 Back { get; }
        public Vector4 Left { get; }
        public Vector4 Right { get; }
        public Vector4 Top { get; }
        public Vector4 Bottom { get; }

        public BlockFaceUV(Vector4 front, Vector4 back, Vector4 left, Vector4 right, Vector4 top, Vector4 bottom)
        {
            Front = front;
            Back = back;
            Left = left;
            Right = right;
            Top = top;
            Bottom = bottom;
        }
    }
}
