using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace Buildaria.Rendering
{
    /// <summary>
    /// Point light with shadow map support. The light position is snapped to shadow
    /// texel boundaries so that the shadow matrices stay stable during small movements,
    /// and the shadow map only needs re-rendering when the snapped position changes.
    /// </summary>
    public class PointLightSystem
    {
        public RenderTarget2D? ShadowMap { get; private set; }
        public Effect? Effect { get; private set; }
        public bool IsLoaded => Effect != null;
        public bool Enabled { get; set; } = true;
        public Vector3 Position { get; set; } = new Vector3(0, 0, 2f); // Z = depth front wall
        public Vector3 Color { get; set; } = new Vector3(1f, 0.75f, 0.4f); // Warm torch
        public float Radius { get; set; } = 15f; // Illumination radius in tiles
        public float Intensity { get; set; } = 0.6f;
        public float ShadowBias { get; set; } = 0.005f;
        public float ShadowSoftness { get; set; } = 1.5f;
        
        
        /// <summary>
        /// Whether the light source position changed and a shadow map re-render is needed.
        /// Starts as true so the first frame always renders the shadow map.
        /// </summary>
        public bool NeedsRender { get; private set; } = true;

        private const int ShadowMapResolution = 1024;
        private GraphicsDevice? _device;
        private float _lastSnappedX = float.MaxValue;
        private float _lastSnappedY = float.MaxValue;
        private Matrix _lightView;
        private Matrix _lightProjection;
        private Matrix _lightViewProjection;

        /// <summary>
        /// Public read-only access to the computed light-space view-projection matrix.
        /// </summary>
        public Matrix LightViewProjection => _lightViewProjection;

        /// <summary>
        /// Load shadow map render target and point light effect.
        /// </summary>
        public void LoadContent(GraphicsDevice device, ContentManager content)
        {
            _device = device;
            
            // Create shadow map render target (single-channel float depth)
            ShadowMap = new RenderTarget2D(
                device,
                ShadowMapResolution,
                ShadowMapResolution,
                mipMap: false,
                SurfaceFormat.Single,
                DepthFormat.Depth24);

            Effect = content.Load<Effect>("Effects/PointLight");
        }

        /// <summary>
        /// Calculate view/projection matrices oriented along Z-axis for the shadow map.
        /// The light is placed in front of the wall plane looking toward it,
        /// with an orthographic projection covering the light radius in all directions.
        /// Light position is snapped to shadow texel boundaries for stability.
        /// </summary>
        public void UpdateLightMatrices()
        {
            // Snap light position to shadow texel boundaries so that fractional camera
            // movement (e.g. player walking) does not cause jittery shadow sampling.
            // Each texel covers (Radius × 2) / Resolution units on both X and Y axes.
            float texelSize = (Radius * 2.0f) / ShadowMapResolution;
            // Floor snaps down to the texel grid: with radius 15 a texel is 30 / 1024, about 0.029
            // units, so X of 1.0 snaps to about 0.996.
            float snappedX = MathF.Floor(Position.X / texelSize) * texelSize;
            float snappedY = MathF.Floor(Position.Y / texelSize) * texelSize;

            // Only flag NeedsRender when the snapped position has actually changed
            NeedsRender = snappedX != _lastSnappedX || snappedY != _lastSnappedY;
            if (NeedsRender)
            {
                _lastSnappedX = snappedX;
                _lastSnappedY = snappedY;
            }

            var snappedPosition = new Vector3(snappedX, snappedY, Position.Z);
            // The target is one unit less in Z from the light, so the view looks down negative Z
            // toward the wall plane.
            var pointLightViewTarget = new Vector3(snappedPosition.X, snappedPosition.Y, snappedPosition.Z - 1f); // points toward the wall

            // View centered on snapped light position (stable across movement)
            _lightView = Matrix.CreateLookAt(snappedPosition, pointLightViewTarget, Vector3.Up);
            
            // Symmetric orthographic projection - light radius in all directions (left/right/up/down)
            _lightProjection = Matrix.CreateOrthographic(
                Radius * 2f,
                Radius * 2f,
                0.1f,
                Position.Z + 5f);
            
            // Multiplication order matters: view first, then projection, as MonoGame uses row
            // vectors.
            _lightViewProjection = _lightView * _lightProjection;
        }

        /// <summary>
        /// Begin the shadow map render pass using the PointLight.fx DepthPass technique.
        /// Sets the shadow map as render target and applies the depth pass parameters.
        /// </summary>
        public void BeginShadowMapPass(GraphicsDevice device, Texture2D blockAtlas)
        {
            device.SetRenderTarget(ShadowMap);
            // Clears to white, the largest depth, so texels with no geometry read as unoccluded.
            device.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Microsoft.Xna.Framework.Color.White, 1, 0);

            // The null-conditional access skips any parameter the loaded effect lacks instead of
            // throwing.
            Effect!.Parameters["World"]?.SetValue(Matrix.Identity);
            Effect!.Parameters["LightViewProjection"]?.SetValue(_lightViewProjection);
            Effect!.Parameters["BlockTexture"]?.SetValue(blockAtlas);
            // The effect must be loaded before this is called, or the null-forgiving access
            // throws.
            Effect!.CurrentTechnique = Effect!.Techniques["DepthPass"];
        }

        /// <summary>
        /// Finish shadow map pass — restore normal rendering target.
        /// </summary>
        public void EndShadowMapPass(GraphicsDevice device)
        {
            device.SetRenderTarget(null);
        }

        /// <summary>
        /// Set effect parameters for normal pass (called in pipeline before drawing blocks).
        /// </summary>
        public void ApplyMainPass(Camera3D camera, Texture2D blockAtlas)
        {
            Effect!.CurrentTechnique = Effect!.Techniques["MainPass"];
            Effect!.Parameters["World"]?.SetValue(Matrix.Identity);
            Effect!.Parameters["View"]?.SetValue(camera.ViewMatrix);
            Effect!.Parameters["Projection"]?.SetValue(camera.ProjectionMatrix);
            Effect!.Parameters["LightViewProjection"]?.SetValue(_lightViewProjection);
            Effect!.Parameters["BlockTexture"]?.SetValue(blockAtlas);
            Effect!.Parameters["ShadowMapTexture"]?.SetValue(ShadowMap);
            Effect!.Parameters["LightPosition"]?.SetValue(Position);
            // Intensity is folded into the color here, so the shader receives a single scaled
            // color.
            Effect!.Parameters["LightColor"]?.SetValue(Color * Intensity);
            Effect!.Parameters["LightRadius"]?.SetValue(Radius);
            // The resolution is sent so the shader can convert its sample spread into texel
            // offsets.
            Effect!.Parameters["ShadowMapSize"]?.SetValue(new Vector2(ShadowMapResolution, ShadowMapResolution));
            Effect!.Parameters["ShadowBias"]?.SetValue(ShadowBias);
            Effect!.Parameters["PCFSpread"]?.SetValue(ShadowSoftness);
        }

        public void Dispose()
        {
            ShadowMap?.Dispose();
            ShadowMap = null;
            Effect?.Dispose();
            Effect = null;
        }
    }
}
