/*
 * Shows a new dlgMain through ShowDialog when the cmdlet runs; it takes no parameters and writes
 * nothing to the pipeline.
 */
using System.Management.Automation;
using SSM_SCOM_Connector_Service;

namespace ZalriLio
{
    [Cmdlet(VerbsCommon.Get, "Edit_SSM_Servers")]
    public class Get_Edit_SSM_Servers : PSCmdlet
    {
        protected override void ProcessRecord()
        {
            dlgMain ssmMainUI = new dlgMain();
            ssmMainUI.ShowDialog();
        }
    }
}
