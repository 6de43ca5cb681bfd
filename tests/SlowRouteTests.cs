/*
 * Covers the route that needs a Unity editor, using the Unity.exe in the test output folder and
 * expecting its licence error each time. The command-line install must stop there after step 1,
 * and its argument checks must fail before any step starts. The private Pipeline.Import, reached
 * by reflection, must unpack the APK, run AssetRipper, start the editor import and then stop the
 * ripper.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

public class SlowRouteTests
{
    static string Unity => Path.Combine(GameData.Bin, "Unity.exe");

    [Fact]
    public void InstallStopsAtTheUnityLicenceCheck()
    {
        string setup = GameData.SetupCopy(shell: false), home = GameData.Temp();
        string apk = GameData.Apk(Path.Combine(home, "game.apk")), dir = Path.Combine(home, "game");
        // A layer folder with an empty layer.json beside the copied Setup.exe satisfies the layer
        // check; the last run removes it to show that check fails before step 1/6.
        Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(setup), "layer"));
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(setup), "layer", "layer.json"), "{}");

        var r = GameData.Run(setup, home, "--install", apk, "-", dir, Unity, "EN");
        Assert.NotEqual(0, r.code);
        Assert.StartsWith("1/6 Unity 2017.4.36f1\n! Unity opened a window", r.output);
        Assert.Contains("Unity license not activated", r.output);

        // Setup.exe itself, given as the editor, is rejected as not being the required Unity
        // version.
        r = GameData.Run(setup, home, "--install", apk, "-", dir, setup);
        Assert.Contains("Unity 2017.4.36f1 not found / não encontrada: " + setup, r.output);

        Directory.Delete(Path.Combine(Path.GetDirectoryName(setup), "layer"), true);
        r = GameData.Run(setup, home, "--install", apk, "-", dir, Unity);
        Assert.Contains("layer.zip não está ao lado do Setup.exe / is not next to Setup.exe", r.output);
        Assert.DoesNotContain("1/6", r.output);
    }

    [Fact]
    public void ImportUnzipsRipsAndRunsTheEditorUntilItsLicenceError()
    {
        string work = GameData.Temp(), files = Path.Combine(work, "apk"), proj = Path.Combine(work, "p", "ExportedProject");
        string apk = GameData.Apk(Path.Combine(work, "game.apk"));
        Directory.CreateDirectory(Path.Combine(work, "AssetRipper"));
        File.Copy(Path.Combine(GameData.Bin, "AssetRipper.GUI.Free.exe"), Path.Combine(work, "AssetRipper", "AssetRipper.GUI.Free.exe"));
        var log = new System.Collections.Generic.List<string>();
        // Import is private and static, so the NonPublic and Static flags find it; an exception
        // inside it arrives wrapped in TargetInvocationException, hence the InnerException check.
        var import = typeof(Pipeline).GetMethod("Import", BindingFlags.NonPublic | BindingFlags.Static);

        var e = Assert.Throws<TargetInvocationException>(() => import.Invoke(null,
            new object[] { apk, null, Unity, work, files, proj, (Action<string>)log.Add, (Action<int>)(v => { }) }));
        Assert.StartsWith("Unity license: open Unity Hub once", e.InnerException.Message);
        Assert.Equal(new[] { "2/6 extrair o APK / extract the APK", "3/6 AssetRipper", "   export...", "4/6 Unity 2017.4.36f1: importar / import" }, log);
        // only assets/, lib/ and the launcher icon are unpacked, and the ripper's export is the project
        Assert.True(File.Exists(Path.Combine(files, "assets", "bin", "Data", "level1")));
        Assert.False(File.Exists(Path.Combine(files, "AndroidManifest.xml")));
        Assert.True(File.Exists(Path.Combine(proj, "Assets", "assets", "Videos", "intro.mp4")));
        Assert.Contains("projectPath " + proj, File.ReadAllText(Path.Combine(work, "unity-import.log")));
        // the ripper was stopped: its port no longer answers
        int port = int.Parse(Regex.Match(File.ReadAllText(Path.Combine(work, "assetripper.log")), @"port (\d+)").Groups[1].Value);
        // Half a second lets the ripper's process close before connecting; a refused connection
        // throws SocketException.
        System.Threading.Thread.Sleep(500);
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));
    }
}
