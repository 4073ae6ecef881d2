/*
 * Wraps the service's SQLite database in static helpers; each helper opens a connection, makes one
 * Dapper call and disposes the connection. No connection or transaction spans two calls. Connect
 * creates the five tables, and it must run before the other helpers query them.
 * GetCardholderFieldName and SetConfig read and upsert the pacsConfig row of AlrorixConfig, which
 * holds the cardholder id field and the hardware event filter as PacsConfig JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alrorix.EventExport.Pacs.Config;
using Alrorix.EventExport.Pacs.Models;
using Dapper;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;

namespace Alrorix.EventExport.Pacs.SQL
{
    /// <summary>
    /// The service's SQLite database, AlrorixEventExport.db beside the executable (Service.DbPath).
    /// Each call opens its own connection.
    /// </summary>
    public static class SqliteClient
    {
        private const string CREATE_TABLES = @"
            create table if not exists AccessEvent (ID integer primary key autoincrement, eventId text, arrivalTime datetime, badgeId text, cardholderId text, deviceUid text, deviceId text, panelId text, direction text, receivedTime datetime, sentTime datetime);
            create table if not exists HardwareEvent (ID integer primary key autoincrement, eventId text, arrivalTime datetime, deviceUid text, deviceId text, panelId text, subdeviceId text, eventText text, details text, receivedTime datetime, sentTime datetime);
            create table if not exists Reader (ID integer primary key autoincrement, deviceUid text, description text, panelId text, readerId text, sentTime datetime);
            create table if not exists Cardholder (ID integer primary key autoincrement, AlrorixCardholderId text, InternalCardholderId text, LastModifiedTime datetime);
            create table if not exists AlrorixConfig (ID integer primary key autoincrement, type text, config text, lastModifiedTime datetime);";

        private static string ConnectionString => "Data Source=" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AlrorixEventExport.db");

        /// <summary>
        /// Runs once, before the class is first used, and sets up the native SQLite provider that
        /// Microsoft.Data.Sqlite needs before any connection opens.
        /// </summary>
        static SqliteClient()
        {
            SQLitePCL.Batteries_V2.Init();
        }

        /// <summary>
        /// Returns a connection that is already open; the caller owns it and must dispose it.
        /// </summary>
        private static SqliteConnection Open()
        {
            var connection = new SqliteConnection(ConnectionString);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Creates the database file and its tables when they are missing
        /// </summary>
        public static void Connect()
        {
            // "if not exists" makes repeated calls harmless: tables that already exist keep their
            // rows and columns.
            Execute(CREATE_TABLES, null);
        }

        /// <summary>
        /// Returns the number of rows the statement changed, as Dapper reports it. Param may be
        /// null when the SQL has no parameters.
        /// </summary>
        public static int Execute(string sql, object param)
        {
            using (var connection = Open())
            {
                return connection.Execute(sql, param);
            }
        }

        public static List<T> Get<T>(string sql, object param = null)
        {
            using (var connection = Open())
            {
                // ToList materialises the rows before the using block disposes the connection.
                return connection.Query<T>(sql, param).ToList();
            }
        }

        public static int Insert<T>(T record)
        {
            using (var connection = Open())
            {
                return connection.Insert(record);
            }
        }

        public static int Update<T>(T record)
        {
            using (var connection = Open())
            {
                return connection.Update(record);
            }
        }

        public static int Delete<T>(T record)
        {
            using (var connection = Open())
            {
                return connection.Delete(record);
            }
        }

        public static bool Exists<T>(T record)
        {
            using (var connection = Open())
            {
                return connection.Exists(record);
            }
        }

        /// <summary>
        /// The cardholder id field of the stored PACS configuration, or null
        /// </summary>
        public static string GetCardholderFieldName()
        {
            // Reads only the first pacsConfig row. A row whose JSON is the literal null also gives
            // null.
            AlrorixConfig record = Get<AlrorixConfig>("Select * from AlrorixConfig where type = 'pacsConfig'").FirstOrDefault();
            return record == null ? null : JsonConvert.DeserializeObject<PacsConfig>(record.config)?.CardholderIdField;
        }

        /// <summary>
        /// Stores the cardholder id field and hardware event filter of the running configuration
        /// as the PACS configuration
        /// </summary>
        public static void SetConfig()
        {
            string filter = ConfigManager.Configuration.HardwareEventFilter;
            // The filter is split on commas without trimming, so "A, B" gives "A" and " B". An
            // empty or null filter gives a null list.
            string config = JsonConvert.SerializeObject(new PacsConfig
            {
                CardholderIdField = ConfigManager.Configuration.CardholderIdField,
                EventsIncluded = string.IsNullOrEmpty(filter) ? null : filter.Split(',').ToList()
            });
            // Upserts by type: inserts a pacsConfig row when none exists, and otherwise overwrites
            // the first row found.
            AlrorixConfig record = Get<AlrorixConfig>("Select * from AlrorixConfig where type = 'pacsConfig'").FirstOrDefault();
            if (record == null)
            {
                Insert(new AlrorixConfig { type = "pacsConfig", config = config, lastModifiedTime = DateTime.UtcNow });
            }
            else
            {
                record.config = config;
                record.lastModifiedTime = DateTime.UtcNow;
                Update(record);
            }
        }
    }
}
