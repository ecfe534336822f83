/*
 * Calls the static dlgMain.initData and then SyncDataWithSCOM, in that order, with no parameters
 * or output.
 */
using System.Management.Automation;
using SSM_SCOM_Connector_Service;

namespace ZalriLio
{
    [Cmdlet(VerbsCommon.Get, "SyncDataToSCOM")]
    public class Get_SyncDataToSCOM : PSCmdlet
    {
        protected override void ProcessRecord()
        {
            dlgMain.initData();
            dlgMain.SyncDataWithSCOM();
        }
    }
}
