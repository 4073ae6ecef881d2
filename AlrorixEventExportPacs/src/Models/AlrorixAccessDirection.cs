namespace Alrorix.EventExport.Pacs.Models
{
    /// <summary>
    /// Access direction for access events
    /// </summary>
    public enum AlrorixAccessDirection
    {
        /// <summary>
        /// Direction strings are produced by ToString, so renaming a member changes the exported
        /// value.
        /// </summary>
        INBOUND,
        OUTBOUND,
        NOTDEFINED
    }
}
