namespace Alrorix.EventExport.Pacs.Interfaces
{
    /// <summary>
    /// Primary interface requirements for event listeners
    /// </summary>
    public interface IEventListener
    {
        /// <summary>
        /// Holds a reference to the PacsClient that created the listener
        /// </summary>
        IPacsClient PacsClient { get; set; }
        /// <summary>
        /// Indicates whether the listener is online
        /// </summary>
        bool IsOnline { get; set; }
        /// <summary>
        /// Starts the access event listener process
        /// </summary>
        string StartEventListener(string subscriptionId = "");
        /// <summary>
        /// Stops the access event listener process
        /// </summary>
        void StopEventListener();
    }
}
