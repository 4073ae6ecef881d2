/*
 * Connects to an access-control API through its base context and hands access and hardware events
 * to subscribers of AccessEventReceived and HardwareEventReceived. Access events arrive on a
 * subscription listener, are queued in a concurrent bag, and are drained by a background loop.
 * That loop finds each event's cardholder identifier from the configured field, either by a direct
 * query or through a SQLite Cardholder table that CacheCardholders fills, and then raises the
 * event. Hardware events are checked against configured description patterns on thread-pool tasks,
 * labelled with event-type text loaded at listener start, and raised. Both Start methods reuse and
 * write back subscription ids in Configuration, so Configuration must be assigned before either is
 * called. GetReaders and ValidateConnection keep IsApiOnline current, and a login failure while
 * caching or processing ends the process.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DetriosLib;
using DetriosLib.LnlOpenAccess;
using DetriosLib.PacsCmn;
using DetriosLib.PacsCmn.Configuration;
using DetriosLib.PacsCmn.Exceptions;
using Alrorix.EventExport.Pacs.Config;
using Alrorix.EventExport.Pacs.EventListeners;
using Alrorix.EventExport.Pacs.Interfaces;
using Alrorix.EventExport.Pacs.Models;
using Alrorix.EventExport.Pacs.SQL;

namespace Alrorix.EventExport.Pacs.LenelOpenAccess
{
    /// <summary>
    /// The listeners created below receive this instance as their context, so they share the
    /// connection that ValidateConnection reconnects.
    /// </summary>
    public class OpenAccessClient : OAContext, IPacsClient
    {
        /// <summary>
        /// Replaced on every StartAccessEventListener and set to null by StopAccessEventListener;
        /// it is the only source of access events.
        /// </summary>
        private OaEventQuery<OaHardwareEvent> _accessEventListener;

        /// <summary>
        /// Hardware counterpart of the access listener, with the same replace-on-start and
        /// clear-on-stop lifecycle.
        /// </summary>
        private OaEventQuery<OaHardwareEvent> _hardwareEventListener;

        /// <summary>
        /// Loaded by StartHardwareEventListener before the hardware handler is attached, so the
        /// handler never reads it before it is set.
        /// </summary>
        private List<Lnl_EventType> _eventTypes;
        /// <summary>
        /// Re-entry guard for CacheCardholders, set at the start of a run and cleared in its
        /// finally block.
        /// </summary>
        private bool _cachingCardholders;
        
        /// <summary>
        /// Default access filter when SendAllAccessEvents is false; a non-empty
        /// Configuration.AccessEventFilter replaces this constant and the next one.
        /// </summary>
        private const string ACCESS_GRANTED_EVENT_FILTER = "access_granted_entry_made eq true";
        private const string ALL_ACCESS_EVENT_FILTER = "(event_type eq 0 or event_type eq 1)";
        /// <summary>
        /// Excludes exactly the two event types that ALL_ACCESS_EVENT_FILTER selects, so with the
        /// all-access filter an event reaches at most one of the two listeners.
        /// </summary>
        private const string HARDWARE_EVENT_FILTER = "event_type ne 0 and event_type ne 1";

        public string Name => "OpenAccess";

        public bool EventPolling { get; set; } = false;

        /// <summary>
        /// Rebuilt from the comma-separated Configuration.HardwareEventFilter on each hardware
        /// start; an empty list lets every hardware event through.
        /// </summary>
        public List<string> HardwareEventFilter { get; set; }

        public ServiceConfiguration Configuration { get; set; }

        public event AccessEventHandler AccessEventReceived;

        public event HardwareEventHandler HardwareEventReceived;

        /// <summary>
        /// Cleared when GetReaders fails or a reconnect fails, and set again after a successful
        /// read or Connect; ValidateConnection reconnects when it is false.
        /// </summary>
        public bool IsApiOnline { get; set; } = false;

        /// <summary>
        /// Set true by connection-established and received-event callbacks, false by connection
        /// loss, listener exceptions and StopAccessEventListener.
        /// </summary>
        public bool IsAccessEventListenerOnline { get; set; }
        public bool IsHardwareEventListenerOnline { get; set; }
        /// <summary>
        /// Hand-off between the listener callback and ProcessAccessEvents; ConcurrentBag gives no
        /// ordering, so queued events may be processed in a different order than they arrived. Stop
        /// does not empty it, so leftover events are processed after the next start.
        /// </summary>
        private ConcurrentBag<OaHardwareEvent> _accessEvents = new ConcurrentBag<OaHardwareEvent>();
        /// <summary>
        /// Token source of the current consumer loop; each start cancels the previous one so only
        /// one loop drains the bag at a time.
        /// </summary>
        private CancellationTokenSource _accessEventsCancel;
        /// <summary>
        /// Updated once per dequeued access event, including events later dropped for lacking a
        /// cardholder, and starts at construction time.
        /// </summary>
        public DateTime LastAccessEventTime { get; set; } = DateTime.Now;


        /// <summary>
        /// A client id is kept only when it equals one of two accepted names, case-insensitively;
        /// an empty or any other id is overwritten in the passed config object before
        /// SetConfiguration receives it. For example "sys_admin_app" is kept.
        /// </summary>
        public OpenAccessClient(PacsApiJsonConfig config)
        {
            if (String.IsNullOrEmpty(config.ClientId) || 
                (!string.Equals(config.ClientId, 
                    "SYS_ADMIN_APP", 
                    StringComparison.InvariantCultureIgnoreCase) && 
                 !string.Equals(config.ClientId, 
                     "OPEN_ACCESS_NON_PRODUCTION", 
                     StringComparison.InvariantCultureIgnoreCase)))
            {
                config.ClientId = "YOUR_OPENACCESS_CLIENT_ID";
            }
            SetConfiguration(config);
        }

        /// <summary>
        /// Both arguments are ignored and a new empty list is returned on every call; access events
        /// reach callers only through AccessEventReceived.
        /// </summary>
        public List<AlrorixAccessEvent> GetAccessEvents(List<AlrorixMaxEventTime> accessEvents = null, DateTime? startDate = null)
        {
            AccessControlContext.log.Debug("Getting access events.  This isn't needed as durable subscription is being used");
            return new List<AlrorixAccessEvent>();
        }
        
        /// <summary>
        /// Same as GetAccessEvents: arguments ignored, empty list returned, hardware events come
        /// only through HardwareEventReceived.
        /// </summary>
        public List<AlrorixHardwareEvent> GetHardwareEvents(List<AlrorixMaxEventTime> hardwareEvents = null, DateTime? startDate = null)
        {
            AccessControlContext.log.Debug("Getting hardware events.  This isn't needed as durable subscription is being used");
            return new List<AlrorixHardwareEvent>();
        }

        public List<AlrorixReader> GetReaders()
        {
            AccessControlContext.log.Debug("Getting readers");
            try
            {
                // Marked online before the call so that a successful read confirms the API; the
                // catch below flips it back, which makes the next ValidateConnection reconnect.
                this.IsApiOnline = true;
                var readers = this.GetInstances<Lnl_Reader>().ToList();
                return readers.GetReaders();
            }
            catch (Exception e)
            {
                this.IsApiOnline = false;
                AccessControlContext.log.Error("Exception caught getting readers", e);
                // An empty list is returned on failure, so callers can tell a failure from having
                // no readers only through IsApiOnline.
                return new List<AlrorixReader>();
            }
        }
        
        /// <summary>
        /// Listeners are stopped before Disconnect so neither keeps using the connection; each Stop
        /// catches its own errors, and the outer catch logs a Disconnect failure without
        /// rethrowing.
        /// </summary>
        public void Dispose()
        {
            try
            {
                this.StopAccessEventListener();
                this.StopHardwareEventListener();
                this.Disconnect();
            }
            catch (Exception e)
            {
                AccessControlContext.log.Error("Exception caught disposing open access client", e);
            }
        }

        /// <summary>
        /// Returns the subscription id held in Configuration, which is still the previous value if
        /// anything below throws before the write-back.
        /// </summary>
        public string StartAccessEventListener()
        {
            AccessControlContext.log.Debug("Starting access event listener");
            try
            {
                // A leftover listener is stopped and disposed before being replaced; a failure
                // there is logged and the restart continues.
                if (this._accessEventListener != null)
                {
                    AccessControlContext.log.Warn("Event listener isn't null on start call.  Stop listening and dispose of existing listener.");
                    try
                    {
                        this._accessEventListener?.StopListening();
                        this._accessEventListener?.Dispose();
                    }
                    catch (Exception e)
                    {
                        AccessControlContext.log.Error("Exception caught stopping and disposing the listener", e);
                    }
                }

                // Precedence: a non-empty configured filter wins, otherwise SendAllAccessEvents
                // picks between the two constants; for example SendAllAccessEvents true with an
                // empty AccessEventFilter gives ALL_ACCESS_EVENT_FILTER.
                var accessEventFilter = this.Configuration.SendAllAccessEvents
                    ? ALL_ACCESS_EVENT_FILTER
                    : ACCESS_GRANTED_EVENT_FILTER;

                accessEventFilter = String.IsNullOrEmpty(this.Configuration.AccessEventFilter)
                    ? accessEventFilter
                    : this.Configuration.AccessEventFilter;
                AccessControlContext.log.Info($"Access event filter [{accessEventFilter}]");
                
                this._accessEventListener = new OaEventQuery<OaHardwareEvent>(this, accessEventFilter, true, true );
                this._accessEventListener.ListenerName = $"AccessEvents:{this._accessEventListener.ListenerName}";
                // Reusing the stored id resumes the same subscription; a non-numeric id makes
                // int.Parse throw, the outer catch logs it, and StartListening is never reached.
                if (!String.IsNullOrEmpty(this.Configuration.AccessEventSubscriptionId))
                {
                    AccessControlContext.log.Info($"Existing subscription id [{Configuration.AccessEventSubscriptionId}]");
                    this._accessEventListener.SubscriptionId = int.Parse(Configuration.AccessEventSubscriptionId);
                }
                // Handlers are attached before StartListening so no callback can fire on a
                // listener that nobody handles.
                this._accessEventListener.OnBusinessEventReceived += this._accessEventListener_OnBusinessEventReceived;
                this._accessEventListener.OnConnectionEstablished += this._accessEventListener_OnConnectionEstablished;
                this._accessEventListener.OnConnectionLost += this._accessEventListener_OnConnectionLost;
                this._accessEventListener.OnException += this._accessEventListener_OnException;
                AccessControlContext.log.Info("Starting access event listener");
                this._accessEventListener.StartListening();

                // One consumer loop per listener start. A previous loop is cancelled first, and
                // StopAccessEventListener cancels the current one.
                this._accessEventsCancel?.Cancel();
                this._accessEventsCancel = new CancellationTokenSource();
                CancellationToken token = this._accessEventsCancel.Token;
                // The task is not awaited; ProcessAccessEvents catches its own errors, and the
                // captured token stays bound to this start even after the field is replaced.
                Task.Run(() => this.ProcessAccessEvents(token));

                // Whatever id the listener holds after starting is saved so that the next start
                // reuses it.
                this.Configuration.AccessEventSubscriptionId = this._accessEventListener?.SubscriptionId.ToString();
            }
            catch (Exception e)
            {
                AccessControlContext.log.Error("Exception caught starting access event listener", e);
            }
            AccessControlContext.log.Debug($"Returning subscription id [{Configuration.AccessEventSubscriptionId}]");
            return this.Configuration.AccessEventSubscriptionId;
        }

        /// <summary>
        /// Incrementally copies identifier mappings into the SQLite Cardholder table: each row maps
        /// an internal key (badge key or cardholder ID) to the value of the configured user-defined
        /// field. It does nothing when caching is off, no field is set, or a run is already in
        /// progress.
        /// </summary>
        public void CacheCardholders()
        {
            if (!this.Configuration.CacheCardholders)
            {
                AccessControlContext.log.Debug("Don't cache cardholders");
                return;
            }

            if (String.IsNullOrEmpty(this.Configuration.CardholderIdField))
            {
                AccessControlContext.log.Debug("No cardholder field defined don't cache");
                return;
            }

            if (this._cachingCardholders)
            {
                AccessControlContext.log.Warn("Still building cardholder cache...");
                return;
            }

            try
            {
                AccessControlContext.log.Debug("Caching cardholders");
                this._cachingCardholders = true;
                // Get change record date
                List<AlrorixCardholder> cachedCardholders;
                // Default cutoff is ten minutes ago; the check below can only move it later, never
                // earlier.
                DateTime lastModifiedTime = DateTime.SpecifyKind(DateTime.Now.AddMinutes(-10), DateTimeKind.Local);
                
                cachedCardholders = SqliteClient.Get<AlrorixCardholder>("Select * from Cardholder Order BY LastModifiedTime DESC LIMIT 1");
                if (cachedCardholders != null && cachedCardholders.Any())
                {
                    // With LIMIT 1 there is at most one row, the newest. Example at 10:00: a
                    // newest row stamped 09:55 moves the cutoff to 09:55, while one stamped 09:30
                    // leaves it at 09:50.
                    if (cachedCardholders.Max(l => l.LastModifiedTime > DateTime.Now.AddMinutes(-10)))
                    {
                        AccessControlContext.log.Info($"Modified record found.  Set last modified time [{cachedCardholders.First().LastModifiedTime}]");
                        lastModifiedTime = DateTime.SpecifyKind(
                                cachedCardholders.First().LastModifiedTime, 
                                DateTimeKind.Local);
                    }
                }

                // get the change records based on the last modified date
                if (this.Configuration.CardholderIdField.StartsWith("Badge", StringComparison.InvariantCultureIgnoreCase))
                {
                    AccessControlContext.log.Debug($"Get badges modified after [{lastModifiedTime}]");
                    var badges =
                        this.ExecuteQuery<Lnl_Badge>(b => (b.StatusId == 1 && b.LASTCHANGED > lastModifiedTime))
                            .ToList();
                    var totalBadges = badges.Count();
                    var badgeCount = 0;
                    AccessControlContext.log.Debug($"Badges to cache [{totalBadges}]");
                    foreach (var badge in badges.OrderByDescending(b => b.LASTCHANGED))
                    {
                        badgeCount++;
                        AccessControlContext.log.Debug($"Processing badge id [{badge.ID}] record number [{badgeCount}] of [{totalBadges}]");
                        try
                        {
                            // Every "badge" in any case is removed to form the property name, so
                            // "BadgeEmpNo" becomes "EmpNo"; a non-string value yields null and the
                            // badge is skipped.
                            var cardholderId = badge.GetUserDefinedProperty<object>(Regex.Replace(this.Configuration.CardholderIdField, "badge", "", RegexOptions.IgnoreCase)) as string;
                            if (string.IsNullOrEmpty(cardholderId))
                            {
                                AccessControlContext.log.Debug($"No value defined for [{this.Configuration.CardholderIdField}] for badge id [{badge.ID}]");
                                continue;
                            }
                            // Keyed by badge key, matching the badge-key lookup in
                            // ProcessAccessEvent; a null LASTCHANGED makes Value throw, which the
                            // per-badge catch logs before moving on.
                            this.AddCardholderInfoToCache(badge.BADGEKEY.ToString(), cardholderId, badge.LASTCHANGED.Value);
                        }
                        catch (Exception e)
                        {
                            AccessControlContext.log.Error($"Exception caught getting cardholder information for badge [{badge}]", e);
                        }
                    }
                }
                else
                {
                    AccessControlContext.log.Debug($"Get cardholders modified after [{lastModifiedTime}]");
                    var cardholders =
                        this.ExecuteQuery<Lnl_Cardholder>(c => (c.LastChanged > lastModifiedTime))
                            .ToList();
                    var totalCardholders = cardholders.Count();
                    int cardholderCount = 0;
                    AccessControlContext.log.Debug($"Cardholders to cache [{totalCardholders}]");
                    foreach (var dbCardholder in cardholders)
                    {
                        cardholderCount++;
                        AccessControlContext.log.Debug(
                            $"Processing cardholder id [{dbCardholder.ID}] record number [{cardholderCount}] of [{totalCardholders}]");
                        try
                        {
                            if (dbCardholder != null)
                            {
                                var cardholderId = dbCardholder.GetUserDefinedProperty<object>(this.Configuration.CardholderIdField) as string;
                                if (string.IsNullOrEmpty(cardholderId))
                                {
                                    AccessControlContext.log.Debug($"No value defined for [{this.Configuration.CardholderIdField}] for cardholder [{dbCardholder.InternalId}]");
                                    continue;
                                }
                                // Keyed by cardholder ID, matching the cardholder_key lookup in
                                // ProcessAccessEvent.
                                this.AddCardholderInfoToCache(dbCardholder.ID.ToString(), cardholderId,dbCardholder.LastChanged);
                            }
                        }
                        catch (Exception e)
                        {
                            AccessControlContext.log.Error($"Exception caught getting cardholder information for empid [{dbCardholder.ID}]",e);
                        }
                    }
                }
            }
            catch (PacsInvalidLicenseException liEx)
            {
                AccessControlContext.log.Error("Invalid license exception caught.", liEx);
            }
            catch (PacsInvalidLoginException loginEx)
            {
                AccessControlContext.log.Error("Login exception caught. Stop service", loginEx);
                Environment.Exit(1);
            }
            catch (Exception ex) when (ex.InnerException is PacsInvalidLoginException)
            {
                AccessControlContext.log.Error("Login exception caught. Stop service", ex);
                Environment.Exit(1);
            }
            catch(Exception e)
            {
                AccessControlContext.log.Error("Exception caught getting badges from OnGuard",e);
            }
            finally
            {
                // Cleared on every path, including failures, so a later call is not blocked
                // forever.
                this._cachingCardholders = false;
            }
        }

        /// <summary>
        /// Upsert that keeps exactly one row per internal id: no row inserts, one row updates in
        /// place, and several rows are all deleted and replaced by one fresh row. Errors are logged
        /// and swallowed, so callers continue.
        /// </summary>
        private void AddCardholderInfoToCache(string lenelId, string alrorixId, DateTime lastModified)
        {
            try
            {
                // Checked again here because ProcessAccessEvent also calls this method.
                if (!this.Configuration.CacheCardholders)
                {
                    return;
                }
                var cachedCardholders = SqliteClient.Get<AlrorixCardholder>(
                    "Select * from Cardholder where InternalCardholderId = @CardholderId", new {CardholderId = lenelId});
                if (cachedCardholders == null || !cachedCardholders.Any())
                {
                    AccessControlContext.log.Debug($"Inserting cardholder id [{lenelId}] with alrorix id [{alrorixId}]");
                    SqliteClient.Insert<AlrorixCardholder>(
                        new AlrorixCardholder()
                        {
                            AlrorixCardholderId = alrorixId,
                            InternalCardholderId = lenelId,
                            LastModifiedTime = lastModified
                        }
                    );
                }
                else if (cachedCardholders.Count() == 1)
                {
                    var cardholder = cachedCardholders.First();
                    AccessControlContext.log.Debug(
                        $"Updating cardholder id [{lenelId}] with alrorix id [{alrorixId}]");
                    cardholder.AlrorixCardholderId = alrorixId;
                    cardholder.LastModifiedTime = lastModified;
                    SqliteClient.Update<AlrorixCardholder>(cardholder);
                }
                else
                {
                    // Duplicate rows for one internal id are repaired rather than updated, since
                    // it is not known which of them is current.
                    AccessControlContext.log.Error($"Multiple cardholders with the same internal ID [{lenelId}]");
                    foreach (var c in cachedCardholders)
                    {
                        AccessControlContext.log.Debug(
                            $"Delete cardholder id [{lenelId}] with alrorix id [{alrorixId}]");
                        SqliteClient.Delete<AlrorixCardholder>(
                          c);
                    }
                    AccessControlContext.log.Debug($"Inserting cardholder id [{lenelId}] with alrorix id [{alrorixId}]");
                    SqliteClient.Insert<AlrorixCardholder>(
                        new AlrorixCardholder()
                        {
                            AlrorixCardholderId = alrorixId,
                            InternalCardholderId = lenelId,
                            LastModifiedTime = lastModified
                        }
                    );
                }
            }
            catch (Exception e)
            {
                AccessControlContext.log.Error($"Exception caught caching cardholder [{lenelId}]", e);
            }
        }

        /// <summary>
        /// Cancels the consumer loop before tearing down the listener, so no more queued events are
        /// processed once stop begins.
        /// </summary>
        public void StopAccessEventListener()
        {
            AccessControlContext.log.Error("Stop access event listener");
            try
            {
                this.IsAccessEventListenerOnline = false;
                this._accessEventsCancel?.Cancel();
                // Stop and Dispose are called in any state before the reference is cleared, so a
                // listener that is still reconnecting is not left running.
                if (this._accessEventListener != null)
                {
                    AccessControlContext.log.Error($"Stop access event listener [{this._accessEventListener.ListenerName}]");
                    this._accessEventListener?.StopListening();
                    this._accessEventListener?.Dispose();
                }
                // Cleared even when already null, so a later start sees no leftover listener.
                this._accessEventListener = null;
            }
            catch (Exception e)
            {
                AccessControlContext.log.Error("Exception caught stopping the access event listener",e);
            }
            AccessControlContext.log.Warn("Access event listener stopped");
        }

        /// <summary>
        /// Only enqueues, so the listener callback returns quickly; receiving an event also proves
        /// the listener is connected.
        /// </summary>
        private void _accessEventListener_OnBusinessEventReceived(OaHardwareEvent accessEvent)
        {
            this.IsAccessEventListenerOnline = true;
            try
            {
                _accessEvents.Add(accessEvent);
            }
            catch (Exception e)
            {
                AccessControlContext.log.Error("Exception caught adding access event to queue", e);
            }
        }   

        /// <summary>
        /// Handles one event at a time, in a loop. When the bag is empty it waits five seconds, and
        /// since the delay ignores the token, a cancel can take up to five seconds to take effect;
        /// an event arriving just after an empty check also waits that long.
        /// </summary>
        private async Task ProcessAccessEvents(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    if (this._accessEvents.TryTake(out OaHardwareEvent newEvent))
                    {
                        this.ProcessAccessEvent(newEvent);
                    }
                    else
                    {
                        await Task.Delay(5000);
                    }
                }
                catch (Exception e)
                {
                    AccessControlContext.log.Error("Exception caught processing access event", e);
                }
            }
            
        } 
        
        /// <summary>
        /// Resolves the identifier to export from CardholderIdField and raises AccessEventReceived.
        /// Non-badge fields read the cardholder's property; "Badge.Id" uses the event's badge_id;
        /// other badge fields read the badge property named after the dot. With caching on, lookups
        /// use the keys CacheCardholders writes, and misses fall back to a query and fill the
        /// cache.
        /// </summary>
        private void ProcessAccessEvent(OaHardwareEvent accessEvent)
        {
            try
            {
                AccessControlContext.log.Debug($"Event [{accessEvent.serial_number}] panel [{accessEvent.PanelId}] [{accessEvent.Description}] received");
                this.LastAccessEventTime = DateTime.Now;
                int cardholderId = accessEvent.cardholder_key;
                // A zero cardholder_key drops the event on every path, including the badge paths
                // that do not otherwise use it.
                if (cardholderId == 0)
                {
                    AccessControlContext.log.Warn("Access event without cardholder id.  Stop processing");
                    return;
                }
                else
                {
                    AccessControlContext.log.Debug($"Cardholder ID [{cardholderId}]");
                }
                
                var lenelCardholderId = String.Empty;
                // An empty CardholderIdField matches neither branch, leaves the id empty, and the
                // event is dropped at the check below.
                if (!string.IsNullOrEmpty(this.Configuration.CardholderIdField) &&
                    !this.Configuration.CardholderIdField.StartsWith("Badge",
                        StringComparison.InvariantCultureIgnoreCase))
                {
                    if (!this.Configuration.CacheCardholders)
                    {
                        // The property must hold a string; any other type, or no matching
                        // cardholder, gives null and the event is dropped.
                        lenelCardholderId = this.ExecuteQuery<Lnl_Cardholder>(c => c.ID == accessEvent.cardholder_key)
                            .FirstOrDefault()?.GetUserDefinedProperty<object>(this.Configuration.CardholderIdField) as string;
                    }
                    else
                    {
                        // Looked up by cardholder key, the same key the cardholder path of
                        // CacheCardholders stores.
                        List<AlrorixCardholder> cachedCardholders = SqliteClient.Get<AlrorixCardholder>(
                            "Select * from Cardholder where InternalCardholderId = @CardholderId", new { CardholderId = cardholderId });
                        if (cachedCardholders != null && cachedCardholders.Any())
                        {
                            AccessControlContext.log.Debug($"Cardholder [{cardholderId}] found in the cache.  Returning cardholder id [{lenelCardholderId}]");
                            lenelCardholderId = cachedCardholders.First().AlrorixCardholderId;
                        }
                        else
                        {
                            AccessControlContext.log.Debug($"Cardholder not found in cache by cardholder id [{accessEvent.cardholder_key}].  Query OnGuard");
                            var cardholder = this.ExecuteQuery<Lnl_Cardholder>(c => c.ID == accessEvent.cardholder_key)
                                .FirstOrDefault();
                            
                            lenelCardholderId = cardholder?.GetUserDefinedProperty<object>(this.Configuration.CardholderIdField) as string;
                            // A miss resolved by query is written back, so later events for the
                            // same cardholder are served from the cache.
                            if (this.Configuration.CacheCardholders && !string.IsNullOrEmpty(lenelCardholderId))
                            {
                                AccessControlContext.log.Debug($"Add cardholder to cache empId [{cardholderId}] carholderId [{lenelCardholderId}]");
                                this.AddCardholderInfoToCache(cardholder.ID.ToString(), lenelCardholderId, cardholder.LastChanged);
                            }
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(this.Configuration.CardholderIdField))
                {
                    // Compared case-insensitively; this path needs neither query nor cache.
                    if(string.Equals(this.Configuration.CardholderIdField, "Badge.Id", StringComparison.InvariantCultureIgnoreCase))
                    {
                        lenelCardholderId = accessEvent.badge_id.ToString();
                    }
                    else if (!this.Configuration.CacheCardholders)
                    {
                        lenelCardholderId = this.ExecuteQuery<Lnl_Badge>(b => b.BADGEKEY == accessEvent.badge_key)
                            .FirstOrDefault()?.GetUserDefinedProperty<object>(this.Configuration.CardholderIdField.Split('.')[1]) as string;
                    }
                    else
                    {
                        // Looked up by badge key, the same key the badge path of CacheCardholders
                        // stores.
                        List<AlrorixCardholder> cachedCardholders = SqliteClient.Get<AlrorixCardholder>(
                            "Select * from Cardholder where InternalCardholderId = @CardholderId", new { CardholderId = accessEvent.badge_key });
                        if (cachedCardholders != null && cachedCardholders.Any())
                        {
                            AccessControlContext.log.Debug($"Cardholder [{cardholderId}] found in the cache.  Returning cardholder id [{lenelCardholderId}]");
                            lenelCardholderId = cachedCardholders.First().AlrorixCardholderId;
                        }
                        else
                        {
                            AccessControlContext.log.Debug($"Cardholder not found in cache based on badge key [{accessEvent.badge_key}].  Query OnGuard");
                            var badge = this.ExecuteQuery<Lnl_Badge>(b => b.BADGEKEY == accessEvent.badge_key)
                                .FirstOrDefault();
                            // ToString is used here, so non-string property values are accepted,
                            // while the uncached path above accepts only strings.
                            lenelCardholderId = badge?.GetUserDefinedProperty<object>(this.Configuration.CardholderIdField.Split('.')[1])?.ToString();
                            if (this.Configuration.CacheCardholders && !string.IsNullOrEmpty(lenelCardholderId))
                            {
                                AccessControlContext.log.Debug($"Add cardholder to cache empId [{cardholderId}] carholderId [{lenelCardholderId}]");
                                this.AddCardholderInfoToCache(badge.BADGEKEY.ToString(), lenelCardholderId, badge.LASTCHANGED.Value);
                            }
                        }
                    }
                }

                if (string.IsNullOrEmpty(lenelCardholderId))
                {
                    //We can't send the event with no Cardholder id, so don't continue
                    AccessControlContext.log.Info($"Cardholder id not defined for cardholder [{accessEvent.cardholder_key}] badge [{accessEvent.badge_id}].  Stop processing");
                    return;
                }

                // Each event is raised in its own single-item list on the consumer loop's thread,
                // so a slow subscriber delays every later queued event.
                AccessEventReceived?.Invoke(this,
                    new AlrorixAccessEventList()
                    {
                        Locations = new List<AlrorixAccessEvent>()
                        {
                            accessEvent.GetAccessEvent(lenelCardholderId)
                        }
                    });
            }
            catch(PacsInvalidLicenseException liEx)
            {
                AccessControlContext.log.Error("Invalid license exception caught.", liEx);
            }
            catch (PacsInvalidLoginException loginEx)
            {
                // Same handling as in CacheCardholders: a login failure, direct or wrapped, ends
                // the process with exit code 1.
                AccessControlContext.log.Error("Login exception caught. Stop service", loginEx);
                Environment.Exit(1);
            }
            catch (Exception ex) when (ex.InnerException is PacsInvalidLoginException)
            {
                AccessControlContext.log.Error("Login exception caught. Stop service", ex);
                Environment.Exit(1);
            }
            catch (Exception e)
            {
                AccessControlContext.log.Error("Exception caught processing access event", e);
            }
        }
        
        private void _accessEventListener_OnConnectionEstablished()
        {
            AccessControlContext.log.Info("Access event listener is online");
            this.IsAccessEventListenerOnline = true;
        }
        
        /// <summary>
        /// Only the flag changes; the listener object stays referenced so a stop or restart still
        /// disposes it.
        /// </summary>
        private void _accessEventListener_OnConnectionLost()
        {
            AccessControlContext.log.Error("Connection lost on hardware event listener");
            this.IsAccessEventListenerOnline = false;
        }
        
        /// <summary>
        /// The base exception is logged because an AggregateException's own message hides the
        /// underlying cause.
        /// </summary>
        private void _accessEventListener_OnException(AggregateException exception)
        {
            AccessControlContext.log.Error("Exception caught on event listener",
                exception.GetBaseException());
            this.IsAccessEventListenerOnline = false;
        }

        /// <summary>
        /// Event types and filter patterns are reloaded on every start, so configuration changes
        /// take effect on a restart. Unlike the access listener, the server-side filter is fixed
        /// and cannot be overridden by configuration.
        /// </summary>
        public string StartHardwareEventListener()
        {
            AccessControlContext.log.Info("Starting hardware event listener");
            try
            {
                if (this._hardwareEventListener != null)
                {
                    try
                    {
                        AccessControlContext.log.Debug("Dispose of existing hardware event listener");
                        this._hardwareEventListener?.StopListening();
                        this._hardwareEventListener?.Dispose();
                    }
                    catch (Exception e)
                    {
                        AccessControlContext.log.Error("Exception caught disposing of existing hardware event listener", e);
                    }
                }

                AccessControlContext.log.Debug("Initialize hardware event listener");
                // Loaded before the handler is attached; if this throws, the listener is never
                // created or started and the previous subscription id is returned.
                this._eventTypes = this.GetInstances<Lnl_EventType>().ToList();

                // Split on commas without trimming, so "Door*, *Alarm" yields "Door*" and "
                // *Alarm", and the leading space makes the second pattern end with "*Alarm" rather
                // than start with "*".
                this.HardwareEventFilter = string.IsNullOrEmpty(this.Configuration.HardwareEventFilter) ? new List<string>() : this.Configuration.HardwareEventFilter.Split(',').ToList();

                this._hardwareEventListener = new OaEventQuery<OaHardwareEvent>(this, HARDWARE_EVENT_FILTER, true, true );
                this._hardwareEventListener.ListenerName = $"HardwareEvents:{this._hardwareEventListener.ListenerName}";
                if (!String.IsNullOrEmpty(this.Configuration.HardwareEventSubscriptionId))
                {
                    AccessControlContext.log.Info($"Existing subscription id [{Configuration.HardwareEventSubscriptionId}]");
                    this._hardwareEventListener.SubscriptionId = int.Parse(Configuration.HardwareEventSubscriptionId);
                }
                
                AccessControlContext.log.Info("Starting hardware event listener");
                this._hardwareEventListener.OnBusinessEventReceived += this._hardwareEventListener_OnBusinessEventReceived;
                this._hardwareEventListener.OnConnectionEstablished += this._hardwareEventListener_OnConnectionEstablished;
                this._hardwareEventListener.OnConnectionLost += this._hardwareEventListener_OnConnectionLost;
                this._hardwareEventListener.OnException += this._hardwareEventListener_OnException;
                this._hardwareEventListener.StartListening();

                // Saved for reuse on the next start, the same as the access subscription id.
                this.Configuration.HardwareEventSubscriptionId =
                    this._hardwareEventListener?.SubscriptionId.ToString();
            }
            catch (Exception e)
            {
                AccessControlContext.log.Error("Exception caught starting access event listener", e);
            }
            return this.Configuration.HardwareEventSubscriptionId;
        }
        
        private void _hardwareEventListener_OnConnectionEstablished()
        {
            AccessControlContext.log.Debug("Hardware event listener is online");
            this.IsHardwareEventListenerOnline = true;
        }
        
        private void _hardwareEventListener_OnConnectionLost()
        {
            AccessControlContext.log.Error("Hardware event listener is lost connection");
            this.IsHardwareEventListenerOnline = false;
        }
        
        private void _hardwareEventListener_OnException(AggregateException exception)
        {
            AccessControlContext.log.Error("Hardware event listener has an exception", exception.GetBaseException());
            this.IsHardwareEventListenerOnline = false;
        }
        
        /// <summary>
        /// Each event runs on its own thread-pool task so the callback returns at once; events can
        /// therefore be raised concurrently and out of order, and subscribers must allow for that.
        /// </summary>
        private void _hardwareEventListener_OnBusinessEventReceived(OaHardwareEvent hardwareEvent)
        {
            Task.Run(() =>
            {
                try
                {
                    AccessControlContext.log.Debug($"Hardware event received [{hardwareEvent.PanelId}]:[{hardwareEvent.serial_number}] - [{hardwareEvent.Description}]");

                    // With no patterns configured, every hardware event passes straight through to
                    // labelling.
                    if (this.HardwareEventFilter != null && this.HardwareEventFilter.Any())
                    {
                        AccessControlContext.log.Debug("Hardware filter defined.  Checking for match");
                        var foundMatch = false;
                        foreach (var filter in this.HardwareEventFilter)
                        {
                            // All matches ignore case and the first match wins. "*door*" means
                            // contains "door", "*Alarm" ends with, "Door*" starts with, and
                            // anything else must be equal. Replace removes every asterisk, so
                            // "*a*b*" tests contains "ab" and a lone "*" matches everything.
                            if (filter.StartsWith("*") && filter.EndsWith("*"))
                            {
                                if (hardwareEvent.Description.Contains(filter.Replace("*", string.Empty),
                                    StringComparison.InvariantCultureIgnoreCase))
                                {
                                    foundMatch = true;
                                    break;
                                }
                            }
                            else if (filter.StartsWith("*"))
                            {
                                if (hardwareEvent.Description.EndsWith(filter.Replace("*", string.Empty),
                                    StringComparison.InvariantCultureIgnoreCase))
                                {
                                    foundMatch = true;
                                    break;
                                }
                            }
                            else if (filter.EndsWith("*"))
                            {
                                if (hardwareEvent.Description.StartsWith(filter.Replace("*", string.Empty),
                                    StringComparison.InvariantCultureIgnoreCase))
                                {
                                    foundMatch = true;
                                    break;
                                }
                            }
                            else
                            {
                                if (string.Equals(hardwareEvent.Description, filter, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    foundMatch = true;
                                    break;
                                }
                            }
                        }

                        if (!foundMatch)
                        {
                            AccessControlContext.log.Debug($"Event [{hardwareEvent.PanelId}]:[{hardwareEvent.serial_number}] - [{hardwareEvent.Description}] doesn't meet the filter request.  Stop processing");
                            return;
                        }
                    }
                    
                    var text = string.Empty;
                    // The label comes from the event-type table loaded at start; an unknown type
                    // falls back to the event's own description, and a null table description
                    // becomes an empty string.
                    var lenelEvent = this._eventTypes.FirstOrDefault(e => e.Id == hardwareEvent.event_type);
                    if (lenelEvent != null)
                    {
                        text = lenelEvent.Description ?? "";
                    }
                    else
                    {
                        text = hardwareEvent.Description;
                    }

                    this.HardwareEventReceived?.Invoke(this,
                        new AlrorixHardwareEventList()
                        {
                            Events = new List<AlrorixHardwareEvent>() { hardwareEvent.GetHardwareEvent(text) }
                        });
                }
                catch (Exception e)
                {
                    AccessControlContext.log.Error(
                        "Exception caught procesing hardware event ", e);
                }

            });
        }
        
        /// <summary>
        /// There is no consumer loop to cancel here, because hardware events are not queued.
        /// </summary>
        public void StopHardwareEventListener()
        {
            AccessControlContext.log.Error("Stop hardware event listener");
            try
            {
                this.IsHardwareEventListenerOnline = false;
                // The same rule as the access listener applies: the listener is stopped and
                // disposed in any state before the reference is cleared.
                if (this._hardwareEventListener != null)
                {
                    AccessControlContext.log.Error($"Stop hardware event listener [{this._hardwareEventListener.ListenerName}]");
                    this._hardwareEventListener?.StopListening();
                    this._hardwareEventListener?.Dispose();
                }
                this._hardwareEventListener = null;
            }
            catch (Exception e)
            {
                AccessControlContext.log.Error("Exception caught stopping hardware event listener ",e);
            }
        }

        /// <summary>
        /// When offline it disconnects (errors ignored) and reconnects. When online it sends a
        /// probe query; a failed probe triggers a disconnect, a reconnect and a second probe. If
        /// that also fails, IsApiOnline is cleared and a wrapping exception is thrown to the
        /// caller.
        /// </summary>
        public override void ValidateConnection()
        {
            if (!this.IsApiOnline)
            {
                AccessControlContext.log.Info("API is offline.  Disconnect and reconnect to OnGuard.");
                try
                {
                    this.Disconnect();
                }
                catch (Exception e)
                {
                    AccessControlContext.log.Error("Exception caught disconnecting from OnGuard during reconnect", e);
                }
                // Not caught here, so a failed Connect reaches the caller and IsApiOnline stays
                // false for the next attempt.
                this.Connect();
                this.IsApiOnline = true;
            }
            else
            {
                try
                {
                    // A cheap probe for cardholder ID 0; a null result still counts as success,
                    // since only an exception signals a broken connection.
                    var test = this.ExecuteQuery<Lnl_Cardholder>(c => c.ID == 0).FirstOrDefault();
                    AccessControlContext.log.Debug($"Successfully validated connection to OnGuard getting cardholder ID [{test?.ID}].  API is online");
                }
                catch (Exception ex)
                {
                    AccessControlContext.log.Error("Exception caught validating connection to OnGuard.  Attempting to disconnect and reconnect", ex);
                    try
                    {
                        this.Disconnect();
                    }
                    catch (Exception e)
                    {
                        AccessControlContext.log.Error("Exception caught disconnecting from OnGuard during reconnect",
                            e);
                    }
                    try
                    {
                        this.Connect();
                        var test = this.ExecuteQuery<Lnl_Cardholder>(c => c.ID == 0).FirstOrDefault();
                        AccessControlContext.log.Debug($"Successfully validated connection to OnGuard getting cardholder ID [{test?.ID}].  API is online");
                        this.IsApiOnline = true;
                    }
                    catch (Exception e)
                    {
                        AccessControlContext.log.Error("Exception caught reconnecting to OnGuard during reconnect",
                            e);
                        this.IsApiOnline = false;
                        throw new Exception("Unable to connect to OnGuard API", e);
                    }
                }
            }
        }
  
    }
}
