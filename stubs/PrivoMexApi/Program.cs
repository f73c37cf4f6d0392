// Stand-in for the document API's server, which can't be reached from here. It serves under
// /api/v1 exactly the calls that PrivoMex.WbConnect makes, with all data in memory, loaded from a
// seed file. Run: mono PrivoMexApi.exe PORT seed.json
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using PrivoMex;

namespace PrivoMexApi
{
    public class SeedUser : User
    {
        public string password;
    }

    public class CompanyFolder : OneFolder
    {
        public int company_id;
    }

    public class CompanyDocument : Document
    {
        public int company_id;
    }

    public class StoredFile
    {
        public int company_id;
        public string name;
        public byte[] bytes;
    }

    public class Seed
    {
        public List<SeedUser> users;
        public List<Societe> companies;
        public List<CompanyFolder> folders;
    }

    public class Server
    {
        private class Session
        {
            public SeedUser user;
            public int company_id;
        }

        private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private readonly HttpListener listener = new HttpListener();
        private readonly Seed seed;
        private readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        public readonly List<CompanyDocument> Documents = new List<CompanyDocument>();
        public readonly Dictionary<string, StoredFile> Files = new Dictionary<string, StoredFile>();
        private int lastId;

        public static void Main(string[] args)
        {
            new Server(args[1]).Start(int.Parse(args[0]));
            Console.WriteLine("Listening on http://127.0.0.1:{0}/api/v1", args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public Server(string seedPath)
        {
            seed = json.Deserialize<Seed>(File.ReadAllText(seedPath));
            lastId = seed.folders.Select(f => f.id).DefaultIfEmpty().Max();
        }

        public void Start(int port)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Run) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Run()
        {
            while (listener.IsListening)
            {
                try
                {
                    Handle(listener.GetContext());
                }
                catch (Exception)
                {
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var body = new MemoryStream();
            request.InputStream.CopyTo(body);
            string route = request.HttpMethod + " " + request.Url.AbsolutePath.Substring("/api/v1".Length);
            string auth = request.Headers["Authorization"] ?? "";
            string token = auth.StartsWith("Bearer ") ? auth.Substring(7) : "";
            int status = 200;
            object reply;
            try
            {
                if (route == "POST /auth/token")
                {
                    reply = IssueToken(HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body.ToArray())), ref status);
                }
                else if (!sessions.ContainsKey(token))
                {
                    status = 401;
                    reply = new { message = "Unauthenticated." };
                }
                else
                {
                    reply = Serve(route, request.QueryString, token, body.ToArray(), request.ContentType, ref status);
                }
            }
            catch (Exception ex)
            {
                status = 500;
                reply = new { message = ex.Message };
            }
            byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(reply));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private object IssueToken(NameValueCollection form, ref int status)
        {
            SeedUser user = seed.users.FirstOrDefault(u => u.email == form["username"] && u.password == form["password"]);
            if (user == null)
            {
                status = 401;
                return new { message = "The user credentials were incorrect." };
            }
            string token = Guid.NewGuid().ToString("N");
            sessions[token] = new Session { user = user };
            return new Response { access_token = token, token_type = "Bearer", expires_in = 3600, refresh_token = Guid.NewGuid().ToString("N") };
        }

        private object Serve(string route, NameValueCollection query, string token, byte[] body, string contentType, ref int status)
        {
            Session session = sessions[token];
            int company = session.company_id;
            int id;
            int.TryParse(route.Substring(route.LastIndexOf('/') + 1), out id);
            CompanyDocument found = Documents.FirstOrDefault(d => d.id == id && d.company_id == company);
            if (route == "GET /companies")
            {
                return new { data = seed.companies.Where(c => query["identifier"] == null || c.identifier == query["identifier"]).ToList() };
            }
            if (route == "DELETE /auth/logout")
            {
                sessions.Remove(token);
                return new { message = "Logged out." };
            }
            if (route == "GET /profile")
            {
                return new { data = new User { id = session.user.id, email = session.user.email, name = session.user.name } };
            }
            if (route == "POST /files")
            {
                return new { data = StoreFiles(body, contentType, company) };
            }
            if (route == "GET /folders")
            {
                return new
                {
                    data = seed.folders.Where(f => f.company_id == company && f.type.ToString() == query["type"]
                        && (query["parent_id"] == null || f.parent_id.ToString() == query["parent_id"])
                        && (query["name"] == null || f.name == query["name"])).ToList()
                };
            }
            if (route == "POST /folders")
            {
                var folder = json.Deserialize<CompanyFolder>(Encoding.UTF8.GetString(body));
                folder.id = ++lastId;
                folder.company_id = company;
                seed.folders.Add(folder);
                return new { data = folder };
            }
            if (route == "GET /documents")
            {
                return new { data = Documents.Where(d => d.company_id == company && d.status.ToString() == query["status"]).ToList() };
            }
            if (route == "POST /documents")
            {
                var document = json.Deserialize<CompanyDocument>(Encoding.UTF8.GetString(body));
                if (document.file_uuid == null || !Files.ContainsKey(document.file_uuid) || Files[document.file_uuid].company_id != company)
                {
                    status = 422;
                    return new { message = "The selected file uuid is invalid." };
                }
                document.id = ++lastId;
                document.company_id = company;
                Documents.Add(document);
                return new { data = document };
            }
            if (route == "POST /auth/company/" + id && seed.companies.Any(c => c.id == id))
            {
                session.company_id = id;
                return new { message = "Company selected." };
            }
            if (route == "GET /documents/" + id && found != null)
            {
                return new { data = found };
            }
            if (route == "PUT /documents/" + id && found != null)
            {
                var document = json.Deserialize<CompanyDocument>(Encoding.UTF8.GetString(body));
                document.id = id;
                document.company_id = company;
                Documents[Documents.IndexOf(found)] = document;
                return new { data = document };
            }
            status = 404;
            return new { message = "Not found." };
        }

        /// <summary>
        /// Reads the multipart body as WbConnect writes it: the parts stand between delimiters,
        /// each with its headers, a blank line, the raw bytes and a line break.
        /// </summary>
        private List<OneFile> StoreFiles(byte[] body, string contentType, int company)
        {
            string delimiter = "--" + contentType.Substring(contentType.IndexOf("boundary=") + "boundary=".Length);
            string[] parts = Latin1.GetString(body).Split(new[] { delimiter }, StringSplitOptions.None);
            var stored = new List<OneFile>();
            for (int i = 1; i < parts.Length - 1; i++)
            {
                int head = parts[i].IndexOf("\r\n\r\n");
                string uuid = Guid.NewGuid().ToString();
                Files[uuid] = new StoredFile
                {
                    company_id = company,
                    name = Regex.Match(parts[i].Substring(0, head), "filename=\"([^\"]*)\"").Groups[1].Value,
                    bytes = Latin1.GetBytes(parts[i].Substring(head + 4, parts[i].Length - head - 6))
                };
                stored.Add(new OneFile { file_uuid = uuid });
            }
            return stored;
        }
    }
}
