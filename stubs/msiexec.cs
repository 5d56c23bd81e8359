// Stand-in for Windows Installer's msiexec.exe: installs a package as the Haze Recomp installer asks, with msitools.
// /i PACKAGE, PROPERTY=VALUE (INSTALLFOLDER), /l*v LOG; other switches are accepted. The package's files go into
// INSTALLFOLDER, its HKCU registry values are written, and its ProductCode is recorded for the msi.dll stand-in.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

static class Msiexec
{
    static string log;

    static int Main(string[] args)
    {
        string package = null; var properties = new Dictionary<string, string>();
        // Only INSTALLFOLDER of the PROPERTY=VALUE arguments is used; the real msiexec also acts
        // on others such as REINSTALL and REINSTALLMODE, and on UI switches, which this stub
        // accepts but ignores.
        for (int i = 0; i < args.Length; i++)
            if (args[i] == "/i") package = args[++i];
            else if (args[i].StartsWith("/l")) log = args[++i];
            else if (args[i].Contains("=")) properties[args[i].Remove(args[i].IndexOf('='))] = args[i].Substring(args[i].IndexOf('=') + 1);
        Log("Command Line: " + string.Join(" ", args));
        // A failure gives exit code 1 here, whereas the real msiexec returns 1603 for a failed
        // installation.
        try
        {
            string target = properties["INSTALLFOLDER"], layout = "";
            var directories = Table(package, "Directory").ToDictionary(row => row[0]);
            for (var id = "INSTALLFOLDER"; directories[id][1] != ""; id = directories[id][1])
            {
                var name = directories[id][2].Split(':')[0].Split('|').Last();
                if (name != ".") layout = Path.Combine(name, layout);
            }
            string staging = Path.Combine(Path.GetTempPath(), "msiexec-" + Guid.NewGuid().ToString("N"));
            Tool("msiextract", "-C \"" + staging + "\" \"" + package + "\"");
            string source = Path.Combine(staging, layout);
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string destination = Path.Combine(target, file.Substring(source.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                File.Copy(file, destination, true);
            }
            Directory.Delete(staging, true);
            foreach (var value in Table(package, "Registry").Where(row => row[1] == "1"))
                using (var key = Registry.CurrentUser.CreateSubKey(value[2])) key.SetValue(value[3], value[4].Replace("[INSTALLFOLDER]", target));
            string code = Table(package, "Property").First(row => row[0] == "ProductCode")[1];
            string records = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Windows Installer");
            Directory.CreateDirectory(records);
            File.WriteAllText(Path.Combine(records, code), package);
            Log("Product: " + code + " -- Installation completed successfully.");
            return 0;
        }
        catch (Exception error) { Log("Installation failed: " + error.Message); return 1; }
    }

    static void Log(string line)
    {
        if (log != null) File.AppendAllText(log, line + Environment.NewLine);
    }

    static string Tool(string file, string arguments)
    {
        var start = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using (var process = Process.Start(start))
        {
            string output = process.StandardOutput.ReadToEnd(), error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0) throw new Exception(file + " failed: " + error);
            return output;
        }
    }

    // The rows of one of the package's tables, as msiinfo exports them (three header lines, tab-separated columns)
    static IEnumerable<string[]> Table(string package, string table)
    {
        return Tool("msiinfo", "export \"" + package + "\" " + table).Split('\n').Skip(3).Where(line => line != "").Select(line => line.TrimEnd('\r').Split('\t'));
    }
}
