using System.Collections.Generic;

namespace Alrorix.EventExport.Pacs.Models
{
    /// <summary>
    /// The readers returned by api/reader
    /// </summary>
    public class AlrorixReaderList
    {
        public List<AlrorixReader> ReaderList { get; set; } = new List<AlrorixReader>();
    }
}
