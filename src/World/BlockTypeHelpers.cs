namespace Buildaria.World
{
    /// <summary>
    /// These checks compare enum ranges, so they depend on the BlockType declaration order;
    /// inserting a value inside a range changes the result.
    /// </summary>
    public static class BlockTypeHelpers
    {
        /// <summary>
        /// Returns true if the block is any wood variant.
        /// </summary>
        public static bool IsTreeBlock(BlockType b) =>
            b >= BlockType.TreeTrunk && b <= BlockType.TreeLeavesToastAutumn;

        /// <summary>
        /// Returns true if the block is any leaf/canopy variant.
        /// </summary>
        public static bool IsLeafBlock(BlockType b) =>
            b >= BlockType.TreeLeavesOak && b <= BlockType.TreeLeavesToastAutumn;

        /// <summary>
        /// Returns true if the block is any wood product variant
        /// </summary>
        public static bool IsWoodProduct(BlockType b) =>
            b >= BlockType.WoodOakPlank && b <= BlockType.WoodToastAutumnLeaf;
    }
}
