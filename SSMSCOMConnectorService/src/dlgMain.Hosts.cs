/*
 * Signs in to a web API at the given IP on port 8080 and loads its monitored hosts into the form's
 * host list. Get_Hosts first posts the credentials to the OAuth token endpoint and keeps the
 * returned token in the shared access_token field. It then requests up to 100 hosts with that
 * token, adds one lvHostBuffer row per host, and calls Get_Services and Get_Events for each host.
 * The host and service totals go into row index of lvSSMBuffer. A non-OK status or a WebException
 * in either request returns false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security;
using System.Security.Policy;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Configuration.Internal;
using EldetoUtility;

namespace SSM_SCOM_Connector_Service
{
    public partial class dlgMain : Form
    {
        /// <summary>
        /// Returns true only after both requests succeed and the totals are written. index must
        /// name an lvSSMBuffer row with at least five subitems.
        /// </summary>
        private static bool Get_Hosts(int index, string ip, string usr, string pwd)
        {
            //----------------------------------------------------
            // Get Access Token
            //----------------------------------------------------
            string postData = "grant_type=client_credentials&username=" + Uri.EscapeDataString(usr) + "&password=" + Uri.EscapeDataString(pwd);
            // Uri.EscapeDataString produces only ASCII, so ASCII encoding keeps every character,
            // and ContentLength below matches the bytes written.
            byte[] byteData = new System.Text.ASCIIEncoding().GetBytes(postData);

            WebRequest reqObjToken = WebRequest.Create("http://" + ip + ":8080/SSMWeb/api/oauth/token");
            reqObjToken.Method = "POST";
            // The form body carries pwd as passed in, while the Basic header carries usr, a colon
            // and the result of AEScrypto.Decrypt(pwd), encoded with Encoding.Default and then
            // Base64.
            reqObjToken.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.Default.GetBytes(usr + ":" + AEScrypto.Decrypt(pwd)));
            reqObjToken.ContentType = "application/x-www-form-urlencoded";
            reqObjToken.ContentLength = byteData.Length;
            // A timeout after 5000 ms raises WebException, which the catch below turns into false.
            reqObjToken.Timeout = 5000;
            WebRequest reqObjAPI;

            try
            {
                using (Stream requestStream = reqObjToken.GetRequestStream())
                    requestStream.Write(byteData, 0, byteData.Length);

                // HttpWebRequest throws WebException for 4xx and 5xx replies, so the else branch
                // handles only other non-200 codes.
                using (HttpWebResponse WebResponseObjToken = reqObjToken.GetResponse() as HttpWebResponse)
                {
                    if (WebResponseObjToken.StatusCode == HttpStatusCode.OK)
                    {
                        string resultsLogin = new StreamReader(WebResponseObjToken.GetResponseStream()).ReadToEnd();

                        System.Web.Script.Serialization.JavaScriptSerializer jss = new System.Web.Script.Serialization.JavaScriptSerializer();
                        Dictionary<string, dynamic> dict = jss.Deserialize<Dictionary<string, dynamic>>(resultsLogin);

                        // Stored in the shared field and appended to the hosts query string below.
                        access_token = dict["access_token"];


                    }
                    else
                    {
                        return false;
                    }
                }

            }
            catch (WebException)
            {
                return false;
            }

               
            // size=100 asks for at most 100 hosts in one page, and no further pages are requested.
            reqObjAPI = WebRequest.Create("http://" + ip + ":8080/SSMWeb/api/Hosts?access_token=" + access_token + "&size=100");
            reqObjAPI.Method = "GET";
            reqObjAPI.Timeout = 5000;

            try
            {
                using (HttpWebResponse WebResponseObjAPI = reqObjAPI.GetResponse() as HttpWebResponse)
                {
                    if (WebResponseObjAPI.StatusCode == HttpStatusCode.OK)
                    {
                        int hostCount = 0;
                        int serviceCount = 0;
                        int eventCount = 0;

                        string resultsMgmtHosts = new StreamReader(WebResponseObjAPI.GetResponseStream()).ReadToEnd();

                        System.Web.Script.Serialization.JavaScriptSerializer jss = new System.Web.Script.Serialization.JavaScriptSerializer();
                        Dictionary<string, dynamic> dict = jss.Deserialize<Dictionary<string, dynamic>>(resultsMgmtHosts);

                        // The number of entries in the returned data array, counting every listed
                        // host.
                        hostCount = dict["data"].Count;

                        //monitoring hosts
                        foreach (var item in dict["data"])
                        {
                            //Add a new row 
                            ListViewItem hostItem = new ListViewItem(ip);

                            //add subitems to the new row
                            hostItem.SubItems.Add(item["Status"].ToString());
                            // The subitems follow the lvHostBuffer column order after the IP
                            // column, so reordering these lines shifts the columns.
                            hostItem.SubItems.Add(item["Name"].ToString());
                            hostItem.SubItems.Add(item["Type"].ToString());
                            hostItem.SubItems.Add(item["Address"].ToString());
                            hostItem.SubItems.Add(item["LastCheck"].ToString());
                            hostItem.SubItems.Add(item["HostOID"].ToString());
                            hostItem.SubItems.Add(item["StatusInformation"].ToString());
                            hostItem.SubItems.Add(item["StateType"].ToString());

                            //add new row to the listview
                            lvHostBuffer.Items.Add(hostItem);

                            //----------------------------------------------------
                            // services and events count
                            //----------------------------------------------------
                            serviceCount += Get_Services(ip, item["HostOID"].ToString());
                            // Each host adds two more calls, so 10 hosts mean 20 extra requests on
                            // top of the two here.
                            eventCount += Get_Events(ip, item["HostOID"].ToString());
                        }

                        //set columns on listview
                        lvSSMBuffer.Items[index].SubItems[3].Text = hostCount.ToString();
                        // For example, 3 hosts with 2, 4 and 0 services write "3" into subitem 3
                        // and "6" into subitem 4.
                        lvSSMBuffer.Items[index].SubItems[4].Text = serviceCount.ToString();

                        return true;

                    }
                    else
                    {
                        return false;
                    }
                }

            }
            catch (WebException)
            {
                // Rows already added to lvHostBuffer before the failure stay in the list.
                return false;
            }
        }
    }
}
