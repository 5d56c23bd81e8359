using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// Runs under Mono and Xvfb with the stand-in Windows hosts and a throwaway HOME (see README)
public class InstallerTests
{
    /// <summary>
    /// Reaches private members, both instance and static: Main, IsInstalled, the form's fields and
    /// the message box's msgbox_text.
    /// </summary>
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    static readonly Type installer = Type.GetType("Installer, HazeRecompInstaller");
    static readonly string home = Environment.GetEnvironmentVariable("HOME"), data = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    /// <summary>
    /// window is the first open form, the installer's main window; top is the last, a dialog in
    /// front of it, or window itself when none is open.
    /// </summary>
    static Form window, top;

    // The runner starts in the tests' folder; the installer runs, as start.sh runs it, from the stand-in system folder
    static InstallerTests() { Directory.SetCurrentDirectory(Path.Combine(Path.GetDirectoryName(typeof(InstallerTests).Assembly.Location), "../../../../stubs/system")); }

    /// <summary>
    /// The string array is wrapped in an object array, so Invoke passes it as Main's single
    /// argument.
    /// </summary>
    static object Main(params string[] args) { return installer.GetMethod("Main", Private).Invoke(null, new object[] { args }); }

    // Runs the installer's Main and takes the steps in turn from its message loop; a step answers false until what it
    // waits for has come. After two minutes the form in front is closed, so that a broken job ends the run.
    static void Run(params Func<bool>[] steps)
    {
        // next is the index of the step that is still waiting.
        int next = 0; var deadline = DateTime.Now.AddMinutes(2);
        using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
        {
            timer.Tick += delegate
            {
                var forms = Application.OpenForms.Cast<Form>().ToArray();
                // Ticks before the installer's form appears do nothing, but the deadline keeps
                // running.
                if (forms.Length == 0) return;
                window = forms[0]; top = forms.Last();
                // Past the deadline every tick closes the front form, dialogs first and then the
                // main window, so Main returns and the step count check below fails.
                if (DateTime.Now > deadline) top.Close();
                else if (next < steps.Length && steps[next]()) next++;
            };
            timer.Start();
            // Main blocks in the message loop until the main window closes; the timer ticks inside
            // that loop.
            Assert.Equal(0, Main());
            Assert.Equal(steps.Length, next);
        }
    }

    /// <summary>
    /// GetValue ignores its target for static fields and reads instance fields from the main
    /// window.
    /// </summary>
    static T Field<T>(string name) { return (T)installer.GetField(name, Private).GetValue(window); }
    /// <summary>
    /// The click is queued with BeginInvoke, so the step returns at once even if the click opens a
    /// modal box.
    /// </summary>
    static bool Press(Button button) { button.BeginInvoke(new Action(button.PerformClick)); return true; }
    static bool Click(string name) { return Press(Field<Button>(name)); }
    /// <summary>
    /// An empty image is used when an earlier installation is to be reused.
    /// </summary>
    static Func<bool> Start(string image) { return () => { Field<TextBox>("iso").Text = image; return Click("install"); }; }
    static bool Done() { return Field<bool>("complete"); }
    static bool Close() { window.Close(); return true; }

    // Notes the caption and text of the message box in front of the window, and closes it
    static Func<bool> Box(List<string> seen)
    {
        return () =>
        {
            if (top == window) return false;
            // msgbox_text is a private field of the message box form, read by reflection because
            // the box exposes no text property.
            seen.Add(top.Text + ": " + top.GetType().GetField("msgbox_text", Private).GetValue(top));
            top.Close(); return true;
        };
    }

    static string Location(string folder)
    {
        // The installer opens with this folder as its destination; the folder itself is not
        // created here.
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\HazeRecomp")) key.SetValue("InstallFolder", folder);
        return folder;
    }

    static string Folder() { return Path.Combine(home, Guid.NewGuid().ToString("N")); }

    // A file that setup.ps1 takes for a disc image ("CD001" at byte 32769), or one that it refuses
    static string Image(bool disc)
    {
        var path = Path.Combine(Directory.CreateDirectory(Folder()).FullName, "haze.iso");
        // 36864 bytes are 18 sectors of 2048; 32769 is 16 × 2048 + 1, the identifier in the ISO
        // 9660 volume descriptor after its type byte. The refused file is 100 zero bytes, too
        // short to hold the mark.
        var bytes = new byte[36864]; Encoding.ASCII.GetBytes("CD001").CopyTo(bytes, 32769);
        File.WriteAllBytes(path, disc ? bytes : new byte[100]);
        return path;
    }

    [Fact]
    public void Verifies_its_payload() { Assert.Equal(0, Main("--verify-payload")); }

    [Fact]
    public void Opens_at_the_default_or_registered_location()
    {
        // Passing false makes the delete quiet when the key is missing, so the first run shows the
        // default folder.
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\HazeRecomp", false);
        var shown = new List<string>();
        Func<bool> look = () => { shown.Add(window.Text + "|" + Field<TextBox>("destination").Text + "|" + Field<CheckBox>("reuse").Checked); return Close(); };
        Run(look);
        var folder = Location(Directory.CreateDirectory(Folder()).FullName);
        // In the second run the reuse box is expected to be ticked, because the registered folder
        // holds a launcher.ini.
        File.WriteAllText(Path.Combine(folder, "launcher.ini"), "");
        Run(look);
        Assert.Equal(new[] { "Install Haze Recomp|" + Path.Combine(data, "Programs", "Haze Recomp") + "|False", "Install Haze Recomp|" + folder + "|True" }, shown);
    }

    [Fact]
    public void Browse_fills_the_iso_field()
    {
        var image = Image(true); string chosen = null;
        // The second step waits for the file dialog, types the path into its editable combo box
        // and presses its accept button. The third waits until the dialog is gone and the iso
        // field is filled.
        Run(() => Click("browse"), () =>
        {
            if (top == window) return false;
            top.Controls.OfType<ComboBox>().First(box => box.DropDownStyle == ComboBoxStyle.DropDown).Text = image;
            return Press((Button)top.AcceptButton);
        }, () => top == window && (chosen = Field<TextBox>("iso").Text) != "", Close);
        Assert.Equal(image, chosen);
    }

    [Fact]
    public void Refuses_bad_input_and_runs_nothing()
    {
        var folder = Location(Folder()); var seen = new List<string>(); string logs = null;
        var steps = new List<Func<bool>>();
        // Each tuple holds an image, a destination and the reuse flag: no image, the root as
        // destination, reuse with nothing installed, and a path containing a quote.
        foreach (var input in new[] { Tuple.Create("", folder, false), Tuple.Create(Image(true), "/", false), Tuple.Create("", folder, true), Tuple.Create(home + "/\".iso", folder, false) })
        {
            steps.Add(() => { Field<TextBox>("destination").Text = input.Item2; Field<CheckBox>("reuse").Checked = input.Item3; return Start(input.Item1)(); });
            steps.Add(Box(seen));
        }
        steps.Add(() => { logs = Field<string>("logDirectory"); return Close(); });
        Run(steps.ToArray());
        // Only the last word of each box's text is compared, one box for each refused input.
        Assert.Equal(new[] { "first.", "root.", "installation.", "path." }, seen.Select(text => text.Split(' ').Last()));
        // A refused input must create neither the log folder nor the destination.
        Assert.False(Directory.Exists(logs) || Directory.Exists(folder));
    }

    [Fact]
    public void Installs_from_an_iso()
    {
        var folder = Location(Folder()); string shown = null;
        Run(Start(Image(true)), Done, () => { shown = Field<Label>("status").Text + "|" + Field<Button>("install").Text; return Close(); });
        Assert.Equal("Installation complete. Haze is ready to play.|Play Haze", shown);
        Assert.True(File.Exists(Path.Combine(folder, "HazeLauncher.exe")) && File.Exists(Path.Combine(folder, "config", "haze.ini")));
        // The launcher's settings name the prepared game by a path relative to the install folder.
        Assert.Equal("Image=BLUS30094.iso", File.ReadAllText(Path.Combine(folder, "launcher.ini")).Trim());
        var cached = Directory.GetFiles(Path.Combine(data, "Haze Recomp", "InstallerCache"), "*.msi", SearchOption.AllDirectories).Single();
        // The cached package sits under a folder named by the SHA-256 of its bytes. BitConverter
        // gives uppercase hex with dashes, which are removed.
        using (var digest = SHA256.Create()) Assert.EndsWith(BitConverter.ToString(digest.ComputeHash(File.ReadAllBytes(cached))).Replace("-", "") + "/HazeRecomp.msi", cached);
        Assert.True((bool)installer.GetMethod("IsInstalled", Private).Invoke(null, new object[] { cached }));
    }

    [Fact]
    public void Upgrades_keeping_the_prepared_game()
    {
        var folder = Location(Folder()); string logs = null;
        Run(Start(Image(true)), Done, Close);
        var settings = Path.Combine(folder, "config", "haze.ini");
        File.WriteAllText(settings, "edited");
        // The first step waits until the installer ticks reuse for the existing install. The
        // asserts then need a reinstall in msi.log, the edited settings kept and no setup.log, so
        // the game was not prepared again.
        Run(() => Field<CheckBox>("reuse").Checked, Start(""), Done, () => { logs = Field<string>("logDirectory"); return Close(); });
        Assert.Contains(" REINSTALL=ALL REINSTALLMODE=vamus ", File.ReadAllText(Path.Combine(logs, "msi.log")));
        Assert.Equal("edited", File.ReadAllText(settings));
        Assert.False(File.Exists(Path.Combine(logs, "setup.log")));
    }

    [Fact]
    public void Reports_a_failing_step_and_cleans_up()
    {
        Location(Folder()); var seen = new List<string>(); string logs = null, status = null; bool enabled = false;
        // Temporary HazeSetup folders are listed before the run, so any left by the failed install
        // would show up as a difference.
        var before = Directory.GetDirectories(Path.GetTempPath(), "HazeSetup-*");
        // The non-disc image makes game preparation fail. Its error box is recorded, and the last
        // step waits until the install button is enabled again.
        Run(Start(Image(false)), Box(seen), () => Field<Button>("install").Enabled, () =>
        {
            logs = Field<string>("logDirectory"); status = Field<Label>("status").Text;
            enabled = new[] { "iso", "destination", "reuse", "browse" }.All(name => Field<Control>(name).Enabled);
            return Close();
        });
        Assert.StartsWith("Installation failed: Game preparation failed.", seen.Single());
        Assert.EndsWith("Installer logs: " + logs, seen.Single());
        Assert.Equal("Installation did not complete. You can retry with the same ISO.", status);
        Assert.True(enabled);
        Assert.Equal(before, Directory.GetDirectories(Path.GetTempPath(), "HazeSetup-*"));
    }

    [Fact]
    public void Play_Haze_starts_the_launcher_and_closes()
    {
        var log = Path.Combine(Location(Folder()), "launcher.log");
        // After completion the install button becomes Play Haze, and pressing it starts the
        // launcher and closes the installer, which ends Main.
        Run(Start(Image(true)), Done, () => Click("install"));
        // The launcher runs as its own process, so its log is polled for up to 300 × 100 ms, 30
        // seconds.
        for (int wait = 0; wait < 300 && !File.Exists(log); wait++) Thread.Sleep(100);
        Assert.StartsWith("Started Haze with ", File.ReadAllText(log));
    }

    [Fact]
    public void Refuses_closing_while_installing()
    {
        Location(Folder()); bool open = false;
        // Once the running flag is set, closing the window must leave it visible; the run then
        // waits for completion and closes it.
        Run(Start(Image(true)), () => Field<bool>("running"), () => { window.Close(); open = window.Visible; return true; }, Done, Close);
        Assert.True(open);
    }
}
