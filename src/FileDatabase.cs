/*
 * Keeps per-file transfer state and running totals in a SQLite file, one file per database index,
 * and ends the process whenever one of its methods catches a database exception. The constructor
 * creates the Files and Statistics tables, seeds a single statistics row, and then loads that row
 * into an in-memory counter object. Each method opens its own short-lived connection. The batch
 * methods lock the counter object and write file rows and updated totals in one transaction, so
 * the Statistics row moves with the rows they change. A retry pass pages through failed or pending
 * rows by path, and UpdateRecursiveFiles stamps rows under directory entries with the current
 * sequence number so they drop out of that page query.
 */
using System;
using System.ComponentModel.Design;
using System.Runtime;
using System.Data;
using System.IO;
using System.Text.Json;
using Confluent.Kafka;
using System.Net.Http;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.Runtime;
using Microsoft.Data.Sqlite;

namespace pdrcmd
{
    /// <summary>
    /// Wraps one SQLite database file. Callers choose the file through the index passed to the
    /// constructor, and every failure caught here ends the process instead of being returned.
    /// </summary>
    public class FileDatabase
    {
        /// <summary>
        /// In-memory copy of the Statistics row, loaded once in the constructor. AddFiles,
        /// UpdateFileStatusTrans and DeleteFiles change it, write it back to the table, and use it
        /// as their lock object, so it must never be reassigned after construction.
        /// </summary>
        private dbStatistics globalStatistics;

        /// <summary>
        /// Supplies DatabasePath, the folder that holds the database file.
        /// </summary>
        private GlobalSettings _settings;
        // If database is is divided, dbIndex will be greater than the default value 0
        private int dbIndex;
        /// <summary>
        /// Set on every GetConnection call to the file name built from dbIndex; nothing else in
        /// this class reads it.
        /// </summary>
        private string dbName;
        private Logger _logger;

        /// <summary>
        /// The order matters: the tables and the seed statistics row must exist before
        /// GetStatistics reads them into globalStatistics.
        /// </summary>
        public FileDatabase(GlobalSettings settings, int databaseIndex, Logger logger)
        {
            _settings = settings;
            dbIndex = databaseIndex;
            _logger = logger;
            // Safe to run against an existing file, because every statement uses IF NOT EXISTS and
            // the seed row is added only when the Statistics table is empty.
            CreateTables();
            // Reads every Statistics row and keeps the values of the last one. Since CreateTables
            // seeds a single row with ID '1', that is normally the row that later UPDATE ... WHERE
            // ID statements target.
            globalStatistics = GetStatistics();
        }

        /// <summary>
        /// Get a database connection.
        /// </summary>
        /// <returns>Instance of database connection.</returns>
        private SqliteConnection GetConnection()
        {
            // Stays null only if building the connection throws, and in that case
            // ReportDatabaseFailure exits before the null reaches a caller.
            SqliteConnection sqConnection = null;
            try
            {
                var connectionDefinition = new SqliteConnectionStringBuilder();
                // Each index maps to its own file. For example, index 0 gives pdr_files_0.db and
                // index 3 gives pdr_files_3.db, both inside DatabasePath.
                dbName = $"pdr_files_{dbIndex.ToString()}.db";
                connectionDefinition.DataSource = Path.Combine(_settings.DatabasePath, dbName);
                sqConnection = new SqliteConnection(connectionDefinition.ConnectionString);
                // Sets the default command timeout, in seconds, for every command created on this
                // connection.
                sqConnection.DefaultTimeout = Constants.DATABASE_TIMEOUT;
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to create database connection (GetConnection): " + ex.Message);
                // Environment.Exit inside this call does not return, so the return below is
                // reached only on success.
                ReportDatabaseFailure();
            }
            return sqConnection;
        }

        /// <summary>
        /// Create database tables if not found.
        /// </summary>
        private void CreateTables()
        {
            // The connection is disposed at the end of this block, even when a statement throws.
            using (var sqConnection = GetConnection())
            {
                try
                {
                    // The Files table has no primary key or unique constraint, so the same
                    // RelSrcPath can be stored more than once. Lookups by path can return several
                    // rows, and deletes by path remove all of them.
                    var sqCmd = "CREATE TABLE IF NOT EXISTS Files (RelSrcPath TEXT, Type INTEGER, Size NUMERIC, MTime NUMERIC, JobSeqNum INTEGER, Status INTEGER, Reason TEXT)";
                    sqConnection.Open();
                    new SqliteCommand(sqCmd, sqConnection).ExecuteNonQuery();

                    // Supports the exact-path lookups, the deletes, and the RelSrcPath ordering
                    // and range filter used for paging.
                    var sqIndex = "CREATE INDEX IF NOT EXISTS idx_files_srcpath ON " + "Files(RelSrcPath)";
                    new SqliteCommand(sqIndex, sqConnection).ExecuteNonQuery();

                    sqIndex = "CREATE INDEX IF NOT EXISTS idx_files_status ON " + "Files(Status)";
                    new SqliteCommand(sqIndex, sqConnection).ExecuteNonQuery();

                    // Partial index that covers only directory rows, which MapFileType reads as
                    // Type 1. It serves the directory subquery in UpdateRecursiveFiles.
                    sqIndex = "CREATE INDEX IF NOT EXISTS idx_directories ON " + "Files(Type, RelSrcPath) WHERE Type=1";
                    new SqliteCommand(sqIndex, sqConnection).ExecuteNonQuery();

                    // Holds the running totals. ID is text, and the seed row uses '1'.
                    sqCmd = "CREATE TABLE IF NOT EXISTS Statistics (ID TEXT, SucceedFiles NUMERIC, FailedFiles NUMERIC, SucceedBytes NUMERIC)";
                    new SqliteCommand(sqCmd, sqConnection).ExecuteNonQuery();

                    // Closed before the check below, because HasDataEntry and
                    // AddEmptyStatisticsRow each open their own connection to the same file.
                    sqConnection.Close();

                    // Seeds the row only on first creation. Adding a second row would leave
                    // GetStatistics reading whichever row comes last.
                    if (!HasDataEntry("Statistics"))
                    {
                        AddEmptyStatisticsRow();
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError("Failed to create database table (CreateTables): " + ex.Message);
                    ReportDatabaseFailure();
                }
            }
        }

        /// <summary>
        /// Get the directories whose status is failed.
        /// </summary>
        /// <returns>A list of failed directories.</returns>
        public List<File> GetFailedDirectoryList()
        {     
            // Returns an empty list when no directory has failed.
            var dirStatusList = new List<File>();
            using (var sqConnection = GetConnection())
            {
                try
                {
                    sqConnection.Open();
                    var sqCmd = new SqliteCommand();
                    sqCmd.Connection = sqConnection;
                    sqCmd.Parameters.Clear();
                    // SELECT * yields columns in table order: path, type, size, mtime, sequence
                    // number, status, reason. The ordinal reads below depend on that order.
                    sqCmd.CommandText = "SELECT * FROM Files WHERE Type=@param1 AND Status=@param2";
                    sqCmd.Parameters.AddWithValue("@param1", (int)FileType.DIR);
                    sqCmd.Parameters.AddWithValue("@param2", (int)Status.FAILED);
                    // Reads every matching row with no LIMIT.
                    var sqReader = sqCmd.ExecuteReader();                
                    while (sqReader.Read())
                    {
                        var dirInfo = new File();
                        // Each column is checked for NULL before it is read, so a NULL leaves the
                        // default value of that File property in place.
                        if (!sqReader.IsDBNull(0))
                        {
                            dirInfo.RelativePath = sqReader.GetString(0);
                        }
                        if (!sqReader.IsDBNull(1))
                        {
                            dirInfo.Type = MapFileType(sqReader.GetInt32(1));
                        }
                        if (!sqReader.IsDBNull(2))
                        {
                            dirInfo.Size = sqReader.GetInt64(2);
                        }
                        if (!sqReader.IsDBNull(3))
                        {
                            dirInfo.LastModifiedTime = sqReader.GetInt64(3);
                        }
                        if (!sqReader.IsDBNull(4))
                        {
                            dirInfo.JobSeqNum = sqReader.GetInt32(4);
                        } 
                        if( !sqReader.IsDBNull(5))
                        {
                            dirInfo.Status = MapStatus(sqReader.GetInt32(5));
                        }
                        if (!sqReader.IsDBNull(6))
                        {
                            dirInfo.FailureReason = MapStrToFailureCategory(sqReader.GetString(6));
                        }
                        // These rows come from the database, but unlike
                        // GetFailedDirectoryOrFileList this method does not set IsEntryExist on
                        // them.
                        dirStatusList.Add(dirInfo);
                    }
                    sqConnection.Close();                  
                }
                catch (Exception ex)
                {
                    _logger.LogError("Failed to get file from database (GetFailedDirectoryList): " + ex.Message);
                    ReportDatabaseFailure();
                }
            }
            return dirStatusList;
        }

        /// <summary>
        /// Stamps curSeqNum onto failed or pending rows that sit beneath some directory row.
        /// GetFailedDirectoryOrFileList then skips those rows, because it returns only rows whose
        /// JobSeqNum is lower than the sequence number it is given.
        /// </summary>
        public void UpdateRecursiveFiles(int curSeqNum)
        {
            using (var sqConnection = GetConnection())
            {
                try
                {
                    sqConnection.Open();
                    var sqCmd = new SqliteCommand();
                    sqCmd.Connection = sqConnection;
                    sqCmd.Parameters.Clear();
                    // Status 0 and 2 are the values MapStatus reads as FAILED and PENDING. The
                    // empty path is excluded from the update itself. A row qualifies when any
                    // directory row has an empty path, or when its own path starts with a
                    // directory's path followed by the separator. For example, with directory
                    // "docs" and separator '/', "docs/a.txt" and "docs/x/b.txt" match, but
                    // "docs2/c.txt" does not.
                    sqCmd.CommandText = "UPDATE Files SET JobSeqNum=@param1 WHERE (Status=0 OR Status=2) AND RelSrcPath<>'' AND EXISTS ( SELECT 1 FROM Files AS B WHERE B.Type=1 AND ( B.RelSrcPath='' OR Files.RelSrcPath LIKE B.RelSrcPath || @param2 || '%') )";
                    sqCmd.Parameters.AddWithValue("@param1", curSeqNum);
                    // The platform separator is bound as a parameter, so the prefix pattern uses
                    // '/' or '\' to match how the paths were stored on this platform.
                    sqCmd.Parameters.AddWithValue("@param2", Path.DirectorySeparatorChar);
                    sqCmd.ExecuteNonQuery();

                    sqConnection.Close();
                }
                catch (Exception ex)
                {
                    _logger.LogError("Failed to get file from database (UpdateRecursiveFiles): " + ex.Message);
                    ReportDatabaseFailure();
                }
            }
        }

        /// <summary>
        /// Returns one page of up to 1000 failed or pending rows from earlier runs, in RelSrcPath
        /// order. Pass null for the first page, then pass the last path of the previous page. An
        /// empty list means no rows are left.
        /// </summary>
        public List<File> GetFailedDirectoryOrFileList(int curSeqNum, string lastQueriedFilePath)
        {
            var dirFileStatusList = new List<File>();
            using (var sqConnection = GetConnection())
            {
                try
                {
                    sqConnection.Open();
                    var sqCmd = new SqliteCommand();
                    sqCmd.Connection = sqConnection;
                    sqCmd.Parameters.Clear();

                    // Paging works by key rather than by offset, so rows updated between calls do
                    // not shift later pages. For example, if a page ends at "b/z.txt", the next
                    // call returns only paths that sort after it.
                    if (lastQueriedFilePath == null)
                    {
                        // JobSeqNum < curSeqNum excludes rows already stamped in this run, whether
                        // by UpdateRecursiveFiles or by an earlier status update that stored the
                        // current sequence number.
                        sqCmd.CommandText = "SELECT * FROM Files WHERE JobSeqNum < @param1 AND (Status=@param2 OR Status=@param3) ORDER BY RelSrcPath LIMIT 1000";
                        sqCmd.Parameters.AddWithValue("@param1", curSeqNum);
                        sqCmd.Parameters.AddWithValue("@param2", (int)Status.PENDING);
                        sqCmd.Parameters.AddWithValue("@param3", (int)Status.FAILED);
                    }
                    else
                    {
                        // The comparison is a plain string comparison, so "a10" sorts before "a2".
                        // The caller must pass back exactly the RelativePath of the last row it
                        // received.
                        sqCmd.CommandText = "SELECT * FROM Files WHERE JobSeqNum < @param1 AND RelSrcPath > @param2 AND (Status=@param3 OR Status=@param4) ORDER BY RelSrcPath LIMIT 1000";
                        sqCmd.Parameters.AddWithValue("@param1", curSeqNum);
                        sqCmd.Parameters.AddWithValue("@param2", lastQueriedFilePath);
                        sqCmd.Parameters.AddWithValue("@param3", (int)Status.PENDING);
                        sqCmd.Parameters.AddWithValue("@param4", (int)Status.FAILED);
                    }

                    var sqReader = sqCmd.ExecuteReader();
                    while (sqReader.Read())
                    {
                        var dirFileInfo = new File();
                        if (!sqReader.IsDBNull(0))
                        {
                            dirFileInfo.RelativePath = sqReader.GetString(0);
                        }
                        if (!sqReader.IsDBNull(1))
                        {
                            dirFileInfo.Type = MapFileType(sqReader.GetInt32(1));
                        }
                        if (!sqReader.IsDBNull(2))
                        {
                            dirFileInfo.Size = sqReader.GetInt64(2);
                        }
                        if (!sqReader.IsDBNull(3))
                        {
                            dirFileInfo.LastModifiedTime = sqReader.GetInt64(3);
                        }
                        if (!sqReader.IsDBNull(4))
                        {
                            dirFileInfo.JobSeqNum = sqReader.GetInt32(4);
                        }
                        if (!sqReader.IsDBNull(5))
                        {
                            dirFileInfo.Status = MapStatus(sqReader.GetInt32(5));
                        }
                        if (!sqReader.IsDBNull(6))
                        {
                            dirFileInfo.FailureReason = MapStrToFailureCategory(sqReader.GetString(6));
                        }

                        // Marks the object as already stored. AddFiles then skips inserting it,
                        // and UpdateFileStatusTrans uses the flag to avoid counting a failure
                        // twice.
                        dirFileInfo.IsEntryExist = true;
                        // A row that was pending never entered the failed total, so
                        // UpdateFileStatusTrans must count it as a new failure if it fails again.
                        if (dirFileInfo.Status == Status.PENDING) {
                            dirFileInfo.IsPrevPendingFile = true;
                        }

                        dirFileStatusList.Add(dirFileInfo);
                    }
                    sqConnection.Close();
                }
                catch (Exception ex)
                {
                    _logger.LogError("Failed to get file from database (GetFailedDirectoryOrFileList): " + ex.Message);
                    ReportDatabaseFailure();
                }
            }
            return dirFileStatusList;
        }

        /// <summary>
        /// Get a list of directory objects of a certain type by calling sql query and invoke callback methods to write/handle each data tuple.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="writeProtocol"></param>
        /// <param name="writer"></param>
        public void GetFileListByProtocolType(ProtocolType type, ProtocolManager.WriteProtocol writeProtocol, StreamWriter writer)
        {
            // Streams rows to writeProtocol one at a time instead of building a list, so memory
            // use does not grow with the number of rows.
            using (var sqConnection = GetConnection())
            {
                try
                {
                    sqConnection.Open();
                    var sqCmd = new SqliteCommand();
                    sqCmd.Connection = sqConnection;
                    sqCmd.Parameters.Clear();

                    // SUCCESS selects completed rows; FAILURES selects failed and pending rows;
                    // any other type selects every row.
                    if (type == ProtocolType.SUCCESS)
                    {
                        sqCmd.CommandText = "SELECT RelSrcPath, Type, Status, Reason FROM Files WHERE Status=@param1";
                        sqCmd.Parameters.AddWithValue("@param1", (int)Status.COMPLETED);
                    }
                    else if (type == ProtocolType.FAILURES)
                    {
                        sqCmd.CommandText = "SELECT RelSrcPath, Type, Status, Reason FROM Files WHERE Status IN (@param1,@param2)";
                        sqCmd.Parameters.AddWithValue("@param1", (int)Status.FAILED);
                        sqCmd.Parameters.AddWithValue("@param2", (int)Status.PENDING);
                    }
                    else
                    {
                        // Default: Select All
                        sqCmd.CommandText = "SELECT RelSrcPath, Type, Status, Reason FROM Files";
                    }

                    // Only four columns are selected here, so the ordinals below are 0 to 3, not
                    // the table positions used by the SELECT * methods.
                    var sqReader = sqCmd.ExecuteReader();

                    while (sqReader.Read())
                    {
                        var fileInfo = new File();
                        if (!sqReader.IsDBNull(0))
                        {
                            fileInfo.RelativePath = sqReader.GetString(0);
                        }
                        if (!sqReader.IsDBNull(1))
                        {
                            fileInfo.Type = MapFileType(sqReader.GetInt32(1));
                        }
                        if (!sqReader.IsDBNull(2))
                        {
                            fileInfo.Status = MapStatus(sqReader.GetInt32(2));
                        }
                        if (!sqReader.IsDBNull(3))
                        {
                            fileInfo.FailureReason = MapStrToFailureCategory(sqReader.GetString(3));
                        }

                        // The callback runs while the reader is still open. An exception thrown
                        // inside it lands in the catch below and ends the process.
                        writeProtocol(fileInfo, writer);
                    }

                    sqConnection.Close();
                }
                catch (Exception ex)
                {
                    _logger.LogError("Failed to get file from database (GetFileListByProtocolType): " + ex.Message);
                    ReportDatabaseFailure();
                }
            }
        }

        /// <summary>
        /// Returns 0 when no row is pending.
        /// </summary>
        public int GetPendingFileCount()
        {
            var pendingFileCnt = 0;
            using (var sqConnection = GetConnection())
            {
                try
                {
                    sqConnection.Open();
                    var sqCmd = new SqliteCommand();
                    sqCmd.Connection = sqConnection;
                    sqCmd.Parameters.Clear();

                    // COUNT(*) always returns exactly one row, so the loop below runs once.
                    sqCmd.CommandText = "SELECT COUNT(*) AS PendingCnt FROM Files WHERE Status=@param1";
                    sqCmd.Parameters.AddWithValue("@param1", (int)Status.PENDING);

                    var sqReader = sqCmd.ExecuteReader();

                    while (sqReader.Read())
                    {
                        if (!sqReader.IsDBNull(0))
                        {
                            // Read by alias rather than by ordinal. The value is converted to a
                            // 32-bit int and would overflow above int.MaxValue rows.
                            pendingFileCnt = System.Convert.ToInt32(sqReader["PendingCnt"]);
                        }
                    }

                    sqConnection.Close();
                }
                catch (Exception ex)
                {
                    _logger.LogError("Failed to get pending file count from database (GetPendingFileCount): " + ex.Message);
                    ReportDatabaseFailure();
                }
            }
            return pendingFileCnt;
        }

        /// <summary>
        /// Find directory or file info by relative path (case-sensitive match).
        /// </summary>
        /// <param name="relPath"></param>
        public List<File> GetFileInfoByPath(string relPath)
        {
            // An empty list means the path is not stored. More than one entry is possible because
            // RelSrcPath is not unique.
            var dirInfoList = new List<File>();
            using (var sqConnection = GetConnection())
            {
                try
                {
                    sqConnection.Open();
                    var sqCmd = new SqliteCommand();
                    sqCmd.Connection = sqConnection;
                    sqCmd.Parameters.Clear();
                    // The comparison uses SQLite's default binary collation, with no wildcard
                    // handling.
                    sqCmd.CommandText = "SELECT * FROM Files WHERE RelSrcPath=@param1";
                    sqCmd.Parameters.AddWithValue("@param1", relPath);
                    var sqReader = sqCmd.ExecuteReader();

                    while (sqReader.Read())
                    {
                        var dirInfo = new File();
                        if (!sqReader.IsDBNull(0))
                        {
                            dirInfo.RelativePath = sqReader.GetString(0);
                        }
                        if (!sqReader.IsDBNull(1))
                        {
                            dirInfo.Type = MapFileType(sqReader.GetInt32(1));
                        }
                        if (!sqReader.IsDBNull(2))
                        {
                            dirInfo.Size = sqReader.GetInt64(2);
                        }
                        if (!sqReader.IsDBNull(3))
                        {
                            dirInfo.LastModifiedTime = sqReader.GetInt64(3);
                        }
                        if (!sqReader.IsDBNull(4))
                        {
                            dirInfo.JobSeqNum = sqReader.GetInt32(4);
                        }
                        if (!sqReader.IsDBNull(5))
                        {
                            dirInfo.Status = MapStatus(sqReader.GetInt32(5));
                        }
                        if (!sqReader.IsDBNull(6))
                        {
                            dirInfo.FailureReason = MapStrToFailureCategory(sqReader.GetString(6));
                        }

                        dirInfoList.Add(dirInfo);
                    }

                    sqConnection.Close();
                }
                catch (Exception ex)
                {
                    _logger.LogError("Failed to get file from database (GetFileInfoByPath): " + ex.Message);
                    ReportDatabaseFailure();
                }
            }
            return dirInfoList;
        }

        /// <summary>
        /// Create file object and add to database.
        /// </summary>
        /// <param name="fileInfo"></param>
        public void AddFile(File fileInfo)
        {
            // Inserts a single row in its own implicit transaction. It neither checks for an
            // existing row with the same path nor changes the statistics.
            using (var sqConnection = GetConnection())
            {
                try
                {
                    sqConnection.Open();
                    var sqCmd = new SqliteCommand();
                    sqCmd.Connection = sqConnection;
                    sqCmd.Parameters.Clear();
                    // Same column order as the batch insert in AddFiles.
                    sqCmd.CommandText = "INSERT INTO Files ('RelSrcPath','Type','Size','MTime','JobSeqNum','Status','Reason') VALUES (@param1, @param2, @param3, @param4, @param5, @param6, @param7)";
                    sqCmd.Parameters.AddWithValue("@param1", fileInfo.RelativePath);
                    sqCmd.Parameters.AddWithValue("@param2", (int)fileInfo.Type);
                    sqCmd.Parameters.AddWithValue("@param3", fileInfo.Size);
                    sqCmd.Parameters.AddWithValue("@param4", fileInfo.LastModifiedTime);
                    sqCmd.Parameters.AddWithValue("@param5", fileInfo.JobSeqNum);
                    sqCmd.Parameters.AddWithValue("@param6", (int)fileInfo.Status);
                    // An UNKNOWN reason is stored as an empty string, which
                    // MapStrToFailureCategory reads back as UNKNOWN.
                    sqCmd.Parameters.AddWithValue("@param7", MapFailureCategoryToString(fileInfo.FailureReason));
                    sqCmd.ExecuteNonQuery();
                    sqConnection.Close();
                }
                catch (Exception ex)
                {
                    _logger.LogError("Failed to add file to database (AddFile): " + ex.Message);
                    ReportDatabaseFailure();
                }
            }
        }

        /// <summary>
        /// Permanent file removal based on file path.
        /// </summary>
        /// <param name="filePath"></param>
        public void RemoveFile(string filePath)
        {
            // Leaves the statistics unchanged, whatever the status of the deleted rows.
            using (var sqConnection = GetConnection())
            {
                try
                {
                    sqConnection.Open();
                    var sqCmd = new SqliteCommand();
                    sqCmd.Connection = sqConnection;
                    // Removes every row with this path, regardless of size or modification time.
                    sqCmd.CommandText = "DELETE FROM Files WHERE RelSrcPath=@param1";
                    sqCmd.Parameters.AddWithValue("@param1", filePath);
                    sqCmd.ExecuteNonQuery();
                    sqConnection.Close();
                }
                catch (Exception ex)
                {
                    _logger.LogError("Failed to remove directory from database (RemoveFile): " + ex.Message);
                    ReportDatabaseFailure();
                }
            }
        }

        /// <summary>
        /// Add files batch
        /// </summary>
        /// <param name="fileList"></param>
        public void AddFiles(List<File> fileList, Boolean bUpdateStatistics = false)
        {
            // The lock keeps concurrent batch calls on this instance from interleaving changes to
            // the shared counters and their write-back to the Statistics row.
            lock (globalStatistics)
            {
                using (var sqConnection = GetConnection())
                {
                    try
                    {
                        sqConnection.Open();
                        var sqCmd = new SqliteCommand();
                        // One transaction covers all inserts and the statistics update, so either
                        // all of them are committed or none are.
                        var sqTransaction = sqConnection.BeginTransaction();
                        sqCmd.Connection = sqConnection;
                        sqCmd.Transaction = sqTransaction;
                        try
                        {
                            string sqlInsertTrans = @"INSERT INTO Files ('RelSrcPath','Type','Size','MTime','JobSeqNum','Status','Reason') VALUES (@param1, @param2, @param3, @param4, @param5, @param6, @param7)";
                            sqCmd.CommandText = sqlInsertTrans;
                            foreach (File fileObj in fileList)
                            {
                                // Objects loaded by GetFailedDirectoryOrFileList are skipped, so a
                                // retried entry is not inserted a second time.
                                if (!fileObj.IsEntryExist)
                                {
                                    sqCmd.Parameters.Clear();
                                    sqCmd.Parameters.AddWithValue("@param1", fileObj.RelativePath);
                                    sqCmd.Parameters.AddWithValue("@param2", (int)fileObj.Type);
                                    sqCmd.Parameters.AddWithValue("@param3", fileObj.Size);
                                    sqCmd.Parameters.AddWithValue("@param4", fileObj.LastModifiedTime);
                                    sqCmd.Parameters.AddWithValue("@param5", fileObj.JobSeqNum);
                                    sqCmd.Parameters.AddWithValue("@param6", (int)fileObj.Status);
                                    sqCmd.Parameters.AddWithValue("@param7", MapFailureCategoryToString(fileObj.FailureReason));
                                    sqCmd.ExecuteNonQuery();
                                    // With the flag set, every inserted object counts as one
                                    // succeeded file and adds its Size to the byte total, whatever
                                    // its Status. For example, inserting 3 new files of 100 bytes
                                    // each raises the totals by 3 files and 300 bytes.
                                    if (bUpdateStatistics)
                                    {
                                        globalStatistics.TotalSucceedFiles += 1;
                                        globalStatistics.TotalSucceedBytes += fileObj.Size;
                                    }
                                }
                            }

                            // The failed total is written back unchanged, because this method only
                            // ever adds to the succeeded totals.
                            if (bUpdateStatistics)
                            {
                                string sqlCaseStatUpdate = @"UPDATE Statistics SET SucceedFiles=@param1, FailedFiles=@param2, SucceedBytes=@param3 WHERE ID=@param4";
                                sqCmd.CommandText = sqlCaseStatUpdate;
                                sqCmd.Parameters.Clear();
                                sqCmd.Parameters.AddWithValue("@param1", globalStatistics.TotalSucceedFiles);
                                sqCmd.Parameters.AddWithValue("@param2", globalStatistics.TotalFailedFiles);
                                sqCmd.Parameters.AddWithValue("@param3", globalStatistics.TotalSucceedBytes);
                                // Targets the row whose ID was loaded in the constructor.
                                sqCmd.Parameters.AddWithValue("@param4", globalStatistics.ID);
                                sqCmd.ExecuteNonQuery(); 
                            }
                        
                            // Until this commit, no inserted row and no statistics change is
                            // visible to other connections.
                            sqTransaction.Commit();
                        }
                        catch (Exception ex)
                        {
                            // The rollback undoes only the database writes, not the in-memory
                            // counters. The process then exits through ReportDatabaseFailure.
                            sqTransaction.Rollback();
                            _logger.LogError("Failed to add files to database (AddFiles): " + ex.Message);
                            ReportDatabaseFailure();
                        }
                        finally
                        {
                            sqConnection.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("Failed to add files to database (AddFiles): " + ex.Message);
                        ReportDatabaseFailure();
                    }
                }
            }
        }

        /// <summary>
        /// Update files status batch
        /// </summary>
        /// <param name="fileList"></param>
        public void UpdateFileStatusTrans(List<File> fileList)
        {
            // Uses the same lock as AddFiles and DeleteFiles, so totals changed by one batch are
            // visible to the next before it writes them back.
            lock (globalStatistics)
            {
                using (var sqConnection = GetConnection())
                {
                    try
                    {
                        sqConnection.Open();
                        var sqCmd = new SqliteCommand();
                        var sqTransaction = sqConnection.BeginTransaction();
                        sqCmd.Connection = sqConnection;
                        sqCmd.Transaction = sqTransaction;
                        try
                        {
                            // Rows are matched by path, size and modification time together. An
                            // object whose size or time differs from the stored row updates
                            // nothing, and no error is raised.
                            string sqlUpdateStatus = @"UPDATE Files SET JobSeqNum=@param1, Status=@param2, Reason=@param3 WHERE RelSrcPath=@param4 AND Size=@param5 AND MTime=@param6";
                            sqCmd.CommandText = sqlUpdateStatus;
                            foreach (File fileObj in fileList)
                            {
                                sqCmd.Parameters.Clear();
                                sqCmd.Parameters.AddWithValue("@param1", fileObj.JobSeqNum);
                                sqCmd.Parameters.AddWithValue("@param2", (int)fileObj.Status);
                                sqCmd.Parameters.AddWithValue("@param3", MapFailureCategoryToString(fileObj.FailureReason));
                                sqCmd.Parameters.AddWithValue("@param4", fileObj.RelativePath);
                                sqCmd.Parameters.AddWithValue("@param5", fileObj.Size);
                                sqCmd.Parameters.AddWithValue("@param6", fileObj.LastModifiedTime);
                                sqCmd.ExecuteNonQuery();

                                // The counters change even when the UPDATE above matched no row.
                                if (fileObj.Status == Status.COMPLETED)
                                {
                                    // Only an entry that already existed and was not pending was
                                    // counted as failed, so only such an entry gives one back when
                                    // it completes. The total never goes below zero. For example,
                                    // a retried failed file that now completes changes failed 5 to
                                    // 4 and succeeded 10 to 11.
                                    if (fileObj.IsEntryExist && !fileObj.IsPrevPendingFile && globalStatistics.TotalFailedFiles > 0)
                                    {
                                        globalStatistics.TotalFailedFiles -= 1;
                                    }
                                    globalStatistics.TotalSucceedFiles += 1;
                                    globalStatistics.TotalSucceedBytes += fileObj.Size;
                                }
                                else
                                {
                                    // A new entry or a previously pending one adds to the failed
                                    // total. A previously failed entry that fails again is already
                                    // counted, so the total stays the same.
                                    if (!fileObj.IsEntryExist || fileObj.IsPrevPendingFile)
                                    {
                                        globalStatistics.TotalFailedFiles += 1;
                                    }
                                }
                            }

                            // Written inside the same transaction as the status updates, so the
                            // stored totals match the committed rows.
                            string sqlCaseStatUpdate = @"UPDATE Statistics SET SucceedFiles=@param1, FailedFiles=@param2, SucceedBytes=@param3 WHERE ID=@param4";
                            sqCmd.CommandText = sqlCaseStatUpdate;
                            sqCmd.Parameters.Clear();
                            sqCmd.Parameters.AddWithValue("@param1", globalStatistics.TotalSucceedFiles);
                            sqCmd.Parameters.AddWithValue("@param2", globalStatistics.TotalFailedFiles);
                            sqCmd.Parameters.AddWithValue("@param3", globalStatistics.TotalSucceedBytes);
                            sqCmd.Parameters.AddWithValue("@param4", globalStatistics.ID);
                            sqCmd.ExecuteNonQuery();

                            sqTransaction.Commit();
                        }
                        catch (Exception ex)
                        {
                            sqTransaction.Rollback();
                            _logger.LogError("Failed to update files status to database (UpdateFileStatusTrans): " + ex.Message);
                            ReportDatabaseFailure();
                        }
                        finally
                        {
                            sqConnection.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("Failed to update files status to database (UpdateFileStatusTrans): " + ex.Message);
                        ReportDatabaseFailure();
                    }
                }
            }
        }

        /// <summary>
        /// Delete files (for recovery tasks: pending or failed files)
        /// </summary>
        /// <param name="fileList"></param>
        public void DeleteFiles(List<File> fileList)
        {
            // Shares the lock with the other batch methods because it also changes and writes back
            // the counters.
            lock (globalStatistics)
            {
                using (var sqConnection = GetConnection())
                {
                    try
                    {
                        sqConnection.Open();
                        var sqCmd = new SqliteCommand();
                        var sqTransaction = sqConnection.BeginTransaction();
                        sqCmd.Connection = sqConnection;
                        sqCmd.Transaction = sqTransaction;
                        try
                        {
                            // Like the status update, this deletes a row only when the path, size
                            // and modification time all match.
                            string sqlDeleteFile = @"DELETE FROM Files WHERE RelSrcPath=@param1 AND Size=@param2 AND MTime=@param3";
                            sqCmd.CommandText = sqlDeleteFile;
                            foreach (File fileObj in fileList)
                            {
                                sqCmd.Parameters.Clear();
                                sqCmd.Parameters.AddWithValue("@param1", fileObj.RelativePath);
                                sqCmd.Parameters.AddWithValue("@param2", fileObj.Size);
                                sqCmd.Parameters.AddWithValue("@param3", fileObj.LastModifiedTime);
                                sqCmd.ExecuteNonQuery();
                                // Only objects whose Status is FAILED lower the failed total,
                                // floored at zero. Pending objects were never counted, and the
                                // succeeded totals are not touched.
                                if (fileObj.Status == Status.FAILED && globalStatistics.TotalFailedFiles > 0)
                                {
                                    globalStatistics.TotalFailedFiles -= 1;
                                }
                            }

                            // Persists the adjusted totals in the same transaction as the deletes.
                            string sqlCaseStatUpdate = @"UPDATE Statistics SET SucceedFiles=@param1, FailedFiles=@param2, SucceedBytes=@param3 WHERE ID=@param4";
                            sqCmd.CommandText = sqlCaseStatUpdate;
                            sqCmd.Parameters.Clear();
                            sqCmd.Parameters.AddWithValue("@param1", globalStatistics.TotalSucceedFiles);
                            sqCmd.Parameters.AddWithValue("@param2", globalStatistics.TotalFailedFiles);
                            sqCmd.Parameters.AddWithValue("@param3", globalStatistics.TotalSucceedBytes);
                            sqCmd.Parameters.AddWithValue("@param4", globalStatistics.ID);
                            sqCmd.ExecuteNonQuery();

                            sqTransaction.Commit();
                        }
                        catch (Exception ex)
                        {
                            sqTransaction.Rollback();
                            _logger.LogError("Failed to delete files from database (DeleteFiles): " + ex.Message);
                            ReportDatabaseFailure();
                        }
                        finally
                        {
                            sqConnection.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("Failed to delete files from database (DeleteFiles): " + ex.Message);
                        ReportDatabaseFailure();
                    }
                }
            }
        }

        /// <summary>
        /// Add an empty data row to statistics table.
        /// </summary>
        private void AddEmptyStatisticsRow()
        {
            // Called only from CreateTables, and only when the Statistics table has no rows.
            using (var sqConnection = GetConnection())
            {
                try
                {
                    // The fixed ID '1' is the value that GetStatistics loads and that the batch
                    // UPDATE statements use in their WHERE clause.
                    var sqString = "INSERT INTO Statistics ('ID','SucceedFiles','FailedFiles','SucceedBytes') VALUES ('1',0,0,0)";
                    sqConnection.Open();
                    new SqliteCommand(sqString, sqConnection).ExecuteNonQuery();
                    sqConnection.Close();
                } catch(Exception ex)
                {
                    _logger.LogError("Failed to add statistics data (AddEmptyStatisticsRow): " + ex.Message);
                    ReportDatabaseFailure();
                }
            }
        }

        /// <summary>
        /// Get Statistics from database
        /// </summary>
        /// <returns>A dbStatistics object.</returns>
        public dbStatistics GetStatistics()
        {
            // If the table has no rows, the object keeps its default values.
            dbStatistics statistics = new dbStatistics();
            using (var sqConnection = GetConnection())
            {
                try
                {
                    var strQuery = "SELECT * FROM Statistics";
                    sqConnection.Open();
                    var sqReader = new SqliteCommand(strQuery, sqConnection).ExecuteReader();

                    // Every row overwrites the fields, so with more than one row the last one read
                    // wins.
                    while (sqReader.Read())
                    {
                        if (!sqReader.IsDBNull(0))
                        {
                            statistics.ID = sqReader.GetString(0);
                        }
                        if (!sqReader.IsDBNull(1))
                        {
                            statistics.TotalSucceedFiles = sqReader.GetInt64(1);
                        }
                        if (!sqReader.IsDBNull(2))
                        {
                            statistics.TotalFailedFiles = sqReader.GetInt64(2);
                        }
                        if (!sqReader.IsDBNull(3))
                        {
                            statistics.TotalSucceedBytes = sqReader.GetInt64(3);
                        }
                    }

                    sqConnection.Close();
                } catch(Exception ex)
                {
                    _logger.LogError("Failed to get task information from database (GetStatistics): " + ex.Message);
                    ReportDatabaseFailure();
                }
            }
            return statistics;
        }

        /// <summary>
        /// Check if a table has a data entry.
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns>A boolean.</returns>
        private bool HasDataEntry(string tableName)
        {
            // Returns true when the table has at least one row.
            bool hasDataEntry = false;

            using (var sqConnection = GetConnection())
            {
                try
                {
                    // The table name is joined into the SQL text because SQL parameters cannot
                    // name a table. The only caller passes the constant "Statistics".
                    var strQuery = "SELECT COUNT(*) FROM " + tableName;
                    sqConnection.Open();
                    var count = System.Convert.ToInt32(new SqliteCommand(strQuery, sqConnection).ExecuteScalar());
                    if (count != 0)
                    {
                        hasDataEntry = true;
                    }
                    sqConnection.Close();
                } catch (Exception ex)
                {
                    _logger.LogError("Failed to check data entry in database table (HasDataEntry): " + ex.Message);
                    ReportDatabaseFailure();
                }
            }
            return hasDataEntry;
        }

        /// <summary>
        /// Converts int type Status to Status enum
        /// </summary>
        /// <param name="dbStatus"></param>
        /// <returns>A Status.</returns>
        private Status MapStatus(int dbStatus)
        {
            // Any value other than 0, 1 or 2 falls through and is returned as PENDING.
            Status status = Status.PENDING;

            // The reverse of the integer casts used when writing Status. The batch queries also
            // use the literals 0 and 2 for failed and pending.
            switch (dbStatus)
            {
                case 0:
                    status = Status.FAILED;
                    break;
                case 1:
                    status = Status.COMPLETED;
                    break;
                case 2:
                    status = Status.PENDING;
                    break;
            }

            return status;
        }

        /// <summary>
        /// Converts int type FileType to FileType enum
        /// </summary>
        /// <param name="dbType"></param>
        /// <returns>A FileType.</returns>
        private FileType MapFileType(int dbType)
        {
            // Only 1 is read as a directory; every other stored value, including 0, becomes FILE.
            FileType fileType = FileType.FILE;

            switch (dbType)
            {
                case 1:
                    fileType = FileType.DIR;
                    break;
                default:
                    fileType = FileType.FILE;
                    break;
            }

            return fileType;
        }

        /// <summary>
        /// Convert FailureCategory object to string type
        /// </summary>
        /// <param name="type"></param>
        /// <returns>A string.</returns>
        private string MapFailureCategoryToString(FailureCategory type)
        {
            // Turns a failure category into the text stored in the Reason column.
            // MapStrToFailureCategory below turns that text back into the category.
            var strType = string.Empty;

            switch (type)
            {
                case FailureCategory.UNKNOWN:
                    strType = string.Empty;
                    break;
                case FailureCategory.READ:
                    strType = "Read";
                    break;
                case FailureCategory.WRITE:
                    strType = "Write";
                    break;
                case FailureCategory.ILLEGALNAME:
                    strType = "Illegal Name";
                    break;
                case FailureCategory.OTHER:
                    strType = "Other";
                    break;
                // Any category without its own case is stored as "Other" and is read back as
                // OTHER.
                default:
                    strType = "Other";
                    break;
            }

            return strType;
        }

        /// <summary>
        /// Converts string type (from the database) FailedReason to FailureCategory object
        /// </summary>
        /// <param name="failureStr"></param>
        /// <returns>A FailureCategory type.</returns>
        private FailureCategory MapStrToFailureCategory(string failureStr)
        {
            FailureCategory failureCategory = FailureCategory.UNKNOWN;

            // Lowercased first, so "READ" or "Read" both match. Callers check the column for NULL
            // before calling, because calling ToLower on null would throw.
            switch(failureStr.ToLower())
            {
                case "":
                    failureCategory = FailureCategory.UNKNOWN;
                    break;
                case "read":
                    failureCategory = FailureCategory.READ;
                    break;
                case "write":
                    failureCategory = FailureCategory.WRITE;
                    break;
                case "illegal name":
                    failureCategory = FailureCategory.ILLEGALNAME;
                    break;
                case "other":
                    failureCategory = FailureCategory.OTHER;
                    break;
                // Any text not listed above is read as OTHER rather than UNKNOWN. Only the empty
                // string maps back to UNKNOWN.
                default:
                    failureCategory = FailureCategory.OTHER;
                    break;
            }

            return failureCategory;
        }

        /// <summary>
        /// Every catch block in this class calls this method, so a database error stops the whole
        /// application instead of returning a partial result.
        /// </summary>
        private void ReportDatabaseFailure()
        {
            Console.WriteLine("\nApplication stopped after database failure.");
            // Exit code 1 tells the calling process that the run failed. This call does not
            // return.
            Environment.Exit(1);
        }
    }
}
