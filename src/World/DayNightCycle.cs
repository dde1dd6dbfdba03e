using System;
using Microsoft.Xna.Framework;

namespace Buildaria.World;

public class DayNightCycle
{
    /// <summary>Length of one full day in seconds.</summary>
    public float DayLengthSeconds { get; set; } = 600f;

    /// <summary>Time of day as a 0-1 fraction. 0.25 = noon.</summary>
    private float _timeOfDay;
    /// <summary>
    /// Fraction 0 maps to 6 AM, 0.25 to noon, 0.5 to 6 PM and 0.75 to midnight, through the 6-hour
    /// offset in Hour.
    /// </summary>
    public float TimeOfDay => _timeOfDay;

    /// <summary>Current hour in 24h format (0-24), where 12 = noon.</summary>
    public float Hour => (_timeOfDay * 24f + 6f) % 24f;

    /// <summary>Set the time of day by hour (0-24).</summary>
    public void SetTime(float hour24)
    {
        // Inverse of Hour: adding 24 before the modulo keeps the result non-negative for any hour
        // from 0 to 24, e.g. hour 3 gives (3 - 6 + 24) % 24 / 24 = 0.875.
        _timeOfDay = ((hour24 - 6f + 24f) % 24f) / 24f;
    }

    /// <summary>Human-readable time like "3:00 PM".</summary>
    public string TimeString
    {
        get
        {
            int h = (int)Hour;
            // Minutes are truncated, not rounded, so 14.999 hours shows as 2:59 PM.
            int m = (int)((Hour - h) * 60f);
            string ampm = h >= 12 ? "PM" : "AM";
            int display = h % 12;
            // Hours 0 and 12 give 0 after the modulo, so they display as 12 to fit the 12-hour
            // clock format.
            if (display == 0)
                display = 12;
            return $"{display}:{m:D2} {ampm}";
        }
    }

    // ------------------------------------------------------------------
    // Gradient keyframes (hand-tuned for smooth daylight)
    // ------------------------------------------------------------------
    private static readonly Color NightTop = new Color(0, 0, 5);
    private static readonly Color NightUpMid = new Color(2, 3, 15);
    private static readonly Color NightLoMid = new Color(4, 7, 25);
    private static readonly Color NightHorizon = new Color(8, 12, 38);

    private static readonly Color DawnTop = new Color(10, 3, 40);
    private static readonly Color DawnUpMid = new Color(215, 35, 75);
    private static readonly Color DawnLoMid = new Color(255, 110, 20);
    private static readonly Color DawnHorizon = new Color(255, 210, 90);

    private static readonly Color MorningTop = new Color(5, 45, 175);
    private static readonly Color MorningUpMid = new Color(25, 105, 220);
    private static readonly Color MorningLoMid = new Color(85, 170, 255);
    private static readonly Color MorningHorizon = new Color(185, 228, 255);

    private static readonly Color NoonTop = new Color(3, 35, 145);
    private static readonly Color NoonUpMid = new Color(15, 85, 205);
    private static readonly Color NoonLoMid = new Color(65, 155, 255);
    private static readonly Color NoonHorizon = new Color(170, 220, 255);

    private static readonly Color EveTop = new Color(8, 45, 165);
    private static readonly Color EveUpMid = new Color(30, 100, 210);
    private static readonly Color EveLoMid = new Color(90, 165, 250);
    private static readonly Color EveHorizon = new Color(190, 225, 255);

    private static readonly Color DuskTop = new Color(8, 3, 35);
    private static readonly Color DuskUpMid = new Color(185, 25, 45);
    private static readonly Color DuskLoMid = new Color(255, 75, 10);
    private static readonly Color DuskHorizon = new Color(255, 170, 50);

    public void Update(float deltaTime)
    {
        // Advances by the fraction of a day that deltaTime covers: with a 600-second day, a 60 ms
        // frame adds 0.0001. A DayLengthSeconds of zero would make this infinite.
        _timeOfDay += deltaTime / DayLengthSeconds;
        // A single subtraction wraps only one overflow, so a deltaTime longer than a whole day
        // leaves the value at 1 or above until later frames.
        if (_timeOfDay >= 1f)
            _timeOfDay -= 1f;
    }

    /// <summary>Returns (top, upMid, loMid, horizon) colors for the sky gradient.</summary>
    public (Color top, Color upMid, Color loMid, Color horizon) GetSkyGradient()
    {
        float h = Hour;

        // The bands are checked in rising order of hour, so each test only needs its upper bound.
        // Between them they cover 0 to 24 and form the cycle night, dawn, morning, noon, evening,
        // dusk, night.
        if (h < 4f)
            return (NightTop, NightUpMid, NightLoMid, NightHorizon);

        if (h < 6f)
        {
            // Each blend maps its band onto t from 0 to 1, e.g. hour 5 gives (5 - 4) / 2 = 0.5,
            // halfway between night and dawn.
            float t = (h - 4f) / 2f;
            return (
                Lerp(NightTop, DawnTop, t),
                Lerp(NightUpMid, DawnUpMid, t),
                Lerp(NightLoMid, DawnLoMid, t),
                Lerp(NightHorizon, DawnHorizon, t)
            );
        }

        if (h < 8f)
        {
            float t = (h - 6f) / 2f;
            return (
                Lerp(DawnTop, MorningTop, t),
                Lerp(DawnUpMid, MorningUpMid, t),
                Lerp(DawnLoMid, MorningLoMid, t),
                Lerp(DawnHorizon, MorningHorizon, t)
            );
        }

        if (h < 12f)
        {
            float t = (h - 8f) / 4f;
            return (
                Lerp(MorningTop, NoonTop, t),
                Lerp(MorningUpMid, NoonUpMid, t),
                Lerp(MorningLoMid, NoonLoMid, t),
                Lerp(MorningHorizon, NoonHorizon, t)
            );
        }

        if (h < 15f)
            return (NoonTop, NoonUpMid, NoonLoMid, NoonHorizon);

        if (h < 19f)
        {
            float t = (h - 15f) / 4f;
            return (
                Lerp(NoonTop, EveTop, t),
                Lerp(NoonUpMid, EveUpMid, t),
                Lerp(NoonLoMid, EveLoMid, t),
                Lerp(NoonHorizon, EveHorizon, t)
            );
        }

        if (h < 21f)
        {
            float t = (h - 19f) / 2f;
            return (
                Lerp(EveTop, DuskTop, t),
                Lerp(EveUpMid, DuskUpMid, t),
                Lerp(EveLoMid, DuskLoMid, t),
                Lerp(EveHorizon, DuskHorizon, t)
            );
        }

        // Dusk to Night (21-24)
        {
            // Hour stays below 24, so t stays below 1 here, and at midnight the next call lands
            // back on the flat Night band.
            float t = (h - 21f) / 3f;
            return (
                Lerp(DuskTop, NightTop, t),
                Lerp(DuskUpMid, NightUpMid, t),
                Lerp(DuskLoMid, NightLoMid, t),
                Lerp(DuskHorizon, NightHorizon, t)
            );
        }
    }

    /// <summary>Compatibility: returns top color of sky gradient</summary>
    public Color GetSkyColor() => GetSkyGradient().top;

    /// <summary>Compatibility: returns horizon (bottom) color of sky gradient</summary>
    public Color GetHorizonColor() => GetSkyGradient().horizon;

    /// <summary>
    /// The result is built from R, G and B only, so it is always fully opaque. The cast truncates
    /// toward zero, so a 0-to-255 blend at t = 0.5 gives 127.
    /// </summary>
    private static Color Lerp(Color a, Color b, float t)
    {
        // Clamping t keeps a blend from going past either keyframe when the hour falls outside the
        // band's range.
        t = Math.Clamp(t, 0f, 1f);
        return new Color(
            (int)(a.R + (b.R - a.R) * t),
            (int)(a.G + (b.G - a.G) * t),
            (int)(a.B + (b.B - a.B) * t)
        );
    }

    private static float Lerp(float a, float b, float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        return a + (b - a) * t;
    }

    /// <summary>Sky light fill factor (0-1). 1.0 during bright day, dims at night.</summary>
    public float GetSkyLightIntensity()
    {
        // Intensity stays at 0.15 at night and 1.0 from 8 to 18. It ramps over 3-5 and 5-8 going
        // up and over 18-21 and 21-23 going down, so it is continuous at every band edge.
        float h = Hour;
        if (h < 3f) return 0.15f;
        if (h < 5f) return Lerp(0.15f, 0.6f, (h - 3f) / 2f);
        if (h < 8f) return Lerp(0.6f, 1.0f, (h - 5f) / 3f);
        if (h < 18f) return 1.0f;
        if (h < 21f) return Lerp(1.0f, 0.6f, (h - 18f) / 3f);
        if (h < 23f) return Lerp(0.6f, 0.15f, (h - 21f) / 2f);
        return 0.15f;
    }

    /// <summary>The color of the sky light fill. Now strictly PURE WHITE.</summary>
    public Color GetSkyLightColor()
    {
        return Color.White;
    }

    /// <summary>Returns the sky light intensity for a specific hour (for seamless time transitions).</summary>
    public float GetSkyLightIntensityAt(float h)
    {
        // These are the same bands as GetSkyLightIntensity, with the hour passed in. Both copies
        // must change together, or a preview taken at a given hour will not match the live value.
        if (h < 3f) return 0.15f;
        if (h < 5f) return Lerp(0.15f, 0.6f, (h - 3f) / 2f);
        if (h < 8f) return Lerp(0.6f, 1.0f, (h - 5f) / 3f);
        if (h < 18f) return 1.0f;
        if (h < 21f) return Lerp(1.0f, 0.6f, (h - 18f) / 3f);
        if (h < 23f) return Lerp(0.6f, 0.15f, (h - 21f) / 2f);
        return 0.15f;
    }

    /// <summary>Returns the sky light color for a specific hour. Now strictly PURE WHITE.</summary>
    public Color GetSkyLightColorAt(float h)
    {
        return Color.White;
    }

    /// <summary>Temperature in Fahrenheit based on time of day. Range ~45-75°F.</summary>
    public float GetTemperatureF()
    {
        float h = Hour;
        // Coldest is 45°F at 7 AM and warmest is 75°F at 14:00. At 5 and at 21 the curve joins the
        // flat 55°F night value, so there is no jump at either edge.
        if (h < 5f)  return 55f;
        if (h < 7f)  return Lerp(55f, 45f, (h - 5f) / 2f);
        if (h < 14f) return Lerp(45f, 75f, (h - 7f) / 7f);
        if (h < 21f) return Lerp(75f, 55f, (h - 14f) / 7f);
        return 55f;
    }

    /// <summary>Returns the snapped hour (e.g., 12:00, 12:15, 12:30, 12:45) for smooth audio transitions.</summary>
    public float GetSnappedHour(float intervalHours)
    {
        // A zero or negative interval would divide by zero or go backwards, so the unsnapped hour
        // is returned instead. An interval of 0.25 snaps 12:40 (12.667) down to 12.5.
        if (intervalHours <= 0) return Hour;
        return (float)Math.Floor(Hour / intervalHours) * intervalHours;
    }

    /// <summary>Returns true if the current time is day (6 AM - 6 PM).</summary>
    public bool IsDay => Hour >= 6f && Hour < 18f;

    /// <summary>Returns true if the current time is night (6 PM - 6 AM).</summary>
    public bool IsNight => !IsDay;
}
