/*
 * Locates texture files under the assets folder's TexturePacks directory, preferring the active
 * pack and falling back to the Default folder file by file, and lists installed packs from their
 * pack.json metadata. Until Initialize sets the assets path, paths are relative to the working
 * directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Buildaria.Core
{
    public static class TexturePackManager
    {
        private static string _assetsPath;
        private static string _activePackName = "Default";

        public static string ActivePackName => _activePackName;
        public static string TexturePacksRoot => Path.Combine(_assetsPath ?? "", "TexturePacks");

        public static void Initialize(string assetsPath, string activePackName)
        {
            _assetsPath = assetsPath;
            // A blank name selects Default, so ResolvePath skips the pack lookup.
            _activePackName = string.IsNullOrWhiteSpace(activePackName) ? "Default" : activePackName;
        }

        /// <summary>
        /// Resolves a texture path by checking the active pack first, falling back to Default.
        /// </summary>
        /// <param name="category">Subfolder: "Objects", "Interface", "Misc", etc.</param>
        /// <param name="filename">Full filename including extension, e.g. "Furnace.png"</param>
        public static string ResolvePath(string category, string filename)
        {
            // The comparison ignores case, so "default" also goes straight to the fallback.
            if (!string.Equals(_activePackName, "Default", StringComparison.OrdinalIgnoreCase))
            {
                string packPath = Path.Combine(TexturePacksRoot, _activePackName, category, filename);
                if (File.Exists(packPath))
                    return packPath;
            }

            // Example: with pack Retro active, Objects/Furnace.png comes from Retro if it exists
            // there, else from Default; this fallback path is returned without checking that it
            // exists.
            return Path.Combine(TexturePacksRoot, "Default", category, filename);
        }

        /// <summary>Returns info for all discovered texture packs including Default.</summary>
        public static List<TexturePackInfo> DiscoverPacks()
        {
            var packs = new List<TexturePackInfo>();
            string root = TexturePacksRoot;
            if (!Directory.Exists(root))
                return packs;

            // Only subfolders that contain a pack.json are listed, so Default appears only if it
            // has one; a missing root yields an empty list.
            foreach (string dir in Directory.GetDirectories(root))
            {
                string jsonPath = Path.Combine(dir, "pack.json");
                if (!File.Exists(jsonPath))
                    continue;

                try
                {
                    string json = File.ReadAllText(jsonPath);
                    var info = JsonSerializer.Deserialize<TexturePackInfo>(json);
                    if (info != null)
                    {
                        // FolderName comes from the directory because it is excluded from
                        // deserialization; fields absent from the JSON keep the defaults below.
                        info.FolderName = Path.GetFileName(dir);
                        packs.Add(info);
                    }
                }
                catch
                {
                    // ignore malformed pack.json
                }
            }

            return packs;
        }
    }

    public class TexturePackInfo
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = "Unknown";

        [JsonPropertyName("author")]
        public string Author { get; set; } = "";

        [JsonPropertyName("description")]
        public string Description { get; set; } = "";

        [JsonPropertyName("version")]
        public string Version { get; set; } = "1.0";

        [JsonIgnore]
        public string FolderName { get; set; } = "";
    }
}
