using System;
using System.Threading;

namespace Alrorix.EventExport.Service.Framework
{
   /// <summary>
   /// Runs a service in the console until Q is pressed.
   /// </summary>
   public static class ConsoleHarness
   {
      public static void Run(string[] args, IWindowsService service)
      {
         service.OnStart(args);
         WriteToConsole(ConsoleColor.Green, "Service started. Press Q to stop it.");

         // Without a keyboard the service runs until the process is ended.
         if (Console.IsInputRedirected)
         {
            Thread.Sleep(Timeout.Infinite);
         }
         while (char.ToUpperInvariant(Console.ReadKey(true).KeyChar) != 'Q')
         {
         }

         service.OnStop();
         WriteToConsole(ConsoleColor.Green, "Service stopped.");
      }

      public static void WriteToConsole(ConsoleColor foregroundColor, string format, params object[] formatArguments)
      {
         ConsoleColor originalColor = Console.ForegroundColor;
         Console.ForegroundColor = foregroundColor;
         Console.WriteLine(format, formatArguments);
         Console.ForegroundColor = originalColor;
      }
   }
}
