/*
 * Fetches a host's asset information through a job on the server and saves it to disk. After the
 * base class loads the connection settings and a token is obtained, a GET on the host's AssetInfo
 * path must answer 202 Accepted with a status URL and a result URL. The status URL is polled every
 * two seconds until it reports FINISHED. The result URL is then read, and its raw text is written
 * under the install directory's exports folder and also sent to the pipeline. Any failed step
 * writes the string "NG" instead and stops.
 */
using System;
using System.Net;
using System.IO;
using System.Web.Script.Serialization;
using System.Management.Automation;
using Microsoft.Win32;

namespace ZalriLio
{
    [Cmdlet(VerbsCommon.Get, "AssetInfo")]
    public class Get_AssetInfo : RestClient
    {
        [Parameter(Position = 1, Mandatory = true)]
        public string HostOID;

        protected override void ProcessRecord()
        {
            base.ProcessRecord();
            // Must follow base.ProcessRecord, which sets IP, Port, Usr and Pwd from the ip
            // parameter. An empty token stands for any failure inside oauth2_gettoken.
            Token = oauth2_gettoken();
            if (Token.Equals("") == true)
            {
                string tmpas = "NG";
                WriteObject(tmpas, true);
                return;
            }
            string AssetInfoURI = "";
            string LocationURI = "";
            // The token travels as the access_token query parameter on this request and on each
            // later one, and each request waits at most 5000 ms.
            WebRequest request = WebRequest.Create("http://" + IP + ":" + Port + "/SSMWeb/api/Hosts/" + HostOID + "/AssetInfo?access_token=" + Token);
            request.Method = "GET";
            request.Timeout = 5000;
            try
            {
                using (HttpWebResponse webResponse = request.GetResponse() as HttpWebResponse)
                {
                    // Only 202 Accepted counts as success here, so even a 200 writes "NG". Error
                    // statuses normally surface as a WebException from GetResponse instead.
                    if (webResponse.StatusCode == HttpStatusCode.Accepted)
                    {
                        //Deserialize JSON data
                        StreamReader sr = new StreamReader(webResponse.GetResponseStream());
                        string Text = sr.ReadToEnd();
                        JavaScriptSerializer jss = new JavaScriptSerializer();
                        dynamic data = jss.Deserialize<dynamic>(Text);
                        // location is the status URL polled below, and only the first entry of the
                        // resultURL array is kept. A missing key throws an exception that is not a
                        // WebException, so it leaves the cmdlet as an error rather than "NG".
                        LocationURI = data["data"]["location"];
                        AssetInfoURI = data["data"]["resultURL"][0];
                    }
                    else
                    {
                        string tmpas = "NG";
                        WriteObject(tmpas, true);
                        return;
                    }
                }
                
            }
            catch (WebException)
            {
                string tmpas = "NG";
                WriteObject(tmpas, true);
                return;
            }
            string Status_Value = "";
            // Status_Value starts empty so the body runs at least once. The loop ends only on
            // FINISHED, because any other status but RUNNING returns early.
            while (Status_Value!="FINISHED")
            {
                WebRequest request2 = WebRequest.Create(LocationURI + "?access_token=" + Token);
                request2.Method = "GET";
                request2.Timeout = 5000;
                try
                {
                    using (HttpWebResponse webResponse = request2.GetResponse() as HttpWebResponse)
                    {
                        if (webResponse.StatusCode == HttpStatusCode.OK)
                        {
                            //Deserialize JSON data
                            StreamReader sr = new StreamReader(webResponse.GetResponseStream());
                            string Text = sr.ReadToEnd();
                            JavaScriptSerializer jss = new JavaScriptSerializer();
                            dynamic data = jss.Deserialize<dynamic>(Text);
                            Status_Value = data["data"]["status"];
                            // Any status other than these two ends the cmdlet with "NG" before the
                            // result is read.
                            if (Status_Value != "FINISHED" && Status_Value != "RUNNING")
                            {
                                string tmpas = "NG";
                                WriteObject(tmpas, true);
                                return;
                            }
                        }
                        else
                        {
                            string tmpas = "NG";
                            WriteObject(tmpas, true);
                            return;
                        }
                    }
                }
                catch (WebException)
                {
                    string tmpas = "NG";
                    WriteObject(tmpas, true);
                    return;
                }
                // The sleep runs after every successful poll, including the one that returns
                // FINISHED. Three RUNNING replies followed by FINISHED therefore add four sleeps,
                // 8 seconds.
                System.Threading.Thread.Sleep(2000);
            }
            WebRequest request3 = WebRequest.Create(AssetInfoURI + "?access_token=" + Token);
            request3.Method = "GET";
            request3.Timeout = 5000;
            try
            {
                using (HttpWebResponse webResponse = request3.GetResponse() as HttpWebResponse)
                {
                    if (webResponse.StatusCode == HttpStatusCode.OK)
                    {
                        //Deserialize JSON data
                        StreamReader sr = new StreamReader(webResponse.GetResponseStream());
                        string Text = sr.ReadToEnd();

                        // GetValue yields "NA" when the value is absent, but null when the key
                        // itself is absent. In that case ToString throws and the general catch
                        // below writes "NG".
                        var values = Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\EldetoDCMS", "Install_Dir", "NA");
                        // For HostOID 42 the target is <Install_Dir>\exports\AssetInfo_42.txt.
                        // WriteAllText replaces an earlier export for that host and needs the
                        // exports folder to exist already.
                        string fileName = "exports\\AssetInfo_" + HostOID + ".txt";
                        System.IO.File.WriteAllText(System.IO.Path.Combine(values.ToString(), fileName), Text);
                        // Output comes only after the file is written, so a failed write yields
                        // "NG" and not the data.
                        WriteObject(Text, true);
                    }
                    else
                    {
                        string tmpas = "NG";
                        WriteObject(tmpas, true);
                    }
                }
            }
            catch (WebException)
            {
                string tmpas = "NG";
                WriteObject(tmpas, true);
            }
            catch (Exception)
            {
                // the export file could not be written
                string tmpas = "NG";
                WriteObject(tmpas, true);
            }

        }

    }
}
