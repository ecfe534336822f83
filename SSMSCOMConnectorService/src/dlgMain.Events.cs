/*
 * Fetches the event records for one host from an SSMWeb service and adds them as rows to the event
 * list view. Get_Events first looks up the stored credentials for the given address in
 * lvSSMBuffer. It then trades them for an OAuth access token with a POST, and uses that token in a
 * GET for the host's events. The events request runs only after the token step succeeds. A failure
 * in either step returns -1, and success returns the number of events read.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Management.Automation;
using System.ServiceProcess;
using System.Web;
using System.Net;
using Microsoft;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Security.Cryptography.X509Certificates;

namespace SSM_SCOM_Connector_Service
{
    public partial class dlgMain : Form
    {
        /// <summary>
        /// Returns the number of entries in the response's "data" array, which is how many rows are
        /// appended to lvEventBuffer, or -1 when a step fails. HostOID goes into the request path
        /// unchanged.
        /// </summary>
        static int Get_Events(string ip, string HostOID)
        {
            string strUserName = "";
            string strPassword = "";
            // Column 0 holds the address, column 1 the user name and column 2 the stored password.
            // If several rows match, the last one wins. With no match, both values stay empty
            // strings.
            foreach (ListViewItem lvi in lvSSMBuffer.Items)
            {
                if (lvi.SubItems[0].Text.Equals(ip))
                {
                    strUserName = lvi.SubItems[1].Text;
                    strPassword = lvi.SubItems[2].Text;
                }
            }
            // The form body carries the password text as stored in the list, while the Basic
            // header below carries the decrypted form.
            var postData = "grant_type=client_credentials";
            postData += "&username=" + Uri.EscapeDataString(strUserName);
            postData += "&password=" + Uri.EscapeDataString(strPassword);

            var data = Encoding.ASCII.GetBytes(postData);
            var request = WebRequest.Create("http://" + ip + ":8080/SSMWeb/api/oauth/token");

            String encoded = System.Convert.ToBase64String(System.Text.Encoding.Default.GetBytes(strUserName + ":" + EldetoUtility.AEScrypto.Decrypt(strPassword)));
            request.Method = "POST";
            request.Headers["Authorization"] = "Basic " + encoded;
            request.ContentType = "application/x-www-form-urlencoded";
            request.ContentLength = data.Length;
            // The five-second limit is set on each request separately, so the second request has
            // its own timeout.
            request.Timeout = 5000;
            string accessToken = null;

            try
            {
                using (Stream requestStream = request.GetRequestStream())
                    requestStream.Write(data, 0, data.Length);
                using (var response_data = request.GetResponse() as HttpWebResponse)
                {
                    if (response_data.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        var responseString = new StreamReader(response_data.GetResponseStream()).ReadToEnd();
                        JavaScriptSerializer serializer = new JavaScriptSerializer();
                        Dictionary<string, dynamic> jsonObject = serializer.Deserialize<Dictionary<string, dynamic>>(responseString);
                        // A response without an "access_token" key throws KeyNotFoundException
                        // here. The catch below handles only WebException, so that error reaches
                        // the caller.
                        accessToken = jsonObject["access_token"];
                    }
                    else
                        return -1;
                }
            }
            catch (System.Net.WebException)
            {

                return -1;
            }
            // The token is sent as a query parameter, and a null token becomes an empty value in
            // the URL.
            WebRequest myWebRequest_events = WebRequest.Create("http://" + ip + ":8080/SSMWeb/api/Hosts/"+HostOID+"/Events?access_token=" + accessToken);
            myWebRequest_events.Method = "GET";
            myWebRequest_events.Timeout = 5000;
            try
            {
                using (HttpWebResponse response_events = myWebRequest_events.GetResponse() as HttpWebResponse)
                {
                    if (response_events.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        var responseString_events = new StreamReader(response_events.GetResponseStream()).ReadToEnd();
                        JavaScriptSerializer serializer_events = new JavaScriptSerializer();
                        Dictionary<string, dynamic> jsonObject_events = serializer_events.Deserialize<Dictionary<string, dynamic>>(responseString_events);
                        // Each element of "data" becomes one row. For host "42" at address
                        // "hostA", the first column reads "hostA/42", followed by the event OID,
                        // target OID, type, severity, message and time.
                        foreach (var eventData in jsonObject_events["data"])
                        {
                            ListViewItem listviewItem = new ListViewItem(ip + "/" + HostOID);
                            listviewItem.SubItems.Add(eventData["EventOID"].ToString());
                            listviewItem.SubItems.Add(eventData["TargetOID"].ToString());
                            listviewItem.SubItems.Add(eventData["Type"].ToString());
                            listviewItem.SubItems.Add(eventData["Severity"].ToString());
                            listviewItem.SubItems.Add(eventData["Message"].ToString());
                            listviewItem.SubItems.Add(eventData["Time"].ToString());
                            lvEventBuffer.Items.Add(listviewItem);
                        }
                        return jsonObject_events["data"].Count;
                    }
                }
                return -1;
            }
            catch (Exception ex)
            {
                // Any error lands here, including a missing "data" key or event field. Rows
                // appended before the failure stay in lvEventBuffer, and the message is logged
                // with an "http " prefix.
                GALNOVIK.writeResultToFile("http "+ex.Message, true);
                return -1;
            }

        }
    }
}
