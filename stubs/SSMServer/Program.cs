// Stand-in for an SSM server (a server that commands hosts through their BMCs): answers the
// SSM REST API calls the project makes (http://<ip>:8080/SSMWeb/api/...) from a data file.
// Usage: SSMServer.exe <ip> <data.json>. Uploads, cleared logs, tokens and jobs live in memory only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace SSMServer
{
    class Job
    {
        public string Text;      // the export's result, null for a job without a result
        public string Message;
        public int Asked;
        public bool Failed;      // the host had nothing to export
    }

    class Program
    {
        static string ip;
        static Dictionary<string, object> data;
        static HashSet<string> tokens = new HashSet<string>();
        static Dictionary<string, Job> jobs = new Dictionary<string, Job>();
        static int lastJob = 5000;
        static JavaScriptSerializer jss = new JavaScriptSerializer();

        static readonly string[] HostFields = { "Status", "Name", "Type", "Address", "LastCheck", "HostOID", "StatusInformation", "StateType" };
        static readonly string[] Exports = { "AssetInfo", "BiosCfg", "BmcCfg", "BmcLog", "SysUtil" };

        static void Main(string[] args)
        {
            ip = args[0];
            data = jss.Deserialize<Dictionary<string, object>>(File.ReadAllText(args[1]));
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://" + ip + ":8080/");
            listener.Start();
            Console.WriteLine("SSM stand-in listening on http://" + ip + ":8080/SSMWeb/api/ with " + args[1]);
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                try
                {
                    Handle(ctx.Request, ctx.Response);
                }
                catch (Exception ex)
                {
                    try { Send(ctx.Response, 500, Error(ex.Message)); } catch { }
                }
            }
        }

        static void Handle(HttpListenerRequest req, HttpListenerResponse resp)
        {
            string path = req.Url.AbsolutePath.TrimEnd('/');
            if (!path.StartsWith("/SSMWeb/api/"))
            {
                Send(resp, 404, Error("Not found"));
                return;
            }
            string[] parts = path.Substring("/SSMWeb/api/".Length).Split('/');

            if (parts.Length == 2 && parts[0] == "oauth" && parts[1] == "token" && req.HttpMethod == "POST")
            {
                GetToken(req, resp);
                return;
            }
            if (!tokens.Contains(req.QueryString["access_token"] ?? ""))
            {
                Send(resp, 401, Error("invalid_token"));
                return;
            }

            if (parts[0] == "Jobs" && parts.Length >= 2 && jobs.ContainsKey(parts[1]) && req.HttpMethod == "GET")
            {
                Job job = jobs[parts[1]];
                if (parts.Length == 2)
                {
                    // A job runs until it has been asked about once.
                    job.Asked++;
                    string status = job.Asked == 1 ? "RUNNING" : job.Failed ? "FAILED" : "FINISHED";
                    Send(resp, 200, Json("data", new Dictionary<string, object> { { "status", status }, { "message", job.Asked == 1 ? "Job is running" : job.Message } }));
                    return;
                }
                if (parts.Length == 3 && parts[2] == "Result" && job.Text != null)
                {
                    SendText(resp, 200, "text/plain; charset=utf-8", job.Text);
                    return;
                }
            }

            if (parts[0] == "Hosts" && parts.Length == 1 && req.HttpMethod == "GET")
            {
                int size;
                if (!int.TryParse(req.QueryString["size"], out size)) size = int.MaxValue;
                List<object> list = new List<object>();
                foreach (Dictionary<string, object> host in (IEnumerable)data["Hosts"])
                {
                    if (list.Count >= size) break;
                    Dictionary<string, object> item = new Dictionary<string, object>();
                    foreach (string f in HostFields) item[f] = host[f];
                    list.Add(item);
                }
                Send(resp, 200, Json("data", list));
                return;
            }

            if (parts[0] == "Hosts" && parts.Length == 3)
            {
                Dictionary<string, object> host = FindHost(parts[1]);
                if (host == null)
                {
                    Send(resp, 404, Error("Host " + parts[1] + " not found"));
                    return;
                }
                string what = parts[2];
                if (req.HttpMethod == "GET" && (what == "Services" || what == "Events" || what == "NodePKs"))
                {
                    List<object> list = new List<object>();
                    foreach (Dictionary<string, object> entry in (IEnumerable)host[what])
                    {
                        Dictionary<string, object> item = new Dictionary<string, object>(entry);
                        if (what == "Services")
                        {
                            item["HostName"] = host["Name"];
                            item["HostOID"] = host["HostOID"];
                            item["HostAddress"] = host["Address"];
                        }
                        list.Add(item);
                    }
                    Send(resp, 200, Json("data", list));
                    return;
                }
                if (req.HttpMethod == "GET" && Array.IndexOf(Exports, what) >= 0)
                {
                    // Export: the job collects the host's current text, and fails when the host has none.
                    bool has = host.ContainsKey(what);
                    string id = NewJob(has ? (string)host[what] : null, what + (has ? " exported" : " not available"));
                    jobs[id].Failed = !has;
                    Send(resp, 202, Json("data", new Dictionary<string, object> { { "location", JobURL(id) }, { "resultURL", new[] { JobURL(id) + "/Result" } } }));
                    return;
                }
                string method = req.Headers["X-HTTP-Method-Override"] ?? req.HttpMethod;
                if (req.HttpMethod == "POST" && method == "POST" && what == "BiosCfg")
                {
                    string text = ReadUpload(req);
                    if (text == null)
                    {
                        Send(resp, 400, Error("No file in the request"));
                        return;
                    }
                    host["BiosCfg"] = text;
                    string id = NewJob(null, "BIOS configuration of " + host["Name"] + " updated");
                    Send(resp, 202, Json("data", new Dictionary<string, object> { { "location", JobURL(id) } }));
                    return;
                }
                if (req.HttpMethod == "POST" && method == "DELETE" && what == "BmcLog")
                {
                    host["BmcLog"] = "";
                    string id = NewJob(null, "BMC log of " + host["Name"] + " cleared");
                    Send(resp, 202, Json("data", new Dictionary<string, object> { { "location", JobURL(id) } }));
                    return;
                }
            }
            Send(resp, 404, Error("Not found"));
        }

        // The client is checked by its Basic header; the form body is not read.
        static void GetToken(HttpListenerRequest req, HttpListenerResponse resp)
        {
            string auth = req.Headers["Authorization"] ?? "";
            string given = "";
            if (auth.StartsWith("Basic "))
            {
                try { given = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6).Trim())); } catch (FormatException) { }
            }
            if (given != data["User"] + ":" + data["Password"])
            {
                Send(resp, 401, Error("unauthorized"));
                return;
            }
            string token = Guid.NewGuid().ToString();
            tokens.Add(token);
            Send(resp, 200, new Dictionary<string, object> { { "access_token", token }, { "token_type", "bearer" }, { "expires_in", 43199 }, { "scope", "read write" } });
        }

        // The text of the first file part of a multipart/form-data body, or null.
        static string ReadUpload(HttpListenerRequest req)
        {
            string type = req.ContentType ?? "";
            int b = type.IndexOf("boundary=");
            if (b < 0) return null;
            string boundary = "--" + type.Substring(b + 9).Split(';')[0].Trim().Trim('"');
            MemoryStream ms = new MemoryStream();
            req.InputStream.CopyTo(ms);
            Encoding latin1 = Encoding.GetEncoding(28591);   // one char per byte, to find the offsets
            string body = latin1.GetString(ms.ToArray());
            int part = body.IndexOf(boundary);
            while (part >= 0)
            {
                int head = part + boundary.Length;
                int start = body.IndexOf("\r\n\r\n", head);
                int end = start < 0 ? -1 : body.IndexOf("\r\n" + boundary, start + 4);
                if (end < 0) return null;
                if (body.Substring(head, start - head).Contains("filename="))
                    return Encoding.UTF8.GetString(latin1.GetBytes(body.Substring(start + 4, end - start - 4)));
                part = end + 2;
            }
            return null;
        }

        static Dictionary<string, object> FindHost(string oid)
        {
            foreach (Dictionary<string, object> host in (IEnumerable)data["Hosts"])
                if ((string)host["HostOID"] == oid) return host;
            return null;
        }

        static string NewJob(string text, string message)
        {
            string id = "J" + (++lastJob);
            jobs[id] = new Job { Text = text, Message = message };
            return id;
        }

        static string JobURL(string id)
        {
            return "http://" + ip + ":8080/SSMWeb/api/Jobs/" + id;
        }

        static Dictionary<string, object> Json(string key, object value)
        {
            return new Dictionary<string, object> { { key, value } };
        }

        static Dictionary<string, object> Error(string message)
        {
            return Json("error", message);
        }

        static void Send(HttpListenerResponse resp, int code, object body)
        {
            SendText(resp, code, "application/json; charset=utf-8", jss.Serialize(body));
        }

        static void SendText(HttpListenerResponse resp, int code, string contentType, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            resp.StatusCode = code;
            resp.ContentLength64 = bytes.Length;
            resp.ContentType = contentType;
            resp.OutputStream.Write(bytes, 0, bytes.Length);
            resp.OutputStream.Close();
        }
    }
}
