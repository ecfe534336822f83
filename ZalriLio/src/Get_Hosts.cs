/*
 * Lists hosts from the server as one parsed JSON object. After the base class resolves the
 * connection settings for ip and a token is obtained, a single GET is sent on the Hosts path with
 * size=100. A 200 reply is parsed into a string-keyed dictionary and written to the pipeline. An
 * empty token, any other status or a WebException writes "NG" instead.
 */
using System;
using System.Net;
using System.IO;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Management.Automation;


namespace ZalriLio
{
    [Cmdlet(VerbsCommon.Get, "Hosts")]
    public class Get_Hosts : RestClient
    {
        protected override void ProcessRecord()
        {
            base.ProcessRecord();

            // Perform the action
            Token = oauth2_gettoken();
            if (Token.Equals("") == true)
            {
                string tmpas = "NG";
                WriteObject(tmpas, true);
                return;
            }
            WebRequest request = WebRequest.Create("http://" + IP + ":" + Port + "/SSMWeb/api/Hosts?access_token=" + Token + "&size=100");
            request.Method = "GET";
            request.Timeout = 5000;
            try
            {
                using (HttpWebResponse webResponse = request.GetResponse() as HttpWebResponse)
                {
                    if (webResponse.StatusCode == HttpStatusCode.OK)
                    {
                        //Deserialize JSON data
                        StreamReader sr = new StreamReader(webResponse.GetResponseStream());
                        string Text = sr.ReadToEnd();
                        JavaScriptSerializer jss = new JavaScriptSerializer();

                        // Only the top level is typed, so callers index the result by the JSON's
                        // top-level keys.
                        Dictionary<string, object> data = jss.Deserialize<Dictionary<string, object>>(Text);
                        // The raw JSON also goes to the process console, apart from the parsed
                        // object sent down the pipeline.
                        Console.WriteLine(Text);
                        WriteObject(data, true);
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

        }

    }
}
