/*
 * Runs the launcher under mono as a child process with chosen arguments and PATH, then checks its
 * exit code and standard output. Each test gets its own random temp folder, which Start creates
 * and uses as the working directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Starts the built launcher as a user does: mono Setup.exe ARGS, input redirected, in a fresh folder.
public class SetupTests
{
    /// <summary>
    /// A Unix-style PATH with the stubs folder first, so its tools win over the system ones.
    /// </summary>
    private static readonly string WithStubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs")) + ":"
        + Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".dotnet/tools") + ":/usr/bin:/bin";
    /// <summary>
    /// xUnit makes a new instance per test, so no two tests share this folder.
    /// </summary>
    private readonly string work = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    private Process Start(string path, params string[] args)
    {
        Directory.CreateDirectory(work);
        ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppContext.BaseDirectory, "Setup.exe") + "\"");
        // Each argument is wrapped in quotes but not escaped.
        foreach (string a in args) psi.Arguments += " \"" + a + "\"";
        psi.UseShellExecute = false;
        psi.RedirectStandardInput = true;
        psi.RedirectStandardOutput = true;
        psi.WorkingDirectory = work;
        psi.EnvironmentVariables["PATH"] = path;
        return Process.Start(psi);
    }

    private int Run(out string output, params string[] args)
    {
        return Run(WithStubs, out output, args);
    }

    private int Run(string path, out string output, params string[] args)
    {
        using (Process p = Start(path, args))
        {
            // Reading all output before waiting keeps the child from blocking on a full pipe.
            output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return p.ExitCode;
        }
    }

    [Fact]
    public void InstallsIntoGivenFolderAndReturnsScriptCode()
    {
        string output;
        Assert.Equal(1, Run(out output, "--dir", work + "/game", "missing.xex"));
        Assert.Contains("No ISO or default.xex found: missing.xex", output);
        string game = Path.Combine(work, "default.xex");
        File.WriteAllText(game, "");
        // A relative --dir resolves against the working folder, as the next checks show.
        Assert.Equal(0, Run(out output, "--dir", "game", game, "-NoPause"));
        Assert.True(File.Exists(Path.Combine(work, "game/setup.ps1")));
        Assert.Contains("Running in " + work + "/game", output);
        Assert.Contains("Arguments: " + game + " -NoPause", output);
        Assert.Contains("Would build the game from " + game, output);
    }

    [Fact]
    public void TrailingDirReachesTheScript()
    {
        string output;
        // The launcher gets C:\Games\, a trailing backslash.
        Run(out output, "--dir", work + "/game", "x.xex", @"C:\Games\\", "--dir");
        // The doubled backslash sits before the quote that Start appends, where Windows-style
        // parsing turns two backslashes into one; the trailing --dir is passed on to the script.
        Assert.Contains(@"Arguments: x.xex C:\Games\ --dir", output);
    }

    [Fact]
    public void CancelledDialogEndsWithNoFolder()
    {
        using (Process p = Start(WithStubs))
        {
            // With no --dir the launcher opens a folder dialog; xdotool waits for it, then presses
            // Escape.
            Process.Start("xdotool", "search --sync --onlyvisible --name \"Browse For Folder\" key Escape").WaitForExit(60000);
            if (!p.WaitForExit(60000)) p.Kill();
            Assert.Contains("No folder chosen.", p.StandardOutput.ReadToEnd());
            Assert.Equal(1, p.ExitCode);
        }
    }

    [Fact]
    public void RefusesFolderWithSpace()
    {
        string output;
        Assert.Equal(1, Run(out output, "--dir", work + "/a b"));
        Assert.Contains("Please choose a folder whose path has no spaces", output);
        // The launcher refuses the path without creating the folder.
        Assert.False(Directory.Exists(work + "/a b"));
    }

    [Fact]
    public void ReportsMissingPowerShell()
    {
        string output;
        // This PATH leaves out the stubs folder.
        Assert.Equal(1, Run("/usr/bin:/bin", out output, "--dir", work + "/game"));
        Assert.Contains("Could not start PowerShell", output);
    }
}
