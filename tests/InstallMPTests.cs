/*
 * Checks the InstallMP tool against the SCOM state. install imports the Eldeto.DCMS.SSM pack
 * together with its Eldeto.Server.Host class, remove takes it out again, and remove with no pack
 * installed only writes a log line. Packs counts the packs that have that name.
 */
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Configuration;
using Xunit;

public class InstallMPTests
{
    static int Packs()
    {
        return new ManagementGroup("localhost").ManagementPacks.GetManagementPacks(new ManagementPackCriteria("Name = 'Eldeto.DCMS.SSM'")).Count;
    }

    [Fact]
    public void InstallImportsThePackAndRemoveUninstallsIt()
    {
        string output = Env.InstallMP("install");
        Assert.Contains("Importing mp:" + Env.InstallDir, output);
        Assert.EndsWith("Done\n", output);
        Assert.Equal(1, Packs());
        Assert.Equal(1, new ManagementGroup("localhost").EntityTypes.GetClasses(new ManagementPackClassCriteria("Name = 'Eldeto.Server.Host'")).Count);

        Env.InstallMP("remove");
        Assert.Equal(0, Packs());
        // Each line in SSCS.log ends with a space and CRLF.
        Assert.EndsWith("start remove \r\ndone\r\n", Env.Log("SSCS.log"));
    }

    [Fact]
    public void RemoveWithNoPackOnlyLogs()
    {
        Env.NewScom();
        Env.InstallMP("remove");
        Assert.EndsWith("mg not equal one \r\n", Env.Log("SSCS.log"));
        Assert.Equal(0, Packs());
    }
}
