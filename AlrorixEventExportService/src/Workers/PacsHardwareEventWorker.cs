/*
 * Keeps the HardwareEvent table filled from the client shared through Service.PacsClient, so
 * StartWorker must run after that client exists. StartWorker attaches the event handler and starts
 * the listener with the stored subscription id. It then stores the id the listener returns and
 * backfills missed events, and only after that starts the cleanup loop on a thread-pool task. Live
 * events arrive through HardwareEventListener_EventReceived and are inserted on their own tasks.
 * StopWorker sets the stop flag, detaches the handler and stops the listener.
 */
using Alrorix.EventExport.Pacs.Models;
using Alrorix.EventExport.Pacs.SQL;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Alrorix.EventExport.Service.Workers
{
    /// <summary>
    /// Subscribes to hardware events and writes them to SQLite, backfilling missed events at start.
    /// Every 15 minutes it deletes rows older than a day.
    /// </summary>
    public class PacsHardwareEventWorker
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        bool _cancelled;

        public void StartWorker()
        {
            log.Info("Starting hardware event worker");
            _cancelled = false;

            InitHardwareEventListener();

            Task.Run(() => DoWork());
        }

        public void DoWork()
        {
            while (!_cancelled)
            {
                log.Debug("Delete hardware events that are more than 24 hours old");
                try
                {
                    // Removes rows whose arrivalTime is more than a day before the local time now;
                    // for example, a pass at 10:00 removes events that arrived before 10:00 the
                    // previous day.
                    int result = SqliteClient.Execute("delete from HardwareEvent where arrivalTime < @Date", new
                    {
                        Date = DateTime.Now.AddDays(-1)
                    });

                    log.Debug(string.Format("Deleted [{0}] records", result));
                }
                catch (Exception e)
                {
                    log.Error("Exception caught deleting old hardware events", e);
                }

                // The flag is checked only after this wait, so a stop can take up to 15 minutes to
                // end the loop.
                Task.Delay(TimeSpan.FromMinutes(15)).Wait();
            }
        }

        private void InitHardwareEventListener()
        {
            log.Debug("Initialize Hardware Event Listener");

            try
            {
                // Removing the handler before adding it keeps a restart from attaching it twice,
                // which would insert each event twice. The handler is attached before the listener
                // starts, so events raised right after the start are handled.
                Service.PacsClient.HardwareEventReceived -= HardwareEventListener_EventReceived;
                Service.PacsClient.HardwareEventReceived += HardwareEventListener_EventReceived;

                // A stored subscription id is handed to the client, and the id the listener
                // returns is saved in its place.
                AlrorixConfig result = SqliteClient.Get<AlrorixConfig>("Select * from AlrorixConfig where type = 'hardwareSubscription'", null).FirstOrDefault();
                // An empty stored id is not passed on, so in that case the listener starts without
                // one.
                if (result != null && !string.IsNullOrEmpty(result.config))
                {
                    Service.PacsClient.Configuration.HardwareEventSubscriptionId = result.config;
                }
                string subscriptionId = Service.PacsClient.StartHardwareEventListener();

                // One row of this type is kept: it is inserted the first time and overwritten
                // afterwards.
                if (result == null)
                {
                    SqliteClient.Insert(new AlrorixConfig() { type = "hardwareSubscription", config = subscriptionId, lastModifiedTime = DateTime.UtcNow });
                }
                else
                {
                    result.config = subscriptionId;
                    result.lastModifiedTime = DateTime.UtcNow;
                    SqliteClient.Update(result);
                }

                log.Debug("Hardware event subscription ID [" + subscriptionId + "]");

                // Runs only after the listener has started. An exception in any earlier step skips
                // the backfill, yet StartWorker still starts the cleanup loop.
                AddMissedHardwareEventsToDb();
            }
            catch (Exception e)
            {
                log.Error("Exception caught starting hardware event listener", e);
            }
        }

        private void AddMissedHardwareEventsToDb()
        {
            log.Info("Adding missed hardware events to the database");

            try
            {
                // Gives one row for each panel and device with its latest stored arrival time; for
                // example, events at 09:00 and 09:05 for the same pair give one row with 09:05. An
                // empty table gives an empty list.
                List<AlrorixMaxEventTime> eventTimes = SqliteClient.Get<AlrorixMaxEventTime>("Select panelId, deviceUid, MAX(arrivalTime) as maxEventTime from HardwareEvent group by panelId, deviceUid", null);
                List<AlrorixHardwareEvent> results = Service.PacsClient.GetHardwareEvents(eventTimes);

                // A null result is treated as no events. Each insert has its own try, so one
                // failing event does not stop the rest.
                foreach (var item in results ?? new List<AlrorixHardwareEvent>())
                {
                    try
                    {
                        // Duplicates are detected by event id.
                        if (!SqliteClient.Get<AlrorixHardwareEvent>("Select * from HardwareEvent where eventId = @eventId", new { eventId = item.EventId }).Any())
                        {
                            SqliteClient.Insert(item);
                        }
                    }
                    catch (Exception e)
                    {
                        log.Error("Exception caught adding hardware event to database", e);
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("Exception caught getting historic hardware events", e);
            }
        }

        private void HardwareEventListener_EventReceived(object Sender, AlrorixHardwareEventList hardwareEventArgs)
        {
            log.Debug("Hardware event received.  Write events to the database");

            // Inserting on a task returns control at once to the code that raised the event.
            // Events within one batch are inserted in order, but separate batches may interleave.
            Task.Run(() =>
            {
                foreach (var hardwareEvent in hardwareEventArgs.Events)
                {
                    try
                    {
                        int rows = SqliteClient.Insert(hardwareEvent);
                        log.Debug(string.Format("Hardware event [{0}] added with response [{1}]", hardwareEvent.EventId, rows));
                    }
                    catch (Exception e)
                    {
                        log.Error("Exception caught adding hardware event to the database", e);
                    }
                }
            });
        }

        public void StopWorker()
        {
            log.Error("Hardware event worker stopping...");

            // Set first, so the cleanup loop still ends after its current wait even when stopping
            // the listener fails.
            _cancelled = true;

            try
            {
                Service.PacsClient.HardwareEventReceived -= HardwareEventListener_EventReceived;
                Service.PacsClient?.StopHardwareEventListener();
            }
            catch (Exception e)
            {
                log.Error("Exception caught stopping worker", e);
            }
        }
    }
}
