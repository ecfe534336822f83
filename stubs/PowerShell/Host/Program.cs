// Stand-in for the PowerShell console host: each argument is one command line, run in one
// runspace; what a command writes is printed through Out-String, an error goes to stderr.
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace PowerShellHost
{
    class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            Runspace runspace = RunspaceFactory.CreateRunspace();
            runspace.Open();
            try
            {
                foreach (string line in args)
                {
                    Pipeline pipeline = runspace.CreatePipeline();
                    pipeline.Commands.AddScript(line);
                    pipeline.Commands.Add("Out-String");
                    foreach (PSObject result in pipeline.Invoke())
                        Console.Write(result);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            finally
            {
                runspace.Close();
            }
            return 0;
        }
    }
}
