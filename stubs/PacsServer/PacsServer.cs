// Stand-in for the access-control server (C-CURE 9000 or OnGuard OpenAccess), which commands door
// controllers and is not rebuilt here. It keeps in memory the objects and events that it is given
// (from a JSON file, and by POST while it runs), checks the login, answers object and historic
// queries and hands new events to subscriptions. It grants and checks no licence.
// Start: mono PacsServer.exe <service settings file> [data file]; see the README. Each event
// names its class in "EventClass": AccessEvent, StatusChangeEvent or OaHardwareEvent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using DetriosLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PacsServer
{
    public class Server
    {
        private readonly Dictionary<string, List<JObject>> _objects = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<JObject> _events = new();
        private readonly Dictionary<int, JObject> _subscriptions = new();
        private readonly HashSet<string> _sessions = new();
        private readonly HttpListener _listener = new();
        private readonly string _username;
        private readonly string _password;
        private int _sequence;

        /// <summary>
        /// Takes its address and the accepted login from the PacsConfig of the service's settings.
        /// </summary>
        public Server(JObject settings, JObject data)
        {
            JObject pacs = (JObject)settings["PacsConfig"];
            _username = (string)pacs["Username"];
            _password = StringCipher.TryToDecrypt((string)pacs["Password"]);
            foreach (var entry in data ?? new JObject())
            {
                foreach (JObject item in entry.Value)
                {
                    if (entry.Key == "Events") AddEvent(item); else AddObject(entry.Key, item);
                }
            }
            _listener.Prefixes.Add(((string)pacs["Server"]).TrimEnd('/') + "/");
        }

        public static void Main(string[] args)
        {
            JObject settings = JObject.Parse(File.ReadAllText(args[0]));
            var server = new Server(settings, args.Length > 1 ? JObject.Parse(File.ReadAllText(args[1])) : null);
            server.Start();
            Console.WriteLine("Access-control server stand-in listening on " + server._listener.Prefixes.First());
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            _listener.BeginGetContext(OnRequest, null);
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void OnRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.EndGetContext(result);
                _listener.BeginGetContext(OnRequest, null);
            }
            catch (Exception)
            {
                return;
            }
            int status = 200;
            string reply;
            try
            {
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                lock (_events)
                {
                    // Serialised under the lock, as the replies enumerate the events lazily.
                    reply = JsonConvert.SerializeObject(Handle(context.Request, body.Length > 0 ? JToken.Parse(body) : null, ref status));
                }
            }
            catch (Exception e)
            {
                status = 500;
                reply = JsonConvert.SerializeObject(new { Error = e.Message });
            }
            byte[] bytes = Encoding.UTF8.GetBytes(reply);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private object Handle(HttpListenerRequest request, JToken body, ref int status)
        {
            string[] path = request.Url.AbsolutePath.Trim('/').Split('/').Skip(1).ToArray();
            string route = request.HttpMethod + " " + path[0];
            if (route == "POST login")
            {
                if ((string)body["Username"] != _username || (string)body["Password"] != _password)
                {
                    status = 401;
                    return new { Error = "Invalid username or password" };
                }
                string session = Guid.NewGuid().ToString();
                _sessions.Add(session);
                return new { SessionId = session };
            }
            // Objects and events can be given without a session, so that they can be injected.
            if (route == "POST events")
            {
                return AddEvent((JObject)body);
            }
            if (route == "POST objects")
            {
                return AddObject(path[1], (JObject)body);
            }
            if (!_sessions.Contains(request.Headers["Session-Id"] ?? ""))
            {
                status = 401;
                return new { Error = "Not logged in" };
            }
            switch (route)
            {
                case "GET session":
                    return new { };
                case "GET objects":
                    var objects = _objects.TryGetValue(path[1], out var list) ? list : new List<JObject>();
                    int size = int.Parse(request.QueryString["size"] ?? "0");
                    return size > 0 ? objects.Skip(size * int.Parse(request.QueryString["page"])).Take(size) : objects;
                case "GET history":
                    DateTime from = DateTime.Parse(request.QueryString["from"]).ToUniversalTime();
                    DateTime to = DateTime.Parse(request.QueryString["to"]).ToUniversalTime();
                    string type = request.QueryString["type"];
                    return _events.Where(e => (type == null || (string)e["EventClass"] == type) && (DateTime)e["UtcTime"] >= from && (DateTime)e["UtcTime"] <= to);
                case "POST subscriptions":
                    int id = _subscriptions.Count + 1;
                    body["Cursor"] = _sequence;
                    _subscriptions[id] = (JObject)body;
                    return new { Id = id };
                case "GET subscriptions":
                    if (!_subscriptions.TryGetValue(int.Parse(path[1]), out JObject subscription))
                    {
                        status = 404;
                        return new { Error = "No such subscription" };
                    }
                    int cursor = (int)subscription["Cursor"];
                    subscription["Cursor"] = _sequence;
                    return _events.Where(e => (int)e["Sequence"] > cursor && (string)e["EventClass"] == (string)subscription["Type"] && Matches(e, (string)subscription["Filter"]));
            }
            status = 404;
            return new { Error = "Unknown request" };
        }

        private JObject AddObject(string type, JObject item)
        {
            if (!_objects.ContainsKey(type))
            {
                _objects[type] = new List<JObject>();
            }
            _objects[type].Add(item);
            return item;
        }

        /// <summary>
        /// Numbers the event, gives it an id and a time when it has none, attaches the badge
        /// that it names, and journals a state change as ObjectChangedState.
        /// </summary>
        private JObject AddEvent(JObject item)
        {
            item["Sequence"] = ++_sequence;
            if ((string)item["EventClass"] == "StatusChangeEvent") item["Description"] ??= "ObjectChangedState";
            item["GUID"] ??= Guid.NewGuid().ToString();
            item["serial_number"] ??= _sequence;
            item["UtcTime"] ??= DateTime.UtcNow;
            if (item["BadgeId"] != null && _objects.TryGetValue("Badge", out var badges))
            {
                item["Badge"] = badges.FirstOrDefault(b => (string)b["BadgeId"] == (string)item["BadgeId"]);
            }
            _events.Add(item);
            return item;
        }

        /// <summary>
        /// Filters such as "access_granted_entry_made eq true" or "(event_type eq 0 or
        /// event_type eq 1)": comparisons with eq or ne, joined by and, then by or.
        /// </summary>
        public static bool Matches(JObject item, string filter)
        {
            if (string.IsNullOrWhiteSpace(filter))
            {
                return true;
            }
            return filter.Replace("(", "").Replace(")", "").Split(new[] { " or " }, StringSplitOptions.None).Any(any =>
                any.Split(new[] { " and " }, StringSplitOptions.None).All(term =>
                {
                    string[] parts = term.Trim().Split(' ');
                    bool equal = string.Equals(item[parts[0]]?.ToString() ?? "", parts[2], StringComparison.OrdinalIgnoreCase);
                    return parts[1] == "eq" ? equal : !equal;
                }));
        }
    }
}
