/*
 * Checks how Identify classifies a file, both through Setup.exe's --identify mode and by calling
 * Identify.Run directly. Test packages are zips whose entries hold short ASCII texts, and the
 * version string written into globalgamemanagers decides which answer is expected. The second test
 * swaps the private static markers table by reflection so it controls which known-release rules
 * exist, and restores the table in a finally block.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using Xunit;

public class IdentifyTests
{
    /// <summary>
    /// Takes entry names and contents in alternating pairs; an odd count makes entries[i + 1] run
    /// past the array and throw. Contents are encoded as ASCII, so each "\0" becomes a zero byte.
    /// </summary>
    static string Zip(string path, params string[] entries)
    {
        using (var z = ZipFile.Open(path, ZipArchiveMode.Create))
            for (int i = 0; i < entries.Length; i += 2)
                using (var s = z.CreateEntry(entries[i]).Open()) { var b = Encoding.ASCII.GetBytes(entries[i + 1]); s.Write(b, 0, b.Length); }
        return path;
    }

    [Fact]
    public void IdentifyModePrintsWhatTheFileIs()
    {
        string d = GameData.Temp(), setup = Path.Combine(GameData.Bin, "Setup.exe");
        string modded = Zip(Path.Combine(d, "m.apk"), "AndroidManifest.xml", "x", "assets/bin/Data/globalgamemanagers", "\0\0\0\0 2017.4.36f1\0");
        // Same layout as the modified package but with a 2018 version string, which is expected to
        // be reported as the second game.
        string second = Zip(Path.Combine(d, "g.apk"), "AndroidManifest.xml", "x", "assets/bin/Data/globalgamemanagers", "\0 2018.4.2f1\0");
        File.WriteAllText(Path.Combine(d, "plain.txt"), "not a zip");
        // an outer zip holding one .obb: the pack inside is what is identified
        string obb = Zip(Path.Combine(d, "main.obb"), "assets/bin/Data/level1", "2017.4.36f1");
        string outer = Path.Combine(d, "outer.zip");
        using (var z = ZipFile.Open(outer, ZipArchiveMode.Create)) z.CreateEntryFromFile(obb, "Android/obb/main.1.obb");

        Assert.Equal("✔ modified (quick install) (apk)", GameData.Run(setup, d, "--identify", modded).output.Trim());
        Assert.Equal("✖ this is Teen Titans GO Figure! (the 2nd game), not supported yet", GameData.Run(setup, d, "--identify", second).output.Trim());
        Assert.Equal("✖ file not recognized", GameData.Run(setup, d, "--identify", Path.Combine(d, "plain.txt")).output.Trim());
        Assert.Equal("✔ modified (quick install) (obb)", GameData.Run(setup, d, "--identify", outer).output.Trim());
    }

    [Fact]
    public void KnownReleasesMatchOnPresentEntriesWithTheirHashesAndAbsentOnes()
    {
        string d = GameData.Temp();
        // The package holds AndroidManifest.xml, a level0 whose content is abc and a version no
        // rule names; level1 and level9 are absent.
        string apk = Zip(Path.Combine(d, "r.apk"), "AndroidManifest.xml", "x", "assets/bin/Data/level0", "abc", "assets/bin/Data/globalgamemanagers", "2016.4.1f1");
        // The digest the matching rules require for level0; the wrong-hash rule uses sixty-four
        // zeros instead.
        string abc = "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad";
        var field = typeof(Identify).GetField("markers", BindingFlags.NonPublic | BindingFlags.Static);
        var old = field.GetValue(null);
        try
        {
            // Each release maps entry paths to a hex digest, or to null for an entry that must be
            // absent. Only 1.2.7 is expected to match: the first rule needs no entry present, the
            // second fails its digest, and the third needs AndroidManifest.xml absent while the
            // package has it.
            field.SetValue(null, new Dictionary<string, object> {
                { "nothing present", new Dictionary<string, object> { { "assets/bin/Data/level9", null } } },
                { "wrong hash", new Dictionary<string, object> { { "assets/bin/Data/level0", new string('0', 64) } } },
                { "must be absent", new Dictionary<string, object> { { "assets/bin/Data/level0", abc }, { "AndroidManifest.xml", null } } },
                { "1.2.7", new Dictionary<string, object> { { "assets/bin/Data/level0", abc }, { "assets/bin/Data/level1", null } } },
            });
            var p = Identify.Run(apk);
            Assert.Equal("1.2.7", p.Name);
            Assert.Equal("✔ 1.2.7 (apk)", Identify.Describe(p, "en"));
            // no known release and an unknown Unity version: an unknown modified file
            field.SetValue(null, new Dictionary<string, object>());
            Assert.Equal("modded", Identify.Run(apk).Error);
        }
        finally { field.SetValue(null, old); }
    }
}
