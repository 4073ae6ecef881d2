/*
 * One Reader table row and its SQL; stored rows are identified by deviceUid rather than by ID.
 */
using System;

namespace Alrorix.EventExport.Pacs.Models
{
    /// <summary>
    /// A reader as stored in the Reader table and returned by api/reader
    /// </summary>
    public class AlrorixReader
    {
        public const string INSERT_STATEMENT = "insert into Reader (deviceUid, description, panelId, readerId) values (@DeviceUid, @Description, @PanelId, @ReaderId)";
        /// <summary>
        /// Matches on deviceUid and also writes SentTime, so passing a reader whose SentTime is
        /// null clears the stored sent time.
        /// </summary>
        public const string UPDATE_STATEMENT = "update Reader set description = @Description, panelId = @PanelId, readerId = @ReaderId, sentTime = @SentTime where deviceUid = @DeviceUid";
        /// <summary>
        /// Counts rows that have both the same deviceUid and the same description, so a reader
        /// whose description changed counts as absent.
        /// </summary>
        public const string EXISTS_QUERY = "select count(*) from Reader where deviceUid = @DeviceUid and description = @Description";

        public long ID { get; set; }
        public string DeviceUid { get; set; }
        public string Description { get; set; }
        public string PanelId { get; set; }
        public string ReaderId { get; set; }
        public DateTime? SentTime { get; set; }
    }
}
