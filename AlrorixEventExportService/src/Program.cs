using System;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Windows.Forms;
using log4net;
using Alrorix.EventExport.Service.Framework;
using Alrorix.EventExport.ConfigEditor;

namespace Alrorix.EventExport.Service
{
    static class Program
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                // Switches match case-insensitively, so "-INSTALL" also works. If both switches
                // are given, -install wins.
                if (args.Contains("-install", StringComparer.InvariantCultureIgnoreCase))
                {
                    log.Debug("Install");
                    WindowsServiceInstaller.RuntimeInstall<Service>();

                    ConfigForm configForm = new ConfigForm();
                    // The settings editor is modal, so Main returns only after it is closed.
                    configForm.ShowDialog();
                }
                else if (args.Contains("-uninstall", StringComparer.InvariantCultureIgnoreCase))
                {
                    WindowsServiceInstaller.RuntimeUnInstall<Service>();
                }
                
                else
                {
                    var service = new Service();

                    // Interactive sessions run the service in the console harness. Only a
                    // non-interactive process goes through the service control manager. Mono always
                    // reports a non-interactive session and has no service control manager.
                    if (Environment.UserInteractive || Type.GetType("Mono.Runtime") != null)
                    {
                        ConsoleHarness.Run(args, service);
                    }
                    else
                    {
                        var harness = new WindowsServiceHarness(service);
                        System.ServiceProcess.ServiceBase.Run(harness);
                    }
                }
            }
            catch (Exception e)
            {
                // Show the console if there is a problem running as a windows service
                ConsoleHarness.WriteToConsole(ConsoleColor.Red, "An exception occurred in Main(): {0}", e);
                log.Error("Exception caught with application", e);
            }
        }
    }
}
