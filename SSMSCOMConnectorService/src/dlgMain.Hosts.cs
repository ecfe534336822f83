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
        private static bool Get_Hosts(int index, string ip, string usr, string pwd)
        {
            //----------------------------------------------------
            // Get Access Token
            //----------------------------------------------------
            string postData = "grant_type=client_credentials&username=" + Uri.EscapeDataString(usr) + "&password=" + Uri.EscapeDataString(pwd);
            byte[] byteData = new System.Text.ASCIIEncoding().GetBytes(postData);

            WebRequest reqObjToken = WebRequest.Create("http://" + ip + ":8080/SSMWeb/api/oauth/token");
            reqObjToken.Method = "POST";
            reqObjToken.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.Default.GetBytes(usr + ":" + AEScrypto.Decrypt(pwd)));
            reqObjToken.ContentType = "application/x-www-form-urlencoded";
            reqObjToken.ContentLength = byteData.Length;
            reqObjToken.Timeout = 5000;
            WebRequest reqObjAPI;

            try
            {
                using (Stream requestStream = reqObjToken.GetRequestStream())
                    requestStream.Write(byteData, 0, byteData.Length);

                using (HttpWebResponse WebResponseObjAPI = reqObjToken.GetResponse() as HttpWebResponse)
                {
                    if (WebResponseObjAPI.StatusCode == HttpStatusCode.OK)
                    {
                        string resultsLogin = new StreamReader(WebResponseObjAPI.GetResponseStream()).ReadToEnd();

                        System.Web.Script.Serialization.JavaScriptSerializer jss = new System.Web.Script.Serialization.JavaScriptSerializer();
                        Dictionary<string, dynamic> dict = jss.Deserialize<Dictionary<string, dynamic>>(resultsLogin);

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

               
            reqObjAPI = WebRequest.Create("http://" + ip + ":8080/SSMWeb/api/Hosts?access_token=" + access_token + "&size=100");
            reqObjAPI.Method = "GET";
            reqObjAPI.Timeout = 5000;

            try
            {
                using (HttpWebResponse WebResponseObjAPI = reqObjAPI.GetResponse() as HttpWebResponse)
                {
                    if (WebResponseObjAPI.StatusCode == HttpStatusCode.OK)
                    {
                        int inc = 0;
                        int hstc = 0;
                        int evtc = 0;

                        string resultsMgmtHosts = new StreamReader(WebResponseObjAPI.GetResponseStream()).ReadToEnd();

                        System.Web.Script.Serialization.JavaScriptSerializer jss = new System.Web.Script.Serialization.JavaScriptSerializer();
                        Dictionary<string, dynamic> dict = jss.Deserialize<Dictionary<string, dynamic>>(resultsMgmtHosts);

                        inc = dict["data"].Count;

                        //monitoring hosts
                        foreach (var item in dict["data"])
                        {
                            //Add a new row 
                            ListViewItem ssmitem = new ListViewItem(ip);

                            //add subitems to the new row
                            ssmitem.SubItems.Add(item["Status"].ToString());
                            ssmitem.SubItems.Add(item["Name"].ToString());
                            ssmitem.SubItems.Add(item["Type"].ToString());
                            ssmitem.SubItems.Add(item["Address"].ToString());
                            ssmitem.SubItems.Add(item["LastCheck"].ToString());
                            ssmitem.SubItems.Add(item["HostOID"].ToString());
                            ssmitem.SubItems.Add(item["StatusInformation"].ToString());
                            ssmitem.SubItems.Add(item["StateType"].ToString());

                            //add new row to the listview
                            lvHostBuffer.Items.Add(ssmitem);

                            //----------------------------------------------------
                            // services and events count
                            //----------------------------------------------------
                            hstc += Get_Services(ip, item["HostOID"].ToString());
                            evtc += Get_Events(ip, item["HostOID"].ToString());
                        }

                        //set columns on listview
                        lvSSMBuffer.Items[index].SubItems[3].Text = inc.ToString();
                        lvSSMBuffer.Items[index].SubItems[4].Text = hstc.ToString();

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
                return false;
            }
        }
    }
}
