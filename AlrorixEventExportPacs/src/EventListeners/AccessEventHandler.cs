using Alrorix.EventExport.Pacs.EventListeners;

namespace Alrorix.EventExport.Pacs.EventListeners
{
    /// <summary>
    /// Handles access event listener event raising
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="accessEventArgs"></param>
    public delegate void AccessEventHandler(object Sender, Models.AlrorixAccessEventList accessEventArgs);
}
