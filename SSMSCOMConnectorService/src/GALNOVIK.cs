/*
 * Keeps the connector's text log and turns results into events. RaiseEvent picks one of three
 * event writers by Type. The status methods stamp their event with the local time as text.
 */
using System;
using System.IO;
using DorviRix.Namespace;
using Microsoft.Win32;

namespace SSM_SCOM_Connector_Service
{
    /// <summary>
    /// The connector's log, <Install_Dir>\SSCS.log, and the events it raises through DorviRix.
    /// </summary>
    public class GALNOVIK
    {
        /// <summary>
        /// This path is resolved once, when the class is first used. If the registry key or value
        /// is missing, the folder becomes "NA", so the log goes to a relative NA\SSCS.log.
        /// </summary>
        static string mLogPath = Path.Combine((string)Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\EldetoDCMS", "Install_Dir", "NA") ?? "NA", "SSCS.log");

        /// <summary>
        /// append false starts the log anew. Any failure to write is swallowed, as in OMCF.
        /// </summary>
        static public void writeResultToFile(string result, bool append = true)
        {
            try
            {
                using (StreamWriter sw = new StreamWriter(mLogPath, append))
                {
                    sw.Write(result + "\r\n");
                }
            }
            catch
            {
            }
        }

        public static void RaiseEvent(string ssmHost, string EventOID, string TargetOID, string Type, string Severity, string Message, string Time)
        {
            // Type is compared exactly and case-sensitively. Any other value, including "problem",
            // is written as a notification-sent event, and a null Type throws.
            if (Type.Equals("PROBLEM"))
                Eldeto.EventWriteSSM_SERVER_POLICY_PROBLEM(EventOID, TargetOID, Type, Severity, Message, Time);
            else if (Type.Equals("RECOVERY"))
                Eldeto.EventWriteSSM_SERVER_POLICY_RECOVERY(EventOID, TargetOID, Type, Severity, Message, Time);
            else
                Eldeto.EventWriteSSM_SERVER_NOTIFICATION_SENT(EventOID, TargetOID, Type, Severity, Message, Time);
        }

        public static void RaiseSsmStatusEvent(string ip, string status)
        {
            // DateTime.Now.ToString() follows the current culture, so the format of the time text
            // depends on the machine.
            Eldeto.EventWriteSSM_DATA(ip, DateTime.Now.ToString(), status);
        }

        public static void RaiseHostStatusEvent(string ssm, string hostOID, string status)
        {
            Eldeto.EventWriteSSM_HOST_DATA(ssm, hostOID, DateTime.Now.ToString(), status);
        }

        public static void RaiseServiceStatusEvent(string ssm, string hostOID, string serviceOID, string status)
        {
            Eldeto.EventWriteSSM_SERVICE_DATA(ssm, hostOID, serviceOID, DateTime.Now.ToString(), status);
        }
    }
}
