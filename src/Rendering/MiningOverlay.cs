using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Buildaria.World;

namespace Buildaria.Rendering
{
    /// <summary>
    /// Renders visual feedback for block mining progress, including
    /// crack overlay textures that progress from 0% to 100% damage.
    /// </summary>
    public class MiningOverlay
    {
        // Crack overlay textures (10 stages, 10% to 100% damage)
        private Texture2D[]? _crackTextures;
        
        // Fallback pixel texture for mining bar
        private Texture2D? _pixelTexture;
        
        // Gradient fill texture for mining bar (white to dark gray)
        private Texture2D? _barFillTexture;
        
        // Hand icon for ghost-held texture
        private Texture2D? _handTexture;
        
        // Block 3D renderer reference for wall item textures
        private Block3DRenderer? _blockRenderer;
        
        // Crack stage count
        private const int CrackStages = 10;
        
        // Fixed mining bar gradient subdivisions
        private const int BarGradientHeight = 32;

        /// <summary>
        /// Create the overlay textures and store the block renderer reference.
        /// </summary>
        public void LoadContent(GraphicsDevice graphicsDevice, string assetsPath, Block3DRenderer? blockRenderer)
        {
            // Store block renderer reference
            _blockRenderer = blockRenderer;
            
            // Create fallback pixel texture for mining bar
            _pixelTexture = new Texture2D(graphicsDevice, 1, 1);
            _pixelTexture.SetData(new Color[] { Color.White });
            
            // Create fixed gradient fill texture for mining bar (32 subdivisions)
            // White at top, dark gray at bottom
            _barFillTexture = new Texture2D(graphicsDevice, 1, BarGradientHeight);
            var gradientColors = new Color[BarGradientHeight];
            for (int i = 0; i < BarGradientHeight; i++)
            {
                // Interpolate from white to dark gray
                float t = i / (float)(BarGradientHeight - 1);
                // t runs 0..1 over the 32 rows, so gray falls from 255 at row 0 to 95 at row 31;
                // the 160 span keeps the darkest row well above black.
                byte gray = (byte)(255 - (int)(t * 160)); // 255 -> 95
                // Alpha 220 leaves the fill slightly see-through; the tint passed to Draw
                // multiplies these gray levels, so the bar reads brighter at the top.
                gradientColors[i] = new Color(gray, gray, gray, (byte)220);
            }
            _barFillTexture.SetData(gradientColors);
            
            // Create crack overlay textures
            _crackTextures = new Texture2D[CrackStages];
            for (int i = 0; i < CrackStages; i++)
            {
                // Stage i holds damage (i + 1) / 10, so index 0 is 10% and index 9 is 100%; no
                // stage exists for zero damage.
                _crackTextures[i] = GenerateCrackTexture(graphicsDevice, (i + 1) / (float)CrackStages);
            }
            
            // Create hand texture for ghost-held item
            _handTexture = GenerateHandTexture(graphicsDevice);
        }

        /// <summary>
        /// Generate a procedural crack overlay texture for the given damage progress.
        /// </summary>
        private Texture2D GenerateCrackTexture(GraphicsDevice graphicsDevice, float progress)
        {
            int size = 64;
            var texture = new Texture2D(graphicsDevice, size, size);
            var data = new Color[size * size];
            
            // Clear to transparent
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = Color.Transparent;
            }
            
            // Draw crack pattern - random-walk fracture lines
            var random = new Random(42); // Fixed seed for consistent pattern
            // Crack count grows with damage: 10% gives 1 crack, 50% gives 5, 100% gives 9.
            int numCracks = (int)(progress * 8) + 1;
            // Alpha scales with damage, from 20 at 10% to 200 at 100%, so early cracks are faint.
            var crackColor = new Color(0, 0, 0, (int)(progress * 200));
            
            // Every stage reseeds the generator with the same value, so each stage replays the
            // same walk sequence and later stages extend earlier lines rather than drawing
            // unrelated ones, as long as the number of Next calls per crack stays in the same
            // order.
            for (int crack = 0; crack < numCracks; crack++)
            {
                // Random starting point
                int startX = random.Next(size);
                int startY = random.Next(size);
                // Upper bound is exclusive, so length lies in [10, 64 * progress + 10); at 10%
                // that is 10..15 steps, at 100% 10..73.
                int length = random.Next(CrackStages, (int)(size * progress) + CrackStages);
                
                // The walk may leave the texture; out-of-range steps are still taken but not
                // drawn, and the walk can wander back in.
                int x = startX, y = startY;
                
                for (int i = 0; i < length; i++)
                {
                    // Draw crack pixel with thickness based on progress
                    if (x >= 0 && x < size && y >= 0 && y < size)
                    {
                        // Overlapping or repeated pixels are simply overwritten with the same
                        // color.
                        data[y * size + x] = crackColor;
                        
                        // Add thickness for higher progress
                        if (progress > 0.5f && x + 1 < size)
                            data[y * size + x + 1] = crackColor;
                        // Above 50% lines gain a right neighbour, above 70% also a lower one, so
                        // thickness steps up twice.
                        if (progress > 0.7f && y + 1 < size)
                            data[(y + 1) * size + x] = crackColor;
                    }
                    
                    // Randomly step to a neighbouring pixel
                    int turn = random.Next(8);
                    switch (turn)
                    {
                        case 0: y--; break; // Up
                        case 1: y++; break; // Down
                        case 2: x--; break; // Left
                        case 3: x++; break; // Right
                        case 4: x--; y--; break; // Up-left
                        case 5: x++; y--; break; // Up-right
                        case 6: x--; y++; break; // Down-left
                        case 7: x++; y++; break; // Down-right
                    }
                }
            }
            
            texture.SetData(data);
            return texture;
        }

        /// <summary>
        /// Generate a hand texture for the ghost-held building item.
        /// </summary>
        private Texture2D GenerateHandTexture(GraphicsDevice graphicsDevice)
        {
            // 16x16 pixel hand texture — skin-tone fill with a darker outline
            int size = 16;
            var texture = new Texture2D(graphicsDevice, size, size);
            var data = new Color[size * size];
            
            for (int i = 0; i < data.Length; i++)
                data[i] = Color.Transparent;
            
            var skinColor = new Color(230, 195, 150);    // Hand fill
            var outlineColor = new Color(180, 140, 100); // Hand outline
            var fingerColumns = new int[] { 4, 6, 8, 11 };
            
            // Fingers — four two-pixel-wide columns at y=1-4; an outline never covers the fill of
            // a neighbouring finger
            for (int row = 0; row < 4; row++)
            {
                int y = row + 1;
                foreach (int fx in fingerColumns)
                {
                    SetPixel(data, size, fx, y, skinColor);
                    SetPixel(data, size, fx + 1, y, skinColor);
                    if (data[y * size + fx - 1] != skinColor)
                        SetPixel(data, size, fx - 1, y, outlineColor);
                    SetPixel(data, size, fx + 2, y, outlineColor);
                }
            }
            
            // Knuckles — y=5-6, x=4-12
            for (int y = 5; y <= 6; y++)
            {
                for (int x = 4; x <= 12; x++)
                    SetPixel(data, size, x, y, skinColor);
                SetPixel(data, size, 3, y, outlineColor);
                SetPixel(data, size, 13, y, outlineColor);
            }
            
            // Thumb — y=7-9 on the left side
            for (int y = 7; y <= 9; y++)
            {
                SetPixel(data, size, 2, y, skinColor);
                SetPixel(data, size, 3, y, skinColor);
                SetPixel(data, size, 1, y, outlineColor);
            }
            
            // Palm — y=7-11, x=4-11
            for (int y = 7; y <= 11; y++)
            {
                for (int x = 4; x <= 11; x++)
                    SetPixel(data, size, x, y, skinColor);
                SetPixel(data, size, 3, y, outlineColor);
                SetPixel(data, size, 12, y, outlineColor);
            }
            
            // Wrist — y=12-13, x=5-10
            for (int y = 12; y <= 13; y++)
            {
                for (int x = 5; x <= 10; x++)
                    SetPixel(data, size, x, y, skinColor);
                SetPixel(data, size, 4, y, outlineColor);
                SetPixel(data, size, 11, y, outlineColor);
            }
            
            // Fingertip outline at y=0
            foreach (int fx in fingerColumns)
            {
                // Uses the same finger columns as the rows below so each tip outline sits exactly
                // over its two-pixel finger.
                SetPixel(data, size, fx, 0, outlineColor);
                SetPixel(data, size, fx + 1, 0, outlineColor);
            }
            
            // Wrist bottom outline at y=14
            for (int x = 5; x <= 10; x++)
                SetPixel(data, size, x, 14, outlineColor);
            
            texture.SetData(data);
            return texture;
        }
        
        /// <summary>
        /// Silently ignores out-of-range coordinates, so shapes near the 16x16 edge can be drawn
        /// without bounds checks at each call.
        /// </summary>
        private static void SetPixel(Color[] data, int size, int x, int y, Color color)
        {
            if (x >= 0 && x < size && y >= 0 && y < size)
                data[y * size + x] = color;
        }

        /// <summary>
        /// Draw crack overlay on a damaged block.
        /// </summary>
        public void DrawCrackOverlay(SpriteBatch spriteBatch, Camera3D camera, 
            int blockX, int blockY, float progress)
        {
            // Zero or negative progress draws nothing, since no stage stands for no damage.
            if (progress <= 0) return;
            
            // 10% steps pick a stage: 0.05 gives stage 0, 0.35 gives 3; clamping keeps 1.0 and
            // above on stage 9.
            int stage = Math.Clamp((int)(progress * CrackStages), 0, 9);
            var crackTexture = _crackTextures![stage];
            
            // Calculate screen position
            var viewport = spriteBatch.GraphicsDevice.Viewport;
            // World Y is negated because block rows grow downward while world Y grows upward;
            // block (3, 2) spans x 3..4 and y -2..-3.
            var worldPos = new Vector3(blockX, -blockY, 0.55f); // Slightly in front of back wall
            var worldPos2 = new Vector3(blockX + 1, -(blockY + 1), 0.55f);
            
            var screenPos = viewport.Project(worldPos, camera.ProjectionMatrix, camera.ViewMatrix, Matrix.Identity);
            var screenPos2 = viewport.Project(worldPos2, camera.ProjectionMatrix, camera.ViewMatrix, Matrix.Identity);
            
            var x = (int)screenPos.X;
            var y = (int)screenPos.Y;
            var width = (int)(screenPos2.X - screenPos.X);
            // Width and height come from projecting opposite corners; with a flipped or unusual
            // projection they can be zero or negative.
            var height = (int)(screenPos2.Y - screenPos.Y);
            
            // Draw crack texture stretched over block
            spriteBatch.Draw(crackTexture, new Rectangle(x, y, width, height), Color.White);
        }

        /// <summary>
        /// Draw ghost block at target location when holding a block.
        /// </summary>
        public void DrawGhostBlock(SpriteBatch spriteBatch, Camera3D camera, 
            int blockX, int blockY, BlockType blockType)
        {
            // Air has no visible block, so no preview is drawn for it.
            if (_blockRenderer == null || blockType == BlockType.Air) return;
            
            // Get the actual block texture from the block renderer
            var texture = _blockRenderer.GetBlockTexture(blockType);
            // A block type without a texture draws no preview rather than failing.
            if (texture == null) return;
            
            // Calculate screen position
            var viewport = spriteBatch.GraphicsDevice.Viewport;
            var worldPos = new Vector3(blockX, -blockY, 1f);
            var worldPos2 = new Vector3(blockX + 1, -(blockY + 1), 1f);
            
            var screenPos = viewport.Project(worldPos, camera.ProjectionMatrix, camera.ViewMatrix, Matrix.Identity);
            var screenPos2 = viewport.Project(worldPos2, camera.ProjectionMatrix, camera.ViewMatrix, Matrix.Identity);
            
            var x = (int)screenPos.X;
            var y = (int)screenPos.Y;
            var width = (int)(screenPos2.X - screenPos.X);
            var height = (int)(screenPos2.Y - screenPos.Y);
            
            // Draw semi-transparent actual block texture (ghost)
            var ghostColor = new Color(255, 255, 255, 100);
            spriteBatch.Draw(texture, new Rectangle(x, y, width, height), ghostColor);
        }
        
        /// <summary>
        /// Draw ghost wall hanging item at target wall layer position.
        /// </summary>
        public void DrawGhostWallItem(SpriteBatch spriteBatch, Camera3D camera, 
            Texture2D texture, int blockX, int blockY, BlockLayer layer = BlockLayer.Back)
        {
            if (texture == null) return;
            
            // Calculate screen position based on wall layer
            float zOffset = layer == BlockLayer.Back ? 0.05f : (layer == BlockLayer.Front ? 1.05f : -0.95f);
            
            var viewport = spriteBatch.GraphicsDevice.Viewport;
            var worldPos = new Vector3(blockX, -blockY, zOffset);
            var worldPos2 = new Vector3(blockX + 1, -(blockY + 1), zOffset);
            
            var screenPos = viewport.Project(worldPos, camera.ProjectionMatrix, camera.ViewMatrix, Matrix.Identity);
            var screenPos2 = viewport.Project(worldPos2, camera.ProjectionMatrix, camera.ViewMatrix, Matrix.Identity);
            
            var x = (int)screenPos.X;
            var y = (int)screenPos.Y;
            var width = (int)(screenPos2.X - screenPos.X);
            var height = (int)(screenPos2.Y - screenPos.Y);
            
            // Draw semi-transparent item texture (ghost)
            var ghostColor = new Color(255, 255, 255, 100);
            spriteBatch.Draw(texture, new Rectangle(x, y, width, height), ghostColor);
        }

        /// <summary>
        /// Draw mining progress bar centered over the block being mined.
        /// </summary>
        public void DrawMiningBar(SpriteBatch spriteBatch, Camera3D camera, 
            int blockX, int blockY, float progress, BlockLayer layer = BlockLayer.Front)
        {
            if (progress <= 0) return;
            
            // Calculate screen position - center on block alignment
            float zOffset = layer == BlockLayer.Back ? 0 : (layer == BlockLayer.Wall ? -1f : 1f);
            var viewport = spriteBatch.GraphicsDevice.Viewport;
            var worldPos = new Vector3(blockX, -blockY, zOffset);
            var worldPos2 = new Vector3(blockX + 1, -blockY, zOffset);
            var worldPos3 = new Vector3(blockX, -(blockY + 1), zOffset);
            
            var screenPos = viewport.Project(worldPos, camera.ProjectionMatrix, camera.ViewMatrix, Matrix.Identity);
            var screenPos2 = viewport.Project(worldPos2, camera.ProjectionMatrix, camera.ViewMatrix, Matrix.Identity);
            var screenPos3 = viewport.Project(worldPos3, camera.ProjectionMatrix, camera.ViewMatrix, Matrix.Identity);
            
            // The minimums keep the bar visible when the block projects very small: blocks under
            // 20 by 8 pixels are treated as 20 by 8.
            int blockWidth = Math.Max(20, (int)(screenPos2.X - screenPos.X));
            int blockHeight = Math.Max(8, (int)(screenPos3.Y - screenPos.Y));
            
            // Mining bar sizing (75% of block width, 12.5% of block height minimum 4px)
            int barWidth = (int)(blockWidth * 0.75f);
            // Bar is 75% of block width and one eighth of its height, at least 4 pixels; a 64 by
            // 64 block gives a 48 by 8 bar.
            int barHeight = Math.Max(4, blockHeight / 8);
            
            // Bar starts at left edge + horizontal padding, vertically centered
            int x = (int)screenPos.X + (blockWidth - barWidth) / 2;
            // Both halvings use integer division, so an odd difference can place the bar up to a
            // pixel off center.
            int y = (int)(screenPos.Y + blockHeight / 2 - barHeight / 2);
            
            // Background (dark)
            var bgColor = new Color(40, 40, 40, 200);
            spriteBatch.Draw(_pixelTexture!, new Rectangle(x, y, barWidth, barHeight), bgColor);
            
            // Progress fill (mining progress: 0.0 = no damage, 1.0 = destroyed)
            // Fill starts at 100% width and shrinks toward 0% width
            float remainingProgress = 1.0f - progress;
            // Fill shrinks with damage: at 25% progress a 48 pixel bar has a 36 pixel fill,
            // anchored at the left edge.
            int fillWidth = (int)(barWidth * remainingProgress);
            // Green (#00FF00) at 0%, yellow at 50%, red (#FF0000) at 100%
            int red = (int)Math.Min(255, 510 * progress);  // 0 at 0%, 255 at 50%, 255 at 100%
            // Doubling each channel before clamping keeps both at 255 at the halfway point, giving
            // yellow, instead of a dim olive from a straight blend.
            int green = (int)Math.Min(255, 510 * remainingProgress); // 255 at 0%, 255 at 50%, 0 at 100%
            var fillColor = new Color(red, green, 0, 255);
            
            // At full damage the fill width reaches 0, so only the background is drawn.
            if (fillWidth > 0)
            {
                spriteBatch.Draw(_barFillTexture!, new Rectangle(x, y, fillWidth, barHeight), fillColor);
            }
        }

        /// <summary>
        /// Draw hand icon at target block position when in ghost-held mode.
        /// </summary>
        public void DrawHandIcon(SpriteBatch spriteBatch, Camera3D camera, 
            int blockX, int blockY)
        {
            if (_handTexture == null) return;
            
            var viewport = spriteBatch.GraphicsDevice.Viewport;
            var worldPos = new Vector3(blockX + 0.5f, -(blockY + 0.5f), 0.55f);
            var screenPos = viewport.Project(worldPos, camera.ProjectionMatrix, camera.ViewMatrix, Matrix.Identity);
            
            // Calculate proper size from block dimensions
            var worldPos1 = new Vector3(blockX, -blockY, 0.55f);
            var worldPos2 = new Vector3(blockX + 1, -(blockY + 1), 0.55f);
            var p1 = viewport.Project(worldPos1, camera.ProjectionMatrix, camera.ViewMatrix, Matrix.Identity);
            var p2 = viewport.Project(worldPos2, camera.ProjectionMatrix, camera.ViewMatrix, Matrix.Identity);
            int blockSize = (int)(p2.X - p1.X);
            // The hand is block sized but at least 16 pixels, its native size, so it stays
            // readable when zoomed out.
            int handSize = Math.Max(16, blockSize);
            
            // Offsets by half the size so the hand is centered on the block's middle, not its
            // corner.
            int sx = (int)screenPos.X - handSize / 2;
            int sy = (int)screenPos.Y - handSize / 2;
            
            spriteBatch.Draw(_handTexture, new Rectangle(sx, sy, handSize, handSize), Color.White);
        }
    }
}
