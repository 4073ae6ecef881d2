using System;

namespace Alrorix.EventExport.Service.Models
{
   /// <summary>
   /// State of the PACS connection and its listeners, returned by api/status
   /// </summary>
   public class ApiStatus
   {
      public string PacsType { get; set; }
      /// <summary>
      /// "Online" or "Offline"
      /// </summary>
      public string Status { get; set; }
      public bool AccessListenerOnline { get; set; }
      public bool HardwareListenerOnline { get; set; }
      public bool QueryOnline { get; set; }
      public DateTime? LastAccessEventTime { get; set; }
      public DateTime? LastHardwareEventTime { get; set; }
   }
}
