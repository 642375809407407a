/*
 * Installs by unpacking a zip embedded as the manifest resource "repo.zip" into a chosen folder,
 * then runs the setup.ps1 it contains through PowerShell. Main parses the arguments and takes the
 * folder from --dir or from AskFolder. It rejects any path containing a space, extracts the
 * archive, then starts PowerShell in the same console and returns its exit code. Every argument
 * except --dir and its value is forwarded to the script. Failures before that handoff go through
 * Finish, which prints the message and waits for Enter unless -NoPause was given or input is
 * redirected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;

// Quake 4 (Xbox 360) for PC - setup launcher.
// Chooses a folder (AFTER its own console window is up, so the user sees what it is),
// unpacks the embedded tree, and runs setup.ps1 (which installs the project and builds the game).
internal static class Quake4Setup
{
    private const string DefaultDir = @"C:\Quake4Recomp"; // keep this path free of spaces

    [STAThread]
    private static int Main(string[] args)
    {
        Console.Title = "Quake 4 (Xbox 360) for PC - Setup 0.2.0";
        Console.WriteLine("Quake 4 (Xbox 360) for PC - Setup 0.2.0");
        Console.WriteLine("=======================================");
        Console.WriteLine();
        Console.WriteLine("This installs the project and builds the game on this PC from YOUR OWN copy");
        Console.WriteLine("of the Xbox 360 version of Quake 4 (your ISO, or default.xex from an extracted");
        Console.WriteLine("copy). It contains no game files and no game code.");
        Console.WriteLine();

        string dir = null;
        List<string> passthrough = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            // --dir takes the next argument as the folder, and a later --dir overrides an earlier
            // one. A trailing --dir with no value is forwarded to the script like any other
            // argument.
            if (string.Equals(args[i], "--dir", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) { dir = args[++i]; continue; }
            passthrough.Add(args[i]);
        }

        if (dir == null) dir = AskFolder();
        if (dir == null) return Finish("No folder chosen.", 1, passthrough);
        // This check runs after the folder is chosen, so a folder picked in the dialog is held to
        // the same rule as one given with --dir.
        if (dir.IndexOf(' ') >= 0) return Finish("Please choose a folder whose path has no spaces (for example C:\\Quake4Recomp).", 1, passthrough);

        try
        {
            Directory.CreateDirectory(dir);
            Console.WriteLine("Unpacking into " + dir + " ...");
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("repo.zip"))
            using (ZipArchive zip = new ZipArchive(s, ZipArchiveMode.Read))
            {
                // The folder is resolved once so that each entry's full path can be compared
                // against this same prefix.
                string full = Path.GetFullPath(dir);
                foreach (ZipArchiveEntry e in zip.Entries)
                {
                    string outPath = Path.GetFullPath(Path.Combine(full, e.FullName));
                    if (!outPath.StartsWith(full, StringComparison.OrdinalIgnoreCase)) continue; // path traversal guard
                    // An entry with an empty Name is a folder entry, whose FullName ends in a
                    // separator, so only its directory is created.
                    if (string.IsNullOrEmpty(e.Name)) { Directory.CreateDirectory(outPath); continue; }
                    // Parent folders are created first because ExtractToFile does not create them.
                    // The true flag overwrites existing files, so running again into the same
                    // folder replaces them.
                    Directory.CreateDirectory(Path.GetDirectoryName(outPath));
                    e.ExtractToFile(outPath, true);
                }
            }
        }
        catch (Exception ex) { return Finish("Could not unpack: " + ex.Message, 1, passthrough); }

        string setup = Path.Combine(Path.GetFullPath(dir), "setup.ps1");
        // -NoProfile keeps user profile scripts out of the run, and Bypass applies only to this
        // PowerShell process. Under the quoting below, an argument a"b becomes "a\"b" and C:\x\
        // becomes "C:\x\\", so a trailing backslash cannot escape the closing quote.
        string psArgs = "-NoProfile -ExecutionPolicy Bypass -File \"" + setup + "\"";
        // Each passed-through argument is quoted on its own, with embedded quotes
        // backslash-escaped and the backslashes before a quote or the closing quote doubled.
        foreach (string p in passthrough) psArgs += " \"" + Regex.Replace(Regex.Replace(p, @"(\\*)""", "$1$1\\\""), @"(\\+)$", "$1$1") + "\"";
        Console.WriteLine("Starting the setup...");

        ProcessStartInfo psi = new ProcessStartInfo("powershell.exe", psArgs);
        // With shell execution off and no new window requested, PowerShell shares this console, so
        // its output appears here.
        psi.UseShellExecute = false;
        psi.WorkingDirectory = dir;
        try
        {
            using (Process p = Process.Start(psi))
            {
                p.WaitForExit();
                // The script's exit code becomes the launcher's own, and this path skips Finish,
                // so there is no pause after setup.
                return p.ExitCode;
            }
        }
        catch (Exception ex) { return Finish("Could not start PowerShell: " + ex.Message, 1, passthrough); }
    }

    private static string AskFolder()
    {
        Console.WriteLine("Choose where to install (default C:\\Quake4Recomp).");
        using (FolderBrowserDialog d = new FolderBrowserDialog())
        {
            d.Description = "Choose a folder for Quake 4 (Xbox 360) for PC. About 15 GB of free space is needed while building.\nUse a path without spaces, for example C:\\Quake4Recomp.";
            d.ShowNewFolderButton = true;
            // The default folder is created so the dialog can preselect it. If creating it fails,
            // the error is ignored and the dialog still opens.
            try { Directory.CreateDirectory(DefaultDir); } catch { }
            d.SelectedPath = DefaultDir;
            // Cancelling or closing the dialog returns null, which Main reports as no folder
            // chosen.
            if (d.ShowDialog() != DialogResult.OK) return null;
            return d.SelectedPath;
        }
    }

    private static int Finish(string message, int code, List<string> passthrough)
    {
        Console.WriteLine();
        Console.WriteLine(message);
        // The pause is skipped when -NoPause appears among the forwarded arguments in any letter
        // case, or when input is redirected, so scripted runs do not block on ReadLine.
        if (!passthrough.Exists(delegate(string s) { return string.Equals(s, "-NoPause", StringComparison.OrdinalIgnoreCase); }) && !Console.IsInputRedirected)
        { Console.WriteLine("Press Enter to close."); Console.ReadLine(); }
        return code;
    }
}
