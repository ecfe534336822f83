/*
 * A PowerShell cmdlet that exports one host's BMC log to a text file. It first asks the user for a
 * target file in a dialog pre-filled under the install directory's exports folder, and only then
 * obtains a token. It then calls the REST API in three steps: request generation and read back a
 * status location and a result URL, poll the location until the job reports FINISHED, then
 * download the result. The result is saved to the chosen file and also written to the pipeline.
 * Error statuses, WebExceptions and unexpected job states write the string "NG" instead and end
 * the record.
 */
using ZalriLio;
using System;
using System.Windows.Forms;
using System.Management.Automation;
using System.Net;
using Microsoft.Win32;
using System.IO;

namespace ZalriLio
{
    [Cmdlet(VerbsCommon.Get, "BmcLog")]
    public class Get_BmcLog : RestClient
    {
        /// <summary>
        /// Used both in the default file name and in the API path that starts generation.
        /// </summary>
        [Parameter(Position = 1, Mandatory = true)]
        public string HostOID;
        protected override void ProcessRecord()
        {
            string fname = "";
            dlgExportBmcLog dlg = new dlgExportBmcLog();
            // When the value is absent, the fallback "NA" becomes the base folder, giving a
            // relative path such as NA\exports\BmcLog_5.txt.
            string prog_path = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\EldetoDCMS", "Install_Dir", "NA");
            // For HostOID "5" this yields BmcLog_5.txt, later placed inside the exports folder.
            string fp = String.Format("BmcLog_{0}.txt", HostOID);
            string exp_path = Path.Combine(prog_path, @"exports\");
            fp = Path.Combine(exp_path, fp);
            dlg.Filename = fp;
            dlg.Path = exp_path;
            // Cancelling returns before any token request or network call, and reports only to the
            // console, so nothing reaches the pipeline.
            if (dlg.ShowDialog() == DialogResult.OK)
            {

                fname = dlg.Filename;
             
            }
            else
            {
                Console.WriteLine("User Canceled ");
                return;
            }
            
            base.ProcessRecord();
            Token = oauth2_gettoken();

            // An empty token is treated as a failed login and ends the record with "NG".
            if (Token.Equals(""))
            {
                string ret = "NG";
                WriteObject(ret, true);
                return;
            }
            // Export BMC Log requires 2 steps.
            // request to generate and get location and HREF to retrieve result
            string location = "";
            string href = "";
            // The token travels as a query parameter, as in every later request; each request
            // times out after 5000 ms.
            WebRequest requestsurl = WebRequest.Create("http://" + IP + ":" + Port + "/SSMWeb/api/Hosts/" + HostOID + "/BmcLog?access_token=" + Token);
            requestsurl.Method = "GET";
            requestsurl.Timeout = 5000;

            // Stage 1: generate and get location and href
            try {
                using (HttpWebResponse httpresponse = requestsurl.GetResponse() as HttpWebResponse)
                {
                    // Only 202 Accepted counts as success here; any other status, even 200, ends
                    // with "NG".
                    if (httpresponse.StatusCode == HttpStatusCode.Accepted)
                    {
                        string reply = new System.IO.StreamReader(httpresponse.GetResponseStream()).ReadToEnd();
                        var jss = new System.Web.Script.Serialization.JavaScriptSerializer();
                        dynamic ret = jss.Deserialize<dynamic>(reply);
                        location = ret["data"]["location"];
                        // Only the first entry of data.resultURL is kept, as the download address
                        // for stage 3.
                        href = ret["data"]["resultURL"][0];
                    }
                    else
                    { 
                        string ret = "NG";
                        WriteObject(ret, true);
                        return;
                    }                
                }
            } catch (WebException) {
                string ret = "NG";
                WriteObject(ret, true);
                return;
            }
           
            // Stage 2: get status, in case of operating waiting until finished
            string status = "";
            // RUNNING keeps polling, FINISHED leaves the loop, and any other status ends with
            // "NG"; the loop has no other exit.
            while ( status != "FINISHED") {
                WebRequest requestloc = WebRequest.Create(location + "?access_token=" + Token);
                requestloc.Method = "GET";
                requestloc.Timeout = 5000;
                try
                {
                    using (HttpWebResponse httpres = requestloc.GetResponse() as HttpWebResponse)
                    {
                        if (httpres.StatusCode == HttpStatusCode.OK) 
                        {
                            string replyloc = new System.IO.StreamReader(httpres.GetResponseStream()).ReadToEnd();
                            var jssp = new System.Web.Script.Serialization.JavaScriptSerializer();
                            dynamic ret = jssp.Deserialize<dynamic>(replyloc);
                            status = ret["data"]["status"];
                            if (status != "FINISHED" && status != "RUNNING")
                            {
                                string ng = "NG";
                                WriteObject(ng, true);
                                return;
                            }
                        }
                        else
                        {
                            string ret = "NG";
                            WriteObject(ret, true);
                            return;
                        }
                    }
                }
                catch (WebException)
                {
                    string ret = "NG";
                    WriteObject(ret, true);
                    return;
                }
                // The pause also follows the reply that reports FINISHED, so a finished job still
                // waits two seconds before download.
                System.Threading.Thread.Sleep(2000);
            }

            // Stage 3: retrieve log file
            WebRequest requesthref = WebRequest.Create(href + "?access_token=" + Token);
            requesthref.Method = "GET";
            requesthref.Timeout = 5000;
            try
            {
                using (HttpWebResponse httprespy = requesthref.GetResponse() as HttpWebResponse)
                {
                    if (httprespy.StatusCode == HttpStatusCode.OK) 
                    { 
                        string replyloc = new System.IO.StreamReader(httprespy.GetResponseStream()).ReadToEnd();
                        // The file is written before the text is emitted, so a failed write is
                        // caught below and yields "NG" without the log text.
                        File.WriteAllText(fname, replyloc);
                        WriteObject(replyloc, true);
                    }
                    else
                    {
                        string ret = "NG";
                        WriteObject(ret, true);
                    }
                }
            }
            catch (WebException)
            {
                string ret = "NG";
                WriteObject(ret, true);
            }
            catch (Exception)
            {
                // the export file could not be written
                string ret = "NG";
                WriteObject(ret, true);
            }
        }
    }
}
