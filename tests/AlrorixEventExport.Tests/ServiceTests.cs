/*
 * Drives the service that ProgramFixture started through its HTTP API on port 18090 with Basic
 * credentials, feeding it events through ServiceServer, and checks the cache worker, install and
 * uninstall through Program.Main, and migration of an old app.config section. Get turns each reply
 * into one string, the body or the status code, so a test can assert on either. All tests share
 * one service, its database and ConfigManager.Configuration, so rows and settings a test leaves
 * are seen by the ones after it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Alrorix.EventExport.ConfigEditor;
using Alrorix.EventExport.Pacs;
using Alrorix.EventExport.Pacs.Config;
using Alrorix.EventExport.Pacs.Interfaces;
using Alrorix.EventExport.Pacs.Models;
using Alrorix.EventExport.Pacs.SQL;
using Alrorix.EventExport.Service;
using Alrorix.EventExport.Service.Workers;
using Dapper;
using DetriosLib.PacsCmn.Configuration;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Xunit;

namespace AlrorixEventExport.Tests
{
    /// <summary>
    /// The service as the program starts it, against the stand-in server of ProgramFixture.
    /// </summary>
    [Collection("Program")]
    public class ServiceTests
    {
        private const string Api = "http://localhost:18090/api/";

        [Fact]
        public void GrantedSwipeIsServedOnceByApiAccessEventsWithTheCardholderId()
        {
            string swipe = "{\"EventClass\":\"AccessEvent\",\"AccessGranted\":true,\"UtcTime\":\"" + DateTime.UtcNow.ToString("o") + "\"," + PacsTests.Person + "}";
            Inject(swipe);

            Assert.True(ProgramFixture.WaitFor(() => Get("accessevents", "api:secret").Contains("E-1001")));
            // The same swipe delivered again is not stored again.
            Inject(swipe);
            Thread.Sleep(2000);
            // After a GET has returned the swipe, a further GET is expected to find nothing unsent
            // and answer 404.
            Assert.Equal("404", Get("accessevents", "api:secret"));
        }

        [Fact]
        public void ApiAccessEventsFromADateMarksOnlyTheRowsItReturnsAsSent()
        {
            // early lies two hours back and late now; the startDate one hour back falls between
            // them, so the dated GET must omit early and leave it unsent for the undated GET after
            // it.
            SqliteClient.Insert(new AlrorixAccessEvent { EventId = "early", ArrivalTime = DateTime.UtcNow.AddHours(-2), CardholderId = "E-7", ReceivedTime = DateTime.UtcNow });
            SqliteClient.Insert(new AlrorixAccessEvent { EventId = "late", ArrivalTime = DateTime.UtcNow, CardholderId = "E-7", ReceivedTime = DateTime.UtcNow });

            Assert.DoesNotContain("early", Get("accessevents?startDate=" + DateTime.UtcNow.AddHours(-1).ToString("s"), "api:secret"));
            Assert.Contains("early", Get("accessevents", "api:secret"));
        }

        [Fact]
        public void DoorAlarmIsStoredAsHardwareEventAndShownInStatus()
        {
            Inject("{\"EventClass\":\"StatusChangeEvent\",\"DeviceUId\":\"7d1f0c2a-0000-4000-8000-0000000000d1\",\"DeviceId\":\"1\",\"EventText\":\"Door Forced Open\"}");

            Assert.True(ProgramFixture.WaitFor(() => SqliteClient.Get<AlrorixHardwareEvent>("Select * from HardwareEvent").Any(e => e.EventText == "Door Forced Open")));
            // The asserted strings have a space after each colon, so the status reply is expected
            // as indented JSON.
            string status = Get("status", "api:secret");
            Assert.Contains("\"Status\": \"Online\"", status);
            Assert.DoesNotContain("\"LastHardwareEventTime\": null", status);
        }

        [Fact]
        public void ApiServesReadersVersionAndPacsConfig()
        {
            Assert.Contains("Main entrance", Get("reader", "api:secret"));
            // The expected Major comes from the service assembly's own version, not a fixed
            // number.
            Assert.Contains($"\"Major\": {typeof(Service).Assembly.GetName().Version.Major}", Get("version", "api:secret"));
            string config = "{\"CardholderIdField\":\"EmployeeId\",\"EventsIncluded\":[\"Door Forced Open\"]}";
            using (var http = Client("api:secret"))
            {
                Assert.True(http.PostAsync(Api + "pacsconfig", new StringContent(config, Encoding.UTF8, "application/json")).Result.IsSuccessStatusCode);
            }
            Assert.Contains("Door Forced Open", Get("pacsconfig", "api:secret"));
            // The posted one-item EventsIncluded list is expected to become the running
            // HardwareEventFilter.
            Assert.Equal("Door Forced Open", ConfigManager.Configuration.HardwareEventFilter);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("api:wrong")]
        public void ApiRefusesMissingOrWrongCredentials(string credentials)
        {
            // Null credentials send no Authorization header at all.
            Assert.Equal("401", Get("status", credentials));
        }

        [Fact]
        public void CacheWorkerFillsCardholderTableFromOpenAccess()
        {
            // The worker is expected to cache this cardholder with its ID as InternalCardholderId
            // "2" and its EmployeeId as AlrorixCardholderId.
            ProgramFixture.Post(ProgramFixture.ClientServer, "objects/Lnl_Cardholder", $"{{\"ID\":2,\"LastChanged\":\"{DateTime.Now:o}\",\"EmployeeId\":\"E-2002\"}}");
            ServiceConfiguration settings = ProgramFixture.Settings(PacsType.OpenAccess, ProgramFixture.ClientServer);
            settings.CacheCardholders = true;
            // The service's client is swapped for an OpenAccess one on ClientServer and restored
            // in finally, along with CacheCardholders, so later tests see the fixture's setup
            // again.
            IPacsClient running = Service.PacsClient;
            Service.PacsClient = PacsFactory.GetClient(settings.PacsConfig);
            Service.PacsClient.Configuration = settings;
            Service.PacsClient.ValidateConnection();
            ConfigManager.Configuration.CacheCardholders = true;
            var worker = new CacheWorker();
            try
            {
                worker.StartWorker();
                Assert.True(ProgramFixture.WaitFor(() => SqliteClient.Get<AlrorixCardholder>("Select * from Cardholder").Any(c => c.AlrorixCardholderId == "E-2002" && c.InternalCardholderId == "2")));
            }
            finally
            {
                worker.StopWorker();
                ConfigManager.Configuration.CacheCardholders = false;
                Service.PacsClient = running;
            }
        }

        [Fact]
        public void InstallRegistersAndOpensTheEditorWhoseSaveWritesTheSettingsThenUninstallRemoves()
        {
            string settingsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServiceConfiguration.json");
            // Dating the settings file back to 2000 lets the Year check below show that saving in
            // the editor rewrote it.
            File.SetLastWriteTimeUtc(settingsFile, new DateTime(2000, 1, 1));
            MethodInfo main = typeof(Service).Assembly.GetType("Alrorix.EventExport.Service.Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            // On each idle of the message loop, clicks the one Button inside the first control of
            // every open ConfigForm, which the test expects to save the settings.
            EventHandler save = (sender, e) =>
            {
                foreach (ConfigForm form in Application.OpenForms.OfType<ConfigForm>().ToList())
                {
                    form.Controls[0].Controls.OfType<Button>().Single().PerformClick();
                }
            };
            Application.Idle += save;
            try
            {
                main.Invoke(null, new object[] { new[] { "-install" } });
            }
            finally
            {
                // Removed in finally so later idles click no other form.
                Application.Idle -= save;
            }

            string registry = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServiceRegistry.json");
            // RecordingServiceInstaller writes indented JSON, hence the space after the colon.
            Assert.Contains("\"DisplayName\": \"Alrorix PACS Exporter\"", File.ReadAllText(registry));
            Assert.True(File.GetLastWriteTimeUtc(settingsFile).Year > 2000);
            main.Invoke(null, new object[] { new[] { "-uninstall" } });
            Assert.DoesNotContain("Alrorix PACS Exporter", File.ReadAllText(registry));
        }

        [Fact]
        public void FirstStartMigratesTheOldAppConfigSectionToTheSettingsFileAndDatabase()
        {
            // The program exits after migrating, so it runs as a process on a copy of its folder.
            string bin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            string folder = Path.Combine(Path.GetTempPath(), "AlrorixMigration" + Guid.NewGuid().ToString("N"));
            // Settings files and databases are left out, so the copy starts as a first run.
            foreach (string file in Directory.GetFiles(bin, "*", SearchOption.AllDirectories).Where(f => !f.EndsWith(".json") && !f.EndsWith(".db")))
            {
                string target = folder + file.Substring(bin.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            string exe = Path.Combine(folder, "AlrorixEventExportService.exe");
            // Adds an old-style UserConfig section to the copy's exe.config; the assertions below
            // expect each attribute in the new settings, with ApiServer as PacsConfig.Server.
            File.WriteAllText(exe + ".config", File.ReadAllText(exe + ".config")
                .Replace("<configSections>", "<configSections><section name=\"UserConfig\" type=\"Alrorix.EventExport.Service.UserConfig, AlrorixEventExportService\" />")
                .Replace("</configSections>", "</configSections><UserConfig WebServiceUsername=\"old-user\" WebServicePassword=\"old-pass\" WebServicePort=\"8190\" QueryInterval=\"7\">" +
                    "<AlrorixPacsConfig ApiServer=\"http://localhost:8191/\" PacsType=\"OpenAccess\" CardholderIdField=\"EmployeeId\" SendAllAccessEvents=\"true\" CacheCardholders=\"true\" /></UserConfig>"));

            bool mono = Type.GetType("Mono.Runtime") != null;
            var start = new ProcessStartInfo(mono ? "mono" : exe, mono ? exe : "") { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (Process program = Process.Start(start))
            {
                // Reading the redirected output asynchronously keeps the child from blocking on a
                // full pipe.
                program.BeginOutputReadLine();
                Assert.True(program.WaitForExit(60000));
            }

            var settings = JsonConvert.DeserializeObject<ServiceConfiguration>(File.ReadAllText(Path.Combine(folder, "ServiceConfiguration.json")));
            Assert.Equal(("old-user", "old-pass", 8190, 7), (settings.WebServiceUsername, settings.WebServicePassword, settings.WebServicePort, settings.QueryInterval));
            Assert.Equal(("http://localhost:8191/", PacsType.OpenAccess, "EmployeeId", true, true), (settings.PacsConfig.Server, settings.PacsConfig.PacsType, settings.CardholderIdField, settings.SendAllAccessEvents, settings.CacheCardholders));
            using (var database = new SqliteConnection("Data Source=" + Path.Combine(folder, "AlrorixEventExport.db")))
            {
                Assert.Contains("\"CardholderIdField\":\"EmployeeId\"", database.QuerySingle<string>("select config from AlrorixConfig where type = 'pacsConfig'"));
            }
            Directory.Delete(folder, true);
        }

        private static void Inject(string json) => ProgramFixture.Post(ProgramFixture.ServiceServer, "events", json);

        private static HttpClient Client(string credentials)
        {
            var http = new HttpClient();
            if (credentials != null)
            {
                // Basic scheme: the user:password text, UTF-8 encoded, then Base64.
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)));
            }
            return http;
        }

        /// <summary>
        /// The body of a successful reply, else its status code.
        /// </summary>
        private static string Get(string path, string credentials)
        {
            using (var http = Client(credentials))
            {
                HttpResponseMessage reply = http.GetAsync(Api + path).Result;
                // A failed reply gives its numeric code, for example "401" or "404".
                return reply.IsSuccessStatusCode ? reply.Content.ReadAsStringAsync().Result : ((int)reply.StatusCode).ToString();
            }
        }
    }
}
