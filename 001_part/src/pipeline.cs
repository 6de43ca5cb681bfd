/*
 * Installs a Windows build of the game from an Android APK and an optional OBB, by one of two
 * routes. Run is the slow route: it extracts the package, has AssetRipper export a Unity project
 * over its local HTTP server, imports it with a Unity 2017.4.36f1 editor (found, or downloaded and
 * installed, then licensed), applies the port layer through Layer.Apply, builds with
 * PortBuild.Release and copies the build out. Fast is the quick route: it extracts
 * assets/bin/Data, hands it with shell.zip to Converter.Run, then adds the player files, Mono
 * settings, videos and an icon, and swaps an update into an existing install only once it is
 * complete. Both use a work folder under LocalApplicationData, report through the log and progress
 * callbacks, and write the same marker files into the game's data folder.
 */
using System;
using System.IO;
using System.Net;
using System.Diagnostics;
using System.ComponentModel;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Net.Sockets;
using System.Collections.Generic;

/// <summary>
/// Holds no mutable fields; what carries over between runs lives on disk in the work folder: the
/// import marker, cached downloads, the unpacked AssetRipper and an editor this setup installed.
/// </summary>
internal static class Pipeline {
    /// <summary>
    /// Each URL is paired with the SHA-256 its file must match in Fetch, written as lowercase hex
    /// with no separators, the form Sha returns.
    /// </summary>
    const string RipperUrl = "https://github.com/AssetRipper/AssetRipper/releases/download/2.0.0/AssetRipper_win_x64.zip";
    const string RipperSha = "9a7ef0e7c5c3ea5b90b4e6d855e2d98d5f7ec8c3f9e26fccbc194c6a7b01baf7";
    const string UnityUrl  = "https://download.unity3d.com/download_unity/c663def8414c/Windows64EditorInstaller/UnitySetup64-2017.4.36f1.exe";
    const string UnitySha  = "f0837f7126fd779daffd74826a0063e7857ab37e64f8536e57cbc0cc88ba12aa";

    /// <summary>
    /// Written into the version file by both routes and read back by InstalledVersion.
    /// </summary>
    public const string Version = "1.1.0";

    /// <summary>
    /// Bundled inputs such as layer, layer.zip, shell.zip and pre-downloaded archives are looked up
    /// in this folder.
    /// </summary>
    static string Exe { get { return AppDomain.CurrentDomain.BaseDirectory; } }  // where Setup.exe itself is

    /// <summary>
    /// A null unity means one is searched for or installed; a null obb is skipped; a null lang
    /// removes any lang.txt. Progress goes 5, 10 and 35 inside Import, then 60, 70 and 100.
    /// </summary>
    public static void Run(string apk, string obb, string dir, string unity, string lang,
                            Action<string> log, Action<int> progress) {
        string work = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TheTeenyRecomp Setup");
        string files = Path.Combine(work, "apk");
        string proj  = Path.Combine(work, "p", "ExportedProject");
        string build = Path.Combine(work, "build");

        // Checked before any folder is deleted, so a missing layer fails without throwing away a
        // cached import.
        if (!Directory.Exists(Path.Combine(Exe, "layer")) && !File.Exists(Path.Combine(Exe, "layer.zip")))
            throw new Exception("layer.zip não está ao lado do Setup.exe / is not next to Setup.exe (" + Exe + ")");

        // keep the imported project between runs: reimporting is the long part
        string ok = Path.Combine(work, "p", "import-ok.txt");
        // Ties the cached import to the exact inputs: full path plus byte length of each file,
        // with "-" for a missing OBB, so an APK with no OBB gives "<path>|<length>|-".
        string sig = Id(apk) + "|" + Id(obb);
        // Reuse also needs the extracted package folder, because Layer.Apply reads from it later.
        bool reuse = File.Exists(ok) && File.ReadAllText(ok) == sig && Directory.Exists(files);
        // On reuse only the old build is cleared; otherwise the extracted package, the whole
        // project folder and the build are all removed.
        foreach (string d in reuse ? new string[]{ build } : new string[]{ files, Path.Combine(work, "p"), build })
            if (Directory.Exists(d)) Directory.Delete(d, true);

        // Reuse needs 4 GB in the work area instead of 10, the game side 2.5 GB either way; on one
        // drive they add up, e.g. 12.5 GB for a fresh run.
        NeedSpace(work, dir, reuse ? 4 : 10, 2.5);

        log("1/6 Unity 2017.4.36f1");
        // An editor passed in is only checked, never searched for; the license is then ensured
        // before any batch-mode call.
        unity = unity ?? FindUnity(work, log);
        if (!IsUnity2017(unity)) throw new Exception("Unity 2017.4.36f1 not found / não encontrada: " + unity);
        EnsureLicense(unity, log);
        progress(5);

        if (reuse) log("   importação anterior reaproveitada / reusing the previous import");
        else Import(apk, obb, unity, work, files, proj, log, progress);
        // Written after a successful import, or rewritten on reuse, so the next run with the same
        // inputs can skip Import.
        File.WriteAllText(ok, sig);
        progress(60);

        log("5/6 camada do port / port layer");
        string layer = Path.Combine(Exe, "layer");
        if (!Directory.Exists(layer)) {                       // the installed app keeps no folder
            layer = Path.Combine(work, "layer");
            if (Directory.Exists(layer)) Directory.Delete(layer, true);
            ZipFile.ExtractToDirectory(Path.Combine(Exe, "layer.zip"), layer);
            // The zip may hold layer.json at its root or inside a top-level layer folder; the
            // second form is picked when the root has none.
            if (!File.Exists(Path.Combine(layer, "layer.json"))) layer = Path.Combine(layer, "layer");
        }
        if (!File.Exists(Path.Combine(layer, "layer.json"))) throw new Exception("camada incompleta / incomplete layer: " + layer);
        File.Delete(ok);                                      // the project changes below
        Layer.Apply(proj, layer, files, log);
        progress(70);

        log("6/6 build + copiar / build + copy");
        // Any nonzero exit already throws inside RunUnity; the exe check below catches a run that
        // exits cleanly without producing the build.
        RunUnity(unity, proj, "PortBuild.Release", Path.Combine(work, "unity-build.log"), log);
        if (!File.Exists(Path.Combine(build, "TeenyTitans.exe")))
            throw new Exception("build failed, see " + Path.Combine(work, "unity-build.log"));
        // Files are overwritten one by one into dir; anything else already there stays in place.
        Copy(build, dir);

        File.WriteAllText(Path.Combine(dir, "TeenyTitans_Data", "debug.txt"), "false\n");
        File.WriteAllText(Path.Combine(dir, "TeenyTitans_Data", "theteenyrecomp-version.txt"), Version);
        string lf = Path.Combine(dir, "TeenyTitans_Data", "lang.txt");
        if (lang != null) File.WriteAllText(lf, lang); else if (File.Exists(lf)) File.Delete(lf);
        // With the import marker already deleted, removing the project and extracted package means
        // the next run imports from scratch.
        Directory.Delete(Path.Combine(work, "p"), true);
        Directory.Delete(files, true);
        progress(100);
        log("OK -> " + Path.Combine(dir, "TeenyTitans.exe"));
    }

    /// <summary>
    /// Path plus length is a cheap identity, with no hashing of the large package files.
    /// </summary>
    static string Id(string f) { return f == null ? "-" : Path.GetFullPath(f) + "|" + new FileInfo(f).Length; }

    // -- Fast install: the bundled Converter turns the APK's data into the game --
    // -- folder with no AssetRipper or Unity involved.                          --

    public static string ShellPack() {
        string p = Path.Combine(Exe, "shell.zip");
        return File.Exists(p) ? p : null;
    }

    // the installed version, or null when the folder has no game in it
    public static string InstalledVersion(string dir) {
        if (!IsInstalled(dir)) return null;
        try {
            return File.ReadAllText(Path.Combine(dir, "TeenyTitans_Data", "theteenyrecomp-version.txt")).Trim();
        } catch (Exception) { return "1.0.0"; }     // installed before the version file existed
    }

    /// <summary>
    /// Any exception from a malformed path counts as not installed.
    /// </summary>
    public static bool IsInstalled(string dir) {
        try {
            return File.Exists(Path.Combine(dir, "TeenyTitans.exe")) && Directory.Exists(Path.Combine(dir, "TeenyTitans_Data"));
        } catch (Exception) { return false; }
    }

    /// <summary>
    /// When dir already holds the game, everything is built in a sibling folder and swapped in at
    /// the end. dxt passes --dxt to the converter and lowers the space asked for. Progress: 15
    /// after extraction, 15 to 85 from the converter's own counts, then 85 and 100.
    /// </summary>
    public static void Fast(string apk, string obb, string dir, string lang, bool dxt,
                             Action<string> log, Action<int> progress) {
        string shell = ShellPack();
        if (shell == null) throw new Exception("shell.zip não está ao lado do Setup.exe / is not next to Setup.exe (" + Exe + ")");

        string finalDir = dir;
        if (IsInstalled(finalDir)) {
            // Only a copy running from this exact folder stops the update; the thrown Exception is
            // not a Win32Exception, so it escapes the catch, while processes whose module can't be
            // read are skipped.
            foreach (Process p in Process.GetProcessesByName("TeenyTitans")) {
                try {
                    if (Path.GetDirectoryName(p.MainModule.FileName).TrimEnd('\\').Equals(Path.GetFullPath(finalDir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                        throw new Exception("feche o jogo antes de atualizar / close the game before updating");
                } catch (Win32Exception) {}
            }
            log("atualizando o jogo de / updating the game in " + finalDir);
            // For example, C:\Games\Game\ becomes C:\Games\Game.update, which is wiped first if an
            // earlier attempt left it behind.
            dir = finalDir.TrimEnd('\\') + ".update";                 // build next door, swap in when done:
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TheTeenyRecomp Setup", "data");
        // Leftovers from an earlier failed run are cleared before extraction.
        if (Directory.Exists(data)) Directory.Delete(data, true);

        NeedSpace(data, dir, 2.5, dxt ? 1.5 : 2.5);     // ~2.5 GB to unpack, less to write when it's DXT
        Directory.CreateDirectory(dir);

        log("1/3 extrair os dados do jogo / extract the game data");
        // The APK is read before the OBB; an entry present in both ends up with the OBB's copy,
        // since extraction overwrites.
        foreach (string ipa in obb == null ? new string[]{ apk } : new string[]{ apk, obb }) {
            using (ZipArchive a = ZipFile.OpenRead(Identify.Unwrap(ipa)))
                foreach (ZipArchiveEntry e in a.Entries) {
                    if (!e.FullName.StartsWith("assets/bin/Data/") || e.FullName.EndsWith("/")) continue;
                    // 16 is the length of "assets/bin/Data/", so assets/bin/Data/level0 lands at
                    // data\level0.
                    string t = Path.GetFullPath(Path.Combine(data, e.FullName.Substring(16)));
                    if (!t.StartsWith(Path.GetFullPath(data))) continue;     // no zip-slips
                    Directory.CreateDirectory(Path.GetDirectoryName(t));
                    e.ExtractToFile(t, true);
                }
        }
        progress(15);

        log("2/3 converter / convert" + (dxt ? " (DXT)" : ""));
        // The converter writes to Console; each line is logged, and a line of the form "a/b" maps
        // onto 15 to 85 percent, e.g. "30/60" gives 15 + 70*30/60 = 50. b > 0 keeps the division
        // defined.
        TextWriter stdout = Console.Out;
        Console.SetOut(new LineWriter(l => {
            log("   " + l.Trim());
            string[] p = l.Trim().Split('/');
            int a, b;
            if (p.Length == 2 && int.TryParse(p[0], out a) && int.TryParse(p[1], out b) && b > 0)
                progress(15 + 70 * a / b);
        }));
        try {
            var cargs = new List<string>{ data, shell, dir };
            if (dxt) cargs.Add("--dxt");              // keep the textures compressed
            if (Converter.Run(cargs.ToArray()) != 0) throw new Exception("converter failed");
        } finally {
            // Restored in finally so a converter failure doesn't leave Console writing into the
            // log callback.
            Console.SetOut(stdout);
        }
        progress(85);

        log("3/3 copiar o jogo / copy the game");
        using (ZipArchive a = ZipFile.OpenRead(shell))
            foreach (ZipArchiveEntry e in a.Entries) {
                // 7 is the length of "player/", so shell.zip's player tree is unpacked straight
                // into dir.
                if (!e.FullName.StartsWith("player/") || e.FullName.EndsWith("/")) continue;
                string t = Path.GetFullPath(Path.Combine(dir, e.FullName.Substring(7)));
                if (!t.StartsWith(Path.GetFullPath(dir))) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(t));
                e.ExtractToFile(t, true);
            }

        // the boot config and the Mono settings from the game's own data
        File.Copy(Path.Combine(data, "boot.config"), Path.Combine(dir, "TeenyTitans_Data", "boot.config"), true);
        string mono = Path.Combine(data, "Managed", "etc", "mono");
        foreach (string src in Directory.GetFiles(mono, "*", SearchOption.AllDirectories)) {
            string rel = Path.Combine("TeenyTitans_Data", "Mono", "etc", "mono", src.Substring(mono.Length + 1));
            string dest = Path.Combine(dir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            File.Copy(src, dest, true);
        }

        // the cutscenes and the icon
        using (ZipArchive a = ZipFile.OpenRead(Identify.Unwrap(apk))) {
            foreach (ZipArchiveEntry e in a.Entries)
                if (e.FullName.StartsWith("assets/Videos/") && e.FullName.EndsWith(".mp4")) {
                    string dest = Path.Combine(dir, "TeenyTitans_Data", "StreamingAssets", "Videos", Path.GetFileName(e.FullName));
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    e.ExtractToFile(dest, true);
                }
            // An APK without this icon simply gets no icon.ico.
            ZipArchiveEntry ic = a.GetEntry("res/drawable-xxxhdpi-v4/app_icon.png");
            if (ic != null) using (Stream s = ic.Open()) {
                MemoryStream m = new MemoryStream(); s.CopyTo(m);
                byte[] png = m.ToArray();
                // Bytes 16 to 23 of a PNG are the IHDR width and height as big-endian integers,
                // e.g. 00 00 02 00 reads as 512.
                int w = (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19];
                int h = (png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23];
                MemoryStream o = new MemoryStream();
                BinaryWriter bw = new BinaryWriter(o);       // ICO: a PNG frame behind a directory entry
                // ICONDIR header: reserved 0, type 1 for an icon, one image.
                bw.Write((short)0); bw.Write((short)1); bw.Write((short)1);
                // An ICO dimension byte of 0 stands for 256 or more, so a 512-pixel icon writes 0.
                bw.Write((byte)(w >= 256 ? 0 : w)); bw.Write((byte)(h >= 256 ? 0 : h));
                // No palette, then a reserved byte.
                bw.Write((byte)0); bw.Write((byte)0);
                // One colour plane, 32 bits per pixel.
                bw.Write((short)1); bw.Write((short)32);
                // Image size, then its offset: the 6-byte header plus one 16-byte entry gives 22.
                bw.Write(png.Length); bw.Write(22);
                bw.Write(png);
                File.WriteAllBytes(Path.Combine(dir, "TeenyTitans_Data", "icon.ico"), o.ToArray());
            }
        }

        File.WriteAllText(Path.Combine(dir, "TeenyTitans_Data", "debug.txt"), "false\n");
        File.WriteAllText(Path.Combine(dir, "TeenyTitans_Data", "theteenyrecomp-version.txt"), Version);
        string lf = Path.Combine(dir, "TeenyTitans_Data", "lang.txt");
        if (lang != null) File.WriteAllText(lf, lang); else if (File.Exists(lf)) File.Delete(lf);
        // Scratch data goes before the swap; on an update the new files are still only in the
        // sibling folder.
        Directory.Delete(data, true);

        // the game is complete: only now swap it in, so a failed update never costs a thing
        if (dir != finalDir) {
            foreach (string g in GameFiles) {             // out of the way, then in: a rename
                string old = Path.Combine(finalDir, g);
                if (Directory.Exists(old)) Directory.Delete(old, true);       // can't overwrite a folder
                else if (File.Exists(old)) File.Delete(old);
                string fresh = Path.Combine(dir, g);
                // An entry missing from the fresh build leaves the old one deleted and nothing in
                // its place.
                if (Directory.Exists(fresh)) Directory.Move(fresh, old);
                else if (File.Exists(fresh)) File.Move(fresh, old);
            }
            // dir points back at the real folder so the final log line names it.
            Directory.Delete(dir, true);
            dir = finalDir;
        }

        progress(100);
        log("OK -> " + Path.Combine(dir, "TeenyTitans.exe"));
    }

    /// <summary>
    /// Steps 2 to 4 of Run; fills progress 10 and 35 and leaves an imported project at proj.
    /// </summary>
    static void Import(string apk, string obb, string unity, string work, string files, string proj,
                        Action<string> log, Action<int> progress) {
        log("2/6 extrair o APK / extract the APK");
        Unzip(apk, files);
        if (obb != null) Unzip(obb, files);
        progress(10);

        log("3/6 AssetRipper");
        string ripper = Path.Combine(work, "AssetRipper");
        // AssetRipper is unpacked once into the work folder and reused on later runs.
        if (!File.Exists(Path.Combine(ripper, "AssetRipper.GUI.Free.exe")))
            ZipFile.ExtractToDirectory(Fetch("AssetRipper_win_x64.zip", RipperUrl, RipperSha, work, log), ripper);
        // The parent of proj is passed, since the check in Rip expects ExportedProject beneath it.
        Rip(Path.Combine(ripper, "AssetRipper.GUI.Free.exe"), files, Path.GetDirectoryName(proj),
             Path.Combine(work, "assetripper.log"), log);
        DiskFullCheck(Path.Combine(work, "assetripper.log"));
        progress(35);

        log("4/6 Unity 2017.4.36f1: importar / import");
        // With no method, batch mode just opens the project, which makes the editor import it and
        // quit; the exit code is not checked here.
        RunUnity(unity, proj, null, Path.Combine(work, "unity-import.log"), log);
        DiskFullCheck(Path.Combine(work, "unity-import.log"));
    }

    // a full disk shows up in the tool's log: tell the user just what happened
    static void DiskFullCheck(string logFile) {
        // A missing log passes; the match is case-insensitive and covers only these English
        // phrases.
        if (File.Exists(logFile) && Regex.IsMatch(File.ReadAllText(logFile),
            "not enough space on the disk|disk full|ERROR_DISK_FULL", RegexOptions.IgnoreCase))
            throw new IOException("disco cheio durante a instalação: libere espaço e rode de novo / the disk got full during the install: free some space and run again (" + logFile + ")");
    }

    // the disk the work folder lives on and the disk the game will be copied to, in GB
    static void NeedSpace(string work, string dir, double workGb, double gameGb) {
        // Roots are compared case-insensitively: work on C:\ and the game on D:\ check each drive
        // for its own share, while both on C:\ need the sum.
        string wd = Path.GetPathRoot(Path.GetFullPath(work)), gd = Path.GetPathRoot(Path.GetFullPath(dir));
        var need = new Dictionary<string, double>();
        if (wd.Equals(gd, StringComparison.OrdinalIgnoreCase)) need[wd] = workGb + gameGb;
        else { need[wd] = workGb; need[gd] = gameGb; }
        foreach (var d in need) {
            // Divided by 1e9, so these are decimal gigabytes.
            double free = new DriveInfo(d.Key).AvailableFreeSpace / 1e9;
            if (free < d.Value) throw new IOException(string.Format(
                "espaço insuficiente em {0}: {1:0.0} GB livres, precisa de uns {2:0} GB / "
                + "not enough disk space on {0}: {1:0.0} GB free, about {2:0} GB needed", d.Key, free, d.Value));
        }
    }

    static void Unzip(string zip, string to) {
        using (ZipArchive a = ZipFile.OpenRead(Identify.Unwrap(zip)))
            foreach (ZipArchiveEntry e in a.Entries) {
                // Only assets/, lib/ and the xxxhdpi app icon are kept; directory entries are
                // skipped.
                if (!(e.FullName.StartsWith("assets/") || e.FullName.StartsWith("lib/")
                      || e.FullName == "res/drawable-xxxhdpi-v4/app_icon.png")) continue;
                if (e.FullName.EndsWith("/")) continue;
                string t = Path.GetFullPath(Path.Combine(to, e.FullName));
                if (!t.StartsWith(Path.GetFullPath(to))) continue;       // no zip-slips
                Directory.CreateDirectory(Path.GetDirectoryName(t));
                e.ExtractToFile(t, true);
            }
    }

    /// <summary>
    /// Lowercase hex with no dashes, the same form as the hash constants.
    /// </summary>
    public static string Sha(string file) {
        using (FileStream s = File.OpenRead(file))
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// A copy beside Setup.exe is preferred, then an earlier download in work; only when neither
    /// matches the hash is the URL fetched into work, overwriting a mismatched cached copy.
    /// </summary>
    static string Fetch(string name, string url, string sha, string work, Action<string> log) {
        string bundled = Path.Combine(Exe, name), cached = Path.Combine(work, name);
        foreach (string p in new[] { bundled, cached })               // a matching copy is as good as a download
            if (File.Exists(p) && Sha(p) == sha) return p;
        string dest = Path.Combine(work, name);
        Directory.CreateDirectory(work);
        log("download " + url);
        // Set process-wide before WebClient connects.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        using (WebClient c = new WebClient()) c.DownloadFile(url, dest);
        // A download that fails the hash is deleted so it is never picked up as a cached copy.
        if (Sha(dest) != sha) { File.Delete(dest); throw new Exception("hash differs: " + name); }
        return dest;
    }

    // AssetRipper runs headless and is driven over its local HTTP server.
    static void Rip(string exe, string input, string output, string logFile, Action<string> log) {
        // Port 0 lets the OS choose a free port, which is read back and released for AssetRipper
        // to bind.
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);      // a free port
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        ProcessStartInfo psi = new ProcessStartInfo(exe,
            "--headless --port " + port + " --log-path \"" + logFile + "\"");
        psi.UseShellExecute = false; psi.CreateNoWindow = true;
        Process ripper = Process.Start(psi);
        try {
            string root = "http://127.0.0.1:" + port + "/";
            // Polls the root once a second, giving up after 122 failed attempts or as soon as the
            // process exits.
            for (int tries = 0; ; tries++) {                          // wait for the HTTP server
                try { using (WebClient c = new WebClient()) c.DownloadString(root); break; }
                catch (WebException) { if (tries > 120 || ripper.HasExited) throw new Exception("AssetRipper did not start, see " + logFile); Thread.Sleep(1000); }
            }
            // Each post blocks until its response arrives, so the export starts only after the
            // load has returned.
            Post(root + "LoadFolder", input);
            log("   export...");
            Post(root + "Export/UnityProject", output);
            // The reply itself is not inspected; success is judged by the exported Assets folder.
            if (!Directory.Exists(Path.Combine(output, "ExportedProject", "Assets")))
                throw new Exception("AssetRipper export failed, see " + logFile);
        } finally {
            // Killed on every way out, success or failure.
            if (!ripper.HasExited) ripper.Kill();
        }
    }

    static void Post(string url, string path) {
        HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
        // Three hours for the response and for stream reads, since a single post can cover the
        // whole export.
        r.Method = "POST"; r.Timeout = r.ReadWriteTimeout = 3 * 3600 * 1000;
        r.ContentType = "application/x-www-form-urlencoded";
        // Form-encoded body with one Path field, escaped so spaces and backslashes survive.
        byte[] b = Encoding.UTF8.GetBytes("Path=" + Uri.EscapeDataString(path));
        using (Stream s = r.GetRequestStream()) s.Write(b, 0, b.Length);
        r.GetResponse().Close();
    }

    // With no license file, open the editor and wait until the user has activated one.
    static void EnsureLicense(string unity, Action<string> log) {
        // The presence of Unity_lic.ulf under ProgramData is taken to mean the editor is
        // activated.
        string lic = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Unity", "Unity_lic.ulf");
        if (File.Exists(lic)) return;
        log("! " + Strings.Get("lic"));
        Process ed = Process.Start(new ProcessStartInfo(unity) { UseShellExecute = false });
        // Polls once a second for about an hour, failing early if the user closes the editor.
        for (int i = 0; !File.Exists(lic); i++) {
            if (ed.HasExited || i > 3600) throw new Exception("Unity license not activated (" + lic + ")");
            Thread.Sleep(1000);
        }
        Thread.Sleep(5000);                                           // let it finish writing the file
        if (!ed.HasExited) ed.Kill();
        log("   license OK");
    }

    public static bool IsUnity2017(string exe) {
        // A missing file, a null FileVersion or an unreadable file all give false.
        try { return File.Exists(exe) && FileVersionInfo.GetVersionInfo(exe).FileVersion.StartsWith("2017.4.36."); }
        catch (Exception) { return false; }
    }

    // A 2017.4.36f1 editor in the usual places, or one this setup installed before.
    public static string KnownUnity() {
        // Checked in order: the Hub folder, a versioned Program Files folder, plain Program
        // Files\Unity, then this setup's own install; the first match wins.
        string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string own = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TheTeenyRecomp Setup", "Unity");
        foreach (string root in new[] {
            Path.Combine(pf, @"Unity\Hub\Editor\2017.4.36f1"), Path.Combine(pf, "Unity 2017.4.36f1"),
            Path.Combine(pf, "Unity"), own }) {
            string exe = Path.Combine(root, @"Editor\Unity.exe");
            if (IsUnity2017(exe)) return exe;
        }
        return null;
    }

    static string FindUnity(string work, Action<string> log) {
        // The same folder KnownUnity checks last, so an editor installed here is found by later
        // runs.
        string dir = Path.Combine(work, "Unity");
        string found = KnownUnity(); if (found != null) return found;

        string inst = Fetch("UnitySetup64-2017.4.36f1.exe", UnityUrl, UnitySha, work, log);
        log("   instalando a Unity / installing Unity -> " + dir);
        // Success is judged by Unity.exe appearing after the installer exits, not by its exit
        // code.
        Process p = Process.Start(new ProcessStartInfo(inst, "/S /D=" + dir) { UseShellExecute = true });
        p.WaitForExit();
        string exe = Path.Combine(dir, @"Editor\Unity.exe");
        if (!File.Exists(exe)) throw new Exception("Unity install failed");
        return exe;
    }

    static void RunUnity(string unity, string proj, string method, string logFile, Action<string> log) {
        // Batch mode runs without a window and quits when done; with a method, that static method
        // runs after the project loads.
        string a = "-batchmode -quit -projectPath \"" + proj + "\" -logFile \"" + logFile + "\""
                   + (method != null ? " -executeMethod " + method : "");
        Process p = Process.Start(new ProcessStartInfo(unity, a) { UseShellExecute = false, CreateNoWindow = true });
        p.WaitForExit();
        string tail = File.Exists(logFile) ? File.ReadAllText(logFile) : "";
        // License errors in the log become a user message before the exit code is looked at.
        if (tail.Contains("No valid Unity Editor license") || (tail.Contains("LICENSE SYSTEM") && tail.Contains("not activated")))
            throw new Exception("Unity license: open Unity Hub once, sign in and add a Personal license, then run the setup again");
        log("   unity exit " + p.ExitCode + " (" + logFile + ")");
        // A nonzero exit only fails calls that ran a method; the plain import tolerates it.
        if (method != null && p.ExitCode != 0) throw new Exception("Unity build failed, see " + logFile);
    }

    static void Copy(string from, string to) {
        foreach (string src in Directory.GetFiles(from, "*", SearchOption.AllDirectories)) {
            // from.Length + 1 drops the source root and its separator, e.g. build\sub\x becomes
            // dir\sub\x.
            string dst = Path.Combine(to, src.Substring(from.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(dst));
            File.Copy(src, dst, true);
        }
    }

    // the game's own files, as distinct from logs, saves and anything the user put there
    static readonly string[] GameFiles = { "TeenyTitans.exe", "UnityPlayer.dll", "WinPixEventRuntime.dll", "TeenyTitans_Data" };

    /// <summary>
    /// Only whole lines passed to WriteLine(string) reach f, one call per line.
    /// </summary>
    class LineWriter : TextWriter {
        readonly Action<string> f;
        public LineWriter(Action<string> f) { this.f = f; }
        public override Encoding Encoding { get { return Encoding.UTF8; } }
        public override void WriteLine(string s) { f(s); }
    }
}
