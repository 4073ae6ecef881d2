using DetriosLib.PacsCmn.Configuration;

namespace Alrorix.EventExport.Pacs.Config
{
    /// <summary>
    /// The service's settings, kept in the JSON settings file beside the executable
    /// </summary>
    public class ServiceConfiguration
    {
        /// <summary>
        /// Basic authentication user of the web service
        /// </summary>
        public string WebServiceUsername { get; set; }
        /// <summary>
        /// Basic authentication password of the web service, plain or encrypted with StringCipher
        /// </summary>
        public string WebServicePassword { get; set; }
        public int WebServicePort { get; set; } = 8090;
        /// <summary>
        /// Minutes between two passes of the cache worker
        /// </summary>
        public int QueryInterval { get; set; } = 10;
        public PacsApiJsonConfig PacsConfig { get; set; } = new PacsApiJsonConfig();
        public string CardholderIdField { get; set; }
        public bool SendAllAccessEvents { get; set; }
        public bool CacheCardholders { get; set; }
        public bool EnableHardwareEvents { get; set; }
        /// <summary>
        /// Comma-separated patterns of the hardware events to send; empty sends all
        /// </summary>
        public string HardwareEventFilter { get; set; }
        /// <summary>
        /// Replaces the default access event filter of the event subscription when set
        /// </summary>
        public string AccessEventFilter { get; set; }
        public string AccessEventSubscriptionId { get; set; }
        public string HardwareEventSubscriptionId { get; set; }
        public bool AutoReconnectEnabled { get; set; } = true;
        public int EventQueueDegreesOfParallelism { get; set; } = 4;
    }
}
