namespace Buildaria.World
{
    /// <summary>A single live tree in the world, rooted at (X, Y).</summary>
    public class TreeInstance
    {
        public int Id { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public TreeType Type { get; set; }

        /// <summary>Damage accumulated from hits so far.</summary>
        public float CurrentDamage { get; set; }

        /// <summary>Damage needed to fell this tree, taken from the species stats.</summary>
        public float Durability => TreeStats.Stats[Type].Durability;
    }
}
