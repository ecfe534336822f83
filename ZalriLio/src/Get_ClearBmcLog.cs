/*
 * Clears the BMC log of one host through a REST API, then polls the resulting job until it
 * finishes. ProcessRecord gets an OAuth2 token, sends a POST with a DELETE method override to the
 * host's BmcLog resource, and reads a job location from the reply. It then requests that location
 * every two seconds until the status is no longer RUNNING. HTTP errors and unexpected status codes
 * write "NG" to the pipeline, while a finished job writes an empty string.
 */
using System;
using System.Management.Automation; // PowerShell SDK
using System.Windows.Forms;
using System.Net;
using System.Text;
using System.Threading;
using System.IO;
using System.Web.Script.Serialization;

namespace ZalriLio {
    [Cmdlet(VerbsCommon.Get, "ClearBmcLog")]

    public class Get_ClearBmcLog : ZalriLio.RestClient {

        // parameter1
        [Parameter(Position = 1, Mandatory = true)]
        public string HostOID;

        protected override void ProcessRecord() {
            base.ProcessRecord();
            Token = oauth2_gettoken();

            // An empty token means authentication failed, so no request is sent and "NG" is the
            // only output.
            if (Token.Equals("")) {
                // error
                string strmsg0 = "NG";
                WriteObject(strmsg0, true);
                return;
            }


            // 状態確認URLの取得
            // *指定したHostIDのURLを取得します
            string strjobUrl = "";
            // The token travels as a query parameter, so the URL itself carries the credential.
            string poststr = "http://" + IP + ":" + Port + "/SSMWeb/api/Hosts/" + HostOID + "/BmcLog?access_token=" + Token;
            string postdata = "";
            byte[] param = Encoding.UTF8.GetBytes(postdata);
            WebRequest req = WebRequest.Create(poststr); // リクエスト
            // The request goes out as a POST with an empty form body, and this header asks the
            // server to treat it as a DELETE. ContentLength is 0 because param holds the UTF-8
            // bytes of an empty string.
            req.Headers["X-HTTP-Method-Override"] = "DELETE";
            req.ContentType = "application/x-www-form-urlencoded";
            req.ContentLength = param.Length;
            req.Method = "POST";
            req.Timeout = 5000;  /* timeout値 */

            try {
                using (Stream reqStream = req.GetRequestStream())
                    reqStream.Write(param, 0, param.Length);

                using (HttpWebResponse http_res = req.GetResponse() as HttpWebResponse) // HTTPレスポンス取得
                {
                    // Only 202 Accepted counts as a started job, and other success codes such as
                    // 200 fall to "NG". The body must hold data.location, the URL that the loop
                    // below polls.
                    if (http_res.StatusCode == HttpStatusCode.Accepted) {
                        // jsonデータを解析してリストを作成
                        string result = new StreamReader(http_res.GetResponseStream()).ReadToEnd();
                        JavaScriptSerializer serializer = new JavaScriptSerializer();
                        var res = serializer.Deserialize<dynamic>(result);
                        strjobUrl = res["data"]["location"];

                    } else {
                        string strmsg0 = "NG";
                        WriteObject(strmsg0, true);
                        return;
                    }
                }
            } catch (WebException) {
                string strmsg0 = "NG";
                WriteObject(strmsg0, true);
                return;
            }

            // The loop has no attempt limit. It ends only on a non-RUNNING status, a non-200 reply
            // or a WebException.
            while (true) {
                System.Threading.Thread.Sleep(2000);   // 2sec Wait

                // The token is appended with "?", so the location URL must not already contain a
                // query string.
                WebRequest req1 = WebRequest.Create(strjobUrl + "?access_token=" + Token);
                req1.Method = "GET";
                req1.Timeout = 5000;  /* timeout値 */

                try {
                    using (HttpWebResponse http_res = req1.GetResponse() as HttpWebResponse) // HTTPレスポンス取得
                    {
                        if (http_res.StatusCode == HttpStatusCode.OK) {
                            // jsonデータを解析してステータスを作成
                            string result = new StreamReader(http_res.GetResponseStream()).ReadToEnd();
                            JavaScriptSerializer serializer = new JavaScriptSerializer();
                            var res = serializer.Deserialize<dynamic>(result);
                            // ステータス
                            string status = res["data"]["status"];
                            // Status and message go to the console, not the pipeline, so "RUNNING"
                            // is printed once per poll until the job leaves that state.
                            System.Console.WriteLine(status);
                            if (status != "RUNNING") {
                                // 結果を表示します
                                System.Console.WriteLine(res["data"]["message"]);
                                // Any status other than RUNNING, including a failed one, ends with
                                // an empty string rather than "NG".
                                WriteObject("", true);   // ログ消去コマンドで返す値は現時点で無し
                                break;
                            }
                        } else {
                            // error
                            string strmsg0 = "NG";
                            WriteObject(strmsg0, true);
                            break;
                        }
                    }
                } catch (WebException) {
                    // A poll that exceeds the 5000 ms timeout also lands here, which stops polling
                    // with "NG".
                    string strmsg0 = "NG";
                    WriteObject(strmsg0, true);
                    break;
                }
            }
        }
    }
}
