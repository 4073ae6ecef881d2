using System.Collections.Generic;

namespace Alrorix.EventExport.Pacs.Models
{
    /// <summary>
    /// A batch of hardware events
    /// </summary>
    public class AlrorixHardwareEventList
    {
        public List<AlrorixHardwareEvent> Events { get; set; } = new List<AlrorixHardwareEvent>();
    }
}
