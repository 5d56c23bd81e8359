// Stand-in for Haze Recomp's launcher, which starts RPCS3 with the prepared game. --check --no-ui checks that
// launcher.ini beside it names a game image that exists; with no arguments it records in launcher.log that it started Haze.
using System;
using System.IO;
using System.Linq;

static class HazeLauncher
{
    static int Main(string[] args)
    {
        string folder = AppDomain.CurrentDomain.BaseDirectory, settings = Path.Combine(folder, "launcher.ini");
        string image = File.Exists(settings) ? File.ReadAllLines(settings).Where(line => line.StartsWith("Image=")).Select(line => Path.Combine(folder, line.Substring(6))).FirstOrDefault() : null;
        if (image == null || !File.Exists(image)) { Console.Error.WriteLine(image == null ? "launcher.ini names no game image." : "Game image not found: " + image); return 1; }
        if (args.Contains("--check")) { Console.WriteLine("Game image: " + image); return 0; }
        File.AppendAllText(Path.Combine(folder, "launcher.log"), "Started Haze with " + image + Environment.NewLine);
        return 0;
    }
}
