/*
 * Loads item and block icon textures from the active texture pack into two static dictionaries. A
 * counting pass sets TotalCount before any texture loads. After that, each loaded file fires the
 * optional progress callback, so a progress display can compare calls against the total.
 */
namespace Buildaria.Core;

using System.Collections.Generic;
using System.IO;
using Buildaria.Items;
using Buildaria.World;
using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Shared texture cache for item and block icons loaded from disk.
/// </summary>
public static class IconCache {
    /// <summary>
    /// Total number of icons to load (returns 0 until Load is called).
    /// </summary>
    public static int TotalCount {
        // Counts icons that are attempted, not loaded; a missing file is skipped without a
        // callback, so callbacks can end below this total.
        get; private set;
    }

    public static Dictionary<string, Texture2D> ItemIcons {
        get; private set;
    }

    public static Dictionary<BlockType, Texture2D> BlockIcons {
        get; private set;
    }

    /// <summary>
    /// Rebuilds both dictionaries on every call, disposing the earlier textures first; item keys
    /// ignore case.
    /// </summary>
    public static void Load(GraphicsDevice graphicsDevice, string assetsPath, System.Action onProgress = null) {
        // Textures from the previous call are disposed here, so any reference taken from the old
        // dictionaries becomes unusable.
        foreach (var texture in (ItemIcons?.Values ?? Enumerable.Empty<Texture2D>()).Concat(BlockIcons?.Values ?? Enumerable.Empty<Texture2D>())) {
            texture.Dispose();
        }
        ItemIcons = new Dictionary<string, Texture2D>(System.StringComparer.OrdinalIgnoreCase);
        BlockIcons = new Dictionary<BlockType, Texture2D>();

        int itemCount = 0;
        int blockCount = 0;
        foreach (var def in ItemRegistry.All.Values) {
            if (!string.IsNullOrWhiteSpace(def.Icon)) {
                itemCount++;
            }
        }
        foreach (var kvp in BlockRegistry.All) {
            var (type, _) = kvp;
            // Air is excluded in both passes, which keeps the count and the load loop in step.
            if (type != BlockType.Air) {
                blockCount++;
            }
        }
        TotalCount = itemCount + blockCount;

        foreach (var def in ItemRegistry.All.Values) {
            if (string.IsNullOrWhiteSpace(def.Icon)) {
                continue;
            }
            var path = TexturePackManager.ResolvePath("Items", def.Icon);
            // A missing file leaves no entry, so callers must handle an absent key.
            if (!File.Exists(path)) {
                continue;
            }
            using (var stream = File.OpenRead(path)) {
                // Items sharing an Id, even ones differing only by case, overwrite one another.
                ItemIcons[def.Id] = Texture2D.FromStream(graphicsDevice, stream);
            }
            onProgress?.Invoke();
        }
        foreach (var kvp in BlockRegistry.All) {
            var (type, bdef) = kvp;
            if (type == BlockType.Air) {
                continue;
            }
            var path = TexturePackManager.ResolvePath("Blocks", bdef.IconFile);
            if (!File.Exists(path)) {
                continue;
            }
            using (var stream = File.OpenRead(path)) {
                BlockIcons[type] = Texture2D.FromStream(graphicsDevice, stream);
            }
            onProgress?.Invoke();
        }
    }
}
