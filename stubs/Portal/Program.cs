// Stand-in for the client portal web server (the product's server, not to be had here; see README).
// Serves its content folder and the API calls that the program makes, with state kept in memory:
// broadcast messages (seeded from data/messages.json), tickets and accounts (data/accounts.json).
// Usage: mono Portal.exe PORT [CONTENT_FOLDER]
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace PelnoMex.Stubs.Portal
{
    public static class Program
    {
        private static readonly Dictionary<string, JObject> tickets = new Dictionary<string, JObject>();
        private static string folder;
        private static string address;
        private static JArray messages;

        public static void Main(string[] args)
        {
            address = "http://127.0.0.1:" + args[0];
            folder = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "www");
            messages = JArray.Parse(File.ReadAllText(Path.Combine(folder, "data", "messages.json")));
            var listener = new HttpListener();
            listener.Prefixes.Add(address + "/");
            listener.Start();
            Console.WriteLine("Portal listening on " + address);
            while (true)
            {
                var context = listener.GetContext();
                Task.Run(() => Serve(context));
            }
        }

        private static void Serve(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                var path = request.Url.AbsolutePath.TrimEnd('/');
                Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery);
                if (!path.StartsWith("/api/"))
                {
                    ServeFile(path, response);
                }
                else if (!(request.Headers["Authorization"] ?? "").StartsWith("Bearer ") || request.Headers["Authorization"].Trim().Length <= "Bearer".Length)
                {
                    response.StatusCode = 401;
                }
                else
                {
                    Reply(response, Api(request.HttpMethod + " " + path, request, response));
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                response.StatusCode = 500;
            }
            response.Close();
        }

        private static JToken Api(string call, HttpListenerRequest request, HttpListenerResponse response)
        {
            lock (tickets)
            {
                if (call == "GET /api/marketing/broadcast/recent")
                {
                    return messages;
                }
                if (call == "POST /api/marketing/broadcast/purge")
                {
                    messages.Clear();
                    return true;
                }
                if (call == "POST /api/catalog/tickets/upload")
                {
                    var form = ReadMultipart(request);
                    var file = new JObject
                    {
                        ["fileName"] = Encoding.UTF8.GetString(form["fileName"]),
                        ["private"] = Encoding.UTF8.GetString(form["private"]) == "true",
                        ["content"] = form["file"]
                    };
                    ((JArray)Ticket(Encoding.UTF8.GetString(form["ticketId"]))["files"]).Add(file);
                    return true;
                }
                if (call == "POST /api/catalog/tickets/endpoint")
                {
                    var ticket = Ticket(request.QueryString["ticketId"]);
                    ticket["companyId"] = request.QueryString["companyId"];
                    ticket["endpoint"] = JObject.Parse(ReadBody(request));
                    return true;
                }
                if (call.StartsWith("GET /api/catalog/tickets/"))
                {
                    return Ticket(call.Substring("GET /api/catalog/tickets/".Length));
                }
                if (call == "POST /api/user/accounts")
                {
                    int companyId = (int)JObject.Parse(ReadBody(request))["companyId"];
                    var account = JArray.Parse(File.ReadAllText(Path.Combine(folder, "data", "accounts.json"))).FirstOrDefault(a => (int)a["companyId"] == companyId);
                    if (account == null)
                    {
                        response.StatusCode = 404;
                        return null;
                    }
                    account["host"] = address;
                    account["token"] = Guid.NewGuid().ToString("N");
                    return account;
                }
            }
            response.StatusCode = 404;
            return null;
        }

        private static JObject Ticket(string id)
        {
            if (!tickets.TryGetValue(id, out var ticket))
            {
                ticket = tickets[id] = new JObject { ["id"] = id, ["files"] = new JArray() };
            }
            return ticket;
        }

        private static void ServeFile(string path, HttpListenerResponse response)
        {
            var file = Path.GetFullPath(Path.Combine(folder, path.TrimStart('/')));
            if (!File.Exists(file) && File.Exists(file + ".html"))
            {
                file += ".html";
            }
            if (!file.StartsWith(Path.GetFullPath(folder)) || !File.Exists(file))
            {
                response.StatusCode = 404;
                return;
            }
            switch (Path.GetExtension(file))
            {
                case ".html":
                    response.ContentType = "text/html; charset=utf-8";
                    response.AppendCookie(new Cookie("session", Guid.NewGuid().ToString("N"), "/"));
                    break;
                case ".png":
                    response.ContentType = "image/png";
                    break;
                default:
                    response.ContentType = "application/octet-stream";
                    response.AddHeader("Content-Disposition", "attachment; filename=\"" + Path.GetFileName(file) + "\"");
                    break;
            }
            var data = File.ReadAllBytes(file);
            response.OutputStream.Write(data, 0, data.Length);
        }

        private static void Reply(HttpListenerResponse response, JToken data)
        {
            if (response.StatusCode == 200)
            {
                var body = Encoding.UTF8.GetBytes(new JObject { ["data"] = data }.ToString());
                response.ContentType = "application/json";
                response.OutputStream.Write(body, 0, body.Length);
            }
        }

        private static string ReadBody(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        private static Dictionary<string, byte[]> ReadMultipart(HttpListenerRequest request)
        {
            var content = new StreamContent(request.InputStream);
            content.Headers.ContentType = MediaTypeHeaderValue.Parse(request.ContentType);
            return content.ReadAsMultipartAsync().Result.Contents.ToDictionary(part => part.Headers.ContentDisposition.Name.Trim('"'), part => part.ReadAsByteArrayAsync().Result);
        }
    }
}
