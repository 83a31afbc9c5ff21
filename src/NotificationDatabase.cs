/*
 * A SQLite journal that sits between the thread receiving notifications and the reader that queues
 * them. Each index gets its own database file, and every method opens and closes a fresh
 * connection. Producers insert rows, in batches or singly, inside one transaction and then signal
 * an AutoResetEvent. The consumer reads up to 1000 of the oldest rows by MTime, waits on that
 * event only when it finds none, and later deletes the rows it handled by rowid. Any database
 * error caught in these methods is logged and ends the whole process.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Threading;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using static System.IO.Enumeration.FileSystemEntry;

namespace pdrcmd
{
    public class NotificationDatabase
    {
        private GlobalSettings _settings;
        private int dbIndex;
        /// <summary>
        /// Overwritten on every GetConnection call with pdr_journal_&lt;index&gt;.db.
        /// </summary>
        private string dbName;
        private Logger _logger;
        /// <summary>
        /// Starts signaled, so the first GetNotifications call that finds the table empty returns
        /// at once. After that, each Set releases at most one waiter, and several Sets with nobody
        /// waiting collapse into one signal.
        /// </summary>
        private AutoResetEvent notificationAddedEvent;

        public NotificationDatabase(GlobalSettings settings, int databaseIndex, Logger logger)
        {
            _settings = settings;
            dbIndex = databaseIndex;
            _logger = logger;

            // Creating the schema here lets every later insert, read and delete assume that the
            // Notifications table and its MTime index exist.
            CreateTables();

            notificationAddedEvent = new AutoResetEvent(true);
        }

        private SqliteConnection GetConnection()
        {
            SqliteConnection connection = null;

            try
            {
                var builder = new SqliteConnectionStringBuilder();
                // Example: index 2 gives pdr_journal_2.db under DatabasePath. Separate indexes
                // never share a journal.
                dbName = "pdr_journal_" + dbIndex.ToString() + ".db";
                builder.DataSource = Path.Combine(_settings.DatabasePath, dbName);
                connection = new SqliteConnection(builder.ConnectionString);
                connection.DefaultTimeout = Constants.DATABASE_TIMEOUT; // seconds
            }
            catch (Exception e)
            {
                _logger.LogError("Failed to create database connection (GetConnection): " + e.Message);
                ReportDatabaseFailure();
            }
            // This is null only when construction failed, and in that case ReportDatabaseFailure
            // has already ended the process.
            return connection;
        }

        private void CreateTables()
        {
            using (var connection = GetConnection())
            {
                try
                {
                    // IF NOT EXISTS keeps rows from earlier runs, so journaled notifications that
                    // were not yet handled survive a restart. The MTime index supports the ORDER
                    // BY MTime read.
                    string notificationTable = "CREATE TABLE IF NOT EXISTS Notifications (ObjPath TEXT, BucketName TEXT, ETag TEXT, Size NUMERIC, MTime NUMERIC, EventType INTEGER)";
                    connection.Open();
                    SqliteCommand command = new SqliteCommand(notificationTable, connection);
                    command.ExecuteNonQuery();
                    command = new SqliteCommand("CREATE INDEX IF NOT EXISTS idx_notification_mtime ON Notifications(MTime)", connection);
                    command.ExecuteNonQuery();
                    connection.Close();
                }
                catch (Exception e)
                {
                    _logger.LogError("Failed to create database table (CreateTables): " + e.Message);
                    ReportDatabaseFailure();
                }
            }
        }

        public void AddNotification(NotificationDetail notification)
        {
            using (var connection = GetConnection())
            {
                try
                {
                    connection.Open();
                    SqliteCommand command = new SqliteCommand();
                    SqliteTransaction transaction = connection.BeginTransaction();
                    command.Connection = connection;
                    command.Transaction = transaction;
                    try
                    {
                        command.Parameters.Clear();
                        command.CommandText = "INSERT INTO Notifications ('ObjPath', 'BucketName', 'ETag', 'Size', 'MTime', 'EventType') VALUES (@param1, @param2, @param3, @param4, @param5, @param6)";
                        command.Parameters.AddWithValue("@param1", notification.ObjectKey);
                        command.Parameters.AddWithValue("@param2", notification.BucketName);
                        command.Parameters.AddWithValue("@param3", notification.ETag);
                        command.Parameters.AddWithValue("@param4", notification.ObjectLength);
                        command.Parameters.AddWithValue("@param5", notification.ModificationTime);
                        command.Parameters.AddWithValue("@param6", (int)notification.NotificationType);
                        command.ExecuteNonQuery();
                        transaction.Commit();

                        // The signal is sent only after the commit, so a reader it wakes can see
                        // the new row. The rollback path never signals.
                        notificationAddedEvent.Set();
                    }
                    catch (Exception e)
                    {
                        transaction.Rollback();
                        _logger.LogError("Failed to add notification to database (AddNotification): " + e.Message);
                        ReportDatabaseFailure();
                    }
                    finally
                    {
                        connection.Close();
                    }
                }
                catch (Exception e)
                {
                    _logger.LogError("Failed to add notification to database (AddNotification): " + e.Message);
                    ReportDatabaseFailure();
                }
            }
        }

        /// <summary>
        /// Stores the whole list in one transaction. Either every row is kept, or on any error none
        /// is and the process exits. An empty list commits nothing but still signals the event.
        /// </summary>
        public void AddNotifications(List<NotificationDetail> notificationList)
        {
            using (var connection = GetConnection())
            {
                try
                {
                    connection.Open();
                    SqliteCommand command = new SqliteCommand();
                    SqliteTransaction transaction = connection.BeginTransaction();
                    command.Connection = connection;
                    command.Transaction = transaction;
                    try
                    {
                        command.CommandText = "INSERT INTO Notifications ('ObjPath', 'BucketName', 'ETag', 'Size', 'MTime', 'EventType') VALUES (@param1, @param2, @param3, @param4, @param5, @param6)";
                        foreach(var notification in notificationList)
                        {
                            // One command is reused for all rows. Clearing its parameters for each
                            // row keeps values from the previous row from carrying over.
                            command.Parameters.Clear();
                            command.Parameters.AddWithValue("@param1", notification.ObjectKey);
                            command.Parameters.AddWithValue("@param2", notification.BucketName);
                            command.Parameters.AddWithValue("@param3", notification.ETag);
                            command.Parameters.AddWithValue("@param4", notification.ObjectLength);
                            command.Parameters.AddWithValue("@param5", notification.ModificationTime);
                            command.Parameters.AddWithValue("@param6", (int)notification.NotificationType);
                            command.ExecuteNonQuery();
                        }
                        transaction.Commit();

                        notificationAddedEvent.Set();
                    }
                    catch (Exception e)
                    {
                        transaction.Rollback();
                        _logger.LogError("Failed to add notifications to database (AddNotifications): " + e.Message);
                        ReportDatabaseFailure();
                    }
                    finally
                    {
                        connection.Close();
                    }
                }
                catch (Exception e)
                {
                    _logger.LogError("Failed to add notifications to database (AddNotifications): " + e.Message);
                    ReportDatabaseFailure();
                }
            }
        }

        /// <summary>
        /// Removes rows by the rowid that GetNotifications put in DbRowId, all in one transaction.
        /// Rows not in the list remain for the next read. Deleting does not signal the event.
        /// </summary>
        public void DeleteNotifications(List<NotificationDetail> notificationList)
        {
            using (var connection = GetConnection())
            {
                try
                {
                    connection.Open();
                    SqliteCommand command = new SqliteCommand();
                    SqliteTransaction transaction = connection.BeginTransaction();
                    command.Connection = connection;
                    command.Transaction = transaction;
                    try
                    {
                        command.CommandText = "DELETE FROM Notifications WHERE rowid=@param1";
                        foreach (var notification in notificationList)
                        {
                            command.Parameters.Clear();
                            command.Parameters.AddWithValue("@param1", notification.DbRowId);
                            command.ExecuteNonQuery();
                        }
                        transaction.Commit();
                    }
                    catch (Exception e)
                    {
                        transaction.Rollback();
                        _logger.LogError("Failed to delete files from database (DeleteFiles): " + e.Message);
                        ReportDatabaseFailure();
                    }
                    finally
                    {
                        connection.Close();
                    }
                }
                catch (Exception e)
                {
                    _logger.LogError("Failed to delete files from database (DeleteFiles): " + e.Message);
                    ReportDatabaseFailure();
                }
            }
        }

        /// <summary>
        /// Reads without removing anything, so a row stays in the journal until the caller deletes
        /// it. When the query finds nothing, the method blocks for up to timeout milliseconds
        /// waiting for an insert signal. It then returns the empty list without querying again, so
        /// the caller must call back.
        /// </summary>
        public List<NotificationDetail> GetNotifications(int timeout)
        {
            List<NotificationDetail> notificationList = new List<NotificationDetail>();

            using (var connection = GetConnection())
            {
                try
                {
                    connection.Open();
                    SqliteCommand command = new SqliteCommand();
                    command.Connection = connection;

                    command.Parameters.Clear();
                    // The LIMIT bounds a single pass. With 2500 rows queued, a caller that deletes
                    // what it gets sees 1000, then 1000, then 500.
                    command.CommandText = "SELECT rowid, ObjPath, BucketName, ETag, Size, MTime, EventType FROM Notifications ORDER BY MTime LIMIT 1000";

                    SqliteDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        NotificationDetail notification = new NotificationDetail();
                        notification.DbRowId = reader.GetInt64(0);

                        // A NULL column leaves the NotificationDetail default in place. The rowid
                        // is never NULL, so it is read without a check.
                        if (!reader.IsDBNull(1)) { notification.ObjectKey = reader.GetString(1); }
                        if (!reader.IsDBNull(2)) { notification.BucketName = reader.GetString(2); }
                        if (!reader.IsDBNull(3)) { notification.ETag = reader.GetString(3); }
                        if (!reader.IsDBNull(4)) { notification.ObjectLength = reader.GetInt64(4); }
                        if (!reader.IsDBNull(5)) { notification.ModificationTime = reader.GetInt64(5); }
                        // The column stores the integer value that the inserts cast from the enum,
                        // so it casts straight back.
                        if (!reader.IsDBNull(6)) { notification.NotificationType = (NotificationEventType)reader.GetInt32(6); }

                        notificationList.Add(notification);
                    }
                    connection.Close();
                }
                catch (Exception e)
                {
                    _logger.LogError("Failed to get notification from database (GetNotifications): " + e.Message);
                    ReportDatabaseFailure();
                }
            }

            if (notificationList.Count == 0)
            {
                notificationAddedEvent.WaitOne(timeout);
            }

            return notificationList;
        }

        /// <summary>
        /// Ends the process with exit code 1 after printing to the console. Code after any call to
        /// this method never runs, which is why each failing transaction is rolled back and logged
        /// first.
        /// </summary>
        private void ReportDatabaseFailure()
        {
            Console.WriteLine("\nApplication stopped after database failure.");
            Environment.Exit(1);    
        }
    }
}
