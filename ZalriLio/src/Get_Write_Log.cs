/*
 * Cmdlet that logs its message at level 1, so it is written only when the registry errlevel is 1
 * or higher.
 */
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using ZalriLio;


namespace ZalriLio
{
    [Cmdlet(VerbsCommon.Get, "Write_Log")]
    public class Get_Write_Log : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public string message;


        protected override void ProcessRecord()
        {
            Logfile.Log(message, 1);
        }
    }
}
