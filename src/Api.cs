/*
 * Wraps an HTTP JSON service for listing projects, folders and files and for moving file contents
 * up and down. One shared HttpClient carries every request. Req builds each request against Server
 * and adds the X-API-Key header when a key is held. Send turns transport failures and 5xx replies
 * into OfflineException, 401 into AuthException, and any other failure into a plain Exception
 * carrying the server's error text. JsonObj and JsonArr read and parse the whole body, Upload
 * streams a local file out, Download streams a reply to disk, and Login stores the returned key so
 * later calls on the same instance send it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace RENNERIO.Dump
{
    public class Project
    {
        public int Id;
        public string Name = "";
        public string Client = "";
        public string Role = "";
        /// <summary>
        /// Gives "Name  (Client)" with two spaces, or just Name when Client is empty; Name "Tower"
        /// with Client "North" shows "Tower  (North)".
        /// </summary>
        public override string ToString() { return Client == "" ? Name : Name + "  (" + Client + ")"; }
    }

    public class CloudFile
    {
        public int Id;
        public int Version;
        public long Size;
        public string Path = "";
        public string Folder = "";
        public string Name = "";
        public string Sha256 = "";
        public string Uploaded = "";
    }

    public class UploadResult
    {
        public int Version;
        public string Summary = "";
        public List<string> Issues = new List<string>();
    }

    /// <summary>
    /// Send raises OfflineException for an unreachable server or a 5xx reply and AuthException for
    /// 401, so callers can handle the two cases separately.
    /// </summary>
    public class OfflineException : Exception { public OfflineException(string m) : base(m) { } }
    public class AuthException : Exception { public AuthException(string m) : base(m) { } }

    public class Api
    {
        public string Server = "";
        public string ApiKey = "";
        /// <summary>
        /// Static, so every Api instance shares one client and its connections, and MakeHttp runs
        /// once per process.
        /// </summary>
        private static readonly HttpClient http = MakeHttp();

        private static HttpClient MakeHttp()
        {
            // ServicePointManager is process-wide, so this protocol choice applies to every
            // connection the process makes.
            System.Net.ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            HttpClient c = new HttpClient();
            // A request that runs past this limit throws inside SendAsync and comes out of Send as
            // OfflineException.
            c.Timeout = TimeSpan.FromHours(2);
            c.DefaultRequestHeaders.UserAgent.ParseAdd("RENNERIO-Dump/1.0");
            return c;
        }

        public Api(string server, string key)
        {
            // Trailing slashes are cut so that Server + "/api/..." never doubles the slash; "
            // host:8080/ " becomes "host:8080".
            Server = (server ?? "").Trim().TrimEnd('/');
            ApiKey = key ?? "";
        }

        private HttpRequestMessage Req(HttpMethod m, string path)
        {
            HttpRequestMessage r = new HttpRequestMessage(m, Server + path);
            // With no key, as before Login, the request goes out without the header.
            if (ApiKey != "") r.Headers.Add("X-API-Key", ApiKey);
            return r;
        }

        /// <summary>
        /// Walks to the innermost exception so the message names the underlying network or TLS
        /// cause rather than the outer wrapper.
        /// </summary>
        private static Exception Root(Exception ex)
        {
            while (ex.InnerException != null) ex = ex.InnerException;
            return ex;
        }

        private HttpResponseMessage Send(HttpRequestMessage r, HttpCompletionOption opt)
        {
            HttpResponseMessage resp;
            // Blocks on the async call, and any exception from it, including a timeout, is
            // reported as OfflineException.
            try { resp = http.SendAsync(r, opt).GetAwaiter().GetResult(); }
            catch (Exception ex) { throw new OfflineException("could not reach " + Server + ": " + Root(ex).Message); }
            // Checked before the general failure branch, so a 401 is always an AuthException
            // whatever its body says.
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
                throw new AuthException("not signed in (or the key was revoked): sign in again");
            if (!resp.IsSuccessStatusCode)
            {
                string body = "";
                // A body that cannot be read leaves msg empty instead of hiding the status code.
                try { body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult(); }
                catch (Exception) { }
                string msg = body;
                Dictionary<string, object> err = null;
                try { err = Json.Obj(Json.Parse(body)); }
                catch (Exception) { }
                // The JSON "error" field is preferred when present and nonempty; otherwise the raw
                // body, such as an HTML page, is used.
                if (err != null && Json.S(err, "error") != "") msg = Json.S(err, "error");
                // Capped at 300 characters so a long error page does not flood the message.
                if (msg.Length > 300) msg = msg.Substring(0, 300);
                // Every status of 500 or above counts as offline; other failures such as 404
                // become "server said 404: ..." in a plain Exception.
                if ((int)resp.StatusCode >= 500 || resp.StatusCode == HttpStatusCode.BadGateway ||
                    resp.StatusCode == HttpStatusCode.ServiceUnavailable)
                    throw new OfflineException("server said " + (int)resp.StatusCode + ": " + msg);
                throw new Exception("server said " + (int)resp.StatusCode + ": " + msg);
            }
            return resp;
        }

        private Dictionary<string, object> JsonObj(HttpRequestMessage r)
        {
            HttpResponseMessage resp = Send(r, HttpCompletionOption.ResponseContentRead);
            string txt = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // When the body is not a JSON object, an empty dictionary comes back so callers can
            // look keys up without null checks.
            return Json.Obj(Json.Parse(txt)) ?? new Dictionary<string, object>();
        }

        private object[] JsonArr(HttpRequestMessage r)
        {
            HttpResponseMessage resp = Send(r, HttpCompletionOption.ResponseContentRead);
            string txt = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // When the body is not a JSON array, an empty array comes back, so the list methods
            // below just return empty lists.
            return Json.Arr(Json.Parse(txt)) ?? new object[0];
        }

        public string Health()
        {
            Dictionary<string, object> h = JsonObj(Req(HttpMethod.Get, "/api/health"));
            return Json.S(h, "site") + " " + Json.S(h, "version");
        }

        public string Login(string email, string password, string label, out string userName)
        {
            HttpRequestMessage r = Req(HttpMethod.Post, "/api/login");
            // The login request is sent without the key header even when a key is already held.
            r.Headers.Remove("X-API-Key");
            r.Content = new StringContent("{\"email\":" + Json.Quote(email) +
                ",\"password\":" + Json.Quote(password) + ",\"label\":" + Json.Quote(label) + "}",
                Encoding.UTF8, "application/json");
            // An error reply throws from Send before ApiKey is touched, so a failed login keeps
            // the old key.
            Dictionary<string, object> d = JsonObj(r);
            // Replaces the instance key, so every later request from this Api carries the newly
            // issued key.
            ApiKey = Json.S(d, "api_key");
            Dictionary<string, object> u = Json.Obj(d.ContainsKey("user") ? d["user"] : null);
            // Prefers the user's name, then their email, and falls back to the typed email when
            // the reply has no user object.
            userName = u != null ? (Json.S(u, "name") != "" ? Json.S(u, "name") : Json.S(u, "email")) : email;
            return ApiKey;
        }

        public string Me()
        {
            Dictionary<string, object> u = JsonObj(Req(HttpMethod.Get, "/api/me"));
            return Json.S(u, "name") == "" ? Json.S(u, "email") : Json.S(u, "name") + " (" + Json.S(u, "email") + ")";
        }

        public List<Project> Projects()
        {
            List<Project> list = new List<Project>();
            foreach (object o in JsonArr(Req(HttpMethod.Get, "/api/projects")))
            {
                Dictionary<string, object> p = Json.Obj(o);
                // Array entries that are not objects are skipped instead of producing empty
                // projects.
                if (p == null) continue;
                Project pr = new Project();
                pr.Id = Json.I(p, "id");
                pr.Name = Json.S(p, "name");
                pr.Client = Json.S(p, "client");
                pr.Role = Json.S(p, "role");
                list.Add(pr);
            }
            return list;
        }

        public List<string> Folders(int project)
        {
            List<string> list = new List<string>();
            foreach (object o in JsonArr(Req(HttpMethod.Get, "/api/projects/" + project + "/folders")))
                if (o is string) list.Add((string)o);
            return list;
        }

        public List<CloudFile> Files(int project)
        {
            List<CloudFile> list = new List<CloudFile>();
            foreach (object o in JsonArr(Req(HttpMethod.Get, "/api/projects/" + project + "/files")))
            {
                Dictionary<string, object> f = Json.Obj(o);
                if (f == null) continue;
                CloudFile c = new CloudFile();
                c.Id = Json.I(f, "id");
                c.Version = Json.I(f, "version");
                // Read as long so sizes beyond the int range survive.
                c.Size = Json.L(f, "size");
                c.Path = Json.S(f, "path");
                c.Folder = Json.S(f, "folder");
                c.Name = Json.S(f, "name");
                c.Sha256 = Json.S(f, "sha256");
                c.Uploaded = Json.S(f, "uploaded");
                list.Add(c);
            }
            return list;
        }

        /// <summary>
        /// Backslashes become slashes, edge slashes are trimmed, and each segment is escaped while
        /// the separators stay; "\Plans\Level 1.pdf" becomes "Plans/Level%201.pdf".
        /// </summary>
        public static string EscapePath(string path)
        {
            string p = path.Replace('\\', '/').Trim('/');
            string[] parts = p.Split('/');
            for (int i = 0; i < parts.Length; i++) parts[i] = Uri.EscapeDataString(parts[i]);
            return String.Join("/", parts);
        }

        // header values must be plain ASCII
        private static string Ascii(string s)
        {
            StringBuilder sb = new StringBuilder();
            // Characters outside 32 to 126 become '?', null gives "", and the result is cut to 200
            // characters; "Büro" becomes "B?ro".
            foreach (char c in (s ?? "")) sb.Append(c >= 32 && c < 127 ? c : '?');
            string r = sb.ToString();
            return r.Length > 200 ? r.Substring(0, 200) : r;
        }

        public UploadResult Upload(int project, string cloudPath, string localFile, string source, string note)
        {
            // FileShare.Read lets other readers open the file during the upload but not writers,
            // and the stream stays open until the reply has been parsed.
            using (FileStream fs = new FileStream(localFile, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
            {
                HttpRequestMessage r = Req(HttpMethod.Put, "/api/projects/" + project + "/files/" + EscapePath(cloudPath));
                StreamContent sc = new StreamContent(fs, 65536);
                sc.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                // A known length lets the body be sent with a fixed Content-Length straight from
                // the stream.
                sc.Headers.ContentLength = fs.Length;
                r.Content = sc;
                if (!string.IsNullOrEmpty(source)) r.Headers.Add("X-Source", Ascii(source));
                if (!string.IsNullOrEmpty(note)) r.Headers.Add("X-Note", Ascii(note));
                Dictionary<string, object> d = JsonObj(r);
                UploadResult res = new UploadResult();
                res.Version = Json.I(d, "version");
                // The checks block is optional; without it Summary stays "" and Issues stays
                // empty.
                Dictionary<string, object> checks = Json.Obj(d.ContainsKey("checks") ? d["checks"] : null);
                if (checks != null)
                {
                    res.Summary = Json.S(checks, "summary");
                    object[] iss = Json.Arr(checks.ContainsKey("issues") ? checks["issues"] : null);
                    if (iss != null)
                        foreach (object o in iss) if (o is string) res.Issues.Add((string)o);
                }
                return res;
            }
        }

        /// <summary>
        /// Sent with ResponseHeadersRead so the body is copied to disk as it arrives instead of
        /// being held in memory.
        /// </summary>
        public int Download(int project, string cloudPath, string localFile)
        {
            HttpResponseMessage resp = Send(Req(HttpMethod.Get, "/api/projects/" + project + "/files/" + EscapePath(cloudPath)),
                                            HttpCompletionOption.ResponseHeadersRead);
            // Path.GetDirectoryName returns null for a root path, and CreateDirectory throws on
            // null, so localFile must include a directory.
            // A folder that cannot be made releases the response and its open connection.
            try { Directory.CreateDirectory(Path.GetDirectoryName(localFile)); }
            catch (Exception) { resp.Dispose(); throw; }
            // The download goes to "<name>.part" first, so localFile is only replaced after the
            // copy finishes; a failed copy leaves the .part file behind.
            string tmp = localFile + ".part";
            using (Stream input = resp.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
            using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write))
            {
                input.CopyTo(fs, 65536);
            }
            // File.Move throws when the target exists, so any old copy is deleted first.
            if (File.Exists(localFile)) File.Delete(localFile);
            File.Move(tmp, localFile);
            int ver = 0;
            IEnumerable<string> hv;
            // Each value overwrites ver and a failed parse sets it to 0, so the last header value
            // decides, and a missing header gives 0.
            if (resp.Headers.TryGetValues("X-File-Version", out hv))
                foreach (string s in hv) int.TryParse(s, out ver);
            return ver;
        }
    }
}
