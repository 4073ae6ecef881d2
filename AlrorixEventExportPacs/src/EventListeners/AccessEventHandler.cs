using Alrorix.EventExport.Pacs.EventListeners;

namespace Alrorix.EventExport.Pacs.EventListeners
{
    /// <summary>
    /// Handles handling of the access event listener className
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="accessEventArgs"></param>
    public delegate void AccessEventHandler(object Sender, Models.AlrorixAccessEventList accessEventArgs);
}
