/*
 * Holds process-wide game settings in static properties and persists them as indented JSON through
 * a private mirror class. Load copies a file's values into the statics, clamping or defaulting the
 * risky ones, while Save copies the statics into a fresh mirror and writes it. Both swallow every
 * exception, so a missing or bad file just leaves the current values in place.
 */
namespace Buildaria.Core;

using System;
using System.IO;
using System.Text.Json;

public static class GameSettings {
    public static bool DevMode {
        get; set;
    } = false;
    public static bool Fullscreen {
        get; set;
    } = false;
    public static bool AutoSaveEnabled {
        get; set;
    } = true;
    public static int AutoSaveIntervalSeconds {
        get; set;
    } = 30;
    public static int TextureQuality {
        get; set;
    } = 2; // index into quality presets: 0=Ultra Low, 1=Low, 2=Standard, 3=High, 4=Ultra High
    public static string ActiveTexturePack {
        get; set;
    } = "Default";
    public static string ActiveSkin {
        get; set;
    } = "skin.png";
    public static float MusicVolume {
        get; set;
    } = 0.25f;
    public static float AmbientVolume {
        get; set;
    } = 0.5f;
    public static float SfxVolume {
        get; set;
    } = 0.9f;

    // Window state
    public static int WindowX {
        get; set;
    } = -1;
    public static int WindowY {
        get; set;
    } = -1;
    public static int WindowWidth {
        get; set;
    } = 1280;
    public static int WindowHeight {
        get; set;
    } = 720;

    /// <summary>
    /// Parallel to TextureQualitySizes: the same TextureQuality index picks both the display name
    /// and the pixel size, so the two arrays must keep the same length and order.
    /// </summary>
    private static readonly string[] TextureQualityNames = { "Ultra Low", "Low", "Standard", "High", "Ultra High" };
    private static readonly int[] TextureQualitySizes = { 64, 128, 256, 512, 1024 };

    /// <summary>
    /// Clamping makes out-of-range values safe to read: TextureQuality 7 yields "Ultra High" and
    /// 1024, and -1 yields "Ultra Low" and 64.
    /// </summary>
    public static string TextureQualityName => TextureQualityNames[Math.Clamp(TextureQuality, 0, TextureQualityNames.Length - 1)];
    public static int TextureSize => TextureQualitySizes[Math.Clamp(TextureQuality, 0, TextureQualitySizes.Length - 1)];

    public static void Load(string settingsPath) {
        // A missing file returns early and keeps whatever values are already set, not the
        // defaults.
        if (!File.Exists(settingsPath)) {
            return;
        }

        try {
            var json = File.ReadAllText(settingsPath);
            // Keys absent from the JSON take the SettingsData initializers, which are the static
            // defaults, not the current static values.
            var data = JsonSerializer.Deserialize<SettingsData>(json);
            // Deserialize returns null for a JSON literal null, which is treated as no change.
            if (data != null) {
                DevMode = data.DevMode;
                Fullscreen = data.Fullscreen;
                AutoSaveEnabled = data.AutoSaveEnabled;
                // Out-of-range numbers are forced into range rather than rejected: an interval of
                // 0 becomes 1, and 300 becomes 99.
                AutoSaveIntervalSeconds = Math.Clamp(data.AutoSaveIntervalSeconds, 1, 99);
                TextureQuality = Math.Clamp(data.TextureQuality, 0, TextureQualityNames.Length - 1);
                // Empty or whitespace names fall back to the built-in texture pack and skin.
                ActiveTexturePack = string.IsNullOrWhiteSpace(data.ActiveTexturePack) ? "Default" : data.ActiveTexturePack;
                ActiveSkin = string.IsNullOrWhiteSpace(data.ActiveSkin) ? "skin.png" : data.ActiveSkin;
                MusicVolume = Math.Clamp(data.MusicVolume, 0f, 1f);
                AmbientVolume = Math.Clamp(data.AmbientVolume, 0f, 1f);
                SfxVolume = Math.Clamp(data.SfxVolume, 0f, 1f);
                // Window position is copied unchecked; only the size gets a floor, so a width of
                // 200 becomes 320.
                WindowX = data.WindowX;
                WindowY = data.WindowY;
                WindowWidth = Math.Max(320, data.WindowWidth);
                WindowHeight = Math.Max(240, data.WindowHeight);
            }
        }
        catch {
            // Ignore corrupt settings, use defaults.
        }
    }

    public static void Save(string settingsPath) {
        try {
            // GetDirectoryName gives an empty string for a bare file name; then no folder is
            // created and the file goes to the working directory.
            var dir = Path.GetDirectoryName(settingsPath);
            if (!string.IsNullOrEmpty(dir)) {
                Directory.CreateDirectory(dir);
            }

            // Interval, quality and the two names are sanitized as in Load, but volumes and window
            // values are written raw and only clamped when read back.
            var data = new SettingsData {
                DevMode = DevMode,
                Fullscreen = Fullscreen,
                AutoSaveEnabled = AutoSaveEnabled,
                AutoSaveIntervalSeconds = Math.Clamp(AutoSaveIntervalSeconds, 1, 99),
                TextureQuality = Math.Clamp(TextureQuality, 0, TextureQualityNames.Length - 1),
                ActiveTexturePack = ActiveTexturePack ?? "Default",
                ActiveSkin = ActiveSkin ?? "skin.png",
                MusicVolume = MusicVolume,
                AmbientVolume = AmbientVolume,
                SfxVolume = SfxVolume,
                WindowX = WindowX,
                WindowY = WindowY,
                WindowWidth = WindowWidth,
                WindowHeight = WindowHeight
            };

            var options = new JsonSerializerOptions { WriteIndented = true };
            File.WriteAllText(settingsPath, JsonSerializer.Serialize(data, options));
        }
        catch {
            // Non-fatal, settings just won't persist.
        }
    }

    /// <summary>
    /// Property names double as JSON keys, so renaming one makes older files lose that value and
    /// fall back to the initializer here.
    /// </summary>
    private sealed class SettingsData {
        public bool DevMode {
            get; set;
        }
        public bool Fullscreen {
            get; set;
        }
        public bool AutoSaveEnabled {
            get; set;
        } = true;
        public int AutoSaveIntervalSeconds {
            get; set;
        } = 30;
        public int TextureQuality {
            get; set;
        } = 2;
        public string ActiveTexturePack {
            get; set;
        } = "Default";
        public string ActiveSkin {
            get; set;
        } = "skin.png";
        public float MusicVolume {
            get; set;
        } = 0.25f;
        public float AmbientVolume {
            get; set;
        } = 0.5f;
        public float SfxVolume {
            get; set;
        } = 0.9f;
        public int WindowX {
            get; set;
        } = -1;
        public int WindowY {
            get; set;
        } = -1;
        public int WindowWidth {
            get; set;
        } = 1280;
        public int WindowHeight {
            get; set;
        } = 720;
    }
}
