/*
 * Runs a background loop that refreshes the readers, and the cardholders when that setting is on,
 * through the shared Service.PacsClient. StartWorker clears the stop flag and starts the loop on a
 * thread-pool task. StopWorker sets the flag, which the loop sees only after its current wait.
 */
using Alrorix.EventExport.Pacs.Config;
using Alrorix.EventExport.Pacs.Models;
using Alrorix.EventExport.Pacs.SQL;
using log4net;
using System;
using System.Reflection;
using System.Threading.Tasks;

namespace Alrorix.EventExport.Service.Workers
{
    /// <summary>
    /// Every QueryInterval minutes, stores new and changed readers in the Reader table and, when
    /// cardholder caching is on, refreshes the cardholder cache.
    /// </summary>
    public class CacheWorker
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        bool _cancelled;

        public void StartWorker()
        {
            log.Info("Starting cache worker");
            _cancelled = false;

            Task.Run(() => DoWork());
        }

        public void DoWork()
        {
            while (!_cancelled)
            {
                // Readers are refreshed on every pass. UpdateReaders logs its own errors, so the
                // loop keeps running.
                UpdateReaders();

                // Read on each pass, so a change to this setting takes effect on the next pass.
                if (ConfigManager.Configuration.CacheCardholders)
                {
                    try
                    {
                        Service.PacsClient.CacheCardholders();
                    }
                    catch (Exception e)
                    {
                        log.Error("Exception caught caching cardholders", e);
                    }
                }

                // The wait starts when a pass ends. With the default of 10, passes start 10
                // minutes plus the length of the previous pass apart, and the interval is reread
                // each time.
                Task.Delay(TimeSpan.FromMinutes(ConfigManager.Configuration.QueryInterval)).Wait();
            }
        }

        /// <summary>
        /// A changed reader is written with no sent time, so api/reader returns it again.
        /// </summary>
        private void UpdateReaders()
        {
            try
            {
                foreach (AlrorixReader reader in Service.PacsClient.GetReaders())
                {
                    // Readers that Exists reports are skipped. For the others the update by
                    // deviceUid runs first, and the reader is inserted as new only when that
                    // update changed no row.
                    if (!SqliteClient.Exists(reader) && SqliteClient.Update(reader) == 0)
                    {
                        SqliteClient.Insert(reader);
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("Exception caught updating readers", e);
            }
        }

        public void StopWorker()
        {
            log.Error("Cache worker stopping...");
            _cancelled = true;
        }
    }
}
