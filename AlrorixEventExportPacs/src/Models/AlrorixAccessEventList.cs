using System.Collections.Generic;

namespace Alrorix.EventExport.Pacs.Models
{
    /// <summary>
    /// A batch of access events
    /// </summary>
    public class AlrorixAccessEventList
    {
        public List<AlrorixAccessEvent> Locations { get; set; } = new List<AlrorixAccessEvent>();
    }
}
