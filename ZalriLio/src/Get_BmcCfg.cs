/*
 * Exports one host's BMC configuration to a text file as a PowerShell cmdlet. It first asks the
 * user for a destination through a dialog, then obtains an OAuth2 token through the RestClient
 * base class. It starts a server job with a GET request, polls the job's status URL every two
 * seconds until it reports FINISHED, and then downloads the result. The result is written both to
 * the chosen file and to the pipeline; HTTP errors and unexpected statuses write the string "NG"
 * instead.
 */
using System;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;
using System.Management.Automation;
using System.Windows.Forms;

namespace ZalriLio
{
    [Cmdlet(VerbsCommon.Get, "BmcCfg" ) ]
    public class Get_BmcCfg : RestClient
    {
        /// <summary>
        /// The value is inserted as-is into both the request path and the default export file name.
        /// </summary>
        [Parameter(Position = 1, Mandatory = true)]
        public string HostOID;
        
        protected override void ProcessRecord()
        {
            string filename = "";

            dlgExportBmcCfg dlg = new dlgExportBmcCfg();
            // If the key exists but has no Install_Dir value, "NA" is returned, so the default
            // path becomes relative to the current directory.
            string Install_Dir = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\EldetoDCMS", "Install_Dir", "NA");
            string init_filename = String.Format("BmcCfg_{0}.txt", HostOID);
            string init_path = Path.Combine(Install_Dir, @"exports\");
            // For example, Install_Dir "C:\Dcms" and HostOID "42" give
            // C:\Dcms\exports\BmcCfg_42.txt as the suggested file.
            init_filename = Path.Combine(init_path, init_filename);
            dlg.Filename = init_filename;
            dlg.Path = init_path;
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                filename = dlg.Filename;
            }
            else
            {
                Console.WriteLine("User Canceled ");
                return;
            }
            // The dialog comes before this call, so a cancel returns without requesting a token or
            // making any network call.
            base.ProcessRecord();

            this.Token = this.oauth2_gettoken();
            // An empty token is treated as a failed login, and no request is sent.
            if (Token.Equals(""))
            {
                string jStr = "NG";
                this.WriteObject(jStr, true);
                return;
            }

            string locationURL = "";
            string resultURL = "";

            WebRequest request = WebRequest.Create("http://" + this.IP + ":" + Port + "/SSMWeb/api/Hosts/" + HostOID + "/BmcCfg?access_token=" + Token);
            request.Method = "GET";
            request.Timeout = 5000;
            try
            {
                using (HttpWebResponse resp = request.GetResponse() as HttpWebResponse)
                {
                    // Only 202 Accepted counts as a started job; any other status, even 200,
                    // reports "NG".
                    if (resp.StatusCode == HttpStatusCode.Accepted)
                    {
                        string responseString = new StreamReader(resp.GetResponseStream()).ReadToEnd();

                        JavaScriptSerializer serializer = new JavaScriptSerializer();
                        dynamic jsonResult = serializer.Deserialize<object>(responseString);
                        // location is the job-status URL polled below, and resultURL is an array
                        // whose first entry holds the download address.
                        locationURL = jsonResult["data"]["location"];
                        resultURL = jsonResult["data"]["resultURL"][0];
                    }
                    else
                    {
                        string jStr = "NG";
                        this.WriteObject(jStr, true);
                        return;
                    }
                }
            }

            catch (WebException)
            {
                string jStr = "NG";
                this.WriteObject(jStr, true);
                return;
            }

            string status = "";
            // The loop has no attempt limit: it ends only on FINISHED, or on an error or status
            // other than RUNNING, which returns "NG".
            while (status != "FINISHED")
            {
                request = WebRequest.Create(locationURL + "?access_token=" + Token);
                request.Method = "GET";
                request.Timeout = 5000;
                try
                {
                    using (HttpWebResponse resp = request.GetResponse() as HttpWebResponse)
                    {
                        if (resp.StatusCode == HttpStatusCode.OK)
                        {
                            string responseString = new StreamReader(resp.GetResponseStream()).ReadToEnd();

                            JavaScriptSerializer serializer = new JavaScriptSerializer();
                            dynamic jsonResult = serializer.Deserialize<object>(responseString);
                            status = jsonResult["data"]["status"];
                            if (status != "FINISHED" && status != "RUNNING")
                            {
                                string jStr = "NG";
                                this.WriteObject(jStr, true);
                                return;
                            }
                        }
                        else
                        {
                            string jStr = "NG";
                            this.WriteObject(jStr, true);
                            return;
                        }
                    }
                }

                catch (WebException)
                {
                    string jStr = "NG";
                    this.WriteObject(jStr, true);
                    return;
                }

                // The pause also runs after FINISHED is seen, so a successful export waits one
                // extra two-second interval before downloading.
                System.Threading.Thread.Sleep(2000);
            }

            request = WebRequest.Create(resultURL + "?access_token=" + Token);
            request.Method = "GET";
            request.Timeout = 5000;
            try
            {
                using (HttpWebResponse resp = request.GetResponse() as HttpWebResponse)
                {
                    if (resp.StatusCode == HttpStatusCode.OK)
                    {
                        string responseString = new StreamReader(resp.GetResponseStream()).ReadToEnd();
                        // The file is written before the body is emitted, so if the write throws,
                        // the general catch below reports "NG" and the body never reaches the
                        // pipeline.
                        File.WriteAllText(filename, responseString);
                        this.WriteObject(responseString, true);
                    }
                    else
                    {
                        string jStr = "NG";
                        this.WriteObject(jStr, true);
                    }
                }
            }

            catch (WebException)
            {
                string jStr = "NG";
                this.WriteObject(jStr, true);
            }
            catch (Exception)
            {
                // the export file could not be written
                string jStr = "NG";
                this.WriteObject(jStr, true);
            }
        }

    }

}
