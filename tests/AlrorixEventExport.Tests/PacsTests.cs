using System;
using System.IO;
using System.Linq;
using Alrorix.EventExport.Pacs;
using Alrorix.EventExport.Pacs.Ccure9000;
using Alrorix.EventExport.Pacs.Config;
using Alrorix.EventExport.Pacs.LenelOpenAccess;
using Alrorix.EventExport.Pacs.Models;
using Alrorix.EventExport.Pacs.SQL;
using DetriosLib.PacsCmn.Configuration;
using Xunit;

namespace AlrorixEventExport.Tests
{
    public class PacsTests
    {
        [Fact]
        public void AccessEventWithoutDirectionIsStoredAndReadBackUnsent()
        {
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
            ConfigManager.Configuration = new ServiceConfiguration { WebServicePort = 9123 };

            Assert.False(ConfigManager.CreateIfNotExists());
            Assert.True(ConfigManager.CreateIfNotExists());
            ConfigManager.Configuration = null;
            ConfigManager.Load();

            Assert.Equal(9123, ConfigManager.Configuration.WebServicePort);
        }

        [Fact]
        public void FactoryPicksTheClientOfThePacsType()
        {
            Assert.IsType<OpenAccessClient>(PacsFactory.GetClient(new PacsApiJsonConfig { PacsType = PacsType.OpenAccess }));
            Assert.IsType<CCureClient>(PacsFactory.GetClient(new PacsApiJsonConfig { PacsType = PacsType.CCure9000 }));
        }
    }
}
