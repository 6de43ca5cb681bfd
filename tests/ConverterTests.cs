/*
 * Tests that run the converter under mono through GameData.Run, feeding it generated Android data
 * and a generated Windows build, then reopen its output with SFile. The checks cover each output
 * file's platform, the object bodies it copies or rewrites, texture formats and error exits. Read,
 * Body and TexFormat are the shared helpers that pull objects and fields out of the rebuilt files.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

public class ConverterTests
{
    /// <summary>
    /// The converter exe is expected in the same folder as the test binaries.
    /// </summary>
    static readonly string Exe = Path.Combine(GameData.Bin, "TheTeenyRecompConverter.exe");

    static SFile Read(string path) { return new SFile(File.ReadAllBytes(path)); }
    /// <summary>
    /// Picks the n-th object of class cls in file order. ElementAt throws when fewer than n+1
    /// objects match, so a missing object fails the test.
    /// </summary>
    static byte[] Body(SFile f, int cls, int n = 0) { return f.Objects.Where(o => f.ClassId(o) == cls).ElementAt(n).Body; }
    /// <summary>
    /// Skips the length-prefixed name, then reads the sixth header int (offset 20) of (0, 0, w, h,
    /// size, format, levels), which is the format.
    /// </summary>
    static int TexFormat(byte[] body) { var r = new ByteReader(body, 0); r.Str(); return BitConverter.ToInt32(body, r.Position + 20); }

    [Fact]
    public void MakeShellPacksWhatFromPackReadsBack()
    {
        string d = GameData.Temp(), build = GameData.WindowsBuild(Path.Combine(d, "build")), zip = Path.Combine(d, "shell.zip");
        var r = GameData.Run(Exe, d, "--make-shell", build, zip, Path.Combine(build, "TeenyTitans.exe"));
        Assert.Equal(0, r.code);
        Assert.StartsWith("shell pack: " + zip + " (", r.output);
        Shell a = Shell.FromBuild(build), b = Shell.FromPack(zip);
        Assert.Equal(a.RuntimeInit, b.RuntimeInit);
        Assert.Equal(a.PlayerSettings, b.PlayerSettings);
        Assert.Equal(a.DefaultResources, b.DefaultResources);
        // The four keys come from the build's sharedassets0 (Custom/Glow, Unlit/Texture), unity
        // default resources and unity_builtin_extra. They are sorted ordinally so dictionary order
        // does not matter.
        Assert.Equal(new[] { "Custom/Glow", "Hidden/PC Default", "Sprites/Default", "Unlit/Texture" }, b.Shaders.Keys.OrderBy(x => x, StringComparer.Ordinal));
        Assert.Equal(a.Shaders["Custom/Glow"], b.Shaders["Custom/Glow"]);
        // Only the PORT_ entry lines of the PC menu text are kept under the menu id.
        Assert.Equal(new[] { "<entry name=\"PORT_DISPLAY\"/>", "<entry name=\"PORT_APPLY\"/>" }, b.PortLines["X_MENUS,GUI"]);
    }

    [Fact]
    public void ConvertsAndroidDataForWindows()
    {
        string d = GameData.Temp(), data = GameData.WriteData(GameData.AndroidData(), Path.Combine(d, "Data"));
        string build = GameData.WindowsBuild(Path.Combine(d, "build")), outDir = Path.Combine(d, "out");
        var r = GameData.Run(Exe, d, data, build, outDir);
        Assert.Equal(0, r.code);
        Assert.Contains("warning: no PC version of shader Custom/Missing", r.output);
        Assert.Contains("8 files; 7 serialized set to Windows 64; re-serialized: {'BuildSettings': 1, 'DOTweenSettings': 1, 'PlayerSettings': 1, "
            + "'RuntimeInitializeOnLoadManager': 1, 'Shader': 3, 'TapGesture': 1, 'TextAsset': 1, 'Texture2D': 2} in 5 files", r.output);
        string o = Path.Combine(outDir, "TeenyTitans_Data");
        Assert.Equal(new[] { "globalgamemanagers", "level1", "sharedassets0.assets", "sharedassets0.resource", "sharedassets1.assets", "sharedassets2.assets" },
            Directory.GetFiles(o).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal));
        Assert.Equal(Encoding.ASCII.GetBytes("raw audio"), File.ReadAllBytes(Path.Combine(o, "sharedassets0.resource")));
        // 19 is the platform the made Windows build carries; every Android input file is written
        // with 13.
        foreach (var f in new[] { "globalgamemanagers", "level1", "sharedassets0.assets", "sharedassets1.assets", "sharedassets2.assets", "Resources/unity default resources", "Resources/unity_builtin_extra" })
            Assert.Equal(19, Read(Path.Combine(o, f)).Platform);
        // The default resources file comes from the PC build, so its size matches that copy and
        // not the Android one.
        Assert.Equal(File.ReadAllBytes(Path.Combine(build, "TeenyTitans_Data/Resources/unity default resources")).Length,
            File.ReadAllBytes(Path.Combine(o, "Resources/unity default resources")).Length);

        var ggm = Read(Path.Combine(o, "globalgamemanagers"));
        var pc = Read(Path.Combine(build, "TeenyTitans_Data", "globalgamemanagers"));
        // Classes 300 and 129 are taken whole from the PC globalgamemanagers.
        Assert.Equal(Body(pc, 300), Body(ggm, 300));
        Assert.Equal(Body(pc, 129), Body(ggm, 129));
        // BuildSettings Ints(3,1,2,2,11,8) becomes (3,1,2,1,2): the two-entry list 11, 8 is
        // replaced by a one-entry list holding 2.
        Assert.Equal(GameData.Ints(3, 1, 2, 1, 2), Body(ggm, 141));

        var s0 = Read(Path.Combine(o, "sharedassets0.assets"));
        var tap = Body(s0, 114, 0);
        // The Tap fields were Ints(9, 9), 8 bytes; after the script prefix the output holds 16.
        Assert.Equal(8 + 4 * 2, tap.Length - SFile.MonoPrefix(tap, out _, out _));
        var tween = Body(s0, 114, 1);
        // The DOTweenSettings fields grow from 16 ints (64 bytes) to 148 bytes.
        Assert.Equal(148, tween.Length - SFile.MonoPrefix(tween, out _, out _));
        Assert.Equal(Body(Read(Path.Combine(build, "TeenyTitans_Data", "sharedassets0.assets")), 48, 0), Body(s0, 48, 0));
        var menu = new ByteReader(Body(s0, 49), 0); menu.Str();
        // The PORT_ lines land after PLAY, and the trailing </root> of the Android text is kept.
        Assert.Equal("<entries>\n<entry name=\"PLAY\"/>\n<entry name=\"PORT_DISPLAY\"/>\n<entry name=\"PORT_APPLY\"/>\n</entries>\n</root>", menu.Str());

        var s1 = Read(Path.Combine(o, "sharedassets1.assets"));
        // red (34) and green (47) are decoded to format 4; plain was already 4.
        Assert.Equal(new[] { 4, 4, 4 }, s1.Objects.Select(x => TexFormat(x.Body)));
        // red 8x8 with 4 levels: 64 + 16 + 4 + 1 pixels of RGBA
        var red = s1.Objects[0].Body;
        // The name takes 8 bytes here, so 8 + 16 is the size int. Four levels of 64 + 16 + 4 + 1 =
        // 85 pixels give 340 bytes.
        Assert.Equal(85 * 4, BitConverter.ToInt32(red, 8 + 16));
        // Name, seven ints, 44 bytes and the length int come to offset 84. Base colour 0xFF,0,0
        // plus 2 clamps to 255, 2, 2.
        Assert.Equal(new byte[] { 255, 2, 2, 255 }, red.Skip(8 + 28 + 44 + 4).Take(4));
        var split = Read(Path.Combine(o, "sharedassets2.assets"));
        // split0 and split1 are joined into one file holding both objects.
        Assert.Equal(2, split.Objects.Count);
    }

    [Fact]
    public void DxtChoosesDxt1OrDxt5ByAlpha()
    {
        string d = GameData.Temp(), data = GameData.WriteData(GameData.AndroidData(), Path.Combine(d, "Data"));
        string build = GameData.WindowsBuild(Path.Combine(d, "build")), outDir = Path.Combine(d, "out");
        Assert.Equal(0, GameData.Run(Exe, d, "--dxt", data, build, outDir).code);
        var s1 = Read(Path.Combine(outDir, "TeenyTitans_Data", "sharedassets1.assets"));
        // With --dxt, red becomes 10 and green 12, while plain stays 4.
        Assert.Equal(new[] { 10, 12, 4 }, s1.Objects.Select(x => TexFormat(x.Body)));
        var noTex = Path.Combine(d, "out2");
        Assert.Equal(0, GameData.Run(Exe, d, data, build, noTex, "--no-textures").code);
        // --no-textures leaves the ETC formats 34 and 47 as they were.
        Assert.Equal(new[] { 34, 47, 4 }, Read(Path.Combine(noTex, "TeenyTitans_Data", "sharedassets1.assets")).Objects.Select(x => TexFormat(x.Body)));
    }

    [Fact]
    public void WrongArgumentsAndWrongDataAreRefused()
    {
        string d = GameData.Temp(), build = GameData.WindowsBuild(Path.Combine(d, "build"));
        // Two arguments instead of three give exit code 2 and the usage text.
        var r = GameData.Run(Exe, d, "only", "two");
        Assert.Equal(2, r.code);
        Assert.StartsWith("usage: TheTeenyRecompConverter.exe", r.output);
        // The temp dir has no globalgamemanagers, so it is refused with exit code 1.
        r = GameData.Run(Exe, d, d, build, Path.Combine(d, "out"));
        Assert.Equal(1, r.code);
        Assert.StartsWith("ERROR: not an extracted APK Data folder (no globalgamemanagers)", r.output);

        // a streamed texture, a BuildSettings body that ends otherwise, a file that is not Android's
        var bad = GameData.AndroidData(streamedTexture: true);
        Assert.Contains("ERROR: streamed texture: sharedassets1.assets 1", Convert(bad, build));
        bad = GameData.AndroidData();
        // BuildSettings Ints(1, 11) does not end the way the converter expects.
        bad["globalgamemanagers"] = GameData.Serialized(13, GameData.O(300, GameData.Ints(1)), GameData.O(129, GameData.Ints(2)), GameData.O(141, GameData.Ints(1, 11)));
        Assert.Contains("ERROR: BuildSettings graphics APIs", Convert(bad, build));
        bad = GameData.AndroidData();
        // Platform 9 instead of 13 marks level1 as a non-Android file.
        bad["level1"] = GameData.Serialized(9, GameData.O(1, GameData.Ints(1)));
        Assert.Contains("ERROR: not an Android file: level1", Convert(bad, build));
    }

    /// <summary>
    /// Uses a fresh temp dir per call and returns only the output text; the exit code is not
    /// checked.
    /// </summary>
    static string Convert(System.Collections.Generic.Dictionary<string, byte[]> data, string build)
    {
        string d = GameData.Temp();
        return GameData.Run(Exe, d, GameData.WriteData(data, Path.Combine(d, "Data")), build, Path.Combine(d, "out")).output;
    }

    [Fact]
    public void SFileRebuildKeepsBodiesAtTheirOffsets()
    {
        // Body lengths 5 and 13 are not multiples of 8, so the rebuild must pad between objects.
        var bytes = GameData.Serialized(13, GameData.O(48, GameData.Shader("A/B")), GameData.O(49, new byte[5]), GameData.O(28, new byte[13]));
        var f = new SFile(bytes);
        // Growing the middle body to 21 bytes shifts the start of the object after it.
        f.Objects[1].Body = new byte[21];
        f.Platform = 19;
        var ms = new MemoryStream(); f.Build(ms);
        var g = new SFile(ms.ToArray());
        Assert.Equal(19, g.Platform);
        // The file ends exactly at the end of the furthest object.
        Assert.Equal(ms.Length, g.DataOffset + g.Objects.Max(o => o.Start + o.Size));
        // Offset 4 of the header holds the big-endian file size.
        Assert.Equal(SFile.BE(ms.ToArray(), 4), (uint)ms.Length);
        for (int i = 0; i < 3; i++)
        {
            // Every object start stays aligned to 8 bytes.
            Assert.Equal(0, g.Objects[i].Start % 8);
            Assert.Equal(f.Objects[i].Body, g.Objects[i].Body);
            Assert.Equal(f.ClassId(f.Objects[i]), g.ClassId(g.Objects[i]));
        }
    }
}
