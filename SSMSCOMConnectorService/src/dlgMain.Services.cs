/*
 * Fetches the monitored services of one host from a web API and appends one row per service to
 * lvServiceBuffer. Credentials are looked up by IP in lvSSMBuffer and first exchanged for an
 * access token with a POST, and that token is then sent on a GET for the host's services. The
 * service count is returned, or -1 if either request fails or does not answer with OK.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Common;
using System.IO;
using System.Web.Script.Serialization;

namespace SSM_SCOM_Connector_Service
{
    public partial class dlgMain : Form
    {
        static int Get_Services(string ip, string HostOID)
        {
            //Get User name and Password
            string username = "";
            string password = "";
            // Scans every row without stopping, so if several rows share the IP the last one wins;
            // if none matches, both credentials stay empty strings.
            foreach (ListViewItem item in lvSSMBuffer.Items)
            {
                if (item.SubItems[0].Text.Equals(ip))
                {
                    username = item.SubItems[1].Text;
                    password = item.SubItems[2].Text;
                }
            }
          
            // The form body carries the password as it is stored in the list, while the Basic
            // header below uses the decrypted value.
            string post_data = "grant_type=client_credentials&username=" + Uri.EscapeDataString(username) + "&password=" + Uri.EscapeDataString(password);
            byte[] bytes = new ASCIIEncoding().GetBytes(post_data);

            WebRequest request = WebRequest.Create("http://" + ip + ":8080/SSMWeb/api/oauth/token");

            request.Method = "POST";

            // Basic credentials are "user:password" in base64, for example "admin" and "pw" give
            // the base64 of "admin:pw"; this uses Encoding.Default, while the body uses ASCII.
            request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.Default.GetBytes(username + ":" + EldetoUtility.AEScrypto.Decrypt(password)));

            request.ContentType = "application/x-www-form-urlencoded";

            // ContentLength must match the byte count written to the request stream below, so it
            // is taken from the encoded body.
            request.ContentLength = bytes.Length;

            // Both calls use a 5000 ms timeout; an expired timeout surfaces as a WebException and
            // returns -1.
            request.Timeout = 5000;

            string token;

            try
            {
                using (Stream requestStream = request.GetRequestStream())
                    requestStream.Write(bytes, 0, bytes.Length);

                // Non-OK statuses usually arrive as a WebException rather than reaching the else
                // branch, and both paths return -1.
                using (HttpWebResponse resp_Token = request.GetResponse() as HttpWebResponse)
                {
                    if (resp_Token.StatusCode == HttpStatusCode.OK)
                    {
                        string result_Token = new StreamReader(resp_Token.GetResponseStream()).ReadToEnd();
                        JavaScriptSerializer js_Token = new JavaScriptSerializer();
                        Dictionary<string, dynamic> table_Token = js_Token.Deserialize<Dictionary<string, dynamic>>(result_Token);
                        // Only the access_token field of the JSON reply is used; other fields are
                        // ignored.
                        token = table_Token["access_token"];
                    }
                    else
                        return -1;
                }
            }
            catch (WebException)
            {
                return -1;
            }

            //GET method for getting the services of the host
            WebRequest request_GETServices = WebRequest.Create("http://" + ip + ":8080/SSMWeb/api/Hosts/" + HostOID + "/Services?access_token=" + token);

            request_GETServices.Method = "GET";

            request_GETServices.Timeout = 5000;

            try
            {
                using (HttpWebResponse resp_Services = request_GETServices.GetResponse() as HttpWebResponse)
                {
                    if (resp_Services.StatusCode == HttpStatusCode.OK)
                    {

                        string result_Services = new StreamReader(resp_Services.GetResponseStream()).ReadToEnd();

                        JavaScriptSerializer js_Services = new JavaScriptSerializer();

                        Dictionary<string, dynamic> table_Services = js_Services.Deserialize<Dictionary<string, dynamic>>(result_Services);

                        // Each element of the data array becomes a row whose first column is the
                        // IP and whose other columns follow this fixed field order.
                        foreach (var service in table_Services["data"])
                        {
                            ListViewItem item = new ListViewItem(ip);
                            item.SubItems.Add(service["Status"].ToString());
                            item.SubItems.Add(service["ServiceName"].ToString());
                            item.SubItems.Add(service["HostName"].ToString());
                            item.SubItems.Add(service["LastCheck"].ToString());
                            item.SubItems.Add(service["ServiceOID"].ToString());
                            item.SubItems.Add(service["StatusInformation"].ToString());    //StatusInformation
                            item.SubItems.Add(service["StateType"].ToString());    //StateType
                            item.SubItems.Add(service["HostOID"].ToString());  //HostOID
                            item.SubItems.Add(service["HostAddress"].ToString());  //HostAddress
                            lvServiceBuffer.Items.Add(item);
                        }

                        // Returns the number of data entries, which is 0 for an empty array even
                        // though no rows were added.
                        return table_Services["data"].Count;
                    }
                    else
                        return -1;
                }
            }
            catch (Exception ex)
            {
                // Any failure in the services step, including a missing JSON field, is logged with
                // an "http " prefix before -1 is returned.
                GALNOVIK.writeResultToFile("http " + ex.Message, true);
                return -1;
            }
        }
    }
}
