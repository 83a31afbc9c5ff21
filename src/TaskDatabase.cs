/*
 * Stores copy tasks in a SQLite file named pdr_tasks.db under the configured database path, one
 * row per source and destination pair, with its sequence number, status, last object time and
 * succeeded byte count. The constructor creates the Tasks table and adds the SucceedBytes column
 * when an existing table lacks it, so the other methods can rely on the full schema. Each method
 * opens and closes its own connection through GetConnection, and no connection is held between
 * calls. Creation and read methods wrap failures in a new Exception naming the method, while the
 * update, sum and remove methods print the error to the console and return normally.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using Microsoft.Data.Sqlite;

namespace pdrcmd
{
    public class TaskDatabase
    {
        /// <summary>
        /// Only DatabasePath is read, to locate the database file.
        /// </summary>
        private GlobalSettings _settings;
        public TaskDatabase(GlobalSettings settings)
        {
            _settings = settings;
            // Runs during construction so the schema exists before any other call.
            CreateTables();
        }

        /// <summary>
        /// Get SQLite sqliteConnection
        /// </summary>
        /// <returns></returns>
        private SqliteConnection GetConnection()
        {
            SqliteConnection sqliteConnection = null;
            try
            {
                SqliteConnectionStringBuilder sqliteBuilder = new SqliteConnectionStringBuilder();
                // The file name is fixed; only the folder comes from settings.
                sqliteBuilder.DataSource = Path.Combine(_settings.DatabasePath, "pdr_tasks.db");
                // The connection is returned unopened; callers open it themselves and dispose it
                // with using.
                sqliteConnection = new SqliteConnection(sqliteBuilder.ConnectionString);
            }
            catch (Exception e)
            {
                // The try covers only building the connection string and object; a missing or
                // unopenable file shows up later, when the caller calls Open.
                throw new Exception("Failed to open task database (GetConnection): " + e.Message);
            }
            return sqliteConnection;
        }

        /// <summary>
        /// Create database table
        /// </summary>
        private void CreateTables()
        {
            using (SqliteConnection sqliteConnection = GetConnection())
            {
                try
                {
                    sqliteConnection.Open();
                    // IF NOT EXISTS lets this run on every start without touching an existing
                    // table or its rows. The column order here is the order the SELECT * readers
                    // index by: 0 TaskID, 1 SrcPath, 2 DestPath, 3 SeqNum, 4 Status, 5 ObjLATime,
                    // 6 SucceedBytes.
                    string queryString = "CREATE TABLE IF NOT EXISTS Tasks (" +
                                            "TaskID INTEGER PRIMARY KEY AUTOINCREMENT, "+
                                            "SrcPath TEXT, " +
                                            "DestPath TEXT, " +
                                            "SeqNum INTEGER, " +
                                            "Status INTEGER, " +
                                            "ObjLATime NUMERIC, " +
                                            "SucceedBytes NUMERIC" +
                                        ")";
                    SqliteCommand createTableCommand = new SqliteCommand(queryString, sqliteConnection);
                    createTableCommand.ExecuteNonQuery();

                    // An existing table created without SucceedBytes is left unchanged by the
                    // statement above, so the column is added here with a default of 0. On a table
                    // that was just created, the check finds the column and skips the ALTER.
                    if (!CheckIfColumnExists("Tasks", "SucceedBytes"))
                    {
                        //Add SucceedBytes column
                        queryString = "ALTER TABLE Tasks ADD COLUMN SucceedBytes NUMERIC DEFAULT 0";
                        SqliteCommand tmpAddColCommand = new SqliteCommand(queryString, sqliteConnection);
                        tmpAddColCommand.ExecuteNonQuery();
                    }
                    sqliteConnection.Close();
                }
                catch (Exception e)
                {
                    // Any failure, including one from CheckIfColumnExists, is rethrown with only
                    // its message, so constructing TaskDatabase fails.
                    throw new Exception("Failed to create task database table (CreateTables): " + e.Message);
                }
            }
        }

        private bool CheckIfColumnExists(string tableName, string columnName)
        {
            bool bExist = false;

            using (SqliteConnection sqliteConnection = GetConnection())
            {
                try
                {
                    sqliteConnection.Open();
                    string queryString = "SELECT COUNT(*) AS CNTREC FROM pragma_table_info(@tableName) WHERE name=@columnName";
                    SqliteCommand selectCommand = new SqliteCommand(queryString, sqliteConnection);
                    selectCommand.Parameters.AddWithValue("@tableName", tableName);
                    selectCommand.Parameters.AddWithValue("@columnName", columnName);

                    SqliteDataReader query = selectCommand.ExecuteReader();
                    while (query.Read())
                    {
                        if (!query.IsDBNull(0))
                        {
                            if (Convert.ToInt32(query["CNTREC"]) > 0)
                            {
                                bExist = true;
                            }
                        }
                    }
                    sqliteConnection.Close();
                }
                catch (Exception e)
                {
                    throw new Exception("Failed to create task database table (CreateTables): " + e.Message);
                }
            }
            return bExist;
        }

        /// <summary>
        /// Add entry to database
        /// </summary>
        /// <param name="taskInfo"></param>
        /// <returns>task information with assigned id</returns>
        public Task AddTask(Task taskInfo)
        {
            // Inserts SrcPath, DestPath, SeqNum and Status (as an int), then builds a fresh Task
            // carrying the new id. SeqNum and TotalSucceedBytes are not copied into the result.
            // ObjLATime and SucceedBytes are not inserted, so the new row holds NULL there unless
            // the column came from the ALTER with its default of 0.
            Task task = new Task();
            using (SqliteConnection sqliteConnection = GetConnection())
            {
                try
                {
                    sqliteConnection.Open();
                    SqliteCommand _sqliteCommand = new SqliteCommand();
                    _sqliteCommand.Connection = sqliteConnection;
                    _sqliteCommand.Parameters.Clear();
                    _sqliteCommand.CommandText = "INSERT INTO Tasks ('SrcPath','DestPath','SeqNum','Status') VALUES (@param1, @param2, @param3, @param4)";
                    _sqliteCommand.Parameters.AddWithValue("@param1", taskInfo.SrcPath);
                    _sqliteCommand.Parameters.AddWithValue("@param2", taskInfo.DestPath);
                    _sqliteCommand.Parameters.AddWithValue("@param3", taskInfo.SeqNum);
                    _sqliteCommand.Parameters.AddWithValue("@param4", (int)taskInfo.Status);
                    _sqliteCommand.ExecuteNonQuery();
                    sqliteConnection.Close();

                    // The id is read from sqlite_sequence after the insert connection has closed.
                    // SQLite keeps the largest AUTOINCREMENT value for Tasks there, which is the
                    // row just inserted when no other insert happens in between.
                    task.TaskID = GetLastTaskID();
                    task.SrcPath = taskInfo.SrcPath;
                    task.DestPath = taskInfo.DestPath;
                    task.Status = taskInfo.Status;
                    task.LastObjectTime = 0;
                }
                catch (Exception e)
                {
                    throw new Exception("Failed to add task to database (AddTask): " + e.Message);
                }
            }
            return task;
        }

        /// <summary>
        /// Get lastly created id
        /// </summary>
        /// <returns></returns>
        private int GetLastTaskID()
        {
            // When sqlite_sequence has no row for Tasks, ExecuteScalar returns null and
            // Convert.ToInt32 turns it into 0.
            int lastTaskID = 0;
            try
            {
                using (SqliteConnection sqliteConnection = GetConnection())
                {
                    string queryString = "SELECT seq FROM sqlite_sequence WHERE name='Tasks'";
                    sqliteConnection.Open();
                    lastTaskID = Convert.ToInt32(new SqliteCommand(queryString, sqliteConnection).ExecuteScalar());
                    sqliteConnection.Close();
                }
            }
            catch (Exception e)
            {
                throw new Exception("Failed to get task id (GetLastTaskID): " + e.Message);
            }

            return lastTaskID;
        }

        /// <summary>
        /// Get task information by source and destination path
        /// </summary>
        /// <param name="srcPath">source path</param>
        /// <param name="destPath">destination path</param>
        /// <returns>task information</returns>
        public Task GetTaskInfo(string srcPath, string destPath)
        {
            // Looks up the row for an exact SrcPath and DestPath pair. Columns are read by
            // position, so they depend on the CREATE TABLE order, and a NULL column leaves that
            // Task field as a new Task sets it. If several rows match, the last one read wins. If
            // none match, an unfilled Task comes back rather than null, so a miss shows only in
            // its unfilled fields.
            Task task = new Task();
            using (SqliteConnection sqliteConnection = GetConnection())
            {
                try
                {
                    sqliteConnection.Open();
                    SqliteCommand _sqliteCommand = new SqliteCommand();
                    _sqliteCommand.Connection = sqliteConnection;
                    _sqliteCommand.Parameters.Clear();
                    _sqliteCommand.CommandText = "SELECT * FROM Tasks WHERE SrcPath=@param1 AND DestPath=@param2";
                    _sqliteCommand.Parameters.AddWithValue("@param1", srcPath);
                    _sqliteCommand.Parameters.AddWithValue("@param2", destPath);

                    SqliteDataReader _sqliteQuery = _sqliteCommand.ExecuteReader();
                    while (_sqliteQuery.Read())
                    {
                        if (!_sqliteQuery.IsDBNull(0))
                        {
                            task.TaskID = _sqliteQuery.GetInt32(0);
                        }

                        if (!_sqliteQuery.IsDBNull(1))
                        {
                            task.SrcPath = _sqliteQuery.GetString(1);
                        }

                        if (!_sqliteQuery.IsDBNull(2))
                        {
                            task.DestPath = _sqliteQuery.GetString(2);
                        }

                        if (!_sqliteQuery.IsDBNull(3))
                        {
                            task.SeqNum = _sqliteQuery.GetInt32(3);
                        }

                        if (!_sqliteQuery.IsDBNull(4))
                        {
                            // Status is stored as an int and mapped back through MapTaskStatus.
                            task.Status = MapTaskStatus(_sqliteQuery.GetInt32(4));
                        }

                        if (!_sqliteQuery.IsDBNull(5))
                        {
                            // ObjLATime is written from Task.LastObjectTime by
                            // UpdateLastObjectTime and read back here as a 64-bit integer.
                            task.LastObjectTime = _sqliteQuery.GetInt64(5);
                        }

                        if (!_sqliteQuery.IsDBNull(6))
                        {
                            task.TotalSucceedBytes = _sqliteQuery.GetInt64(6);
                        }
                    }

                    sqliteConnection.Close();
                }
                catch (Exception e)
                {
                    throw new Exception("Failed to get task information from database (GetTaskInfo): " + e.Message);
                }
            }
            return task;
        }

        /// <summary>
        /// Get list of all tasks
        /// </summary>
        /// <returns></returns>
        public List<Task> GetAllTasks()
        {
            // Returns every row as a Task in the order SQLite yields them; an empty table gives an
            // empty list. Columns are read the same way as in GetTaskInfo.
            List<Task> allTasks = new List<Task>();
            using (SqliteConnection sqliteConnection = GetConnection())
            {
                try
                {
                    sqliteConnection.Open();
                    SqliteCommand _sqliteCommand = new SqliteCommand();
                    _sqliteCommand.Connection = sqliteConnection;
                    _sqliteCommand.Parameters.Clear();
                    _sqliteCommand.CommandText = "SELECT * FROM Tasks";

                    SqliteDataReader _sqliteQuery = _sqliteCommand.ExecuteReader();
                    while (_sqliteQuery.Read())
                    {
                        Task task = new Task();

                        if (!_sqliteQuery.IsDBNull(0))
                        {
                            task.TaskID = _sqliteQuery.GetInt32(0);
                        }

                        if (!_sqliteQuery.IsDBNull(1))
                        {
                            task.SrcPath = _sqliteQuery.GetString(1);
                        }

                        if (!_sqliteQuery.IsDBNull(2))
                        {
                            task.DestPath = _sqliteQuery.GetString(2);
                        }

                        if (!_sqliteQuery.IsDBNull(3))
                        {
                            task.SeqNum = _sqliteQuery.GetInt32(3);
                        }

                        if (!_sqliteQuery.IsDBNull(4))
                        {
                            task.Status = MapTaskStatus(_sqliteQuery.GetInt32(4));
                        }

                        if (!_sqliteQuery.IsDBNull(5))
                        {
                            task.LastObjectTime = _sqliteQuery.GetInt64(5);
                        }

                        // When the result has only six columns there is no SucceedBytes to read,
                        // so the byte total is set to 0. Otherwise a NULL there leaves the field
                        // unset.
                        if (_sqliteQuery.FieldCount == 6)
                        {
                            task.TotalSucceedBytes = 0;
                        }
                        else if (!_sqliteQuery.IsDBNull(6))
                        {
                            task.TotalSucceedBytes = _sqliteQuery.GetInt64(6);
                        }

                        allTasks.Add(task);
                    }

                    sqliteConnection.Close();
                }
                catch (Exception e)
                {
                    throw new Exception("Failed to get task list from database (GetAllTasks): " + e.Message);
                }
            }
            return allTasks;
        }

        /// <summary>
        /// Update task status
        /// </summary>
        /// <param name="task">task info</param>
        public void UpdateTaskStatus(Task task)
        {
            // Writes only Status, as its int value, to the row with task.TaskID; an id with no row
            // updates nothing and raises no error. Failures are printed rather than thrown, so the
            // caller continues even when the row was not updated.
            using (SqliteConnection sqliteConnection = GetConnection())
            {
                try
                {
                    sqliteConnection.Open();
                    SqliteCommand _sqliteCommand = new SqliteCommand();
                    _sqliteCommand.Connection = sqliteConnection;
                    _sqliteCommand.Parameters.Clear();
                    _sqliteCommand.CommandText = "UPDATE Tasks SET Status=@param1 WHERE TaskID=@param2";
                    _sqliteCommand.Parameters.AddWithValue("@param1", (int)task.Status);
                    _sqliteCommand.Parameters.AddWithValue("@param2", task.TaskID);
                    _sqliteCommand.ExecuteNonQuery();
                    sqliteConnection.Close();
                }
                catch (Exception e)
                {
                    Console.WriteLine("Failed to update task status (UpdateTaskStatus): " + e.Message);
                }
            }
        }

        public void UpdateTaskSeqNum(Task task)
        {
            // The same single-column update by TaskID as UpdateTaskStatus, here for SeqNum, with
            // failures printed rather than thrown.
            using (SqliteConnection sqliteConnection = GetConnection())
            {
                try
                {
                    sqliteConnection.Open();
                    SqliteCommand _sqliteCommand = new SqliteCommand();
                    _sqliteCommand.Connection = sqliteConnection;
                    _sqliteCommand.Parameters.Clear();
                    _sqliteCommand.CommandText = "UPDATE Tasks SET SeqNum=@param1 WHERE TaskID=@param2";
                    _sqliteCommand.Parameters.AddWithValue("@param1", task.SeqNum);
                    _sqliteCommand.Parameters.AddWithValue("@param2", task.TaskID);
                    _sqliteCommand.ExecuteNonQuery();
                    sqliteConnection.Close();
                }
                catch (Exception e)
                {
                    Console.WriteLine("Failed to update task status (UpdateTaskStatus): " + e.Message);
                }
            }
        }

        public void UpdateLastObjectTime(Task task)
        {
            // Stores task.LastObjectTime in the ObjLATime column for task.TaskID, printing any
            // failure.
            using (SqliteConnection sqliteConnection = GetConnection())
            {
                try
                {
                    sqliteConnection.Open();
                    SqliteCommand _sqliteCommand = new SqliteCommand();
                    _sqliteCommand.Connection = sqliteConnection;
                    _sqliteCommand.Parameters.Clear();
                    _sqliteCommand.CommandText = "UPDATE Tasks SET ObjLATime=@param1 WHERE TaskID=@param2";
                    _sqliteCommand.Parameters.AddWithValue("@param1", task.LastObjectTime);
                    _sqliteCommand.Parameters.AddWithValue("@param2", task.TaskID);
                    _sqliteCommand.ExecuteNonQuery();
                    sqliteConnection.Close();
                }
                catch (Exception e)
                {
                    Console.WriteLine("Failed to update task status (UpdateLastObjectTime): " + e.Message);
                }
            }
        }

        public void UpdateTotalSucceedBytes(Task task)
        {
            // Stores task.TotalSucceedBytes in SucceedBytes for task.TaskID;
            // GetSucceedBytesFromAllTasks later sums these per-task values.
            using (SqliteConnection sqliteConnection = GetConnection())
            {
                try
                {
                    sqliteConnection.Open();
                    SqliteCommand _sqliteCommand = new SqliteCommand();
                    _sqliteCommand.Connection = sqliteConnection;
                    _sqliteCommand.Parameters.Clear();
                    _sqliteCommand.CommandText = "UPDATE Tasks SET SucceedBytes=@param1 WHERE TaskID=@param2";
                    _sqliteCommand.Parameters.AddWithValue("@param1", task.TotalSucceedBytes);
                    _sqliteCommand.Parameters.AddWithValue("@param2", task.TaskID);
                    _sqliteCommand.ExecuteNonQuery();
                    sqliteConnection.Close();
                }
                catch (Exception e)
                {
                    Console.WriteLine("Failed to update task succeed bytes (UpdateTotalSucceedBytes): " + e.Message);
                }
            }
        }

        public ulong GetSucceedBytesFromAllTasks()
        {
            // Sums SucceedBytes across all rows. SUM ignores NULLs and returns NULL for an empty
            // table or an all-NULL column, which the IsDBNull check below turns into 0.
            ulong totalRetVal = 0;
            using (SqliteConnection sqliteConnection = GetConnection())
            {
                try
                {
                    sqliteConnection.Open();
                    SqliteCommand _sqliteCommand = new SqliteCommand();
                    _sqliteCommand.Connection = sqliteConnection;
                    _sqliteCommand.Parameters.Clear();
                    _sqliteCommand.CommandText = "SELECT SUM(SucceedBytes) AS TotalBytes FROM Tasks";

                    SqliteDataReader query = _sqliteCommand.ExecuteReader();
                    while (query.Read())
                    {
                        if (!query.IsDBNull(0))
                        {
                            // SUM over a NUMERIC column may come back as an integer or a real, so
                            // it is converted to long first and then to ulong. A negative total
                            // cannot convert to ulong; the OverflowException lands in the catch
                            // and the method returns 0.
                            totalRetVal = Convert.ToUInt64(Convert.ToInt64(query["TotalBytes"]));
                        }
                    }
                    sqliteConnection.Close();
                }
                catch (Exception e)
                {
                    Console.WriteLine("Failed to get total succeed bytes (GetSucceedBytesFromAllTasks): " + e.Message);
                }
            }
            return totalRetVal;
        }

        /// <summary>
        /// Remove task from database
        /// </summary>
        /// <param name="id">task id</param>
        /// <returns>true if success, false if fail</returns>
        public bool RemoveTask(int id)
        {
            // Starts true and turns false only when an exception is caught, so deleting an id that
            // has no row still returns true.
            bool bRetVal = true;

            using (SqliteConnection sqliteConnection = GetConnection())
            {
                try
                {
                    sqliteConnection.Open();
                    SqliteCommand _sqliteCommand = new SqliteCommand();
                    _sqliteCommand.Connection = sqliteConnection;
                    _sqliteCommand.Parameters.Clear();
                    _sqliteCommand.CommandText = "DELETE FROM Tasks WHERE TaskID=@param1";
                    _sqliteCommand.Parameters.AddWithValue("@param1", id);
                    _sqliteCommand.ExecuteNonQuery();
                    sqliteConnection.Close();
                }
                catch (Exception e)
                {
                    bRetVal = false;
                    Console.WriteLine("Failed to delete task from database (RemoveTask): " + e.Message);
                }
            }
            return bRetVal;
        }

        private TaskStatus MapTaskStatus(int status)
        {
            // Stored value 0 maps to FAILED, 1 maps to COMPLETED, and any other value maps to
            // PENDING. Writes store (int)task.Status, so a status survives the round trip only if
            // the enum gives FAILED the value 0 and COMPLETED the value 1.
            TaskStatus taskStatus = TaskStatus.PENDING;
            switch (status)
            {
                case 0:
                    taskStatus = TaskStatus.FAILED;
                    break;
                case 1:
                    taskStatus = TaskStatus.COMPLETED;
                    break;
                default:
                    taskStatus = TaskStatus.PENDING;
                    break;
            }
            return taskStatus;
        }
    }
}
