/*
 * Installs or removes, at run time, the service named by a class's WindowsServiceAttribute. Both
 * public methods build an installer with CreateInstaller and run it inside a using block, which
 * disposes it afterwards. Outside Mono, the service is registered to run as LocalSystem from the
 * location of the assembly that contains the service type.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Reflection;
using System.ServiceProcess;
using ServiceRegistry;

namespace Alrorix.EventExport.Service.Framework
{
   /// <summary>
   /// Registers and removes the service described by its WindowsServiceAttribute.
   /// </summary>
   public static class WindowsServiceInstaller
   {
      public static void RuntimeInstall<T>() where T : IWindowsService
      {
         using (Installer installer = CreateInstaller(typeof(T)))
         {
            // The empty Hashtable is the saved-state store that Install requires.
            installer.Install(new Hashtable());
         }
      }

      public static void RuntimeUnInstall<T>() where T : IWindowsService
      {
         using (Installer installer = CreateInstaller(typeof(T)))
         {
            // Uninstall is given no saved state.
            installer.Uninstall(null);
         }
      }

      public static WindowsServiceAttribute GetAttribute(Type serviceType)
      {
         // Throws instead of returning null, so callers can use the result directly.
         return serviceType.GetCustomAttribute<WindowsServiceAttribute>()
            ?? throw new InvalidOperationException($"{serviceType.Name} has no WindowsService attribute");
      }

      private static Installer CreateInstaller(Type serviceType)
      {
         WindowsServiceAttribute attribute = GetAttribute(serviceType);

         // Mono has no service control manager, and its installers do not run the installers they
         // hold, so there the stand-in is run itself and records the registration.
         bool mono = Type.GetType("Mono.Runtime") != null;
         ServiceInstaller serviceInstaller = mono ? new RecordingServiceInstaller() : new ServiceInstaller();
         serviceInstaller.ServiceName = attribute.Name;
         serviceInstaller.DisplayName = attribute.DisplayName;
         serviceInstaller.Description = attribute.Description;
         serviceInstaller.StartType = attribute.StartMode;
         if (mono)
         {
            return serviceInstaller;
         }

         // A TransactedInstaller rolls back every installer it holds if any one of them fails
         // during install.
         var installer = new TransactedInstaller();
         installer.Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
         installer.Installers.Add(serviceInstaller);
         // /assemblypath tells ServiceInstaller which executable to register. It is taken from the
         // service type's assembly, so that type must be in the service executable.
         installer.Context = new InstallContext(null, new[] { "/assemblypath=" + serviceType.Assembly.Location });
         return installer;
      }
   }
}
