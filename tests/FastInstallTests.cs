/*
 * Drives a copied Setup.exe through its command-line quick install and checks the files it writes.
 * A first run installs into a new folder with a language and the DXT option. A second run over the
 * same folder must update it in place, a third reads the package from inside a zip, and a last run
 * without shell.zip must fail. All runs share one temporary home, so the update checks depend on
 * the first install having run.
 */
using System.IO;
using System.IO.Compression;
using Xunit;

public class FastInstallTests
{
    [Fact]
    public void FastInstallThenUpdateInPlace()
    {
        string setup = GameData.SetupCopy(shell: true), home = GameData.Temp();
        string apk = GameData.Apk(Path.Combine(home, "game.apk")), dir = Path.Combine(home, "Teeny Titans");
        // The "-" fills the argument slot after the package; the trailing "EN" and "dxt" set the
        // game language and the texture choice that step 2 reports.
        var r = GameData.Run(setup, home, "--fast-install", apk, "-", dir, "EN", "dxt");
        Assert.Equal(0, r.code);
        Assert.Contains("1/3 ", r.output); Assert.Contains("2/3 converter / convert (DXT)", r.output); Assert.Contains("3/3 ", r.output);
        Assert.Contains("OK -> " + Path.Combine(dir, "TeenyTitans.exe"), r.output);
        string data = Path.Combine(dir, "TeenyTitans_Data");
        Assert.Equal("player exe", File.ReadAllText(Path.Combine(dir, "TeenyTitans.exe")));
        Assert.True(File.Exists(Path.Combine(dir, "UnityPlayer.dll")));
        Assert.True(File.Exists(Path.Combine(data, "globalgamemanagers")));
        Assert.True(File.Exists(Path.Combine(data, "Managed", "Assembly-CSharp.dll")));
        Assert.Equal("gfx-enable-gfx-jobs=\n", File.ReadAllText(Path.Combine(data, "boot.config")));
        Assert.Equal("android config", File.ReadAllText(Path.Combine(data, "Mono", "etc", "mono", "config")));
        Assert.Equal("video", File.ReadAllText(Path.Combine(data, "StreamingAssets", "Videos", "intro.mp4")));
        // Only the first eight bytes of icon.ico are compared against a fixed sequence, so the
        // rest of the icon may vary.
        Assert.Equal(new byte[] { 0, 0, 1, 0, 1, 0, 1, 1 }, System.Linq.Enumerable.Take(File.ReadAllBytes(Path.Combine(data, "icon.ico")), 8));
        Assert.Equal("false\n", File.ReadAllText(Path.Combine(data, "debug.txt")));
        Assert.Equal("1.1.0", File.ReadAllText(Path.Combine(data, "theteenyrecomp-version.txt")));
        Assert.Equal("EN", File.ReadAllText(Path.Combine(data, "lang.txt")));

        // again on the same folder: built beside it, then swapped in; the user's own file stays, lang.txt goes
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "mine");
        // No language argument is given this time, which is why the lang.txt from the first run is
        // expected to be gone afterwards.
        r = GameData.Run(setup, home, "--fast-install", apk, "-", dir);
        Assert.Equal(0, r.code);
        Assert.Contains("updating the game in " + dir, r.output);
        Assert.Equal("mine", File.ReadAllText(Path.Combine(dir, "notes.txt")));
        Assert.False(File.Exists(Path.Combine(data, "lang.txt")));
        Assert.True(File.Exists(Path.Combine(data, "globalgamemanagers")));
        Assert.False(Directory.Exists(dir + ".update"));

        // a bundle that wraps the APK as its one .obb: the cutscenes and the icon come from the unwrapped APK
        string bundle = Path.Combine(home, "game.zip"), other = Path.Combine(home, "wrapped");
        // CreateEntryFromFile stores the whole APK as the zip's only entry, under Android/obb.
        using (var z = ZipFile.Open(bundle, ZipArchiveMode.Create)) z.CreateEntryFromFile(apk, "Android/obb/game.obb");
        Assert.Equal(0, GameData.Run(setup, home, "--fast-install", bundle, "-", other).code);
        Assert.Equal("video", File.ReadAllText(Path.Combine(other, "TeenyTitans_Data", "StreamingAssets", "Videos", "intro.mp4")));
        Assert.True(File.Exists(Path.Combine(other, "TeenyTitans_Data", "icon.ico")));

        // without shell.zip beside Setup.exe
        r = GameData.Run(GameData.SetupCopy(shell: false), home, "--fast-install", apk, "-", Path.Combine(home, "other"));
        // Only the missing shell.zip sets this setup apart from the first run's, so the failure
        // and the bilingual message come from that check.
        Assert.NotEqual(0, r.code);
        Assert.Contains("shell.zip não está ao lado do Setup.exe / is not next to Setup.exe", r.output);
    }
}
