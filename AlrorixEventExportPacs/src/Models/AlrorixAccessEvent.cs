/*
 * One AccessEvent table row, with the SQL that stores it; each @ name in the statement binds to
 * the property of the same name.
 */
using System;

namespace Alrorix.EventExport.Pacs.Models
{
    /// <summary>
    /// An access event as stored in the AccessEvent table and returned by api/accessevents
    /// </summary>
    public class AlrorixAccessEvent
    {
        /// <summary>
        /// ID and SentTime are left out. The ID column is autoincrement and assigns the ID, and
        /// sentTime stays null in a newly inserted row.
        /// </summary>
        public const string INSERT_STATEMENT = "insert into AccessEvent (eventId, arrivalTime, badgeId, cardholderId, deviceUid, deviceId, panelId, direction, receivedTime) values (@EventId, @ArrivalTime, @BadgeId, @CardholderId, @DeviceUid, @DeviceId, @PanelId, @Direction, @ReceivedTime)";

        public long ID { get; set; }
        public string EventId { get; set; }
        public DateTime ArrivalTime { get; set; }
        public string BadgeId { get; set; }
        public string CardholderId { get; set; }
        public string DeviceUid { get; set; }
        public string DeviceId { get; set; }
        public string PanelId { get; set; }
        public string Direction { get; set; }
        public DateTime ReceivedTime { get; set; }
        /// <summary>
        /// Nullable so that a row whose sentTime column is still empty can be read back.
        /// </summary>
        public DateTime? SentTime { get; set; }
    }
}
