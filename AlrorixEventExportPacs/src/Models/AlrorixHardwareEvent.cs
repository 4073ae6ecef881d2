/*
 * One HardwareEvent table row, with the SQL that stores it; each @ name binds to the property of
 * the same name.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Alrorix.EventExport.Pacs.Models
{
    /// <summary>
    /// A hardware event as stored in the HardwareEvent table
    /// </summary>
    public class AlrorixHardwareEvent
    {
        public const string INSERT_STATEMENT = "insert into HardwareEvent (eventId, arrivalTime, deviceUid, deviceId, panelId, subdeviceId, eventText, details, receivedTime) values (@EventId, @ArrivalTime, @DeviceUid, @DeviceId, @PanelId, @SubdeviceId, @EventText, @Details, @ReceivedTime)";

        public long ID { get; set; }
        public string EventId { get; set; }
        public DateTime ArrivalTime { get; set; }
        public string DeviceUid { get; set; }
        public string DeviceId { get; set; }
        public string PanelId { get; set; }
        public string SubdeviceId { get; set; }
        public string EventText { get; set; }
        /// <summary>
        /// Free-form event details. A null dictionary is serialized, and stored, as the JSON text
        /// null.
        /// </summary>
        public Dictionary<string, object> AdditionalDetails { get; set; }
        /// <summary>
        /// AdditionalDetails as JSON, for the details column
        /// </summary>
        [JsonIgnore]
        public string Details => JsonConvert.SerializeObject(AdditionalDetails);
        public DateTime ReceivedTime { get; set; }
        public DateTime? SentTime { get; set; }
    }
}
