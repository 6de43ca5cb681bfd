/*
 * Applies a layer directory to a Unity project tree in a fixed order: it renames files, rewrites
 * guids, deletes files, applies line patches checked by hash, and then copies in new files and
 * binaries from an unpacked APK. Apply reads layer.json and guidmap.tsv, and it scans the tree
 * with Files both before and after renaming, so the guid map is built from the renamed paths. Text
 * is handled as Latin-1 so that every byte survives the trip through a string. Patches work on
 * byte lines, so lines the ops do not touch keep their exact bytes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

// Apply layer.json: rename project files, rewrite guids to the mapped ones,
// delete listed files, apply line patches, copy files, copy binaries from the
// unpacked APK.
internal static class Layer
{
    /// <summary>
    /// Code page 28591 maps each byte 0..255 to the char of the same value, so decoding and then
    /// encoding gives back the same bytes, even ones that are not valid UTF-8.
    /// </summary>
    static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
    /// <summary>
    /// Matches 32 lowercase hex digits anywhere in the text, not only after guid:, but only runs
    /// found in gmap are ever changed.
    /// </summary>
    static readonly Regex Guid = new Regex("[0-9a-f]{32}");
    /// <summary>
    /// Multiline makes ^ match at each line start, and the match includes the \n or \r\n, so
    /// replacing it with nothing removes the whole line.
    /// </summary>
    static readonly Regex Time = new Regex(@"^timeCreated: [0-9]+\r?\n", RegexOptions.Multiline);
    static readonly Regex MetaGuid = new Regex(@"^guid: ([0-9a-f]{32})", RegexOptions.Multiline);

    /// <summary>
    /// Maps paths relative to the project, with forward slashes (e.g. Assets/a/b.png), to full
    /// paths, for files under Assets and ProjectSettings only. root must not end with a separator,
    /// because the relative part starts at root.Length + 1.
    /// </summary>
    static Dictionary<string, string> Files(string root)
    {
        var m = new Dictionary<string, string>();
        foreach (var sub in new[] { "Assets", "ProjectSettings" })
        {
            if (!Directory.Exists(Path.Combine(root, sub))) continue;
            foreach (var f in Directory.GetFiles(Path.Combine(root, sub), "*", SearchOption.AllDirectories))
            {
                // skip a folder's .meta
                string rel = f.Substring(root.Length + 1).Replace('\\', '/');
                // x.meta is dropped when a directory x sits beside it; 5 is the length of .meta.
                if (rel.EndsWith(".meta") && Directory.Exists(f.Substring(0, f.Length - 5))) continue;
                m[rel] = f;
            }
        }
        return m;
    }

    /// <summary>
    /// Returns the guid from the first guid: line at a line start, or null if there is none.
    /// </summary>
    static string GuidOf(string meta)
    {
        Match m = MetaGuid.Match(Latin1.GetString(File.ReadAllBytes(meta)));
        return m.Success ? m.Groups[1].Value : null;
    }

    // a file under /languages/ whose path contains a rename key gets the
    // key replaced by its value
    static string Renamed(string p, Dictionary<string, object> renames)
    {
        // The first key in enumeration order that occurs in the path wins, and Replace changes
        // every occurrence of it, even outside the languages part.
        if (p.Contains("/languages/"))
            foreach (var r in renames)
                if (p.Contains(r.Key)) return p.Replace(r.Key, (string)r.Value);
        return p;
    }

    /// <summary>
    /// Data counts as text when its first 8000 bytes hold no zero byte; an empty array counts as
    /// text.
    /// </summary>
    static bool Text(byte[] d)
    {
        return Array.IndexOf(d, (byte)0, 0, Math.Min(d.Length, 8000)) < 0;
    }

    // lines split at \n, \r\n or \r, each keeping its terminator; byte-level so
    // bytes that are not valid UTF-8 pass through unchanged
    static List<byte[]> Lines(byte[] d)
    {
        var o = new List<byte[]>();
        int start = 0;
        for (int i = 0; i < d.Length; i++)
        {
            // A \r followed by \n is one terminator: i moves onto the \n, so the slice ends after
            // both bytes.
            if (d[i] == '\r' && i + 1 < d.Length && d[i + 1] == '\n') i++;
            else if (d[i] != '\n' && d[i] != '\r') continue;
            o.Add(Slice(d, start, i + 1));
            start = i + 1;
        }
        // A final line with no terminator is kept, and empty input gives an empty list. Joining
        // the slices gives back the input exactly.
        if (start < d.Length) o.Add(Slice(d, start, d.Length));
        return o;
    }

    static byte[] Slice(byte[] d, int from, int to)
    {
        byte[] r = new byte[to - from];
        Array.Copy(d, from, r, 0, r.Length);
        return r;
    }

    // a lone low surrogate U+DC80..DCFF stands for the raw byte it escapes and
    // is written as that byte, not as UTF-8
    static byte[] Encode(string s)
    {
        var b = new List<byte>();
        int start = 0;
        for (int i = 0; i <= s.Length; i++)
        {
            // A low surrogate that follows a high surrogate is half of a real pair, so it stays in
            // the UTF-8 run.
            bool low = i < s.Length && s[i] >= '\uDC80' && s[i] <= '\uDCFF' &&
                       (i == 0 || !char.IsHighSurrogate(s[i - 1]));
            if (i < s.Length && !low) continue;
            b.AddRange(Encoding.UTF8.GetBytes(s.Substring(start, i - start)));
            if (low) b.Add((byte)(s[i] - '\uDC00'));
            start = i + 1;
        }
        return b.ToArray();
    }

    /// <summary>
    /// Lowercase hex with no dashes, the same form as the base and target strings in patch
    /// variants.
    /// </summary>
    static string ShaOf(byte[] d)
    {
        using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(d)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// proj is the project root, layerDir holds layer.json, guidmap.tsv, patches/ and files/, and
    /// apkFiles is the root of the unpacked APK. An exception partway through leaves the earlier
    /// steps already written to disk.
    /// </summary>
    public static void Apply(string proj, string layerDir, string apkFiles, Action<string> log)
    {
        var j = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        var meta = j.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(layerDir, "layer.json")));
        var renames = (Dictionary<string, object>)meta["renames"];

        var guidmap = new Dictionary<string, string>();
        // Each line is a project path, a tab, then the guid that path should get; a repeated path
        // keeps its last guid.
        foreach (var line in File.ReadAllLines(Path.Combine(layerDir, "guidmap.tsv")))
        {
            var p = line.Split('\t');
            guidmap[p[0]] = p[1];
        }

        // 1. renames
        foreach (var f in Files(proj))
        {
            string rel = Renamed(f.Key, renames);
            // Only paths that change are moved, and each .meta is its own entry, so it is renamed
            // by the same rule as its asset.
            if (rel != f.Key) File.Move(f.Value, Path.Combine(proj, rel));
        }

        // 2. guid rewrite map: old guid -> mapped guid
        var after = Files(proj);
        var gmap = new Dictionary<string, string>();
        foreach (var kv in after)
        {
            if (!kv.Key.EndsWith(".meta")) continue;
            // Removing .meta gives the asset path that guidmap.tsv is keyed by. Folder metas were
            // already left out by Files, so folders are never remapped here.
            string path = kv.Key.Substring(0, kv.Key.Length - 5);
            if (!guidmap.ContainsKey(path)) continue;
            string g = GuidOf(kv.Value);
            // For example, if Assets/a.png.meta holds guid X and guidmap maps Assets/a.png to Y,
            // then every X in text files becomes Y below, including in that .meta.
            if (g != null) gmap[g] = guidmap[path];
        }

        // 3. rewrite guids and drop timeCreated lines in text files
        foreach (var f in after.Values)
        {
            byte[] d = File.ReadAllBytes(f);
            if (!Text(d)) continue;
            string t = Latin1.GetString(d);
            if (!Guid.IsMatch(t) && !Time.IsMatch(t)) continue;
            // timeCreated lines are removed first, then each 32-hex match found in gmap is
            // swapped; other matches stay as they are.
            string u = Guid.Replace(Time.Replace(t, ""), m => gmap.ContainsKey(m.Value) ? gmap[m.Value] : m.Value);
            // Files that end up unchanged are not rewritten.
            if (u != t) File.WriteAllBytes(f, Latin1.GetBytes(u));
        }

        // 4. delete list
        foreach (string f in (ArrayList)meta["delete"])
            if (File.Exists(Path.Combine(proj, f))) File.Delete(Path.Combine(proj, f));

        // 5. patches
        var patches = (ArrayList)meta["patches"];
        foreach (string p in patches)
        {
            string path = Path.Combine(proj, p);
            byte[] d = File.ReadAllBytes(path);
            // The hash of the current bytes picks the variant, so one patch file can hold ops for
            // several starting contents.
            string cur = ShaOf(d);
            var delta = j.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(layerDir, "patches", p + ".json")));
            // pick the variant whose base matches the current file
            var variant = ((ArrayList)delta["variants"]).Cast<Dictionary<string, object>>().FirstOrDefault(v => (string)v["base"] == cur);
            if (variant == null) throw new Exception("base differs: " + p);
            List<byte[]> l = Lines(d);
            var ops = (ArrayList)variant["ops"];
            for (int o = ops.Count - 1; o >= 0; o--)
            {
                var op = (ArrayList)ops[o];
                int start = (int)op[0], end = (int)op[1];
                l.RemoveRange(start, end - start);
                // Replacement strings carry their own terminators; Encode turns them into bytes.
                l.InsertRange(start, ((ArrayList)op[2]).Cast<string>().Select(Encode));
            }
            byte[] r = l.SelectMany(x => x).ToArray();
            // If the result does not hash to the variant's target, Apply throws before this file
            // is written.
            if (ShaOf(r) != (string)variant["target"]) throw new Exception("patch result differs: " + p);
            File.WriteAllBytes(path, r);
        }

        // 6. new files, then binaries from the APK
        foreach (string f in (ArrayList)meta["files"])
        {
            string dst = Path.Combine(proj, f);
            // Creates any missing parent folders, and an existing file is overwritten.
            Directory.CreateDirectory(Path.GetDirectoryName(dst));
            File.Copy(Path.Combine(layerDir, "files", f), dst, true);
        }
        // Each key is a path in the unpacked APK and each value a project path. These copies
        // create no folders, so the target folder must already exist.
        foreach (var kv in (Dictionary<string, object>)meta["apk_copies"])
            File.Copy(Path.Combine(apkFiles, kv.Key), Path.Combine(proj, (string)kv.Value), true);

        log("   " + patches.Count + " patches, " + ((ArrayList)meta["files"]).Count + " files");
    }
}
