using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

/// <summary>
/// Error holds a key into Strings, such as "unknown" or "gofigure", not display text.
/// </summary>
class Package {
    public string Path, Kind, Name, Error;
    public bool HasScenes;     // the archive holds the game's scene files
    public bool Modded;        // built with the Unity version this installer uses
}

/*
 * Recognizes the file the user picked: the official APK or OBB, identified by comparing
 * its marker files with the known releases, or a build made with this installer's Unity version.
 */
static class Identify {
    const string Data = "assets/bin/Data/";

    /// <summary>
    /// Filled once and cached. Each value maps entry paths to a SHA-256 hex string, or to null
    /// where that release must not have the entry.
    /// </summary>
    static Dictionary<string, object> markers;
    static Dictionary<string, object> Markers() {
        if (markers == null) {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("markers.json")) {
                markers = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(new StreamReader(s).ReadToEnd());
            }
        }
        return markers;
    }

    static string Sha(ZipArchiveEntry e) {
        using (Stream s = e.Open()) using (SHA256 h = SHA256.Create()) {
            // Lowercase hex without dashes, which must match how markers.json stores hashes.
            return BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>If the dropped file is an outer archive with exactly one data pack inside,
    /// returns that pack, extracted to the temporary folder. Otherwise the file as is.</summary>
    public static string Unwrap(string path) {
        using (ZipArchive z = ZipFile.OpenRead(path)) {
            // A real APK or OBB is returned unchanged, so it is never unwrapped.
            if (z.GetEntry("AndroidManifest.xml") != null || z.GetEntry(Data + "level1") != null) return path;
            ZipArchiveEntry[] packs = z.Entries.Where(e => e.FullName.EndsWith(".obb", StringComparison.OrdinalIgnoreCase)).ToArray();
            if (packs.Length != 1) return path;
            string target = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "TheTeenyRecomp-" + packs[0].Name);
            // An earlier extraction is reused only when its size matches; otherwise it is
            // overwritten.
            if (!File.Exists(target) || new FileInfo(target).Length != packs[0].Length) packs[0].ExtractToFile(target, true);
            return target;
        }
    }

    public static Package Run(string path) {
        Package p = new Package { Path = path };
        try {
            using (ZipArchive z = ZipFile.OpenRead(Unwrap(path))) {
                bool apk = z.GetEntry("AndroidManifest.xml") != null;
                p.HasScenes = z.GetEntry(Data + "level1") != null;
                // An APK manifest takes precedence over the scene check.
                if (apk) p.Kind = "apk"; else if (p.HasScenes) p.Kind = "obb"; else { p.Error = "unknown"; return p; }

                foreach (KeyValuePair<string, object> kv in Markers()) {
                    Dictionary<string, object> m = (Dictionary<string, object>)kv.Value;
                    bool any = false, allHashes = true;
                    foreach (KeyValuePair<string, object> f in m) {
                        ZipArchiveEntry e = z.GetEntry(f.Key);
                        // A null hash means the entry must be absent.
                        if ((e == null) != (f.Value == null)) { allHashes = false; break; }   // must exist exactly where the release has it
                        if (e != null) { any = true; if (Sha(e) != (string)f.Value) { allHashes = false; break; } }
                    }
                    // any needs at least one present, matching entry, so an all-null marker set
                    // never matches. The first matching release wins.
                    if (any && allHashes) { p.Name = kv.Key; return p; }
                }

                // Not a known release: look at the Unity version it was built with.
                ZipArchiveEntry g = z.GetEntry(Data + "globalgamemanagers");
                // Falls back to level1 when globalgamemanagers is absent.
                string version = UnityVersion(g ?? z.GetEntry(Data + "level1"));
                if (version == "2017.4.36f1") {                       // built for exactly this installer
                    p.Modded = true;
                    p.Name = "modded";
                } else if (version != null && version.StartsWith("2018.")) {
                    p.Error = "gofigure";
                } else {
                    p.Error = g == null && p.Kind == "apk" ? "unknown" : "modded";
                }
            }
        } catch (Exception) { p.Error = "unknown"; }
        return p;
    }

    static string UnityVersion(ZipArchiveEntry e) {
        if (e == null) return null;
        byte[] head = new byte[256];
        // Read may return fewer bytes than asked, so it loops until 256 bytes are read or the
        // stream ends.
        using (Stream s = e.Open()) { int n = 0, r; while (n < head.Length && (r = s.Read(head, n, head.Length - n)) > 0) n += r; }
        // Looks for a Unity version string in the first bytes of the file.
        Match m = Regex.Match(Encoding.ASCII.GetString(head), @"20[0-9][0-9]\.[0-9]+\.[0-9]+[abfp][0-9]+");
        return m.Success ? m.Value : null;
    }

    public static string Describe(Package p, string lang) {
        Strings.Lang = lang;
        if (p.Modded) return "✔ " + Strings.Get("moddedok") + " (" + p.Kind + ")";
        if (p.Error != null) return "✖ " + Strings.Get(p.Error);
        return "✔ " + p.Name + " (" + p.Kind + ")";
    }
}
