/*
 * Signature for notifying subscribers that a listener went offline.
 */
using Alrorix.EventExport.Pacs.EventListeners;

namespace Alrorix.EventExport.Pacs.EventListeners
{
    public delegate void ListenerOfflineHandler(object Sender, string message);
}
