using Alrorix.EventExport.Pacs.Models;

namespace Alrorix.EventExport.Pacs.EventListeners
{
    /// <summary>
    /// Handles hardware event listener event raising
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="hardwareEventArgs"></param>
    public delegate void HardwareEventHandler(object Sender, AlrorixHardwareEventList hardwareEventArgs);
}
