/*
 * Signature for notifying subscribers that a listener came online.
 */
using Alrorix.EventExport.Pacs.EventListeners;

namespace Alrorix.EventExport.Pacs.EventListeners
{
    public delegate void ListenerOnlineHandler(object Sender, string message);
}
