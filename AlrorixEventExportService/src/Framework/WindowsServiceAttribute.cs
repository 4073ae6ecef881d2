/*
 * Carries the service name, display name, description, event log source and start type, which the
 * installer and the harness read from the service class.
 */
using System;
using System.ServiceProcess;

namespace Alrorix.EventExport.Service.Framework
{
   /// <summary>
   /// Describes the service for the installer and the service harness.
   /// </summary>
   [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
   public class WindowsServiceAttribute : Attribute
   {
      public WindowsServiceAttribute(string name)
      {
         // Name is the only required value and cannot change after construction. StartMode is
         // Manual unless it is set, and a class can carry only one of these attributes.
         Name = name;
      }

      public string Name { get; }
      public string DisplayName { get; set; }
      public string Description { get; set; }
      public string EventLogSource { get; set; }
      public ServiceStartMode StartMode { get; set; } = ServiceStartMode.Manual;
   }
}
