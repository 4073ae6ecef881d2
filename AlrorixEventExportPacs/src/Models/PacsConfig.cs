using System.Collections.Generic;

namespace Alrorix.EventExport.Pacs.Models
{
    /// <summary>
    /// The settings that api/pacsconfig takes and gives
    /// </summary>
    public class PacsConfig
    {
        /// <summary>
        /// The cardholder field whose value is sent as the cardholder id
        /// </summary>
        public string CardholderIdField { get; set; }
        /// <summary>
        /// The hardware events to send; none sends all
        /// </summary>
        public List<string> EventsIncluded { get; set; }
    }
}
