/*
 * Plain data shapes passed between the program's parts, with no logic of their own. The s3 and
 * MinIOS3Object classes are filled by System.Text.Json as part of a notification record. File
 * describes one entry queued for transfer. SourceObject carries an object's content stream and
 * properties back from a source reader. The other classes are property bags for tasks, statistics
 * counters and license fields bound to XML element names.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Util;
using Confluent.Kafka;
using System.Threading.Tasks;
using System.Web;

namespace pdrcmd
{
    public class Name
    {
    }

    /// <summary>
    /// The nested part of a notification record. The mapper takes the bucket name from bucket, and
    /// the key, size and ETag from objinfo, of the first record only.
    /// </summary>
    public class s3
    {
        public bucket bucket { get; set; }

        /// <summary>
        /// The JSON field is named object, which is a C# keyword. The attribute binds that field to
        /// objinfo; without it, case-insensitive matching would still leave objinfo unset.
        /// </summary>
        [JsonPropertyName("object")]
        public MinIOS3Object objinfo { get; set; }
    }

    public class MinIOS3Object
    {
        /// <summary>
        /// The key arrives URL-encoded and is decoded by the mapper before the prefix check.
        /// </summary>
        public string key { get; set; }
        public long size { get; set; }
        public string eTag { get; set; }
        public string contentType { get; set; }
    }

    internal struct dbTask
    {
        public ulong TaskID { get; set; }
        public string SrcPath { get; set; }
        public string DestPath { get; set; }
        public int Status { get; set; }
    }

    public class Task
    {
        public int TaskID { get; set; }
        public string SrcPath { get; set; }
        public string DestPath { get; set; }
        public int SeqNum { get; set; }
        public TaskStatus Status { get; set; }
        public long LastObjectTime { get; set; }
        public long TotalSucceedBytes { get; set; }
    }

    /// <summary>
    /// Entries built from notifications set RelativePath, Size, S3Etag with its quotes removed,
    /// LastModifiedTime in DateTime ticks, Status PENDING, Type FILE and the current JobSeqNum. The
    /// other members keep their defaults.
    /// </summary>
    public class File
    {
        public bool IsEntryExist { get; set; }
        public bool IsPrevPendingFile { get; set; }
        public string RelativePath { get; set; }
        public FileType Type { get; set; }
        public long Size { get; set; }
        public long LastModifiedTime { get; set; }
        public int JobSeqNum { get; set; }
        public Status Status { get; set; }
        public FailureCategory FailureReason { get; set; }
        public string S3Etag { get; set; }
        public MetadataCollection Metadata { get; set; }
        public S3AccessControlList ACL { get; set; }
        public List<Tag> Tags { get; set; }
        public ObjectLockRetention Retention { get; set; }
    }

    /// <summary>
    /// When HasError is true, GetS3Object copies nothing from this object; it logs ErrorMessage and
    /// returns null.
    /// </summary>
    public class ObjectProperties
    {
        public string ContentType { get; set; }
        public MetadataCollection Metadata { get; set; }
        public S3AccessControlList ACL { get; set; }
        public List<Tag> Tags { get; set; }
        public ObjectLockRetention Retention { get; set; }
        public bool HasError { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class TaskStatistics
    {

        public long SucceedDirsCount { get; set; }
        public long SucceedFilesCount { get; set; }
        public long FailedDirsCount { get; set; }
        public long FailedFilesCount { get; set; }
        public long TotalBytes { get; set; }
        public int FailedFilesCounterInternal { get; set; }
    }

    public class VerifyTaskStatistics
    {
        public long SucceedDirCount { get; set; }
        public long FailedDirCount { get; set; }
        public long HashMatchedCount { get; set; }
        public long HashMatchedBytes { get; set; }
        public long ObjNotExistCount { get; set; }
        public long ObjNotExistBytes { get; set; }
        public long HashNotMatchedCount { get; set; }
        public long HashNotMatchedBytes { get; set; }
        public long FailedFileCount { get; set; }
    }

    public class dbStatistics
    {
        public string ID;
        public long TotalSucceedFiles;
        public long TotalFailedFiles;
        public long TotalSucceedBytes;
    }

    public class LicenseEntity
    {
        /// <summary>
        /// XmlSerializer maps these properties to the elements Host, Expiry and DataVolume rather
        /// than to the property names. Browsable(false) hides them from property grids.
        /// </summary>
        [System.ComponentModel.Browsable(false), System.Xml.Serialization.XmlElement("Host")]
        public string HostName { get; set; }

        [System.ComponentModel.Browsable(false), System.Xml.Serialization.XmlElement("Expiry")]
        public string ExpirationDateTime { get; set; }

        [System.ComponentModel.Browsable(false), System.Xml.Serialization.XmlElement("DataVolume")]
        public string DataVolume { get; set; }
    }

    /// <summary>
    /// The stream is set only when content was requested. On any failure the reader disposes the
    /// stream and returns null instead of a partial object.
    /// </summary>
    public class SourceObject
    {
        public System.IO.Stream stream { get; set; }
        public string contentType { get; set; }

        public MetadataCollection metadata { get; set; }

        public S3AccessControlList accessControlList { get; set; }

        public List<Tag> tagList { get; set; }

        public ObjectLockRetention retention { get; set; }
    }
}
