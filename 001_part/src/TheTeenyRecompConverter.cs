/*
 * Converts an extracted Android Unity data folder into a Windows 64 data folder, swapping in
 * platform-specific objects from a shell. Run first lists the source files, reassembling split
 * parts, and loads each one lazily. A first pass over the serialized files collects MonoScript
 * records keyed by file base name and path id. A second pass uses those records to patch certain
 * MonoBehaviours, replaces settings, shaders and text assets with the shell's versions, and
 * re-encodes textures. Changed files and built-in resources are rebuilt through SFile; other
 * serialized files get only their platform int patched in place; non-serialized files are copied
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
/// <summary>Little-endian byte reader.</summary>
internal class ByteReader {
    /// <summary>
    /// Position is public and every read advances it; a read past the end of the array throws
    /// instead of being clamped.
    /// </summary>
    readonly byte[] b; public int Position;
    public ByteReader(byte[] b, int o) { this.b = b; Position = o; }
    public byte ReadByte() { return b[Position++]; }
    public short ReadInt16() { short v = BitConverter.ToInt16(b, Position); Position += 2; return v; }
    public int ReadInt32() { int v = BitConverter.ToInt32(b, Position); Position += 4; return v; }
    public long ReadInt64() { long v = BitConverter.ToInt64(b, Position); Position += 8; return v; }
    public byte[] Raw(int n) { var v = new byte[n]; Buffer.BlockCopy(b, Position, v, 0, n); Position += n; return v; }
    /// <summary>
    /// Rounds Position up to the next multiple of n, e.g. 13 with n=4 gives (13+3)/4*4 = 16; a
    /// value already aligned stays put.
    /// </summary>
    public void Align(int n) { Position = (Position + n - 1) / n * n; }
    public string CStr() { int z = Array.IndexOf(b, (byte)0, Position); string s = Encoding.UTF8.GetString(b, Position, z - Position); Position = z + 1; return s; }
    /// <summary>
    /// Reads an int32 byte count, then that many UTF-8 bytes, then pads to 4; e.g. count 5 at
    /// position 0 leaves Position at 9, aligned to 12.
    /// </summary>
    public string Str() { int n = ReadInt32(); string s = Encoding.UTF8.GetString(b, Position, n); Position += n; Align(4); return s; }
}
/// <summary>
/// Converts the Android Unity data of "The Teeny Titans" into a Windows 64 build, taking the
/// platform-specific objects from a prebuilt shell (a shell pack or a Windows build of the port).
/// </summary>
static class Converter {
    const int Win64 = 19;  // RuntimeAppPlatform.StandaloneWindows64
    /// <summary>Rebuilds a DOTweenSettings body from the first 16 ints of the Android one.</summary>
    static byte[] DotweenOurs(byte[] orig) {
        // The Android body must hold at least 64 bytes, since all 16 leading ints are read.
        int[] v = new int[16]; for (int j = 0; j < 16; j++) v[j] = BitConverter.ToInt32(orig, j * 4);
        // The output is 37 ints (148 bytes): v0, two zeros, v1, v2, the float 0.15, a zero,
        // v3..v13, v14, 0, 1, 1, v15, eleven fixed flags and three trailing zeros.
        var head = new List<int> { v[0], 0, 0, v[1], v[2] };
        var o = new List<byte>();
        Action<int> pi = x => o.AddRange(BitConverter.GetBytes(x));
        foreach (var x in head) pi(x);
        o.AddRange(BitConverter.GetBytes(0.15f));
        pi(0);
        for (int j = 3; j <= 13; j++) pi(v[j]);
        pi(v[14]); pi(0); pi(1); pi(1);
        pi(v[15]);
        foreach (int x in new int[] { 0, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0 }) pi(x);
        pi(0);
        pi(0); pi(0);
        return o.ToArray();
    }
    /// <summary>Length-prefixed printable ASCII strings in a body with their offsets, at most one per printable run.</summary>
    static IEnumerable<Tuple<int, string>> Strings(byte[] b) {
        // Scans runs of printable ASCII (32..126), capping each run at 120 bytes, so a longer run
        // continues as the next run.
        for (int i = 0; i < b.Length;) {
            if (b[i] < 32 || b[i] > 126) { i++; continue; }
            int j = i; while (j < b.Length && b[j] >= 32 && b[j] <= 126 && j - i < 120) j++;
            // Each offset in the run is tested against the int32 just before it; the first length
            // that fits inside the run wins. E.g. 05 00 00 00 "Hello" gives a run starting at k=4
            // and len=5 ≤ 5, so "Hello" is yielded.
            for (int k = i; k < j; k++) {
                int len = k >= 4 ? BitConverter.ToInt32(b, k - 4) : 0;
                if (len > 0 && len <= j - k) { yield return Tuple.Create(k, Encoding.ASCII.GetString(b, k, len)); break; }
            }
            i = j;
        }
    }
    /// <summary>
    /// Needs a leading letter and at least one "/segment", so "Custom/Unlit Color" matches and
    /// "Diffuse" alone does not.
    /// </summary>
    static readonly Regex ShaderName = new Regex(@"^[A-Za-z][\w \-().]*(/[\w \-().]+)+$");
    static readonly HashSet<string> Gestures = new HashSet<string> { "TapGesture", "ScaleGesture", "PanGesture", "SimpleRotateGesture", "LongPressGesture", "FlickGesture", "PressGesture", "ReleaseGesture", "SimplePanGesture", "SimpleScaleGesture", "TransformGesture" };
    /// <summary>
    /// Returns the first string that passes as a shader path. Failing that, it returns a string
    /// whose 4-padded end is exactly the length prefix of a following string ending in "GUI".
    /// Otherwise it returns null.
    /// </summary>
    public static string NameOf(byte[] b) {
        foreach (var t in Strings(b)) {
            string s = t.Item2, leaf = s.Substring(s.LastIndexOf('/') + 1);
            // a leaf with capitals but no lower-case letters is not taken for a shader name
            bool caseless = leaf.Any(char.IsUpper) && !leaf.Any(char.IsLower);
            if (s.Length >= 3 && ShaderName.IsMatch(s) && !caseless) return s;
        }
        Tuple<int, string> prev = null;
        foreach (var t in Strings(b)) {
            // E.g. prev at offset 100 with length 6 gives (100+6+3)/4*4 = 108, so the "GUI" string
            // must start at 112, with its length int at 108.
            if (prev != null && t.Item2.EndsWith("GUI") && (prev.Item1 + prev.Item2.Length + 3) / 4 * 4 == t.Item1 - 4) return prev.Item2;
            prev = t;
        }
        return null;
    }
    /// <summary>
    /// Last path segment in lower case, used to match files to external references, e.g.
    /// "Assets\\Level1" gives "level1".
    /// </summary>
    static string Base(string n) {
        int i = n.LastIndexOfAny(new[] { '/', '\\' });
        return (i < 0 ? n : n.Substring(i + 1)).ToLowerInvariant();
    }
    /// <summary>
    /// Rewrites textures in formats TexDecode handles to RGBA32, or to DXT1/DXT5 with dxt. Streamed
    /// textures throw; other formats are left alone; returns the number rewritten.
    /// </summary>
    static int DecodeTextures(string n, SFile f, bool dxt) {
        int rewritten = 0;
        foreach (var o in f.Objects) {
            // Only class 28 objects are processed. After the name come seven ints, of which v2 and
            // v3 are width and height, v5 the format and v6 the mip count; v4 and v5 are rewritten
            // below.
            if (f.ClassId(o) != 28) continue;
            byte[] b = o.Body; var r = new ByteReader(b, 0); r.Str();  // m_Name
            int pre = r.Position;
            int[] v = Enumerable.Range(0, 7).Select(i => BitConverter.ToInt32(b, pre + 4 * i)).ToArray();
            if (!TexDecode.Handles(v[5])) continue;
            // p is the offset of the image-data byte count, and data is the first byte after the
            // image data.
            int p = pre + 28 + 44;
            int sz = BitConverter.ToInt32(b, p); int data = p + 4 + sz;
            // The two ints after the image data must be zero; otherwise the pixels live outside
            // this body.
            if (BitConverter.ToInt32(b, data + 4) != 0 || BitConverter.ToInt32(b, data + 8) != 0)
                throw new Exception("streamed texture: " + n + " " + o.Pid);
            var lv = new List<byte[]>();
            int off = p + 4;
            for (int m = 0; m < v[6]; m++) {
                // Mip m is the base size shifted right m times with a floor of 1, e.g. 256x128
                // with 3 mips gives 256x128, 128x64 and 64x32.
                int w = Math.Max(1, v[2] >> m), h = Math.Max(1, v[3] >> m);
                if (off + TexDecode.LevelSize(v[5], w, h) > data) break;
                lv.Add(TexDecode.Level(v[5], b, off, w, h));
                off += TexDecode.LevelSize(v[5], w, h);
            }
            // The decoded levels must consume exactly the declared bytes and cover every declared
            // mip, or the body layout was misread.
            if (off != data || lv.Count != v[6]) throw new Exception("texture size mismatch: " + n + " " + o.Pid + " " + (off - p - 4) + " != " + sz);
            // With --dxt a texture is DXT1 or DXT5 depending on whether the source has any translucent pixel.
            int newfmt = 4;  // RGBA32
            // DXT is used only when both dimensions are multiples of 4; other sizes stay RGBA32.
            if (dxt && v[2] % 4 == 0 && v[3] % 4 == 0) {
                bool any = false;
                // Only the alpha bytes of the top level are checked, stopping at the first value
                // other than 255.
                var rgba = lv[0]; for (int i = 3; i < rgba.Length && !any; i += 4) any = rgba[i] != 255;
                newfmt = any ? 12 : 10;  // DXT5 / DXT1
                for (int m = 0; m < lv.Count; m++) lv[m] = TexDecode.EncodeDxt(lv[m], Math.Max(1, v[2] >> m), Math.Max(1, v[3] >> m), any);
            }
            int newsz = lv.Sum(x => x.Length);
            // The new body is the old prefix, the new byte count, the new levels, then every byte
            // after the old image data, so the trailing fields survive unchanged.
            var nb = new byte[p + 4 + newsz + (b.Length - data)];
            Buffer.BlockCopy(b, 0, nb, 0, p);
            var nv = new[] { v[0], v[1], v[2], v[3], newsz, newfmt, v[6] };
            for (int j = 0; j < 7; j++) Buffer.BlockCopy(BitConverter.GetBytes(nv[j]), 0, nb, pre + 4 * j, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(newsz), 0, nb, p, 4);
            int q = p + 4;
            foreach (var l in lv) { Buffer.BlockCopy(l, 0, nb, q, l.Length); q += l.Length; }
            Buffer.BlockCopy(b, data, nb, q, b.Length - data);
            o.Body = nb;
            rewritten++;
        }
        return rewritten;
    }
    /// <summary>
    /// Any exception becomes an "ERROR:" line and exit code 1; usage errors return 2.
    /// </summary>
    static int Main(string[] a) {
        try { return Run(a); } catch (Exception e) { Console.WriteLine("ERROR: " + e.Message); return 1; }
    }
    public static int Run(string[] a) {
        // The flags are removed from anywhere in the arguments before the positional count is
        // checked.
        bool noTex = a.Contains("--no-textures"), dxt = a.Contains("--dxt");
        a = a.Where(x => x != "--no-textures" && x != "--dxt").ToArray();
        if (a.Length == 4 && a[0] == "--make-shell") {       // dev tool: repack a Windows build folder
            Shell.FromBuild(a[1]).WritePack(a[2], a[1].TrimEnd('\\', '/'), a[3]);
            Console.WriteLine("shell pack: " + a[2] + " (" + new FileInfo(a[2]).Length / 1024 + " KB)");
            return 0;
        }
        if (a.Length != 3) {
            Console.WriteLine("usage: TheTeenyRecompConverter.exe <apk Data dir> <shell.zip | windows build dir> <out dir> [--dxt] [--no-textures]  |  --make-shell <windows build dir> <shell.zip> <Unity's WindowsPlayer.exe>");
            return 2;
        }
        string src = a[0], shellSrc = a[1], outRoot = a[2];
        string out_ = Path.Combine(outRoot, "TeenyTitans_Data");
        if (!File.Exists(Path.Combine(src, "globalgamemanagers"))) throw new Exception("not an extracted APK Data folder (no globalgamemanagers): " + src);
        // A ".zip" name is taken as a shell pack; anything else must be a build folder with
        // TeenyTitans_Data/globalgamemanagers.
        bool pack = shellSrc.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
        if (pack ? !File.Exists(shellSrc) : !File.Exists(Path.Combine(shellSrc, "TeenyTitans_Data", "globalgamemanagers")))
            throw new Exception("no shell pack or Windows build of the port at " + shellSrc);
        Directory.CreateDirectory(Path.Combine(out_, "Resources"));
        var shell = pack ? Shell.FromPack(shellSrc) : Shell.FromBuild(shellSrc);

        // Android sources: .splitN parts are reassembled.
        var names = Directory.GetFileSystemEntries(src).Select(Path.GetFileName).ToList();
        names.Sort(string.CompareOrdinal);
        var files = new List<string>();
        // Loaders are stored instead of bytes, so each file is read from disk each time its loader
        // is called.
        var lazy = new Dictionary<string, Func<byte[]>>();
        foreach (string n in names) {
            string e = n;
            string full = Path.Combine(src, e);
            if (Directory.Exists(full) || e == "boot.config") continue;
            // Only the ".split0" entry triggers reassembly; the other parts are skipped here and
            // read by its loader.
            if (e.Contains(".split") && !e.EndsWith(".split0")) continue;
            if (e.Contains(".split")) {
                string bas = e.Substring(0, e.LastIndexOf(".split"));
                // Parts are ordered by their numeric suffix, so split10 follows split9 rather than
                // split1.
                var parts = names.Where(x => x.StartsWith(bas + ".split")).OrderBy(x => int.Parse(x.Substring(x.LastIndexOf(".split") + 6))).Select(x => Path.Combine(src, x)).ToList();
                e = bas;
                lazy[e] = () => { var ms = new MemoryStream(); foreach (string p in parts) using (var f = File.OpenRead(p)) f.CopyTo(ms); return ms.ToArray(); };
            }
            else lazy[e] = () => File.ReadAllBytes(full);
            files.Add(e);
        }
        // Built-in resources go under Resources/; the default resources come from the shell.
        foreach (string res in new[] { "unity default resources", "unity_builtin_extra" }) {
            string full = res == "unity_builtin_extra" ? Path.Combine(src, "Resources", res) : Path.Combine(src, res);
            // unity_builtin_extra is read from the Resources subfolder, while the default
            // resources body is replaced entirely by the shell's.
            if (File.Exists(full)) { files.Remove(res); lazy.Remove(res); files.Add("Resources/" + res); lazy["Resources/" + res] = res == "unity default resources" ? () => shell.DefaultResources : (Func<byte[]>)(() => File.ReadAllBytes(full)); }
        }
        if (!files.Contains("globalgamemanagers")) throw new Exception("not an extracted APK Data folder: " + src);
        Func<byte[], bool> serialized = b => b.Length > 24 && SFile.BE(b, 8) == 17;  // serialized format 17
        Console.WriteLine("reading scripts (1/2)");
        var builtin = new Dictionary<string, string[]>();
        foreach (string f in files) {
            if (f.StartsWith("Resources/")) continue;
            byte[] d = lazy[f]();
            if (!serialized(d)) continue;
            var sf = new SFile(d, false);
            // Class 115 records are keyed "base|pathId". Index 1 of the stored array is compared
            // to class names below, and index 2 to the "TouchScript" prefix.
            foreach (var o in sf.Objects) if (sf.ClassId(o) == 115) {
                var body = new byte[o.Size]; Buffer.BlockCopy(d, sf.DataOffset + o.Start, body, 0, o.Size);
                builtin[Base(f) + "|" + o.Pid] = SFile.MonoScript(body);
            }
        }
        // The version check runs only after the first pass, so an unsupported folder still has its
        // scripts read first.
        if (SFile.BE(lazy["globalgamemanagers"](), 8) != 17) throw new Exception("unsupported game data: needs Unity 2017.x (serialized format 17)");
        Console.WriteLine("converting " + files.Count + " files (2/2)");
        var fixedN = new SortedDictionary<string, int>(StringComparer.Ordinal);
        int rew = 0, ser = 0, copied = 0;
        Action<string, int> inc = (k, v) => fixedN[k] = (fixedN.ContainsKey(k) ? fixedN[k] : 0) + v;
        foreach (string f in files) {
            byte[] orig = lazy[f]();
            string path = Path.Combine(out_, f);
            if (!serialized(orig)) { File.WriteAllBytes(path, orig); copied++; continue; }
            ser++;
            var F = new SFile(orig, true);
            bool any = false;
            // Bodies over 8 MiB are dropped here and reloaded only on the unchanged-file path.
            if (orig.Length > 8 << 20) orig = null;  // large files are read again if needed
            if (!f.StartsWith("Resources/")) {
                foreach (var o in F.Objects) if (F.ClassId(o) == 114) {
                    int scr = SFile.MonoPrefix(o.Body, out int ext, out long pid);
                    // A file index of 0 means the script is in the same file; otherwise it is
                    // Externals[ext - 1]. An unknown script gets empty strings, so no branch
                    // matches and the object is skipped.
                    string tag = ext == 0 ? Base(f) : Base(F.Externals[ext - 1].Path);
                    string[] sc;
                    if (!builtin.TryGetValue(tag + "|" + pid, out sc)) sc = new[] { "", "", "" };
                    if (sc[2].StartsWith("TouchScript") && Gestures.Contains(sc[1])) {
                        // 8 zero bytes inserted after the script prefix
                        o.Body = o.Body.Take(scr + 4).Concat(new byte[8]).Concat(o.Body.Skip(scr + 4)).ToArray();
                    } else if (sc[1] == "DOTweenSettings") {
                        // Everything after the script prefix is replaced by the rebuilt settings
                        // body.
                        o.Body = o.Body.Take(scr).Concat(DotweenOurs(o.Body.Skip(scr).ToArray())).ToArray();
                    } else continue;
                    any = true; inc(sc[1], 1);
                }
            }
            if (f == "globalgamemanagers") {
                foreach (var kv in new[] { Tuple.Create(300, "RuntimeInitializeOnLoadManager"), Tuple.Create(129, "PlayerSettings") }) {
                    var body = kv.Item1 == 300 ? shell.RuntimeInit : shell.PlayerSettings;
                    // Every class 300 and class 129 object takes the shell's body whole.
                    foreach (var o in F.Objects) if (F.ClassId(o) == kv.Item1) { o.Body = body; any = true; fixedN[kv.Item2] = 1; }
                }
                // Android's graphics APIs (GLES3, GLES2) become Direct3D11 alone
                byte[] api = { 2, 0, 0, 0, 11, 0, 0, 0, 8, 0, 0, 0 };
                foreach (var o in F.Objects) if (F.ClassId(o) == 141) {
                    // The last 12 bytes must be exactly this list; any other layout throws instead
                    // of being guessed at. They become a one-entry list.
                    if (!o.Body.Skip(o.Body.Length - 12).SequenceEqual(api)) throw new Exception("BuildSettings graphics APIs");
                    o.Body = o.Body.Take(o.Body.Length - 12).Concat(new byte[] { 1, 0, 0, 0, 2, 0, 0, 0 }).ToArray();
                    fixedN["BuildSettings"] = 1;
                }
            }
            // The default resources are skipped because their whole body already comes from the
            // shell.
            if (f != "Resources/unity default resources") foreach (var o in F.Objects) {
                int cid = F.ClassId(o);
                if (cid != 48 && cid != 49) continue;  // Shader / TextAsset
                byte[] w = null;
                string nm = cid == 48 ? NameOf(o.Body) : null;
                // A text asset is replaced only when shell.Menu returns a body. A shader without a
                // match only triggers a warning and keeps its Android body.
                if (cid == 49) w = shell.Menu(o.Body);
                else if (nm == null || !shell.Shaders.TryGetValue(nm, out w)) Console.WriteLine("warning: no PC version of shader " + (nm ?? "(unnamed) " + f + " " + o.Pid));
                if (w == null) continue;
                o.Body = w;
                any = true; inc(cid == 48 ? "Shader" : "TextAsset", 1);
            }
            int texN = noTex ? 0 : DecodeTextures(f, F, dxt);
            if (texN > 0) { any = true; inc("Texture2D", texN); }
            // Files under Resources/ are always rebuilt, so their platform is set even when
            // nothing else changed.
            if (any || f.StartsWith("Resources/")) {
                F.Platform = Win64;
                using (var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20)) F.Build(output);
            } else {
                F = null;  // untouched: only the platform field changes
                if (orig == null) orig = lazy[f]();
                // The platform int sits after the first zero byte at or past offset 20. It must
                // read 13 before it is overwritten with 19.
                int off = Array.IndexOf(orig, (byte)0, 20) + 1;
                if (BitConverter.ToInt32(orig, off) != 13) throw new Exception("not an Android file: " + f);
                Buffer.BlockCopy(BitConverter.GetBytes(Win64), 0, orig, off, 4);
                File.WriteAllBytes(path, orig);
            }
            // rew counts files with at least one change, while copied counts every file written,
            // including verbatim copies.
            if (any) rew++;
            copied++;
            if (copied % 500 == 0) Console.WriteLine("  " + copied + "/" + files.Count);
            // A collection is forced after texture work because decoding allocates large
            // per-texture buffers.
            if (texN > 0) GC.Collect();
        }
        Console.WriteLine(copied + " files; " + ser + " serialized set to Windows 64; re-serialized: {" + string.Join(", ", fixedN.Select(kv => "'" + kv.Key + "': " + kv.Value)) + "} in " + rew + " files");
        return 0;
    }
}
