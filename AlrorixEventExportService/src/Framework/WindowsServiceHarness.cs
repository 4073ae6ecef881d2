/*
 * Adapts an IWindowsService to ServiceBase, so that start, stop, pause, continue, shutdown and
 * custom commands from the service control manager reach it.
 */
using System.ServiceProcess;

namespace Alrorix.EventExport.Service.Framework
{
   /// <summary>
   /// Runs a service under the service control manager, forwarding each call to it.
   /// </summary>
   public class WindowsServiceHarness : ServiceBase
   {
      private readonly IWindowsService _service;

      public WindowsServiceHarness(IWindowsService service)
      {
         _service = service;
         // Throws InvalidOperationException when the service class lacks WindowsServiceAttribute.
         // This name must match the name of the installed service.
         ServiceName = WindowsServiceInstaller.GetAttribute(service.GetType()).Name;
         // Without these flags the service control manager sends no pause, continue or shutdown
         // requests, so those handlers would never run.
         CanPauseAndContinue = true;
         CanShutdown = true;
      }

      protected override void OnStart(string[] args) => _service.OnStart(args);
      protected override void OnStop() => _service.OnStop();
      protected override void OnPause() => _service.OnPause();
      protected override void OnContinue() => _service.OnContinue();
      protected override void OnShutdown() => _service.OnShutdown();
      protected override void OnCustomCommand(int command) => _service.OnCustomCommand(command);

      protected override void Dispose(bool disposing)
      {
         // The harness owns the service and disposes it together with itself.
         if (disposing)
         {
            _service.Dispose();
         }
         base.Dispose(disposing);
      }
   }
}
