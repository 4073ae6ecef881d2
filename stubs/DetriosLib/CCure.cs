// Stand-in for the vendor PACS library (DetriosLib): the C-CURE 9000 part. Only the members that
// this project calls; see the README, section "Stand-ins".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using DetriosLib.CCure.Security;
using DetriosLib.PacsCmn;
using DetriosLib.PacsCmn.Configuration;

namespace DetriosLib.CCure.Security
{
    public class Personnel : CCureObject
    {
    }

    public class Badge : CCureObject
    {
    }
}

namespace DetriosLib.CCure
{
    public class CCureObject : PacsObject
    {
        public string GUID { get; set; }
        public string Name { get; set; }
        public string ClassType { get; set; }
    }

    public class Door : CCureObject
    {
    }

    public class Controller : CCureObject
    {
    }

    public enum AccessDirection
    {
        None,
        In,
        Out
    }

    public enum CommunicationStatus
    {
        Unknown,
        Online,
        Offline
    }

    public class Notification
    {
        public List<CCureObject> MessageObjects { get; set; } = new();
    }

    public class CCureEvent : CCureObject
    {
        public DateTime UtcTime { get; set; }
        public string Description { get; set; }
        public string EventText { get; set; }
        public Notification Notification { get; set; } = new();
    }

    public class AccessEvent : CCureEvent
    {
        public string EventUId => GUID;
        public string BadgeId { get; set; }
        public string PersonnelGuid { get; set; }
        public string DoorGuid { get; set; }
        public AccessDirection Direction { get; set; }
        public bool AccessGranted { get; set; }
        public Badge Badge { get; set; }

        public Badge GetBadge() => Badge;
    }

    public class HistoricAccessEvent : AccessEvent
    {
    }

    public class StatusChangeEvent : CCureEvent
    {
        public string DeviceUId { get; set; }
        public string DeviceId { get; set; }
        public CommunicationStatus CommunicationStatus { get; set; }
    }

    /// <summary>
    /// A journal entry: the historic view of an event, the device it concerns as its primary object.
    /// </summary>
    public class JournalEvent : StatusChangeEvent
    {
        public string PrimaryObjectIdentity => DeviceUId;
        public DateTime MessageUTC => UtcTime;
    }

    public class CCureQueryOptions
    {
        public List<string> FieldsToLoad { get; set; } = new();
        public int PageNumber { get; set; }
        public int PageSize { get; set; }
    }

    /// <summary>
    /// Watches the API connection; the project only declares a field of this type.
    /// </summary>
    public class CCureApiMonitor
    {
    }

    public class CCureContext(PacsApiJsonConfig config) : AccessControlContext(config)
    {
        public string ApplicationID { get; set; }

        public async Task<List<T>> GetInstancesAsync<T>(CCureQueryOptions options)
        {
            return await GetListAsync<T>("objects/" + typeof(T).Name, new { page = options.PageNumber, size = options.PageSize });
        }

        public IEnumerable<T> ExecuteQuery<T>(Expression<Func<T, bool>> filter, CCureQueryOptions options)
        {
            return ExecuteQuery(filter);
        }

        public IEnumerable<HistoricAccessEvent> GetHistoricAccessEvents(DateTime startUtc, DateTime endUtc, string filter)
        {
            return GetListAsync<HistoricAccessEvent>("history", new { type = nameof(AccessEvent), from = startUtc.ToString("o"), to = endUtc.ToString("o") }).GetAwaiter().GetResult();
        }

        public IEnumerable<JournalEvent> GetHistoricEvents(DateTime startUtc, DateTime endUtc)
        {
            return GetListAsync<JournalEvent>("history", new { from = startUtc.ToString("o"), to = endUtc.ToString("o") }).GetAwaiter().GetResult();
        }
    }

    public class CCureHardwareEventQuery<T>(CCureContext context, string filter) : EventListener<T>(context, filter)
    {
        public event Action<T> HardwareEventReceived;
        public event Action<object> OnConnectionEstablished;
        public event Action<object> ConnectionLost;
        public event Action<Exception> OnErrorReceived;

        public void StartListen() => Start();
        public void StopListen() => Stop();

        protected override void Received(T item) => HardwareEventReceived?.Invoke(item);
        protected override void Established() => OnConnectionEstablished?.Invoke(this);
        protected override void Lost() => ConnectionLost?.Invoke(this);
        protected override void Failed(Exception exception) => OnErrorReceived?.Invoke(exception);
    }
}
