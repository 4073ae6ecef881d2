namespace Alrorix.EventExport.Pacs.Models
{
    /// <summary>
    /// Readers status as it relates to EB
    /// </summary>
    public enum ReaderStatus
    {
        /// <summary>
        /// Reader is new to EB
        /// </summary>
        New,
        /// <summary>
        /// EB already knows about this reader
        /// </summary>
        Existing,
        /// <summary>
        /// Reader has been deleted from EB
        /// </summary>
        Deleted
    }
}
