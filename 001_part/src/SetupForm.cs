/*
 * Runs a seven-page setup wizard: interface language, APK and OBB files, agreement, game language,
 * install folder (plus Unity on the slow route), progress, and done. Go switches pages and sets
 * the shared buttons. Entering page 5 starts Install, which runs the fast or slow Pipeline on a
 * background thread and reports back through Log and BeginInvoke. Build recreates every localized
 * control when the interface language changes. The fields persist across rebuilds, so typed paths
 * and choices survive. An existing desktop shortcut or install log is used to prefill the folder
 * and files for updates.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

// A small installer wizard: checks the APK and OBB, finds Unity when it is needed,
// runs the conversion and offers a desktop shortcut.
class SetupForm : Form
{
    /// <summary>
    /// Index-aligned with LangNames and with the game-language combo's items. Slot 0 is null, which
    /// Install passes on as "system language"; Build fills LangNames[0] with its localized label.
    /// </summary>
    static readonly string[] LangCodes = { null, "EN", "PT", "ES", "FR", "IT", "JA", "KO", "RU", "TR" };
    static readonly string[] LangNames = { null, "English", "Português (Brasil)", "Español",
        "Français", "Italiano", "日本語", "한국어", "Русский", "Türkçe" };

    /// <summary>
    /// Width of each page panel and of most full-width controls placed on them.
    /// </summary>
    const int W = 704;
    /// <summary>
    /// Page indexes: 0 language, 1 files, 2 agreement, 3 game language, 4 folder, 5 progress, 6
    /// done.
    /// </summary>
    readonly Panel[] pages = new Panel[7];
    readonly Button next = new Button(), back = new Button();
    readonly TextBox apk = new TextBox(), obb = new TextBox(), dir = new TextBox(), log = new TextBox();
    readonly TextBox unityExe = new TextBox();
    readonly CheckBox hasUnity = new CheckBox();
    readonly Label unityState = new Label();
    readonly Label heading = new Label(), stepNo = new Label(), status = new Label(),
        stepNow = new Label(), failText = new Label();
    readonly Label updNote = new Label { ForeColor = Color.Navy };
    readonly Button updBtn = new Button();
    readonly CheckBox agree = new CheckBox(), shortcut = new CheckBox { Checked = true },
        dxt = new CheckBox { Checked = true };
    /// <summary>
    /// Decided once, at construction: when the shell pack exists, the fast route is used, Unity is
    /// never asked for, and the update button and note are available.
    /// </summary>
    readonly bool fast = Pipeline.ShellPack() != null;
    readonly ProgressBar bar = new ProgressBar();
    readonly Font body = new Font("Segoe UI", 10.5f), bold = new Font("Segoe UI", 10.5f, FontStyle.Bold);
    /// <summary>
    /// gameLang stays -1 until the first Build picks a default from the interface language.
    /// </summary>
    int page, gameLang = -1;
    /// <summary>
    /// Set only by Install's error handler. It turns Next into a Close button and stops Go(5) from
    /// starting another run.
    /// </summary>
    bool failed;
    /// <summary>
    /// The install folder, read from the dir box on the UI thread when the installation starts, so
    /// that Log can write there from the worker thread.
    /// </summary>
    string installDir;
    /// <summary>
    /// Guards BuildUnity so the detected Unity path is applied on the first build only.
    /// </summary>
    bool unityPreset;
    Package apkPkg, obbPkg;

    /// <summary>
    /// Reads the target of an existing "Teeny Titans.lnk" on the desktop through the WScript.Shell
    /// COM object. It returns that folder only if Pipeline.IsInstalled accepts it; a missing
    /// shortcut or any exception gives null.
    /// </summary>
    static string InstalledDir()
    {
        try
        {
            string lnk = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Teeny Titans.lnk");
            if (!File.Exists(lnk)) return null;
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object s = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null,
                Activator.CreateInstance(t), new object[] { lnk });
            string w = (string)s.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, s, null);
            string d = Path.GetDirectoryName(w);
            return Pipeline.IsInstalled(d) ? d : null;
        }
        catch (Exception) { return null; }
    }

    public SetupForm()
    {
        Font = body;
        ClientSize = new Size(760, 568);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // A fixed background colour, independent of the system theme.
        BackColor = Color.FromArgb(246, 246, 248);
        Icon ico = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Icon = ico;

        // Header
        Panel head = new Panel { Bounds = new Rectangle(0, 0, 760, 80), BackColor = Color.White };
        head.Controls.Add(new PictureBox
        {
            Image = new Icon(ico, 48, 48).ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom,
            Bounds = new Rectangle(22, 16, 48, 48)
        });
        heading.Font = new Font("Segoe UI", 17f, FontStyle.Bold);
        heading.ForeColor = Color.FromArgb(70, 30, 120);
        heading.Bounds = new Rectangle(84, 10, 518, 38);
        stepNo.ForeColor = Color.DimGray;
        stepNo.Bounds = new Rectangle(86, 48, 400, 24);
        head.Controls.Add(heading); head.Controls.Add(stepNo);
        // The logo is right-aligned with a 22-pixel margin, at its own width and a fixed 64-pixel
        // height.
        using (Stream ls = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png"))
        {
            // GDI+ reads an image from its stream for as long as the image lives, so the logo is
            // copied into a bitmap that no longer needs the stream disposed below.
            Image logo = new Bitmap(Image.FromStream(ls));
            head.Controls.Add(new PictureBox
            {
                Image = logo, SizeMode = PictureBoxSizeMode.Zoom,
                Bounds = new Rectangle(760 - logo.Width - 22, 8, logo.Width, 64)
            });
        }
        Controls.Add(head);
        Controls.Add(new Label { Bounds = new Rectangle(0, 80, 760, 1), BackColor = Color.Gainsboro });
        Controls.Add(new Label { Bounds = new Rectangle(0, 508, 760, 1), BackColor = Color.Gainsboro });

        // All pages share the same bounds below the header; Go makes exactly one visible.
        for (int i = 0; i < pages.Length; i++)
        {
            pages[i] = new Panel { Bounds = new Rectangle(28, 98, W, 400), Visible = false };
            Controls.Add(pages[i]);
        }

        back.Bounds = new Rectangle(486, 520, 124, 36);
        next.Bounds = new Rectangle(618, 520, 124, 36);
        next.Font = bold;
        // After a failure, the same button closes the wizard instead of advancing.
        next.Click += (s, e) => { if (failed) Close(); else Go(page + 1); };
        back.Click += (s, e) => Go(page - 1);
        Controls.Add(next); Controls.Add(back);
        AcceptButton = next;

        // Prefers the folder of a current installation, so a rerun offers to update it; otherwise
        // uses a folder under local application data.
        dir.Text = InstalledDir()
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "TheTeenyRecomp");
        // While the folder page is shown, calling Go(4) again refreshes the Next label between
        // "install" and "update".
        dir.TextChanged += (s, e) => { UpdNote(); if (page == 4) Go(4); };
        updBtn.Bounds = new Rectangle(18, 520, 200, 36);
        updBtn.Click += (s, e) => UpdateFlow();
        Controls.Add(updBtn);

        apk.TextChanged += (s, e) => Recheck();
        obb.TextChanged += (s, e) => Recheck();
        // Only page 2 depends on the checkbox; Go re-reads it whenever the page is entered.
        agree.CheckedChanged += (s, e) => { if (page == 2) next.Enabled = agree.Checked; };

        Build();
        // Build must run before Go, because Go reads FilesOk and UnityOk, which depend on controls
        // that Build sets up.
        Go(0);
    }

    // Rebuilt whenever the language changes.
    void Build()
    {
        // Only the page contents are cleared. Field controls such as apk, dir or agree are
        // re-added, so their text and state carry over into the new language.
        foreach (Panel pg in pages) pg.Controls.Clear();
        Text = Strings.Get("title");
        back.Text = Strings.Get("back");
        updBtn.Text = Strings.Get("updbtn");
        LangNames[0] = Strings.Get("syslang");
        // Default game language follows the interface language: "en" gives index 1 (EN), "es"
        // gives 3 (ES), and anything else gives 2 (PT).
        if (gameLang < 0) gameLang = Strings.Lang == "en" ? 1 : (Strings.Lang == "es" ? 3 : 2);

        // 0 — language
        int y = Para(0, Strings.Get("t0"), 0);
        foreach (string[] c in new[] { new[] { "pt", "Português (Brasil)" }, new[] { "en", "English" },
                 new[] { "es", "Español" } })
        {
            string code = c[0];
            RadioButton rb = new RadioButton { Text = c[1], Checked = Strings.Lang == code, Bounds = new Rectangle(12, y, 300, 30) };
            // The Strings.Lang != code test ignores the Checked state set while constructing the
            // new buttons. Only a real switch rebuilds, and it returns to page 0.
            rb.CheckedChanged += (s, e) => { if (rb.Checked && Strings.Lang != code) { Strings.Lang = code; Build(); Go(0); } };
            pages[0].Controls.Add(rb);
            y += 34;
        }

        // 1 — files
        y = Para(1, Strings.Get("t1"), 0) + 6;
        // Each Para or Picker call returns the next free y, and the small offsets tighten or widen
        // the gap between a caption and its picker.
        y = Para(1, Strings.Get("apk"), y, bold) - 4; y = Picker(1, apk, y, "APK (*.apk)|*.apk") + 10;
        y = Para(1, Strings.Get("obb"), y, bold) - 4; y = Picker(1, obb, y, "OBB (*.obb, *.zip)|*.obb;*.zip") + 14;
        status.Bounds = new Rectangle(0, y, W, 90);
        status.Font = bold;
        pages[1].Controls.Add(status);

        // 2 — agreement
        RichTextBox rtb = new RichTextBox
        {
            ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = BackColor, Font = body,
            Bounds = new Rectangle(0, 0, W, 350), ScrollBars = RichTextBoxScrollBars.Vertical, TabStop = false
        };
        // Text between "**" pairs becomes bold: "a **b** c" splits into "a ", "b", " c", and the
        // odd index 1 gets the bold font.
        string[] parts = Strings.Get("t2").Split(new[] { "**" }, StringSplitOptions.None);
        for (int i = 0; i < parts.Length; i++)
        {
            rtb.SelectionFont = (i % 2 == 1) ? bold : body;
            rtb.AppendText(parts[i]);
        }
        pages[2].Controls.Add(rtb);
        agree.Text = Strings.Get("agree"); agree.Font = bold;
        agree.Bounds = new Rectangle(0, 362, W, 30);
        pages[2].Controls.Add(agree);

        // 3 — game language
        y = Para(3, Strings.Get("t3"), 0);
        ComboBox langBox = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new Rectangle(0, y, 280, 30)
        };
        langBox.Items.AddRange(LangNames);
        // Restores the previous choice after a rebuild, or the default set above.
        langBox.SelectedIndex = gameLang;
        langBox.SelectedIndexChanged += (s, e) => gameLang = langBox.SelectedIndex;
        pages[3].Controls.Add(langBox);

        // 4 — install folder (+ Unity when the slow route is used)
        y = Para(4, Strings.Get("t4"), 0, bold) - 4; y = Picker(4, dir, y, null) + 18;
        // Page 4 has two layouts. The fast route shows the texture option and update note, and the
        // slow route asks for Unity.
        if (fast)
        {
            // With the shell pack present, Unity is not needed.
            y = Para(4, Strings.Get("t4f"), y);
            dxt.Text = Strings.Get("dxt");
            pages[4].Controls.Add(dxt);
            dxt.CheckAlign = ContentAlignment.TopLeft; dxt.TextAlign = ContentAlignment.TopLeft;
            // The height is measured with word wrap at W-24, leaving room for the check box, so a
            // long localized label wraps instead of being cut.
            dxt.Bounds = new Rectangle(0, y, W, TextRenderer.MeasureText(dxt.Text, dxt.Font,
                new Size(W - 24, 0), TextFormatFlags.WordBreak).Height + 8);
            pages[4].Controls.Add(updNote);
            updNote.Bounds = new Rectangle(0, dxt.Bottom + 14, W, 64);
            UpdNote();
        }
        else
            BuildUnity(y);

        // Pages 5 and 6 are built last; Build5to6 ends with Recheck, which rewrites the file
        // status in the new language.
        Build5to6();
    }

    // Slow route: Unity 2017 is required; the path is prefilled when a known install is found.
    void BuildUnity(int y)
    {
        y = Para(4, Strings.Get("t4b"), y);
        // Pipeline.KnownUnity gives a detected Unity path or null; null leaves the box empty and
        // unchecked.
        string preset = Pipeline.KnownUnity();
        hasUnity.Text = Strings.Get("hasunity"); hasUnity.Bounds = new Rectangle(0, y, W, 28);
        // The preset is taken on the first build only, so a rebuild for another language keeps
        // what the user entered.
        if (!unityPreset) { unityPreset = true; hasUnity.Checked = (preset != null); unityExe.Text = preset ?? ""; }
        pages[4].Controls.Add(hasUnity);
        // The picker goes 30 pixels below the checkbox, and the state label goes right under the
        // picker.
        y = Picker(4, unityExe, y + 30, "Unity.exe|Unity.exe");
        unityState.Bounds = new Rectangle(0, y, W, 24);
        pages[4].Controls.Add(unityState);
        hasUnity.CheckedChanged += (s, e) => UnityCheck();
        unityExe.TextChanged += (s, e) => UnityCheck();
        UnityCheck();
    }

    // 5 — progress, 6 — done
    void Build5to6()
    {
        int y = Para(5, Strings.Get("t5"), 0) + 4;
        stepNow.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
        stepNow.Bounds = new Rectangle(0, y, W, 28);
        bar.Bounds = new Rectangle(0, y + 34, W, 26);
        log.Multiline = true; log.ScrollBars = ScrollBars.Vertical; log.ReadOnly = true;
        log.Font = new Font("Consolas", 9f);
        // The log's height leaves the bottom of the 400-pixel page free for failText, which starts
        // at y 338.
        log.Bounds = new Rectangle(0, y + 72, W, 400 - y - 72 - 70);
        failText.ForeColor = Color.Firebrick; failText.Font = bold;
        failText.Bounds = new Rectangle(0, 338, W, 62); failText.Text = Strings.Get("fail");
        failText.Visible = failed;
        pages[5].Controls.AddRange(new Control[] { stepNow, bar, log, failText });

        y = Para(6, Strings.Get("done"), 0) + 10;
        shortcut.Text = Strings.Get("shortcut");
        shortcut.Bounds = new Rectangle(0, y, W, 30);
        // Finish runs first, so the shortcut exists before the game starts and the window closes.
        Button play = new Button { Text = Strings.Get("play"), Font = bold, Bounds = new Rectangle(0, y + 46, 200, 40) };
        play.Click += (s, e) =>
        {
            Finish();
            Process.Start(Path.Combine(dir.Text, "TeenyTitans.exe"));
            Close();
        };
        Button close = new Button { Text = Strings.Get("close"), Bounds = new Rectangle(212, y + 46, 140, 40) };
        close.Click += (s, e) => { Finish(); Close(); };
        pages[6].Controls.AddRange(new Control[] { shortcut, play, close });

        Recheck();
    }

    /// <summary>
    /// Adds a wrapped label of width W to page p at y. It returns y plus the label's measured
    /// height plus a 12-pixel gap, the start for the next control.
    /// </summary>
    int Para(int p, string text, int y, Font font = null)
    {
        font = font ?? body;
        Label l = new Label { Text = text, Font = font, Location = new Point(0, y) };
        int h = l.GetPreferredSize(new Size(W, 0)).Height;
        l.Size = new Size(W, h);
        pages[p].Controls.Add(l);
        return y + h + 12;
    }

    /// <summary>
    /// Places the given box and a Browse button on page p and returns y + 36. A null filter opens a
    /// folder browser; otherwise it opens a file dialog with that filter.
    /// </summary>
    int Picker(int p, TextBox box, int y, string filter)
    {
        box.Bounds = new Rectangle(0, y + 1, 572, 30);
        Button b = new Button { Text = Strings.Get("browse"), Bounds = new Rectangle(580, y, 124, 32) };
        b.Click += (s, e) =>
        {
            if (filter == null)
                using (FolderBrowserDialog dlg = new FolderBrowserDialog { SelectedPath = box.Text })
                    { if (dlg.ShowDialog() == DialogResult.OK) box.Text = dlg.SelectedPath; }
            else
                using (OpenFileDialog dlg = new OpenFileDialog { Filter = filter })
                    { if (dlg.ShowDialog() == DialogResult.OK) box.Text = dlg.FileName; }
        };
        pages[p].Controls.Add(box); pages[p].Controls.Add(b);
        return y + 36;
    }

    void Recheck()
    {
        // Runs on every change to either path box. A path to a missing file gives a null package,
        // and the status line for it is left out.
        apkPkg = File.Exists(apk.Text) ? Identify.Run(apk.Text) : null;
        obbPkg = File.Exists(obb.Text) ? Identify.Run(obb.Text) : null;
        var s = new System.Collections.Generic.List<string>();
        if (apkPkg != null) s.Add("APK: " + Identify.Describe(apkPkg, Strings.Lang));
        if (obbPkg != null) s.Add("OBB: " + Identify.Describe(obbPkg, Strings.Lang));
        // Example: an identified APK without scenes, with no OBB or with an OBB that failed to
        // identify, adds the "needobb" line, and FilesOk then turns the text red.
        if (apkPkg != null && apkPkg.Error == null && !apkPkg.HasScenes
            && (obbPkg == null || obbPkg.Error != null))
            s.Add("✖ " + Strings.Get("needobb"));
        // Modded packages are only rejected when the slow route would be used.
        if (!fast && ((apkPkg != null && apkPkg.Modded) || (obbPkg != null && obbPkg.Modded)))
            s.Add("✖ " + Strings.Get("moddedfast"));
        status.Text = string.Join("\n", s);
        // The colour and the Next button both come from FilesOk, so the status text shows whether
        // the wizard can go on.
        status.ForeColor = FilesOk() ? Color.ForestGreen : Color.Firebrick;
        if (page == 1) next.Enabled = FilesOk();
    }

    /// <summary>
    /// With the checkbox cleared, Unity is not checked at all, and Install passes null as the Unity
    /// path.
    /// </summary>
    bool UnityOk() { return !hasUnity.Checked || Pipeline.IsUnity2017(unityExe.Text); }

    void UnityCheck()
    {
        unityExe.Enabled = hasUnity.Checked;
        unityState.Visible = hasUnity.Checked;
        unityState.Text = Strings.Get(UnityOk() ? "unityok" : "unitybad");
        unityState.ForeColor = UnityOk() ? Color.ForestGreen : Color.Firebrick;
        // Like Recheck, the Next button is only touched when its page is showing.
        if (page == 4) next.Enabled = UnityOk();
    }

    bool FilesOk()
    {
        // Requires an identified APK of kind "apk". Its scenes come either from the APK itself or
        // from an OBB that identified as kind "obb" without error.
        if (apkPkg == null || apkPkg.Error != null || apkPkg.Kind != "apk") return false;
        if (!fast && (apkPkg.Modded || (obbPkg != null && obbPkg.Modded))) return false;
        return apkPkg.HasScenes
            || (obbPkg != null && obbPkg.Error == null && obbPkg.Kind == "obb");
    }

    /// <summary>
    /// While set, Go never starts Install, so screenshots can walk through every page.
    /// </summary>
    public static bool Shooting;

    // Renders every page to a PNG for screenshots; nothing is installed meanwhile.
    public static void Shots(string outDir, string lang, string apkPath)
    {
        Shooting = true;
        Strings.Lang = lang;
        SetupForm f = new SetupForm();
        f.StartPosition = FormStartPosition.Manual;
        // The form is shown far off-screen and out of the taskbar, so it can paint without
        // appearing to the user.
        f.Location = new Point(-5000, -5000);
        f.ShowInTaskbar = false;
        f.Show();
        if (apkPath != null) f.apk.Text = apkPath;
        // The SHOTS_DIR environment variable overrides the folder shown on page 4.
        string d = Environment.GetEnvironmentVariable("SHOTS_DIR");
        if (d != null) f.dir.Text = d;
        // Ticked so the agreement page is captured with Next enabled.
        f.agree.Checked = true;
        for (int p = 0; p < f.pages.Length; p++)
        {
            f.Go(p);
            if (p == 5)
            {   // what the installation page looks like while it works
                f.stepNow.Text = "4/6  " + Strings.Get("s3");
                f.bar.Value = 45;
                f.log.Text = "1/5 ...\r\n2/5 AssetRipper\r\n3/5 Unity 2017.4.36f1";
            }
            // Lets the form paint the newly shown page before DrawToBitmap captures it.
            Application.DoEvents();
            using (Bitmap bmp = new Bitmap(f.Width, f.Height))
            {
                f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height));
                bmp.Save(Path.Combine(outDir, "setup-" + lang + "-" + p + ".png"));
            }
        }
    }

    /// <summary>
    /// Out-of-range targets are ignored, so Back on page 0 or Next past the last page does nothing.
    /// </summary>
    void Go(int to)
    {
        if (to < 0 || to >= pages.Length) return;
        // Install starts before the page switch, and only on the way into page 5. The failure
        // handler's own Go(5) does not restart it, because failed is already set.
        if (to == 5 && !failed && !Shooting) Install();
        page = to;
        for (int i = 0; i < pages.Length; i++) pages[i].Visible = (i == page);
        heading.Text = Strings.Get("h" + page);
        stepNo.Text = string.Format(Strings.Get("step"), page + 1, pages.Length);
        // Back is hidden on page 0 and from the progress page on; the install can't be undone from
        // the wizard.
        back.Visible = page > 0 && page < 5;
        updBtn.Visible = (page == 0) && fast;
        // On pages 5 and 6 there is no Next, unless a failure turned it into a Close button.
        next.Visible = page < 5 || failed;
        next.Text = failed ? Strings.Get("close") : page == 4 ? Strings.Get((fast && Pipeline.IsInstalled(dir.Text)) ? "update" : "install") : Strings.Get("next");
        // Page 1 needs valid files, page 4 needs a valid Unity (or none), page 2 needs the
        // agreement; every other page is always enabled.
        next.Enabled = page == 1 ? FilesOk() : (page == 4 ? UnityOk() : page != 2 || agree.Checked);
    }

    void Log(string line)
    {
        // Log is called from the worker thread, so control updates go through BeginInvoke. The
        // file append below runs on the calling thread, and so reads installDir, not the dir box.
        BeginInvoke(new Action(() =>
        {
            log.AppendText(line + Environment.NewLine);
            // A line starting with "! " is a note, shown in navy in the failure area without the
            // prefix.
            if (line.StartsWith("! ")) { failText.Text = line.Substring(2); failText.ForeColor = Color.Navy; failText.Visible = true; }
            // Step lines look like "N/6 text" (slow route, strings s0 to s5) or "N/3 text" (quick
            // route, f0 to f2). line[0] - '1' maps them to string keys, so "4/6 ..." shows "4/6  "
            // plus s3. Only single-digit steps match. A new step also hides any earlier "! " note.
            if (line.Length > 3 && line[1] == '/' && (line[2] == '6' || line[2] == '3'))
            { stepNow.Text = line.Substring(0, 3) + "  " + Strings.Get((line[2] == '3' ? "f" : "s") + (line[0] - '1'));
              failText.Visible = false; }
        }));
        try
        {   // Also kept as a log file in the install folder.
            // Errors writing the log file are swallowed so that logging never breaks the
            // installation itself.
            Directory.CreateDirectory(installDir);
            File.AppendAllText(Path.Combine(installDir, "setup-log.txt"), line + Environment.NewLine);
        }
        catch (Exception) { }
    }

    // Runs the conversion pipeline on its own thread.
    void Install()
    {
        // The code is read on the UI thread before the worker starts. null means the system
        // language. The other controls are read here too, since the worker must not touch them.
        string lang = LangCodes[gameLang];
        string apkText = apk.Text, obbText = obb.Text, unity = hasUnity.Checked ? unityExe.Text : null;
        bool keepDxt = dxt.Checked;
        installDir = dir.Text;
        // A background thread, so it doesn't keep the process alive after the form is closed.
        new Thread(() =>
        {
            // These "APK:" and "OBB:" lines use the "path -> name" layout that UpdateFlow later
            // parses back from setup-log.txt.
            Log("APK: " + apkText + " -> " + (apkPkg != null ? apkPkg.Name : "?"));
            Log("OBB: " + obbText + " -> " + (obbPkg != null ? obbPkg.Name : "-"));
            Log("lang: " + (lang ?? "system"));
            try
            {
                // A folder that can't be made fails here and is reported like any other failure.
                Directory.CreateDirectory(installDir);
                // The OBB is only passed on when the APK lacks scenes and the OBB identified
                // cleanly; otherwise the pipeline gets null.
                string obbPath = (!apkPkg.HasScenes && obbPkg != null && obbPkg.Error == null) ? obbText : null;
                // Progress values come from the worker thread and are marshalled to the bar on the
                // UI thread.
                Action<int> pct = v => BeginInvoke(new Action(() => { bar.Value = v; }));
                if (fast)
                    Pipeline.Fast(apkText, obbPath, installDir, lang, keepDxt, Log, pct);
                else
                    Pipeline.Run(apkText, obbPath, installDir, unity, lang, Log, pct);
                // Success moves to the done page on the UI thread.
                BeginInvoke(new Action(() => Go(6)));
            }
            catch (Exception ex)
            {
                // Logs the whole chain of inner exceptions: the outermost gets the "ERRO / ERROR:"
                // prefix, and each inner one is indented.
                for (Exception e = ex; e != null; e = e.InnerException)
                    Log((e == ex ? "ERRO / ERROR: " : "   ") + e.GetType().Name + ": " + e.Message);
                // The failure state is set on the UI thread. Go(5) then shows the Close button and
                // the red failure text.
                BeginInvoke(new Action(() =>
                {
                    failed = true;
                    failText.Text = Strings.Get("fail"); failText.ForeColor = Color.Firebrick; failText.Visible = true;
                    Go(5);
                }));
            }
        }) { IsBackground = true }.Start();
    }

    void UpdNote()
    {
        // Only the fast route offers updates. The note appears when the folder holds an installed
        // version, showing it next to Pipeline.Version.
        string v = fast ? Pipeline.InstalledVersion(dir.Text) : null;
        updNote.Visible = (v != null);
        if (v != null) updNote.Text = string.Format(Strings.Get("upd"), v, Pipeline.Version);
    }

    // Re-runs the installation over an existing folder, reusing the files and the
    // game language recorded there.
    void UpdateFlow()
    {
        string d;
        using (FolderBrowserDialog dlg = new FolderBrowserDialog
        {
            Description = Strings.Get("updpick"), SelectedPath = InstalledDir() ?? dir.Text
        })
        {
            // Cancelling the folder dialog leaves the wizard unchanged.
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            d = dlg.SelectedPath;
        }
        string v = Pipeline.InstalledVersion(d);
        if (v == null)
        {
            MessageBox.Show(this, Strings.Get("updnone"), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // A folder already at the current version gets a different question ("updsame"), but
        // either answer of Yes goes on.
        if (MessageBox.Show(this, string.Format(Strings.Get(v == Pipeline.Version ? "updsame" : "updask"),
                v, Pipeline.Version), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        dir.Text = d;
        // Remember where the files came from last time, so the second screen is already full.
        string logp = Path.Combine(d, "setup-log.txt");
        if (File.Exists(logp))
            foreach (string line in File.ReadAllLines(logp))
            {
                // Only lines containing " -> " at position 5 or later count; IndexOf gives -1 when
                // the arrow is missing, so such lines, like "lang:", are skipped.
                int i = line.IndexOf(" -> ");
                if (i < 5) continue;
                // Strips the five-character "APK: " or "OBB: " prefix: "APK: C:\g.apk -> name"
                // gives "C:\g.apk". The path is only restored if that file still exists.
                string p = line.Substring(5, i - 5);
                if (line.StartsWith("APK: ") && File.Exists(p)) apk.Text = p;
                if (line.StartsWith("OBB: ") && File.Exists(p)) obb.Text = p;
            }
        string dl = Path.Combine(d, "TeenyTitans_Data", "lang.txt");
        // An unknown or unreadable-as-code value gives IndexOf -1, which Math.Max turns into 0,
        // the system language; a missing file also gives 0.
        gameLang = File.Exists(dl) ? Math.Max(0, Array.IndexOf(LangCodes, File.ReadAllText(dl).Trim())) : 0;
        // The game-language page shows the restored language too.
        foreach (Control c in pages[3].Controls) if (c is ComboBox) ((ComboBox)c).SelectedIndex = gameLang;
        agree.Checked = true;
        // Jumps straight to the folder page when the restored files pass FilesOk, otherwise to the
        // file page to pick them again.
        Go(FilesOk() ? 4 : 1);
    }

    /// <summary>
    /// Creates or overwrites the desktop shortcut through WScript.Shell, pointing at
    /// TeenyTitans.exe in the chosen folder; an unticked box skips it.
    /// </summary>
    void Finish()
    {
        if (!shortcut.Checked) return;
        try
        {
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            string lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                                      "Teeny Titans.lnk");
            object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
            Type st = sc.GetType();
            st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc,
                new object[] { Path.Combine(dir.Text, "TeenyTitans.exe") });
            st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { dir.Text });
            string ico = Path.Combine(dir.Text, "TeenyTitans_Data", "icon.ico");
            // The ",0" suffix selects the first icon in the file; without icon.ico the shortcut
            // keeps the default icon of its target.
            if (File.Exists(ico)) st.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc,
                new object[] { ico + ",0" });
            st.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
        }
        catch (Exception ex) { Log("shortcut: " + ex.Message); }
    }
}
