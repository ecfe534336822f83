using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The machine as the README sets it up, once for the whole run: stubs/setup.sh on a new install
/// folder (before anything here reads the registry) and a new SCOM stand-in state.
/// </summary>
static class Env
{
    public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
    public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    public static readonly string InstallDir = Path.Combine(Path.GetTempPath(), "eldeto-tests-" + Guid.NewGuid().ToString("N"));

    static Env()
    {
        Run("bash", Path.Combine(Root, "stubs", "setup.sh") + " " + InstallDir);
        Environment.SetEnvironmentVariable("SCOM_STANDIN_DIR", Path.Combine(InstallDir, "scom"));
    }

    static string FindRoot(string dir)
    {
        return File.Exists(Path.Combine(dir, "EldetoDCMS.sln")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));
    }

    public static string Log(string name)
    {
        return File.ReadAllText(Path.Combine(InstallDir, name));
    }

    public static string Run(string program, string arguments)
    {
        ProcessStartInfo start = new ProcessStartInfo(program, arguments);
        start.UseShellExecute = false;
        start.RedirectStandardOutput = true;
        using (Process process = Process.Start(start))
        {
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return output;
        }
    }

    public static string InstallMP(string argument)
    {
        return Run("mono", Path.Combine(Bin, "InstallMP.exe") + " " + argument);
    }
}
