using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.ConnectorFramework;
using Microsoft.EnterpriseManagement.Configuration;
using System.Management.Automation.Runspaces;
using System.Management.Automation;
using System.IO;
using Microsoft.Win32;

namespace InstallMP
{
    class OMCF
    {
        public static ManagementGroup m_managementGroup;
        public static MonitoringConnector m_monitoringConnector;
        public static IConnectorFrameworkManagement cfMgmt;
        /// <summary>
        /// Log file lives in the install folder read from the registry; if the value or the key is
        /// missing, "NA" is used and the log lands in a relative "NA" folder.
        /// </summary>
        static string mLogPath = Path.Combine((string)Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\EldetoDCMS", "Install_Dir", "NA") ?? "NA", "SSCS.log");

        /// <summary>
        /// Any failure to write the log is swallowed, so logging can never stop an install or
        /// removal.
        /// </summary>
        static public void writeResultToFile(string result)
        {
            try
            {
                using (StreamWriter sw = new StreamWriter(mLogPath, true))
                {
                    sw.Write(result + "\r\n");
                    sw.Close();
                    sw.Dispose();
                }
            }
            catch
            {
            }
        }


        public static void ConnectToManagementGroup(string managementServerName)
        {
            m_managementGroup = new ManagementGroup(managementServerName);
        }

        public static void CreateConnector()
        {
            // Fixed id so every run finds the same connector instead of registering a new one.
            Guid customConnectorGuid = new Guid("31e554a0-375d-49a1-ac28-12c8130d116f");
            cfMgmt = m_managementGroup.ConnectorFramework;
            // GetConnector throws ObjectNotFoundException when the id is unknown; that is the
            // signal to create it.
            try
            {
                // Try to retrieve the connector
                m_monitoringConnector = cfMgmt.GetConnector(customConnectorGuid);
            }
            catch (ObjectNotFoundException)
            {
                // Could not retrieve the connector, set it up
                ConnectorInfo ci = new ConnectorInfo();
                ci.Description = "This is a connector for SSM server";
                ci.DisplayName = "Eldeto SCOM Connector for SSM";
                ci.Name = "Eldeto SCOM Connector for SSM";
                m_monitoringConnector = cfMgmt.Setup(ci, customConnectorGuid);
            }
        }

        /// <summary>
        /// Needs CreateConnector to have run first, since it uses cfMgmt and m_monitoringConnector.
        /// </summary>
        public static void RemoveConnector()
        {
            cfMgmt.Cleanup(m_monitoringConnector);
        }

        private static string RunScript(string scriptText)
        {
            // create Powershell runspace
            Runspace runspace = RunspaceFactory.CreateRunspace();
            // open it
            runspace.Open();

            // create a pipeline and feed it the script text
            Pipeline pipeline = runspace.CreatePipeline();
            // Out-String turns every output object into text, so the results join into one
            // readable string for the log.
            pipeline.Commands.AddScript(scriptText);

            // add an extra command to transform the script
            // output objects into nicely formatted strings
            pipeline.Commands.Add("Out-String");

            // execute the script, closing the runspace even when the script throws
            Collection<PSObject> results;
            try
            {
                results = pipeline.Invoke();
            }
            finally
            {
                runspace.Close();
            }

            // convert the script result into a single string
            StringBuilder stringBuilder = new StringBuilder();
            // Each result is put on its own line; an empty result gives an empty string.
            foreach (PSObject obj in results)
            {
                stringBuilder.AppendLine(obj.ToString());
            }

            return stringBuilder.ToString();
        }

        public static void ImportMPIfNeed(string path)
        {
            writeResultToFile(RunScript("Set-ExecutionPolicy -Scope Process Unrestricted"));
            // Single quotes in the path are doubled so the path stays one literal inside the
            // quoted PowerShell argument.
            writeResultToFile(RunScript("Import-SCOMManagementPack -Fullname '" + (path ?? string.Empty).Replace("'", "''") + "'"));
        }

        public static void RemoveMPIfNeed()
        {
            writeResultToFile("remove mp ");
            ConnectToManagementGroup("localhost");
            CreateConnector();
            writeResultToFile("connect mg ");
            // Selects packs by exact name; only a single match is uninstalled.
            ManagementPackCriteria criteria = new ManagementPackCriteria("Name = 'Eldeto.DCMS.SSM'");
            writeResultToFile("new criteria ");

            // get all Management Packs using the criteria;
            IList<ManagementPack> mplist = m_managementGroup.ManagementPacks.GetManagementPacks(criteria);
            // With zero or several matches nothing is removed, and this is only logged.
            if (mplist.Count != 1)
            {
                writeResultToFile("mg not equal one ");
                return;
            }
            writeResultToFile("start remove ");
            // An uninstall failure is logged and skipped, so "done" is written either way.
            try
            {
                // uninstall the ManagementPack
                m_managementGroup.ManagementPacks.UninstallManagementPack(mplist[0]);
            }
            catch (Exception e1)
            {
                writeResultToFile(e1 + " Exception caught.");

            }
            writeResultToFile("done");

        }
    }
}
