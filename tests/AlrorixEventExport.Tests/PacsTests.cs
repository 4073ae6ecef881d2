/*
 * Tests the PACS layer below the service: the SQLite event store, the settings file, the client
 * factory, and the C-CURE and OpenAccess event clients. Each client test builds its own client
 * with Connect, queues what the client raises, starts a listener and posts raw event JSON through
 * Inject. It polls with ProgramFixture.WaitFor and, where a dropped or repeated event must not
 * show, waits one more second before asserting exactly one event. Being in the Program collection,
 * it shares ProgramFixture's servers and running service with ServiceTests.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Alrorix.EventExport.Pacs;
using Alrorix.EventExport.Pacs.Ccure9000;
using Alrorix.EventExport.Pacs.Config;
using Alrorix.EventExport.Pacs.Interfaces;
using Alrorix.EventExport.Pacs.LenelOpenAccess;
using Alrorix.EventExport.Pacs.Models;
using Alrorix.EventExport.Pacs.SQL;
using DetriosLib.PacsCmn.Configuration;
using Xunit;

namespace AlrorixEventExport.Tests
{
    [Collection("Program")]
    public class PacsTests
    {
        [Fact]
        public void AccessEventWithoutDirectionIsStoredAndReadBackUnsent()
        {
            // Clearing the table after connecting leaves only the inserted row, so Single fails if
            // it is lost; the event sets no Direction or sentTime, and it must come back through
            // the sentTime-is-null query with Direction still null.
            SqliteClient.Connect();
            SqliteClient.Execute("delete from AccessEvent", null);
            SqliteClient.Insert(new AlrorixAccessEvent { EventId = "e1", ArrivalTime = DateTime.UtcNow, CardholderId = "E-1", ReceivedTime = DateTime.UtcNow });

            var stored = SqliteClient.Get<AlrorixAccessEvent>("Select * from AccessEvent where sentTime is null").Single();

            Assert.Equal("E-1", stored.CardholderId);
            Assert.Null(stored.Direction);
        }

        [Fact]
        public void FirstStartWritesTheSettingsFileThenLoadsIt()
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServiceConfiguration.json");
            File.Delete(file);
            ServiceConfiguration running = ConfigManager.Configuration;
            ConfigManager.Configuration = new ServiceConfiguration { WebServicePort = 9123 };

            // With the file deleted, the first call is expected to write it and return false, the
            // second to find it and return true.
            Assert.False(ConfigManager.CreateIfNotExists());
            Assert.True(ConfigManager.CreateIfNotExists());
            // Clearing the configuration before Load makes the port 9123 checked below come from
            // the file, not from memory; the running configuration is then restored and saved
            // again.
            ConfigManager.Configuration = null;
            ConfigManager.Load();

            Assert.Equal(9123, ConfigManager.Configuration.WebServicePort);
            ConfigManager.Configuration = running;
            ConfigManager.Save();
        }

        [Fact]
        public void FactoryPicksTheClientOfThePacsType()
        {
            Assert.IsType<OpenAccessClient>(PacsFactory.GetClient(new PacsApiJsonConfig { PacsType = PacsType.OpenAccess }));
            Assert.IsType<CCureClient>(PacsFactory.GetClient(new PacsApiJsonConfig { PacsType = PacsType.CCure9000 }));
        }

        /// <summary>
        /// Internal so ServiceTests can inject the same C-CURE person; its BadgeId equals the 4711
        /// that the badge-field cases expect.
        /// </summary>
        internal const string Person = "\"PersonnelGuid\":\"7d1f0c2a-0000-4000-8000-000000000001\",\"DoorGuid\":\"7d1f0c2a-0000-4000-8000-0000000000d1\",\"BadgeId\":\"4711\"";
        /// <summary>
        /// OpenAccess fields shared by both OpenAccess swipes below; only cardholder_key differs
        /// between the dropped and the raised one.
        /// </summary>
        private const string Badge = "\"access_granted_entry_made\":true,\"event_type\":0,\"badge_key\":1,\"badge_id\":4711,\"controller_id\":1,\"device_id\":1";

        /// <summary>
        /// The badge field name differs by PACS type while the expected values match; E-1001 is in
        /// none of the injected events, so the client has to obtain it from the server.
        /// </summary>
        [Theory]
        [InlineData(PacsType.CCure9000, "EmployeeId", "E-1001")]
        [InlineData(PacsType.CCure9000, "Badge.BadgeId", "4711")]
        [InlineData(PacsType.OpenAccess, "EmployeeId", "E-1001")]
        [InlineData(PacsType.OpenAccess, "Badge.Id", "4711")]
        public void ClientRaisesOnlyGrantedSwipesOfKnownHoldersWithTheConfiguredCardholderId(PacsType type, string field, string expected)
        {
            var received = new ConcurrentQueue<AlrorixAccessEvent>();
            using (IPacsClient client = Connect(type, field, null))
            {
                // Events arrive while the test thread polls, so each element of e.Locations goes
                // into a concurrent queue.
                client.AccessEventReceived += (sender, e) => e.Locations.ForEach(received.Enqueue);
                client.StartAccessEventListener();
                // A denied swipe (C-CURE) and a swipe without a cardholder (OpenAccess) are dropped.
                Inject(type == PacsType.CCure9000
                    ? "{\"EventClass\":\"AccessEvent\",\"AccessGranted\":false," + Person + "}"
                    : "{\"EventClass\":\"OaHardwareEvent\",\"cardholder_key\":0," + Badge + "}");
                // The dropped event is posted first; had it been raised, the queue would hold two
                // and Assert.Single would fail.
                Inject(type == PacsType.CCure9000
                    ? "{\"EventClass\":\"AccessEvent\",\"AccessGranted\":true," + Person + "}"
                    : "{\"EventClass\":\"OaHardwareEvent\",\"cardholder_key\":1," + Badge + "}");

                Assert.True(ProgramFixture.WaitFor(() => received.Count > 0));
                Thread.Sleep(1000);
                Assert.Equal(expected, Assert.Single(received).CardholderId);
            }
        }

        [Fact]
        public void CCureClientSendingAllAccessEventsRaisesDeniedSwipesToo()
        {
            var received = new ConcurrentQueue<AlrorixAccessEvent>();
            using (IPacsClient client = Connect(PacsType.CCure9000, "EmployeeId", null))
            {
                // Set after Connect but before the listener starts; with it on, the denied swipe
                // that the theory expects dropped must be raised.
                client.Configuration.SendAllAccessEvents = true;
                client.AccessEventReceived += (sender, e) => e.Locations.ForEach(received.Enqueue);
                client.StartAccessEventListener();
                Inject("{\"EventClass\":\"AccessEvent\",\"AccessGranted\":false," + Person + "}");

                Assert.True(ProgramFixture.WaitFor(() => received.Count > 0));
                Assert.Equal("E-1001", Assert.Single(received).CardholderId);
            }
        }

        [Fact]
        public void CCureAccessListenerStoppedBeforeItConnectedRaisesEachSwipeOnceAfterARestart()
        {
            var received = new ConcurrentQueue<AlrorixAccessEvent>();
            using (IPacsClient client = Connect(PacsType.CCure9000, "EmployeeId", null))
            {
                client.AccessEventReceived += (sender, e) => e.Locations.ForEach(received.Enqueue);
                client.StartAccessEventListener();
                // Stopping before the first listener can have connected, then starting again, must
                // still deliver the swipe once; the sleep below gives a second copy time to show.
                client.StopAccessEventListener();
                client.StartAccessEventListener();
                Inject("{\"EventClass\":\"AccessEvent\",\"AccessGranted\":true," + Person + "}");

                Assert.True(ProgramFixture.WaitFor(() => received.Count > 0));
                Thread.Sleep(1000);
                Assert.Single(received);
            }
        }

        [Fact]
        public void CCureSwipeIsStillRaisedWhenTheCardholderLookupCannotReachTheServer()
        {
            var received = new ConcurrentQueue<AlrorixAccessEvent>();
            using (IPacsClient client = Connect(PacsType.CCure9000, "EmployeeId", null))
            {
                // Events still come from the events server; the API server, asked for the
                // holder of an unknown personnel GUID, is gone.
                client.Configuration.PacsConfig.EventsServer = ProgramFixture.ClientServer;
                // Nothing in the fixture listens on port 18099; the injected PersonnelGuid differs
                // from Person's, and the event is expected with that GUID itself as CardholderId.
                client.Configuration.PacsConfig.Server = "http://localhost:18099/";
                client.AccessEventReceived += (sender, e) => e.Locations.ForEach(received.Enqueue);
                client.StartAccessEventListener();
                Inject("{\"EventClass\":\"AccessEvent\",\"AccessGranted\":true,\"PersonnelGuid\":\"7d1f0c2a-0000-4000-8000-000000000009\",\"DoorGuid\":\"7d1f0c2a-0000-4000-8000-0000000000d1\"}");

                Assert.True(ProgramFixture.WaitFor(() => received.Count > 0));
                Assert.Equal("7d1f0c2a-0000-4000-8000-000000000009", Assert.Single(received).CardholderId);
            }
        }

        /// <summary>
        /// Filters are comma-separated patterns with * as wildcard, and case is expected to be
        /// ignored. For C-CURE, *Forced* matches Door Forced Open while Door open* matches neither
        /// text; for OpenAccess, door forced* matches Door Forced Open and *OPEN TOO LONG matches
        /// neither, so one event passes.
        /// </summary>
        [Theory]
        [InlineData(PacsType.CCure9000, "*Forced*,Door open*")]
        [InlineData(PacsType.OpenAccess, "door forced*,*OPEN TOO LONG")]
        public void ClientPassesOnlyHardwareEventsMatchingTheFilter(PacsType type, string filter)
        {
            var received = new ConcurrentQueue<AlrorixHardwareEvent>();
            using (IPacsClient client = Connect(type, "EmployeeId", filter))
            {
                client.HardwareEventReceived += (sender, e) => e.Events.ForEach(received.Enqueue);
                client.StartHardwareEventListener();
                foreach (string text in new[] { "Door Held Open", "Door Forced Open" })
                {
                    // The held-open text is posted first, so a filter letting it through yields
                    // two events and Assert.Single fails.
                    Inject(type == PacsType.CCure9000
                        ? $"{{\"EventClass\":\"StatusChangeEvent\",\"DeviceUId\":\"7d1f0c2a-0000-4000-8000-0000000000d1\",\"EventText\":\"{text}\"}}"
                        : $"{{\"EventClass\":\"OaHardwareEvent\",\"event_type\":9,\"controller_id\":1,\"device_id\":1,\"Description\":\"{text}\"}}");
                }

                Assert.True(ProgramFixture.WaitFor(() => received.Count > 0));
                Thread.Sleep(1000);
                Assert.Equal("Door Forced Open", Assert.Single(received).EventText);
            }
        }

        private static IPacsClient Connect(PacsType type, string cardholderIdField, string hardwareEventFilter)
        {
            // Fresh settings let each test change them freely; the factory sees only PacsConfig,
            // so the full settings are assigned afterwards, and ValidateConnection runs before any
            // listener starts.
            ServiceConfiguration settings = ProgramFixture.Settings(type, ProgramFixture.ClientServer);
            settings.CardholderIdField = cardholderIdField;
            settings.HardwareEventFilter = hardwareEventFilter;
            IPacsClient client = PacsFactory.GetClient(settings.PacsConfig);
            client.Configuration = settings;
            client.ValidateConnection();
            return client;
        }

        /// <summary>
        /// Posts to ClientServer, while the fixture's service is configured with ServiceServer.
        /// </summary>
        private static void Inject(string json) => ProgramFixture.Post(ProgramFixture.ClientServer, "events", json);
    }
}
