using System;
/// <summary>
/// Decodes the Android-only ETC texture formats (Unity 34 ETC_RGB4, 45 ETC2_RGB, 46 ETC2_RGBA1,
/// 47 ETC2_RGBA8) to RGBA32, and encodes RGBA32 to DXT1/DXT5, after the Khronos ETC1/ETC2/EAC and
/// the S3TC specifications.
/// </summary>
static class TexDecode {
    static readonly int[,] Etc1Mod = { { 2, 8 }, { 5, 17 }, { 9, 29 }, { 13, 42 }, { 18, 60 }, { 24, 80 }, { 33, 106 }, { 47, 183 } };
    static readonly int[] Dist = { 3, 6, 11, 16, 23, 32, 41, 64 };
    static readonly int[,] Eac = {
        { -3, -6, -9, -15, 2, 5, 8, 14 }, { -3, -7, -10, -13, 2, 6, 9, 12 }, { -2, -5, -8, -13, 1, 4, 7, 12 }, { -2, -4, -6, -13, 1, 3, 5, 12 },
        { -3, -6, -8, -12, 2, 5, 7, 11 }, { -3, -7, -9, -11, 2, 6, 8, 10 }, { -4, -7, -8, -11, 3, 6, 7, 10 }, { -3, -5, -8, -11, 2, 4, 7, 10 },
        { -2, -6, -8, -10, 1, 5, 7, 9 }, { -2, -5, -8, -10, 1, 4, 7, 9 }, { -2, -4, -8, -10, 1, 3, 7, 9 }, { -2, -5, -7, -10, 1, 4, 6, 9 },
        { -3, -4, -7, -10, 2, 3, 6, 9 }, { -1, -2, -3, -10, 0, 1, 2, 9 }, { -4, -6, -8, -9, 3, 5, 7, 8 }, { -3, -5, -7, -9, 2, 4, 6, 8 } };
    public static bool Handles(int format) { return format == 34 || format == 45 || format == 46 || format == 47; }
    /// <summary>Bytes of one level: 4x4 blocks, partial blocks rounded up; 8 bytes a block, 16 for ETC2_RGBA8.</summary>
    public static int LevelSize(int format, int w, int h) { return (w + 3) / 4 * ((h + 3) / 4) * (format == 47 ? 16 : 8); }
    static int Clamp(int v) { return v < 0 ? 0 : v > 255 ? 255 : v; }
    static int Ext4(int v) { return v << 4 | v; }
    static int Ext5(int v) { return v << 3 | v >> 2; }
    static ulong BE64(byte[] b, int o) { ulong v = 0; for (int i = 0; i < 8; i++) v = v << 8 | b[o + i]; return v; }
    static int Bits(ulong v, int hi, int n) { return (int)(v >> (hi - n + 1)) & ((1 << n) - 1); }
    /// <summary>One level decoded to RGBA32, rows in stored order.</summary>
    public static byte[] Level(int format, byte[] b, int offset, int w, int h) {
        var o = new byte[w * h * 4];
        int bw = (w + 3) / 4, bh = (h + 3) / 4, step = format == 47 ? 16 : 8;
        var px = new byte[64];
        for (int by = 0; by < bh; by++)
            for (int bx = 0; bx < bw; bx++) {
                int at = offset + (by * bw + bx) * step;
                Block(format, b, at, px);
                for (int y = 0; y < 4; y++)
                    for (int x = 0; x < 4; x++) {
                        int X = bx * 4 + x, Y = by * 4 + y;
                        if (X < w && Y < h) Buffer.BlockCopy(px, (y * 4 + x) * 4, o, (Y * w + X) * 4, 4);
                    }
            }
        return o;
    }
    /// <summary>Decodes one block into px (16 pixels, row by row, RGBA).</summary>
    static void Block(int format, byte[] b, int at, byte[] px) {
        ulong alpha = 0;
        if (format == 47) { alpha = BE64(b, at); at += 8; }
        ulong v = BE64(b, at);
        bool punch = format == 46, opaque = !punch || Bits(v, 33, 1) == 1;
        bool diff = punch || Bits(v, 33, 1) == 1;
        var pal = new int[2, 4, 3];   // per subblock or mode: four colours
        bool[] clear = new bool[4];   // palette entries that are transparent (punch-through)
        int[] sub = new int[16];      // subblock of each pixel, by pixel index x*4+y
        if (!diff || format == 34) { Etc1(v, diff, opaque, pal, clear, sub); }
        else {
            int r = Bits(v, 63, 5) + ((Bits(v, 58, 3) ^ 4) - 4), g = Bits(v, 55, 5) + ((Bits(v, 50, 3) ^ 4) - 4), bl = Bits(v, 47, 5) + ((Bits(v, 42, 3) ^ 4) - 4);
            if (r < 0 || r > 31) TMode(v, pal);
            else if (g < 0 || g > 31) HMode(v, pal);
            else if (bl < 0 || bl > 31) { Planar(v, px); Alpha(format, alpha, px); return; }
            else { Etc1(v, true, opaque, pal, clear, sub); goto done; }
            if (!opaque) clear[2] = true;
        }
        done:
        for (int x = 0; x < 4; x++)
            for (int y = 0; y < 4; y++) {
                int i = x * 4 + y, idx = Bits(v, 16 + i, 1) << 1 | Bits(v, i, 1), s = sub[i], p = (y * 4 + x) * 4;
                bool t = clear[idx] && (idx == 2);
                for (int c = 0; c < 3; c++) px[p + c] = t ? (byte)0 : (byte)pal[s, idx, c];
                px[p + 3] = t ? (byte)0 : (byte)255;
            }
        Alpha(format, alpha, px);
    }
    /// <summary>ETC1 individual or differential mode; with punch-through alpha and opaque clear, index 2 is transparent and the small modifiers are 0.</summary>
    static void Etc1(ulong v, bool diff, bool opaque, int[,,] pal, bool[] clear, int[] sub) {
        var bas = new int[2, 3];
        for (int c = 0; c < 3; c++) {
            int hi = 63 - 8 * c;
            if (diff) { int a = Bits(v, hi, 5), d = (Bits(v, hi - 5, 3) ^ 4) - 4; bas[0, c] = Ext5(a); bas[1, c] = Ext5((a + d) & 31); }
            else { bas[0, c] = Ext4(Bits(v, hi, 4)); bas[1, c] = Ext4(Bits(v, hi - 4, 4)); }
        }
        int[] table = { Bits(v, 39, 3), Bits(v, 36, 3) };
        bool flip = Bits(v, 32, 1) == 1;
        for (int s = 0; s < 2; s++) {
            int small = opaque ? Etc1Mod[table[s], 0] : 0, large = Etc1Mod[table[s], 1];
            int[] mods = { small, large, -small, -large };
            for (int k = 0; k < 4; k++) for (int c = 0; c < 3; c++) pal[s, k, c] = Clamp(bas[s, c] + mods[k]);
        }
        if (!opaque) clear[2] = true;
        for (int x = 0; x < 4; x++) for (int y = 0; y < 4; y++) sub[x * 4 + y] = flip ? (y < 2 ? 0 : 1) : (x < 2 ? 0 : 1);
    }
    static void Paint(int[,,] pal, int k, int r, int g, int b) { pal[0, k, 0] = Clamp(r); pal[0, k, 1] = Clamp(g); pal[0, k, 2] = Clamp(b); }
    /// <summary>ETC2 T mode: colour 1, then colour 2 plus, as is and minus the distance.</summary>
    static void TMode(ulong v, int[,,] pal) {
        int r1 = Ext4(Bits(v, 60, 2) << 2 | Bits(v, 57, 2)), g1 = Ext4(Bits(v, 55, 4)), b1 = Ext4(Bits(v, 51, 4));
        int r2 = Ext4(Bits(v, 47, 4)), g2 = Ext4(Bits(v, 43, 4)), b2 = Ext4(Bits(v, 39, 4));
        int d = Dist[Bits(v, 35, 2) << 1 | Bits(v, 32, 1)];
        Paint(pal, 0, r1, g1, b1); Paint(pal, 1, r2 + d, g2 + d, b2 + d); Paint(pal, 2, r2, g2, b2); Paint(pal, 3, r2 - d, g2 - d, b2 - d);
    }
    /// <summary>ETC2 H mode: both colours plus and minus the distance; the colours' order gives the distance index's low bit.</summary>
    static void HMode(ulong v, int[,,] pal) {
        int r1 = Bits(v, 62, 4), g1 = Bits(v, 58, 3) << 1 | Bits(v, 52, 1), b1 = Bits(v, 51, 1) << 3 | Bits(v, 49, 3);
        int r2 = Bits(v, 46, 4), g2 = Bits(v, 42, 4), b2 = Bits(v, 38, 4);
        int order = (r1 << 8 | g1 << 4 | b1) >= (r2 << 8 | g2 << 4 | b2) ? 1 : 0;
        int d = Dist[Bits(v, 34, 1) << 2 | Bits(v, 32, 1) << 1 | order];
        r1 = Ext4(r1); g1 = Ext4(g1); b1 = Ext4(b1); r2 = Ext4(r2); g2 = Ext4(g2); b2 = Ext4(b2);
        Paint(pal, 0, r1 + d, g1 + d, b1 + d); Paint(pal, 1, r1 - d, g1 - d, b1 - d); Paint(pal, 2, r2 + d, g2 + d, b2 + d); Paint(pal, 3, r2 - d, g2 - d, b2 - d);
    }
    /// <summary>ETC2 planar mode: the origin, horizontal and vertical colours span a plane; always opaque.</summary>
    static void Planar(ulong v, byte[] px) {
        Func<int, int> e6 = x => x << 2 | x >> 4, e7 = x => x << 1 | x >> 6;
        int[] o = { e6(Bits(v, 62, 6)), e7(Bits(v, 56, 1) << 6 | Bits(v, 54, 6)), e6(Bits(v, 48, 1) << 5 | Bits(v, 44, 2) << 3 | Bits(v, 41, 3)) };
        int[] hz = { e6(Bits(v, 38, 5) << 1 | Bits(v, 32, 1)), e7(Bits(v, 31, 7)), e6(Bits(v, 24, 6)) };
        int[] vt = { e6(Bits(v, 18, 6)), e7(Bits(v, 12, 7)), e6(Bits(v, 5, 6)) };
        for (int y = 0; y < 4; y++)
            for (int x = 0; x < 4; x++) {
                int p = (y * 4 + x) * 4;
                for (int c = 0; c < 3; c++) px[p + c] = (byte)Clamp((x * (hz[c] - o[c]) + y * (vt[c] - o[c]) + 4 * o[c] + 2) >> 2);
                px[p + 3] = 255;
            }
    }
    /// <summary>ETC2_RGBA8's EAC alpha block: base plus table modifier times multiplier, one 3-bit index a pixel.</summary>
    static void Alpha(int format, ulong a, byte[] px) {
        if (format != 47) return;
        int bas = Bits(a, 63, 8), mul = Bits(a, 55, 4), tab = Bits(a, 51, 4);
        for (int x = 0; x < 4; x++)
            for (int y = 0; y < 4; y++) px[(y * 4 + x) * 4 + 3] = (byte)Clamp(bas + Eac[tab, Bits(a, 47 - 3 * (x * 4 + y), 3)] * mul);
    }

    static int To565(byte[] p, int o) { return (p[o] >> 3) << 11 | (p[o + 1] >> 2) << 5 | p[o + 2] >> 3; }
    static int[] From565(int c) { int r = c >> 11 & 31, g = c >> 5 & 63, b = c & 31; return new[] { r << 3 | r >> 2, g << 2 | g >> 4, b << 3 | b >> 2 }; }
    /// <summary>RGBA32 to DXT1 (8 bytes a block) or, with alpha, DXT5 (alpha block, then colour block); a level under 4x4 still takes a whole block.</summary>
    public static byte[] EncodeDxt(byte[] rgba, int w, int h, bool alpha) {
        int bw = (w + 3) / 4, bh = (h + 3) / 4, step = alpha ? 16 : 8;
        var o = new byte[bw * bh * step];
        var px = new byte[64];
        for (int by = 0; by < bh; by++)
            for (int bx = 0; bx < bw; bx++) {
                // pixels past the edge repeat the last row or column
                for (int y = 0; y < 4; y++)
                    for (int x = 0; x < 4; x++)
                        Buffer.BlockCopy(rgba, (Math.Min(by * 4 + y, h - 1) * w + Math.Min(bx * 4 + x, w - 1)) * 4, px, (y * 4 + x) * 4, 4);
                int at = (by * bw + bx) * step;
                if (alpha) { AlphaBlock(px, o, at); at += 8; }
                ColourBlock(px, o, at);
            }
        return o;
    }
    /// <summary>Interpolated alpha: the largest and smallest alpha as ends, eight levels between, 3-bit indices little-endian.</summary>
    static void AlphaBlock(byte[] px, byte[] o, int at) {
        int a0 = 0, a1 = 255;
        for (int i = 0; i < 16; i++) { a0 = Math.Max(a0, px[i * 4 + 3]); a1 = Math.Min(a1, px[i * 4 + 3]); }
        o[at] = (byte)a0; o[at + 1] = (byte)a1;
        var lv = new int[8]; lv[0] = a0; lv[1] = a1;
        for (int i = 2; i < 8; i++) lv[i] = ((8 - i) * a0 + (i - 1) * a1) / 7;
        ulong bits = 0;
        for (int i = 0; i < 16; i++) {
            int best = 0;
            for (int k = 1; k < 8; k++) if (Math.Abs(lv[k] - px[i * 4 + 3]) < Math.Abs(lv[best] - px[i * 4 + 3])) best = k;
            bits |= (ulong)best << (3 * i);
        }
        for (int k = 0; k < 6; k++) o[at + 2 + k] = (byte)(bits >> (8 * k));
    }
    /// <summary>Four-colour block: the brightest and darkest pixels as ends (c0 > c1), two thirds between, 2-bit indices little-endian.</summary>
    static void ColourBlock(byte[] px, byte[] o, int at) {
        int hi = 0, lo = 0;
        Func<int, int> lum = i => px[i * 4] * 2 + px[i * 4 + 1] * 4 + px[i * 4 + 2];
        for (int i = 1; i < 16; i++) { if (lum(i) > lum(hi)) hi = i; if (lum(i) < lum(lo)) lo = i; }
        int c0 = To565(px, hi * 4), c1 = To565(px, lo * 4);
        if (c0 < c1) { int t = c0; c0 = c1; c1 = t; }
        o[at] = (byte)c0; o[at + 1] = (byte)(c0 >> 8); o[at + 2] = (byte)c1; o[at + 3] = (byte)(c1 >> 8);
        int[] e0 = From565(c0), e1 = From565(c1);
        var pal = new int[4][];
        pal[0] = e0; pal[1] = e1;
        pal[2] = new int[3]; pal[3] = new int[3];
        for (int c = 0; c < 3; c++) { pal[2][c] = (2 * e0[c] + e1[c]) / 3; pal[3][c] = (e0[c] + 2 * e1[c]) / 3; }
        uint bits = 0;
        if (c0 != c1)
            for (int i = 0; i < 16; i++) {
                int best = 0, bd = int.MaxValue;
                for (int k = 0; k < 4; k++) {
                    int d = 0; for (int c = 0; c < 3; c++) { int e = pal[k][c] - px[i * 4 + c]; d += e * e; }
                    if (d < bd) { bd = d; best = k; }
                }
                bits |= (uint)best << (2 * i);
            }
        for (int k = 0; k < 4; k++) o[at + 4 + k] = (byte)(bits >> (8 * k));
    }
}
