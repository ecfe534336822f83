/*
 * Runs the ZalriLio cmdlets in fresh PowerShell runspaces against one SSM server process on
 * 127.0.0.1. The SampleSSM class fixture starts that process once for the class and saves it as
 * the only list entry. Run returns the pipeline objects and stores the console text in printed.
 * Sample gives the expected report text from the sample JSON, and Exported gives what a cmdlet
 * wrote to the exports folder. Dialogs are answered through Env.Answer, which is registered before
 * Run so the timer is already going.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation.Runspaces;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using EldetoUtility;
using SSM_SCOM_Connector_Service;
using ZalriLio;
using Xunit;

/// <summary>An SSM stand-in on 127.0.0.1 with the sample data, saved as the SSM list.</summary>
public class SampleSSM : IDisposable
{
    /// <summary>
    /// The field initializer runs before the constructor body, so the server is listening before
    /// the list is saved.
    /// </summary>
    Process ssm = Env.StartSSM("127.0.0.1", Env.SampleData);

    public SampleSSM()
    {
        Env.SaveList("127.0.0.1");
    }

    public void Dispose()
    {
        Env.Stop(ssm);
    }
}

public class ZalriLioTests : IClassFixture<SampleSSM>
{
    /// <summary>
    /// Holds the console text of the latest Run only, because each call overwrites it.
    /// </summary>
    string printed;

    /// <summary>Imports the module and runs the line in a runspace; what the cmdlet prints goes to printed.</summary>
    List<object> Run(string line)
    {
        Runspace runspace = RunspaceFactory.CreateRunspace();
        runspace.Open();
        Pipeline pipeline = runspace.CreatePipeline();
        pipeline.Commands.AddScript("Import-Module '" + Path.Combine(Env.Bin, "ZalriLio.dll") + "'");
        pipeline.Commands.AddScript(line);
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        // The cmdlets print through Console, and the printed checks read from this writer. The old
        // writer is put back in finally, even if Invoke throws.
        Console.SetOut(output);
        try
        {
            // BaseObject unwraps each PSObject so that tests can cast to SSM_Device, oauth2 or
            // Dictionary.
            return pipeline.Invoke().Select(o => o.BaseObject).ToList();
        }
        finally
        {
            Console.SetOut(console);
            printed = output.ToString();
            // Each Run opens a new runspace and imports the module again.
            runspace.Close();
        }
    }

    static string Sample(string hostOID, string text)
    {
        Dictionary<string, object> data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Env.SampleData));
        // Single throws if the host OID is absent, and the report value is cast to string.
        return (string)((ArrayList)data["Hosts"]).Cast<Dictionary<string, object>>().Single(h => (string)h["HostOID"] == hostOID)[text];
    }

    static string Exported(string file)
    {
        return File.ReadAllText(Path.Combine(Env.InstallDir, "exports", file));
    }

    static void AnswerOK<T>(string filename = null) where T : Form
    {
        Env.Answer<T>(dialog =>
        {
            // When no filename is given, the dialog keeps its default file name.
            if (filename != null)
                Env.Find<TextBox>(dialog, "txtFilename").Text = filename;
            Env.Find<Button>(dialog, "btnOK").PerformClick();
        });
    }

    [Fact]
    public void SSM_DevicesListsTheSavedServers()
    {
        SSM_Device device = (SSM_Device)Run("Get-SSM_Devices").Single();
        // The list stores the password encrypted, and decrypting it gives back the value SaveList
        // wrote.
        Assert.Equal(new[] { "127.0.0.1", "admin", "ssmpass" }, new[] { device.IP, device.User, AEScrypto.Decrypt(device.Password) });
    }

    [Fact]
    public void SSM_StatusGivesTheTokenOrNGForAWrongPassword()
    {
        oauth2 token = (oauth2)Run("Get-SSM_Status 127.0.0.1 admin '" + AEScrypto.Encrypt("ssmpass") + "'").Single();
        // The values are compared as boxed objects, so expires_in must be an int.
        Assert.Equal(new object[] { "bearer", 43199, "read write" }, new object[] { token.token_type, token.expires_in, token.scope });
        Assert.Equal("NG", Run("Get-SSM_Status -ip 127.0.0.1 -usr admin -pwd '" + AEScrypto.Encrypt("wrong") + "'").Single());
    }

    [Fact]
    public void HostsAndServicesGiveTheSSMsDataOrNGForAnUnlistedIp()
    {
        Dictionary<string, object> hosts = (Dictionary<string, object>)Run("Get-Hosts 127.0.0.1").Single();
        Assert.Equal(new[] { "H1001", "H1002" }, ((ArrayList)hosts["data"]).Cast<Dictionary<string, object>>().Select(h => h["HostOID"]));
        Dictionary<string, object> services = (Dictionary<string, object>)Run("Get-Services 127.0.0.1 H1001").Single();
        Assert.Equal(new[] { "S1001", "S1002", "S1003" }, ((ArrayList)services["data"]).Cast<Dictionary<string, object>>().Select(s => s["ServiceOID"]));
        // An address that is not on the saved list gives NG rather than an exception.
        Assert.Equal("NG", Run("Get-Hosts 127.0.0.3").Single());
    }

    [Theory]
    [InlineData("AssetInfo")]
    [InlineData("SysUtil")]
    public void ReportIsPrintedAndExportedOrNGWithNoExportsFolder(string report)
    {
        Assert.Equal(Sample("H1001", report), Run("Get-" + report + " 127.0.0.1 H1001").Single());
        Assert.Equal(Sample("H1001", report), Exported(report + "_H1001.txt"));
        string exports = Path.Combine(Env.InstallDir, "exports");
        // Moving the folder away makes the export write fail. The folder is moved back in finally
        // so that later tests find it.
        Directory.Move(exports, exports + ".moved");
        try
        {
            Assert.Equal("NG", Run("Get-" + report + " 127.0.0.1 H1001").Single());
        }
        finally
        {
            Directory.Move(exports + ".moved", exports);
        }
    }

    [Theory]
    [InlineData("AssetInfo", false)]
    [InlineData("SysUtil", false)]
    [InlineData("BiosCfg", true)]
    [InlineData("BmcCfg", true)]
    [InlineData("BmcLog", true)]
    public void FailedExportJobGivesNG(string export, bool dialog)
    {
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        Dictionary<string, object> data = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(Env.SampleData));
        foreach (Dictionary<string, object> host in (ArrayList)data["Hosts"])
            host.Remove(export);
        string path = Path.Combine(Env.InstallDir, "no" + export + ".json");
        File.WriteAllText(path, serializer.Serialize(data));
        Process ssm = Env.StartSSM("127.0.0.2", path);
        try
        {
            Env.SaveList("127.0.0.1", "127.0.0.2");
            List<object> output = null;
            // The cmdlet runs on a background thread with a 30-second join, so a job that is
            // polled forever fails the test without stopping the test process.
            Thread run = new Thread(() =>
            {
                if (dialog)
                    AnswerOK<dlgCfgFile>();
                output = Run("Get-" + export + " 127.0.0.2 H1001");
            });
            run.IsBackground = true;
            run.Start();
            Assert.True(run.Join(30000), "Get-" + export + " still polls the failed job");
            Assert.Equal("NG", output.Single());
        }
        finally
        {
            // Puts the list back to the fixture's single server.
            Env.SaveList("127.0.0.1");
            Env.Stop(ssm);
        }
    }

    [Theory]
    [InlineData("BiosCfg")]
    [InlineData("BmcCfg")]
    [InlineData("BmcLog")]
    public void ExportDialogOKWritesTheDefaultFile(string export)
    {
        // Pressing OK with no filename writes exports/<export>_H1001.txt.
        AnswerOK<dlgCfgFile>();
        Assert.Equal(Sample("H1001", export), Run("Get-" + export + " 127.0.0.1 H1001").Single());
        Assert.Equal(Sample("H1001", export), Exported(export + "_H1001.txt"));
    }

    [Fact]
    public void ExportDialogCancelPrintsUserCanceled()
    {
        Env.Answer<dlgExportBiosCfg>(dialog => Env.Find<Button>(dialog, "btnCancel").PerformClick());
        // Cancel yields no pipeline output, only the printed message.
        Assert.Empty(Run("Get-BiosCfg 127.0.0.1 H1001"));
        Assert.Equal("User Canceled " + Environment.NewLine, printed);
    }

    [Fact]
    public void ChangeBiosCfgUploadsTheChosenFile()
    {
        string chosen = Path.Combine(Env.InstallDir, "NewBiosCfg.txt");
        File.WriteAllText(chosen, "BootMode=UEFI\nSecureBoot=Enabled");
        // The chosen path is typed into txtFilename before OK is pressed.
        AnswerOK<dlgChangeBiosCfg>(chosen);
        Run("Get-ChangeBiosCfg 127.0.0.1 H1002");
        Assert.Contains("BIOS configuration of node-a02 updated", printed);
        Assert.Contains("Note: You have to reboot", printed);
        AnswerOK<dlgExportBiosCfg>();
        // The following export returns the uploaded text, because the server process keeps the
        // change.
        Assert.Equal("BootMode=UEFI\nSecureBoot=Enabled", Run("Get-BiosCfg 127.0.0.1 H1002").Single());
    }

    [Fact]
    public void ClearBmcLogEmptiesTheLog()
    {
        Run("Get-ClearBmcLog 127.0.0.1 H1002");
        Assert.Contains("BMC log of node-a02 cleared", printed);
        AnswerOK<dlgExportBmcLog>();
        // After the clear, the exported log is an empty string.
        Assert.Equal("", Run("Get-BmcLog 127.0.0.1 H1002").Single());
    }

    [Fact]
    public void Write_LogAppendsAnEntry()
    {
        Run("Get-Write_Log 'fan replaced'");
        Assert.Contains("Log Entry : ", Env.Log("log.txt"));
        Assert.Contains("  :fan replaced", Env.Log("log.txt"));
    }

    [Theory]
    [InlineData("Get-Edit_SSM_Servers", false)]
    [InlineData("Get-SCOMPluginUI", true)]
    public void WindowOpensWithTheSSMList(string command, bool debug)
    {
        string listed = null;
        // The flag starts opposite to the expected value, so the assert fails if the answer never
        // runs.
        bool objectView = !debug;
        Env.Answer<dlgMain>(window =>
        {
            listed = Env.Find<ListView>(window, "lvSSMBuffer").Items[0].Text;
            objectView = Env.Find<Button>(window, "btnObjectView").Visible;
            window.Close();
        });
        Run(command);
        Assert.Equal("127.0.0.1", listed);
        Assert.Equal(debug, objectView);
    }

    [Fact]
    public void SyncDataToSCOMFillsSCOM()
    {
        Env.NewScomWithPack();
        Run("Get-SyncDataToSCOM");
        Assert.Equal("2", Env.Objects("Eldeto.Server.SSM").Single()["HostCount"]);
        // The sample data holds one SSM with hosts node-a01 and node-a02, in that order.
        Assert.Equal(new[] { "node-a01", "node-a02" }, Env.Objects("Eldeto.Server.Host").Select(h => h["HostName"]));
    }
}
