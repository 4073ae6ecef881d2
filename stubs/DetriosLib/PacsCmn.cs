// Stand-in for the vendor PACS library (DetriosLib): the shared part. It is not the vendor's
// code; it holds only the members that this project calls and talks over HTTP to the stand-in
// access-control server in stubs/PacsServer. See the README, section "Stand-ins".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using DetriosLib.PacsCmn.Configuration;
using DetriosLib.PacsCmn.Exceptions;
using Flurl.Http;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace DetriosLib.PacsCmn.Configuration
{
    public enum PacsType
    {
        CCure9000,
        OpenAccess
    }

    public class PacsApiJsonConfig
    {
        public string Server { get; set; }
        public string EventsServer { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string ApiKey { get; set; }
        public string ClientId { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public PacsType PacsType { get; set; }
    }
}

namespace DetriosLib.PacsCmn.Exceptions
{
    public class PacsInvalidLoginException(string message, Exception inner = null) : Exception(message, inner);

    public class PacsInvalidLicenseException(string message, Exception inner = null) : Exception(message, inner);
}

namespace DetriosLib.PacsCmn
{
    /// <summary>
    /// An object read from the server. Fields that the class does not declare, such as
    /// user-defined cardholder fields, are kept by name.
    /// </summary>
    public class PacsObject
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> Properties { get; set; } = new Dictionary<string, JToken>();

        public T GetPropertyValue<T>(string name)
        {
            PropertyInfo property = GetType().GetProperty(name);
            if (property != null)
            {
                return (T)property.GetValue(this);
            }
            if (!Properties.TryGetValue(name, out JToken value) || value.Type == JTokenType.Null)
            {
                return default;
            }
            return typeof(T) == typeof(object) ? (T)(value is JValue plain ? plain.Value : value) : value.ToObject<T>();
        }

        public object GetPropertyValue(string name) => GetPropertyValue<object>(name);

        public T GetUserDefinedProperty<T>(string name) => GetPropertyValue<T>(name);
    }

    /// <summary>
    /// A session with the access-control server.
    /// </summary>
    public class AccessControlContext : IDisposable
    {
        public static readonly ILog log = LogManager.GetLogger(typeof(AccessControlContext));

        protected PacsApiJsonConfig Config;
        internal string SessionId;

        protected AccessControlContext(PacsApiJsonConfig config = null)
        {
            Config = config;
        }

        internal IFlurlRequest Request(string path, bool events = false)
        {
            string server = events && !string.IsNullOrEmpty(Config.EventsServer) ? Config.EventsServer : Config.Server;
            return new FlurlRequest(server.TrimEnd('/') + "/api/" + path).WithHeader("Session-Id", SessionId);
        }

        internal async Task<List<T>> GetListAsync<T>(string path, object query = null, bool events = false)
        {
            string json = await Request(path, events).SetQueryParams(query).GetStringAsync();
            return JsonConvert.DeserializeObject<List<T>>(json);
        }

        public void Connect()
        {
            try
            {
                string json = Request("login").PostJsonAsync(new
                {
                    Config.Username,
                    Password = StringCipher.TryToDecrypt(Config.Password),
                    Config.ClientId,
                    Config.ApiKey
                }).ReceiveString().GetAwaiter().GetResult();
                SessionId = JObject.Parse(json).Value<string>("SessionId");
            }
            catch (FlurlHttpException e) when (e.StatusCode == 401)
            {
                throw new PacsInvalidLoginException("The server refused the username or password", e);
            }
        }

        public void Disconnect()
        {
            SessionId = null;
        }

        public void Dispose()
        {
            Disconnect();
        }

        public virtual void ValidateConnection()
        {
            ValidateConnectionAsync().GetAwaiter().GetResult();
        }

        public async Task ValidateConnectionAsync()
        {
            await Request("session").GetStringAsync();
        }

        public IEnumerable<T> GetInstances<T>()
        {
            return GetListAsync<T>("objects/" + typeof(T).Name).GetAwaiter().GetResult();
        }

        /// <summary>
        /// The filter is applied to the objects of that type that the server returns.
        /// </summary>
        public IEnumerable<T> ExecuteQuery<T>(Expression<Func<T, bool>> filter)
        {
            return GetInstances<T>().Where(filter.Compile()).ToList();
        }
    }

    /// <summary>
    /// Polls a subscription on the server and hands each new event to the derived listener.
    /// </summary>
    public abstract class EventListener<T> : IDisposable
    {
        private readonly AccessControlContext _context;
        private readonly string _filter;
        private CancellationTokenSource _cancel;

        protected EventListener(AccessControlContext context, string filter)
        {
            _context = context;
            _filter = filter;
            ListenerName = typeof(T).Name;
        }

        public string ListenerName { get; set; }
        public string ConnectionStatus { get; private set; } = "Disconnected";
        public bool AutoReconnectEnabled { get; set; } = true;
        public int SubscriptionId { get; set; }

        protected abstract void Received(T item);
        protected abstract void Established();
        protected abstract void Lost();
        protected abstract void Failed(Exception exception);

        protected void Start()
        {
            if (SubscriptionId == 0)
            {
                string json = _context.Request("subscriptions", true).PostJsonAsync(new { Type = typeof(T).Name, Filter = _filter }).ReceiveString().GetAwaiter().GetResult();
                SubscriptionId = JObject.Parse(json).Value<int>("Id");
            }
            _cancel = new CancellationTokenSource();
            CancellationToken token = _cancel.Token;
            Task.Run(() => Poll(token));
        }

        private async Task Poll(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    List<T> items = await _context.GetListAsync<T>($"subscriptions/{SubscriptionId}/events", null, true);
                    if (ConnectionStatus != "Connected")
                    {
                        ConnectionStatus = "Connected";
                        Established();
                    }
                    foreach (T item in items)
                    {
                        Received(item);
                    }
                }
                catch (Exception e)
                {
                    bool wasConnected = ConnectionStatus == "Connected";
                    ConnectionStatus = "Disconnected";
                    Failed(e);
                    if (wasConnected)
                    {
                        Lost();
                    }
                    if (!AutoReconnectEnabled)
                    {
                        return;
                    }
                }
                await Task.Delay(250);
            }
        }

        protected void Stop()
        {
            _cancel?.Cancel();
            ConnectionStatus = "Disconnected";
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
