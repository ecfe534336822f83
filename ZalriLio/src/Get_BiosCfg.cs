/*
 * Exports a host's BIOS configuration from a REST service to a text file the user picks, and
 * writes the text to the PowerShell pipeline. The export dialog comes first, so cancelling stops
 * the cmdlet before any network call. With a token in hand, one request starts the export, a loop
 * polls its status URL every two seconds until the status reads FINISHED, and a last request
 * downloads the result. Each failure along the way writes the single string "NG" and stops.
 */
using System;
using System.IO;
using System.Net;
using System.Web;
using System.Web.Script.Serialization;
using System.Management.Automation;
using Microsoft.Win32;

using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement;
using System.Windows.Forms;

namespace ZalriLio
{
    /// <summary>
    /// Exposed to PowerShell as Get-BiosCfg; IP, Port, Token and oauth2_gettoken are members
    /// inherited from RestClient.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "BiosCfg")]
    public class Get_BiosCfg : RestClient
    {
        /// <summary>
        /// Mandatory and first by position; the value goes into both the default file name and the
        /// API path.
        /// </summary>
        [Parameter(Position = 1, Mandatory = true)]
        public string HostOID;
        protected override void ProcessRecord()
        {
            string exportFile = "";
            dlgExportBiosCfg dlg = new dlgExportBiosCfg();
            // Registry.GetValue gives "NA" when the key exists but Install_Dir is missing, and
            // null when the key itself is absent.
            string eldetoDCMSPath = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\EldetoDCMS", "Install_Dir", "NA");
            string filename = String.Format("BiosCfg_{0}.txt", HostOID);
            string path = System.IO.Path.Combine(eldetoDCMSPath, "exports\\");
            // With Install_Dir "C:\App" and HostOID "42", this gives
            // "C:\App\exports\BiosCfg_42.txt", which the dialog then shows and the user may
            // change.
            filename = System.IO.Path.Combine(path, filename);
            dlg.Filename = filename;
            dlg.Path = path;
            if (dlg.ShowDialog() != DialogResult.OK)
            {
                Console.WriteLine("User Canceled ");
                return;
            }
            else
            {
                // Only the name the dialog returns is used for the write at the end.
                exportFile = dlg.Filename;
            }

            base.ProcessRecord();
            Token = oauth2_gettoken();
            // An empty token means no authorisation, so the cmdlet reports "NG" without calling
            // the API.
            if (Token.Equals(""))
            {
                String returnmsg = "NG";
                WriteObject(returnmsg, true);
                return;
            }

            String location = "";
            String resultURL = "";

           
            // This call only starts the export job; the data is fetched later from resultURL.
            WebRequest request = WebRequest.Create("http://" + IP + ":" + Port + "/SSMWeb/api/Hosts/" + HostOID + "/BiosCfg?access_token=" + Token);
            request.Method = "GET";
            request.Timeout = 5000;
            try
            {
                using (var response = request.GetResponse() as HttpWebResponse)
                {
                    // Only 202 Accepted counts as a started job. GetResponse throws WebException
                    // on error statuses, so those reach the catch, while other success codes take
                    // the else branch.
                    if (response.StatusCode == HttpStatusCode.Accepted)
                    {
                        String result = new StreamReader(response.GetResponseStream()).ReadToEnd();
                        System.Web.Script.Serialization.JavaScriptSerializer serializer =
                            new System.Web.Script.Serialization.JavaScriptSerializer();

                        // The JSON comes back as nested dictionaries. "location" is the status URL
                        // to poll, and "resultURL" is an array of which only the first entry is
                        // used.
                        dynamic dresult = serializer.Deserialize<Object>(result);
                        location = dresult["data"]["location"];
                        resultURL = dresult["data"]["resultURL"][0];



                    }
                    else
                    {
                        String returnmsg = "NG";
                        WriteObject(returnmsg, true);
                        return;
                    }
                }
            }
            catch (WebException)
            {
                String returnmsg = "NG";
                WriteObject(returnmsg, true);
                return;
            }

            String state = "";
            // Ends when the status reads FINISHED. RUNNING keeps polling, and any other status
            // ends in "NG".
            while (state != "FINISHED")
            {
                
                WebRequest request2 = WebRequest.Create(location + "?access_token=" + Token);
                request2.Method = "GET";
                request2.Timeout = 5000;
                try
                {
                    using (var response2 = request2.GetResponse() as HttpWebResponse)
                    {
                        if (response2.StatusCode == HttpStatusCode.OK)
                        {
                            String result = new StreamReader(response2.GetResponseStream()).ReadToEnd();
                            System.Web.Script.Serialization.JavaScriptSerializer serializer =
                                new System.Web.Script.Serialization.JavaScriptSerializer();

                            dynamic dresult = serializer.Deserialize<Object>(result);
                            state = dresult["data"]["status"];
                            if (state != "FINISHED" && state != "RUNNING")
                            {
                                String returnmsg = "NG";
                                WriteObject(returnmsg, true);
                                return;
                            }



                        }
                        else
                        {
                            String returnmsg = "NG";
                            WriteObject(returnmsg, true);
                            return;
                        }
                    }
                }
                catch (WebException)
                {
                    String returnmsg = "NG";
                    WriteObject(returnmsg, true);
                    return;
                }

                // The two-second wait also runs once after FINISHED, before the loop test ends it.
                System.Threading.Thread.Sleep(2000);
            }


            // The token goes into the query string here, just as it does in the other two
            // requests.
            WebRequest request3 = WebRequest.Create(resultURL + "?access_token=" + Token);
            request3.Method = "GET";
            request3.Timeout = 5000;
            try
            {
                using (var response3 = request3.GetResponse() as HttpWebResponse)
                {
                    if (response3.StatusCode == HttpStatusCode.OK)
                    {
                        String result = new StreamReader(response3.GetResponseStream()).ReadToEnd();
                        // WriteAllText replaces any existing file of that name.
                        File.WriteAllText(exportFile, result);
                        // The same text goes to the pipeline, so callers get either the
                        // configuration or "NG".
                        WriteObject(result, true);
                    }
                    else
                    {
                        String returnmsg = "NG";
                        WriteObject(returnmsg, true);
                    }
                }
            }
            catch (WebException)
            {
                String returnmsg = "NG";
                WriteObject(returnmsg, true);
            }
            catch (Exception)
            {
                // the export file could not be written
                String returnmsg = "NG";
                // Covers errors other than WebException, such as file write failures, and still
                // reports them as "NG".
                WriteObject(returnmsg, true);
            }


        }
    }
}
