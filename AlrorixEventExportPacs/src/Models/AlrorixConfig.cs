/*
 * One AlrorixConfig row. A pacsConfig row holds a PacsConfig as JSON, and a subscription row holds
 * a subscription id as plain text.
 */
using System;

namespace Alrorix.EventExport.Pacs.Models
{
    /// <summary>
    /// A setting kept in the database, by type: 'pacsConfig', 'accessSubscription', 'hardwareSubscription'
    /// </summary>
    public class AlrorixConfig
    {
        public const string INSERT_STATEMENT = "insert into AlrorixConfig (type, config, lastModifiedTime) values (@type, @config, @lastModifiedTime)";
        /// <summary>
        /// Updates match on ID, while callers find rows by type.
        /// </summary>
        public const string UPDATE_STATEMENT = "update AlrorixConfig set type = @type, config = @config, lastModifiedTime = @lastModifiedTime where ID = @ID";

        public long ID { get; set; }
        public string type { get; set; }
        public string config { get; set; }
        public DateTime lastModifiedTime { get; set; }
    }
}
