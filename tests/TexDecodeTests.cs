using System;
using System.Linq;
using Xunit;

public class TexDecodeTests
{
    static byte[] Block(ulong v) { return Enumerable.Range(0, 8).Select(i => (byte)(v >> (56 - 8 * i))).ToArray(); }
    static int[] Px(byte[] rgba, int x, int y, int w = 4) { int o = (y * w + x) * 4; return new int[] { rgba[o], rgba[o + 1], rgba[o + 2], rgba[o + 3] }; }

    [Fact]
    public void OnlyTheEtcFamilyIsHandledAndLevelsRoundUpToBlocks()
    {
        Assert.Equal(new[] { 34, 45, 46, 47 }, Enumerable.Range(0, 64).Where(TexDecode.Handles));
        Assert.Equal(8, TexDecode.LevelSize(34, 1, 1));
        Assert.Equal(3 * 2 * 8, TexDecode.LevelSize(45, 9, 5));
        Assert.Equal(4 * 16, TexDecode.LevelSize(47, 8, 8));
    }

    [Fact]
    public void Etc1IndividualAndDifferentialModes()
    {
        // individual: left half R1G1B1 = (8,4,2) with table 1 and flip 0; right half (1,2,3) with table 2.
        // pixel (0,0): index 0 (+5); (1,0): lsb set, index 1 (+17); (2,0) msb set, index 2 (-9); (3,3) both, index 3 (-29)
        ulong v = 0x81_42_23UL << 40 | 1UL << 37 | 2UL << 34;
        v |= 1UL << (0 + 4);            // x=1,y=0 -> i=4, lsb
        v |= 1UL << (16 + 8);           // x=2,y=0 -> i=8, msb
        v |= 1UL << (16 + 15) | 1UL << 15;  // x=3,y=3 -> i=15, both
        var o = TexDecode.Level(34, Block(v), 0, 4, 4);
        Assert.Equal(new[] { 0x88 + 5, 0x44 + 5, 0x22 + 5, 255 }, Px(o, 0, 0));
        Assert.Equal(new[] { 0x88 + 17, 0x44 + 17, 0x22 + 17, 255 }, Px(o, 1, 0));
        Assert.Equal(new[] { 0x11 - 9, 0x22 - 9, 0x33 - 9, 255 }, Px(o, 2, 0));
        Assert.Equal(new[] { 0, 0x22 - 29, 0x33 - 29, 255 }, Px(o, 3, 3));
        // differential, flipped: top base R=16 (0x84), bottom R=16-1=15 (0x7b); table 0 both; index 0 everywhere (+2)
        ulong d = 16UL << 59 | 7UL << 56 | 1UL << 33 | 1UL << 32;
        o = TexDecode.Level(45, Block(d), 0, 4, 4);
        Assert.Equal(0x84 + 2, Px(o, 3, 1)[0]);
        Assert.Equal(0x7b + 2, Px(o, 0, 2)[0]);
    }

    [Fact]
    public void Etc2TAndHModes()
    {
        // T: R1 = 0b1010 split 2+2 (bits 60..59, 57..56), bits 63..61 make R overflow; G1 3, B1 4; C2 = (5,6,7); distance index 0b011 -> 16
        ulong t = 0b111UL << 61 | 0b10UL << 59 | 0b10UL << 56 | 3UL << 52 | 4UL << 48 | 5UL << 44 | 6UL << 40 | 7UL << 36 | 0b01UL << 34 | 1UL << 33 | 1UL << 32;
        t |= 1UL << 4 | 1UL << (16 + 8) | 1UL << (16 + 12) | 1UL << 12;   // (1,0): 1; (2,0): 2; (3,0): 3
        var o = TexDecode.Level(45, Block(t), 0, 4, 4);
        Assert.Equal(new[] { 0xAA, 0x33, 0x44, 255 }, Px(o, 0, 0));
        Assert.Equal(new[] { 0x55 + 16, 0x66 + 16, 0x77 + 16, 255 }, Px(o, 1, 0));
        Assert.Equal(new[] { 0x55, 0x66, 0x77, 255 }, Px(o, 2, 0));
        Assert.Equal(new[] { 0x55 - 16, 0x66 - 16, 0x77 - 16, 255 }, Px(o, 3, 0));
        // H: R (1 + 2) in range, G (31 + 1) overflows; C1 = (1, 0b0101, 0b1011) from G1 = bits 58..56 and 52, B1 = bit 51 and 49..47; C2 = (2, 3, 4)
        ulong h = 1UL << 59 | 0b010UL << 56 | 0b111UL << 53 | 1UL << 52 | 1UL << 51 | 0b011UL << 47 | 2UL << 43 | 3UL << 39 | 4UL << 35 | 1UL << 34 | 1UL << 33;
        // C1 (0x15B) < C2 (0x234): low bit 0, index 0b100 -> 23
        h |= 1UL << 4;
        o = TexDecode.Level(45, Block(h), 0, 4, 4);
        Assert.Equal(new[] { 0x11 + 23, 0x55 + 23, 0xBB + 23, 255 }, Px(o, 0, 0));
        Assert.Equal(new[] { 0, 0x55 - 23, 0xBB - 23, 255 }, Px(o, 1, 0));
    }

    [Fact]
    public void Etc2PlanarMode()
    {
        // O = (4, 8, 26) -> (16, 16, 105); H = (8, 16, 8) -> 32 each; V = 0. Read as differential, B (31 + 1) overflows.
        ulong p = 4UL << 57 | 8UL << 49 | 0b111UL << 45 | 0b11UL << 43 | 0b010UL << 39 | 4UL << 34 | 1UL << 33 | 16UL << 25 | 8UL << 19;
        var o = TexDecode.Level(45, Block(p), 0, 4, 4);
        Assert.Equal(new[] { 16, 16, 105, 255 }, Px(o, 0, 0));
        Assert.Equal((3 * (32 - 16) + 4 * 16 + 2) >> 2, Px(o, 3, 0)[0]);
        Assert.Equal((3 * (0 - 16) + 4 * 16 + 2) >> 2, Px(o, 0, 3)[0]);
        Assert.Equal((3 * (32 - 105) + 4 * 105 + 2) >> 2, Px(o, 3, 0)[2]);
    }

    [Fact]
    public void PunchThroughAndEacAlpha()
    {
        // format 46, opaque bit clear, differential: index 2 is transparent black, index 0 adds nothing
        ulong v = 16UL << 59 | 8UL << 51 | 8UL << 43;
        v |= 1UL << (16 + 4);   // (1,0) -> index 2
        var o = TexDecode.Level(46, Block(v), 0, 4, 4);
        Assert.Equal(new[] { 0x84, 0x42, 0x42, 255 }, Px(o, 0, 0));
        Assert.Equal(new[] { 0, 0, 0, 0 }, Px(o, 1, 0));
        // format 47: alpha base 100, multiplier 2, table 13; pixel 0 index 7 (+9), others 0 (-1)
        ulong a = 100UL << 56 | 2UL << 52 | 13UL << 48 | 7UL << 45;
        o = TexDecode.Level(47, Block(a).Concat(Block(v | 1UL << 33)).ToArray(), 0, 4, 4);
        Assert.Equal(118, Px(o, 0, 0)[3]);
        Assert.Equal(98, Px(o, 3, 3)[3]);
    }

    [Fact]
    public void DxtBlocksHoldTheEndColoursAndIndices()
    {
        var rgba = new byte[4 * 4 * 4];
        for (int i = 0; i < 16; i++) { bool white = i % 4 >= 2; rgba[i * 4] = rgba[i * 4 + 1] = rgba[i * 4 + 2] = white ? (byte)255 : (byte)0; rgba[i * 4 + 3] = white ? (byte)255 : (byte)0; }
        var d1 = TexDecode.EncodeDxt(rgba, 4, 4, false);
        Assert.Equal(8, d1.Length);
        Assert.Equal(0xFFFF, BitConverter.ToUInt16(d1, 0));
        Assert.Equal(0, BitConverter.ToUInt16(d1, 2));
        // columns 0,1 black (index 1), columns 2,3 white (index 0): each row 01 01 00 00 -> 0b00000101
        Assert.Equal(new byte[] { 5, 5, 5, 5 }, d1.Skip(4).ToArray());
        var d5 = TexDecode.EncodeDxt(rgba, 4, 4, true);
        Assert.Equal(16, d5.Length);
        Assert.Equal(new byte[] { 255, 0 }, d5.Take(2).ToArray());
        // alpha indices: black pixels 1, white 0, 3 bits each: row 001 001 000 000
        ulong ai = 0; for (int k = 0; k < 6; k++) ai |= (ulong)d5[2 + k] << (8 * k);
        for (int i = 0; i < 16; i++) Assert.Equal(i % 4 >= 2 ? 0UL : 1UL, (ai >> (3 * i)) & 7);
        Assert.Equal(d1, d5.Skip(8).ToArray());
        // a 2x1 level still takes a whole block
        Assert.Equal(8, TexDecode.EncodeDxt(new byte[8], 2, 1, false).Length);
    }
}
