/*
 * Shows a new dlgMain through ShowDialog after calling SetDebug(true) on it; no parameters and no
 * pipeline output.
 */
using System.Management.Automation;
using SSM_SCOM_Connector_Service;

namespace ZalriLio
{
    [Cmdlet(VerbsCommon.Get, "SCOMPluginUI")]
    public class Get_SCOMPluginUI : PSCmdlet
    {
        protected override void ProcessRecord()
        {
            dlgMain ssmMainUI = new dlgMain();
            ssmMainUI.SetDebug(true);
            ssmMainUI.ShowDialog();
        }
    }
}
