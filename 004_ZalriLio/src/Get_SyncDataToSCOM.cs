using System.Management.Automation;

namespace ZalriLio
{
    [Cmdlet(VerbsCommon.Get, "SyncDataToSCOM")]
    public class Get_SyncDataToSCOM : PSCmdlet
    {
        protected override void ProcessRecord()
        {
            dlgMain.initData();
            dlgMain.SyncDataToSCOM();
        }
    }
}
