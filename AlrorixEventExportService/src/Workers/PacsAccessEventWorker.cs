/*
 * Keeps the local AccessEvent table filled from the PACS access-event feed. On start it subscribes
 * a handler to Service.PacsClient, starts or reuses a listener subscription whose id is kept in
 * the AlrorixConfig table, and backfills events newer than the latest stored time per panel and
 * device. Live events are then written by the handler on background tasks, with a duplicate check
 * that depends on the client type. A separate loop deletes events older than one day every fifteen
 * minutes, until StopWorker sets the cancel flag.
 */
using Alrorix.EventExport.Pacs.EventListeners;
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
    public class PacsAccessEventWorker
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Set by StopWorker and read at the top of each cleanup pass in DoWork.
        /// </summary>
        bool _cancelled;

        public async void StartWorker()
        {
            log.Info("Starting worker");

            // StartWorker has no await, so subscription and backfill finish before it returns. Only
            // the cleanup loop moves to another thread.
            InitAccessEventListener();

            // Not awaited, so the cleanup loop keeps running after StartWorker returns, until
            // _cancelled is set.
            Task.Run(() => {

                DoWork();
            });
        }

        /// <summary>
        /// Each pass deletes rows whose arrivalTime is more than a day before the current local
        /// time; for example, at 12:00 it removes events before 12:00 of the previous day. The
        /// blocking wait means a stop takes effect only after the current 15-minute delay ends.
        /// </summary>
        public void DoWork()
        {
            while (!_cancelled)
            {
                log.Debug("Delete events that are more than 24 hours old");
                try
                {
                    int result = SqliteClient.Execute("delete from AccessEvent where arrivalTime < @Date", new
                    {
                        Date = DateTime.Now.AddDays(-1)
                    });

                    log.Debug(string.Format("Deleted [{0}] records", result));
                }
                catch (Exception e)
                {
                    log.Error("Exception caught deleting old access events", e);
                }

                Task.Delay(TimeSpan.FromMinutes(15)).Wait();
            }
        }

        private void InitAccessEventListener()
        {
            log.Debug("Initialize Access Event Listener");

            //Start subscription
            try
            {
                // Removing the handler before adding it means a repeated start leaves exactly one
                // subscription on the client.
                Service.PacsClient.AccessEventReceived -= AccessEventListener_EventReceived;
                Service.PacsClient.AccessEventReceived += AccessEventListener_EventReceived;

                //The old access subscription is not removed from the Pacs so it's ok to use an existing subscription id.
                AlrorixConfig result = SqliteClient.Get<AlrorixConfig>("Select * from AlrorixConfig where type = 'accessSubscription'", null).FirstOrDefault();
                string subscriptionId;
                // With no stored row, or an empty id, a new subscription is started and its id is
                // inserted. Otherwise the stored id is passed to the client, and the id the client
                // returns is written back.
                if (result == null || string.IsNullOrEmpty(result.config))
                {
                    log.Info("No existing access subscription");
                    subscriptionId = Service.PacsClient.StartAccessEventListener();

                    SqliteClient.Insert(new AlrorixConfig() { type = "accessSubscription", config = subscriptionId, lastModifiedTime = DateTime.UtcNow });
                }
                else
                {
                    Service.PacsClient.Configuration.AccessEventSubscriptionId = result.config;
                    subscriptionId = Service.PacsClient.StartAccessEventListener();

                    //Update access subscription
                    result.config = subscriptionId;
                    result.lastModifiedTime = DateTime.UtcNow;
                    SqliteClient.Update(result);
                }

                log.Debug("Access event subscription ID [" + subscriptionId + "]");

                // InitPacsClient's loop tests this flag, and CheckStatus clears it to force a
                // rebuild.
                Service.PacsClient.IsAccessEventListenerOnline = true;

                //Check the database for latest date per controller and pull all events after that date
                AddMissedAccessEventsToDb();
            }
            catch (Exception e)
            {
                // On failure the flag above stays as it was, and StartWorker still starts the
                // cleanup loop.
                log.Error("Exception caught starting access event listener", e);
            }
        }

        private void AddMissedAccessEventsToDb()
        {
            log.Info("Adding missed events to the database");

            try
            {
                // Returns one row per panel and device pair with its latest stored arrival time,
                // and the client fetches the events after those times.
                List<AlrorixMaxEventTime> eventTimes = SqliteClient.Get<AlrorixMaxEventTime>("Select panelId, deviceUid, MAX(arrivalTime) as maxEventTime from accessEvent group by panelId, deviceUid", null);
                List<AlrorixAccessEvent> results = Service.PacsClient.GetAccessEvents(eventTimes);

                if (results == null || !results.Any())
                {
                    log.Debug("No missed access events");

                    return;
                }

                log.Warn(string.Format("Events to add to the database [{0}]", results.Count));

                foreach (var item in results)
                {
                    try
                    {
                        // Events without a cardholder id are never stored, both here and in the
                        // live handler.
                        if (string.IsNullOrEmpty(item.CardholderId))
                        {
                            log.Error("Cardholder id isn't defined.  Skip");
                            continue;
                        }

                        // A stored event with the same cardholder id and arrival time counts as a
                        // duplicate.
                        List<AlrorixAccessEvent> existingEvents = SqliteClient.Get<AlrorixAccessEvent>("Select * from AccessEvent where cardholderid = @cardholderId and arrivaltime = @eventTime", new
                        {
                            cardholderId = item.CardholderId,
                            eventTime = item.ArrivalTime
                        });
                        if (existingEvents == null || !existingEvents.Any())
                        {
                            SqliteClient.Insert(item);
                        }
                        else
                        {
                            log.Debug("Event already exists");
                        }
                    }
                    catch (Exception e)
                    {
                        // The catch is per event, so one failed insert does not stop the rest of
                        // the backfill.
                        log.Error("Exception caught adding event to database", e);
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("Exception caught getting historic access events", e);
            }
        }

        /// <summary>
        /// Invoked by the PACS client for each batch. The work is moved to a thread-pool task, so
        /// the listener returns at once, and each event in the batch is checked and inserted in
        /// turn.
        /// </summary>
        private void AccessEventListener_EventReceived(object Sender, AlrorixAccessEventList accessEventArgs)
        {
            log.Debug("Access event received.  Write events to the database");

            Task.Run(() =>
            {
                try
                {
                    foreach (var accessEvent in accessEventArgs.Locations)
                    {
                        // An event already stored, for example by the backfill, is not stored again.
                        List<AlrorixAccessEvent> dbAccessEvents = null;
                        // The duplicate key depends on the exact client type: cardholder id plus
                        // arrival time for C•CURE, and event id for OpenAccess. Any other type
                        // leaves dbAccessEvents null, so no duplicate check is made.
                        if (Service.PacsClient.GetType() == typeof(Pacs.Ccure9000.CCureClient))
                        {
                            dbAccessEvents = SqliteClient.Get<AlrorixAccessEvent>("Select * from AccessEvent where cardholderid = @cardholderId and arrivaltime = @eventTime", new
                            {
                                cardholderId = accessEvent.CardholderId,
                                eventTime = accessEvent.ArrivalTime
                            });
                        }
                        else if (Service.PacsClient.GetType() == typeof(Pacs.LenelOpenAccess.OpenAccessClient))
                        {
                            dbAccessEvents = SqliteClient.Get<AlrorixAccessEvent>("Select * from AccessEvent where eventid = @eventId", new
                            {
                                eventId = accessEvent.EventId
                            });
                        }
                        if (dbAccessEvents != null && dbAccessEvents.Any())
                        {
                            log.Debug("Event already exists");
                            continue;
                        }

                        log.Debug(string.Format("Adding event id [{0}]", accessEvent.ID));

                        if (string.IsNullOrEmpty(accessEvent.CardholderId))
                        {
                            log.Error("Cardholder id isn't defined.  Don't send");
                            continue;
                        }

                        long rows = 0;
                        int retry = 0;
                        // Retries only when Insert throws. For example, three exceptions in a row
                        // bring retry to 3 and the event is dropped. A call that returns 0 rows
                        // without throwing still reaches the break, so it is not retried.
                        while (rows == 0 && retry < 3)
                        {
                            try
                            {
                                rows = SqliteClient.Insert(accessEvent);
                                log.Debug(string.Format("Access event [{0}] added with response [{1}]", accessEvent.EventId, rows));

                                break;
                            }
                            catch (Exception e)
                            {
                                log.Error("Exception caught adding event to the database", e);
                                retry++;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    log.Error("Exception caught access event to SqLite db", e);
                }
            });
        }

        /// <summary>
        /// Sets the cancel flag, detaches the handler from the current client and stops its access
        /// listener. The cleanup loop ends after its current wait.
        /// </summary>
        public void StopWorker()
        {
            log.Error("Access event worker stopping...");

            _cancelled = true;

            try
            {
                Service.PacsClient.AccessEventReceived -= AccessEventListener_EventReceived;
                Service.PacsClient?.StopAccessEventListener();
            }
            catch (Exception e)
            {
                log.Error("Exception caught stopping worker", e);
            }
        }
    }
}
