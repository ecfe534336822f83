/*
 * Loads a list of monitored servers from an encrypted config file into in-memory list views and
 * keeps matching objects in a management group up to date through a connector-framework connector.
 * The list views lvSSMBuffer, lvHostBuffer, lvServiceBuffer, lvEventBuffer and lvNodePKBuffer act
 * as shared tables: initBufferColumns fixes their column order, and SyncDataWithSCOM reads them
 * back by position. initData must run first, since it connects to the local management group and
 * gets or creates the connector that every query and update uses. SyncDataWithSCOM then raises the
 * buffered events, inserts or updates SSM, host and service objects matched by IP or OID, and
 * marks objects missing from the buffers as UNREACHABLE. When the form closes, the server list is
 * written back encrypted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

using System.Management.Automation;
using System.Net;
using System.Net.NetworkInformation;
using System.IO;

using Microsoft.Win32;
using System.Security.Cryptography;

using System.Web.Script.Serialization;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

using System.ServiceProcess;
using System.Configuration.Install;
using System.Reflection;

using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.ConnectorFramework;
using Microsoft.EnterpriseManagement.Common;
using System.Linq;

using Microsoft.EnterpriseManagement.Configuration;
using EldetoUtility;
namespace SSM_SCOM_Connector_Service
{
    public partial class dlgMain : Form
    {
        /// <summary>
        /// Returns true when no row in the buffer holds Value in the column keyed Key, meaning the
        /// item is missing locally, and returns false at the first match. For example, with rows
        /// whose IP is "A" and "B", Value "C" logs one line and returns true, while "B" returns
        /// false. The lookup by key needs a column of that name, added by initBufferColumns or
        /// ListClassObjects.
        /// </summary>
        private static bool FoundUnreachableItem(ListView buffer, string Key, string Value)
        {
            foreach (ListViewItem item in buffer.Items)
            {
                // Exact, case-sensitive text comparison against the sub-item under the keyed
                // column.
                if (item.SubItems[buffer.Columns[Key].Index].Text.Equals(Value))
                {
                    return false;
                }
            }
            // Only the not-found path logs, so each missing item leaves exactly one log line per
            // check.
            GALNOVIK.writeResultToFile("FoundUnreachableItem " + Key + " " + Value, true);
            return true;
        }

        /// <summary>
        /// Same scan as FoundUnreachableItem with the result inverted and no logging: true at the
        /// first matching row, false for an empty buffer.
        /// </summary>
        private static bool FoundExistingItem(ListView buffer, string Key, string Value)
        {
            foreach (ListViewItem item in buffer.Items)
            {
                if (item.SubItems[buffer.Columns[Key].Index].Text.Equals(Value))
                {
                    return true;
                }
            }
            return false;

        }

        /// <summary>
        /// The order of the Add calls here is a contract, because SyncDataWithSCOM and
        /// dlgMain_FormClosing read sub-items by numeric index. Inserting a column in the middle
        /// shifts every later index those methods use.
        /// </summary>
        private static void initBufferColumns()
		{   
            // Clearing before adding lets a repeated call rebuild the columns instead of appending
            // a second set.
            lvSSMBuffer.Columns.Clear();
            Application.DoEvents();
            lvSSMBuffer.View = View.Details;
			
            // IP, User and Password come from the config file. HostCount and ServiceCount start as
            // "NA" in initData, and UpdateSSMObject treats a HostCount of "NA" as DOWN.
            lvSSMBuffer.Columns.Add("IP", "IP", 80, HorizontalAlignment.Left, -1);
            lvSSMBuffer.Columns.Add("User", "User", 80, HorizontalAlignment.Left, -1);
            lvSSMBuffer.Columns.Add("Password", "Password", 80, HorizontalAlignment.Left, -1);
            lvSSMBuffer.Columns.Add("HostCount", "HostCount", 80, HorizontalAlignment.Left, -1);
            lvSSMBuffer.Columns.Add("ServiceCount", "ServiceCount", 80, HorizontalAlignment.Left, -1);
			
            lvHostBuffer.Columns.Clear();
            Application.DoEvents();
            lvHostBuffer.View = View.Details;
			
            // SyncDataWithSCOM reads these as indexes 0 to 8 in this order. IP ties each host row
            // to its SSM row, and HostOID is the match key against existing objects.
            lvHostBuffer.Columns.Add("IP", "IP", 80, HorizontalAlignment.Left, -1);
            lvHostBuffer.Columns.Add("Status", "Status", 80, HorizontalAlignment.Left, -1);
            lvHostBuffer.Columns.Add("HostName", "HostName", 80, HorizontalAlignment.Left, -1);
            lvHostBuffer.Columns.Add("Type", "Type", 80, HorizontalAlignment.Left, -1);
            lvHostBuffer.Columns.Add("Address", "Address", 80, HorizontalAlignment.Left, -1);
            lvHostBuffer.Columns.Add("LastCheck", "LastCheck", 80, HorizontalAlignment.Left, -1);
            lvHostBuffer.Columns.Add("HostOID", "HostOID", 80, HorizontalAlignment.Left, -1);
            lvHostBuffer.Columns.Add("StatusInformation", "StatusInformation", 80, HorizontalAlignment.Left, -1);            
            lvHostBuffer.Columns.Add("StateType", "StateType", 80, HorizontalAlignment.Left, -1); 
			
            lvServiceBuffer.Columns.Clear();
            Application.DoEvents();
            lvServiceBuffer.View = View.Details;
			
            // Index 0 (IP) filters rows per SSM row during sync, and ServiceOID at index 5 is the
            // match key against existing service objects.
            lvServiceBuffer.Columns.Add("IP", "IP", 80, HorizontalAlignment.Left, -1);
            lvServiceBuffer.Columns.Add("Status", "Status", 80, HorizontalAlignment.Left, -1);
            lvServiceBuffer.Columns.Add("ServiceName", "ServiceName", 80, HorizontalAlignment.Left, -1);
            lvServiceBuffer.Columns.Add("HostName", "HostName", 80, HorizontalAlignment.Left, -1);
            lvServiceBuffer.Columns.Add("LastCheck", "LastCheck", 80, HorizontalAlignment.Left, -1);
            lvServiceBuffer.Columns.Add("ServiceOID", "ServiceOID", 80, HorizontalAlignment.Left, -1);
            lvServiceBuffer.Columns.Add("StatusInformation", "StatusInformation", 80, HorizontalAlignment.Left, -1);
            lvServiceBuffer.Columns.Add("StateType", "StateType", 80, HorizontalAlignment.Left, -1);
            lvServiceBuffer.Columns.Add("HostOID", "HostOID", 80, HorizontalAlignment.Left, -1);
            lvServiceBuffer.Columns.Add("HostAddress", "HostAddress", 80, HorizontalAlignment.Left, -1);
			
			lvEventBuffer.Columns.Clear();
			Application.DoEvents();
            lvEventBuffer.View = View.Details;
			
			// These seven columns are passed in this order as sub-items 0 to 6 to RaiseEvent.
			// Message at index 5 is the only one rewritten before sending.
			lvEventBuffer.Columns.Add("SSM/HostOID","SSM/HostOID", 80, HorizontalAlignment.Left, -1);
			lvEventBuffer.Columns.Add("EventOID","EventOID", 80, HorizontalAlignment.Left, -1);
			lvEventBuffer.Columns.Add("TargetOID","TargetOID", 80, HorizontalAlignment.Left, -1);
			lvEventBuffer.Columns.Add("Type","Type", 80, HorizontalAlignment.Left, -1);
			lvEventBuffer.Columns.Add("Severity","Severity", 80, HorizontalAlignment.Left, -1);
			lvEventBuffer.Columns.Add("Message","Message", 80, HorizontalAlignment.Left, -1);
			lvEventBuffer.Columns.Add("Time","Time", 80, HorizontalAlignment.Left, -1);

			lvNodePKBuffer.Columns.Clear();
			Application.DoEvents();
			lvNodePKBuffer.View = View.Details;

			// Columns for per-host key rows; in this file initData only clears the items.
			lvNodePKBuffer.Columns.Add("LicenseId", "LicenseId", 80, HorizontalAlignment.Left, -1);
			lvNodePKBuffer.Columns.Add("KeyName", "KeyName", 80, HorizontalAlignment.Left, -1);
			lvNodePKBuffer.Columns.Add("LastCheck", "LastCheck", 80, HorizontalAlignment.Left, -1);
			lvNodePKBuffer.Columns.Add("CreationDate", "CreationDate", 80, HorizontalAlignment.Left, -1);
			lvNodePKBuffer.Columns.Add("ExpirationDate", "ExpirationDate", 80, HorizontalAlignment.Left, -1);
			lvNodePKBuffer.Columns.Add("SwVersion", "SwVersion", 80, HorizontalAlignment.Left, -1);
			lvNodePKBuffer.Columns.Add("InvoiceNum", "InvoiceNum", 80, HorizontalAlignment.Left, -1); 	
		}

        /// <summary>
        /// Startup sequence: read the install directory, build the columns, connect, obtain the
        /// connector, then reload the server list. The connector has to exist before the reload,
        /// because ListClassObjects and the update methods dereference m_monitoringConnector
        /// directly.
        /// </summary>
        public static void initData()
        {
            // Registry.GetValue returns the "NA" default when the key exists but the value does
            // not. Install_Dir + cfgfile is the path used both for loading here and for saving on
            // close.
            Install_Dir = (String)Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\EldetoDCMS", "Install_Dir", "NA");

			initBufferColumns();
			
            ConnectToManagementGroup("localhost");
            CreateConnector();

            // With no config file, the buffers keep their current contents and no hosts are
            // fetched.
            if (File.Exists(Install_Dir + cfgfile))
            {               
                MemoryStream ms;
                AEScrypto.LoadFileAndDecrypt(Install_Dir + cfgfile, out ms);
                StreamReader rdr = new StreamReader(ms);
                try
                {
                    // All five buffers are emptied first, so a repeated initData does not
                    // duplicate rows.
                    lvSSMBuffer.Items.Clear();
                    lvHostBuffer.Items.Clear();
                    lvServiceBuffer.Items.Clear();
					lvEventBuffer.Items.Clear();
					lvNodePKBuffer.Items.Clear();
                    // Peek returns -1 at the end of the decrypted stream, which ends the loop.
                    while (rdr.Peek() >= 0)
                    {
                        // Each line is "ip;user;password", so "A;u;p" splits into {"A","u","p"}.
                        // Fields after the third are ignored. A line with fewer than three fields
                        // throws IndexOutOfRangeException, which leaves the loop with the reader
                        // still closed by the finally block.
                        string[] splits = rdr.ReadLine().Split(';');

                        ListViewItem newSSM = new ListViewItem(splits[0]);
                        newSSM.SubItems.Add(splits[1]);
                        newSSM.SubItems.Add(splits[2]);
                        // These two placeholders fill the HostCount and ServiceCount columns so
                        // that every row has five sub-items.
                        newSSM.SubItems.Add("NA");
                        newSSM.SubItems.Add("NA");
                        lvSSMBuffer.Items.Add(newSSM);

                        string v_Ip  = newSSM.SubItems[0].Text;
                        string v_Usr = newSSM.SubItems[1].Text;
                        string v_Pwd = newSSM.SubItems[2].Text;
                        // newSSM.Index is only meaningful after the item is added to lvSSMBuffer,
                        // which is why the Add comes before this call.
                        Get_Hosts(newSSM.Index, v_Ip, v_Usr, v_Pwd);						
                    }
                }
                finally
                {
                    // Closing in finally releases the decrypted stream even when a malformed line
                    // throws.
                    rdr.Close();
                }
            }
        }

        private void dlgMain_Load(object sender, EventArgs e)
        {
            // Lets the form process pending messages before initData blocks the UI thread.
            Application.DoEvents();
            initData();
        }

        /// <summary>
        /// Runs one sync pass in a fixed order: raise buffered events, make sure a DMS object
        /// exists for this machine, upsert SSM, host and service objects for each SSM row, then
        /// flag missing ones. The unreachable passes run last, so objects inserted in this pass
        /// already exist and are checked against the same buffers they came from.
        /// </summary>
        public static void SyncDataWithSCOM()
        {
			// Every later log call in the pass passes true; this first call alone passes false.
			GALNOVIK.writeResultToFile("", false);
            foreach (ListViewItem eventItem in lvEventBuffer.Items)
            {
                // Line breaks in the message are rewritten by three Replace calls applied in
                // sequence. The sub-item indexes 0 to 6 follow the lvEventBuffer column order.
                string message = eventItem.SubItems[5].Text.Replace("\r\n", Environment.NewLine).Replace("\r", Environment.NewLine).Replace("\n", Environment.NewLine);
                GALNOVIK.RaiseEvent(eventItem.SubItems[0].Text, eventItem.SubItems[1].Text, eventItem.SubItems[2].Text, eventItem.SubItems[3].Text, eventItem.SubItems[4].Text, message, eventItem.SubItems[6].Text);
            }
            // A throwaway buffer used only for the computer lookup; ListClassObjects fills both
            // its columns and its items.
            ListView SCOMComputersBuffer = new ListView();
            ListClassObjects("Eldeto.Server.DMS", ref lvSCOMdmsBuffer);
            // The DNS host name of this machine is compared with the Name column of existing DMS
            // objects. Only when none matches are computer objects searched.
            if (!FoundExistingItem(lvSCOMdmsBuffer, "Name", System.Net.Dns.GetHostEntry("LocalHost").HostName))
            {
                ListClassObjects("Microsoft.Windows.Computer", ref SCOMComputersBuffer);
                // InsertDMSObject runs once for each computer object whose text equals the local
                // host name. Every other computer only adds a "not found" log line.
                foreach (ListViewItem computerItem in SCOMComputersBuffer.Items)
                {
                    if (computerItem.Text.NotEquals(System.Net.Dns.GetHostEntry("LocalHost").HostName))
                    {
                        GALNOVIK.writeResultToFile("Computer " + System.Net.Dns.GetHostEntry("LocalHost").HostName + " not found",true);
                        continue;
                    }
                    GALNOVIK.writeResultToFile("InsertDMSObject",true);
                    InsertDMSObject();
                }
            }

            // Existing SSM objects are read once before the loop. FoundExistingItem needs a
            // property column keyed "IP" in the result.
            ListClassObjects("Eldeto.Server.SSM", ref lvSCOMssmBuffer);
            foreach (ListViewItem ssmItem in lvSSMBuffer.Items)
            {
                string v_Ip = ssmItem.SubItems[0].Text;
                string hostcount = ssmItem.SubItems[3].Text;
                string servicecount = ssmItem.SubItems[4].Text;

                // This log line always says UP; the actual UP or DOWN event comes from
                // UpdateSSMObject.
                GALNOVIK.writeResultToFile(String.Format("RaiseSsmStatusEvent {0} {1} ", v_Ip, "UP"),true);
                // Upsert keyed by IP: a known SSM gets its counts updated, and an unknown one is
                // inserted with them.
                if (FoundExistingItem(lvSCOMssmBuffer, "IP", v_Ip))
                {					
                    GALNOVIK.writeResultToFile("UpdateSSMObject " + v_Ip,true);
                    UpdateSSMObject(v_Ip, hostcount, servicecount);
                }
                else
                {
                    GALNOVIK.writeResultToFile("InsertSSMObject " + v_Ip,true);
                    InsertSSMObject(v_Ip, hostcount, servicecount);
                }
                // Host objects are re-read for each SSM row, so hosts inserted for an earlier row
                // count as existing on later iterations.
                ListClassObjects("Eldeto.Server.Host", ref lvSCOMhostBuffer);
                foreach (ListViewItem hostItem in lvHostBuffer.Items)
                {
                    // Only hosts whose IP column equals the current SSM's IP are handled in this
                    // iteration. The indexes below follow the lvHostBuffer column order (1 Status,
                    // 2 HostName, 3 Type, and so on up to 8 StateType).
                    if (hostItem.SubItems[0].Text.NotEquals(v_Ip))
                    {
                        continue;
                    }
                    string v_Hostname = hostItem.SubItems[2].Text;
                    string v_Type = hostItem.SubItems[3].Text;
                    string v_Address = hostItem.SubItems[4].Text;
                    string v_Status = hostItem.SubItems[1].Text;
                    string v_LastCheck = hostItem.SubItems[5].Text;
                    string v_HostOID = hostItem.SubItems[6].Text;
                    string v_StatusInformation = hostItem.SubItems[7].Text;
                    string v_StateType = hostItem.SubItems[8].Text;
                    // Matched by HostOID. Both branches call Get_NodePK after writing the host
                    // object.
                    if (FoundExistingItem(lvSCOMhostBuffer,"HostOID", v_HostOID))
                    {
                        GALNOVIK.writeResultToFile("UpdateHostObject " + v_HostOID,true);					
                        UpdateHostObject(v_Ip, v_Hostname, v_Type, v_Address, v_Status,v_LastCheck, v_HostOID, v_StatusInformation, v_StateType);
						Get_NodePK(v_Ip, v_HostOID);						
                    }
                    else
                    {
                        GALNOVIK.writeResultToFile("InsertHostObject " + v_HostOID,true);
                        InsertHostObject(v_Ip, v_Hostname, v_Type, v_Address, v_Status, v_LastCheck, v_HostOID, v_StatusInformation, v_StateType);
						Get_NodePK(v_Ip, v_HostOID);
                    }                    
                }
                // Services follow the same pattern: re-read for each SSM row, filtered by IP at
                // index 0, matched by ServiceOID at index 5.
                ListClassObjects("Eldeto.Server.Service", ref lvSCOMserviceBuffer);
                foreach (ListViewItem serviceItem in lvServiceBuffer.Items)
                {
                    if (serviceItem.SubItems[0].Text.NotEquals(v_Ip))
                    {
                        continue;
                    }
                    string v_ServiceName = serviceItem.SubItems[2].Text;
                    string v_Status = serviceItem.SubItems[1].Text;
                    string v_HostName = serviceItem.SubItems[3].Text;
                    string v_LastCheck = serviceItem.SubItems[4].Text;
                    string v_ServiceOID = serviceItem.SubItems[5].Text;
                    string v_StatusInformation = serviceItem.SubItems[6].Text;
                    string v_StateType = serviceItem.SubItems[7].Text;
                    string v_HostOID = serviceItem.SubItems[8].Text;
                    string v_HostAddress = serviceItem.SubItems[9].Text;

                    if (FoundExistingItem(lvSCOMserviceBuffer, "ServiceOID", v_ServiceOID))
                    {
                        GALNOVIK.writeResultToFile("UpdateServiceObject " + v_ServiceOID,true);
                        UpdateServiceObject(v_Ip, v_ServiceName, v_Status, v_HostName, v_LastCheck, v_ServiceOID, v_StatusInformation, v_StateType, v_HostOID, v_HostAddress);
                    }
                    else
                    {
                        GALNOVIK.writeResultToFile("InsertServiceObject " + v_ServiceOID,true);
                        InsertServiceObject(v_Ip, v_ServiceName, v_Status, v_HostName, v_LastCheck, v_ServiceOID, v_StatusInformation, v_StateType, v_HostOID, v_HostAddress);
                    }
                    
                }
            }
            // Services are handled before hosts. Each pass marks management-group objects whose
            // OID no longer appears in the local buffers.
            UpdateUnreachableServiceObject();
            UpdateUnreachableHostObject();

            
            // SSM objects known to the management group but absent from lvSSMBuffer only get an
            // UNREACHABLE event; the objects themselves are not modified.
            foreach (ListViewItem scomSSMItem in lvSCOMssmBuffer.Items)
            {
                string v_Ip = scomSSMItem.SubItems[0].Text;
                if (FoundUnreachableItem(lvSSMBuffer, "IP", v_Ip))
                {
                    GALNOVIK.RaiseSsmStatusEvent(v_Ip, "UNREACHABLE");
                }                
            }            
        }

        private void dlgMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            // FileMode.Create truncates any previous file, so the saved list is exactly the
            // current lvSSMBuffer rows.
            FileStream fs = new FileStream(Install_Dir+cfgfile, FileMode.Create,
                FileAccess.Write, FileShare.ReadWrite);
            StreamWriter wrt = new StreamWriter(AEScrypto.EncryptStream(fs));
            foreach (ListViewItem ssmItem in lvSSMBuffer.Items)
            {
                // Writes the same three semicolon-separated fields that initData splits on load;
                // the HostCount and ServiceCount columns are not saved.
                wrt.WriteLine(ssmItem.Text + ";" + ssmItem.SubItems[1].Text + ";" + ssmItem.SubItems[2].Text);
            }
            // Closing the writer flushes the encrypting stream; fs.Close then closes the
            // underlying file.
            wrt.Close();
            
            fs.Close();
        }

        private static void ConnectToManagementGroup(string managementServerName)
        {
            // Stores the group in m_managementGroup, which CreateConnector and every query read;
            // initData passes "localhost".
            m_managementGroup = new ManagementGroup(managementServerName);
        }


        private static void CreateConnector()
        {
            // A fixed Guid identifies the connector across runs, so later runs find the connector
            // created earlier.
            Guid connectorId = new Guid("31e554a0-375d-49a1-ac28-12c8130d116f");
            cfMgmt = m_managementGroup.ConnectorFramework;

            try
            {
                m_monitoringConnector = cfMgmt.GetConnector(connectorId);
            }
            catch (ObjectNotFoundException)
            {
                ConnectorInfo connectorIdentity = new ConnectorInfo();
                connectorIdentity.Description = "This is a connector for SSM server";
                connectorIdentity.DisplayName = "Eldeto SCOM Connector for SSM";
                connectorIdentity.Name = "Eldeto SCOM Connector for SSM";

                m_monitoringConnector = cfMgmt.Setup(connectorIdentity, connectorId);
            }
        }

        public void RemoveConnector()
        {
            // Passes the current connector to cfMgmt.Cleanup; both fields are set by
            // CreateConnector, which must have run first.
            cfMgmt.Cleanup(m_monitoringConnector);
        }

        /// <summary>
        /// Fills lvBuffer with one row per object of the named class: Name, Id, then each property
        /// value. The finally block always calls Uninitialize, so each call leaves the connector
        /// uninitialized and the next caller initializes it again.
        /// </summary>
        public static void ListClassObjects(string classname, ref ListView lvBuffer)
        {
            if (!m_monitoringConnector.Initialized)
            {
                m_monitoringConnector.Initialize();
            }
            try
            {
                ManagementPackClass managementPackClass = GetManagementPackClass(classname);
                IObjectReader<EnterpriseManagementObject> mpObjectReader = m_managementGroup.EntityObjects.GetObjectReader<EnterpriseManagementObject>(managementPackClass, ObjectQueryOptions.Default);

                // Columns are built from the first object only, and the break stops after it. With
                // no objects, the columns stay as they were while the items are still cleared
                // below.
                foreach (EnterpriseManagementObject sampleEmo in mpObjectReader)
                {
                    lvBuffer.Columns.Clear();
                    Application.DoEvents();
                    lvBuffer.View = View.Details;

                    lvBuffer.Columns.Add("Name", "Name", 80, HorizontalAlignment.Left, -1);
                    lvBuffer.Columns.Add("Id", "Id", 240, HorizontalAlignment.Left, -1);

                    foreach (var sampleMPProperty in sampleEmo.GetProperties())
                    {
                        // A width of -2 autosizes to the header text. The column key is the
                        // property's ToString, which is what FoundExistingItem looks up ("IP",
                        // "HostOID", "ServiceOID").
                        lvBuffer.Columns.Add(sampleMPProperty.ToString(), sampleMPProperty.ToString(), -2, HorizontalAlignment.Left, -1);
                    }
                    break;
                }

                lvBuffer.Items.Clear();
                // The reader is enumerated a second time here, for every object including the
                // first.
                foreach (EnterpriseManagementObject emo in mpObjectReader)
                {
                    ListViewItem item = new ListViewItem(emo.Name);                    
                    item.SubItems.Add(emo.Id.ToString());
                    
                    // Values are added in the same order GetProperties supplied the columns, which
                    // keeps sub-item N under column N.
                    foreach (var mpProperty in emo.Values)
                    {
                        item.SubItems.Add(mpProperty.ToString());
                    }
                    lvBuffer.Items.Add(item);
                }
            }
            finally
            {                
                m_monitoringConnector.Uninitialize();
            }
        }

        /// <summary>
        /// Finds the SSM object with this IP and raises UP, or DOWN when hostcount is "NA". It then
        /// commits new counts only if either one differs: stored 5/20 against new 5/20 stops
        /// without a commit, while 6/20 writes both values and commits.
        /// </summary>
        public static void UpdateSSMObject(string ip, string hostcount, string servicecount)
        {
            if (!m_monitoringConnector.Initialized)
            {
                m_monitoringConnector.Initialize();
            }
            try
            {
                ManagementPackClassCriteria ssmCriteria = new ManagementPackClassCriteria("Name = 'Eldeto.Server.SSM'");
                // Indexing [0] requires the class to exist; an empty result throws before the
                // try's finally uninitializes the connector.
                ManagementPackClass ssmClass = m_managementGroup.EntityTypes.GetClasses(ssmCriteria)[0];
                IncrementalDiscoveryData idd = new IncrementalDiscoveryData();
                IObjectReader<EnterpriseManagementObject> items = m_managementGroup.EntityObjects.GetObjectReader<EnterpriseManagementObject>(ssmClass, ObjectQueryOptions.Default);
                foreach (EnterpriseManagementObject emo in items)
                {
                    if (!emo[ssmClass, "IP"].Value.ToString().Equals(ip))
                    {
                        continue;
                    }
                    if (hostcount.NotEquals("NA"))
                    {
                        GALNOVIK.RaiseSsmStatusEvent(ip, "UP");
                    }
                    else
                    {
                        GALNOVIK.RaiseSsmStatusEvent(ip, "DOWN");                        
                    }
                    if (emo[ssmClass, "HostCount"].Value.ToString().Equals(hostcount) && emo[ssmClass, "ServiceCount"].Value.ToString().Equals(servicecount))
                    {
                        break;
                    }

                    emo[ssmClass, "HostCount"].Value = hostcount;
                    emo[ssmClass, "ServiceCount"].Value = servicecount;
                    idd.Add(emo);

                    // The commit sits inside the loop just before the break, so at most one object
                    // is written per call.
                    idd.Commit(m_managementGroup);
                    break;
                }
            }
            finally
            {
                m_monitoringConnector.Uninitialize();
            }
        }

		/// <summary>
		/// Every host object whose HostOID is not in lvHostBuffer gets an UNREACHABLE event and
		/// status, and all changes go out in one commit. Exceptions are logged rather than
		/// rethrown, so SyncDataWithSCOM carries on to the next step.
		/// </summary>
		public static void UpdateUnreachableHostObject()
        {
            if (!m_monitoringConnector.Initialized)
            {
                m_monitoringConnector.Initialize();
            }
            try
            {
                ManagementPackClassCriteria hostCriteria = new ManagementPackClassCriteria("Name = 'Eldeto.Server.HOST'");
                ManagementPackClass hostClass = m_managementGroup.EntityTypes.GetClasses(hostCriteria)[0];
                IncrementalDiscoveryData idd = new IncrementalDiscoveryData();
                IObjectReader<EnterpriseManagementObject> items = m_managementGroup.EntityObjects.GetObjectReader<EnterpriseManagementObject>(hostClass, ObjectQueryOptions.Default);
                foreach (EnterpriseManagementObject emo in items)
                {
                    // FoundUnreachableItem compares the stored HostOID text against the HostOID
                    // column, so the ToString form of the property must match the buffer text
                    // exactly.
                    if (FoundUnreachableItem(lvHostBuffer, "HostOID", emo[hostClass, "HostOID"].Value.ToString()))
                    {
                        GALNOVIK.RaiseHostStatusEvent(emo[hostClass, "SSMAddress"].Value.ToString(), emo[hostClass, "HostOID"].Value.ToString(), "UNREACHABLE");
                        emo[hostClass, "Status"].Value = "UNREACHABLE";
                        idd.Add(emo);
                    }
                }
                // The batch is committed even when no object was added.
                idd.Commit(m_managementGroup);
            }
            catch(Exception ex)
            {
                GALNOVIK.writeResultToFile("UpdateUnreachableHostObject " + ex.Message, true);                
            }
            finally
            {
                m_monitoringConnector.Uninitialize();
            }
        }
		
		/// <summary>
		/// Same procedure as UpdateUnreachableHostObject, keyed by ServiceOID against
		/// lvServiceBuffer. The raised event also carries the object's HostOID and SSMAddress.
		/// </summary>
		public static void UpdateUnreachableServiceObject()
        {
            if (!m_monitoringConnector.Initialized)
            {
                m_monitoringConnector.Initialize();
            }
            try
            {
                ManagementPackClassCriteria serviceCriteria = new ManagementPackClassCriteria("Name = 'Eldeto.Server.Service'");
                ManagementPackClass serviceClass = m_managementGroup.EntityTypes.GetClasses(serviceCriteria)[0];
                IncrementalDiscoveryData idd = new IncrementalDiscoveryData();
                IObjectReader<EnterpriseManagementObject> items = m_managementGroup.EntityObjects.GetObjectReader<EnterpriseManagementObject>(serviceClass, ObjectQueryOptions.Default);
                foreach (EnterpriseManagementObject emo in items)
                {
                    if (FoundUnreachableItem(lvServiceBuffer, "ServiceOID", emo[serviceClass, "ServiceOID"].Value.ToString()))
                    {
                        GALNOVIK.RaiseServiceStatusEvent(emo[serviceClass, "SSMAddress"].Value.ToString(), emo[serviceClass, "HostOID"].Value.ToString(), emo[serviceClass, "ServiceOID"].Value.ToString(), "UNREACHABLE");
                        emo[serviceClass, "Status"].Value = "UNREACHABLE";
                        idd.Add(emo);
                    }
                }
                // All services marked in this pass are committed together; a failure here is only
                // logged.
                idd.Commit(m_managementGroup);
            }
            catch (Exception ex)
            {
                GALNOVIK.writeResultToFile("UpdateUnreachableServiceObject " + ex.Message, true);                
            }
            finally
            {
                m_monitoringConnector.Uninitialize();
            }
        }
		
    }
}
