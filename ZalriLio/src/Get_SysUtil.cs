/*
 * A PowerShell cmdlet that starts a system-utilization job for one host on a REST service, polls
 * the job until it finishes, then downloads the result, saves it as an export file and writes it
 * to the pipeline. An OAuth2 token is fetched first and appended as a query parameter to all three
 * requests, which go to the IP and Port held by the base class. On any failure it writes the
 * string "NG" to the pipeline instead of throwing.
 */
using System.Management.Automation; // Windows PowerShell assembly.
using System;
using System.Security.Cryptography;
using System.Net;
using System.IO;

using System.Web.Script.Serialization;

using Microsoft.Win32;
using System.Threading;


// Demonstrates:
//      Invoke REST Get Method
namespace ZalriLio
{
    [Cmdlet(VerbsCommon.Get, "SysUtil")]
    public class Get_SysUtil : RestClient
    {
        /// <summary>
        /// Used both as a path segment in the request URL and in the export file name.
        /// </summary>
        [Parameter(Position = 1, Mandatory = true)]
        public string HostOID;

        protected override void ProcessRecord()
        {
            base.ProcessRecord();
            // The token is stored on the base class and reused for every later request; an empty
            // string means no token was obtained.
            Token = oauth2_gettoken();

            // if Token is empty, return NG
            if (Token.Equals(""))
            {
                string returnStr = "NG";
                WriteObject(returnStr, true);
                return;
            }

        


            string locationURI = "";
            string resultURI = "";

            // Each request here and below has a 5000 ms timeout.
            WebRequest request = WebRequest.Create(@"http://" + IP + ":" + Port + "/SSMWeb/api/Hosts/" + HostOID + "/SysUtil?access_token=" + Token);
            request.Method = "GET";
            request.Timeout = 5000;

            try
            {
                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                {
                    // Only 202 Accepted counts as success, so a 200 here ends with "NG"; the body
                    // supplies the job's status location and the first result URL.
                    if (response.StatusCode == HttpStatusCode.Accepted)
                    {
                        string content = new StreamReader(response.GetResponseStream()).ReadToEnd();
                        var js = new JavaScriptSerializer();
                        dynamic json = js.Deserialize<dynamic>(content);
                        locationURI = json["data"]["location"];
                        resultURI = json["data"]["resultURL"][0];

                    }
                    else
                    {
                        string returnStr = "NG";
                        WriteObject(returnStr, true);
                        return;
                    }
                }
            }
            catch (WebException)
            {
                string returnStr = "NG";
                WriteObject(returnStr,true);
                return;
            }

            // poll loop
            var status1 = "";
            // Polling goes on as long as the server reports RUNNING; FINISHED ends the loop, while
            // any other status, a non-200 response or a WebException ends the cmdlet with "NG".
            while(status1 != "FINISHED") {
                WebRequest request2 = WebRequest.Create(locationURI + "?access_token=" + Token);
                request2.Method = "GET";
                request2.Timeout = 5000;

                try {
                    using (HttpWebResponse response = request2.GetResponse() as HttpWebResponse)
                    {
                        if (response.StatusCode == HttpStatusCode.OK) {
                            string content = new StreamReader(response.GetResponseStream()).ReadToEnd();
                            var js = new JavaScriptSerializer();
                            dynamic json = js.Deserialize<dynamic>(content);
                            status1 = json["data"]["status"];
                            if (status1 != "FINISHED" && status1 != "RUNNING") {
                                string returnStr = "NG";
                                WriteObject(returnStr,true);
                                return;
                            }
                        }
                        else {
                            string returnStr = "NG";
                            WriteObject(returnStr,true);
                            return;
                        }
                    }
                }
                catch (WebException) {
                    string returnStr = "NG";
                    WriteObject(returnStr,true);
                    return;
                }
                 // The sleep also runs after the FINISHED response, so three RUNNING replies
                 // followed by FINISHED mean four requests and four 2-second sleeps.
                 Thread.Sleep(2000);
            }


            // Get result
            WebRequest request3 = WebRequest.Create(resultURI + "?access_token=" + Token);

            request3.Method = "GET";
            request3.Timeout = 5000;

            try
            {
                using (HttpWebResponse response = request3.GetResponse() as HttpWebResponse)
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        string content = new StreamReader(response.GetResponseStream()).ReadToEnd();

                        // output file
                        string install_dir = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\EldetoDCMS", "Install_Dir", "NA");
                        // For a HostOID of 42 this gives exports\SysUtil_42.txt under the install
                        // directory, which falls back to "NA" when the registry value is missing.
                        string outputfile = string.Format("exports\\SysUtil_{0}.txt", HostOID);
                        // Overwrites any earlier export for the same host; a missing exports
                        // folder or a null install directory throws here, and the general catch
                        // below turns that into "NG".
                        File.WriteAllText(Path.Combine(install_dir,outputfile), content);

                        // The result reaches the pipeline only after the file has been written.
                        WriteObject(content,true);

                    }
                    else
                    {
                        string returnStr = "NG";
                        WriteObject(returnStr,true);
                    }
                }
            }
            catch (WebException)
            {
                string returnStr = "NG";
                WriteObject(returnStr,true);
                return;
            }
            catch (Exception)
            {
                // the export file could not be written
                string returnStr = "NG";
                WriteObject(returnStr,true);
            }
        }
    }
}
