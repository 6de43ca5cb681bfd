/*
 * Drives SetupForm in-process on a display, using reflection on its private fields and methods to
 * fill text boxes, click buttons and read labels. The message loop is pumped while the install
 * runs on its worker thread. Route decides whether shell.zip sits beside the test's Setup, which
 * selects the quick or slow route, and removes it afterwards. The tests walk every page, trigger
 * failed installs, refill the form from an installed game, check the slow route's rules and save a
 * screenshot of each page.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

/// <summary>The wizard driven through its own controls under Xvfb.</summary>
public class WizardTests
{
    /// <summary>
    /// Looks up a private instance field on SetupForm by name; a wrong name yields a null FieldInfo
    /// and so a NullReferenceException, and a wrong T an InvalidCastException.
    /// </summary>
    static T Get<T>(object o, string name) => (T)typeof(SetupForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    /// <summary>
    /// Exceptions thrown by the invoked private method arrive wrapped in TargetInvocationException.
    /// </summary>
    static void Call(object o, string name, params object[] args) => typeof(SetupForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);
    static int Page(SetupForm f) => Get<int>(f, "page");
    /// <summary>
    /// Returns only the controls placed directly on that page's panel, not those nested inside
    /// them.
    /// </summary>
    static Control[] On(SetupForm f, int page) => Get<Panel[]>(f, "pages")[page].Controls.Cast<Control>().ToArray();

    static void Pump(Func<bool> until, int seconds = 120)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        // DoEvents lets queued form work, including updates from the install worker, run between
        // checks; the assertion fails the test once the deadline passes.
        while (!until()) { Assert.True(DateTime.Now < end, "timed out"); Application.DoEvents(); System.Threading.Thread.Sleep(20); }
    }

    /// <summary>Runs body with shell.zip beside the test's Setup (the quick route) or without it.</summary>
    static void Route(bool fast, Action body)
    {
        string shell = Path.Combine(GameData.Bin, "shell.zip");
        if (fast) GameData.ShellZip(shell); else File.Delete(shell);
        // The finally deletes shell.zip even when body fails, so no later test inherits the quick
        // route.
        try { body(); } finally { File.Delete(shell); }
    }

    static SetupForm Open(string lang)
    {
        // Strings.Lang is set before the form is built so its texts come out in that language;
        // Show and one DoEvents let the form finish showing before the test touches it.
        Strings.Lang = lang;
        var f = new SetupForm();
        f.Show();
        Application.DoEvents();
        return f;
    }

    [Fact]
    public void QuickRouteWizardInstallsFromEveryPage() => Route(true, () =>
    {
        string d = GameData.Temp(), apk = GameData.Apk(Path.Combine(d, "game.apk")), dir = Path.Combine(d, "Teeny Titans");
        var f = Open("en");
        var next = Get<Button>(f, "next");
        // The update button shows on the quick route; the slow-route test expects it hidden.
        Assert.True(Get<Button>(f, "updBtn").Visible);
        // page 0: a language button rebuilds every page
        On(f, 0).OfType<RadioButton>().First(r => r.Text == "Português (Brasil)").Checked = true;
        Assert.Equal("Bem-vindo!", Get<Label>(f, "heading").Text);
        Assert.Equal("Avançar  ›", next.Text);
        Assert.Contains(On(f, 3), c => c is Label && c.Text == "Em qual idioma o jogo deve abrir?");
        On(f, 0).OfType<RadioButton>().First(r => r.Text == "English").Checked = true;
        next.PerformClick();
        // page 1: Next waits for files that pass
        Assert.Equal(1, Page(f));
        Assert.False(next.Enabled);
        Get<TextBox>(f, "apk").Text = apk;
        // Setting the path is enough for the status label to change at once, with no other event
        // raised by the test.
        Assert.Equal("APK: ✔ modified (quick install) (apk)", Get<Label>(f, "status").Text);
        Assert.True(next.Enabled);
        next.PerformClick();
        // page 2: the agreement
        Assert.False(next.Enabled);
        Get<CheckBox>(f, "agree").Checked = true;
        Assert.True(next.Enabled);
        next.PerformClick();
        // page 3: the game language
        var langs = On(f, 3).OfType<ComboBox>().Single();
        Assert.Equal(10, langs.Items.Count);
        Assert.Equal("English", langs.SelectedItem);
        // Index 3 of the list ends up written to lang.txt as ES once the install finishes.
        langs.SelectedIndex = 3;
        next.PerformClick();
        // page 4: an installed game in the folder turns Next into Update
        Assert.True(Get<CheckBox>(f, "dxt").Visible);
        Directory.CreateDirectory(Path.Combine(d, "old", "TeenyTitans_Data"));
        File.WriteAllText(Path.Combine(d, "old", "TeenyTitans.exe"), "");
        Get<TextBox>(f, "dir").Text = Path.Combine(d, "old");
        Assert.Equal("Update", next.Text);
        // The old folder has no version file, and the note still names 1.0.0 as the installed
        // version beside 1.1.0.
        Assert.Equal(string.Format(Strings.Get("upd"), "1.0.0", "1.1.0"), Get<Label>(f, "updNote").Text);
        Get<TextBox>(f, "dir").Text = dir;
        Assert.Equal("Install", next.Text);
        Assert.False(Get<Label>(f, "updNote").Visible);
        // page 5: the install runs on its worker thread and the wizard reaches page 6
        next.PerformClick();
        Pump(() => Page(f) == 6);
        Assert.Equal("3/3  Copying the game to the folder", Get<Label>(f, "stepNow").Text);
        Assert.Contains("OK -> " + Path.Combine(dir, "TeenyTitans.exe"), Get<TextBox>(f, "log").Text);
        Assert.Equal("ES", File.ReadAllText(Path.Combine(dir, "TeenyTitans_Data", "lang.txt")));
        string[] log = File.ReadAllLines(Path.Combine(dir, "setup-log.txt"));
        Assert.Equal("APK: " + apk + " -> modded", log[0]);
        // page 6: Close with the shortcut box ticked; Mono has no WScript.Shell, and the code's own catch logs it
        On(f, 6).OfType<Button>().Single(b => b.Text == "Close").PerformClick();
        Pump(() => File.ReadAllText(Path.Combine(dir, "setup-log.txt")).Contains("shortcut: "));
        Assert.True(f.IsDisposed);
    });

    [Fact]
    public void FailedInstallShowsTheRedNoteAndNextCloses() => Route(true, () =>
    {
        string d = GameData.Temp(), dir = Path.Combine(d, "game");
        var f = Open("en");
        // The streamedTexture option builds a package that the install is expected to fail on.
        Get<TextBox>(f, "apk").Text = GameData.Apk(Path.Combine(d, "streamed.apk"), streamedTexture: true);
        Get<TextBox>(f, "dir").Text = dir;
        // Go with 5 jumps straight to the install page without walking the earlier pages.
        Call(f, "Go", 5);
        Pump(() => Get<bool>(f, "failed"));
        // One more DoEvents handles work still queued for the form before its labels are read.
        Application.DoEvents();
        var fail = Get<Label>(f, "failText");
        Assert.True(fail.Visible);
        Assert.Equal(Color.Firebrick, fail.ForeColor);
        Assert.Equal(Strings.Get("fail"), fail.Text);
        Assert.Contains("ERRO / ERROR: ", File.ReadAllText(Path.Combine(dir, "setup-log.txt")));
        var next = Get<Button>(f, "next");
        Assert.True(next.Visible);
        Assert.Equal("Close", next.Text);
        next.PerformClick();
        Assert.True(f.IsDisposed);

        // a folder that can't be made is reported the same way, not thrown from the click
        f = Open("en");
        Get<TextBox>(f, "apk").Text = GameData.Apk(Path.Combine(d, "game.apk"));
        // The path lies under the game.apk file, so its folder can't be created.
        Get<TextBox>(f, "dir").Text = Path.Combine(d, "game.apk", "game");
        Call(f, "Go", 5);
        Pump(() => Get<bool>(f, "failed"));
        f.Close();
    });

    [Fact]
    public void UpdateButtonRefillsTheFilesAndLanguageFromTheInstalledGame() => Route(true, () =>
    {
        string d = GameData.Temp(), apk = GameData.Apk(Path.Combine(d, "game.apk")), dir = Path.Combine(d, "installed");
        Directory.CreateDirectory(Path.Combine(dir, "TeenyTitans_Data"));
        File.WriteAllText(Path.Combine(dir, "TeenyTitans.exe"), "");
        File.WriteAllText(Path.Combine(dir, "TeenyTitans_Data", "theteenyrecomp-version.txt"), "1.0.9");
        File.WriteAllText(Path.Combine(dir, "TeenyTitans_Data", "lang.txt"), "FR");
        File.WriteAllLines(Path.Combine(dir, "setup-log.txt"), new[] { "APK: " + apk + " -> modded", "OBB:  -> -", "lang: FR" });
        var f = Open("en");
        Get<TextBox>(f, "dir").Text = dir;
        // the folder dialog (opened on dir) and the question need a person: the test answers them as one would
        var answer = new Timer { Interval = 200 };
        answer.Tick += (s, e) =>
        {
            foreach (Form open in Application.OpenForms.Cast<Form>().Where(o => o != f).ToArray())
            {
                // Buttons are searched among each form's own controls and their direct children
                // only; "&Yes" covers a button text that carries its access-key marker.
                var buttons = open.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(c.Controls.Cast<Control>())).OfType<Button>().ToArray();
                var yes = buttons.FirstOrDefault(b => b.Text == "Yes" || b.Text == "&Yes");
                if (yes != null) yes.PerformClick();
                else buttons.FirstOrDefault(b => b.Text == "OK")?.PerformClick();
            }
        };
        answer.Start();
        Get<Button>(f, "updBtn").PerformClick();
        answer.Stop();
        Assert.Equal(4, Page(f));
        Assert.Equal(apk, Get<TextBox>(f, "apk").Text);
        // FR from the installed game becomes index 4, shown as Français in the page 3 list.
        Assert.Equal(4, Get<int>(f, "gameLang"));
        Assert.Equal("Français", On(f, 3).OfType<ComboBox>().Single().SelectedItem);
        Assert.True(Get<CheckBox>(f, "agree").Checked);
        Assert.Equal("Update", Get<Button>(f, "next").Text);
        f.Close();
    });

    [Fact]
    public void SlowRouteNeedsTheRightUnityAndRejectsModifiedFiles() => Route(false, () =>
    {
        string d = GameData.Temp();
        var f = Open("en");
        Get<TextBox>(f, "apk").Text = GameData.Apk(Path.Combine(d, "game.apk"));
        Call(f, "Go", 1);
        // The package GameData.Apk builds is identified as modified, which the slow route refuses.
        Assert.Contains("✖ modified file: works only with the quick install", Get<Label>(f, "status").Text);
        Assert.False(Get<Button>(f, "next").Enabled);
        // an APK without the scenes needs its OBB
        string bare = Path.Combine(d, "bare.apk");
        using (var z = System.IO.Compression.ZipFile.Open(bare, System.IO.Compression.ZipArchiveMode.Create)) {
            z.CreateEntry("AndroidManifest.xml");
            // The version string alone, with no scene entries, is what leads to the missing OBB
            // message below.
            using (var w = new StreamWriter(z.CreateEntry("assets/bin/Data/globalgamemanagers").Open())) w.Write("\0\0\0\0 2017.4.36f1\0");
        }
        Get<TextBox>(f, "apk").Text = bare;
        Assert.Contains("✖ the OBB is missing", Get<Label>(f, "status").Text);
        Call(f, "Go", 4);
        Assert.False(Get<Button>(f, "updBtn").Visible);
        Get<CheckBox>(f, "hasUnity").Checked = true;
        var exe = Get<TextBox>(f, "unityExe");
        var state = Get<Label>(f, "unityState");
        // Setup.exe is rejected for not being the required Unity version, and Next stays disabled
        // until an accepted path is entered.
        exe.Text = Path.Combine(GameData.Bin, "Setup.exe");
        Assert.Equal("✖ This is not the Unity.exe of version 2017.4.36f1", state.Text);
        Assert.False(Get<Button>(f, "next").Enabled);
        exe.Text = Path.Combine(GameData.Bin, "Unity.exe");
        Assert.Equal("✔ Unity 2017.4.36f1 found", state.Text);
        Assert.True(Get<Button>(f, "next").Enabled);
        // another setup language rebuilds the pages and keeps the entry
        On(f, 0).OfType<RadioButton>().First(r => r.Text == "Español").Checked = true;
        Assert.True(Get<CheckBox>(f, "hasUnity").Checked);
        Assert.Equal(Path.Combine(GameData.Bin, "Unity.exe"), exe.Text);
        f.Close();
    });

    [Fact]
    public void ShotsModeSavesEveryPage()
    {
        string d = GameData.Temp();
        var r = GameData.Run(Path.Combine(GameData.Bin, "Setup.exe"), d, "--shots", d, "es");
        Assert.Equal(0, r.code);
        // Pages 0 to 6 each leave a screenshot named with the language, expected wider than 700
        // pixels; the using releases each file after reading.
        for (int p = 0; p < 7; p++)
            using (var png = Image.FromFile(Path.Combine(d, "setup-es-" + p + ".png"))) Assert.True(png.Width > 700);
    }
}
