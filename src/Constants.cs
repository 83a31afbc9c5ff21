/*
 * Holds the program-wide constant values: file and table names, thread and queue limits, and the
 * defaults that ConfigurationManager substitutes when configuration values are zero, missing or
 * out of range.
 */
namespace pdrcmd
{
    public class Constants
    {
        public const string TOOL_NAME = "Example Data Replicator";
        public const int QUEUE_FILE_LIST_UPPER_THRESOLD = 100;
        public const int QUEUE_FILE_LIST_LOWER_THRESOLD = 90;
        public const int QUEUE_FILE_TIMEOUT = 500;
        /// <summary>
        /// ConfigurationManager clamps the configured thread count to MIN_THREADS..MAX_THREADS and
        /// uses DEFAULT_THREADS for zero or values below the minimum.
        /// </summary>
        public const int MIN_THREADS = 1;
        public const int MAX_THREADS = 32768;
        public const int DEFAULT_THREADS = 16;
        public const int ADDITIONAL_THREADS = 4; // Main Thread, Task Thread, Database Thread, Logging Thread
        /// <summary>
        /// These are added to the configured thread count to give the main pool's upper and lower
        /// work-item counts.
        /// </summary>
        public const int MAX_MAIN_THREAD_WORK_ITEMS = 20;
        public const int MIN_MAIN_THREAD_WORK_ITEMS = 15;
        public const int MAX_TOTAL_CHILD_WORK_ITEMS = 30;
        public const string TASK_DATABASE_NAME = "pdr_tasks.db";
        public const string TASK_DATABASE_TASKS_TABLE_NAME = "Tasks";
        // Prefix will be followed by row id
        public const string FILE_DATABASE_PREFIX = "pdr_files_";
        public const string JOURNAL_DATABASE_PREFIX = "pdr_journal_";
        public const string FILE_DATABASE_FILES_TABLE_NAME = "Files";
        public const string JOURNAL_DATABASE_NOTIFICATION_TABLE_NAME = "Notifications";
        public const string FILE_DATABASE_FILES_STATS_TABLE_NAME = "Statistics";
        public const int DATABASE_TRANSACTION_THRESOLD = 100;
        public const string LOG_FILE_PREFIX = "pdr_log_";
        public const string CONFIG_FILE_NAME = "config.json";
        public const string LICENSE_XML_FILE_NAME = "pdr.lic";
        public const string PUBLIC_KEY_LICENSE_FILE_NAME = "LicenseVerify.cer";
        /// <summary>
        /// These three S3 defaults replace zero or negative timeout and retry values in both source
        /// and target options.
        /// </summary>
        public const int DATABASE_TIMEOUT = 60;
        public const int DEFAULT_S3_TIMEOUT = 300;
        public const int DEFAULT_S3_READ_WRITE_TIMEOUT = 300;
        public const int DEFAULT_S3_MAX_ERROR_RETRY = 4;
        /// <summary>
        /// Used when MaxErrors is below 1.
        /// </summary>
        public const int DEFAULT_MAX_FAILED_COUNT = 100;
        /// <summary>
        /// Acts both as the default buffer size and as the smallest size accepted; keep
        /// DEFAULT_BUFFER_SIZE_BYTES equal to this value times 1024.
        /// </summary>
        public const int DEFAULT_BUFFER_SIZE_KB = 64;
        public const int DEFAULT_BUFFER_SIZE_BYTES = 64 * 1024;
        /// <summary>
        /// Used when MaxMemoryGB is zero; converted to bytes as a long.
        /// </summary>
        public const int DEFAULT_MAX_MEMORY_GB = 12;
        public const int SLOWDOWN_RETRY_COUNT = 120;
    }
}
