/*
 * Lets the user pick a BIOS configuration file in a dialog, uploads it to the server's BiosCfg
 * endpoint for one host, then polls the task the server returns until it stops running. The steps
 * run in order: dialog, login for a token, multipart upload, then polling. The server address,
 * port, token and login call all come from the RestClient base class. The cmdlet writes "NG" to
 * the pipeline on any failure, an empty string when the task finishes, and nothing if the dialog
 * is cancelled.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Net;
using System.Text;
using System.Management.Automation;

using Microsoft.Win32;

namespace ZalriLio
{
    [Cmdlet(VerbsCommon.Get, "ChangeBiosCfg")]
    public class Get_ChangeBiosCfg : RestClient
    {

        /// <summary>
        /// Required first positional argument, used both in the suggested export file name and in
        /// the request URL path.
        /// </summary>
        [Parameter(
        Position = 1,
        Mandatory = true)]
        public string HostOID;


        protected override void ProcessRecord()
        { 
            string Filename="";

			dlgChangeBiosCfg dChgBiosCfg = new dlgChangeBiosCfg();
			// If the key exists but has no Install_Dir value, "NA" is used as the install
			// directory.
			string InstallDir = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\EldetoDCMS", "Install_Dir", "NA");


			// With HostOID "7" and InstallDir C:\App, the suggested file becomes
			// C:\App\exports\BiosCfg_7.txt.
			string fn = String.Format("BiosCfg_{0}.txt", HostOID);
			string dir = System.IO.Path.Combine(InstallDir, @"exports\");
			fn = System.IO.Path.Combine(dir, fn);
			
			// The dialog is seeded with the suggested file and folder, and on OK the file name the
			// user chose is read back from it.
			dChgBiosCfg.Filename = fn;
			dChgBiosCfg.Path = dir;

			if (dChgBiosCfg.ShowDialog() == DialogResult.OK)
            {
                Filename = dChgBiosCfg.Filename;
            }
            else 
            {
                // A cancel returns early, before login, and writes no pipeline output.
                Console.WriteLine("User Canceled ");
                return;
            }

            base.ProcessRecord();

            Token = oauth2_gettoken();
            // An empty token means the login failed, so no request is sent.
            if (Token.Equals(""))
            {
                //Failed to Login
                string objOut = "NG";
                WriteObject(objOut, true);
                return;
            }


            string Location = "";

            string URL = "http://" + IP + ":" + Port + "/SSMWeb/api/Hosts/" + HostOID + "/BiosCfg" + "?access_token=" + Token;

            //Setup data to send it over
            String boundary2 = "---------------------------" + DateTime.Now.Ticks.ToString("x"); // boundary String
            // The boundary comes from the current tick count in hex, so it changes on each run.
            // The leading CRLF comes before the first boundary line.
            byte[] boundarybytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary2 + "\r\n");

            WebRequest request = WebRequest.Create(URL);                     // Create a web request

            // Set values for the WebRequest object
            request.ContentType = "multipart/form-data; boundary=" + boundary2;
            request.Method = "POST";
            request.Timeout = 5000;


            try
            {
                // The body is written in order: opening boundary, part header, raw file bytes,
                // then the closing boundary.
                Stream requestStream = request.GetRequestStream();
                requestStream.Write(boundarybytes, 0, boundarybytes.Length);

                // The filename field carries the full local path the user chose.
                string formitem = string.Format("Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: {2}\r\n\r\n", "file", Filename, "text/plain");
                byte[] formitembytes = System.Text.Encoding.UTF8.GetBytes(formitem);
                requestStream.Write(formitembytes, 0, formitembytes.Length);

                using (FileStream fileStream = new FileStream(Filename, FileMode.Open, FileAccess.Read))
                {
                    var buffer = new byte[4096];
                    var bytesRead = 0;
                    // The file is copied in 4096-byte chunks until Read returns 0 at end of file.
                    while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
                    {
                        requestStream.Write(buffer, 0, bytesRead);
                    }
                }

                // The closing boundary ends with "--", which marks the last part of the multipart
                // body.
                byte[] trailer = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary2 + "--\r\n");
                requestStream.Write(trailer, 0, trailer.Length);
                // The request stream is closed before GetResponse so the finished body is sent.
                requestStream.Close();

                using (HttpWebResponse response3 = request.GetResponse() as HttpWebResponse)
                {
                    // Only 202 Accepted counts as success. Its JSON data.location is the URL that
                    // is polled next.
                    if (response3.StatusCode == HttpStatusCode.Accepted)
                    {
                        string result1 = new StreamReader(response3.GetResponseStream()).ReadToEnd();
                        var serializer = new JavaScriptSerializer();
                        dynamic dynObj = serializer.Deserialize<object>(result1);
                        Location = dynObj["data"]["location"];
                    }
                    else
                    {
                        string objOut = "NG";
                        WriteObject(objOut, true);
                        return;
                    }
                }
            }
            catch (WebException)
            {
                // GetResponse throws WebException on connection errors, timeouts and error status
                // codes, and each of these yields "NG".
                string objOut = "NG";
                WriteObject(objOut, true);
                return;
            }

            // Each pass waits 2 seconds and then fetches the task status. RUNNING loops again,
            // while any other status prints the server message and ends the loop.
            while (true)
            {
                
                System.Threading.Thread.Sleep(2000);

                WebRequest request2 = WebRequest.Create(Location + "?access_token=" + Token);
                request2.Method = "GET";
                request2.Timeout = 5000;

                try
                { 
                    using (HttpWebResponse response4 = request2.GetResponse() as HttpWebResponse)
                    {
                        if (response4.StatusCode == HttpStatusCode.OK)
                        {
                            string result2 = new StreamReader(response4.GetResponseStream()).ReadToEnd();
                            var serializer2 = new JavaScriptSerializer();
                            dynamic dynObj2 = serializer2.Deserialize<object>(result2);
                            string status = dynObj2["data"]["status"];
                            Console.WriteLine(status);
                            if (status == "RUNNING")
                            {
                                continue;
                            }
                            else
                            {
                                Console.WriteLine((string)dynObj2["data"]["message"]);
                                Console.WriteLine("");
                                Console.WriteLine("Note: You have to reboot or power up the system for the changes to take effect");
                                // An empty string is written on completion so callers can tell it
                                // apart from "NG".
                                WriteObject("", true);
                                break;
                            }
                        }
                        else
                        {
                            string objOut = "NG";
                            WriteObject(objOut, true);
                            break;
                        }
                    }
                }
                catch (WebException)
                {
                    string objOut = "NG";
                    WriteObject(objOut, true);
                    break;
                }

            }
            

        }
    }
}
