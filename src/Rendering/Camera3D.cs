/*
 * Holds a perspective camera on the +Z axis that looks straight at a point on the z = 0 plane.
 * That point trails a world position, with world Y negated and raised by a fixed bias. Follow
 * eases toward the position with frame-rate-independent exponential smoothing, while SnapTo jumps
 * directly; both rebuild the view and projection matrices. Zoom is the camera's distance from the
 * plane, and a changed zoom takes effect on the next Follow or SnapTo.
 */
using System;
using Microsoft.Xna.Framework;

namespace Buildaria.Rendering;

/// <summary>
/// Perspective camera for the 3D voxel world.
/// </summary>
public class Camera3D
{
    /// <summary>
    /// How far the camera sits above the player along world Y so the feet and head both stay in frame.
    /// </summary>
    private const float PlayerVerticalBias = 1.9f;
    /// <summary>
    /// Finishes the approach once the remaining gap is below this value, instead of shrinking it
    /// forever.
    /// </summary>
    private const float SnapThreshold = 0.005f;

    /// <summary>
    /// Smoothed position in world coordinates, before the Y flip.
    /// </summary>
    private float _currentX, _currentY;
    private float _screenWidth;
    private float _screenHeight;

    public Vector3 Position { get; set; }
    public Vector3 Target { get; set; }
    public Matrix ViewMatrix { get; private set; }
    public Matrix ProjectionMatrix { get; private set; }
    
    public const float MinZoom = 10f;
    public const float MaxZoom = 100f;
    public const float ZoomSpeed = 2.0f;
    public float Zoom { get; private set; } = 15f;

    /// <summary>
    /// tan(22.5°), half of the 45° field of view used in UpdateMatrices.
    /// </summary>
    private const float FovTanHalf = 0.4142f;

    /// <summary>
    /// At zoom 15 on a 720 px tall screen: 720 / (15 × 2 × 0.4142) ≈ 57.9 pixels per block.
    /// </summary>
    public float PixelsPerBlock => _screenHeight / (Zoom * 2f * FovTanHalf);
    public float SmoothSpeed { get; set; } = 4f;
    public float ViewHeight { get; set; } = 12f;

    public Camera3D(float screenWidth, float screenHeight)
    {
        _screenWidth = screenWidth;
        _screenHeight = screenHeight;
        Position = new Vector3(0, 0, 20);
        Target = Vector3.Zero;
    }

    public void SetViewportSize(float screenWidth, float screenHeight)
    {
        // The minimum of 1 keeps the aspect ratio from dividing by zero.
        _screenWidth = Math.Max(1f, screenWidth);
        _screenHeight = Math.Max(1f, screenHeight);
        UpdateMatrices();
    }

    /// <summary>
    /// Zoom changes at ZoomSpeed × MinZoom = 20 units per second.
    /// </summary>
    public void ZoomIn(float deltaTime) => 
        Zoom = Math.Max(MinZoom, Zoom - ZoomSpeed * deltaTime * MinZoom);

    public void ZoomOut(float deltaTime) => 
        Zoom = Math.Min(MaxZoom, Zoom + ZoomSpeed * deltaTime * MinZoom);

    public void Follow(float worldX, float worldY, float dt)
    {
        // At SmoothSpeed 4 and dt = 1/60, t ≈ 0.0645. Two half-length steps close the same gap as
        // one full step.
        float t = 1f - MathF.Exp(-SmoothSpeed * dt);
        _currentX += (worldX - _currentX) * t;
        _currentY += (worldY - _currentY) * t;

        if (MathF.Abs(worldX - _currentX) < SnapThreshold) _currentX = worldX;
        if (MathF.Abs(worldY - _currentY) < SnapThreshold) _currentY = worldY;

        ApplyPosition(_currentX, _currentY);
    }

    public void SnapTo(float worldX, float worldY)
    {
        _currentX = worldX;
        _currentY = worldY;
        ApplyPosition(worldX, worldY);
    }

    private void ApplyPosition(float worldX, float worldY)
    {
        float cameraX = worldX;
        float cameraY = -worldY + PlayerVerticalBias;
        Target = new Vector3(cameraX, cameraY, 0);
        Position = new Vector3(cameraX, cameraY, Zoom);
        UpdateMatrices();
    }

    private void UpdateMatrices()
    {
        ViewMatrix = Matrix.CreateLookAt(Position, Target, Vector3.Up);
        float aspectRatio = _screenWidth / _screenHeight;
        ProjectionMatrix = Matrix.CreatePerspectiveFieldOfView(
            MathHelper.ToRadians(45f),
            aspectRatio,
            0.1f,
            1000f
        );
    }

    /// <summary>
    /// Uses Zoom × 0.8 as the half-height and an aspect-scaled half-width around the target, plus a
    /// 3-block margin. Rows are recovered by negating Target.Y. For example, zoom 15 at 16:9 with a
    /// target of (10, -3.1) yields the rectangle (-15, -12, 50, 31).
    /// </summary>
    public Rectangle GetVisibleBlockBounds()
    {
        float visibleHeight = Zoom * 0.8f;
        float visibleWidth = visibleHeight * (_screenWidth / _screenHeight);

        int minX = (int)Math.Floor(Target.X - visibleWidth) - 3;
        int maxX = (int)Math.Ceiling(Target.X + visibleWidth) + 3;
        int minY = (int)Math.Floor(-Target.Y - visibleHeight) - 3;
        int maxY = (int)Math.Ceiling(-Target.Y + visibleHeight) + 3;

        return new Rectangle(minX, minY, maxX - minX, maxY - minY);
    }
}
