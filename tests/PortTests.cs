/*
 * Runs the port example under mono against a temporary data folder and checks what it prints per
 * frame, the debug files it reads and writes, and the display settings it ends with. Every test
 * follows one shape: prepare the data folder, run with a frame count, a window size and options,
 * then match the output text. The helpers split environment entries from plain arguments and pick
 * the last frame report of a key, since many frames repeat the same keys.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>The port scripts run by the example, which does the engine's part on the engine stand-in.</summary>
public class PortTests
{
    static readonly string Example = Path.GetFullPath(Path.Combine(GameData.Bin, "..", "..", "..", "..", "examples", "PortExample", "bin", "Debug", "net48", "PortExample.exe"));

    /// <summary>Runs the example in data (also its working folder) with "NAME=value" environment entries before its arguments.</summary>
    static string Run(string data, params string[] args)
    {
        // Only the data folder is quoted; the other plain arguments are joined with spaces, so an
        // argument holding a space would be split in two.
        var psi = new ProcessStartInfo("mono", "\"" + Example + "\" \"" + data + "\" " + string.Join(" ", args.Where(a => !a.Contains("="))))
        { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = data };
        // The entry is split at every "=", so only the text between the first and second "="
        // becomes the value.
        foreach (string e in args.Where(a => a.Contains("="))) psi.EnvironmentVariables[e.Split('=')[0]] = e.Split('=')[1];
        using (var p = Process.Start(psi))
        {
            // Standard output is read to its end before waiting, so the child never blocks on a
            // full pipe while the test waits for it to exit.
            string o = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(60000));
            Assert.Equal(0, p.ExitCode);
            return o;
        }
    }

    /// <summary>
    /// Only frame reports that name the key are kept; Last throws when there are none.
    /// </summary>
    static string Last(string output, string key) => output.Split('\n').Last(l => l.Contains("] frame ") && l.Contains(" " + key + ": "));

    [Fact]
    public void DebugFlagFromArgumentOrFileShowsTheDebugToggles()
    {
        string d = GameData.Temp();
        string o = Run(d, "3", "1280x720");
        Assert.Contains("debug=False skipintro=False", o);
        Assert.Contains("DebugToggleBtn: hidden", o);
        Assert.DoesNotContain("[Port", o);
        // -portdebug shows the toggle, and PORT_HIDE_DEBUG_UI=1 hides it again even with that
        // flag.
        Assert.Contains("DebugToggleBtn: shown", Run(d, "3", "1280x720", "-portdebug"));
        Assert.Contains("DebugToggleBtn: hidden", Run(d, "3", "1280x720", "-portdebug", "PORT_HIDE_DEBUG_UI=1"));
        // Despite the leading space, upper case and newline, the file alone turns debug on, with
        // no -portdebug argument.
        File.WriteAllText(Path.Combine(d, "debug.txt"), " TRUE\n");
        o = Run(d, "3", "1280x720", "-skipintro");
        Assert.Contains("debug=True skipintro=True", o);
        Assert.Contains("DebugToggleBtn: shown", o);
    }

    [Fact]
    public void HeldKeysMoveTheFirstCharacterNormalised()
    {
        string d = GameData.Temp();
        string o = Run(d, "30", "1280x720", "--keys", "W,D");
        Assert.Contains("robin: moving", o);
        Assert.Contains("cursor=Confined", o);
        // Takes the first robin position reported; with W and D both held its x and y must be
        // equal.
        var m = Regex.Match(o, @"robin=\(([\d.]+), ([\d.]+),");
        Assert.Equal(m.Groups[1].Value, m.Groups[2].Value);
        // InvariantCulture reads the "." decimal point regardless of the machine's locale.
        Assert.InRange(double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), 0.6, 0.71);
        // opposite keys cancel out
        Assert.Contains("robin=(0.00, 0.00, 0.00)", Run(d, "30", "1280x720", "--keys", "A,D"));
    }

    [Fact]
    public void DebugRequestFilesGiveAShotATapAndFakeKeys()
    {
        string d = GameData.Temp();
        // Both request files are placed before the run; the test expects them consumed and removed
        // and the screenshot written.
        File.WriteAllText(Path.Combine(d, "portdebug-shot.req"), "");
        File.WriteAllLines(Path.Combine(d, "portdebug-input.req"), new[] { "tap 100 200", "jump", "keys -1 0", "keys 0 0" });
        string o = Run(d, "30", "1280x720", "--click", "TitleText", "-portdebug");
        Assert.Contains("[PortInput] TouchManager hooked, layers=0 inputs=PortTapInput@@PortInputLog", o);
        Assert.Contains("[PortInput] TouchScript began inputs=1 1 at (100.0, 200.0) hit=none", o);
        Assert.Contains("[PortInput] key (-1.0, 0.0) moved=True", o);
        Assert.Contains("[PortInput] mouse down (0.0, 150.0, 0.0)", o);
        Assert.Contains("robin=(-0.50, 0.00, 0.00)", o);
        Assert.True(File.Exists(Path.Combine(d, "portdebug-shot.png")));
        Assert.False(File.Exists(Path.Combine(d, "portdebug-shot.req")) || File.Exists(Path.Combine(d, "portdebug-input.req")));
    }

    [Fact]
    public void DebugDumpFollowsEachSceneLoadAndTheManualDump()
    {
        string d = GameData.Temp();
        // 130 frames pass the four-second point the dump waits for; the 110-frame run below stays
        // short of it.
        string o = Run(d, "130", "1280x720", "--click", "DebugToggleBtn", "-portdebug", "-lang", "FR");
        // Each automatic scene dump and the manual one from clicking DebugToggleBtn must print its
        // header and save a matching png.
        foreach (string scene in new[] { "InitTwo", "Lobby", "Lobby(manual)" })
        {
            Assert.Contains("[PortDebug] scene " + scene + " screen 1280x720", o);
            Assert.True(File.Exists(Path.Combine(d, "portdebug-" + scene + ".png")));
        }
        Assert.Contains("[PortDebug] camera MainCamera depth=0", o);
        Assert.Contains("[PortDebug] tk2d sprites=1 noCollection=0 noMesh=0 noMaterial=0", o);
        Assert.Contains("[PortDebug] hand Tutorial_Hands enabled=True type=MeshRenderer shader=tk2d/BlendVertexColor", o);
        Assert.Contains("[PortDebug] language=FR", o);
        Assert.Contains("[PortDebug]   tmp Label text='PORT_DISPLAY'", o);
        // nothing before four seconds of game time
        Assert.DoesNotContain("[PortDebug]", Run(d, "110", "1280x720", "-portdebug"));
    }

    [Fact]
    public void DisplaySettingsStepWrapAndApply()
    {
        string d = GameData.Temp();
        // One step right on the resolution takes 1280 x 720 to 1920 x 1080, and two steps left on
        // the rate take PORT_FPS_MONITOR to 60 FPS, as the next two lines expect.
        string o = Run(d, "8", "1280x720", "--click", "ChangeLanguageRightRes,ChangeLanguageLeftFps,ChangeLanguageLeftFps,ResetDataBtn");
        Assert.Contains("settings: PORT_LANDSCAPE | PORT_APPLY | PORT_WINDOWED | 1280 x 720 | PORT_FPS_MONITOR | PORT_BACK", o);
        Assert.Contains("settings: PORT_LANDSCAPE | PORT_APPLY | PORT_WINDOWED | 1920 x 1080 | 60 FPS | PORT_BACK", o);
        Assert.Contains("end screen 1920x1080 fullScreen=False PortFps=30 vSync=2 target=-1", o);
        // the orientation arrow lists the portrait presets that fit the monitor; PORT_FPS overrides the saved rate
        o = Run(d, "170", "1280x720", "--click", "ChangeLanguageRight,ChangeLanguageRightFps,ResetDataBtn", "PORT_FPS=45", "PORT_FPSLOG=1");
        Assert.Contains("settings: PORT_PORTRAIT | PORT_APPLY | PORT_WINDOWED | 540 x 960 | 30 FPS | PORT_BACK", o);
        Assert.Contains("end screen 540x960 fullScreen=False PortFps=30 vSync=0 target=45", o);
        Assert.Contains("[PortFps] 30.0 fps (setting 30, vSync 0, target 45, monitor 60 Hz, scene Lobby)", o);
    }

    [Fact]
    public void TurnedWindowReanchorsAndAFlipReloadsTheScene()
    {
        string d = GameData.Temp();
        // The window turns from landscape to portrait at frame 30, and Lobby is expected to load
        // again within frames 30 to 39.
        string o = Run(d, "60", "1280x720", "--turn", "720x1280");
        Assert.Contains("frame 30 window turned to 720x1280", o);
        Assert.Matches(@"frame 3\d scene Lobby loaded", o);
        Assert.Contains("settings: PORT_PORTRAIT | PORT_APPLY | PORT_WINDOWED | 540 x 960", Last(o, "settings"));
        Assert.Contains("anchor: offset=(0.0, 0.0) at (0.0, 1280.0, 0.0)", Last(o, "anchor"));
        // same orientation: re-anchored, no reload
        o = Run(d, "60", "1280x720", "--turn", "1920x1080");
        Assert.Single(Regex.Matches(o, "scene Lobby loaded"));
        // The anchor follows the new window height: 1080 here, 1280 after the portrait turn above.
        Assert.Contains("at (0.0, 1080.0, 0.0)", Last(o, "anchor"));
    }

    [Fact]
    public void CaptionsShowEachLineInItsTimeForTheOrientation()
    {
        string d = GameData.Temp();
        // Collects each caption as text@time, with the landscape size, width and y fixed by the
        // pattern; an empty text is a cleared caption.
        var shown = Regex.Matches(Run(d, "100", "1280x720"), @"t=([\d.]+) caption: '(\w*)' size=8 width=20 y=-8").Cast<Match>()
            .Select(m => m.Groups[2].Value + "@" + m.Groups[1].Value).ToArray();
        Assert.Equal(new[] { "@0.07", "INTRO_1@0.53", "@1.57", "INTRO_2@2.07", "@3.07" }, shown);
        Assert.Contains("caption: '' size=7 width=8.5 y=-6.5", Run(d, "3", "720x1280"));
    }

    [Fact]
    public void AnchorGetsTheOffsetOnListedScreenHeightsOnly()
    {
        string d = GameData.Temp();
        // Only the listed 2436 height gets the -44 offset, so the anchor sits at 2436 - 44 = 2392;
        // the unlisted 2000 height keeps 0.
        Assert.Contains("anchor: offset=(0.0, -44.0) at (0.0, 2392.0, 0.0)", Run(d, "3", "1125x2436"));
        Assert.Contains("anchor: offset=(0.0, 0.0) at (0.0, 2000.0, 0.0)", Run(d, "3", "1125x2000"));
    }
}
