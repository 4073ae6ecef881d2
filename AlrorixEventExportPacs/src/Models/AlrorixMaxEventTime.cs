using System;

namespace Alrorix.EventExport.Pacs.Models
{
    /// <summary>
    /// The latest stored event time of one panel and device
    /// </summary>
    public class AlrorixMaxEventTime
    {
        public string panelId { get; set; }
        public string deviceUid { get; set; }
        public DateTime maxEventTime { get; set; }
    }
}
