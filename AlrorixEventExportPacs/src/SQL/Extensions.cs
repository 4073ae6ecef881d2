/*
 * Generic extension methods on SqliteConnection that run a record's own SQL: each method reads the
 * statement text by reflection from a named public field on the declared type T, binds every
 * property of the record's runtime type whose "@Name" token appears in that text, prepares the
 * command and runs it. Insert, Update and Delete return the affected row count, and Exists returns
 * whether a scalar count is above zero. The four methods differ only in the field they read and in
 * how they handle null property values.
 */
using log4net;
using Microsoft.Data.Sqlite;
using System;
using System.Linq;
using System.Reflection;

namespace Alrorix.EventExport.Pacs.SQL
{
    public static class Extensions
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Uses the INSERT_STATEMENT field. If T has no such public field, GetField returns null
        /// and the call throws a NullReferenceException before any SQL runs.
        /// </summary>
        public static int Insert<T>(this SqliteConnection conn, T record)
        {
            int result;
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                // The SQL text comes from the declared type T, but the properties come from
                // record.GetType(). For a subclass instance, the subclass properties are matched
                // against the base type's statement.
                cmd.CommandText = typeof(T).GetField("INSERT_STATEMENT").GetValue(record).ToString();

                foreach (var prop in record.GetType().GetProperties())
                {
                    // The match is a substring test, so a property Id is also bound when the SQL
                    // only contains "@IdCard". Null properties are bound as DBNull, as in Update.
                    if (cmd.CommandText.Contains("@" + prop.Name))
                    {
                        cmd.Parameters.AddWithValue("@" + prop.Name, prop.GetValue(record) ?? DBNull.Value);
                    }
                }

                // The command is prepared only after every parameter is added, so the SQL text and
                // parameter set are fixed before execution.
                cmd.Prepare();

                result = cmd.ExecuteNonQuery();
            }
            return result;
        }

        /// <summary>
        /// Unlike the other three methods, Exists catches every failure, logs it and returns false.
        /// A missing field, a bad query and a database error therefore all look like "no such
        /// record" to the caller.
        /// </summary>
        public static bool Exists<T>(this SqliteConnection conn, T record)
        {
            long result = 0;
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                try
                {
                    cmd.CommandText = typeof(T).GetField("EXISTS_QUERY").GetValue(record).ToString();

                    foreach (var prop in record.GetType().GetProperties())
                    {
                        // Null properties are left unbound here, so only non-null values from the
                        // record take part in the lookup.
                        if (cmd.CommandText.Contains("@" + prop.Name) && prop.GetValue(record) != null)
                        {
                            cmd.Parameters.AddWithValue("@" + prop.Name, prop.GetValue(record));
                        }
                    }

                    cmd.Prepare();

                    // The query must return an integer scalar, which SQLite hands back as Int64. A
                    // null or non-integer result makes this cast throw, the catch below runs, and
                    // result stays 0.
                    result = (long)cmd.ExecuteScalar();
                }
                catch (Exception e)
                {
                    log.Error("Exception caught checking if record exists", e);
                }
            }
            // For example, a count of 2 returns true, while a count of 0 or a failed query returns
            // false.
            if (result > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Uses UPDATE_STATEMENT. Every referenced property is bound: non-null values as themselves
        /// and nulls as DBNull, so a null property writes NULL into its column.
        /// </summary>
        public static int Update<T>(this SqliteConnection conn, T record)
        {
            int result;
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = typeof(T).GetField("UPDATE_STATEMENT").GetValue(record).ToString();

                foreach (var prop in record.GetType().GetProperties())
                {
                    if (cmd.CommandText.Contains("@" + prop.Name) && prop.GetValue(record) != null)
                    {
                        cmd.Parameters.AddWithValue("@" + prop.Name, prop.GetValue(record));
                    }
                    else if (cmd.CommandText.Contains("@" + prop.Name) && prop.GetValue(record) == null)
                    {
                        cmd.Parameters.AddWithValue("@" + prop.Name, DBNull.Value);
                    }
                }

                cmd.Prepare();

                result = cmd.ExecuteNonQuery();
            }
            return result;
        }

        /// <summary>
        /// Uses DELETE_STATEMENT and binds only the non-null referenced properties, the same way
        /// Exists does.
        /// </summary>
        public static int Delete<T>(this SqliteConnection conn, T record)
        {
            int result;
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = typeof(T).GetField("DELETE_STATEMENT").GetValue(record).ToString();

                foreach (var prop in record.GetType().GetProperties())
                {
                    if (cmd.CommandText.Contains("@" + prop.Name) && prop.GetValue(record) != null)
                    {
                        cmd.Parameters.AddWithValue("@" + prop.Name, prop.GetValue(record));
                    }
                }

                cmd.Prepare();

                result = cmd.ExecuteNonQuery();
            }
            return result;
        }
    }
}
