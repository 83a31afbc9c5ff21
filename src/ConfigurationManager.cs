/*
 * Loads the JSON configuration once, at construction, and turns it into a GlobalSettings object
 * plus a list of TaskConfiguration entries that the rest of the program reads through public
 * fields. The constructor creates empty holders and calls ReadConfigFile, which resolves the file
 * location, deserializes it leniently and passes the result to MapJsonToModel. MapJsonToModel
 * fills in defaults, clamps out-of-range values, derives thread counts and memory limits, and
 * builds one task per enabled entry, using small helpers to map type names and parse timestamps.
 * Any failure along the way leaves the constructor as one rethrown exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace pdrcmd
{
    class ConfigurationManager
    {
        public OperationType OperationMode;
        public List<TaskConfiguration> taskList;
        public GlobalSettings settings;
        public Utility utility = new Utility();
        string configFileFullPath;
        /// <summary>
        /// Folder that holds the config file; MapJsonToModel uses it as the database location when
        /// the settings give none.
        /// </summary>
        string databaseFolderPath;
        /// <summary>
        /// The object is fully loaded when construction returns; a missing, unreadable or invalid
        /// file makes the constructor throw, so no half-filled instance is handed out.
        /// </summary>
        public ConfigurationManager(OperationType operationType, string configFilePathArg)
        {
            this.OperationMode = operationType;
            // The list and settings must exist before ReadConfigFile runs, because MapJsonToModel
            // writes into them rather than creating them.
            this.taskList = new List<TaskConfiguration>();
            this.settings = new GlobalSettings();
            this.configFileFullPath = configFilePathArg;
            ReadConfigFile();
        }

        /// <summary>
        /// Resolves the config path, reads and deserializes the file, then maps it; the database
        /// folder must be set here before MapJsonToModel reads it.
        /// </summary>
        private void ReadConfigFile()
        {
            try
            {
                // Find Path of configuration
                if (String.IsNullOrEmpty(this.configFileFullPath) == true)
                {
                    // With no path argument, both the config file and the database folder default
                    // to the current working directory.
                    string currentDir = Directory.GetCurrentDirectory();
                    this.configFileFullPath = Path.Combine(currentDir, Constants.CONFIG_FILE_NAME);
                    this.databaseFolderPath = currentDir;
                }
                else
                {
                    // With an explicit path, the database folder follows the config file's own
                    // directory rather than the working directory.
                    this.databaseFolderPath = Path.GetDirectoryName(this.configFileFullPath);
                }
                // read contents
                var jsonData = System.IO.File.ReadAllText(this.configFileFullPath);
                // Property names match regardless of case, a trailing comma is accepted and JSON
                // comments are skipped, so a hand-edited file still loads.
                var jsonOptions = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    AllowTrailingCommas = true,
                    ReadCommentHandling = JsonCommentHandling.Skip
                };
                ConfigurationJson config = System.Text.Json.JsonSerializer.Deserialize<ConfigurationJson>(jsonData, jsonOptions);

                MapJsonToModel(config);
            }
            catch (Exception ex)
            {
                // Every error, including those thrown by MapJsonToModel and its helpers, is
                // rewrapped here; only the inner message text is kept, prefixed with this method's
                // name.
                throw new Exception("Failed to read configuration file (ReadConfigFile): " + ex.Message);
            }
        }
        /// <summary>
        /// Copies the deserialized JSON into settings and taskList, replacing zero or out-of-range
        /// values with defaults from Constants; tasks are read only when the settings section
        /// exists, and a missing settings section is an error.
        /// </summary>
        private void MapJsonToModel(ConfigurationJson jsonData)
        {
            if (jsonData.settings != null)
            {
                // An empty or missing DatabasePath falls back to the config file's folder.
                if (String.IsNullOrEmpty(jsonData.settings.DatabasePath))
                {
                    settings.DatabasePath = this.databaseFolderPath;
                }
                else
                {
                    settings.DatabasePath = jsonData.settings.DatabasePath;
                }
                settings.ConfigThreads = jsonData.settings.Threads;
                // Zero or anything below MIN_THREADS, including negatives, becomes DEFAULT_THREADS
                // (16); values above MAX_THREADS are capped at 32768.
                if (settings.ConfigThreads == 0 || settings.ConfigThreads < Constants.MIN_THREADS)
                {
                    settings.ConfigThreads = Constants.DEFAULT_THREADS;
                }
                else if (settings.ConfigThreads > Constants.MAX_THREADS)
                {
                    settings.ConfigThreads = Constants.MAX_THREADS;
                }
                settings.MaxErrors = jsonData.settings.MaxErrors;
                // MaxErrors of zero or less becomes DEFAULT_MAX_FAILED_COUNT (100).
                if (settings.MaxErrors < 1)
                {
                    settings.MaxErrors = Constants.DEFAULT_MAX_FAILED_COUNT;
                }
                // Sizes below the 64 KB default fall back to 64 KB, so the buffer is never smaller
                // than the default.
                if (jsonData.settings.BufferSizeKB == 0 || jsonData.settings.BufferSizeKB < Constants.DEFAULT_BUFFER_SIZE_KB || jsonData.settings.BufferSizeKB > int.MaxValue)
                {
                    settings.BufferSizeBytes = Constants.DEFAULT_BUFFER_SIZE_BYTES;
                }
                else
                {
                    // Stored in bytes, e.g. a BufferSizeKB of 128 becomes 131072.
                    settings.BufferSizeBytes = jsonData.settings.BufferSizeKB * 1024;
                }
                // Assign threads to worker threads
                // Main thread will use lowest number of threads, depend on the items added, if items reach high threshold, then threads will be increased until it reach max threshold.
                settings.MaxMainThreadWorkItems = settings.ConfigThreads + Constants.MAX_MAIN_THREAD_WORK_ITEMS;
                // With 16 threads the main pool ranges from 31 (16 + 15) to 36 (16 + 20) work
                // items.
                settings.MinMainThreadWorkItems = settings.ConfigThreads + Constants.MIN_MAIN_THREAD_WORK_ITEMS;
                // Max worker threads that will be used by child threads. This count will be reduced accordingly
                settings.MaxChildThreadWorkItems = settings.ConfigThreads;
                // MaxMainThreadWorkItems + TaskthreadCount + DatabaseThreadCount + LoggingThreadCount
                settings.TotalThreads = settings.MaxMainThreadWorkItems + settings.MaxChildThreadWorkItems + Constants.ADDITIONAL_THREADS;

                settings.LogLevel = jsonData.settings.LogLevel;

                // A MaxMemoryGB of zero means 12 GB, i.e. 12884901888 bytes.
                if (jsonData.settings.MaxMemoryGB == 0)
                {
                    // The cast to long comes before the multiplications so the product is computed
                    // in 64-bit arithmetic.
                    settings.MaxMemoryBytes = (long)Constants.DEFAULT_MAX_MEMORY_GB * 1024 * 1024 * 1024;
                }
                else
                {
                    settings.MaxMemoryBytes = (long)jsonData.settings.MaxMemoryGB * 1024 * 1024 * 1024;
                }

                // Entries with an empty Status or a Status equal to "enabled" in any letter case
                // are kept; any other status skips the entry.
                if (jsonData.tasks != null)
                {
                    foreach (TaskJson taskElement in jsonData.tasks)
                    {
                        if (String.IsNullOrEmpty(taskElement.Status) == true || String.Compare(taskElement.Status.ToLower(), "enabled") == 0)
                        {
                            TaskConfiguration taskConfig = new TaskConfiguration();
                            taskConfig.TaskName = taskElement.Alias;

                            // Any type name other than "s3" maps to the file system.
                            taskConfig.SrcSysType = MapSystemType(taskElement.SourceType);
                            if (taskConfig.SrcSysType == SystemType.S3)
                            {
                                // If storage is S3, remove slash(/) from beginning of the path
                                taskConfig.SrcPath = taskElement.SourcePath.Trim('/');
                            }
                            else
                            {
                                // If storage type is file system, it may have drive, so do not remove anything
                                taskConfig.SrcPath = taskElement.SourcePath;
                            }

                            // If storage is S3, remove slash(/) from begining and end of the path,   
                            taskConfig.DestPath = taskElement.TargetPath.Trim('/');
                            // The leading and trailing slashes are trimmed from the target path
                            // for every target type, not only S3.
                            taskConfig.DestSysType = MapSystemType(taskElement.TargetType);
                            if (taskElement.TargetOptions != null)
                            {
                                taskConfig.DestSrvUrl = taskElement.TargetOptions.ServerURL.Trim('/');
                                taskConfig.DestForcePathStyle = taskElement.TargetOptions.PathStyle;
                                taskConfig.DestAccessKey = taskElement.TargetOptions.AccessKey;
                                taskConfig.DestSecretKey = taskElement.TargetOptions.SecretKey;
                                taskConfig.DestBucketName = taskElement.TargetOptions.BucketName;
                                // Part sizes of 1 to 4 MB are raised to 5 MB, sizes above 5120 MB
                                // are capped at 5 GB, and anything else, including zero, is used
                                // as given, e.g. 16 MB becomes 16777216 bytes.
                                if (taskElement.TargetOptions.MPUPartSizeMB > 0 && taskElement.TargetOptions.MPUPartSizeMB < 5)
                                {
                                    taskConfig.MultiPartBlockSize = 5L * 1024 * 1024;
                                    Console.WriteLine("Configuration 'MPUPartSizeMB' has been increase to minimum value of 5 MByte.");
                                }
                                else if (taskElement.TargetOptions.MPUPartSizeMB > 5 * 1024)
                                {
                                    taskConfig.MultiPartBlockSize = 5L * 1024 * 1024 * 1024;
                                }
                                else
                                {
                                    taskConfig.MultiPartBlockSize = taskElement.TargetOptions.MPUPartSizeMB * 1024 * 1024;
                                }

                                // settings is shared by all tasks, so the memory limit only grows
                                // as each task is mapped: it is raised to the largest part size
                                // seen, or to 5 GB when a task leaves the part size at zero.
                                if (settings.MaxMemoryBytes < taskConfig.MultiPartBlockSize)
                                {
                                    settings.MaxMemoryBytes = taskConfig.MultiPartBlockSize;
                                }
                                else if (taskConfig.MultiPartBlockSize == 0 && settings.MaxMemoryBytes < 5L * 1024 * 1024 * 1024)
                                {
                                    settings.MaxMemoryBytes = 5L * 1024 * 1024 * 1024;
                                }

                                taskConfig.DestSignatureVersion = taskElement.TargetOptions.SignatureVersion;
                                // Zero or negative timeout and retry values fall back to the S3
                                // defaults in Constants; the same rule is repeated for the source
                                // options below.
                                if (taskElement.TargetOptions.Timeout <= 0)
                                {
                                    taskConfig.DestTimeout = Constants.DEFAULT_S3_TIMEOUT;
                                }
                                else
                                {
                                    taskConfig.DestTimeout = taskElement.TargetOptions.Timeout;
                                }
                                if (taskElement.TargetOptions.ReadWriteTimeout <= 0)
                                {
                                    taskConfig.DestReadWriteTimeout = Constants.DEFAULT_S3_READ_WRITE_TIMEOUT;
                                }
                                else
                                {
                                    taskConfig.DestReadWriteTimeout = taskElement.TargetOptions.ReadWriteTimeout;
                                }
                                if (taskElement.TargetOptions.MaxErrorRetry <= 0)
                                {
                                    taskConfig.DestMaxErrorRetry = Constants.DEFAULT_S3_MAX_ERROR_RETRY;
                                }
                                else
                                {
                                    taskConfig.DestMaxErrorRetry = taskElement.TargetOptions.MaxErrorRetry;
                                }
                            }
                            if (taskElement.SourceOptions != null)
                            {
                                taskConfig.SrcSrvUrl = taskElement.SourceOptions.ServerURL.Trim('/');
                                taskConfig.SrcForcePathStyle = taskElement.SourceOptions.PathStyle;
                                taskConfig.SrcAccessKey = taskElement.SourceOptions.AccessKey;
                                taskConfig.SrcSecretKey = taskElement.SourceOptions.SecretKey;
                                taskConfig.SrcBucketName = taskElement.SourceOptions.BucketName;
                                taskConfig.SrcSignatureVersion = taskElement.SourceOptions.SignatureVersion;
                                if (taskElement.SourceOptions.Timeout <= 0)
                                {
                                    taskConfig.SrcTimeout = Constants.DEFAULT_S3_TIMEOUT;
                                }
                                else
                                {
                                    taskConfig.SrcTimeout = taskElement.SourceOptions.Timeout;
                                }
                                if (taskElement.SourceOptions.ReadWriteTimeout <= 0)
                                {
                                    taskConfig.SrcReadWriteTimeout = Constants.DEFAULT_S3_READ_WRITE_TIMEOUT;
                                }
                                else
                                {
                                    taskConfig.SrcReadWriteTimeout = taskElement.SourceOptions.ReadWriteTimeout;
                                }
                                if (taskElement.SourceOptions.MaxErrorRetry <= 0)
                                {
                                    taskConfig.SrcMaxErrorRetry = Constants.DEFAULT_S3_MAX_ERROR_RETRY;
                                }
                                else
                                {
                                    taskConfig.SrcMaxErrorRetry = taskElement.SourceOptions.MaxErrorRetry;
                                }
                            }
                            // Metadata, ACL, tag and object-lock copying are read only when the
                            // source is S3; for a file-system source these flags keep their
                            // default values.
                            if (taskConfig.SrcSysType == SystemType.S3)
                            {
                                if (taskElement.CopyOptions != null)
                                {
                                    taskConfig.MetadataRequired = taskElement.CopyOptions.Metadata;
                                    taskConfig.ACLRequired = taskElement.CopyOptions.ACL;
                                    taskConfig.TagsRequired = taskElement.CopyOptions.Tags;
                                    taskConfig.ObjectLockRequired = taskElement.CopyOptions.ObjectLock;
                                }
                            }
                            if (taskElement.CopyOptions != null)
                            {
                                // Timestamp filters apply to any source type; a date without a
                                // time widens to the whole day, starting at midnight for the
                                // minimum and ending at 23:59:59 for the maximum.
                                taskConfig.MinTimeStamp = GetDateTimeFromString(taskElement.CopyOptions.MinTimeStamp, false);
                                taskConfig.MaxTimeStamp = GetDateTimeFromString(taskElement.CopyOptions.MaxTimeStamp, true);
                                if (taskConfig.MinTimeStamp != null || taskConfig.MaxTimeStamp != null)
                                {
                                    taskConfig.NeedToCheckTimeStamp = true;
                                    if (taskConfig.MinTimeStamp != null && taskConfig.MaxTimeStamp != null)
                                    {
                                        // When both bounds are present they must be in order; the
                                        // resulting exception is rewrapped by ReadConfigFile and
                                        // aborts the whole load.
                                        if (taskConfig.MinTimeStamp > taskConfig.MaxTimeStamp)
                                        {
                                            throw new Exception("MinTimeStamp can not be higher than MaxTimeStamp");
                                        }
                                    }
                                }
                            }
                            // Notification checks are switched on only when a device type is
                            // given; an unrecognized device type still enables them, mapped to
                            // UNKNOWN.
                            if (taskElement.NotificationSettings != null && taskElement.NotificationSettings.DeviceType != null)
                            {
                                taskConfig.NeedToCheckNotificationUpdate = true;
                                taskConfig.NotificationDeviceType = MapNotificationDeviceType(taskElement.NotificationSettings.DeviceType);
                                taskConfig.NotificationServerURL = taskElement.NotificationSettings.Hosts.Trim('/');
                                taskConfig.NotificationTopic = taskElement.NotificationSettings.Topic;
                            }
                            this.taskList.Add(taskConfig);
                        }
                    }
                }
            }
            else
            {
                // A config without a settings section is rejected outright, and its tasks are not
                // read.
                throw new Exception("Settings section is missing in config file");
            }
        }
        /// <summary>
        /// Returns null for empty text and throws for text that cannot be parsed; parsing uses the
        /// current culture's date rules.
        /// </summary>
        private DateTime? GetDateTimeFromString(string TimeStampText, bool bIsMaxTime = false)
        {
            DateTime? returnValue = null;
            if (!String.IsNullOrEmpty(TimeStampText))
            {
                if (DateTime.TryParse(TimeStampText, out DateTime dt))
                {
                    // Text without a colon is treated as a date only, and the time of day is
                    // replaced by the start or end of that day depending on bIsMaxTime.
                    if (TimeStampText.Contains(":") == false)
                    {
                        TimeSpan ts;
                        if (bIsMaxTime == true)
                        {
                            ts = new TimeSpan(23, 59, 59);
                        }
                        else
                        {
                            ts = new TimeSpan(0, 0, 0);
                        }
                        // .Date drops any time the parser inferred, so the result is exactly
                        // 00:00:00 or 23:59:59 on the parsed day.
                        dt = dt.Date + ts;
                    }
                    returnValue = dt;
                }
                else
                {
                    throw new Exception("Cannot parse Timestamp '" + TimeStampText + "'");
                }
            }
            return returnValue;
        }
        /// <summary>
        /// Matches case-insensitively; any name other than "filesystem" or "s3" silently maps to
        /// FILE_SYSTEM.
        /// </summary>
        private SystemType MapSystemType(string sysTypeStr)
        {
            SystemType sysType = SystemType.FILE_SYSTEM;
            switch (sysTypeStr.ToLower())
            {
                case "filesystem":
                    sysType = SystemType.FILE_SYSTEM;
                    break;
                case "s3":
                    sysType = SystemType.S3;
                    break;
            }
            return sysType;
        }
        /// <summary>
        /// Matches case-insensitively; names other than "ibmcos" or "minio" map to UNKNOWN rather
        /// than failing.
        /// </summary>
        private NotificationDeviceType MapNotificationDeviceType(string deviceTypeStr)
        {
            NotificationDeviceType deviceType = NotificationDeviceType.UNKNOWN;
            switch (deviceTypeStr.ToLower())
            {
                case "ibmcos":
                    deviceType = NotificationDeviceType.IBMCOS;
                    break;
                case "minio":
                    deviceType = NotificationDeviceType.MINIO;
                    break;
            }
            return deviceType;
        }

    }
}
