/*
 * Connects to CCure and turns its access and hardware events into Alrorix event models, either by
 * polling history over a bounded time window or through two live listeners. Live access events go
 * from the listener callback into a concurrent queue. A background loop drains that queue in
 * parallel batches, resolves a cardholder id for each event and raises AccessEventReceived. Live
 * hardware events are matched against a wildcard filter list and raised at once. All three access
 * paths share one GUID-to-cardholder-id dictionary, which InitCache fills after ValidateConnection
 * connects, and Reconnect rebuilds the connection and the access listener under a one-permit
 * semaphore.
 */
using DetriosLib.CCure;
using DetriosLib.CCure.Security;
using DetriosLib.LnlOpenAccess;
using DetriosLib.PacsCmn;
using DetriosLib.PacsCmn.Configuration;
using Alrorix.EventExport.Pacs.Config;
using Alrorix.EventExport.Pacs.Interfaces;
using Alrorix.EventExport.Pacs.Models;
using Flurl.Http;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Odbc;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Alrorix.EventExport.Pacs.Ccure9000
{
    public class CCureClient : CCureContext, IPacsClient, IDisposable
    {
        private CCureApiMonitor _apiMonitor;
        /// <summary>
        /// Static, so every instance shares it; each successful GetReaders call replaces it with a
        /// fresh list.
        /// </summary>
        public static List<Door> Doors;
        public static List<Controller> Controllers;
        /// <summary>
        /// Created once and then reused across restarts, so its handlers are subscribed only once;
        /// StopAccessEventListener disposes it and sets it to null, so the next start builds a new
        /// listener.
        /// </summary>
        private CCureHardwareEventQuery<AccessEvent> _accessEventListener;
        private const string ACCESS_EVENT_FILTER = "";
        /// <summary>
        /// Unlike the access listener, this one is disposed and rebuilt on every
        /// StartHardwareEventListener call.
        /// </summary>
        private CCureHardwareEventQuery<StatusChangeEvent> _hardwareEventListener;
        private const string HARDWARE_EVENT_FILTER = "";
        /// <summary>
        /// One permit, so only one Reconnect sequence runs at a time; a caller that cannot get the
        /// permit within two minutes skips the reconnect.
        /// </summary>
        private SemaphoreSlim _processingLock = new SemaphoreSlim(1,1);
        /// <summary>
        /// Written by the listener callback and read by ProcessAccessEventQueue, which keeps slow
        /// cardholder lookups and HTTP calls off the listener's thread.
        /// </summary>
        private ConcurrentQueue<AccessEvent> _accessEventQueue = new ConcurrentQueue<AccessEvent>();
        /// <summary>
        /// Belongs to the drain loop that is running now; it is replaced on each listener start and
        /// cancelled on stop.
        /// </summary>
        private CancellationTokenSource _accessEventQueueCancel;
        /// <summary>
        /// Maps a personnel GUID to a cardholder id. Because every write uses TryAdd, the first
        /// value stored for a GUID stays, even when that value is null or empty.
        /// </summary>
        private ConcurrentDictionary<string, string> _guidToChidMapping = new ConcurrentDictionary<string, string>();

        public ServiceConfiguration Configuration { get; set; }

        public string Name => "Ccure9000";

        /// <summary>
        /// Rebuilt from the comma-separated configuration setting on each hardware listener start;
        /// entries are patterns in which '*' marks the wildcard ends.
        /// </summary>
        public List<string> HardwareEventFilter { get; set; }

        public event EventListeners.AccessEventHandler AccessEventReceived;
        public event EventListeners.HardwareEventHandler HardwareEventReceived;
        public bool IsApiOnline { get; set; }
        public bool IsAccessEventListenerOnline { get; set; }
        /// <summary>
        /// Set from local time (DateTime.Now), whereas the event windows are computed in UTC.
        /// </summary>
        public DateTime LastAccessEventTime { get; set; }
        public bool IsHardwareEventListenerOnline { get; set; }

        /// <summary>
        /// For any ClientId other than the exact string "2.7", ApplicationID is overwritten with
        /// the configured ApiKey, or with a fixed literal when ApiKey is null or empty.
        /// </summary>
        public CCureClient(PacsApiJsonConfig config) : base(config)
        {           
            if (config.ClientId != "2.7")
            {
                ApplicationID = string.IsNullOrEmpty(config.ApiKey) ? "YOUR_CCURE_APPLICATION_ID" : config.ApiKey;
            }
        }

        /// <summary>
        /// Pages through all Personnel records, 100 per request, loading only GUID and the optional
        /// cardholder-id field. Example: with 250 people, page 0 and page 1 return 100 each and
        /// page 2 returns 50, which is fewer than 100, so the loop stops with 250 processed. A
        /// failure on one person is logged and that person is skipped. A failure on a page ends the
        /// whole run and keeps whatever was mapped up to that point.
        /// </summary>
        private async Task InitCache()
        {
            AccessControlContext.log.Info("Initializing cache for CCure client");
            try
            {
                // ValidateConnection calls this on every reconnect; more than ten existing entries
                // are taken as a filled cache, so the full paging run is not repeated.
                if (_guidToChidMapping.Count > 10)
                {
                    AccessControlContext.log.Debug("Cache already initialized, skipping caching");
                    return;
                }

                // Create base query options
                CCureQueryOptions ccureQO = new CCureQueryOptions
                {
                    FieldsToLoad = new List<string> { "GUID" }
                };

                // Add cardholder ID field if configured
                if (!string.IsNullOrEmpty(ConfigManager.Configuration.CardholderIdField))
                {
                    // The field name comes from ConfigManager.Configuration rather than from this
                    // client's Configuration property.
                    ccureQO.FieldsToLoad.Add(ConfigManager.Configuration.CardholderIdField);
                }

                int currentPage = 0;
                bool hasMoreRecords = true;
                int totalProcessed = 0;

                AccessControlContext.log.Info("Starting paged retrieval of personnel records with page size 100");

                while (hasMoreRecords)
                {
                    // Set paging parameters
                    ccureQO.PageNumber = currentPage;
                    ccureQO.PageSize = 100;

                    AccessControlContext.log.Debug($"Requesting page {currentPage} of personnel records");
                    // PageNumber starts at zero and is only advanced after a full page.
                    List<Personnel> personnelList = await GetInstancesAsync<Personnel>(ccureQO);

                    // Covers a total that is an exact multiple of 100. For example, with 200
                    // people, page 2 comes back empty and ends the loop here.
                    if (personnelList == null || !personnelList.Any())
                    {
                        hasMoreRecords = false;
                        AccessControlContext.log.Debug($"No more records found after processing {totalProcessed} records");
                        break;
                    }

                    int recordsInPage = personnelList.Count();
                    totalProcessed += recordsInPage;

                    AccessControlContext.log.Debug($"Retrieved {recordsInPage} records on page {currentPage}, total processed: {totalProcessed}");

                    // Process personnel records
                    foreach (var person in personnelList)
                    {
                        try
                        {
                            // Handle cardholder ID mapping
                            if (!string.IsNullOrEmpty(ConfigManager.Configuration.CardholderIdField))
                            {
                                // When this value is empty, no entry is added, and that person is
                                // resolved later by a per-event query instead.
                                string cardholderId = person.GetPropertyValue<string>(ConfigManager.Configuration.CardholderIdField);

                                if (!string.IsNullOrEmpty(cardholderId))
                                {
                                    // Entries that are already present keep their value.
                                    if (!_guidToChidMapping.ContainsKey(person.GUID))
                                    {
                                        _guidToChidMapping.TryAdd(person.GUID, cardholderId);
                                    }
                                }
                            }
                            else
                            {
                                // If no cardholder ID field defined, map GUID to itself
                                if (!_guidToChidMapping.ContainsKey(person.GUID))
                                {
                                    // Identity mapping, so that lookups made during live
                                    // processing yield the GUID itself as the cardholder id.
                                    _guidToChidMapping.TryAdd(person.GUID, person.GUID);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            AccessControlContext.log.Error("Exception caught getting cardholder id information from cardholder", ex);
                        }
                    }

                    // Check if we've reached the last page
                    if (recordsInPage < ccureQO.PageSize)
                    {
                        hasMoreRecords = false;
                        AccessControlContext.log.Debug($"Reached end of results with {recordsInPage} records on final page");
                    }
                    else
                    {
                        // Move to next page
                        currentPage++;
                    }
                }

                AccessControlContext.log.Info($"Completed caching {totalProcessed} personnel records with {_guidToChidMapping.Count} valid mappings");
            }
            catch (Exception ex)
            {
                AccessControlContext.log.Error("Exception caught caching cardholder information from CCure", ex);
            }
        }

        /// <summary>
        /// Builds a query window that starts at the latest given max event time, or else at
        /// startDate, and is never earlier than three hours before now (UTC). Example: a max time
        /// five hours ago becomes three hours ago, while one hour ago is used as is. Only granted
        /// events are converted. A query failure returns an empty list rather than an exception.
        /// </summary>
        public List<AlrorixAccessEvent> GetAccessEvents(List<AlrorixMaxEventTime> accessEvents = null, DateTime? startDate = null)
        {
            // Ensure currentMaxEventTime is not too far in the past which would cause events to be pulled but not returned.
            if (accessEvents != null && accessEvents.Any())
            {
                // When max times are given, they override any startDate argument.
                startDate = accessEvents.Max(d => d.maxEventTime);
            }

            // Just return max 3 hours of events
            if (startDate == null || startDate < DateTime.UtcNow.AddHours(-3))
            {
                AccessControlContext.log.Debug("Limit historic events to the previous 3 hours.");
                startDate = DateTime.UtcNow.AddHours(-3);
            }

            AccessControlContext.log.Debug($"Getting historic access events since {startDate}");

            List<HistoricAccessEvent> accessEventList = null;
            try
            {
                // The end bound lies a day past the current time, so the window is in effect
                // open-ended at the recent end.
                accessEventList = GetHistoricAccessEvents(startDate.Value, DateTime.UtcNow.AddDays(1), "").ToList();
            }
            catch (Exception ex)
            {
                AccessControlContext.log.Error("Exception caught getting the historic access events", ex);
            }
            if (accessEventList == null || !accessEventList.Any())
            {
                AccessControlContext.log.Debug("No historic access events found");
                return [];
            }
            else
            {
                AccessControlContext.log.Debug($"CCURE returned {accessEventList.Count} events.");
                // Refreshed only when the query returns at least one event.
                LastAccessEventTime = DateTime.Now;

                List<AlrorixAccessEvent> alrorixAccessEvents = new();
                // The history path always keeps only AccessGranted events; SendAllAccessEvents is
                // not consulted here.
                foreach (HistoricAccessEvent accessEvent in accessEventList.Where(e => e.AccessGranted))
                {

                    string chid = string.Empty;

                    // Handle cardholder ID and personnel guid,  exclude Badge.BadgeId which does not require cache
                    if (!string.IsNullOrEmpty(Configuration.CardholderIdField) && !Configuration.CardholderIdField.StartsWith("Badge", StringComparison.InvariantCultureIgnoreCase))
                    {
                        try
                        {
                            chid = _guidToChidMapping.ContainsKey(accessEvent.PersonnelGuid) ? _guidToChidMapping[accessEvent.PersonnelGuid] : string.Empty;


                            if (string.IsNullOrEmpty(chid))
                            {
                                AccessControlContext.log.Debug("Cardholder id not found in mapping.  Get the cardholder from CCure");

                                // The query loads only the mapped field and GUID, and
                                // FirstOrDefault gives null when no person matches.
                                Expression<Func<Personnel, bool>> guidFilter = (p => p.GUID == accessEvent.PersonnelGuid);
                                CCureQueryOptions qo = new CCureQueryOptions();
                                qo.FieldsToLoad = new List<string> { Configuration.CardholderIdField, "GUID" };
                                var personnel = ExecuteQuery(guidFilter, qo).FirstOrDefault();
                                chid = personnel?.GetPropertyValue<object>(Configuration.CardholderIdField) as string;
                                // The result is stored even when it is null. A later miss finds
                                // the key present but its value empty, so it queries again without
                                // being able to replace the entry.
                                _guidToChidMapping.TryAdd(accessEvent.PersonnelGuid, chid);
                            }
                        }
                        catch (Exception ex)
                        {
                            AccessControlContext.log.Error("Exception caught getting cardholder id information from cardholder", ex);
                        }
                    }
                    // For a field such as "Badge.BadgeId", the part after the first dot
                    // ("BadgeId") is read from the event's badge. A value with no dot throws
                    // inside the try, is logged, and leaves chid empty.
                    if (!string.IsNullOrEmpty(Configuration.CardholderIdField) && Configuration.CardholderIdField.StartsWith("Badge", StringComparison.InvariantCultureIgnoreCase))
                    {
                        try
                        {
                            chid = accessEvent.GetBadge()?.GetPropertyValue<object>(Configuration.CardholderIdField.Split('.')[1]) as string;
                        }
                        catch (Exception ex)
                        {
                            AccessControlContext.log.Error("Exception caught getting cardholder id information from badge", ex);
                        }
                    }

                    // The event is added even when chid is null or empty.
                    alrorixAccessEvents.Add(accessEvent.GetAlrorixAccessEvent(chid));
                }

                AccessControlContext.log.Debug($"Returning {alrorixAccessEvents.Count()} AlrorixAccessEvents since {startDate}");
                return alrorixAccessEvents;
            }
        }

        /// <summary>
        /// Same window rule as GetAccessEvents, except that with no max times and no startDate the
        /// start defaults to one day ago, which the clamp below then cuts to three hours. The live
        /// HardwareEventFilter is not applied to these historic events.
        /// </summary>
        public List<AlrorixHardwareEvent> GetHardwareEvents(List<AlrorixMaxEventTime> hardwareEvents = null, DateTime? startDate = null)
        {

            // Ensure currentMaxEventTime is not too far in the past which would cause events to be pulled but not returned.
            if (hardwareEvents != null && hardwareEvents.Any())
            {
                startDate = hardwareEvents.Max(d => d.maxEventTime);
            }
            else
            {
                if (startDate == null)
                {
                    startDate = DateTime.UtcNow.AddDays(-1);
                }
            }

            // Return max 3 hours of events
            if (startDate < DateTime.UtcNow.AddHours(-3))
            {
                startDate = DateTime.UtcNow.AddHours(-3);
            }

            AccessControlContext.log.Debug($"Getting historic hardware events since {startDate}");

            List<JournalEvent> journalEvents = null;
            try
            {
                // A query failure leaves the list null, and the method then returns an empty list.
                journalEvents = GetHistoricEvents(startDate.Value, DateTime.UtcNow.AddDays(1)).ToList();
            }
            catch (Exception ex)
            {
                AccessControlContext.log.Error("Exception caught getting historic hardware events", ex);
            }
            if (journalEvents == null || !journalEvents.Any())
            {
                AccessControlContext.log.Debug("No historic hardware events found");
                return [];
            }
            var hardwareEventsList = journalEvents.GetAlrorixHardwareEventList();
            AccessControlContext.log.Debug($"Returning {hardwareEventsList.Count()} AlrorixHardwareEvents since {startDate}");
            return hardwareEventsList;

        }
        /// <summary>
        /// Sets IsApiOnline from the outcome of fetching Doors, so a failure here makes the next
        /// ValidateConnection reconnect and refill the cache.
        /// </summary>
        public List<AlrorixReader> GetReaders()
        {
            AccessControlContext.log.Debug("Get CCure Doors");

            try
            {
                IsApiOnline = true;
                // Replaces the shared static Doors list only after the fetch succeeds.
                Doors = GetInstances<Door>().ToList();
            }
            catch (Exception ex)
            {
                AccessControlContext.log.Error("Exception caught getting doors from CCure.", ex);
                IsApiOnline = false;
                return [];
            }

            return Doors.GetAlrorixReaderList();
        }

        public void CacheCardholders()
        {
            AccessControlContext.log.Error("Not Implemented");
        }

        /// <summary>
        /// Each stop method catches and logs its own failures, and base.Dispose sits outside the
        /// try, so the base context is disposed even if stopping fails.
        /// </summary>
        public void Dispose()
        {
            try
            {
                StopAccessEventListener();
                StopHardwareEventListener();
                IsApiOnline = false;
            }
            catch (Exception ex)
            {
                AccessControlContext.log.Error("Exception caught ", ex);
            }
            base.Dispose();
        }

        /// <summary>
        /// Reuses the existing listener when there is one: it is stopped and started again, so its
        /// handlers are not subscribed a second time. A new drain loop is then started. Exceptions
        /// are logged and rethrown, unlike in StartHardwareEventListener, which swallows them.
        /// </summary>
        public string StartAccessEventListener()
        {
            AccessControlContext.log.Debug("Starting access event listener");
            try
            {

                if (_accessEventListener == null)
                {
                    _accessEventListener = new CCureHardwareEventQuery<AccessEvent>(this, ACCESS_EVENT_FILTER);
                    _accessEventListener.AutoReconnectEnabled = Configuration.AutoReconnectEnabled;
                    // The prefix tells the access listener apart from the hardware listener in the
                    // logs.
                    _accessEventListener.ListenerName = $"AccessEvents:{_accessEventListener.ListenerName}";

                    _accessEventListener.HardwareEventReceived += _accessEventListener_HardwareEventReceived;
                    _accessEventListener.OnConnectionEstablished += _accessEventListener_OnConnectionEstablished;
                    _accessEventListener.ConnectionLost += _accessEventListener_ConnectionLost;
                    _accessEventListener.OnErrorReceived += _accessEventListener_OnErrorReceived;
                }
                else
                {
                    // Stopping before StartListen keeps a reused listener from listening twice.
                    _accessEventListener?.StopListen();
                }
                _accessEventListener.StartListen();
                
                // One drain loop per listener start. A previous loop is cancelled first, and
                // StopAccessEventListener cancels the current one.
                _accessEventQueueCancel?.Cancel();
                _accessEventQueueCancel = new CancellationTokenSource();
                CancellationToken token = _accessEventQueueCancel.Token;
                // Fire-and-forget; the loop catches its own exceptions, so this task does not
                // fault when a batch fails.
                _ = Task.Run(() => ProcessAccessEventQueue(token));
                return "CCure";
            }
            catch (Exception ex)
            {
                AccessControlContext.log.Error("Exception caught starting access event listener", ex);
                throw;
            }
        }

        /// <summary>
        /// This handler and the two below only flip IsAccessEventListenerOnline; a received event
        /// also sets the flag back to true.
        /// </summary>
        private void _accessEventListener_OnErrorReceived(Exception ex)
        {
            AccessControlContext.log.Error("Hardware event listener has an exception", ex.GetBaseException());
            IsAccessEventListenerOnline = false;
        }

        private void _accessEventListener_ConnectionLost(object args)
        {
            AccessControlContext.log.Error("Hardware event listener is lost connection");
            IsAccessEventListenerOnline = false;
        }

        private void _accessEventListener_OnConnectionEstablished(object args)
        {
            AccessControlContext.log.Info("Access event listener is online");
            IsAccessEventListenerOnline = true;
        }

        /// <summary>
        /// Runs on the listener's callback thread and only filters and enqueues, so that slow
        /// cardholder lookups do not hold up delivery of further events.
        /// </summary>
        private void _accessEventListener_HardwareEventReceived(AccessEvent accessEvent)
        {
            // Received an hardware event, set the flag so we know the hardware event listener is still on.
            IsAccessEventListenerOnline = true;

            // Uses null-conditional access because the null check only comes on the next line.
            AccessControlContext.log.Debug($"Event [{accessEvent?.EventUId}] [{accessEvent?.Description}] received");
            if (accessEvent == null)
            {
                AccessControlContext.log.Debug("Access event received but is null.  Don't process");
                return;
            }
            AccessControlContext.log.Debug($"Access event received [{accessEvent.BadgeId}] [{accessEvent.Description}] [{accessEvent.DoorGuid}]");
            // With SendAllAccessEvents on, every event is queued. With it off, only granted
            // events are queued.
            if (!Configuration.SendAllAccessEvents)
            {
                if (!accessEvent.AccessGranted)
                {
                    AccessControlContext.log.Debug("Event isn't an access granted event.  Don't raise event");
                    return;
                }
            }
            try
            {
                // The event waits here until the drain loop's next pass, at most about 100 ms when
                // the loop is idle.
                _accessEventQueue.Enqueue(accessEvent);
                return;

            }
            catch (Exception ex)
            {
                AccessControlContext.log.Error("Exception caught adding access event to queue", ex);
            }
        }

        /// <summary>
        /// Runs until the token is cancelled. It takes a snapshot of the queue, processes it in
        /// parallel, and polls every 100 ms when idle.
        /// </summary>
        private async Task ProcessAccessEventQueue(CancellationToken token)
        {
            // Cancellation is checked once per pass, so a cancelled loop finishes its current
            // batch or delay before it exits.
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Drain the queue synchronously into a list
                    var eventsToProcess = new List<AccessEvent>();
                    // Takes a snapshot: events that arrive while this batch is being processed are
                    // left for the next pass.
                    while (_accessEventQueue.TryDequeue(out var accessEvent))
                    {
                        eventsToProcess.Add(accessEvent);
                    }

                    if (eventsToProcess.Count > 0)
                    {
                        // Blocks this loop until the whole batch is done. Events within a batch
                        // run in no fixed order, and several may raise AccessEventReceived at the
                        // same time. A configured value of -1 removes the parallelism limit.
                        Parallel.ForEach(eventsToProcess, new ParallelOptions
                        {
                            MaxDegreeOfParallelism = Configuration.EventQueueDegreesOfParallelism
                        }, accessEvent =>
                        {
                            ProcessAccessEvent(accessEvent);
                        });
                    }
                    else
                    {
                        // This delay does not take the token, so a stop is noticed up to 100 ms
                        // late.
                        await Task.Delay(100);
                    }
                }
                catch (Exception ex)
                {
                    AccessControlContext.log.Error("Exception caught processing access event queue in parallel, waiting 5 seconds", ex);
                    // ProcessAccessEvent catches its own exceptions, so errors that reach this
                    // point come from Parallel.ForEach itself, for example invalid options.
                    await Task.Delay(5000);
                }
            }
        }

        /// <summary>
        /// Resolves a cardholder id and raises AccessEventReceived with a one-event list. For a
        /// non-Badge field, it tries the Personnel object in the notification, then the GUID cache,
        /// then a query by GUID, and finally the GUID itself when no field is configured in
        /// ConfigManager. For a Badge field, it reads the badge. With no field configured, chid
        /// stays empty and the event is still raised. The event is dropped when the id comes out
        /// empty, when the badge value is null, or when DeviceUid is null.
        /// </summary>
        private void ProcessAccessEvent(AccessEvent accessEvent)
        {
            try
            {
                try
                {
                    LastAccessEventTime = DateTime.Now;
                }
                catch (Exception ex)
                {
                    AccessControlContext.log.Error("Exception caught setting last event time", ex);
                }

                string chid = string.Empty;

                if (!string.IsNullOrEmpty(Configuration.CardholderIdField) && !Configuration.CardholderIdField.StartsWith("Badge", StringComparison.InvariantCultureIgnoreCase))
                {
                    try
                    {
                        // The Personnel message object is matched by the full type-name string.
                        var person = accessEvent.Notification.MessageObjects.FirstOrDefault(m => m.ClassType == "SoftwareHouse.NextGen.Common.SecurityObjects.Personnel");

                        if (person != null)
                        {
                            AccessControlContext.log.Warn("Cardholder details found on event.  Look for mapped field");
                            // Reflection on the object's runtime type; GetProperty is
                            // case-sensitive, and a missing property leaves chid empty, so the
                            // cache lookup below is tried next.
                            PropertyInfo chidInfo = person.GetType().GetProperty(Configuration.CardholderIdField);
                            if (chidInfo != null)
                            {
                                object chidTemp = chidInfo.GetValue(person);
                                if (chidTemp != null)
                                {
                                    chid = chidTemp.ToString();
                                    // A non-null value whose text is empty is taken as final and
                                    // drops the event, rather than falling back to the cache.
                                    if (string.IsNullOrEmpty(chid))
                                    {
                                        AccessControlContext.log.Warn("Cardholder id was empty (but not null) in the notification.  Stop processing");
                                        return;
                                    }
                                }
                                else
                                {
                                    AccessControlContext.log.Warn("Cardholder id was null in the notification.  Continue processing");
                                }
                            }
                        }

                        if (string.IsNullOrEmpty(chid))
                        {

                            // Rely on the mapping passed in as a config setting
                            if (this._guidToChidMapping.ContainsKey(accessEvent.PersonnelGuid))
                            {
                                AccessControlContext.log.Warn("Cardholder id found in mapping.  Continue processing");
                                chid = this._guidToChidMapping[accessEvent.PersonnelGuid];
                            }
                            else
                            {
                                if (!string.IsNullOrEmpty(ConfigManager.Configuration.CardholderIdField))
                                {
                                    AccessControlContext.log.Warn("Cardholder id not found in mapping.  Get the cardholder from CCure");

                                    Expression<Func<Personnel, bool>> guidFilter = (p => p.GUID == accessEvent.PersonnelGuid);
                                    var qo = new CCureQueryOptions();
                                    qo.FieldsToLoad = new List<string> { Configuration.CardholderIdField, "GUID" };
                                    // When no person matches, chid is null; that null is cached,
                                    // and the check below then drops the event.
                                    chid = this.ExecuteQuery(guidFilter, qo).FirstOrDefault()?.GetPropertyValue(Configuration.CardholderIdField)?.ToString();
                                    this._guidToChidMapping.TryAdd(accessEvent.PersonnelGuid, chid);
                                }
                                else
                                {
                                    AccessControlContext.log.Warn("Cardholder id not found in mapping.  Use GUID");
                                    // With no field configured in ConfigManager, the personnel
                                    // GUID itself serves as the cardholder id and is cached.
                                    this._guidToChidMapping.TryAdd(accessEvent.PersonnelGuid, accessEvent.PersonnelGuid);
                                    chid = accessEvent.PersonnelGuid;
                                }
                            }
                            // Inside the try, so this drop applies only when resolution finished
                            // without an exception.
                            if (string.IsNullOrEmpty(chid))
                            {
                                AccessControlContext.log.Warn("Cardhodler id wasn't found or is empty.  Stop processing");
                                return;
                            }
                        }
                    }
                    catch (FlurlHttpException httpException)
                    {
                        // Handle the connection or HTTP error
                        AccessControlContext.log.Error("FlurlHttpException caught getting cardholder id information from cardholder", httpException);
                        // A 500 response triggers a full reconnect. This worker blocks for at
                        // least the 30 second pause inside Reconnect. A connection error has no
                        // response, so no status code.
                        if (httpException.StatusCode == 500)
                        {
                            AccessControlContext.log.Error("Internal Server Error caught getting cardholder id information from cardholder");
                            // A second worker that also gets a 500 waits on the semaphore. Once
                            // the first reconnect releases it, and if that happens within two
                            // minutes, the second worker runs a full reconnect again.
                            Reconnect().Wait();
                        }
                    }
                    catch (Exception ex)
                    {
                        // After either catch, processing goes on with whatever chid holds, which
                        // can be empty, and the event can still be raised.
                        AccessControlContext.log.Error("Exception caught getting cardholder id information from cardholder", ex);
                    }
                }

                // "Badge.X" reads property X from the event's badge. A field with no dot throws;
                // the exception is logged and processing continues with chid empty.
                if (!string.IsNullOrEmpty(Configuration.CardholderIdField) && Configuration.CardholderIdField.StartsWith("Badge", StringComparison.InvariantCultureIgnoreCase))
                {
                    try
                    {
                        var chidTemp = accessEvent.GetBadge()?.GetPropertyValue(Configuration.CardholderIdField.Split('.')[1]);
                        if (chidTemp != null)
                        {
                            chid = chidTemp.ToString();
                        }
                        else
                        {
                            AccessControlContext.log.Warn("Cardhodler id wasn't found.  Stop processing");
                            // Unlike the history path, a missing badge value drops the live event.
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        AccessControlContext.log.Error("Exception caught getting cardholder id information from badge", ex);
                    }
                }

                try
                {
                    // Events whose door cannot be mapped to a DeviceUid are dropped before any
                    // subscriber sees them.
                    AlrorixAccessEvent alrorixAccessEvent = accessEvent.GetAlrorixAccessEvent(chid);
                    if (alrorixAccessEvent.DeviceUid == null)
                    {
                        AccessControlContext.log.Warn("Device UID not defined.  Stop processing");
                        return;
                    }
                    // Raised on a worker thread from the parallel batch, so subscribers can be
                    // called concurrently.
                    AccessEventReceived?.Invoke(this, new AlrorixAccessEventList()
                    {
                        Locations = new List<AlrorixAccessEvent>
                        {
                            alrorixAccessEvent
                        }
                    });
                }
                catch (Exception ex)
                {
                    AccessControlContext.log.Error("Exception caught converting to alrorix access event", ex);
                }
            }
            catch (Exception ex)
            {
                AccessControlContext.log.Error("Exception caught processing access event", ex);
            }
        }

        /// <summary>
        /// Cancels the drain loop but leaves queued events in place for the next loop. It also
        /// clears IsApiOnline, so the next ValidateConnection reconnects and refills the cache.
        /// </summary>
        public void StopAccessEventListener()
        {
            AccessControlContext.log.Error("Stop access event listener");

            try
            {
                IsAccessEventListenerOnline = false;
                // Cancelling here also ends the loop that a Reconnect running inside a queue
                // worker belongs to; that loop exits after its batch, and Reconnect then starts a
                // new one.
                _accessEventQueueCancel?.Cancel();

                // The listener is stopped and disposed in any state, so one that is still
                // reconnecting does not go on delivering events after the reference is cleared.
                if (_accessEventListener != null)
                {
                    AccessControlContext.log.Error($"Stopping access event listener [{_accessEventListener.ListenerName}]");
                    _accessEventListener?.StopListen();
                    _accessEventListener?.Dispose();
                }
                IsApiOnline = false;
                // Clearing the reference makes the next start build a new listener and subscribe
                // its handlers again.
                _accessEventListener = null;
            }
            catch (Exception ex)
            {
                AccessControlContext.log.Error("Exception caught stopping the access event listener", ex);
            }
            AccessControlContext.log.Warn("Access event listener stopped");
        }

        /// <summary>
        /// Always builds a new listener and disposes the previous one. Errors are logged and not
        /// thrown. It returns whatever HardwareEventSubscriptionId holds: a successful start has
        /// just cleared it, while after a failure its earlier value is returned.
        /// </summary>
        public string StartHardwareEventListener()
        {
            AccessControlContext.log.Info("Starting hardware event listener");

            try
            {
                // Dispose of existing hardware event listener
                if (_hardwareEventListener != null)
                {
                    try
                    {
                        AccessControlContext.log.Debug("Dispose of existing hardware event listener");
                        _hardwareEventListener?.StopListen();
                        _hardwareEventListener?.Dispose();
                    }
                    catch (Exception ex)
                    {
                        AccessControlContext.log.Error("Exception caught disposing of existing hardware event listener", ex);
                    }
                }

                // Initialize hardware listener
                AccessControlContext.log.Debug("Initialize hardware event listener");

                // Entries are kept exactly as split, without trimming; a null or empty setting
                // gives an empty list, which lets every hardware event through.
                HardwareEventFilter = string.IsNullOrEmpty(Configuration.HardwareEventFilter) ? new List<string>() : Configuration.HardwareEventFilter.Split(',').ToList();
                _hardwareEventListener = new CCureHardwareEventQuery<StatusChangeEvent>(this, HARDWARE_EVENT_FILTER);
                _hardwareEventListener.AutoReconnectEnabled = Configuration.AutoReconnectEnabled;
                _hardwareEventListener.ListenerName = $"HardwareEvents:{_hardwareEventListener.ListenerName}";
                AccessControlContext.log.Info("Starting hardware event listener");
                _hardwareEventListener.HardwareEventReceived += _hardwareEventListener_HardwareEventReceived;
                _hardwareEventListener.OnConnectionEstablished += _hardwareEventListener_OnConnectionEstablished;
                _hardwareEventListener.ConnectionLost += _hardwareEventListener_ConnectionLost;
                _hardwareEventListener.OnErrorReceived += _hardwareEventListener_OnErrorReceived;
                _hardwareEventListener.StartListen();
                Configuration.HardwareEventSubscriptionId = string.Empty;
            }
            catch (Exception ex)
            {
                AccessControlContext.log.Error("Exception caught starting access event listener", ex);
            }
            return Configuration.HardwareEventSubscriptionId;
        }

        /// <summary>
        /// This handler and the two below only flip IsHardwareEventListenerOnline; unlike the
        /// access handler, receiving an event does not set it.
        /// </summary>
        private void _hardwareEventListener_OnErrorReceived(Exception ex)
        {
            AccessControlContext.log.Error("Hardware event listener has an exception", ex.GetBaseException());
            IsHardwareEventListenerOnline = false;
        }

        private void _hardwareEventListener_ConnectionLost(object args)
        {
            AccessControlContext.log.Error("Hardware event listener is lost connection");
            IsHardwareEventListenerOnline = false;
        }

        private void _hardwareEventListener_OnConnectionEstablished(object args)
        {
            AccessControlContext.log.Debug("Hardware event listener is online");
            IsHardwareEventListenerOnline = true;
        }

        /// <summary>
        /// Passes an event on when no filter is set or when any pattern matches its EventText.
        /// "*Forced*" means contains, "*Open" means ends with, "Door*" means starts with, and a
        /// pattern without '*' must match exactly. Example: "Door Forced Open" matches all three of
        /// those patterns. Every '*' is removed before comparing, and the comparisons are
        /// case-sensitive.
        /// </summary>
        private void _hardwareEventListener_HardwareEventReceived(StatusChangeEvent hardwareEvent)
        {
            if (hardwareEvent == null) { return; }

            try
            {
                AccessControlContext.log.Debug($"Event received [{hardwareEvent.DeviceUId}] [{hardwareEvent.Description}] [{hardwareEvent.EventText}]");
                if (HardwareEventFilter != null && HardwareEventFilter.Any())
                {
                    AccessControlContext.log.Debug("Hardware filter defined.  Checking for match");
                    bool match = false;

                    foreach (string filter in HardwareEventFilter)
                    {
                        // Both ends are tested first, so that "*x*" is not mistaken for a prefix
                        // or suffix pattern.
                        if (filter.StartsWith("*") && filter.EndsWith("*"))
                        {
                            if (hardwareEvent.EventText.Contains(filter.Replace("*", string.Empty)))
                            {
                                match = true;
                                break;
                            }
                            continue;
                        }
                        if (filter.StartsWith("*"))
                        {
                            if (hardwareEvent.EventText.EndsWith(filter.Replace("*", string.Empty)))
                            {
                                match = true;
                                break;
                            }
                            continue;
                        }
                        if (filter.EndsWith("*"))
                        {
                            if (hardwareEvent.EventText.StartsWith(filter.Replace("*", string.Empty)))
                            {
                                match = true;
                                break;
                            }
                            continue;
                        }
                        if (hardwareEvent.EventText == filter)
                        {
                            match = true;
                            break;
                        }
                    }
                    // Events that match no pattern are dropped without being raised.
                    if (!match)
                    {
                        AccessControlContext.log.Debug($"");
                        return;
                    }
                }
                // Raised directly on the listener's thread, with one event per invocation and no
                // queue.
                HardwareEventReceived?.Invoke(this, new AlrorixHardwareEventList
                {
                    Events = new List<AlrorixHardwareEvent>
                    {
                        hardwareEvent.GetAlrorixHardwareEvent()
                    }
                });
            }
            catch (Exception ex)
            {
                AccessControlContext.log.Error("Exception caught sending event", ex);
            }
        }

        /// <summary>
        /// Also clears IsApiOnline, so stopping only the hardware listener still makes the next
        /// ValidateConnection reconnect.
        /// </summary>
        public void StopHardwareEventListener()
        {
            AccessControlContext.log.Error("Stop hardware event listener");

            try
            {
                IsHardwareEventListenerOnline = false;

                if (_hardwareEventListener != null)
                {
                    AccessControlContext.log.Error($"Stop hardware event listener [{_hardwareEventListener.ListenerName}]");
                    _hardwareEventListener?.StopListen();
                    _hardwareEventListener?.Dispose();
                }
                IsApiOnline = false;
                _hardwareEventListener = null;
            }
            catch (Exception ex)
            {
                AccessControlContext.log.Error("Exception caught stopping hardware event listener ", ex);
            }
        }
        /// <summary>
        /// When IsApiOnline is false, it connects synchronously, starts InitCache in the background
        /// and marks the API online before the cache has finished. A Connect exception propagates
        /// and leaves the flag false. Otherwise it blocks on the base context's async validation.
        /// </summary>
        public override void ValidateConnection()
        {
            if (!IsApiOnline)
            {
                AccessControlContext.log.Debug("API is not online.  Attempting to reconnect.");
                Connect();
                // InitCache catches its own exceptions, so this fault-only continuation fires
                // rarely.
                _ = Task.Run(async () => { await InitCache(); }).ContinueWith(task =>
                {
                    if (task.Exception != null)
                    {
                        AccessControlContext.log.Error("Exception occurred during InitCache execution", task.Exception);
                    }
                }, TaskContinuationOptions.OnlyOnFaulted);
                AccessControlContext.log.Info("ValidateConnection - Successfully connected to CCure and initialized cache.");
                // Set only after Connect has returned without throwing.
                IsApiOnline = true;
                return;
            }
            ValidateConnectionAsync().GetAwaiter().GetResult();
        }
        /// <summary>
        /// Stops only the access listener, disconnects, pauses 30 seconds, connects again and
        /// restarts the access listener; the hardware listener is left as it is. Each step's
        /// exceptions are logged, so the later steps still run.
        /// </summary>
        private async Task Reconnect()
        {
            bool lockTaken = false;
            try
            {
                // A synchronous wait of up to two minutes inside an async method, which blocks the
                // calling thread while it waits.
                lockTaken = _processingLock.Wait(TimeSpan.FromMinutes(2));
                if (lockTaken)
                {
                    AccessControlContext.log.Warn("Stop listeners");
                    try
                    {
                        StopAccessEventListener();
                    }
                    catch (Exception ex)
                    {
                        AccessControlContext.log.Error("Exception caught stopping listeners", ex);
                    }
                    AccessControlContext.log.Warn("Disconnecting from CCure");
                    try
                    {
                        Disconnect();
                    }
                    catch (Exception ex)
                    {
                        AccessControlContext.log.Error("Exception caught disconecting from CCure", ex);
                    }

                    // The 30 second pause happens while the lock is held, so any other caller
                    // waits at least this long.
                    await Task.Delay(30000);

                    AccessControlContext.log.Warn("Reconnecting to CCure");
                    try
                    {
                        Connect();
                    }
                    catch (Exception ex)
                    {
                        AccessControlContext.log.Error("Exception caught reconnecting to CCure", ex);
                    }

                    AccessControlContext.log.Warn("Start listeners");
                    try
                    {
                        // StartAccessEventListener rethrows its failures; catching them here still
                        // lets the finally block release the lock.
                        StartAccessEventListener();
                    }
                    catch (Exception ex)
                    {
                        AccessControlContext.log.Error("Exception caught stopping listeners", ex);
                    }
                }
                else
                {
                    AccessControlContext.log.Warn("Unable to get lock.");

                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // Only a call that acquired the lock releases it.
                if (lockTaken)
                {
                    AccessControlContext.log.Debug("Releasing lock.");
                    _processingLock.Release();
                }
            }
        }
    }
}
