/*
 * Draws a chunked block world in layered passes and manages the textures, parallax backgrounds and
 * lighting resources around it. Each frame the caller runs RenderShadowMap and
 * RenderPointLightShadowMap before Draw. The sun pass rebuilds dirty visible chunk meshes and sets
 * a flag so Draw still rebuilds the cover and sky-light maps for them. Draw uses the sun shader
 * when the sun system is loaded and BasicEffect otherwise. Both paths draw walls, back terrain and
 * front terrain as separate full passes, then overlay the cover map and draw lantern and ladder
 * quads per layer; the sun path also adds point and static light overlays. A light system that
 * fails to load is set to null and skipped.
 */
using Buildaria.Core;
using Buildaria.Items;
using Buildaria.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Buildaria.Rendering;

public class WorldRenderer3D
{
    private readonly GameWorld _world;
    private readonly Block3DRenderer _blockRenderer;
    private readonly GraphicsDevice _graphicsDevice;

    private Texture2D _pixelTexture;
    /// <summary>
    /// Per-item lantern textures keyed by item id, filled by LoadWallObjectTextures; ids with no
    /// entry fall back to _lanternTexture when drawn.
    /// </summary>
    private readonly Dictionary<string, Texture2D> _lanternTextures = new();
    /// <summary>
    /// Background layers in far-to-near order as added by LoadBackgrounds; a layer whose image file
    /// is missing is never added.
    /// </summary>
    private readonly List<BackgroundLayer> _backgroundLayers = new();
    private Texture2D _skyTexture;
    /// <summary>
    /// _coverEffect draws the cover map textured without vertex colors; _wallObjectEffect draws
    /// lantern and ladder quads and multiplies in the white color stored on each vertex.
    /// </summary>
    private BasicEffect _coverEffect;
    private BasicEffect _wallObjectEffect;
    /// <summary>
    /// Created lazily in Draw and rebuilt only when a visible chunk's mesh changed or the visible
    /// block box grows past the last built bounds.
    /// </summary>
    private CoverMap _coverMap;
    private SkyLightMap _skyLightMap;
    /// <summary>
    /// These stay null if their LoadContent threw, or when only the overload without a
    /// ContentManager ran; every use checks for null or IsLoaded first.
    /// </summary>
    private SunLightSystem _sunLight;
    private PointLightSystem _pointLight;
    private StaticLightPass _staticLights;
    /// <summary>
    /// Additive blend for the light overlays: adds the source color to what is already drawn and
    /// keeps the destination alpha, because the alpha source factor is Zero and the destination
    /// factor One.
    /// </summary>
    private BlendState _additiveRGB;
    /// <summary>
    /// Visible block bounds of the last cover-map build; Draw compares the current box against them
    /// to tell whether the view grew.
    /// </summary>
    private int _lastBuildLeft, _lastBuildTop, _lastBuildRight, _lastBuildBottom;
    /// <summary>
    /// Set by RenderShadowMap when it rebuilt dirty meshes and cleared by Draw, because Draw would
    /// otherwise see those chunks as clean and skip rebuilding the lighting maps.
    /// </summary>
    private bool _shadowPassRebuiltChunks;
    private Texture2D _lanternTexture;
    private Texture2D _ladderTexture;

    /// <summary>
    /// Draw resets triangle and draw-call counts to zero and adds to them in the counted passes;
    /// shadow-map draws and light-overlay draws are not counted.
    /// </summary>
    public int BlocksRendered { get; private set; }
    public int TrianglesRendered { get; private set; }
    public int DrawCalls { get; private set; }

    /// <summary>
    /// LightingEnabled only gates the cover-map overlay in both draw paths; the sun, point and
    /// static switches each gate their system both where its data is prepared and where it is
    /// drawn, and DebugShadowMap gates DrawDebugShadowMap.
    /// </summary>
    public bool LightingEnabled { get; set; } = true;
    public bool SunLightEnabled { get; set; } = true;
    public bool PointLightEnabled { get; set; } = true;
    public bool StaticLightsEnabled { get; set; } = true;
    public bool DebugShadowMap { get; set; } = false;
    public float BackgroundAmbient { get; set; } = 1.0f;
    public SkyLightMap SkyLightMap => _skyLightMap;
    public SunLightSystem SunLight => _sunLight;
    public PointLightSystem PointLight => _pointLight;
    public StaticLightPass StaticLights => _staticLights;

    /// <summary>
    /// Null until InitializeSky runs; UpdateSky and DrawSky do nothing while it is null.
    /// </summary>
    private SkyRenderer _skyRenderer;

    /// <summary>
    /// The device stored here is used when loading wall-object and background images; the drawing
    /// methods use the device passed to them.
    /// </summary>
    public WorldRenderer3D(GameWorld world, Block3DRenderer blockRenderer, GraphicsDevice graphicsDevice)
    {
        _world = world;
        _blockRenderer = blockRenderer;
        _graphicsDevice = graphicsDevice;
    }

    /// <summary>
    /// Creates the effects and loads each light system in its own try block, so one failing system
    /// does not stop the others; a failed sun system makes Draw use the BasicEffect path, and a
    /// failed point or static system is skipped.
    /// </summary>
    public void LoadContent(GraphicsDevice graphicsDevice, ContentManager content)
    {
        _pixelTexture = new Texture2D(graphicsDevice, 1, 1);
        _pixelTexture.SetData(new[] { Color.White });

        _coverEffect = new BasicEffect(graphicsDevice)
        {
            LightingEnabled = false,
            TextureEnabled = true,
            VertexColorEnabled = false,
        };

        _wallObjectEffect = new BasicEffect(graphicsDevice)
        {
            LightingEnabled = false,
            TextureEnabled = true,
            VertexColorEnabled = true,
        };

        try
        {
            _sunLight = new SunLightSystem();
            _sunLight.LoadContent(graphicsDevice, content);
        }
        catch (System.Exception)
        {
            _sunLight = null;
        }

        try
        {
            _pointLight = new PointLightSystem();
            _pointLight.LoadContent(graphicsDevice, content);
        }
        catch (System.Exception)
        {
            _pointLight = null;
        }

        try
        {
            _staticLights = new StaticLightPass();
            _staticLights.LoadContent(content);
        }
        catch (System.Exception)
        {
            _staticLights = null;
        }

        _additiveRGB = new BlendState
        {
            ColorBlendFunction = BlendFunction.Add,
            ColorSourceBlend = Blend.One,
            ColorDestinationBlend = Blend.One,
            AlphaBlendFunction = BlendFunction.Add,
            AlphaSourceBlend = Blend.Zero,
            AlphaDestinationBlend = Blend.One,
        };
    }

    /// <summary>
    /// Sets up only the pixel texture and the two effects; the light systems stay null, so Draw
    /// always takes the BasicEffect path and the shadow-map methods return at once.
    /// </summary>
    public void LoadContent(GraphicsDevice graphicsDevice)
    {
        // Simpler overload that doesn't need ContentManager
        _pixelTexture = new Texture2D(graphicsDevice, 1, 1);
        _pixelTexture.SetData(new[] { Color.White });

        _coverEffect = new BasicEffect(graphicsDevice)
        {
            LightingEnabled = false,
            TextureEnabled = true,
            VertexColorEnabled = false,
        };

        _wallObjectEffect = new BasicEffect(graphicsDevice)
        {
            LightingEnabled = false,
            TextureEnabled = true,
            VertexColorEnabled = true,
        };
    }

    /// <summary>
    /// Loads the generic lantern image, an image for each registry item whose id starts with
    /// "Lantern" if its file exists, and the ladder image, all resolved through the texture pack; a
    /// missing file leaves that texture as it was.
    /// </summary>
    public void LoadWallObjectTextures(string assetsPath)
    {
        string lanternPath = TexturePackManager.ResolvePath("Items", "lantern.png");
        if (File.Exists(lanternPath))
        {
            using var stream = File.OpenRead(lanternPath);
            _lanternTexture = Texture2D.FromStream(_graphicsDevice, stream);
        }

        // Preload specific lantern color textures from registry
        foreach (string itemId in ItemRegistry.All.Keys)
        {
            // The prefix test is case-sensitive, so "LanternRed" qualifies but "lanternRed" does
            // not.
            if (itemId.StartsWith("Lantern"))
            {
                string texPath = TexturePackManager.ResolvePath("Items", itemId + ".png");
                if (File.Exists(texPath))
                {
                    using var stream = File.OpenRead(texPath);
                    _lanternTextures[itemId] = Texture2D.FromStream(_graphicsDevice, stream);
                }
            }
        }

        string ladderPath = TexturePackManager.ResolvePath("Items", "ladder.png");
        if (File.Exists(ladderPath))
        {
            using var stream = File.OpenRead(ladderPath);
            _ladderTexture = Texture2D.FromStream(_graphicsDevice, stream);
        }
    }

    /// <summary>
    /// Lookup order: exact "Ladder", then a texture loaded for this exact id, then the generic
    /// lantern for any other id starting with "Lantern", else null; e.g. "LanternBlue" without its
    /// own image gets the generic lantern.
    /// </summary>
    public Texture2D GetWallItemTexture(string itemId)
    {
        if (itemId == "Ladder")
            return _ladderTexture;

        if (_lanternTextures.TryGetValue(itemId, out var tex))
            return tex;

        // Fallback: any lantern → generic lantern texture
        if (itemId.StartsWith("Lantern"))
            return _lanternTexture;

        return null;
    }

    /// <summary>
    /// Must run before UpdateSky or DrawSky has any effect; calling it again replaces the sky
    /// renderer.
    /// </summary>
    public void InitializeSky(GraphicsDevice graphicsDevice, DayNightCycle dayNight)
    {
        _skyRenderer = new SkyRenderer();
        _skyRenderer.Initialize(graphicsDevice, dayNight);
    }

    public void UpdateSky(float deltaTime)
    {
        _skyRenderer?.Update(deltaTime);
    }

    public void LoadBackgrounds(string assetsPath, string theme = "Default")
    {
        // The previous sky and layer textures are disposed before reloading. If the theme folder
        // is missing, the sky ends up null and there are no layers.
        foreach (var layer in _backgroundLayers)
            layer.Texture.Dispose();
        _backgroundLayers.Clear();
        _skyTexture?.Dispose();
        _skyTexture = null;

        string basePath = Path.Combine(assetsPath, "Backgrounds", theme);
        if (!Directory.Exists(basePath))
            return;

        // Each file is optional: LoadTextureIfExists returns null for a missing one and AddLayer
        // drops null textures, so a theme may supply any subset of layers.
        _skyTexture = LoadTextureIfExists(basePath, "sky.png");

        var cloudsFar = LoadTextureIfExists(basePath, "clouds_1.png");
        var cloudsMid = LoadTextureIfExists(basePath, "clouds_2.png");
        var cloudsNear = LoadTextureIfExists(basePath, "clouds_3.png");
        var rocksFar = LoadTextureIfExists(basePath, "rocks_1.png");
        var rocksMid = LoadTextureIfExists(basePath, "rocks_2.png");
        var rocksNear = LoadTextureIfExists(basePath, "rocks_3.png");
        var pines = LoadTextureIfExists(basePath, "pines.png");

        // Far-to-near: clouds, then rocks, then pines
        AddLayer(cloudsFar, 0.08f, YAlign.Top, 24f);
        AddLayer(cloudsMid, 0.12f, YAlign.Top, 60f);
        AddLayer(cloudsNear, 0.16f, YAlign.Top, 100f);
        // Clouds hang from the top edge and rocks and pines rise from the bottom edge; the second
        // argument is the parallax factor, which grows toward the viewer so nearer layers scroll
        // faster, and the last is a pixel offset from the aligned edge.
        AddLayer(rocksFar, 0.28f, YAlign.Bottom, 170f);
        AddLayer(rocksMid, 0.38f, YAlign.Bottom, 120f);
        AddLayer(rocksNear, 0.50f, YAlign.Bottom, 70f);
        AddLayer(pines, 0.60f, YAlign.Bottom, 40f);
    }

    /// <summary>
    /// Draws without a camera, so the offsets are zero and the scale comes from the screen height.
    /// </summary>
    public void DrawSky(SpriteBatch spriteBatch, int screenWidth, int screenHeight)
    {
        DrawSky(spriteBatch, screenWidth, screenHeight, null);
    }

    /// <summary>
    /// The camera target becomes the sky offset and its pixels-per-block the scale; without a
    /// camera both offsets are 0 and the scale is screenHeight / 12.426, e.g. 720 / 12.426 ≈ 57.9.
    /// </summary>
    public void DrawSky(SpriteBatch spriteBatch, int screenWidth, int screenHeight, Camera3D camera)
    {
        float offsetX = camera?.Target.X ?? 0f;
        float offsetY = camera?.Target.Y ?? 0f;

        if (_skyRenderer != null)
        {
            float scale = camera?.PixelsPerBlock ?? screenHeight / 12.426f;
            _skyRenderer.Draw(spriteBatch, screenWidth, screenHeight, offsetX, offsetY, scale);
        }
    }

    /// <summary>
    /// Draws one layer tiled across the screen; camera must not be null because its target X drives
    /// the horizontal scroll.
    /// </summary>
    private void DrawLayer(SpriteBatch spriteBatch, int screenWidth, int screenHeight, Camera3D camera, BackgroundLayer layer)
    {
        // Fill screen width, scale proportionally (never upscale)
        float scale = (float)screenWidth / layer.Texture.Width;
        // E.g. an 800-wide screen and a 1600-wide texture give 0.5, while a 1920-wide screen and a
        // 1024-wide texture give 1.875, capped to 1, and the tiling loop fills the rest of the
        // width.
        if (scale > 1f) scale = 1f;

        float scaledW = layer.Texture.Width * scale;
        float scaledH = layer.Texture.Height * scale;

        // Position: align to top or bottom, then apply custom Y offset
        float y = layer.Align == YAlign.Top
            ? layer.Offset
            : screenHeight - scaledH - layer.Offset;

        // Clamp top so cloud layers don't go above screen
        if (y < 0f) y = 0f;

        // Horizontal parallax — wrap around for seamless scrolling
        float parallaxX = -camera.Target.X * layer.Parallax * 20f;

        // Wrap parallax so it loops seamlessly
        if (scaledW > 0f)
            parallaxX = parallaxX % scaledW;

        // Draw enough copies to cover screen + one extra for wrap gap
        for (float x = -scaledW; x <= screenWidth + scaledW; x += scaledW)
        {
            // C# % keeps the sign of the dividend, so parallaxX stays strictly between -scaledW
            // and scaledW; e.g. Target.X 100 with parallax 0.5 gives -1000, which wraps to -200
            // for an 800-wide tile, and copies starting one tile left of the screen still cover
            // it. Bottom-aligned layers sit at screenHeight - scaledH - Offset, clamped to 0. Each
            // copy is mirrored horizontally.
            spriteBatch.Draw(
                layer.Texture,
                new Vector2(x + parallaxX, y),
                null,
                Color.White,
                0f,
                Vector2.Zero,
                scale,
                SpriteEffects.FlipHorizontally,
                0f);
        }
    }

    /// <summary>
    /// Returns null instead of throwing when the file is absent; the stream is closed once the
    /// texture has been read.
    /// </summary>
    private Texture2D LoadTextureIfExists(string basePath, string fileName)
    {
        string path = Path.Combine(basePath, fileName);
        if (!File.Exists(path))
            return null;

        using var stream = File.OpenRead(path);
        return Texture2D.FromStream(_graphicsDevice, stream);
    }

    /// <summary>
    /// Missing textures are skipped without error, so the list holds only the layers that exist, in
    /// call order.
    /// </summary>
    private void AddLayer(Texture2D texture, float parallax, YAlign yAlign, float yOffset)
    {
        if (texture == null)
            return;

        _backgroundLayers.Add(new BackgroundLayer(texture, parallax, yAlign, yOffset));
    }

    /// <summary>
    /// Renders the shadow map. Must be called BEFORE Draw() each frame.
    /// </summary>
    public void RenderShadowMap(GraphicsDevice graphicsDevice, Camera3D camera)
    {
        // Returns before any mesh rebuild when the sun is off or not loaded; Draw then rebuilds
        // the dirty meshes itself.
        if (!SunLightEnabled || _sunLight == null || !_sunLight.IsLoaded)
            return;

        // The start chunk is clamped to 0 and the end is exclusive, one past the chunk holding the
        // right or bottom edge and capped at the world size; integer division truncates toward
        // zero, so a slightly negative edge still maps to chunk 0.
        Rectangle visibleBox = camera.GetVisibleBlockBounds();
        int startChunkX = Math.Max(0, visibleBox.Left / Chunk.Size);
        int endChunkX = Math.Min(_world.ChunksWide, (visibleBox.Right / Chunk.Size) + 1);
        int startChunkY = Math.Max(0, visibleBox.Top / Chunk.Size);
        int endChunkY = Math.Min(_world.ChunksHigh, (visibleBox.Bottom / Chunk.Size) + 1);

        for (int cy = startChunkY; cy < endChunkY; cy++)
        {
            for (int cx = startChunkX; cx < endChunkX; cx++)
            {
                Chunk chunk = _world.GetChunk(cx, cy);
                // Meshes are rebuilt here as well as in Draw, because this pass runs first each
                // frame and must not render stale or unbuilt geometry into the shadow map; Draw is
                // told, so it still rebuilds the lighting maps for them.
                if (chunk != null && chunk.MeshDirty)
                {
                    chunk.BuildMeshes(graphicsDevice, _world, _blockRenderer);
                    _shadowPassRebuiltChunks = true;
                }
            }
        }

        // The light matrices are fitted to the visible box, so the shadow map covers the same
        // region as the chunks drawn below.
        _sunLight.UpdateLightMatrices(visibleBox);
        _sunLight.BeginShadowMapPass(graphicsDevice, _blockRenderer.TextureAtlas);

        // Re-apply render states
        graphicsDevice.DepthStencilState = DepthStencilState.Default;
        graphicsDevice.BlendState = BlendState.Opaque;
        // Culling is off for the depth pass so faces of either winding write into the shadow map;
        // opaque blending with default depth keeps the nearest surface.
        graphicsDevice.RasterizerState = RasterizerState.CullNone;

        // Every mesh layer is drawn once per effect pass; these draws are not added to the frame
        // statistics.
        foreach (var pass in _sunLight.Effect.CurrentTechnique.Passes)
        {
            pass.Apply();
            DrawAllChunkLayers(startChunkX, endChunkX, startChunkY, endChunkY);
        }

        _sunLight.EndShadowMapPass(graphicsDevice);
    }

    /// <summary>
    /// Renders the point light shadow map. Must be called BEFORE Draw() each frame.
    /// </summary>
    public void RenderPointLightShadowMap(GraphicsDevice graphicsDevice)
    {
        // UpdateLightMatrices runs on every call before the NeedsRender check, even when the map
        // is then not redrawn.
        if (!PointLightEnabled || _pointLight == null || !_pointLight.IsLoaded)
            return;
        _pointLight.UpdateLightMatrices();
        if (!_pointLight.NeedsRender)
            return;

        // Render the point light shadow map for ALL blocks near the light,
        // not just the visible screen. Off-screen blocks need to cast shadows too.
        int px = (int)_pointLight.Position.X;
        // The light's Y is negated to get a block row, the same y to -y mapping the wall-object
        // quads use.
        int py = -(int)_pointLight.Position.Y;
        // The range spans Radius plus one chunk in every direction around the light and is
        // converted to chunk indices clamped to the world like the visible range, so chunks off
        // screen are included.
        int lightReach = (int)_pointLight.Radius + Chunk.Size;

        int startChunkX = Math.Max(0, (px - lightReach) / Chunk.Size);
        int endChunkX = Math.Min(_world.ChunksWide, (px + lightReach) / Chunk.Size + 1);
        int startChunkY = Math.Max(0, (py - lightReach) / Chunk.Size);
        int endChunkY = Math.Min(_world.ChunksHigh, (py + lightReach) / Chunk.Size + 1);

        // No dirty meshes are rebuilt here, unlike RenderShadowMap; only meshes already built are
        // drawn.
        _pointLight.BeginShadowMapPass(graphicsDevice, _blockRenderer.TextureAtlas);

        // Re-apply render states
        graphicsDevice.DepthStencilState = DepthStencilState.Default;
        graphicsDevice.BlendState = BlendState.Opaque;
        graphicsDevice.RasterizerState = RasterizerState.CullNone;

        // Apply effect passes so the shader transforms are applied
        foreach (var pass in _pointLight.Effect.CurrentTechnique.Passes)
        {
            pass.Apply();
            DrawAllChunkLayers(startChunkX, endChunkX, startChunkY, endChunkY);
        }

        _pointLight.EndShadowMapPass(graphicsDevice);
    }

    /// <summary>
    /// Runs after the shadow-map passes: rebuilds dirty visible meshes, refreshes the cover,
    /// sky-light and static-light data when needed, then draws through the sun or basic path; the
    /// states set first are the baseline both paths start from.
    /// </summary>
    public void Draw(GraphicsDevice graphicsDevice, Camera3D camera)
    {
        TrianglesRendered = 0;
        DrawCalls = 0;

        graphicsDevice.DepthStencilState = DepthStencilState.Default;
        graphicsDevice.BlendState = BlendState.AlphaBlend;
        graphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;
        graphicsDevice.SamplerStates[0] = SamplerState.LinearClamp;

        Rectangle visibleBox = camera.GetVisibleBlockBounds();

        int startChunkX = Math.Max(0, visibleBox.Left / Chunk.Size);
        int endChunkX = Math.Min(_world.ChunksWide, (visibleBox.Right / Chunk.Size) + 1);
        int startChunkY = Math.Max(0, visibleBox.Top / Chunk.Size);
        int endChunkY = Math.Min(_world.ChunksHigh, (visibleBox.Bottom / Chunk.Size) + 1);

        // Mark cover map for rebuild if chunks changed
        bool hasDirtyChunks = _shadowPassRebuiltChunks;
        // Cleared here so rebuilds done by RenderShadowMap trigger one lighting-map rebuild this
        // frame and not again the next.
        _shadowPassRebuiltChunks = false;
        for (int cy = startChunkY; cy < endChunkY; cy++)
        {
            for (int cx = startChunkX; cx < endChunkX; cx++)
            {
                Chunk chunk = _world.GetChunk(cx, cy);
                if (chunk != null && chunk.MeshDirty)
                {
                    chunk.BuildMeshes(graphicsDevice, _world, _blockRenderer);
                    hasDirtyChunks = true;
                }
            }
        }

        // Build cover map (flood-fill visible region)
        bool boundsChanged = _coverMap == null ||
            visibleBox.Left < _lastBuildLeft || visibleBox.Right > _lastBuildRight ||
            visibleBox.Top < _lastBuildTop || visibleBox.Bottom > _lastBuildBottom;
        // A rebuild happens when meshes changed or any edge of the visible box lies outside the
        // last built box; a box that shrinks or stays inside, e.g. when zooming in, reuses the old
        // maps, and after a rebuild the stored bounds become the current box.
        if (hasDirtyChunks || boundsChanged)
        {
            _coverMap ??= new CoverMap();
            _coverMap.Build(_world, graphicsDevice, visibleBox.Left, visibleBox.Top, visibleBox.Right, visibleBox.Bottom);

            // The sky-light map covers the same block box as the cover map and is rebuilt with it.
            _skyLightMap ??= new SkyLightMap();
            _skyLightMap.Build(_world, graphicsDevice, visibleBox.Left, visibleBox.Top, visibleBox.Right, visibleBox.Bottom);

            _lastBuildLeft = visibleBox.Left;
            _lastBuildTop = visibleBox.Top;
            _lastBuildRight = visibleBox.Right;
            _lastBuildBottom = visibleBox.Bottom;

            // Rebuild static light pass instances from current world state
            if (StaticLightsEnabled && _staticLights is { IsLoaded: true })
            {
                // Static lights are gathered only together with a cover-map rebuild, so they
                // reflect the lanterns present at that moment.
                var camPos = new Vector2(camera.Target.X, camera.Target.Y);
                var lights = new List<WorldLight>();
                foreach (var (x, y, layer) in _world.Lanterns)
                {
                    // Each value falls back on its own when there is no definition: intensity 0.8,
                    // color 255, 140, 40 and radius 8, so r = (int)(255 * 0.8) = 204, g = 112, b =
                    // 32; a definition with a radius of 0 or less also gets 8.
                    ItemRegistry.TryGetDefinition(_world.GetLanternItemId(x, y, layer), out var def);
                    float intensity = def?.LightIntensity ?? 0.8f;
                    int r = (int)((def?.LightR ?? 255) * intensity);
                    int g = (int)((def?.LightG ?? 140) * intensity);
                    int b = (int)((def?.LightB ?? 40) * intensity);
                    float radius = def?.LightRadius > 0 ? def.LightRadius : 8f;
                    // The light sits 0.1 in front of its lantern's layer depth, e.g. a front-layer
                    // lantern at 1.05 lights from 1.15.
                    float z = LanternLayerZ(layer) + 0.1f;
                    lights.Add(new WorldLight(new Vector2(x, y), r, g, b, radius, z));
                }
                _staticLights.UpdateLights(lights, camPos, visibleBox);
            }
        }

        // The sun path runs only when the sun is enabled and loaded; the basic path has no point
        // or static light overlay.
        if (SunLightEnabled && _sunLight != null && _sunLight.IsLoaded)
            DrawWithSunEffect(graphicsDevice, camera, startChunkX, endChunkX, startChunkY, endChunkY);
        else
            DrawWithBasicEffect(graphicsDevice, camera, startChunkX, endChunkX, startChunkY, endChunkY);

        // Estimates 12 triangles per block, e.g. 1200 triangles report 100 blocks; the triangles
        // of wall-object quads are included in the total.
        BlocksRendered = TrianglesRendered / (6 * 2);
    }

    /// <summary>
    /// Unlit path: block meshes are drawn textured and vertex-colored with the block renderer's
    /// effect.
    /// </summary>
    private void DrawWithBasicEffect(GraphicsDevice graphicsDevice, Camera3D camera,
        int startChunkX, int endChunkX, int startChunkY, int endChunkY)
    {
        BasicEffect blockEffect = _blockRenderer.Effect;
        blockEffect.View = camera.ViewMatrix;
        blockEffect.Projection = camera.ProjectionMatrix;
        blockEffect.Texture = _blockRenderer.TextureAtlas;
        blockEffect.World = Matrix.Identity;
        blockEffect.LightingEnabled = false;

        // PASS 1: Walls (Background) — behind everything
        blockEffect.VertexColorEnabled = true;
        blockEffect.TextureEnabled = true;

        foreach (var pass in blockEffect.CurrentTechnique.Passes)
        {
            pass.Apply();
            for (int cy = startChunkY; cy < endChunkY; cy++)
            {
                for (int cx = startChunkX; cx < endChunkX; cx++)
                {
                    Chunk chunk = _world.GetChunk(cx, cy);
                    if (chunk?.WallMesh is { IsBuilt: true })
                    {
                        chunk.WallMesh.Draw();
                        TrianglesRendered += chunk.WallMesh.TriangleCount;
                        DrawCalls++;
                    }
                }
            }
        }

        // PASS 2: Back terrain
        foreach (var pass in blockEffect.CurrentTechnique.Passes)
        {
            pass.Apply();
            for (int cy = startChunkY; cy < endChunkY; cy++)
            {
                for (int cx = startChunkX; cx < endChunkX; cx++)
                {
                    Chunk chunk = _world.GetChunk(cx, cy);
                    if (chunk?.BackMesh is { IsBuilt: true })
                    {
                        chunk.BackMesh.Draw();
                        TrianglesRendered += chunk.BackMesh.TriangleCount;
                        DrawCalls++;
                    }
                }
            }
        }

        // PASS 3: Front terrain — foreground
        foreach (var pass in blockEffect.CurrentTechnique.Passes)
        {
            pass.Apply();
            for (int cy = startChunkY; cy < endChunkY; cy++)
            {
                for (int cx = startChunkX; cx < endChunkX; cx++)
                {
                    Chunk chunk = _world.GetChunk(cx, cy);
                    if (chunk?.FrontMesh is { IsBuilt: true })
                    {
                        chunk.FrontMesh.Draw();
                        TrianglesRendered += chunk.FrontMesh.TriangleCount;
                        DrawCalls++;
                    }
                }
            }
        }

        // PASS 4: Cover map (soft shadows)
        var prevDepth = graphicsDevice.DepthStencilState;
        // States are saved and restored around the overlay; DepthRead lets nearer geometry hide
        // the cover map while the overlay writes no depth itself.
        var prevSampler = graphicsDevice.SamplerStates[0];
        graphicsDevice.DepthStencilState = DepthStencilState.DepthRead;
        graphicsDevice.SamplerStates[0] = SamplerState.LinearClamp;
        _coverEffect.View = camera.ViewMatrix;
        _coverEffect.Projection = camera.ProjectionMatrix;
        _coverEffect.World = Matrix.Identity;
        // In this path LightingEnabled controls only this overlay.
        if (LightingEnabled && _coverMap is { IsBuilt: true })
        {
            _coverMap.Draw(graphicsDevice, _coverEffect);
            DrawCalls++;
        }
        graphicsDevice.DepthStencilState = prevDepth;
        graphicsDevice.SamplerStates[0] = prevSampler;

        // PASS 5: Wall objects (lanterns, ladders)
        DrawWallObjects(graphicsDevice, camera, startChunkX, endChunkX, startChunkY, endChunkY, BlockLayer.Wall);
        // Layers are drawn in the order wall, back, front, and each call sets and restores its own
        // depth and blend states.
        DrawWallObjects(graphicsDevice, camera, startChunkX, endChunkX, startChunkY, endChunkY, BlockLayer.Back);
        DrawWallObjects(graphicsDevice, camera, startChunkX, endChunkX, startChunkY, endChunkY, BlockLayer.Front);
    }

    /// <summary>
    /// Draws the wall, back and front meshes of every built chunk in range with the currently applied pass.
    /// </summary>
    private void DrawAllChunkLayers(int startChunkX, int endChunkX, int startChunkY, int endChunkY)
    {
        // Draws without updating the statistics; callers apply the effect pass and device states
        // first.
        for (int cy = startChunkY; cy < endChunkY; cy++)
            for (int cx = startChunkX; cx < endChunkX; cx++)
            {
                Chunk chunk = _world.GetChunk(cx, cy);
                if (chunk?.WallMesh is { IsBuilt: true })
                    chunk.WallMesh.Draw();
                if (chunk?.BackMesh is { IsBuilt: true })
                    chunk.BackMesh.Draw();
                if (chunk?.FrontMesh is { IsBuilt: true })
                    chunk.FrontMesh.Draw();
            }
    }

    /// <summary>
    /// Per-pass shader lighting approach:
    /// PASS 1: Walls (SunLight)
    /// PASS 2: Back terrain (SunLight)
    /// PASS 3: Front terrain (SunLight)
    /// PASS 4: Cover map overlay (soft shadows)
    /// PASS 5: Point light and static light overlay (additive, all geometry)
    /// PASS 6: Wall objects
    /// </summary>
    private void DrawWithSunEffect(GraphicsDevice graphicsDevice, Camera3D camera,
        int startChunkX, int endChunkX, int startChunkY, int endChunkY)
    {
        // Apply sun parameters once
        _sunLight.ApplyMainPass(camera, _blockRenderer.TextureAtlas);
        graphicsDevice.SamplerStates[0] = SamplerState.PointClamp; // _MainTex
        graphicsDevice.SamplerStates[1] = SamplerState.LinearClamp; // _ShadowMap

        // PASS 1: Walls (Background) — behind everything
        foreach (var pass in _sunLight.Effect.CurrentTechnique.Passes)
        {
            // The same three layer passes as the basic path, but through the sun shader that
            // ApplyMainPass set up, with the atlas on sampler 0 and the shadow map on sampler 1.
            pass.Apply();
            for (int cy = startChunkY; cy < endChunkY; cy++)
            {
                for (int cx = startChunkX; cx < endChunkX; cx++)
                {
                    Chunk chunk = _world.GetChunk(cx, cy);
                    if (chunk?.WallMesh is { IsBuilt: true })
                    {
                        chunk.WallMesh.Draw();
                        TrianglesRendered += chunk.WallMesh.TriangleCount;
                        DrawCalls++;
                    }
                }
            }
        }

        // PASS 2: Back terrain
        foreach (var pass in _sunLight.Effect.CurrentTechnique.Passes)
        {
            pass.Apply();
            for (int cy = startChunkY; cy < endChunkY; cy++)
            {
                for (int cx = startChunkX; cx < endChunkX; cx++)
                {
                    Chunk chunk = _world.GetChunk(cx, cy);
                    if (chunk?.BackMesh is { IsBuilt: true })
                    {
                        chunk.BackMesh.Draw();
                        TrianglesRendered += chunk.BackMesh.TriangleCount;
                        DrawCalls++;
                    }
                }
            }
        }

        // PASS 3: Front terrain — foreground
        foreach (var pass in _sunLight.Effect.CurrentTechnique.Passes)
        {
            pass.Apply();
            for (int cy = startChunkY; cy < endChunkY; cy++)
            {
                for (int cx = startChunkX; cx < endChunkX; cx++)
                {
                    Chunk chunk = _world.GetChunk(cx, cy);
                    if (chunk?.FrontMesh is { IsBuilt: true })
                    {
                        chunk.FrontMesh.Draw();
                        TrianglesRendered += chunk.FrontMesh.TriangleCount;
                        DrawCalls++;
                    }
                }
            }
        }

        // PASS 4: Cover map (soft shadows)
        var prevDepth = graphicsDevice.DepthStencilState;
        // Here the saved sampler is the PointClamp set at the start of this method, so the restore
        // brings back point sampling.
        var prevSampler = graphicsDevice.SamplerStates[0];
        graphicsDevice.DepthStencilState = DepthStencilState.DepthRead;
        graphicsDevice.SamplerStates[0] = SamplerState.LinearClamp;
        _coverEffect.View = camera.ViewMatrix;
        _coverEffect.Projection = camera.ProjectionMatrix;
        _coverEffect.World = Matrix.Identity;
        if (LightingEnabled && _coverMap is { IsBuilt: true })
        {
            _coverMap.Draw(graphicsDevice, _coverEffect);
            DrawCalls++;
        }
        graphicsDevice.DepthStencilState = prevDepth;
        graphicsDevice.SamplerStates[0] = prevSampler;

        // PASS 5: Point light overlay (placed entities + block positions)
        DrawWithPointLight(graphicsDevice, camera, startChunkX, endChunkX, startChunkY, endChunkY);

        // PASS 6: Wall objects (lanterns, ladders)
        DrawWallObjects(graphicsDevice, camera, startChunkX, endChunkX, startChunkY, endChunkY, BlockLayer.Wall);
        // The light overlay leaves AlphaBlend and Default depth set; each wall-object call then
        // switches to its own states.
        DrawWallObjects(graphicsDevice, camera, startChunkX, endChunkX, startChunkY, endChunkY, BlockLayer.Back);
        DrawWallObjects(graphicsDevice, camera, startChunkX, endChunkX, startChunkY, endChunkY, BlockLayer.Front);
    }

    /// <summary>
    /// Redraws all visible geometry once per light source with additive blending, so each light
    /// adds its color onto the sun-lit image; DepthRead compares less-or-equal, so the same
    /// surfaces pass again at equal depth while hidden ones stay hidden.
    /// </summary>
    private void DrawWithPointLight(GraphicsDevice graphicsDevice, Camera3D camera,
        int startChunkX, int endChunkX, int startChunkY, int endChunkY)
    {
        // The point light and the static lights each draw on their own when enabled and loaded.
        bool pointLightOn = PointLightEnabled && _pointLight != null && _pointLight.IsLoaded;
        if (pointLightOn)
            _pointLight.ApplyMainPass(camera, _blockRenderer.TextureAtlas);

        graphicsDevice.DepthStencilState = DepthStencilState.DepthRead;
        graphicsDevice.BlendState = _additiveRGB;
        graphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;
        graphicsDevice.SamplerStates[0] = SamplerState.PointClamp;
        graphicsDevice.SamplerStates[1] = SamplerState.LinearClamp;

        if (pointLightOn)
            foreach (var pass in _pointLight.Effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                DrawAllChunkLayers(startChunkX, endChunkX, startChunkY, endChunkY);
            }

        // Static lights (placed lantern entities)
        if (StaticLightsEnabled && _staticLights is { IsLoaded: true, HasLights: true })
        {
            // The point light and the static lights are independent; with neither available
            // nothing is drawn, but the device states below still change.
            _staticLights.Apply(camera, _blockRenderer.TextureAtlas);
            foreach (var pass in _staticLights.Passes)
            {
                pass.Apply();
                DrawAllChunkLayers(startChunkX, endChunkX, startChunkY, endChunkY);
            }
        }

        // Restore state
        graphicsDevice.BlendState = BlendState.AlphaBlend;
        // Only blend and depth are restored; the rasterizer and sampler states set above stay in
        // place.
        graphicsDevice.DepthStencilState = DepthStencilState.Default;
    }

    /// <summary>
    /// Draws the lanterns of one layer grouped by item id, so each texture becomes one batched
    /// draw, plus ladders when the layer is Wall. The chunk range becomes a block range, e.g.
    /// chunks 2 to 5 exclusive cover blocks 2 * Chunk.Size up to 5 * Chunk.Size, and only items
    /// inside it are drawn.
    /// </summary>
    private void DrawWallObjects(GraphicsDevice graphicsDevice, Camera3D camera,
        int startChunkX, int endChunkX, int startChunkY, int endChunkY,
        BlockLayer layer)
    {
        if (_wallObjectEffect == null)
            return;

        int startBlockX = startChunkX * Chunk.Size;
        int endBlockX = endChunkX * Chunk.Size;
        int startBlockY = startChunkY * Chunk.Size;
        int endBlockY = endChunkY * Chunk.Size;

        _wallObjectEffect.View = camera.ViewMatrix;
        _wallObjectEffect.Projection = camera.ProjectionMatrix;
        _wallObjectEffect.World = Matrix.Identity;

        var prevDepth = graphicsDevice.DepthStencilState;
        var prevBlend = graphicsDevice.BlendState;

        graphicsDevice.DepthStencilState = DepthStencilState.DepthRead;
        // NonPremultiplied blends with straight alpha; DepthRead tests the quads against the
        // terrain without writing depth, so overlapping quads do not block one another.
        graphicsDevice.BlendState = BlendState.NonPremultiplied;

        // One depth per layer from LanternLayerZ: Wall 0.05, Front 1.05, any other layer -0.95.
        float z = LanternLayerZ(layer);

        // Group wall items by itemId
        var groupedWallItems = new Dictionary<string, List<(int x, int y)>>();
        // Every lantern in the world is scanned on each call; range filtering happens later in
        // DrawWallObjectBatch.
        foreach (var (x, y, lanternLayer) in _world.Lanterns)
        {
            if (lanternLayer != layer)
                continue;
            string itemId = _world.GetLanternItemId(x, y, lanternLayer);
            if (!groupedWallItems.TryGetValue(itemId, out var list))
                groupedWallItems[itemId] = list = new List<(int, int)>();
            list.Add((x, y));
        }

        foreach (var (itemId, positions) in groupedWallItems)
        {
            // Ids without their own texture use the generic lantern; if that is null too, the
            // batch is skipped.
            Texture2D texture = _lanternTextures.TryGetValue(itemId, out var t) ? t : _lanternTexture;
            DrawWallObjectBatch(graphicsDevice, positions, texture, z, startBlockX, endBlockX, startBlockY, endBlockY);
        }

        // Ladders (all Wall layer, separate mesh)
        if (layer == BlockLayer.Wall)
            DrawWallObjectBatch(graphicsDevice, _world.Ladders, _ladderTexture, 0.08f,
                startBlockX, endBlockX, startBlockY, endBlockY);

        // The saved states are restored so the caller's depth and blend settings carry on.
        graphicsDevice.DepthStencilState = prevDepth;
        graphicsDevice.BlendState = prevBlend;
    }

    /// <summary>
    /// Builds one quad per in-range position in temporary lists and draws them with one indexed
    /// call per effect pass; positions outside the half-open block range are skipped, and nothing
    /// is drawn when the texture is null or no position is in range.
    /// </summary>
    private void DrawWallObjectBatch(GraphicsDevice graphicsDevice,
        IReadOnlyCollection<(int x, int y)> positions, Texture2D texture,
        float z, int startBlockX, int endBlockX, int startBlockY, int endBlockY)
    {
        if (texture == null)
            return;

        var verts = new List<VertexPositionNormalColorTexture>();
        var indices = new List<int>();

        foreach (var (x, y) in positions)
        {
            if (x < startBlockX || x >= endBlockX || y < startBlockY || y >= endBlockY)
                continue;

            // Block row y maps to world -y, so the quad spans x to x + 1 and -y - 1 to -y; e.g.
            // block (3, 10) covers x 3 to 4 and y -11 to -10.
            float px = x, py = -y;
            int baseIdx = verts.Count;

            Vector3 normal = Vector3.UnitZ;
            Color c = Color.White;

            // Corners go bottom-left, bottom-right, top-right, top-left, with texture V 1 at the
            // bottom so the image stays upright.
            verts.Add(new VertexPositionNormalColorTexture(new Vector3(px, py - 1f, z), normal, c, new Vector2(0, 1)));
            verts.Add(new VertexPositionNormalColorTexture(new Vector3(px + 1f, py - 1f, z), normal, c, new Vector2(1, 1)));
            verts.Add(new VertexPositionNormalColorTexture(new Vector3(px + 1f, py, z), normal, c, new Vector2(1, 0)));
            verts.Add(new VertexPositionNormalColorTexture(new Vector3(px, py, z), normal, c, new Vector2(0, 0)));

            // Indices 0, 2, 1 and 0, 3, 2 form two triangles that run clockwise in the XY plane
            // seen from +Z; changing the order flips the winding, which decides whether the
            // rasterizer's culling keeps the quads.
            indices.Add(baseIdx);
            indices.Add(baseIdx + 2);
            indices.Add(baseIdx + 1);
            indices.Add(baseIdx);
            indices.Add(baseIdx + 3);
            indices.Add(baseIdx + 2);
        }

        if (verts.Count == 0)
            return;

        _wallObjectEffect.Texture = texture;

        foreach (var pass in _wallObjectEffect.CurrentTechnique.Passes)
        {
            pass.Apply();
            // The primitive count is the index count divided by 3, two triangles per quad.
            graphicsDevice.DrawUserIndexedPrimitives(
                PrimitiveType.TriangleList,
                verts.ToArray(), 0, verts.Count,
                indices.ToArray(), 0, indices.Count / 3);
        }

        // Counted once per batch regardless of how many effect passes ran.
        DrawCalls++;
        TrianglesRendered += indices.Count / 3;
    }

    /// <summary>
    /// Depth used both for wall-object quads and for static light positions; the default arm covers
    /// Back and any other layer.
    /// </summary>
    private static float LanternLayerZ(BlockLayer layer) => layer switch
    {
        BlockLayer.Wall => 0.05f,
        BlockLayer.Front => 1.05f,
        _ => -0.95f,
    };

    /// <summary>
    /// Shows the sun shadow map as a 256-pixel square 10 pixels from the bottom-left corner, e.g.
    /// at y = 720 - 256 - 10 = 454 on a 720-high screen; nothing is drawn unless DebugShadowMap is
    /// set and the sun has a shadow map.
    /// </summary>
    public void DrawDebugShadowMap(SpriteBatch spriteBatch, int screenWidth, int screenHeight)
    {
        if (!DebugShadowMap || _sunLight?.ShadowMap == null)
            return;

        int size = 256;
        var dest = new Rectangle(10, screenHeight - size - 10, size, size);
        spriteBatch.Draw(_sunLight.ShadowMap, dest, Color.White);
    }

    /// <summary>
    /// One background image with its parallax factor, the screen edge it aligns to and its pixel
    /// offset from that edge.
    /// </summary>
    private readonly record struct BackgroundLayer(
        Texture2D Texture,
        float Parallax,
        YAlign Align,
        float Offset);

    /// <summary>
    /// Which screen edge a background layer's offset is measured from.
    /// </summary>
    private enum YAlign { Top, Bottom }
}
