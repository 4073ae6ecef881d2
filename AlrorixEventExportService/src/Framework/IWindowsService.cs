/*
 * Declares the lifecycle callbacks, including numbered custom commands, plus Dispose, that a
 * Windows service implementation provides.
 */
using System;

namespace Alrorix.EventExport.Service.Framework
{
   public interface IWindowsService : IDisposable
   {
      void OnStart(string[] args);
      void OnStop();
      void OnPause();
      void OnContinue();
      void OnShutdown();
      void OnCustomCommand(int command);
   }
}
