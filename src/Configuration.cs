using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Security.Cryptography;

namespace pdrcmd
{
    /*
     ConsoleParameters represents the parameters passed to the main program via command line
     These values are used throughout the program
     */
    public class ConsoleParameters
    {
        /// <summary>
        /// Initializes an instance of ConsoleParameters class
        /// </summary>
        public ConsoleParameters()
        {
            //Setting up default values
            OperationType = OperationType.UNKNOWN;
        }

        /// <summary>
        /// Property to determine the operation type
        /// </summary>
        public OperationType OperationType { get; set; }

        /// <summary>
        /// Property to represent the configuration file path
        /// </summary>
        public string ConfigFilePath { get; set; }

        /// <summary>
        /// Property to represent the task id
        /// </summary>
        public int TaskID { get; set; }

        /// <summary>
        /// Property to represent the task name
        /// </summary>
        public string TaskName { get; set; }

        /// <summary>
        /// Property to determine the protocol type
        /// </summary>
        public ProtocolType ProtocolType { get; set; }

        /// <summary>
        /// Property to represent the protocol file path
        /// </summary>
        public string ProtocolFilePath { get; set; }

        /// <summary>
        /// Property to check if all tasks need to be shown
        /// </summary>
        public bool ShowAllTasks { get; set; }

        /// <summary>
        /// Property to check if the database need to be updated from config file
        /// </summary>
        public bool UpdateDatabase { get; set; }

        /// <summary>
        /// Property to represent the maximum data volume in T Byte
        /// </summary>
        public ulong MaxDataVolumeTByte { get; set; }

        /// <summary>
        /// Property to represent the current data volume in Bytes
        /// </summary>
        public ulong CurrentDataVolumeBytes { get; set; }
    }

    /*
     Configuration represents the parameters when the program is run using as task saved in configuration file
     These values are used throughout the program
     */
    //---------------------------------------------
    //---------------------------------------------
    /// <summary>
    /// This class manages the task configuration
    /// </summary>
    public class TaskConfiguration
    {
        /// <summary>
        /// Initializes an instance of TaskConfiguration class
        /// </summary>
        public TaskConfiguration()
        {
            // Only TaskName starts as an empty string; every other string property here stays null
            // until it is assigned.
            TaskName = string.Empty;
        }

        /// <summary>
        /// Property to represent the task name
        /// </summary>
        public string TaskName { get; set; }

        /// <summary>
        /// Property to represent the task id
        /// </summary>
        public int TaskID { get; set; }

        /// <summary>
        /// Property to represent the latest task status
        /// </summary>
        public TaskStatus TaskPrevStatus { get; set; }

        /// <summary>
        /// Property to represent the sequence number of the current task
        /// </summary>
        public int TaskCurSeqNum { get; set; }

        /// <summary>
        /// Property to represent the full path of the S3 source
        /// </summary>
        public string SrcFullPath { get; set; }

        /// <summary>
        /// Property to represent the path of the source
        /// </summary>
        public string SrcPath { get; set; }

        /// <summary>
        /// Property to determine whether it is file system or S3
        /// </summary>
        public SystemType SrcSysType { get; set; }

        /// <summary>
        /// Property to represent the server url of the S3 source
        /// </summary>
        public string SrcSrvUrl { get; set; }

        /// <summary>
        /// Property to indicate if the path style url needs to be used at S3 source
        /// </summary>
        public bool SrcForcePathStyle { get; set; }

        /// <summary>
        /// Property to represent the access key for accessing S3 source
        /// </summary>
        public string SrcAccessKey { get; set; }

        /// <summary>
        /// Property to represent the secret key for accessing S3 source
        /// </summary>
        public string SrcSecretKey { get; set; }

        /// <summary>
        /// Property to represent the bucket name for accessing S3 source
        /// </summary>
        public string SrcBucketName { get; set; }

        /// <summary>
        /// Property to represent the signature version for accessing S3 source
        /// </summary>
        public int SrcSignatureVersion { get; set; }

        /// <summary>
        /// Property to represent the timeout in seconds for accessing S3 source
        /// </summary>
        public int SrcTimeout { get; set; }

        /// <summary>
        /// Property to represent the read/write timeout in seconds for accessing S3 source
        /// </summary>
        public int SrcReadWriteTimeout { get; set; }
        
        /// <summary>
        /// Property to represent the maximum error retries when fetching from S3 source
        /// </summary>
        public int SrcMaxErrorRetry { get; set; }

        /// <summary>
        /// Property to represent the full path of the S3 destination
        /// </summary>
        public string DestFullPath { get; set; }

        /// <summary>
        /// Property to represent the full path of the destination
        /// </summary>
        public string DestPath { get; set; }

        /// <summary>
        /// Property to determine whether it is file system or S3
        /// </summary>
        public SystemType DestSysType { get; set; }

        /// <summary>
        /// Property to represent the server url of the S3 destination
        /// </summary>
        public string DestSrvUrl { get; set; }

        /// <summary>
        /// Property to indicate if the path style url needs to be used at S3 destination
        /// </summary>
        public bool DestForcePathStyle { get; set; }

        /// <summary>
        /// Property to represent the access key for accessing S3 destination
        /// </summary>
        public string DestAccessKey { get; set; }

        /// <summary>
        /// Property to represent the secret key for accessing S3 destination
        /// </summary>
        public string DestSecretKey { get; set; }

        /// <summary>
        /// Property to represent the bucket name for accessing S3 destination
        /// </summary>
        public string DestBucketName { get; set; }

        /// <summary>
        /// Property to represent the signature version for accessing S3 destination
        /// </summary>
        public int DestSignatureVersion { get; set; }

        /// <summary>
        /// Property to represent the multipart block size for S3 destination
        /// </summary>
        public long MultiPartBlockSize { get; set; }

        /// <summary>
        /// Property to represent the timeout in seconds for accessing S3 destination
        /// </summary>
        public int DestTimeout { get; set; }

        /// <summary>
        /// Property to represent the read/write timeout in seconds for accessing S3 destination
        /// </summary>
        public int DestReadWriteTimeout { get; set; }

        /// <summary>
        /// Property to represent the maximum error retries when while writing to S3 destination
        /// </summary>
        public int DestMaxErrorRetry { get; set; }

        /// <summary>
        /// Property to indicate if there is a database entry for this task
        /// </summary>
        public bool HasDatabaseEntry { get; set; }

        /// <summary>
        /// Property to indicate if there is a configuration entry for this task
        /// </summary>
        public bool HasConfigEntry { get; set; }

        /// <summary>
        /// Property to represent the last modified object time, it is used while fetching S3 source objects
        /// </summary>
        public long LastObjectTime { get; set; }

        /// <summary>
        /// Property to determined if any metadata is required while copying from S3 source
        /// </summary>
        public bool AnyMetadataRequired
        {
            // This is computed on every read and has no setter. It is true when at least one of
            // the four copy flags is set, so a new copy flag must be added to this expression or
            // it will not count.
            get
            {
                return MetadataRequired || ACLRequired || TagsRequired || ObjectLockRequired;
            }
        }

        /// <summary>
        /// Property to determined if metadata is required while copying from S3 source
        /// </summary>
        public bool MetadataRequired { get; set; }

        /// <summary>
        /// Property to determined if ACL is required while copying from S3 source
        /// </summary>
        public bool ACLRequired { get; set; }

        /// <summary>
        /// Property to determined if tags are required while copying from S3 source
        /// </summary>
        public bool TagsRequired { get; set; }

        /// <summary>
        /// Property to determined if object lock is required while copying from S3 source
        /// </summary>
        public bool ObjectLockRequired { get; set; }

        /// <summary>
        /// Property to determined the maximum time stamp of the copying object
        /// </summary>
        public DateTime? MaxTimeStamp { get; set; }

        /// <summary>
        /// Property to determined the minimum time stamp of the copying object
        /// </summary>
        public DateTime? MinTimeStamp { get; set; }

        /// <summary>
        /// Property to indicate if time stamp options are set and timestamp check is needed
        /// </summary>
        public bool NeedToCheckTimeStamp { get; set; }

        /// <summary>
        /// Property to indicate if task has notification for updates
        /// </summary>
        public bool NeedToCheckNotificationUpdate { get; set; }

        /// <summary>
        /// Property to determine device type of the notification source
        /// </summary>
        public NotificationDeviceType NotificationDeviceType { get; set; }

        /// <summary>
        /// Property to represent the notification source url
        /// </summary>
        public string NotificationServerURL { get; set; }

        /// <summary>
        /// Property to represent the notification source topic
        /// </summary>
        public string NotificationTopic { get; set; }

        /// <summary>
        /// Property to represent the total succeed coping size in Bytes
        /// </summary>
        public ulong TaskSucceedBytes { get; set; }
    }

    /*
     Configuration represents the global configuration parameters
     These values are used throughout the program
     */
    //---------------------------------------------
    //---------------------------------------------
    /// <summary>
    /// This class manages the global settings
    /// </summary>
    public class GlobalSettings
    {
        /// <summary>
        /// Property to represent the local database path
        /// </summary>
        public string DatabasePath { get; set; }

        /// <summary>
        /// Property to determine the threads count that needed for a configuration initialization
        /// </summary>
        public int ConfigThreads { get; set; }

        /// <summary>
        /// Property to determine the total threads count
        /// </summary>
        public int TotalThreads { get; set; }

        /// <summary>
        /// Property to represent the log level
        /// </summary>
        public int LogLevel { get; set; }

        /// <summary>
        /// Property to represent the maximum error count before stopping application
        /// </summary>
        public int MaxErrors { get; set; }

        /// <summary>
        /// Property to represent the maximum thread work item count in main thread pool for parallel data initialization
        /// </summary>
        public int MaxMainThreadWorkItems { get; set; }

        /// <summary>
        /// Property to represent the minimum thread work item count in child thread pool for parallel data initialization
        /// </summary>
        public int MinMainThreadWorkItems { get; set; }

        /// <summary>
        /// Property to represent the maximum thread work item count in child thread pool for parallel data initialization
        /// </summary>
        public int MaxChildThreadWorkItems { get; set; }

        /// <summary>
        /// Property to represent the buffer size in Bytes that used for data transfer
        /// </summary>
        public int BufferSizeBytes { get; set; }

        /// <summary>
        /// Property to represent the maximum memory usage in Bytes that is allowed for data transfer
        /// </summary>
        public long MaxMemoryBytes { get; set; }

        /// <summary>
        /// Property to represent the maximum data volume in T Byte
        /// </summary>
        public ulong MaxDataVolumeTByte { get; set; }

        /// <summary>
        /// Property to represent the maximum data volume in Byte
        /// </summary>
        public ulong MaxDataVolumeBytes
        {
            // The terabyte setting is converted with 1024 per step, so the factor is 2^40. For
            // example, 5 gives 5,497,558,138,880 bytes.
            get
            {
                // In the default unchecked context the product wraps around for 16,777,216 or
                // more. That value gives exactly 0, because 2^24 * 2^40 = 2^64.
                return MaxDataVolumeTByte * 1024 * 1024 * 1024 * 1024;
            }
        }

        /// <summary>
        /// Property to represent the current global data volume amount in Byte
        /// </summary>
        public ulong CurrentGlobalDataVolumeBytes { get; set; }

        /// <summary>
        /// Property to represent whether data volume limitation is specified globally or not
        /// </summary>
        public bool NeedToCheckDataVolumeLimitation
        {
            // Zero in MaxDataVolumeTByte means no global limit. Any other value counts as a limit,
            // even one whose byte value has wrapped around.
            get
            {
                return (MaxDataVolumeTByte != 0);
            }
        }
    }

    //---------------------------------------------

    /*
     Configuration represents the configuration json file format
     These values are used while reading or writing json file
     */
    //--------------------------------------------
    //---------------------------------------------
    /// <summary>
    /// This class represents the configuration json file format
    /// </summary>
    public class ConfigurationJson
    {
        /// <summary>
        /// The lowercase names must match the keys in the JSON file, because System.Text.Json maps
        /// by property name. Renaming either property changes the file format the program reads and
        /// writes.
        /// </summary>
        public SettingsJson settings { get; set; }
        /// <summary>
        /// This stays null when the file has no tasks key, and it is empty when the key holds an
        /// empty array.
        /// </summary>
        public List<TaskJson> tasks { get; set; }
    }

    /*
     Configuration represents the tasks in config file configuration section
     These values are used while reading  or writing json file
     */
    //---------------------------------------------
    //---------------------------------------------
    /// <summary>
    /// This class represents the tasks in config json file
    /// </summary>
    public class TaskJson
    {
        public TaskJson()
        {
            // If a task in the file has no alias key, the deserializer leaves this empty string in
            // place rather than null. A task with an explicit null alias still gets null.
            Alias = string.Empty;
        }
        
        public string Alias { get; set; }
        /// <summary>
        /// Status and the two type fields are kept as the raw text from the file.
        /// </summary>
        public string Status { get; set; }
        public string SourcePath { get; set; }
        public string SourceType { get; set; }
        public string TargetPath { get; set; }
        public string TargetType { get; set; }
        /// <summary>
        /// All four option sections are reference types, so each one is null when its section is
        /// absent from the task.
        /// </summary>
        public SourceOptions SourceOptions { get; set; }
        public TargetOptions TargetOptions { get; set; }
        public CopyOptions CopyOptions { get; set; }
        public NotificationSettings NotificationSettings { get; set; }
    }

    /*
     Configuration represents the settings in config file configuration section
     These values are used while reading  or writing json file
     */
    //---------------------------------------------
    //---------------------------------------------
    /// <summary>
    /// This class represents the settings included in config json file
    /// </summary>
    public class SettingsJson
    {
        public int Threads { get; set; }
        public string DatabasePath { get; set; }
        public int LogLevel { get; set; }
        public int MaxErrors { get; set; }
        /// <summary>
        /// The JSON holds kilobytes and gigabytes, while GlobalSettings keeps BufferSizeBytes and
        /// MaxMemoryBytes in bytes. With 1024 per step, 4 GB is 4,294,967,296 bytes. That is beyond
        /// int, which is why MaxMemoryBytes is a long.
        /// </summary>
        public int BufferSizeKB { get; set; }
        public int MaxMemoryGB { get; set; }
    }

    //---------------------------------------------
    /// <summary>
    /// This class represents the target option included in config json file
    /// </summary>
    public class TargetOptions
    {
        public string ServerURL { get; set; }
        public bool PathStyle { get; set; }
        public string AccessKey { get; set; }
        public string SecretKey { get; set; }
        public string BucketName { get; set; }
        /// <summary>
        /// The part size here is in megabytes, while TaskConfiguration.MultiPartBlockSize is a
        /// long. With 1024 per step, 5 MB is 5,242,880 bytes.
        /// </summary>
        public long MPUPartSizeMB { get; set; }
        public int SignatureVersion { get; set; }
        public int Timeout { get; set; }
        public int ReadWriteTimeout { get; set; }
        public int MaxErrorRetry { get; set; }
    }

    //---------------------------------------------
    /// <summary>
    /// This class represents the source option included in config json file
    /// </summary>
    public class SourceOptions
    {
        public string ServerURL { get; set; }
        public bool PathStyle { get; set; }
        public string AccessKey { get; set; }
        public string SecretKey { get; set; }
        public string BucketName { get; set; }
        public int SignatureVersion { get; set; }
        public int Timeout { get; set; }
        public int ReadWriteTimeout { get; set; }
        public int MaxErrorRetry { get; set; }
    }

    //---------------------------------------------
    /// <summary>
    /// This class represents the copy option included in config json file
    /// </summary>
    public class CopyOptions
    {
        public bool Metadata { get; set; }
        public bool ACL { get; set; }
        public bool Tags { get; set; }
        public bool ObjectLock { get; set; }
        /// <summary>
        /// Both bounds are stored as text in the file. TaskConfiguration holds them as nullable
        /// DateTime values, where null means that side has no bound.
        /// </summary>
        public string MaxTimeStamp { get; set; }
        public string MinTimeStamp { get; set; }
    }

    //---------------------------------------------
    /// <summary>
    /// This class represents the notification settings included in config json file
    /// </summary>
    public class NotificationSettings
    {
        public string DeviceType { get; set; }
        public string Hosts { get; set; }
        public string Topic { get; set; }
    }

    /*
     Configuration represents the notification detail that used while getting notification from notification source
     These values are used while reading and parsing json file
     */
    //---------------------------------------------
    //---------------------------------------------
    /// <summary>
    /// This class represents the notification detail that used while fetching from notification source
    /// </summary>
    public class NotificationDetail
    {
        public long DbRowId { get; set; }
        public string BucketName { get; set; }
        public string ObjectKey { get; set; }
        public long ObjectLength { get; set; }
        public long ModificationTime { get; set; }
        public string ETag { get; set; }
        public NotificationEventType NotificationType { get; set; }
    }

    //---------------------------------------------
    /// <summary>
    /// This class represents the Notification information that returned by IBMCos after creating <see cref="PdrEntity"/> entry (object is updated)
    /// </summary>
    public class IBMCOSNotificationInfo
    {
        public IBMCOSNotificationInfo()
        {
            // The list starts empty, so a notification without a meta_headers key deserializes to
            // an empty list. An explicit null in the JSON still replaces it with null.
            meta_headers = new List<IBMCOSMetaHeaders>();
        }

        /// <summary>
        /// These snake_case names must match the notification JSON field for field. Note that
        /// object_length and request_time arrive as strings, not as numbers or dates.
        /// </summary>
        public string format { get; set; }
        public string request_id { get; set; }
        public string event_type { get; set; }
        public string bucket_name { get; set; }
        public string object_name { get; set; }
        public string object_length { get; set; }
        public string object_etag { get; set; }
        public string request_time { get; set; }
        public string content_type { get; set; }
        public string bucket_uuid { get; set; }
        public string system_uuid { get; set; }
        public List<IBMCOSMetaHeaders> meta_headers { get; set; }
    }

    //---------------------------------------------
    /// <summary>
    /// This class represents the Meta Headers information that returned by IBMCos after creating <see cref="PdrEntity"/> entry (object is updated)
    /// </summary>
    public class IBMCOSMetaHeaders
    {
        public string header { get; set; }
        public string value { get; set; }
    }

    /// <summary>
    /// This class represents the Notification information that returned by MinIO after creating <see cref="PdrEntity"/> entry (object is updated)
    /// </summary>
    public class MinIONotificationInfo
    {
        public MinIONotificationInfo() { }
        public string EventName { get; set; }
        /// <summary>
        /// Records stays null when the notification carries no Records key, because the constructor
        /// does not create a list.
        /// </summary>
        public List<Records> Records { get; set; }
    }

    //---------------------------------------------
    /// <summary>
    /// This class represents the Records information that returned by MinIO after creating <see cref="PdrEntity"/> entry (object is updated)
    /// </summary>
    public class Records
    {
        public string eventTime { get; set; }
        public s3 s3 { get; set; }
    }

    //---------------------------
    /// <summary>
    /// This class represents the bucket information that returned by MinIO after creating <see cref="PdrEntity"/> entry (object is updated)
    /// </summary>
    public class bucket
    {
        /// <summary>
        /// The lowercase property name must match the JSON key it is read from.
        /// </summary>
        public string name { get; set; }
    }
}
