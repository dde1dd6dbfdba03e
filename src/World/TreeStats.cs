using System.Collections.Generic;

namespace Buildaria.World
{
    /// <summary>
    /// Per-species statistics for tree durability, regrowth timing, and drop yields.
    /// All values are stored in this file for easy tweaking.
    ///
    /// Drop semantics:
    ///   DropCount  — number of log items dropped on every felling.
    ///   Rare drop is handled separately in TreeManager (5 % chance, 1–7 coin stack).
    /// </summary>
    public record TreeStat(
        float Durability,
        int RegrowMinMin,    // regrow minimum of the minimum range (minutes)
        int RegrowMinMax,    // regrow maximum of the minimum range (minutes)
        int DropCount
    );

    public static class TreeStats
    {
        /// <summary>
        /// Every TreeType that can be planted needs an entry here, since Durability, drops and
        /// regrowth all index this table directly.
        /// </summary>
        public static readonly Dictionary<TreeType, TreeStat> Stats = new Dictionary<TreeType, TreeStat>
        {
            [TreeType.Oak]     = new TreeStat( 650f, 20,  40, 6),
            [TreeType.Dogwood] = new TreeStat( 550f, 15,  30, 4),
            [TreeType.Cherry]  = new TreeStat( 800f, 25,  45, 7),
            [TreeType.Ash]     = new TreeStat( 900f, 30,  60, 9),
            [TreeType.Akebia]  = new TreeStat(1500f, 60, 120, 14),

            [TreeType.Doropiice] = new TreeStat( 500f, 10,  20,  3),
            [TreeType.Snowberry] = new TreeStat( 600f, 20,  40,  5),
            [TreeType.Abode]     = new TreeStat(1250f, 60,  90, 12),

            [TreeType.Soot]      = new TreeStat( 650f, 20,  40,  6),
            [TreeType.Nettle]    = new TreeStat(1150f, 45,  90, 11),
            [TreeType.Peyote]    = new TreeStat( 550f, 15,  25,  4),
            [TreeType.Gila]      = new TreeStat(1000f, 40,  70,  9),

            [TreeType.Bean]      = new TreeStat( 500f, 45,  90,  3),
        };
    }
}
