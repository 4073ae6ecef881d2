// Stand-in for the registration that the Windows service control manager keeps. Mono's
// ServiceInstaller registers nothing, as there is no service control manager here; this one
// records the service in ServiceRegistry.json beside the executable on install and removes it on
// uninstall. See the README, section "Stand-ins".
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using Newtonsoft.Json;

namespace ServiceRegistry
{
    public class RecordingServiceInstaller : ServiceInstaller
    {
        public static string RegistryPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServiceRegistry.json");

        public static Dictionary<string, Dictionary<string, string>> Read()
        {
            return File.Exists(RegistryPath)
                ? JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(RegistryPath))
                : new Dictionary<string, Dictionary<string, string>>();
        }

        public override void Install(IDictionary stateSaver)
        {
            var services = Read();
            if (services.ContainsKey(ServiceName))
            {
                throw new InvalidOperationException($"The service {ServiceName} is already installed");
            }
            services[ServiceName] = new Dictionary<string, string>
            {
                ["DisplayName"] = DisplayName,
                ["Description"] = Description,
                ["StartType"] = StartType.ToString()
            };
            File.WriteAllText(RegistryPath, JsonConvert.SerializeObject(services, Formatting.Indented));
        }

        public override void Uninstall(IDictionary savedState)
        {
            var services = Read();
            if (!services.Remove(ServiceName))
            {
                throw new InvalidOperationException($"The service {ServiceName} is not installed");
            }
            File.WriteAllText(RegistryPath, JsonConvert.SerializeObject(services, Formatting.Indented));
        }
    }
}
