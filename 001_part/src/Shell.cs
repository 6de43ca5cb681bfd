/*
 * Gathers material from an installed Windows build: the bodies of the first class 300 and class
 * 129 objects in globalgamemanagers, the default resources file, class 48 bodies keyed by name,
 * and PORT_ lines from class 49 menu assets. FromBuild scans the build's data folder. WritePack
 * stores that material together with the player executable and managed runtime in a zip, and
 * FromPack reads such a zip back. Menu then splices the stored port lines into a menu body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

// Material taken from an installed Windows build: FromBuild reads the runtime
// objects, the shaders and the PORT_ menu lines out of the build; FromPack
// reads the same from a shell zip.
internal class Shell
{
    public byte[] RuntimeInit, PlayerSettings, DefaultResources;
    /// <summary>
    /// Keyed by the name Converter.NameOf returns; for a repeated name the first body found wins.
    /// </summary>
    public Dictionary<string, byte[]> Shaders = new Dictionary<string, byte[]>();
    public Dictionary<string, string[]> PortLines = new Dictionary<string, string[]>();

    public static Shell FromBuild(string win)
    {
        string data = Path.Combine(win, "TeenyTitans_Data");
        var s = new Shell();
        // Loaded with bodies. First throws if no object of class 300 or class 129 exists.
        var ours = new SFile(File.ReadAllBytes(Path.Combine(data, "globalgamemanagers")));
        s.RuntimeInit = ours.Objects.First(o => ours.ClassId(o) == 300).Body;
        s.PlayerSettings = ours.Objects.First(o => ours.ClassId(o) == 129).Body;
        s.DefaultResources = File.ReadAllBytes(Path.Combine(data, "Resources", "unity default resources"));
        // Top-level data files in ordinal order, then the two resource files, so which body wins
        // for a repeated shader name is always the same.
        var bundles = Directory.GetFiles(data).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal).ToList();
        bundles.Add("Resources/unity_builtin_extra");
        bundles.Add("Resources/unity default resources");
        foreach (string n in bundles)
        {
            string p = Path.Combine(data, n);
            // Skips .resS and .resource payloads, missing paths and files under 12 bytes; files
            // that are not format 17 give null from Head below.
            if (n.EndsWith(".resS") || n.EndsWith(".resource") || !File.Exists(p) || new FileInfo(p).Length < 12) continue;
            using (var fs = File.OpenRead(p))
            {
                var f = SFile.Head(fs);
                if (f == null) continue;
                foreach (var o in f.Objects)
                {
                    // Only class 48 and class 49 bodies are read from disk; other objects cost
                    // only their metadata.
                    if (f.ClassId(o) == 48)
                    {
                        byte[] b = f.ReadBody(fs, o);
                        string name = Converter.NameOf(b);
                        if (name != null && !s.Shaders.ContainsKey(name)) s.Shaders[name] = b;
                    }
                    else if (f.ClassId(o) == 49)
                    {
                        var r = new ByteReader(f.ReadBody(fs, o), 0);
                        // A class 49 body is read as a name string followed by a text string.
                        string name = r.Str();
                        // A later asset with the same name replaces the earlier lines.
                        if (name.EndsWith("_MENUS,GUI"))
                        {
                            // Split at \n only, so each kept line can still end in \r.
                            s.PortLines[name] = r.Str().Split('\n').Where(x => x.Contains("name=\"PORT_")).ToArray();
                        }
                    }
                }
            }
        }
        return s;
    }

    public static Shell FromPack(string zip)
    {
        var s = new Shell();
        using (var z = ZipFile.OpenRead(zip))
        {
            // A missing entry throws, so a pack must hold every fixed entry named below.
            Func<string, byte[]> get = n =>
            {
                var e = z.GetEntry(n);
                if (e == null) throw new Exception("shell pack without " + n);
                using (var st = e.Open()) { var m = new MemoryStream(); st.CopyTo(m); return m.ToArray(); }
            };
            s.RuntimeInit = get("data/runtimeinit.bin");
            s.PlayerSettings = get("data/playersettings.bin");
            s.DefaultResources = get("data/unity default resources");
            // The n-th non-empty name pairs with data/shaders/n.bin, the same sorted order
            // WritePack uses.
            var names = System.Text.Encoding.UTF8.GetString(get("data/shaders.txt")).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < names.Length; i++) s.Shaders[names[i]] = get("data/shaders/" + i + ".bin");
            // The entry name minus its 4-character .txt gives the menu asset name.
            foreach (var e in z.Entries.Where(x => x.FullName.StartsWith("data/port-lines/")))
                s.PortLines[e.Name.Substring(0, e.Name.Length - 4)] = System.Text.Encoding.UTF8.GetString(get(e.FullName)).Split('\n');
        }
        return s;
    }

    public void WritePack(string zip, string win, string playerExe)
    {
        // An existing zip is deleted first, because Create mode does not open an existing file.
        if (File.Exists(zip)) File.Delete(zip);
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            Action<string, byte[]> put = (n, b) => { using (var s = z.CreateEntry(n, CompressionLevel.Optimal).Open()) s.Write(b, 0, b.Length); };
            put("data/runtimeinit.bin", RuntimeInit);
            put("data/playersettings.bin", PlayerSettings);
            put("data/unity default resources", DefaultResources);
            var names = Shaders.Keys.OrderBy(x => x, StringComparer.Ordinal).ToList();
            put("data/shaders.txt", System.Text.Encoding.UTF8.GetBytes(string.Join("\n", names)));
            for (int i = 0; i < names.Count; i++) put("data/shaders/" + i + ".bin", Shaders[names[i]]);
            // Menus with no port lines are left out; for those, FromPack has no entry and Menu
            // returns null.
            foreach (var kv in PortLines.Where(x => x.Value.Length > 0))
                put("data/port-lines/" + kv.Key + ".txt", System.Text.Encoding.UTF8.GetBytes(string.Join("\n", kv.Value)));
            // the player executable and its managed runtime
            var pack = new List<string> { "UnityPlayer.dll", "TeenyTitans_Data/app.info" };
            z.CreateEntryFromFile(playerExe, "player/TeenyTitans.exe", CompressionLevel.Optimal);
            foreach (string dir in new[] { "TeenyTitans_Data/Managed", "TeenyTitans_Data/Mono" })
                pack.AddRange(Directory.GetFiles(Path.Combine(win, dir), "*", SearchOption.AllDirectories)
                    .Where(x => !x.EndsWith(".xml") && !x.Replace('\\', '/').Contains("/Mono/etc/mono/"))
                    .Select(x => x.Substring(win.Length + 1).Replace('\\', '/')));
            foreach (string rel in pack.OrderBy(x => x, StringComparer.Ordinal))
                z.CreateEntryFromFile(Path.Combine(win, rel), "player/" + rel, CompressionLevel.Optimal);
        }
    }

    // port lines are inserted before the block's last </entries>; null when
    // the block needs no port line
    public byte[] Menu(byte[] body)
    {
        // body is a name string, a text string and trailing bytes, and the trailing bytes are
        // copied unchanged after the rebuilt text.
        var r = new ByteReader(body, 0);
        string id = r.Str();
        string[] add;
        if (!PortLines.TryGetValue(id, out add) || add.Length == 0) return null;
        var lines = r.Str().Split('\n').ToList();
        int tail = r.Position;
        // A trailing \r is ignored, so CRLF text also matches.
        int close = lines.FindLastIndex(l => l.TrimEnd('\r') == "</entries>");
        if (close < 0) throw new Exception("menu text without </entries>: " + id);
        lines.InsertRange(close, add);
        // Str re-encodes both strings with a length prefix and zero padding to 4, e.g. a 5-byte
        // name takes 4 + 8 bytes.
        return PrefixedString.Str(id).Concat(PrefixedString.Str(string.Join("\n", lines))).Concat(body.Skip(tail)).ToArray();
    }
}
