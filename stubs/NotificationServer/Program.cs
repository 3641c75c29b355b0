// Stand-in for the company web system's api_windows_notifications.php, which can't be had here.
// Written from the program's callers (ShowSettings, PollAsync, MarkNotificationRead): login, poll
// and mark_read on any path ending in /api_windows_notifications.php, on 127.0.0.1 only.
// Users and notifications come from a JSON file (data.json beside the exe, or the second
// argument), read at every request; mark_read writes the read flag back. Tokens live in memory.
// Usage: mono NotificationServer.exe PORT [DATA_FILE]
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;

namespace NotificationServer
{
    public class User
    {
        public string username { get; set; }
        public string password { get; set; }
    }

    public class Notification
    {
        public int id { get; set; }
        public string username { get; set; }
        public string title { get; set; }
        public string message { get; set; }
        public string url { get; set; }
        public string created_at { get; set; }
        public bool read { get; set; }
    }

    public class Data
    {
        public List<User> users { get; set; }
        public List<Notification> notifications { get; set; }
    }

    public static class Program
    {
        private static readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private static readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
        private static string dataPath;

        public static void Main(string[] args)
        {
            dataPath = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json");
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("Listening on http://127.0.0.1:" + args[0] + "/ with " + dataPath);
            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    Handle(context);
                }
                catch (Exception ex)
                {
                    Reply(context, 500, new { ok = false, error = ex.Message });
                }
            }
        }

        private static void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            if (!request.Url.AbsolutePath.EndsWith("/api_windows_notifications.php"))
            {
                Reply(context, 404, new { ok = false, error = "Sayfa bulunamadı." });
                return;
            }

            var query = request.QueryString;
            var form = new NameValueCollection();
            if (request.HttpMethod == "POST")
            {
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    form = HttpUtility.ParseQueryString(reader.ReadToEnd());
                }
            }

            var data = json.Deserialize<Data>(File.ReadAllText(dataPath, Encoding.UTF8));
            string action = query["action"] ?? form["action"];
            if (action == "login")
            {
                var user = data.users.Find(u => u.username == form["username"] && u.password == form["password"]);
                if (user == null)
                {
                    Reply(context, 200, new { ok = false, error = "Kullanıcı adı veya şifre hatalı." });
                    return;
                }

                string newToken = Guid.NewGuid().ToString("N");
                lock (tokens) tokens[newToken] = user.username;
                Console.WriteLine("login: " + user.username + " from " + form["device"]);
                Reply(context, 200, new { ok = true, token = newToken, username = user.username });
                return;
            }

            string token = query["token"] ?? request.Headers["X-Notification-Token"];
            string username = null;
            lock (tokens)
            {
                if (token == null || !tokens.TryGetValue(token, out username))
                {
                    Reply(context, 401, new { ok = false, error = "Oturum geçersiz, tekrar giriş yapın." });
                    return;
                }
            }

            var unread = data.notifications.FindAll(n => n.username == username && !n.read);
            if (action == "poll")
            {
                unread.Sort((a, b) => b.id.CompareTo(a.id));
                int limit;
                if (!int.TryParse(query["limit"], out limit) || limit > unread.Count)
                {
                    limit = unread.Count;
                }

                var items = unread.GetRange(0, limit).ConvertAll(n => new { n.id, n.title, n.message, n.url, n.created_at });
                Reply(context, 200, new { ok = true, notifications = items, unread_count = unread.Count });
            }
            else if (action == "mark_read")
            {
                var target = unread.Find(n => n.id.ToString() == query["notification_id"]);
                if (target != null)
                {
                    target.read = true;
                    File.WriteAllText(dataPath, json.Serialize(data), Encoding.UTF8);
                }

                Console.WriteLine("mark_read: " + username + " #" + query["notification_id"]);
                Reply(context, 200, new { ok = true });
            }
            else
            {
                Reply(context, 400, new { ok = false, error = "Geçersiz işlem." });
            }
        }

        private static void Reply(HttpListenerContext context, int status, object body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(body));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
