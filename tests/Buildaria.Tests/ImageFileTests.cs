/*
 * Checks PNG output by reading files back with a minimal reader. The reader finds the size in
 * IHDR, joins the IDAT data and inflates it without undoing filters. One test saves a generated
 * world's map and compares pixels with the registry's map colours, where an air cell shows its
 * back block at half brightness. The other round-trips PngWriter rows large enough to need several
 * deflate blocks.
 */
using System.IO.Compression;
using System.Text;
using Buildaria.Util;
using Buildaria.World;

namespace Buildaria.Tests;

[Collection("GameData")]
public class ImageFileTests
{
    /// <summary>Reads a PNG's size and its inflated scanlines (filter byte + RGB per row).</summary>
    private static (int Width, int Height, byte[] Rows) ReadPng(string path)
    {
        var file = File.ReadAllBytes(path);
        Assert.Equal(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, file[..8]);
        // A big-endian 32-bit value, as PNG stores lengths and sizes.
        int BE(int at) => file[at] << 24 | file[at + 1] << 16 | file[at + 2] << 8 | file[at + 3];
        var idat = new MemoryStream();
        int width = 0, height = 0;
        // A chunk is a 4-byte length, a 4-byte type, the data and a 4-byte CRC, so the next one
        // starts length + 12 bytes on. CRCs are not checked.
        for (int at = 8; at < file.Length; at += BE(at) + 12)
        {
            string type = Encoding.ASCII.GetString(file, at + 4, 4);
            if (type == "IHDR") (width, height) = (BE(at + 8), BE(at + 12));
            // The zlib stream can span several IDAT chunks, so their data is joined in order.
            if (type == "IDAT") idat.Write(file, at + 8, BE(at));
        }
        idat.Position = 0;
        var rows = new MemoryStream();
        // The inflated bytes keep each row's filter byte, so they compare directly with what
        // PngWriter was given.
        new ZLibStream(idat, CompressionMode.Decompress).CopyTo(rows);
        return (width, height, rows.ToArray());
    }

    [Fact]
    public void WorldMap_IsAPngOfTheWholeWorld_InBlockMapColours_WithBackgroundBlocksDimmed()
    {
        var world = new GameWorld(9, 4, 19);
        world.Generate();
        // A cell 20 blocks below the surface at x = 30.
        int caveX = 30, caveY = world.GetSurfaceY(30) + 20;
        world.SetBlock(BlockLayer.Front, caveX, caveY, BlockType.Air);  // a cave cell: the back wall stays
        string dir = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Screenshots");
        world.SaveWorldMapImage(dir, "worldmap_9");

        var (w, h, rows) = ReadPng(Path.Combine(dir, "worldmap_9.png"));
        Assert.Equal((world.WidthInBlocks, world.HeightInBlocks), (w, h));
        (byte, byte, byte) Pixel(int x, int y) => (rows[y * (w * 3 + 1) + 1 + x * 3], rows[y * (w * 3 + 1) + 2 + x * 3], rows[y * (w * 3 + 1) + 3 + x * 3]);
        Assert.Equal(BlockRegistry.Get(BlockType.Air).MapColor, Pixel(0, 0));
        // The first non-air front block, scanning row by row.
        var solid = Enumerable.Range(0, w * h).Select(i => (X: i % w, Y: i / w)).First(p => world.GetBlock(BlockLayer.Front, p.X, p.Y) != BlockType.Air);
        Assert.Equal(BlockRegistry.Get(world.GetBlock(BlockLayer.Front, solid.X, solid.Y)).MapColor, Pixel(solid.X, solid.Y));
        var (r, g, b) = BlockRegistry.Get(world.GetBlock(BlockLayer.Back, caveX, caveY)).MapColor;
        // Each channel is halved by integer division; for example 201 becomes 100.
        Assert.Equal(((byte)(r / 2), (byte)(g / 2), (byte)(b / 2)), Pixel(caveX, caveY));
    }

    [Fact]
    public void PngWriter_WritesScanlinesThatDecodeBackUnchanged_AcrossSeveralDeflateBlocks()
    {
        // 200 x 120 RGB rows are 72,120 bytes, more than one stored deflate block holds.
        int w = 200, h = 120;
        var rows = new byte[(w * 3 + 1) * h];
        // Each row starts with filter byte 0, and the other bytes are i * 7 cut to a byte, so rows
        // differ.
        for (int i = 0; i < rows.Length; i++) rows[i] = i % (w * 3 + 1) == 0 ? (byte)0 : (byte)(i * 7);
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "screenshot_test.png");

        PngWriter.WritePng(path, w, h, rows);
        var png = ReadPng(path);
        Assert.Equal((w, h), (png.Width, png.Height));
        // Exact equality means the filter bytes as well as the pixel data came back unchanged.
        Assert.Equal(rows, png.Rows);
    }
}
