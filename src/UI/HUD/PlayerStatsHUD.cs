/*
 * Draws five labelled bars stacked at the top left from a PlayerStats object, with cause icons
 * beside the environment bar and a speed note beside the happiness bar. Update does nothing: Draw
 * reads the live stats every frame, and nothing is drawn until SetPlayerStats has been called. The
 * Font and textures come from the base LoadContent, which has to run first because Font is
 * dereferenced with ! here. When the stats report environmental damage, a pulsing red tint covers
 * the whole screen.
 */
using System;
using Buildaria.Core;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Buildaria.UI.HUD;

/// <summary>
/// Displays player stats (HP, Hunger, Energy, Environment, Happiness) as bar indicators.
/// Colors adjust based on danger levels.
/// </summary>
public class PlayerStatsHUD : HUDElement
{
    private PlayerStats? _playerStats;

    // Bar dimensions
    private const int BarWidth = 140;
    private const int BarHeight = 14;
    private const int BarSpacing = 6;
    /// <summary>
    /// Icons are 4 pixels taller than a bar, so they extend into the 6-pixel gap below the
    /// environment row.
    /// </summary>
    private const int IconSize = 18;

    // Layout
    private const int Padding = 12;
    private const int LabelWidth = 45;

    // Colors for different states
    private static readonly Color HealthColor = new(220, 50, 50);
    private static readonly Color HealthLowColor = new(180, 30, 30);
    private static readonly Color HungerColor = new(180, 120, 50);
    private static readonly Color HungerLowColor = new(140, 80, 30);
    private static readonly Color EnergyColor = new(80, 180, 80);
    private static readonly Color EnergyLowColor = new(50, 120, 50);
    private static readonly Color EnvironmentColor = new(100, 160, 200);
    private static readonly Color EnvironmentDangerColor = new(150, 80, 180);
    private static readonly Color HappinessColor = new(220, 200, 80);

    // Background
    private static readonly Color BarBackground = new(30, 30, 30, 200);
    private static readonly Color BarBorder = new(60, 60, 60);

    // Icon colors
    private static readonly Color ColdIconColor = new(100, 180, 255);
    private static readonly Color WetIconColor = new(60, 120, 200);
    private static readonly Color DarkIconColor = new(80, 60, 100);
    private static readonly Color ExposedIconColor = new(200, 180, 100);

    public override string Id => "PlayerStats";

    public void SetPlayerStats(PlayerStats stats) => _playerStats = stats;

    public override void Update(GameTime gameTime) { }

    public override void Draw(SpriteBatch spriteBatch, GameTime gameTime)
    {
        if (!IsVisible || _playerStats == null) return;

        // Rows advance by BarHeight + BarSpacing = 20, which puts the bars at y = 12, 32, 52, 72
        // and 92. The low colours switch below an absolute value of 30, not below a fraction of
        // each maximum.
        int x = Padding;
        int y = Padding;

        // Health bar
        DrawStatBar(spriteBatch, x, y, "HP", _playerStats.Health, _playerStats.MaxHealth,
            _playerStats.Health < 30 ? HealthLowColor : HealthColor);
        y += BarHeight + BarSpacing;

        // Hunger bar
        DrawStatBar(spriteBatch, x, y, "HGR", _playerStats.Hunger, _playerStats.MaxHunger,
            _playerStats.Hunger < 30 ? HungerLowColor : HungerColor);
        y += BarHeight + BarSpacing;

        // Energy bar
        DrawStatBar(spriteBatch, x, y, "ENG", _playerStats.Energy, _playerStats.MaxEnergy,
            _playerStats.Energy < 30 ? EnergyLowColor : EnergyColor);
        y += BarHeight + BarSpacing;

        // Environment bar
        var envColor = _playerStats.IsDangerZone ? EnvironmentDangerColor : EnvironmentColor;
        // Environment uses a fixed maximum of 100 rather than a maximum read from the stats.
        DrawStatBar(spriteBatch, x, y, "ENV", _playerStats.Environment, 100, envColor);

        // Cause icons at the end of bar row
        int iconX = x + LabelWidth + BarWidth + 10;
        int iconY = y;
        DrawCauseIcons(spriteBatch, iconX, iconY);
        y += BarHeight + BarSpacing;

        // Happiness bar (displayed as 70-100 range)
        float hapDisplay = (_playerStats.Happiness - 0.7f) / 0.3f * 100f;
        // The colour has three tiers: 0.9 and above, 0.8 and above, and everything lower.
        var hapColor = _playerStats.Happiness >= 0.9f ? HappinessColor
            : _playerStats.Happiness >= 0.8f ? new Color(200, 180, 60)
            : new Color(180, 140, 60);
        DrawStatBar(spriteBatch, x, y, "HAPPY", hapDisplay, 100, hapColor);

        // Speed indicator next to happiness bar
        string spdText = $"({(int)(_playerStats.Happiness * 100f)}% SPD)";
        // The percentage is happiness × 100 truncated, so 0.856 shows as 85. The text is drawn at
        // 0.8 scale, but its vertical centring uses the unscaled height.
        var spdSize = Font!.MeasureString(spdText);
        Font.DrawString(spriteBatch, spdText,
            new Vector2(x + LabelWidth + BarWidth + 10, y + (BarHeight - spdSize.Y) / 2), Color.Gray,
            0f, Vector2.Zero, 0.8f, SpriteEffects.None, 0f);

        // Danger zone damage overlay (pulsing red tint over the screen)
        if (_playerStats.IsTakingEnvDamage)
        {
            // DateTime ticks are 100 ns, so ticks / 1e6 × 10 is wall-clock seconds. The sine
            // therefore repeats about every 6.28 s, and pulse swings between 0 and 1, giving an
            // alpha of 0 to 100 that is independent of game time.
            float pulse = (float)(Math.Sin(DateTime.Now.Ticks / 1_000_000.0 * 10) * 0.5 + 0.5);
            var overlayColor = new Color((byte)255, (byte)0, (byte)0, (byte)(100 * pulse));
            // Drawn last, so the tint also covers the bars. ScreenWidth and ScreenHeight fall back
            // to 1280×720 when there is no graphics device.
            DrawRectangle(spriteBatch, new Rectangle(0, 0, ScreenWidth, ScreenHeight), overlayColor);
        }
    }

    private void DrawStatBar(SpriteBatch spriteBatch, int x, int y, string label,
        float value, float maxValue, Color fillColor)
    {
        // Label
        var labelSize = Font!.MeasureString(label);
        Font.DrawString(spriteBatch, label, new Vector2(x, y + (BarHeight - labelSize.Y) / 2), Color.White);

        int barX = x + LabelWidth;

        // Border
        DrawRectangle(spriteBatch, new Rectangle(barX - 1, y - 1, BarWidth + 2, BarHeight + 2), BarBorder);

        // Background
        DrawRectangle(spriteBatch, new Rectangle(barX, y, BarWidth, BarHeight), BarBackground);

        // Fill
        float percentage = Math.Clamp(value / maxValue, 0f, 1f);
        // The width is truncated toward zero: a value of 45 out of 100 gives 0.45 × 140 = 63
        // pixels.
        int fillWidth = (int)(BarWidth * percentage);
        // Skipping a zero width avoids drawing an empty fill rectangle when the bar is empty or
        // the value is negative.
        if (fillWidth > 0)
        {
            DrawGradientRectangle(spriteBatch, new Rectangle(barX, y, fillWidth, BarHeight), fillColor);
        }

        // Value text (centred inside bar)
        string valueText = $"{(int)value}";
        // The number is the raw value truncated to an integer and centred on the bar's midpoint at
        // barX + 70.
        var valueSize = Font.MeasureString(valueText);
        Font.DrawString(spriteBatch, valueText, new Vector2(barX + BarWidth / 2 - valueSize.X / 2, y + (BarHeight - valueSize.Y) / 2), Color.White);
    }

    private void DrawCauseIcons(SpriteBatch spriteBatch, int startX, int y)
    {
        int x = startX;

        // Visible icons are packed left to right, each advancing x by 22, so a hidden cause leaves
        // no gap. The last icon does not advance x because nothing follows it.
        if (_playerStats!.ShowColdIcon)
        {
            DrawIcon(spriteBatch, x, y, "C", ColdIconColor, _playerStats.ColdIconIntensity);
            x += IconSize + 4;
        }

        if (_playerStats.ShowWetIcon)
        {
            DrawIcon(spriteBatch, x, y, "W", WetIconColor, _playerStats.WetIconIntensity);
            x += IconSize + 4;
        }

        if (_playerStats.ShowDarkIcon)
        {
            DrawIcon(spriteBatch, x, y, "D", DarkIconColor, _playerStats.DarkIconIntensity);
            x += IconSize + 4;
        }

        if (_playerStats.ShowExposedIcon)
        {
            DrawIcon(spriteBatch, x, y, "E", ExposedIconColor, _playerStats.ExposedIconIntensity);
        }
    }

    /// <summary>
    /// Alpha is 150 + 105 × intensity, so intensity 0 gives 150, 0.5 gives 202 and 1 gives 255.
    /// </summary>
    private void DrawIcon(SpriteBatch spriteBatch, int x, int y, string letter,
        Color color, float intensity)
    {
        // Opacity based on intensity
        byte alphaByte = (byte)(150 + 105 * intensity);

        // Icon background
        var bgColor = new Color(color.R / 3, color.G / 3, color.B / 3, (int)alphaByte);
        // The fill is the icon colour at one third brightness, so the letter and border stand out
        // against it.
        DrawRectangle(spriteBatch, new Rectangle(x, y, IconSize, IconSize), bgColor);

        // Icon border
        var borderColor = new Color(color, (int)alphaByte);
        // Draws four 1-pixel edges that lie inside the 18-pixel square rather than around it.
        DrawRectangle(spriteBatch, new Rectangle(x, y, IconSize, 1), borderColor);
        DrawRectangle(spriteBatch, new Rectangle(x, y + IconSize - 1, IconSize, 1), borderColor);
        DrawRectangle(spriteBatch, new Rectangle(x, y, 1, IconSize), borderColor);
        DrawRectangle(spriteBatch, new Rectangle(x + IconSize - 1, y, 1, IconSize), borderColor);

        // Letter
        var letterSize = Font!.MeasureString(letter);
        float letterScale = 0.7f;
        // Centres the letter using its size at 0.7 scale, matching the scale it is drawn at.
        var letterPos = new Vector2(x + (IconSize - letterSize.X * letterScale) / 2, y + (IconSize - letterSize.Y * letterScale) / 2);
        Font.DrawString(spriteBatch, letter, letterPos, Color.White, 0f, Vector2.Zero, letterScale, SpriteEffects.None, 0f);
    }
}
