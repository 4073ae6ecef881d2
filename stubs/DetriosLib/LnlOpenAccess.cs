// Stand-in for the vendor PACS library (DetriosLib): the OnGuard OpenAccess part. Only the
// members that this project calls; see the README, section "Stand-ins".
using System;
using DetriosLib.PacsCmn;
using DetriosLib.PacsCmn.Configuration;

namespace DetriosLib.LnlOpenAccess
{
    public class OaHardwareEvent : PacsObject
    {
        public DateTime UtcTime { get; set; }
        public DateTime Time { get; set; }
        public string timestamp { get; set; }
        public int serial_number { get; set; }
        public long badge_id { get; set; }
        public int badge_key { get; set; }
        public int cardholder_key { get; set; }
        public int controller_id { get; set; }
        public int device_id { get; set; }
        public int subdevice_id { get; set; }
        public int segment_id { get; set; }
        public int event_type { get; set; }
        public int event_subtype { get; set; }
        public int Type { get; set; }
        public int SecondaryDeviceId { get; set; }
        public string source { get; set; }
        public string Description { get; set; }
        public string EventText { get; set; }
        public int DeviceId => device_id;
        public int PanelId => controller_id;
    }

    public class Lnl_LoggedEvent : PacsObject
    {
        public DateTime UtcTime { get; set; }
        public DateTime Time { get; set; }
        public int SerialNumber { get; set; }
        public long CardNumber { get; set; }
        public int PanelId { get; set; }
        public int DeviceId { get; set; }
        public int SecondaryDeviceId { get; set; }
        public int SegmentId { get; set; }
        public int Type { get; set; }
        public int SubType { get; set; }
        public string Description { get; set; }
        public string EventText { get; set; }
    }

    public class Lnl_Reader : PacsObject
    {
        public string Name { get; set; }
        public string PanelID { get; set; }
        public string ReaderID { get; set; }
    }

    public class Lnl_Cardholder : PacsObject
    {
        public int ID { get; set; }
        public string InternalId { get; set; }
        public DateTime LastChanged { get; set; }
    }

    public class Lnl_Badge : PacsObject
    {
        public int ID { get; set; }
        public int BADGEKEY { get; set; }
        public int StatusId { get; set; }
        public DateTime? LASTCHANGED { get; set; }
    }

    public class Lnl_EventType : PacsObject
    {
        public int Id { get; set; }
        public string Description { get; set; }
    }

    public class OAContext() : AccessControlContext()
    {
        public void SetConfiguration(PacsApiJsonConfig config)
        {
            Config = config;
        }
    }

    /// <summary>
    /// A durable subscription: a known SubscriptionId resumes it where it stopped.
    /// </summary>
    public class OaEventQuery<T>(OAContext context, string filter, bool durable, bool autoReconnect) : EventListener<T>(context, filter)
    {
        public event Action<T> OnBusinessEventReceived;
        public event Action OnConnectionEstablished;
        public event Action OnConnectionLost;
        public event Action<AggregateException> OnException;

        public void StartListening()
        {
            AutoReconnectEnabled = autoReconnect;
            Start();
        }

        public void StopListening() => Stop();

        protected override void Received(T item) => OnBusinessEventReceived?.Invoke(item);
        protected override void Established() => OnConnectionEstablished?.Invoke();
        protected override void Lost() => OnConnectionLost?.Invoke();
        protected override void Failed(Exception exception) => OnException?.Invoke(new AggregateException(exception));
    }
}
