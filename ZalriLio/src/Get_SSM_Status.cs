/*
 * Requests an OAuth2 client-credentials token from the SSM web service on port 8080 of the given
 * host. It authenticates with HTTP Basic, using the user and the decrypted password. A 200
 * response is parsed into an oauth2 object holding the four token fields. Any other success
 * status, or any WebException, including a timeout, yields the string "NG" instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net;

using ZalriLio;


using Microsoft.Win32;
using System.Web.Script.Serialization;
using System.Dynamic;


namespace ZalriLio
{
    [Cmdlet(VerbsCommon.Get, "SSM_Status")]
    public class Get_SSM_Status : PSCmdlet
    {

        [Parameter(Position = 0, Mandatory = true)]
        public string ip;

        [Parameter(Position = 1, Mandatory = true)]
        public string usr;

        /// <summary>
        /// Holds ciphertext; it is passed through AEScrypto.Decrypt before it is used in the
        /// Authorization header.
        /// </summary>
        [Parameter(Position = 2, Mandatory = true)]
        public string pwd;



        protected override void ProcessRecord()
        {
            string content = "grant_type=client_credentials&username=CLIENT_KEY_PLACEHOLDER&password=CLIENT_SECRET_PLACEHOLDER";
            // ContentLength is taken from the byte count rather than the string length; with ASCII
            // encoding these are equal.
            byte[] postBytes = Encoding.ASCII.GetBytes(content); 
            WebRequest req = System.Net.WebRequest.Create("http://" + ip + ":8080/SSMWeb/api/oauth/token");
            req.Method = "POST";
            // Basic credentials are Base64 of "user:password"; for example, "admin:secret" becomes
            // "YWRtaW46c2VjcmV0". Encoding.Default uses the system ANSI code page.
            req.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.Default.GetBytes(usr + ":" + EldetoUtility.AEScrypto.Decrypt(pwd)));
            req.ContentType = "application/x-www-form-urlencoded";
               req.ContentLength = postBytes.Length;
            // Milliseconds; this applies to both GetRequestStream and GetResponse.
            req.Timeout = 5000;
            try
            {
                // The body must be written and the stream closed before GetResponse is called.
                using (Stream oReqStream = req.GetRequestStream())
                    oReqStream.Write(postBytes, 0, postBytes.Length);

            // HttpWebRequest raises WebException for error statuses, caught below, so the else
            // branch handles only non-error statuses other than 200.
            using (HttpWebResponse resp = req.GetResponse() as HttpWebResponse)
            {
                if (resp.StatusCode == HttpStatusCode.OK)
                {
                    string responseString = new StreamReader(resp.GetResponseStream()).ReadToEnd();
                    var jsSerializer = new JavaScriptSerializer();
                    // All four keys read below must be present in the JSON, or the indexer throws
                    // KeyNotFoundException.
                    var dict = jsSerializer.Deserialize<Dictionary<string, dynamic>>(responseString);

                    oauth2 o2 = new oauth2();
                    o2.access_token = dict["access_token"];
                    o2.token_type = dict["token_type"];
                    o2.expires_in = dict["expires_in"];
                    o2.scope = dict["scope"];

                    WriteObject(o2, true);

                }
                else
                {
                    string str_rtn = "NG";
                    WriteObject(str_rtn, true);
                }
            }
            }
            catch (WebException)
            {
                string str_rtn = "NG";
                WriteObject(str_rtn, true);


            }

        }
    }

}
