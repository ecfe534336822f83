/*
 * Drives the connector end to end. Each test starts SSM server processes that serve JSON host
 * data, resets the SCOM state with the pack installed and writes the encrypted server list. It
 * then runs the dlgMain sync or window and reads SCOM objects and event lines back. Sync, Object
 * and Counts wrap the static dlgMain calls and the Env.Objects lookups. Every test stops its
 * server processes in a finally block so the fixed loopback addresses are free for the next test,
 * and the tests rely on Env having turned off parallel runs.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.ConnectorFramework;
using SSM_SCOM_Connector_Service;
using ZalriLio;
using Xunit;

public class ConnectorTests
{
    static void Sync()
    {
        // initData runs before each sync, so a list saved by Env.SaveList between two syncs is
        // seen by the next one. The unreachable check in the second test relies on this.
        dlgMain.initData();
        dlgMain.SyncDataWithSCOM();
    }

    static Dictionary<string, string> Object(string className, string key, string value)
    {
        // Single throws when no object or more than one object matches, so every lookup also
        // asserts that the key value is unique within the class.
        return Env.Objects(className).Single(o => o[key] == value);
    }

    static int[] Counts()
    {
        // The class order fixes the meaning of each position, so {2, 4, 10, 6, 1} reads as two SSM
        // objects, four hosts, ten services, six NodePK objects and one DMS object.
        return new[] { "Eldeto.Server.SSM", "Eldeto.Server.Host", "Eldeto.Server.Service", "Eldeto.Server.NodePK", "Eldeto.Server.DMS" }
            .Select(c => Env.Objects(c).Count).ToArray();
    }

    /// <summary>SCOM discovers a computer besides this one.</summary>
    static void AddComputer(string name)
    {
        ManagementGroup mg = new ManagementGroup("localhost");
        // GetClasses returns a list, and indexing [0] throws if the computer class is absent.
        ManagementPackClass computer = mg.EntityTypes.GetClasses(new ManagementPackClassCriteria("Name = 'Microsoft.Windows.Computer'"))[0];
        CreatableEnterpriseManagementObject other = new CreatableEnterpriseManagementObject(mg, computer);
        other[computer, "PrincipalName"].Value = name;
        IncrementalDiscoveryData idd = new IncrementalDiscoveryData();
        idd.Add(other);
        // Committing the incremental discovery data adds the computer, which has only
        // PrincipalName set, to the management group.
        idd.Commit(mg);
    }

    [Fact]
    public void SyncWritesEachSSMsDataIntoSCOMOnceAndRaisesItsEvents()
    {
        // OtherData rewrites the H100, S100, E200 and L300 prefixes, so objects that come from the
        // second server can be told apart, for example H2001.
        Process ssm1 = Env.StartSSM("127.0.0.1", Env.SampleData), ssm2 = Env.StartSSM("127.0.0.2", Env.OtherData());
        try
        {
            Env.NewScomWithPack();
            // With a second computer present, the DMS count of 1 and the single InsertDMSObject
            // log line show that the sync still makes exactly one DMS object.
            AddComputer("other.example");
            Env.SaveList("127.0.0.1", "127.0.0.2");
            // The returned reader gives the session's tab-split lines, or an empty list if nothing
            // was written. Field 1 is the event id.
            var events = Env.NewSession();
            Sync();

            Dictionary<string, string> ssm = Object("Eldeto.Server.SSM", "IP", "127.0.0.1");
            Assert.Equal(new[] { "2", "5" }, new[] { ssm["HostCount"], ssm["ServiceCount"] });
            Dictionary<string, string> host = Object("Eldeto.Server.Host", "HostOID", "H2001");
            // H2001 comes only from the second server's data, so its SSMAddress must be 127.0.0.2.
            Assert.Equal(new[] { "127.0.0.2", "node-a01", "Server", "10.20.0.11", "UP" }, new[] { host["SSMAddress"], host["HostName"], host["Type"], host["Address"], host["Status"] });
            Dictionary<string, string> service = Object("Eldeto.Server.Service", "ServiceOID", "S1002");
            Assert.Equal(new[] { "Power Supply", "CRITICAL", "H1001" }, new[] { service["ServiceName"], service["Status"], service["HostOID"] });
            Dictionary<string, string> nodePK = Object("Eldeto.Server.NodePK", "LicenseId", "L3002");
            Assert.Equal(new[] { "127.0.0.1", "H1002" }, new[] { nodePK["SSMAddress"], nodePK["HostOID"] });
            Assert.Equal(new[] { 2, 4, 10, 6, 1 }, Counts());
            // The log uses CRLF endings, so splitting on '\n' leaves '\r' on each line.
            Assert.Single(Env.Log("SSCS.log").Split('\n'), l => l == "InsertDMSObject\r");

            List<string[]> lines = events();
            // Field 4 of a 10001 event is the SSM address, and one UP event is expected per listed
            // server, in list order.
            Assert.Equal(new[] { "127.0.0.1", "127.0.0.2" }, lines.Where(l => l[1] == "10001" && l[6] == "UP").Select(l => l[4]));
            Assert.Equal(4, lines.Count(l => l[1] == "10002"));
            Assert.Equal(10, lines.Count(l => l[1] == "10003"));
            // The status text in field 6 selects the id expected in field 1. Both servers together
            // raise eight such events.
            Dictionary<string, string> idOfType = new Dictionary<string, string> { { "PROBLEM", "40001" }, { "RECOVERY", "40002" }, { "NOTIFICATION", "20001" } };
            List<string[]> serverEvents = lines.Where(l => idOfType.ContainsValue(l[1])).ToList();
            Assert.Equal(8, serverEvents.Count);
            Assert.All(serverEvents, l => Assert.Equal(idOfType[l[6]], l[1]));

            // A second sync over the same data must update the objects in place, leaving every
            // count unchanged.
            Sync();
            Assert.Equal(new[] { 2, 4, 10, 6, 1 }, Counts());
        }
        finally
        {
            Env.Stop(ssm1, ssm2);
        }
    }

    [Fact]
    public void DroppedHostTurnsUnreachableStoppedSSMDownAndUnlistedSSMUnreachable()
    {
        Process ssm1 = Env.StartSSM("127.0.0.1", Env.SampleData), ssm2 = Env.StartSSM("127.0.0.2", Env.OtherData());
        try
        {
            Env.NewScomWithPack();
            Env.SaveList("127.0.0.1", "127.0.0.2");
            Sync();
            Env.Stop(ssm1, ssm2);
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            Dictionary<string, object> data = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(Env.OtherData()));
            ((ArrayList)data["Hosts"]).RemoveAt(1);
            string dropped = Path.Combine(Env.InstallDir, "dropped.json");
            File.WriteAllText(dropped, serializer.Serialize(data));
            ssm2 = Env.StartSSM("127.0.0.2", dropped);

            var events = Env.NewSession();
            Sync();
            // A host that is missing from the reply is kept and marked UNREACHABLE, while the
            // remaining host stays UP.
            Assert.Equal("UNREACHABLE", Object("Eldeto.Server.Host", "HostOID", "H2002")["Status"]);
            Assert.Equal("UP", Object("Eldeto.Server.Host", "HostOID", "H2001")["Status"]);
            // For event 10002, field 5 is the host OID and field 7 is the new status.
            Assert.Contains(events(), l => l[1] == "10002" && l[5] == "H2002" && l[7] == "UNREACHABLE");
            Dictionary<string, string> down = Object("Eldeto.Server.SSM", "IP", "127.0.0.1");
            // A listed server that does not answer gets NA for both counts and a DOWN event.
            Assert.Equal(new[] { "NA", "NA" }, new[] { down["HostCount"], down["ServiceCount"] });
            Assert.Contains(events(), l => l[1] == "10001" && l[4] == "127.0.0.1" && l[6] == "DOWN");

            Env.SaveList("127.0.0.2");
            events = Env.NewSession();
            Sync();
            Assert.Contains(events(), l => l[1] == "10001" && l[4] == "127.0.0.1" && l[6] == "UNREACHABLE");
        }
        finally
        {
            Env.Stop(ssm1, ssm2);
        }
    }

    [Fact]
    public void WindowAddsAndDeletesServersAndSavesTheListEncrypted()
    {
        Process ssm1 = Env.StartSSM("127.0.0.1", Env.SampleData), ssm2 = Env.StartSSM("127.0.0.2", Env.OtherData());
        try
        {
            Env.NewScomWithPack();
            // Deleting the file makes the window start with an empty list.
            File.Delete(Path.Combine(Env.InstallDir, "cfgfile.txt"));
            dlgMain window = new dlgMain();
            window.Show();
            foreach (string ip in new[] { "127.0.0.1", "127.0.0.2" })
            {
                Env.Find<TextBox>(window, "txtIP").Text = ip;
                Env.Find<TextBox>(window, "txtUser").Text = "admin";
                Env.Find<TextBox>(window, "txtPassword").Text = "ssmpass";
                Env.Find<Button>(window, "btnAdd").PerformClick();
            }
            window.Close();
            // The whole file is encrypted, so no address appears in plain text.
            Assert.DoesNotContain("127.0.0.1", File.ReadAllText(Path.Combine(Env.InstallDir, "cfgfile.txt")));

            window = new dlgMain();
            window.Show();
            ListView list = Env.Find<ListView>(window, "lvSSMBuffer");
            // Subitem 1 is the user, and subitems 3 and 4 are the host and service counts, 2 and
            // 5, as each server reports them.
            Assert.Equal(new[] { "127.0.0.1;admin;2;5", "127.0.0.2;admin;2;5" },
                list.Items.Cast<ListViewItem>().Select(i => i.Text + ";" + i.SubItems[1].Text + ";" + i.SubItems[3].Text + ";" + i.SubItems[4].Text));
            list.Items[0].Selected = true;
            // Reopening the window afterwards shows that the delete was saved to the file.
            Env.Find<Button>(window, "btnDelete").PerformClick();
            window.Close();

            window = new dlgMain();
            window.Show();
            Assert.Equal("127.0.0.2", Env.Find<ListView>(window, "lvSSMBuffer").Items.Cast<ListViewItem>().Single().Text);
            window.Close();
        }
        finally
        {
            Env.Stop(ssm1, ssm2);
        }
    }

    [Fact]
    public void DebugWindowOpensTheObjectViewListingAClass()
    {
        Process ssm1 = Env.StartSSM("127.0.0.1", Env.SampleData);
        try
        {
            Env.NewScomWithPack();
            Env.SaveList("127.0.0.1");
            dlgMain window = new dlgMain();
            // Debug mode makes btnObjectView visible, which the window test in ZalriLioTests also
            // checks.
            window.SetDebug(true);
            window.Show();
            dlgMain.SyncDataWithSCOM();
            List<string> listed = null;
            // The answer is registered before the click, so the timer is already running when the
            // view opens.
            Env.Answer<dlgSCOMObjectView>(view =>
            {
                listed = Env.Find<ListView>(view, "lvSCOMObjects").Items.Cast<ListViewItem>().Select(i => i.Text).ToList();
                view.Close();
            });
            Env.Find<Button>(window, "btnObjectView").PerformClick();
            window.Close();
            Assert.Equal(new[] { "127.0.0.1" }, listed);
        }
        finally
        {
            Env.Stop(ssm1);
        }
    }
}
