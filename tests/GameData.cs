using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Small made game data (Unity format 17 files written through the project's own SFile) and a runner for the built programs.</summary>
static class GameData
{
    public static string Bin => AppDomain.CurrentDomain.BaseDirectory;

    public static string Temp()
    {
        string d = Path.Combine(Path.GetTempPath(), "ttr-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>Runs a managed exe under mono with HOME set to home (so LocalApplicationData lies there); returns exit code and output.</summary>
    public static (int code, string output) Run(string exe, string home, params string[] args)
    {
        var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        if (home != null) { psi.EnvironmentVariables["HOME"] = home; psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, ".local", "share"); }
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        using (var p = Process.Start(psi))
        {
            var err = p.StandardError.ReadToEndAsync();
            string o = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(300000), "timed out: " + exe);
            return (p.ExitCode, o + err.Result);
        }
    }

    public static byte[] Str(string s) { return PrefixedString.Str(s); }
    public static byte[] Ints(params int[] v) { return v.SelectMany(BitConverter.GetBytes).ToArray(); }
    public static byte[] Cat(params byte[][] parts) { return parts.SelectMany(x => x).ToArray(); }

    /// <summary>A serialized file (format 17, no type tree) holding the given (class, body) objects, path IDs from 1.</summary>
    public static byte[] Serialized(int platform, params Tuple<int, byte[]>[] objs)
    {
        var meta = new MemoryStream();
        var ver = Encoding.ASCII.GetBytes("2017.4.36f1\0");
        meta.Write(ver, 0, ver.Length);
        meta.Write(BitConverter.GetBytes(platform), 0, 4);
        meta.WriteByte(0);
        meta.Write(new byte[16], 0, 16);   // no types, objects, script types or externals
        meta.WriteByte(0);                 // user info
        var head = new byte[20 + meta.Length];
        Action<int, int> be = (o, v) => { head[o] = (byte)(v >> 24); head[o + 1] = (byte)(v >> 16); head[o + 2] = (byte)(v >> 8); head[o + 3] = (byte)v; };
        be(0, (int)meta.Length); be(4, head.Length); be(8, 17); be(12, head.Length);
        Buffer.BlockCopy(meta.ToArray(), 0, head, 20, (int)meta.Length);
        var f = new SFile(head);
        foreach (var o in objs)
        {
            int t = f.Types.FindIndex(x => x.Item1 == o.Item1);
            if (t < 0) { f.Types.Add(Tuple.Create(o.Item1, (byte)0, (short)-1, o.Item1 == 114 ? new byte[16] : new byte[0], new byte[16])); t = f.Types.Count - 1; }
            f.Objects.Add(new SFile.Obj { Pid = f.Objects.Count + 1, Type = t, Start = f.Objects.Count, Body = o.Item2 });
        }
        var ms = new MemoryStream();
        f.Build(ms);
        return ms.ToArray();
    }

    public static Tuple<int, byte[]> O(int cls, byte[] body) { return Tuple.Create(cls, body); }
    public static byte[] Shader(string name) { return Cat(Str(name), Ints(7, 7, 7)); }
    public static byte[] Menu(string id, string text) { return Cat(Str(id), Str(text), Ints(5)); }
    public const string MenuText = "<entries>\n<entry name=\"PLAY\"/>\n</entries>\n</root>";
    public static readonly byte[] BuildSettings = Ints(3, 1, 2, 2, 11, 8);
    static readonly byte[] Player = Ints(42, 43, 44);

    /// <summary>
    /// A Windows build of the port: globalgamemanagers (300, 129), Resources/*, a data file with two
    /// shaders and a menu text whose lines hold PORT_ entries, Managed/, Mono/, UnityPlayer.dll, app.info.
    /// </summary>
    public static string WindowsBuild(string root)
    {
        string d = Path.Combine(root, "TeenyTitans_Data");
        Directory.CreateDirectory(Path.Combine(d, "Resources"));
        File.WriteAllBytes(Path.Combine(d, "globalgamemanagers"), Serialized(19, O(300, Ints(300, 1)), O(129, Cat(Str("PC player"), Ints(129)))));
        File.WriteAllBytes(Path.Combine(d, "Resources", "unity default resources"), Serialized(19, O(48, Shader("Hidden/PC Default"))));
        File.WriteAllBytes(Path.Combine(d, "Resources", "unity_builtin_extra"), Serialized(19, O(48, Shader("Sprites/Default"))));
        File.WriteAllBytes(Path.Combine(d, "sharedassets0.assets"), Serialized(19, O(48, Shader("Custom/Glow")), O(48, Shader("Unlit/Texture")),
            O(49, Menu("X_MENUS,GUI", "<entries>\n<entry name=\"PLAY\"/>\n<entry name=\"PORT_DISPLAY\"/>\n<entry name=\"PORT_APPLY\"/>\n</entries>"))));
        foreach (string sub in new[] { "Managed", "Mono/EmbedRuntime", "Mono/etc/mono" }) Directory.CreateDirectory(Path.Combine(d, sub));
        File.WriteAllText(Path.Combine(d, "Managed", "Assembly-CSharp.dll"), "managed");
        File.WriteAllText(Path.Combine(d, "Managed", "Assembly-CSharp.xml"), "docs");
        File.WriteAllText(Path.Combine(d, "Mono", "EmbedRuntime", "mono.dll"), "mono");
        File.WriteAllText(Path.Combine(d, "Mono", "etc", "mono", "config"), "pc config");
        File.WriteAllText(Path.Combine(d, "app.info"), "Grumpyface\nTeeny Titans");
        File.WriteAllText(Path.Combine(root, "UnityPlayer.dll"), "player dll");
        File.WriteAllText(Path.Combine(root, "TeenyTitans.exe"), "player exe");
        return root;
    }

    static byte[] MonoScript(string cls, string ns, string asm) { return Cat(Str(cls), Ints(0), new byte[16], Str(cls), Str(ns), Str(asm)); }
    static byte[] MonoBehaviour(long script, string name, byte[] fields)
    {
        return Cat(Ints(0), BitConverter.GetBytes(7L), new byte[] { 1, 0, 0, 0 }, Ints(0), BitConverter.GetBytes(script), Str(name), fields);
    }
    public static readonly int[] Dotween = Enumerable.Range(100, 16).ToArray();

    /// <summary>A Texture2D body: name, the seven header ints, 44 bytes, the image data, then 12 stream bytes (streamed when set).</summary>
    public static byte[] Texture(string name, int w, int h, int format, int levels, byte[] data, bool streamed = false)
    {
        return Cat(Str(name), Ints(0, 0, w, h, data.Length, format, levels), new byte[44], Ints(data.Length), data, Ints(0, streamed ? 64 : 0, 0));
    }

    /// <summary>ETC1 block, individual mode, base colour (r, g, b) 4-bit, table 0, every pixel index 0 (+2).</summary>
    public static byte[] Etc1Flat(int r, int g, int b) { return new byte[] { (byte)(r << 4 | r), (byte)(g << 4 | g), (byte)(b << 4 | b), 0, 0, 0, 0, 0 }; }

    /// <summary>
    /// The Android data of the modified release: globalgamemanagers (300, 129, 141), level1, a file with
    /// a TouchScript gesture and DOTweenSettings, shaders and a menu text, ETC textures with mips, a
    /// file split in two, boot.config, Managed/etc/mono and the default resources.
    /// </summary>
    public static Dictionary<string, byte[]> AndroidData(bool streamedTexture = false)
    {
        var m = new Dictionary<string, byte[]>();
        m["globalgamemanagers"] = Serialized(13, O(300, Ints(300, 0)), O(129, Cat(Str("Android player"), Ints(129))), O(141, BuildSettings));
        m["level1"] = Serialized(13, O(1, Str("GameObject")));
        m["sharedassets0.assets"] = Serialized(13,
            O(115, MonoScript("TapGesture", "TouchScript.Gestures", "TouchScript.dll")),
            O(115, MonoScript("DOTweenSettings", "DG.Tweening.Core", "DOTween.dll")),
            O(114, MonoBehaviour(1, "Tap", Ints(9, 9))),
            O(114, MonoBehaviour(2, "DOTweenSettings", Ints(Dotween))),
            O(48, Shader("Custom/Glow")), O(48, Shader("Custom/Missing")),
            O(49, Menu("X_MENUS,GUI", MenuText)));
        // 8x8 ETC1 (4 blocks), then 4x4, 2x2 and 1x1: one block each
        var etc = Enumerable.Repeat(Etc1Flat(15, 0, 0), 7).SelectMany(x => x).ToArray();
        var rgba8 = Enumerable.Repeat(Cat(new byte[] { 0xF0, 0x1F, 0, 0, 0, 0, 0, 0 }, Etc1Flat(0, 15, 0)), 2).SelectMany(x => x).ToArray();
        m["sharedassets1.assets"] = Serialized(13, O(28, Texture("red", 8, 8, 34, 4, etc, streamedTexture)), O(28, Texture("green", 4, 4, 47, 2, rgba8)), O(28, Texture("plain", 2, 2, 4, 1, new byte[16])));
        byte[] split = Serialized(13, O(48, Shader("Unlit/Texture")), O(1, new byte[4000]));
        m["sharedassets2.assets.split0"] = split.Take(2000).ToArray();
        m["sharedassets2.assets.split1"] = split.Skip(2000).ToArray();
        m["sharedassets0.resource"] = Encoding.ASCII.GetBytes("raw audio");
        m["unity default resources"] = Serialized(13, O(48, Shader("Hidden/Android Default")));
        m["Resources/unity_builtin_extra"] = Serialized(13, O(48, Shader("Sprites/Default")));
        m["boot.config"] = Encoding.ASCII.GetBytes("gfx-enable-gfx-jobs=\n");
        m["Managed/etc/mono/config"] = Encoding.ASCII.GetBytes("android config");
        m["Managed/etc/mono/2.0/machine.config"] = Encoding.ASCII.GetBytes("<configuration/>");
        return m;
    }

    public static string WriteData(Dictionary<string, byte[]> data, string dir)
    {
        foreach (var kv in data)
        {
            string p = Path.Combine(dir, kv.Key);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllBytes(p, kv.Value);
        }
        return dir;
    }

    /// <summary>The modified APK: AndroidManifest.xml, assets/bin/Data/, a cutscene and the launcher icon.</summary>
    public static string Apk(string path, bool streamedTexture = false)
    {
        using (var z = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            Action<string, byte[]> put = (n, b) => { using (var s = z.CreateEntry(n).Open()) s.Write(b, 0, b.Length); };
            put("AndroidManifest.xml", Encoding.ASCII.GetBytes("manifest"));
            foreach (var kv in AndroidData(streamedTexture)) put("assets/bin/Data/" + kv.Key, kv.Value);
            put("assets/Videos/intro.mp4", Encoding.ASCII.GetBytes("video"));
            put("res/drawable-xxxhdpi-v4/app_icon.png", Convert.FromBase64String(
                "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg=="));
        }
        return path;
    }

    /// <summary>shell.zip made from a made Windows build by the converter's own --make-shell code.</summary>
    public static string ShellZip(string path)
    {
        string build = WindowsBuild(Path.Combine(Temp(), "build"));
        Shell.FromBuild(build).WritePack(path, build, Path.Combine(build, "TeenyTitans.exe"));
        return path;
    }

    /// <summary>Setup.exe copied into a folder of its own, with shell.zip beside it when asked.</summary>
    public static string SetupCopy(bool shell)
    {
        string d = Temp();
        File.Copy(Path.Combine(Bin, "Setup.exe"), Path.Combine(d, "Setup.exe"));
        if (shell) ShellZip(Path.Combine(d, "shell.zip"));
        return Path.Combine(d, "Setup.exe");
    }
}
