/*
 * Runs the export as a Windows service. OnStart starts a background task that opens the SQLite
 * database, loads or migrates the configuration, starts the OWIN web host and then loops until a
 * PACS client is online with its workers started. A one-shot ten-minute timer re-arms itself after
 * each check and rebuilds the client when no access event has arrived for ten minutes. PacsClient
 * is a static field shared with the worker classes, which reach it as Service.PacsClient. An
 * interlocked flag keeps the start-up loop and the status check from running two rebuild loops at
 * once.
 */
using System;
using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Security;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using Alrorix.EventExport.Service.Framework;
using log4net;
using Newtonsoft.Json;
using Microsoft.Owin.Hosting;
using Owin;
using Swashbuckle.Application;
using System.Web.Http.Hosting;
using System.Timers;
using Alrorix.EventExport.Pacs;
using Alrorix.EventExport.Pacs.Config;
using Alrorix.EventExport.Pacs.Interfaces;
using Configuration = System.Configuration.Configuration;
using Alrorix.EventExport.Pacs.SQL;
using System.IO;
using DetriosLib.PacsCmn.Exceptions;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json.Converters;

namespace Alrorix.EventExport.Service
{
    [WindowsService("Alrorix.EventExport.Service",
    DisplayName = "Alrorix PACS Exporter",
    Description = "Provides a Web Service to integrate with PACS",
    EventLogSource = "Alrorix.EventExport.Service",
    StartMode = System.ServiceProcess.ServiceStartMode.Automatic)]
    public class Service : IWindowsService, IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Replaced by InitPacsClient on every rebuild, so workers must read it through
        /// Service.PacsClient each time rather than keep a copy.
        /// </summary>
        public static IPacsClient PacsClient;
        /// <summary>
        /// Only used in ParseConfig to read the legacy "UserConfig" section during migration.
        /// </summary>
        static Configuration AppConfig;

        private Workers.PacsAccessEventWorker _pacsAccessEventWorker;
        private Workers.PacsHardwareEventWorker _pacsHardwareEventWorker;
        private Workers.CacheWorker _cacheWorker;
        static System.Timers.Timer _statusTimer;
        /// <summary>
        /// Holds 0 or 1 and is switched with Interlocked.Exchange. A value of 1 means a connection
        /// loop is already running.
        /// </summary>
        private int _initializingPacsClient;

        public static string DbPath { get; set; }

        public void Dispose()
        {
        }

        public void OnStart(string[] args)
        {
            var assembly = Assembly.GetExecutingAssembly();
            var assemblyName = assembly.FullName;
            var assemblyVersion = assembly.GetName().Version;
            // Set to the folder of the executing assembly; ParseConfig also uses it to locate the
            // config files it swaps.
            DbPath = Path.GetDirectoryName(assembly.Location);

            log.Info("****************************************************************************************************");
            log.Info("******************************************** STARTED ***********************************************");
            log.Info(string.Format("DATE: {0}", DateTime.UtcNow));
            log.Info("ASSEMBLY NAME: " + assemblyName);
            log.Info(string.Format("ASSEMBLY VERSION: {0}", assemblyVersion));
            log.Info("CREATED BY: Northwind Systems");
            log.Info("CONTACT: info@vendor.example");
            log.Info("www.vendor.example");
            log.Info("COMPUTER NAME: " + Environment.MachineName);
            log.Info(string.Format("COMPUTER OS: {0}", Environment.OSVersion));
            log.Info("USERNAME: " + Environment.UserDomainName + "\\" + Environment.UserName);
            log.Info("****************************************************************************************************");
            log.Info("****************************************************************************************************");

            try
            {
                // Initialization runs on a thread-pool task, so OnStart returns to the service
                // control manager without waiting for the PACS loop, which can retry indefinitely.
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        InitializeService();
                    }
                    catch (Exception e)
                    {
                        log.Error("Exception caught Initializing Service", e);
                    }
                }).ContinueWith(t =>
                {
                    foreach (var ex in t.Exception.Flatten().InnerExceptions)
                    {
                        log.Error("Start sample worker failed", ex);
                    }
                }, TaskContinuationOptions.OnlyOnFaulted);


                log.Debug("Init timer");
                // Ten minutes is 600000 ms. AutoReset is false, so the timer fires once.
                // CheckStatus restarts it when it finishes, so each interval is counted from the
                // end of the previous check and checks cannot overlap.
                _statusTimer = new System.Timers.Timer(TimeSpan.FromMinutes(10).TotalMilliseconds);
                _statusTimer.Elapsed += CheckStatus;
                _statusTimer.AutoReset = false;
                _statusTimer.Start();
            }
            catch (Exception e)
            {
                log.Error("Error initializing service, service will now stop", e);
                // Only reached if setting up the task or the timer throws.
                Environment.Exit(-1);
            }
        }

        /// <summary>
        /// The order matters: the database comes first because migration reads and writes it, and
        /// the configuration is loaded before the web host and PACS client read
        /// ConfigManager.Configuration. If any step throws, the later steps are skipped, but the
        /// status timer still calls InitPacsClient later.
        /// </summary>
        public async Task InitializeService()
        {
            try
            {
                SqliteClient.Connect();

                ParseConfig();
                InitWebService();
                await InitPacsClient();
            }
            catch (Exception e)
            {
                log.Error("Exception caught initializing service", e);
            }
        }

        private void ParseConfig()
        {
            log.Debug("Parse configuration file");
            try
            {
                // A false result is treated as "no configuration file existed". In that case the
                // process always exits below, either after a migration or after saving a new file.
                if (!ConfigManager.CreateIfNotExists())
                {
                    log.Info("Configuration file created");

                    AppConfig = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                    // The legacy settings come from the "UserConfig" section of the executable's
                    // app.config.
                    var oldConfigSection = AppConfig.GetSection("UserConfig") as UserConfig;
                    if (oldConfigSection != null)
                    {
                        log.Info("Migrate old configuration");

                        ConfigManager.Configuration = new ServiceConfiguration()
                        {
                            WebServiceUsername = oldConfigSection.WebServiceUsername,
                            WebServicePassword = oldConfigSection.WebServicePassword,
                            WebServicePort = oldConfigSection.WebServicePort,
                            QueryInterval = oldConfigSection.QueryInterval,
                            PacsConfig = new DetriosLib.PacsCmn.Configuration.PacsApiJsonConfig()
                            {
                                Server = oldConfigSection.AlrorixPacsConfig.ApiServer,
                                EventsServer = oldConfigSection.AlrorixPacsConfig.EventsApiServer,
                                Username = oldConfigSection.AlrorixPacsConfig.ApiUsername,
                                Password = oldConfigSection.AlrorixPacsConfig.ApiPassword,
                                ApiKey = oldConfigSection.AlrorixPacsConfig.ApiKey,
                                ClientId = oldConfigSection.AlrorixPacsConfig.ClientId,
                                PacsType = oldConfigSection.AlrorixPacsConfig.PacsType
                            },
                            CardholderIdField = oldConfigSection.AlrorixPacsConfig.CardholderIdField,
                            SendAllAccessEvents = oldConfigSection.AlrorixPacsConfig.SendAllAccessEvents,
                            CacheCardholders = oldConfigSection.AlrorixPacsConfig.CacheCardholders
                        };

                        log.Info("Get cardholder field information");
                        // A cardholder field name already stored in the database overrides the one
                        // from app.config. When the database has none but app.config does,
                        // SetConfig is called instead.
                        string fieldName = SqliteClient.GetCardholderFieldName();
                        if (!string.IsNullOrEmpty(fieldName))
                        {
                            ConfigManager.Configuration.CardholderIdField = fieldName;
                        }
                        else if (string.IsNullOrEmpty(fieldName) && !string.IsNullOrEmpty(oldConfigSection.AlrorixPacsConfig.CardholderIdField))
                        {
                            SqliteClient.SetConfig();
                        }

                        log.Info("Save config");
                        ConfigManager.Save();

                        log.Info("Replace app.config with new configuration file");
                        try
                        {
                            // "app.config" replaces the executable's .config file, and the
                            // replaced file is kept as app.config.bak, all in the executable's
                            // folder.
                            File.Replace(Path.Combine(DbPath, "app.config"), Path.Combine(DbPath, "Alrorix.PacsEventExport.Service.exe.config"), Path.Combine(DbPath, "app.config.bak"));
                        }
                        catch (Exception e)
                        {
                            log.Error("Error replacing app.config with new configuration file", e);
                        }

                        // The process ends even after a successful migration, so the migrated file
                        // only takes effect on the next start.
                        Environment.Exit(-1);
                    }
                    else
                    {
                        log.Info("Configuration file not found.  Service cannot start.");
                        // Saves a configuration file before stopping, so that ConfigManager.Load
                        // runs on the next start.
                        ConfigManager.Save();
                        Environment.Exit(-1);
                    }
                }
                else
                {
                    ConfigManager.Load();
                }
            }
            catch (Exception e)
            {
                log.Error("Error reading configuration file. Service cannot start.", e);
                // Rethrown so InitializeService skips the web host and PACS client when there is
                // no usable configuration.
                throw;
            }
        }

        /// <summary>
        /// Tears down any existing client and workers, builds a new client, validates it and starts
        /// the workers. On failure it waits two minutes and tries again, until the client reports
        /// both the API and the access listener online. Called at start-up and by CheckStatus.
        /// </summary>
        private async Task InitPacsClient()
        {
            log.Debug("Initialize Pacs Client");

            // One loop at a time: a status check while the start-up loop is still retrying leaves
            // it to that loop.
            if (Interlocked.Exchange(ref _initializingPacsClient, 1) == 1)
            {
                log.Info("Pacs Client initialization is already running");
                return;
            }

            // CheckStatus clears both flags before calling this method, which makes the loop run
            // again and rebuild a client that still exists.
            while (PacsClient == null || !PacsClient.IsApiOnline || !PacsClient.IsAccessEventListenerOnline)
            {
                try
                {
                    // Each worker is stopped before its listener, and the client is disconnected
                    // last. PacsClient is then set to null so the next block builds a fresh
                    // client.
                    if (PacsClient != null)
                    {
                        log.Debug("PacsClient exists stop the event listeners");
                        _pacsAccessEventWorker?.StopWorker();
                        PacsClient.StopAccessEventListener();

                        _pacsHardwareEventWorker?.StopWorker();
                        PacsClient.StopHardwareEventListener();

                        _cacheWorker?.StopWorker();

                        PacsClient.Disconnect();
                        PacsClient = null;
                    }
                }
                catch (Exception e)
                {
                    log.Error("Exception caught disposing access control context", e);
                }

                try
                {
                    if (PacsClient == null)
                    {
                        // The whole service configuration is attached to the client, which the
                        // workers later read, for example for the stored subscription id.
                        PacsClient = PacsFactory.GetClient(ConfigManager.Configuration.PacsConfig);
                        PacsClient.Configuration = ConfigManager.Configuration;
                    }

                    //Check the pacs client state
                    PacsClient.ValidateConnection();

                    // Worker objects are created once and reused across retries; StartWorker is
                    // called again on every successful pass.
                    if (_pacsAccessEventWorker == null)
                    {
                        _pacsAccessEventWorker = new Workers.PacsAccessEventWorker();
                    }
                    _pacsAccessEventWorker.StartWorker();

                    //Start hardware events if enabled
                    if (ConfigManager.Configuration.EnableHardwareEvents)
                    {
                        if (_pacsHardwareEventWorker == null)
                        {
                            _pacsHardwareEventWorker = new Workers.PacsHardwareEventWorker();
                        }
                        _pacsHardwareEventWorker.StartWorker();
                    }

                    if (_cacheWorker == null)
                    {
                        _cacheWorker = new Workers.CacheWorker();
                    }
                    _cacheWorker.StartWorker();

                    // Leaves the loop right after a successful start, without re-testing the
                    // online flags.
                    break;
                }
                catch (PacsInvalidLicenseException plex)
                {
                    log.Error("Invalid license exception caught.", plex);
                }
                catch (PacsInvalidLoginException loginex)
                {
                    log.Error("Login exception caught. Stop service", loginex);
                    // A login failure ends the process with exit code 1 instead of retrying.
                    Environment.Exit(1);
                }
                catch (Exception e)
                {
                    log.Error("Exception caught getting the Pacs Client.", e);
                }

                log.Info("Pacs Client is not online.  Retry in 2 minutes.");

                // For example, if a pass fails at 10:00, the next attempt starts at about 10:02.
                await Task.Delay(TimeSpan.FromMinutes(2));
            }
            // The flag is cleared only after the loop ends; a call that returned early above never
            // changes it.
            _initializingPacsClient = 0;
        }

        private void InitWebService()
        {
            log.Debug("Initialize Webservice");

            try
            {
                string baseAddress = $"http://+:{ConfigManager.Configuration.WebServicePort}";
                log.Info("Starting web service on [" + baseAddress + "]");

                WebApp.Start<WebApiStartup>(url: baseAddress);
            }
            catch (Exception e)
            {
                // A web host failure is logged only, and InitializeService still goes on to the
                // PACS client.
                log.Error("Exception caught starting host", e);
            }
        }

        /// <summary>
        /// Runs on a timer thread. It rebuilds the client when there is none or when the last
        /// access event is more than ten minutes old, then re-arms the timer.
        /// </summary>
        private async void CheckStatus(object sender, ElapsedEventArgs e)
        {
            log.Debug("Checking pacs client status...");

            try
            {
                // For example, if the last event was at 09:00 and the check runs at 09:11, then
                // 09:10 < 09:11 and the client is rebuilt. At 09:09 it is left alone.
                if (PacsClient == null || PacsClient.LastAccessEventTime.AddMinutes(10) < DateTime.Now)
                {
                    log.Warn("Access Event Listener is null or no events have been received in 10 minutes.  Soft Restart");

                    if (PacsClient != null)
                    {
                        PacsClient.IsAccessEventListenerOnline = false;
                        PacsClient.IsApiOnline = false;
                    }
                    await InitPacsClient();
                }
                else
                {
                    log.Debug(string.Format("Last Access Event [{0}] don't restart", PacsClient.LastAccessEventTime));
                }
            }
            catch (Exception ex)
            {
                log.Error("Exception caught checking status", ex);
            }

            // Re-armed only after the awaited rebuild, or after an exception, has finished.
            _statusTimer.Start();
        }

        public void OnStop()
        {
            log.Error("Service stopping");

            try
            {
                _pacsAccessEventWorker?.StopWorker();
                _pacsHardwareEventWorker?.StopWorker();
                _cacheWorker?.StopWorker();
            }
            catch (Exception e)
            {
                log.Error("Exception caught stopping service", e);
            }
        }

        public void OnPause()
        {
        }

        public void OnContinue()
        {
        }

        public void OnShutdown()
        {
        }

        public void OnCustomCommand(int command)
        {
        }
    }

    /// <summary>
    /// OWIN startup class passed to WebApp.Start; the host calls Configuration once with the app
    /// builder.
    /// </summary>
    public class WebApiStartup
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public void Configuration(IAppBuilder appBuilder)
        {
            HttpConfiguration config = new HttpConfiguration();
            // Maps URLs such as api/{controller}/42 to a controller, with the id segment optional.
            config.Routes.MapHttpRoute("Alrorix", "api/{controller}/{id}", new { id = RouteParameter.Optional });
            // Clears all default formatters and adds only JSON, so XML is not offered.
            config.Formatters.Clear();
            config.Formatters.Add(new JsonMediaTypeFormatter());
            // DefaultContractResolver keeps each C# property name exactly as declared in the JSON,
            // and output is indented.
            config.Formatters.JsonFormatter.SerializerSettings = new JsonSerializerSettings() { ContractResolver = new DefaultContractResolver(), Formatting = Newtonsoft.Json.Formatting.Indented };
            config.EnableSwagger(c => {
                c.SingleApiVersion("v1", "Alrorix Client API");
                // Loads the XML documentation file Swagger.xml from the application base directory
                // to describe the endpoints.
                c.IncludeXmlComments(string.Format(@"{0}\Swagger.xml", AppDomain.CurrentDomain.BaseDirectory));
                // Declares a basic authentication scheme in the Swagger document, and
                // BasicAuthDocumentFilter post-processes the generated document.
                c.BasicAuth("basic").Description("Basic HTTP Authentication");
                c.DocumentFilter<Authentication.BasicAuthDocumentFilter>();
            }).EnableSwaggerUi();

            // Finalizes routes and formatters before the configuration is handed to the OWIN
            // pipeline.
            config.EnsureInitialized();

            appBuilder.UseWebApi(config);
        }
    }

    /// <summary>
    /// Serializes property names in lower case using the current culture; for example,
    /// "CardholderId" becomes "cardholderid".
    /// </summary>
    public class LowercaseContractResolver : DefaultContractResolver
    {
        protected override string ResolvePropertyName(string propertyName)
        {
            return propertyName.ToLower();
        }
    }

    /// <summary>
    /// Serializes property names in upper case using the current culture; for example,
    /// "CardholderId" becomes "CARDHOLDERID".
    /// </summary>
    public class UppercaseContractResolver : DefaultContractResolver
    {
        protected override string ResolvePropertyName(string propertyName)
        {
            return propertyName.ToUpper();
        }
    }
}
