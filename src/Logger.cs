/*
 * Appends timestamped lines to a per-task log file stored in the database directory. A static
 * reader/writer lock shared by every Logger instance serializes the writes. Each public log call
 * funnels into LogMessage, which opens the file in append mode, writes one line and closes it
 * again, so a line is on disk once the call returns. The statistics and job-information methods
 * build text lines, using Utility to scale byte counts, and write each as an information entry.
 * Write failures are swallowed and reported only through a false return value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Reflection;

namespace pdrcmd
{
    /// <summary>
    /// This class manages the logging
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// One file per task, e.g. task 3 logs to pdr_log_3.log inside the database directory.
        /// </summary>
        private string _logfileName;
        private Utility utility = new Utility();

        /// <summary>
        /// Initializes an instance of Logger class
        /// </summary>
        /// <param name="settings">The global settings</param>
        /// <param name="TaskID">The id of the task</param>
        public Logger(GlobalSettings settings, int TaskID)
        {
            _logfileName = Path.Combine(settings.DatabasePath, "pdr_log_" + TaskID + ".log");
        }

        //-- Use readers and writer lock
        private static System.Threading.ReaderWriterLock locker = new System.Threading.ReaderWriterLock();

        /// <summary>
        /// Returns false instead of throwing when the file cannot be written.
        /// </summary>
        private bool LogMessage(MsgType type, string msg)
        {
            bool status = true;

            try
            {
                // The static lock is shared across all instances, so concurrent loggers for the
                // same file never interleave partial lines; the wait timeout is Int32.MaxValue
                // milliseconds.
                locker.AcquireWriterLock(Int32.MaxValue);

                // Append creates the file when missing, and FileShare.ReadWrite lets other handles
                // read or write the file while it is open.
                using (FileStream fileStream = new FileStream(_logfileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                    using (StreamWriter log = new StreamWriter(fileStream))
                    {
                        string msgType;
                        string currentTime = string.Empty;
                        string message = string.Empty;

                        // Errors are tagged "S", warnings "!", and every other type, including
                        // info, "i".
                        switch (type)
                        {
                            case MsgType.LOG_ERROR:
                                msgType = "S";
                                break;
                            case MsgType.LOG_WARNING:
                                msgType = "!";
                                break;
                            default:
                                msgType = "i";
                                break;
                        }

                        DateTimeOffset localTime = DateTime.Now;
                        // The "s" format gives yyyy-MM-ddTHH:mm:ss and "zzz" appends the local UTC
                        // offset as +hh:mm.
                        currentTime = String.Format("{0:s}", localTime) +
                                      String.Format("{0:zzz}", localTime);

                        // The finished line has the form "<tag> <local time><offset> - <message>".
                        message += msgType;
                        message += " ";
                        message += currentTime;
                        message += " - ";
                        message += msg;

                        log.WriteLine(message);
                    }
                }
            }
            catch (Exception)
            {
                // Errors are hidden from callers apart from the false result.
                status = false;
            }
            finally
            {
                // Releasing in finally keeps the lock from staying held when the write throws.
                locker.ReleaseLock();
            }


            return status;
        }

        //---------------------------------------------
        //---------------------------------------------
        /// <summary>
        /// Method to log the error message
        /// </summary>
        /// <param name="logMessage">The error message to be logged</param>
        /// <returns></returns>
        public bool LogError(string logMessage)
        {
            return LogMessage(MsgType.LOG_ERROR, logMessage);
        }

        //---------------------------------------------
        //---------------------------------------------
        /// <summary>
        /// Method to log the warning message
        /// </summary>
        /// <param name="logMessage">The warning message to be logged</param>
        /// <returns></returns>
        public bool LogWarning(string logMessage)
        {
            return LogMessage(MsgType.LOG_WARNING, logMessage);
        }

        //---------------------------------------------
        //---------------------------------------------
        /// <summary>
        /// Method to log the information message
        /// </summary>
        /// <param name="logMessage">The information message to be logged</param>
        /// <returns></returns>
        public bool LogInfo(string logMessage)
        {
            return LogMessage(MsgType.LOG_INFO, logMessage);
        }
        //---------------------------------------------
        //---------------------------------------------
        /// <summary>
        /// Method to log the task statistics
        /// </summary>
        /// <param name="statistics">The task statistics</param>
        /// <param name="elapsedSeconds">The elapsed time in seconds</param>
        public void LogStatistics(TaskStatistics statistics, double elapsedSeconds)
        {
            // Each statistics line becomes its own information entry.
            foreach (var stat in GetJobStatisticsText(statistics, elapsedSeconds))
            {
                LogInfo(stat);
            }
        }

        //---------------------------------------------
        //---------------------------------------------
        /// <summary>
        /// Method to log the global statistics
        /// </summary>
        /// <param name="statistics">The global statistics</param>
        public void LogGlobalStatistics(dbStatistics statistics)
        {
            foreach (var stat in GetGlobalStatisticsText(statistics))
            {
                LogInfo(stat);
            }
        }

        //---------------------------------------------
        //---------------------------------------------
        /// <summary>
        /// Method to get the task statistics text
        /// </summary>
        /// <param name="statistics">THe task statistics</param>
        /// <param name="elapsedSeconds">The elapsed time in seconds</param>
        /// <returns></returns>
        public List<string> GetJobStatisticsText(TaskStatistics statistics, double elapsedSeconds)
        {
            List<string> logs = new List<string>();

            // "*" lines act as visual separators in the log.
            logs.Add("*");
            logs.Add(@"Job statistics");
            logs.Add("* Directories successfully enumerated: " + statistics.SucceedDirsCount);
            logs.Add("* Files successfully copied: " + statistics.SucceedFilesCount);
            logs.Add("* Directory enumeration failures: " + statistics.FailedDirsCount);
            logs.Add("* File copy failures: " + statistics.FailedFilesCount);
            // The total is shown both scaled for reading and as a raw byte count.
            logs.Add("* Total data copied: " + utility.GetScaledBytesString((ulong)statistics.TotalBytes, false) + " (" + statistics.TotalBytes + " Byte)");

            // Rates are per second, e.g. 5000 bytes over 10 seconds gives 500 bytes per second,
            // rounded to a whole number by Convert.ToUInt64.
            if (elapsedSeconds != 0)
            {
                logs.Add("* Throughput: " + utility.GetScaledBytesString(Convert.ToUInt64(statistics.TotalBytes / elapsedSeconds), true) + " (" + utility.GetFilesPerSecondString(statistics.SucceedFilesCount / elapsedSeconds) + ")");
            }
            else
            {
                // With zero elapsed time the totals are used as-is, because dividing by zero would
                // give infinity and Convert.ToUInt64 would throw an OverflowException.
                logs.Add("* Throughput: " + utility.GetScaledBytesString(Convert.ToUInt64(statistics.TotalBytes), true) + " (" + utility.GetFilesPerSecondString(statistics.SucceedFilesCount) + ")");
            }

            return logs;
        }

        //---------------------------------------------
        //---------------------------------------------
        /// <summary>
        /// Method to get the global statistics text
        /// </summary>
        /// <param name="statistics">The global statistics</param>
        /// <returns></returns>
        public List<string> GetGlobalStatisticsText(dbStatistics statistics)
        {
            List<string> logs = new List<string>();

            logs.Add(@"Overall task statistics");
            // These counts come from the database totals across runs rather than from the current
            // job.
            logs.Add("* Files successfully copied: " + (statistics.TotalSucceedFiles));
            logs.Add("* File copy failures: " + (statistics.TotalFailedFiles));
            logs.Add("* Total data copied: " + utility.GetScaledBytesString((ulong)statistics.TotalSucceedBytes, false) + " (" + statistics.TotalSucceedBytes + " Byte)");

            return logs;
        }

        //---------------------------------------------
        //---------------------------------------------
        /// <summary>
        /// Method to log the task information
        /// </summary>
        /// <param name="taskConfiguration">The task configuration</param>
        /// <param name="operation">The operation type</param>
        public void LogJobInfo(TaskConfiguration taskConfiguration, OperationType operation)
        {
            LogInfo("*");
            // The version comes from the entry assembly, i.e. the running executable.
            LogInfo(@"Storage Replicator '" + utility.MapOperationTypeToString(operation) + @"' (version: " + Assembly.GetEntryAssembly().GetName().Version +") ");

            // A file-system source is described by its path alone; an S3 source also lists its
            // server and bucket.
            if (taskConfiguration.SrcSysType == SystemType.FILE_SYSTEM)
            {
                LogInfo(@"* Source path: " + taskConfiguration.SrcPath);
            }
            else
            {
                LogInfo(@"* Source server address: " + taskConfiguration.SrcSrvUrl);
                LogInfo(@"* Source bucket: " + taskConfiguration.SrcBucketName);
                LogInfo(@"* Source folder: " + taskConfiguration.SrcPath);
            }

            // The target is always described with S3 fields, whatever the source type.
            LogInfo(@"* Target server address: " + taskConfiguration.DestSrvUrl);
            LogInfo(@"* Target bucket: " + taskConfiguration.DestBucketName);
            LogInfo(@"* Target folder: " + taskConfiguration.DestPath);

            // Copy options only apply to S3 sources, so they are not logged for file-system
            // sources.
            if (taskConfiguration.SrcSysType == SystemType.S3)
            {
                string optionArray = GetOptionText(taskConfiguration);
                // GetOptionText returns an empty string when no option is set, and then no line is
                // written.
                if(!string.IsNullOrEmpty(optionArray))
                { 
                    LogInfo(optionArray);
                }
            }

            // Each bound is logged only when it is set.
            if (taskConfiguration.NeedToCheckTimeStamp)
            {
                if (taskConfiguration.MinTimeStamp != null)
                {
                    LogInfo(@"* Minimum Object Modification Time: " + taskConfiguration.MinTimeStamp.ToString());
                }

                if (taskConfiguration.MaxTimeStamp != null)
                {
                    LogInfo(@"* Maximum Object Modification Time: " + taskConfiguration.MaxTimeStamp.ToString());
                }
            }
        }

        //---------------------------------------------
        //---------------------------------------------
        /// <summary>
        /// Method to get the option text
        /// </summary>
        /// <param name="taskConfiguration">The task configuration</param>
        /// <returns></returns>
        private string GetOptionText(TaskConfiguration taskConfiguration)
        {
            string optionResponse = string.Empty;

            // The prefix is added only when at least one option is enabled, so with none set the
            // result stays empty.
            if (taskConfiguration.MetadataRequired || taskConfiguration.ACLRequired || taskConfiguration.TagsRequired || taskConfiguration.ObjectLockRequired)
            {
                optionResponse = @"* Options: ";
            }

            if (taskConfiguration.MetadataRequired)
            {
                optionResponse += "Metadata, ";
            }
            if (taskConfiguration.ACLRequired)
            {
                optionResponse += "ACL, ";
            }
            if (taskConfiguration.TagsRequired)
            {
                optionResponse += "Tags, ";
            }
            if (taskConfiguration.ObjectLockRequired)
            {
                optionResponse += "Object Lock, ";
            }

            if (!string.IsNullOrEmpty(optionResponse))
            {
                // Worked example: Metadata and Tags give "* Options: Metadata, Tags, ", Trim
                // removes the trailing space and TrimEnd the final comma, giving "* Options:
                // Metadata, Tags".
                optionResponse = optionResponse.Trim();
                optionResponse = optionResponse.TrimEnd(',');
            }

            return optionResponse;
        }

        //---------------------------------------------
        //---------------------------------------------
        /// <summary>
        /// Method to log verification statistics
        /// </summary>
        /// <param name="statisticsTextArray">Verification statistic list</param>
        public void LogVerificationStatistics(List<string> statisticsTextArray)
        {
            // The caller supplies the lines already formatted; each is written as an information
            // entry.
            foreach (var stat in statisticsTextArray)
            {
                LogInfo(stat);
            }
        }
    }
}
