/*
 * A Windows Forms installer that unpacks an embedded payload.zip, takes a disc image and install
 * folder from the user, and runs the install off the UI thread. Main first checks that the payload
 * holds three required entries. With the single argument --verify-payload it decompresses
 * everything and exits without showing a window. BeginInstall validates input, extracts the
 * payload to a fresh temp folder and caches the MSI under its SHA-256. It then runs msiexec, seeds
 * config files, optionally runs the PowerShell setup script and has the installed launcher check
 * itself. Every child process goes through Run, which logs to one per-session folder.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Security.Cryptography;

internal sealed class Installer : Form
{
    private readonly TextBox iso, destination;
    private readonly Button install, browse;
    private readonly CheckBox reuse;
    private readonly Label status;
    private readonly ProgressBar progress;
    /// <summary>
    /// Fixed when the window is built, so every Run call and every retry in one session append to
    /// the same folder; the UTC timestamp plus a GUID keeps separate sessions apart.
    /// </summary>
    private readonly string logDirectory;
    /// <summary>
    /// running is true only while BeginInstall's work is pending and blocks closing; complete is
    /// set after success and turns the next Install click into launching the game.
    /// </summary>
    private bool running, complete;

    [DllImport("msi.dll", CharSet = CharSet.Unicode)] private static extern uint MsiOpenPackage(string path, out uint handle);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)] private static extern uint MsiGetProperty(uint handle, string name, StringBuilder value, ref uint length);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)] private static extern int MsiQueryProductState(string product);
    [DllImport("msi.dll")] private static extern uint MsiCloseHandle(uint handle);

    /// <summary>
    /// Opens the package with msi.dll, reads its ProductCode and returns true only when
    /// MsiQueryProductState reports 5; a nonzero result from opening or reading throws, and the
    /// handle is closed in finally even then.
    /// </summary>
    private static bool IsInstalled(string package)
    {
        uint handle;
        if (MsiOpenPackage(package, out handle) != 0) throw new Exception("Cannot read the installer package.");
        try
        {
            StringBuilder code = new StringBuilder(40);
            uint length = 40;
            if (MsiGetProperty(handle, "ProductCode", code, ref length) != 0) throw new Exception("Cannot identify the installer package.");
            return MsiQueryProductState(code.ToString()) == 5;
        }
        finally { MsiCloseHandle(handle); }
    }

    [STAThread]
    static int Main(string[] args)
    {
        try
        {
            using (var payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
            using (var archive = new ZipArchive(payload, ZipArchiveMode.Read))
            {
                // A missing entry throws, which ends as a message box, or as exit code 1 in verify
                // mode.
                if (archive.GetEntry("HazeRecomp.msi") == null || archive.GetEntry("scripts/setup.ps1") == null || archive.GetEntry("tools/7zip/7z.exe") == null)
                    throw new Exception("Incomplete installer payload.");
                if (args.Length == 1 && args[0] == "--verify-payload")
                {
                    // Copying each entry to Stream.Null forces full decompression, so a corrupt
                    // entry throws here and the catch returns 1.
                    foreach (var entry in archive.Entries) using (var data = entry.Open()) data.CopyTo(Stream.Null);
                    return 0;
                }
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Installer());
            return 0;
        }
        catch (Exception error)
        {
            // Verify mode reports failure only through the exit code, with no dialog.
            if (args.Length == 1 && args[0] == "--verify-payload") return 1;
            MessageBox.Show(error.Message, "Haze installation failed");
            return 1;
        }
    }

    private Installer()
    {
        Text = "Install Haze Recomp"; ClientSize = new Size(670, 415); Font = new Font("Segoe UI", 10F);
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        BackColor = Color.White;
        var title = new Label { Text = "Install Haze Recomp", Left = 28, Top = 24, Width = 610, Height = 38, Font = new Font("Segoe UI", 19, FontStyle.Bold) };
        var intro = new Label { Left = 30, Top = 72, Width = 610, Height = 58, Text = "Choose your disc-decrypted Haze USA ISO. The installer downloads RPCS3\nand PS3 firmware from their official providers, prepares your game, and\ninstalls a ready-to-play launcher. Internet access and 12 GB free are required." };
        Controls.Add(title); Controls.Add(intro);
        Controls.Add(new Label { Text = "Haze disc image (BLUS30094)", Left = 30, Top = 148, Width = 500 });
        iso = new TextBox(); iso.SetBounds(30, 173, 505, 28); browse = new Button { Text = "Browse...", Left = 548, Top = 171, Width = 90, Height = 30 };
        browse.Click += delegate {
            using (var dialog = new OpenFileDialog { Title = "Choose your Haze USA ISO", Filter = "PS3 disc image (*.iso)|*.iso" })
                if (dialog.ShowDialog(this) == DialogResult.OK) iso.Text = dialog.FileName;
        };
        Controls.Add(iso); Controls.Add(browse);
        Controls.Add(new Label { Text = "Install location", Left = 30, Top = 214, Width = 500 });
        destination = new TextBox();
        // The default under local app data is replaced by a non-empty InstallFolder value from
        // HKCU\Software\HazeRecomp.
        destination.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Haze Recomp");
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\HazeRecomp"))
        {
            string existing = key == null ? null : key.GetValue("InstallFolder") as string;
            if (!string.IsNullOrEmpty(existing)) destination.Text = existing;
        }
        destination.SetBounds(30, 240, 608, 28); reuse = new CheckBox { Text = "Keep my existing prepared game and firmware", Left = 30, Top = 276, Width = 605, Height = 25 };
        // Evaluated once against the starting destination; editing the folder box later does not
        // update the checkbox.
        reuse.Checked = File.Exists(Path.Combine(destination.Text, "launcher.ini"));
        Controls.Add(destination); Controls.Add(reuse);
        status = new Label { Left = 30, Top = 309, Width = 608, Height = 36, Text = "Your saves and customized settings are preserved when upgrading." };
        progress = new ProgressBar { Left = 30, Top = 360, Width = 465, Height = 22 };
        install = new Button { Text = "Install", Left = 528, Top = 350, Width = 110, Height = 38 };
        install.Click += BeginInstall;
        Controls.Add(status); Controls.Add(progress); Controls.Add(install);
        logDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Haze Recomp", "InstallerLogs", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N"));
        // Cancels every close attempt while the background install is running.
        FormClosing += delegate(object sender, FormClosingEventArgs e) { if (running) e.Cancel = true; };
    }

    /// <summary>
    /// Throws on quotes or line breaks, since they would break the command line. Trailing
    /// backslashes are trimmed because one right before the closing quote would escape it; for
    /// example C:\Games\Haze\ becomes "C:\Games\Haze".
    /// </summary>
    private static string Quote(string value)
    {
        if (value.IndexOf('"') >= 0 || value.IndexOf('\r') >= 0 || value.IndexOf('\n') >= 0) throw new Exception("Unsupported path.");
        return "\"" + value.TrimEnd('\\') + "\"";
    }

    private void Report(string message)
    {
        // BeginInvoke posts the update to the UI thread without waiting, so this is callable from
        // the background task and from process event threads.
        BeginInvoke(new Action(delegate { status.Text = message; }));
    }

    /// <summary>
    /// Appends both output streams to the named file in logDirectory, which must already exist.
    /// Stdout lines ending in "..." also go to the status label. The caller interprets the exit
    /// code.
    /// </summary>
    private int Run(string file, string arguments, string log)
    {
        using (var writer = new StreamWriter(Path.Combine(logDirectory, log), true))
        using (var process = new Process())
        {
            process.StartInfo = new ProcessStartInfo(file, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            // Output and error events can fire on different threads, so writes to the shared
            // writer are serialized.
            var guard = new object();
            process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) { lock (guard) writer.WriteLine(e.Data); if (e.Data.EndsWith("...")) Report(e.Data); } };
            process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) lock (guard) writer.WriteLine(e.Data); };
            process.Start(); process.BeginOutputReadLine(); process.BeginErrorReadLine();
            // 3,600,000 ms is one hour; on timeout the process is killed and the wait repeated
            // before throwing.
            if (!process.WaitForExit(3600000)) { process.Kill(); process.WaitForExit(); throw new Exception("Installation timed out. See logs: " + logDirectory); }
            // The untimed wait lets the asynchronous output handlers finish before the writer is
            // disposed.
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    private async void BeginInstall(object sender, EventArgs e)
    {
        // After a successful install the button launches HazeLauncher.exe from the install folder
        // and closes the window.
        if (complete) { Process.Start(new ProcessStartInfo(Path.Combine(destination.Text, "HazeLauncher.exe")) { WorkingDirectory = destination.Text }); Close(); return; }
        // Control values are read here on the UI thread because the background delegate must not
        // touch controls.
        string isoPath = iso.Text, target; bool keep = reuse.Checked;
        try
        {
            target = Path.GetFullPath(destination.Text);
            // Rejects a drive root: for D:\ both the full path and its root trim to D:, so they
            // match.
            if (target.TrimEnd('\\') == Path.GetPathRoot(target).TrimEnd('\\')) throw new Exception("Choose an application folder, not a drive root.");
            // Quote is called only for its check, so a path it cannot pass fails now rather than
            // mid-install.
            Quote(target); Quote(isoPath);
            if (!keep && !File.Exists(isoPath)) throw new Exception("Choose your Haze USA ISO first.");
            // Keeping the prepared game needs no ISO but requires an existing launcher.ini in the
            // target.
            if (keep && !File.Exists(Path.Combine(target, "launcher.ini"))) throw new Exception("No existing game configuration at this location. Choose an ISO for first installation.");
        }
        catch (Exception error) { MessageBox.Show(this, error.Message, Text); return; }
        running = true;
        install.Enabled = browse.Enabled = iso.Enabled = destination.Enabled = reuse.Enabled = false;
        progress.Style = ProgressBarStyle.Marquee;
        // A fresh GUID-named folder per click, so retries never reuse a partial extraction.
        string temporary = Path.Combine(Path.GetTempPath(), "HazeSetup-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(logDirectory);
            // Exceptions thrown inside the task are rethrown at the await and reach the catch
            // below on the UI thread.
            await Task.Run(delegate
            {
                Report("Preparing the installer...");
                Directory.CreateDirectory(temporary);
                using (var payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
                using (var archive = new ZipArchive(payload, ZipArchiveMode.Read)) archive.ExtractToDirectory(temporary);
                string extractedMsi = Path.Combine(temporary, "HazeRecomp.msi");
                string msiHash;
                // The uppercase hex digest without dashes names the cache folder, so an identical
                // MSI maps to the same folder on every run and the overwrite simply refreshes it.
                using (var digest = SHA256.Create()) using (var package = File.OpenRead(extractedMsi)) msiHash = BitConverter.ToString(digest.ComputeHash(package)).Replace("-", "");
                string payloadDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Haze Recomp", "InstallerCache", msiHash);
                Directory.CreateDirectory(payloadDir);
                string msi = Path.Combine(payloadDir, "HazeRecomp.msi");
                File.Copy(extractedMsi, msi, true);
                // Checked against the cached copy before installing; when installed, the reinstall
                // properties are added to the msiexec command.
                bool previousInstall = IsInstalled(msi);
                string system = Environment.GetFolderPath(Environment.SpecialFolder.System);
                Report("Installing the launcher and game files...");
                // Runs silently without restarting, writes the verbose MSI log as msi.log, and
                // captures msiexec's own output in msi-process.log.
                int msiResult = Run(Path.Combine(system, "msiexec.exe"), "/i " + Quote(msi) + (previousInstall ? " REINSTALL=ALL REINSTALLMODE=vamus" : "") + " /qn /norestart INSTALLFOLDER=" + Quote(target) + " /l*v " + Quote(Path.Combine(logDirectory, "msi.log")), "msi-process.log");
                // Exit codes 0 and 3010 are accepted; any other code fails the install.
                if (msiResult != 0 && msiResult != 3010) throw new Exception("Windows Installer failed (" + msiResult + ").");
                string defaults = Path.Combine(target, "defaults", "config");
                string live = Path.Combine(target, "config");
                Directory.CreateDirectory(live);
                // Default ini files are copied only where no live file exists, so customized
                // settings survive upgrades; a missing defaults folder throws.
                foreach (string source in Directory.GetFiles(defaults, "*.ini"))
                {
                    string dest = Path.Combine(live, Path.GetFileName(source));
                    if (!File.Exists(dest)) File.Copy(source, dest);
                }
                if (!keep)
                {
                    Report("Preparing your game and downloading firmware...");
                    string script = Path.Combine(temporary, "scripts/setup.ps1");
                    int result = Run(Path.Combine(system, "WindowsPowerShell/v1.0/powershell.exe"), "-NoProfile -ExecutionPolicy Bypass -File " + Quote(script) + " -Iso " + Quote(isoPath) + " -InstallDirectory " + Quote(target) + " -DownloadFirmware -NoGui", "setup.log");
                    if (result != 0) throw new Exception("Game preparation failed. Your previous configuration and saves were kept. Run this installer to retry.");
                }
                // The launcher check runs even when the prepared game is kept, so a stale
                // configuration still fails here.
                int check = Run(Path.Combine(target, "HazeLauncher.exe"), "--check --no-ui", "launcher-check.log");
                if (check != 0) throw new Exception("The launcher could not validate the prepared game. Run the installer again with your ISO.");
            });
            // Shows the normalized full path that was actually used.
            destination.Text = target;
            status.Text = "Installation complete. Haze is ready to play.";
            progress.Style = ProgressBarStyle.Continuous; progress.Value = 100; complete = true;
            install.Text = "Play Haze";
        }
        catch (Exception error)
        {
            status.Text = "Installation did not complete. You can retry with the same ISO.";
            progress.Style = ProgressBarStyle.Continuous;
            MessageBox.Show(this, error.Message + "\n\nInstaller logs: " + logDirectory, "Installation failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // The Install button is not re-enabled here; finally does that for both outcomes.
            browse.Enabled = iso.Enabled = destination.Enabled = reuse.Enabled = true;
        }
        finally
        {
            running = false; install.Enabled = true;
            // Only the temp extraction is removed, and deletion errors are ignored; the cached MSI
            // and the logs remain.
            try { if (Directory.Exists(temporary)) Directory.Delete(temporary, true); } catch { }
        }
    }
}
