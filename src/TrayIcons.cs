using System;

namespace Outcrop;

/// <summary>
/// The tray icons — outcrop strata tinted by sync state.
///
/// <para>The glyph is a stack of exposed sedimentary bands. The sync state sets the colour of the
/// top band; deeper bands are darker shades of it. The left and right edge columns of each band
/// are drawn semi-transparent so the slabs read as stratified rock at 16px rather than as a stack
/// of flat bars.</para>
/// </summary>
public static class TrayIcons
{
    private const int Size = 16;

    /// <summary>Strata bands, in pixels: (yMin, yMax, xMin, xMax), top band first. The first and
    /// last column of each band are drawn semi-transparent.</summary>
    private static readonly (int yMin, int yMax, int xMin, int xMax)[] Bands =
    [
        (2, 3, 4, 14), (5, 6, 1, 11), (8, 9, 5, 15), (11, 12, 2, 12),
    ];

    /// <summary>Per-band depth multiplier — deeper bands are darker shades of the state colour.</summary>
    private static readonly double[] Depth = [1.00, 0.86, 0.72, 0.60];

    /// <summary>Sync state → band colour. Band 0 is this; later bands derive by <see cref="Depth"/>.</summary>
    public static (byte R, byte G, byte B) ColourFor(string state) => state switch
    {
        "ok"       => (0x2E, 0x9E, 0x4F),  // in sync — rock face
        "syncing"  => (0x1E, 0x6F, 0xD0),  // work in progress — incoming mineral
        "full"     => (0xE8, 0x8B, 0x00),  // over quota — cannot keep up
        "attention"=> (0xE8, 0x8B, 0x00),  // cannot keep up
        "paused"   => (0x77, 0x7D, 0x86),  // a choice, not a fault — second tone, not a red one
        "stopped"  => (0xC4, 0x28, 0x28),
        "signed-out" => (0xC4, 0x28, 0x28),
        _          => (0xFF, 0x00, 0xFF),  // unreachable in practice — a visible canary if it ever is
    };

    /// <summary>The icon as a 40-byte BITMAPINFOHEADER followed by a 16x16 32-bit BGRA pixel grid
    /// (bottom-up row order) and an all-zero AND mask.</summary>
    public static byte[] Image(string state)
    {
        var (br, bg, bb) = ColourFor(state);
        var grid = new byte[Size * Size * 4];

        // Bands and Depth are indexed together, so both arrays must have the same length.
        for (int b = 0; b < Bands.Length; b++)
        {
            var (yMin, yMax, xMin, xMax) = Bands[b];
            double d = Depth[b];
            // Casting truncates. For example, 0x9E (158) * 0.72 = 113.76 gives 113.
            byte r = (byte)(br * d), g = (byte)(bg * d), blu = (byte)(bb * d);
            for (int y = yMin; y <= yMax; y++)
            for (int x = xMin; x <= xMax; x++)
            {
                // Only the two end columns of a band get alpha 0xAA. Pixels outside every band
                // stay all zero, which makes them fully transparent.
                bool flank = x == xMin || x == xMax;
                byte alpha = (byte)(flank ? 0xAA : 0xFF);
                // Rows are stored bottom-up, so y is flipped. For example, pixel (x=4, y=2) lands
                // at ((15-2)*16+4)*4 = 848.
                int px = ((Size - 1 - y) * Size + x) * 4;
                grid[px] = blu; grid[px + 1] = g; grid[px + 2] = r; grid[px + 3] = alpha;
            }
        }

        // 40-byte BITMAPINFOHEADER, bottom-up, with an empty AND mask.
        var mask = new byte[64];  // AND mask — all transparent, alpha carries the shape
        var header = new byte[40];
        void I32(int o, int v) => BitConverter.GetBytes(v).CopyTo(header, o);
        void I16(int o, short v) => BitConverter.GetBytes(v).CopyTo(header, o);
        // Height is Size*2 = 32 because the header covers the colour grid plus the mask.
        // Compression is 0, meaning uncomplicated RGB.
        I32(0, header.Length); I32(4, Size); I32(8, Size * 2);  // height is doubled for the AND mask
        I16(12, 1); I16(14, 32);
        // Image size = 1024 pixel bytes + 64 mask bytes = 1088. The mask is 16 rows of 4 bytes,
        // since each 16-bit row is padded to 32 bits.
        I32(16, 0); I32(20, grid.Length + mask.Length);
        // The layout is header, then pixels, then mask, giving 40 + 1024 + 64 = 1128 bytes.
        byte[] dib = new byte[header.Length + grid.Length + mask.Length];
        header.CopyTo(dib, 0);
        grid.CopyTo(dib, header.Length);
        mask.CopyTo(dib, header.Length + grid.Length);
        return dib;
    }
}
