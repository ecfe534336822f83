using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EldetoUtility;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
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

    public static readonly string SampleData = Path.Combine(Root, "stubs", "SSMServer", "data.json");

    /// <summary>The sample data with other HostOIDs, ServiceOIDs, EventOIDs and LicenseIds.</summary>
    public static string OtherData()
    {
        string text = File.ReadAllText(SampleData).Replace("\"H100", "\"H200").Replace("\"S100", "\"S200").Replace("\"E200", "\"E900").Replace("\"L300", "\"L900");
        string path = Path.Combine(InstallDir, "data2.json");
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>An SSM stand-in, listening once it has printed its start line.</summary>
    public static Process StartSSM(string ip, string dataFile)
    {
        ProcessStartInfo start = new ProcessStartInfo("mono", Path.Combine(Bin, "SSMServer.exe") + " " + ip + " " + dataFile);
        start.UseShellExecute = false;
        start.RedirectStandardOutput = true;
        Process process = Process.Start(start);
        Assert.StartsWith("SSM stand-in listening", process.StandardOutput.ReadLine());
        return process;
    }

    /// <summary>The SSM list as the connector saves it: the password encrypted, the file too.</summary>
    public static void SaveList(params string[] ips)
    {
        using (StreamWriter writer = new StreamWriter(AEScrypto.EncryptStream(File.Create(Path.Combine(InstallDir, "cfgfile.txt")))))
        {
            foreach (string ip in ips)
                writer.WriteLine(ip + ";admin;" + AEScrypto.Encrypt("ssmpass"));
        }
    }

    /// <summary>A new SCOM, with no management pack.</summary>
    public static void NewScom()
    {
        File.Delete(Path.Combine(InstallDir, "scom", "scom-standin-state.json"));
    }

    /// <summary>A new SCOM with the management pack installed by InstallMP.</summary>
    public static void NewScomWithPack()
    {
        NewScom();
        InstallMP("install");
    }

    /// <summary>A new ETW session file; its lines split into fields.</summary>
    public static Func<List<string[]>> NewSession()
    {
        string path = Path.Combine(InstallDir, "etw-" + Guid.NewGuid().ToString("N") + ".log");
        Environment.SetEnvironmentVariable("ETW_STANDIN_LOG", path);
        return () => File.Exists(path) ? File.ReadAllLines(path).Select(l => l.Split('\t')).ToList() : new List<string[]>();
    }

    /// <summary>The objects of a SCOM class, each as its property values by name.</summary>
    public static List<Dictionary<string, string>> Objects(string className)
    {
        ManagementPackClass mpClass = new ManagementGroup("localhost").EntityTypes.GetClasses(new ManagementPackClassCriteria("Name = '" + className + "'"))[0];
        return new EnterpriseManagementGroup("localhost").EntityObjects.GetObjectReader<EnterpriseManagementObject>(mpClass, ObjectQueryOptions.Default)
            .Select(o => o.GetProperties().Zip(o.Values, (p, v) => new { p, v }).ToDictionary(x => x.p.ToString(), x => (string)x.v.Value)).ToList();
    }

    /// <summary>
    /// Answers the next window of type T that opens, from the window's own message loop, a tick
    /// after it is seen: a window's Load can run the message loop (Application.DoEvents) itself.
    /// </summary>
    public static void Answer<T>(Action<T> answer) where T : Form
    {
        Timer timer = new Timer();
        timer.Interval = 100;
        T seen = null;
        timer.Tick += (sender, e) =>
        {
            if (seen != null && seen.Visible)
            {
                timer.Stop();
                answer(seen);
            }
            seen = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
        };
        timer.Start();
    }

    public static T Find<T>(Form form, string name) where T : Control
    {
        return (T)form.Controls.Find(name, true)[0];
    }

    public static void Stop(params Process[] processes)
    {
        foreach (Process process in processes.Where(p => !p.HasExited))
        {
            process.Kill();
            process.WaitForExit();
        }
    }
}
