/*
 * Fetches the node license keys of one host from an SSM web service and passes each one to
 * InsertNodePKObject. Get_NodePK looks up the credentials for the given IP in lvSSMBuffer and
 * trades them for an OAuth access token with an HTTP POST. It then sends a GET for the host's
 * NodePKs with that token. It returns how many entries the response's data array holds, or -1 when
 * either request fails or answers with a status other than OK.
 */
using System;
using System.ServiceProcess;
using System.Configuration.Install;
using System.IO;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.ConnectorFramework;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

using System.Management;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

using System.Drawing.Printing;
using System.Security.Cryptography;
using EldetoUtility;
using Microsoft.Win32;


using EMConfiguration = Microsoft.EnterpriseManagement.Configuration;
using System.Net.NetworkInformation;



namespace SSM_SCOM_Connector_Service
{
    public partial class dlgMain : Form
    {
        private static int Get_NodePK(string ip,string HostOID)
        {
        
            string username = "";
            string password = "";
            string access_token;

            // The loop has no break, so when several rows share the IP the last row's credentials
            // are used; with no match both stay empty and the token request is still sent.
            foreach (ListViewItem item in lvSSMBuffer.Items)
            {
                if (item.SubItems[0].Text.Equals(ip))
                {
                    username = item.SubItems[1].Text;
                    password = item.SubItems[2].Text;
                }

            }



            // Both values are URL-encoded for the form body; the password goes in as stored in
            // column 2, while the Authorization header below uses its AEScrypto.Decrypt result.
            string postData = "grant_type=client_credentials&username=" + Uri.EscapeDataString(username) + "&password=" + Uri.EscapeDataString(password);
            byte[] data = new ASCIIEncoding().GetBytes(postData);
            string server_path=@"http://" +ip + ":8080/SSMWeb/api/oauth/token";

            WebRequest request= WebRequest.Create(server_path);
            request.Method = "POST";
            request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.Default.GetBytes(username + ":" + EldetoUtility.AEScrypto.Decrypt(password)));
            request.ContentType = "application/x-www-form-urlencoded";
            request.ContentLength = data.Length;
            // The timeout is in milliseconds, so this request waits five seconds.
            request.Timeout = 5000;

            // Only WebException is caught here, so a reply without an access_token key throws
            // KeyNotFoundException to the caller instead of returning -1.
            try
            {
                using (Stream requestStream = request.GetRequestStream())
                    requestStream.Write(data, 0, data.Length);
                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        string responseFromServer = new StreamReader(response.GetResponseStream()).ReadToEnd();
                        JavaScriptSerializer serializer = new JavaScriptSerializer();
                        Dictionary<string, dynamic> responsedata = serializer.Deserialize<Dictionary<string, dynamic>>(responseFromServer);

                        access_token = responsedata["access_token"];
                    }
                    else
                    {
                        return -1;
                    }
                }
            }
            catch (WebException)
            {
                return -1;
            }


            //call rest with access_token in C#
            server_path = @"http://" + ip + ":8080/SSMWeb/api/Hosts/"+ HostOID + "/NodePKs?access_token=" + access_token;
            GALNOVIK.writeResultToFile("Get " + @"http://" + ip + ":8080/SSMWeb/api/Hosts/" + HostOID + "/NodePKs", true);
            WebRequest request1 = WebRequest.Create(server_path);
            request1.Method = "GET";
            request1.Timeout = 5000;

            try
            {
                using (HttpWebResponse response1 = request1.GetResponse() as HttpWebResponse)
                {
                    if (response1.StatusCode == HttpStatusCode.OK)
                    {
                        string responseFromServer = new StreamReader(response1.GetResponseStream()).ReadToEnd();

                        GALNOVIK.writeResultToFile("responseFromServer " + responseFromServer, true);


                        JavaScriptSerializer serializer = new JavaScriptSerializer();
                        Dictionary<string, dynamic> responsedata = serializer.Deserialize<Dictionary<string, dynamic>>(responseFromServer);
                        // Each data element must carry all seven fields read below; a missing or
                        // null one throws, and the catch returns -1 after earlier entries were
                        // already inserted.
                        foreach (var nodePK in responsedata["data"])
                        {
                            GALNOVIK.writeResultToFile("InsertNodePKObject " + nodePK["LicenseId"].ToString());
                            InsertNodePKObject(ip, HostOID, nodePK["LicenseId"].ToString(), nodePK["KeyName"].ToString(), nodePK["LastCheck"].ToString(), nodePK["CreationDate"].ToString(), nodePK["ExpirationDate"].ToString(), nodePK["SwVersion"].ToString(), nodePK["InvoiceNum"].ToString());
                        }

                        // An empty data array gives 0, which differs from the -1 failure value.
                        return responsedata["data"].Count;
                    }
                    else
                    {
                        return -1;
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception in the second request, parsing errors included, is logged with its
                // message and reported as -1.
                GALNOVIK.writeResultToFile("http " + e.Message, true);
                return -1;
            }
        }

    }
}
