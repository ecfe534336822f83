/*
 * Stores SSM, host, service, DMS and NodePK records as SCOM objects. Each Insert method first
 * raises a status event; NodePK adds a buffer row instead, and DMS does neither. It then calls
 * SaveObject with property names and values alternating, key first. SaveObject initializes the
 * connector when needed and finds the object of that class with that key. It sets the values that
 * differ and commits them as incremental discovery data, then uninitializes the connector in every
 * case. A null m_managementGroup or m_monitoringConnector makes these methods throw.
 */
using System.Net;
using System.Windows.Forms;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.ConnectorFramework;
using EldetoUtility;

namespace SSM_SCOM_Connector_Service
{
    public partial class dlgMain : Form
    {
        public static ManagementPackClass GetManagementPackClass(string name)
        {
            // Takes the first class that matches the name; when none matches, indexing [0] throws.
            return m_managementGroup.EntityTypes.GetClasses(new ManagementPackClassCriteria("Name = '" + name + "'"))[0];
        }

        /// <summary>
        /// Writes the object of the class whose key (the first name and value) is given, creating
        /// it when SCOM has none; an existing object is written only when a value changed.
        /// </summary>
        private static void SaveObject(string className, params string[] namesAndValues)
        {
            // Initialize runs only when needed, but the finally below uninitializes in every case.
            // The connector is therefore left uninitialized after each save, even if it was
            // initialized before.
            if (!m_monitoringConnector.Initialized)
            {
                m_monitoringConnector.Initialize();
            }
            try
            {
                ManagementPackClass mpClass = GetManagementPackClass(className);
                EnterpriseManagementObject emo = null;
                // Reads every object of the class and compares its Name with namesAndValues[1],
                // the key value. The loop does not stop at a match, so with duplicates the last
                // one wins.
                foreach (EnterpriseManagementObject item in m_managementGroup.EntityObjects.GetObjectReader<EnterpriseManagementObject>(mpClass, ObjectQueryOptions.Default))
                {
                    if (item.Name.Equals(namesAndValues[1]))
                    {
                        emo = item;
                    }
                }
                // A newly created object counts as changed from the start, so it is always
                // committed.
                bool changed = emo == null;
                if (emo == null)
                {
                    emo = new CreatableEnterpriseManagementObject(m_managementGroup, mpClass);
                }
                // Steps through name/value pairs; an odd count makes namesAndValues[i + 1] throw
                // on the last name. The comparison uses ToString and is exact and case-sensitive.
                // Example: if HostCount holds "3", a new "3" is skipped, while a new "4" is set
                // and marks the object changed. An unset property is always set.
                for (int i = 0; i < namesAndValues.Length; i += 2)
                {
                    object value = emo[mpClass, namesAndValues[i]].Value;
                    if (value == null || value.ToString().NotEquals(namesAndValues[i + 1]))
                    {
                        emo[mpClass, namesAndValues[i]].Value = namesAndValues[i + 1];
                        changed = true;
                    }
                }
                if (changed)
                {
                    // Only changed objects are committed, so a poll that changes nothing writes
                    // nothing to SCOM.
                    IncrementalDiscoveryData idd = new IncrementalDiscoveryData();
                    idd.Add(emo);
                    idd.Commit(m_managementGroup);
                }
            }
            finally
            {
                m_monitoringConnector.Uninitialize();
            }
        }

        public static void InsertSSMObject(string ip, string hostcount, string servicecount)
        {
            // A host count of "NA" marks the SSM DOWN. Any other text, "0" included, marks it UP.
            GALNOVIK.RaiseSsmStatusEvent(ip, hostcount.NotEquals("NA") ? "UP" : "DOWN");
            SaveObject("Eldeto.Server.SSM", "IP", ip, "HostCount", hostcount, "ServiceCount", servicecount);
        }

        public static void InsertHostObject(string ip, string HostName, string Type, string Address, string Status, string LastCheck, string HostOID, string StatusInformation, string StateType)
        {
            GALNOVIK.RaiseHostStatusEvent(ip, HostOID, Status);
            SaveObject("Eldeto.Server.Host", "HostOID", HostOID, "SSMAddress", ip, "HostName", HostName, "Type", Type, "Address", Address,
                "Status", Status, "LastCheck", LastCheck, "StatusInformation", StatusInformation, "StateType", StateType);
        }

        // SaveObject writes only what changed, so an update is the same call as an insert.
        public static void UpdateHostObject(string ip, string HostName, string Type, string Address, string Status, string LastCheck, string HostOID, string StatusInformation, string StateType)
        {
            InsertHostObject(ip, HostName, Type, Address, Status, LastCheck, HostOID, StatusInformation, StateType);
        }

        public static void InsertServiceObject(string ip, string ServiceName, string Status, string HostName, string LastCheck, string ServiceOID, string StatusInformation, string StateType, string HostOID, string HostAddress)
        {
            GALNOVIK.RaiseServiceStatusEvent(ip, HostOID, ServiceOID, Status);
            SaveObject("Eldeto.Server.Service", "ServiceOID", ServiceOID, "SSMAddress", ip, "ServiceName", ServiceName, "Status", Status, "HostName", HostName,
                "LastCheck", LastCheck, "StatusInformation", StatusInformation, "StateType", StateType, "HostOID", HostOID, "HostAddress", HostAddress);
        }

        public static void UpdateServiceObject(string ip, string ServiceName, string Status, string HostName, string LastCheck, string ServiceOID, string StatusInformation, string StateType, string HostOID, string HostAddress)
        {
            InsertServiceObject(ip, ServiceName, Status, HostName, LastCheck, ServiceOID, StatusInformation, StateType, HostOID, HostAddress);
        }

        public static void InsertDMSObject()
        {
            // The key is the host name that DNS returns for "LocalHost".
            SaveObject("Eldeto.Server.DMS", "PrincipalName", Dns.GetHostEntry("LocalHost").HostName);
        }

        public static void InsertNodePKObject(string ip, string HostOID, string LicenseId, string KeyName, string LastCheck, string CreationDate, string ExpirationDate, string SwVersion, string InvoiceNum)
        {
            ListViewItem item = new ListViewItem(LicenseId);
            item.SubItems.Add(KeyName);
            item.SubItems.Add(LastCheck);
            item.SubItems.Add(CreationDate);
            item.SubItems.Add(ExpirationDate);
            item.SubItems.Add(SwVersion);
            item.SubItems.Add(InvoiceNum);
            lvNodePKBuffer.Items.Add(item);
            SaveObject("Eldeto.Server.NodePK", "LicenseId", LicenseId, "SSMAddress", ip, "HostOID", HostOID, "KeyName", KeyName, "LastCheck", LastCheck,
                "CreationDate", CreationDate, "ExpirationDate", ExpirationDate, "SwVersion", SwVersion, "InvoiceNum", InvoiceNum);
        }
    }
}
