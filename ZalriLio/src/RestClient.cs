/*
 * Base cmdlet that resolves connection settings and gets an access token for the REST cmdlets.
 * ProcessRecord reads the install directory from the registry and decrypts the config file there.
 * It takes the host, user and password from the line whose first field equals the ip parameter,
 * and fixes the port at 8080. Derived cmdlets call it first and then oauth2_gettoken, which posts
 * those credentials to the token endpoint and returns the access token, or an empty string on any
 * failure.
 */
using System;
using System.Text;
using System.Net;
using System.IO;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Management.Automation;
using System.Management;
using EldetoUtility;

namespace ZalriLio
{
    public class RestClient : PSCmdlet
    {
        // Declare the parameters for the cmdlet.
        private static string cfgfile = @"\cfgfile.txt";
        /// <summary>
        /// Static, so one value is shared by every instance in the process and rewritten on each
        /// ProcessRecord call.
        /// </summary>
        private static string Install_Dir;

        [Parameter(Position = 0, Mandatory = true)]
        public string ip;

        public string IP { get; set; }
        public string Port { get; set; }
        public string Usr { get; set; }
        public string Pwd { get; set; }
        public string Token { get; set; }
        public string EndPoint { get; set; }
        public string BaseURI { get; set; }
        public HttpVerb Method { get; set; }
        public string ContentType { get; set; }
        public string PostData { get; set; }

        protected override void ProcessRecord()
        {
            Install_Dir = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\EldetoDCMS", "Install_Dir", "NA");
            // cfgfile starts with a backslash, so C:\App plus it gives C:\App\cfgfile.txt. Without
            // the file, IP, Usr and Pwd stay null.
            if (File.Exists(Install_Dir + cfgfile) == true)
            {
                MemoryStream tmpStm;
                AEScrypto.LoadFileAndDecrypt(Install_Dir + cfgfile, out tmpStm);
               StreamReader sr = new StreamReader(tmpStm);
                try
                {
                    while (sr.Peek() >= 0)
                    {
                        // Each line is ip;user;encrypted password. The scan does not stop at a
                        // match, so the last line with the same ip wins. A matching line with
                        // fewer than three fields throws, and the finally still closes the reader.
                        string[] pcs = sr.ReadLine().Split(';');
                        if (ip.Equals(pcs[0]) == true)
                        {
                            IP = pcs[0];
                            Port = "8080";
                            Usr = pcs[1];
                            Pwd = AEScrypto.Decrypt(pcs[2]);
                        }
                    }
                }
                finally
                {
                    sr.Close();
                }
            }
        }

        public string oauth2_gettoken()
        {
            ASCIIEncoding encoding = new ASCIIEncoding();
            // Both values are percent-escaped for the form body, so a password p&w becomes p%26w
            // and cannot split the body; null becomes empty.
            string postData = "grant_type=client_credentials&username=" + Uri.EscapeDataString(Usr ?? "") + "&password=" + Uri.EscapeDataString(Pwd ?? "");
            byte[] data = encoding.GetBytes(postData);
            EndPoint = "http://" + IP + ":" + Port + "/SSMWeb/api/oauth/token";
            // An ip not in the SSM list leaves no host in EndPoint: Create throws, and the caller gets "".
            try
            {
                WebRequest request = WebRequest.Create(EndPoint);
                request.Method = "POST";
                // The same credentials also go in a Basic header: user u and password p encode u:p
                // as dTpw.
                request.Headers["Authorization"] = "Basic " + System.Convert.ToBase64String(
                        System.Text.Encoding.Default.GetBytes(Usr + ":" + Pwd));
                request.ContentType = "application/x-www-form-urlencoded";
                // The escaped body is pure ASCII, so its byte count equals its character length.
                request.ContentLength = data.Length;
                request.Timeout = 3000;

                using (Stream requestStream = request.GetRequestStream())
                    requestStream.Write(data, 0, data.Length);
                using (HttpWebResponse response2 = request.GetResponse() as HttpWebResponse)
                {
                    if (response2.StatusCode == HttpStatusCode.OK)
                    {
                        StreamReader sr = new StreamReader(response2.GetResponseStream());
                        string Text = sr.ReadToEnd();
                        JavaScriptSerializer jss = new JavaScriptSerializer();
                        Dictionary<string, object> tmpdata = jss.Deserialize<Dictionary<string, object>>(Text);
                        // A 200 reply without access_token throws KeyNotFoundException, which the
                        // catch below also turns into an empty string.
                        return (string)tmpdata["access_token"];
                    }
                }
                return "";
            }
            catch
            {
                return "";
            }
        }
    }
}
