/*
 * Builds a small Unity-style project, a layer folder and an unpacked APK folder, runs Setup.exe
 * --apply on them, and checks every kind of change the layer lists. Those changes are a rename, a
 * meta guid swap that also updates references, a deletion, a hashed text patch, an added file and
 * a file copied from the APK. A second apply on the same project must refuse the patch, because
 * the file no longer matches the patch's base hash.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public class LayerTests
{
    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 bytes, the form the patch file uses for its base and
    /// target hashes.
    /// </summary>
    static string Sha(string s)
    {
        using (var h = SHA256.Create()) return string.Concat(h.ComputeHash(Encoding.UTF8.GetBytes(s)).Select(b => b.ToString("x2")));
    }
    static void Write(string root, string rel, string text)
    {
        string p = Path.Combine(root, rel);
        // Missing parent folders are created first so nested relative paths can be written in one
        // call.
        Directory.CreateDirectory(Path.GetDirectoryName(p));
        File.WriteAllText(p, text);
    }

    [Fact]
    public void ApplyModeRunsEveryStepOfTheLayer()
    {
        string d = GameData.Temp(), proj = Path.Combine(d, "proj"), layer = Path.Combine(d, "layer"), apk = Path.Combine(d, "apk");
        string oldGuid = new string('a', 32), newGuid = new string('b', 32);
        Write(proj, "Assets/Scripts/A.cs", "class A {\nint x;\n}\n");
        // The expected meta keeps only the first two lines with the new guid, so the timeCreated
        // line is dropped by the apply.
        Write(proj, "Assets/Scripts/A.cs.meta", "fileFormatVersion: 2\nguid: " + oldGuid + "\ntimeCreated: 1500000000\n");
        Write(proj, "Assets/Scene.unity", "m_Script: {fileID: 11500000, guid: " + oldGuid + ", type: 3}\n");
        Write(proj, "Assets/Resources/languages/Old.txt", "words");
        Write(proj, "Assets/Junk.txt", "junk");
        Write(proj, "Assets/Plugins/libgame.so", "old");
        Write(proj, "ProjectSettings/ProjectSettings.asset", "productName: x\n");
        Write(apk, "lib/armeabi-v7a/libgame.so", "native");
        Write(layer, "guidmap.tsv", "Assets/Scripts/A.cs\t" + newGuid + "\n");
        Write(layer, "files/Assets/Port/PortFlags.cs", "// port");
        string before = "class A {\nint x;\n}\n", after = "class A {\nint y;\nint z;\n}\n";
        // Going from before to after replaces only the second line, int x;, with the two new
        // lines; the op carries this as 1, 2 and the list of new lines.
        Write(layer, "patches/Assets/Scripts/A.cs.json", "{\"variants\": [{\"base\": \"" + Sha(before) + "\", \"target\": \"" + Sha(after) + "\", \"ops\": [[1, 2, [\"int y;\\n\", \"int z;\\n\"]]]}]}");
        // renames maps Old to New, which the test expects to act on the file name under
        // Resources/languages; apk_copies maps an APK path to a project path and overwrites the
        // plugin already there.
        Write(layer, "layer.json", "{\"renames\": {\"Old\": \"New\"}, \"delete\": [\"Assets/Junk.txt\"], \"patches\": [\"Assets/Scripts/A.cs\"],"
            + " \"files\": [\"Assets/Port/PortFlags.cs\"], \"apk_copies\": {\"lib/armeabi-v7a/libgame.so\": \"Assets/Plugins/libgame.so\"}}");
        string setup = Path.Combine(GameData.Bin, "Setup.exe");

        var r = GameData.Run(setup, d, "--apply", proj, layer, apk);
        // The apply prints nothing but this summary of one patch and one file.
        Assert.Equal("   1 patches, 1 files", r.output.TrimEnd());
        Assert.True(File.Exists(Path.Combine(proj, "Assets/Resources/languages/New.txt")));
        Assert.False(File.Exists(Path.Combine(proj, "Assets/Resources/languages/Old.txt")));
        Assert.Equal("fileFormatVersion: 2\nguid: " + newGuid + "\n", File.ReadAllText(Path.Combine(proj, "Assets/Scripts/A.cs.meta")));
        Assert.Contains(newGuid, File.ReadAllText(Path.Combine(proj, "Assets/Scene.unity")));
        Assert.False(File.Exists(Path.Combine(proj, "Assets/Junk.txt")));
        Assert.Equal(after, File.ReadAllText(Path.Combine(proj, "Assets/Scripts/A.cs")));
        Assert.Equal("// port", File.ReadAllText(Path.Combine(proj, "Assets/Port/PortFlags.cs")));
        Assert.Equal("native", File.ReadAllText(Path.Combine(proj, "Assets/Plugins/libgame.so")));

        // the patched file no longer has the base the patch was made for
        r = GameData.Run(setup, d, "--apply", proj, layer, apk);
        Assert.NotEqual(0, r.code);
        Assert.Contains("base differs: Assets/Scripts/A.cs", r.output);
    }
}
