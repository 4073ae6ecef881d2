/*
 * Shared setup for the Program collection: two PACS servers, and the service initialized once
 * against the first of them with settings saved to disk. Static helpers build settings, post JSON
 * to a server's api/ path and poll a condition. Tests run one at a time, as the assembly disables
 * xUnit parallelization.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using Alrorix.EventExport.Pacs.Config;
using Alrorix.EventExport.Service;
using DetriosLib.PacsCmn.Configuration;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlrorixEventExport.Tests
{
    /// <summary>
    /// Starts the service against one stand-in server (port 18091, API on 18090), and a second
    /// stand-in server (port 18092) for the clients that tests create themselves.
    /// </summary>
    public class ProgramFixture : IDisposable
    {
        public const string ServiceServer = "http://localhost:18091/";
        public const string ClientServer = "http://localhost:18092/";
        /// <summary>
        /// Field initializers run before the constructor body, so both servers are listening when
        /// the service initializes.
        /// </summary>
        private readonly PacsServer.Server[] _servers = { StartServer(ServiceServer), StartServer(ClientServer) };

        public ProgramFixture()
        {
            // A database left by an earlier run holds its readers as sent already.
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AlrorixEventExport.db"));
            ConfigManager.Configuration = Settings(PacsType.CCure9000, ServiceServer);
            ConfigManager.Save();
            // Wait blocks until initialization ends, so no test starts before the service is up.
            new Service().InitializeService().Wait();
        }

        /// <summary>
        /// A new object per call, so callers may change it; port 18090 and api:secret are what
        /// ServiceTests calls the API with.
        /// </summary>
        public static ServiceConfiguration Settings(PacsType type, string server) => new ServiceConfiguration
        {
            WebServiceUsername = "api",
            WebServicePassword = "secret",
            WebServicePort = 18090,
            CardholderIdField = "EmployeeId",
            EnableHardwareEvents = true,
            PacsConfig = new PacsApiJsonConfig { PacsType = type, Server = server, Username = "operator", Password = "pacs-pass" }
        };

        private static PacsServer.Server StartServer(string address)
        {
            // Each server gets C-CURE settings whatever the client type, and sample-data.json is
            // read relative to the current directory.
            var server = new PacsServer.Server(JObject.FromObject(Settings(PacsType.CCure9000, address)), JObject.Parse(File.ReadAllText("sample-data.json")));
            server.Start();
            return server;
        }

        public static void Post(string server, string path, string json)
        {
            using (var http = new HttpClient())
            {
                http.PostAsync(server + "api/" + path, new StringContent(json, Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
            }
        }

        /// <summary>
        /// Checks every 200 ms and returns false after about 15 s instead of throwing.
        /// </summary>
        public static bool WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed > TimeSpan.FromSeconds(15))
                {
                    return false;
                }
                Thread.Sleep(200);
            }
            return true;
        }

        public void Dispose()
        {
            Array.ForEach(_servers, s => s.Stop());
        }
    }

    /// <summary>
    /// xUnit builds one ProgramFixture for all classes marked Collection("Program") and disposes it
    /// after their last test.
    /// </summary>
    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture>
    {
    }
}
