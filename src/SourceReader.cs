/*
 * Lists objects in a source S3 bucket on a background thread and feeds them as pending File
 * records into a shared FileQueue; it also serves ranged reads of object content and properties.
 * The constructor builds the S3 client from task and global settings, then picks one of two
 * enumeration routines: a full paged bucket listing, or, for a RETRY operation, a replay of
 * records the FileDatabase holds as failed. StartEnumeration starts that thread and Wait joins it.
 * Both routines stop early when the stop flag is set or StatisticsManager reports too many
 * consecutive failures. Errors on single objects are stored as FAILED records and counted, and
 * enumeration goes on. SourceReader is the abstract contract the reader fulfils.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Amazon.S3;
using Amazon.S3.Model;

namespace pdrcmd
{
    public class S3SourceReader : SourceReader
    {
        private AmazonS3Config amzConfiguration = new AmazonS3Config();
        private AmazonS3Client amazonS3Client;
        private TaskConfiguration _task = new TaskConfiguration();
        /// <summary>
        /// Set by StopEnumeration from another thread and read by the enumeration thread without a
        /// lock, through NeedToStopEnumeration.
        /// </summary>
        private bool bNeedToStopEnumeration;
        /// <summary>
        /// Created in the constructor, started by StartEnumeration and joined by Wait.
        /// </summary>
        private Thread? enumThread;
        private FileQueue _fileQueue;
        private FileDatabase _fileDatabase;
        private StatisticsManager _statisticsManager;
        private ConsoleHelper _consoleHelper;
        private Logger _logger;
        private GlobalSettings _settings;
        private ObjectPropertiesHelper _objectPropertiesHelper;
        /// <summary>
        /// Highest LastModified ticks among objects queued by a listing that reached its last page;
        /// it stays 0 otherwise, and GetLastObjectTime returns it.
        /// </summary>
        private long _lastObjectTime = 0;
        private Utility utility = new Utility();
        /// <summary>
        /// Loaded once at construction; used to avoid adding a second FAILED record for a key that
        /// is already in the failed list.
        /// </summary>
        private List<File> _failedDirectoryList = [];

        public S3SourceReader(GlobalSettings settings, OperationType operationType, TaskConfiguration task, FileQueue fileQueue,
            FileDatabase fileDatabase, StatisticsManager statisticsManager, ConsoleHelper consoleHelper, Logger logger)
        {
            _settings = settings;
            _task = task;
            _fileQueue = fileQueue;
            _fileDatabase = fileDatabase;
            _statisticsManager = statisticsManager;
            _consoleHelper = consoleHelper;
            _logger = logger;
            _objectPropertiesHelper = new ObjectPropertiesHelper(_task);
            _failedDirectoryList = _fileDatabase.GetFailedDirectoryList();

            // Redirects are not followed automatically, and retried requests are signed again.
            amzConfiguration.AllowAutoRedirect = false;
            amzConfiguration.ServiceURL = _task.SrcSrvUrl;
            amzConfiguration.ForcePathStyle = _task.SrcForcePathStyle;
            amzConfiguration.ResignRetries = true;
            amzConfiguration.BufferSize = _settings.BufferSizeBytes;
            // A signature version is set only when one is chosen explicitly; Default leaves the
            // SDK's own choice.
            if (_task.SrcSignatureVersion != SignatureVersion.Default)
            {
                amzConfiguration.SignatureVersion = _task.SrcSignatureVersion.ToString();
            }
            // The connection cap per server equals the total thread count from settings.
            amzConfiguration.MaxConnectionsPerServer = _settings.TotalThreads;
            amzConfiguration.Timeout = TimeSpan.FromSeconds(_task.SrcTimeout);
            amzConfiguration.MaxErrorRetry = _task.SrcMaxErrorRetry;
            amazonS3Client = new AmazonS3Client(_task.SrcAccessKey, _task.SrcSecretKey, amzConfiguration);

            // Only the thread is created here; neither routine runs until StartEnumeration.
            if (operationType == OperationType.RETRY)
                enumThread = new Thread(() => { GetFailedS3Objects(); });
            else
                enumThread = new Thread(() => { GetS3ObjectsStructure(); });
        }

        //Get S3 objects
        private void GetS3ObjectsStructure()
        {
            try
            {
                long lastModifiedTimeChecker = 0;
                ListObjectsV2Request request = new ListObjectsV2Request { BucketName = _task.SrcBucketName };
                // The trailing slash keeps a source path like "data" from also matching keys under
                // "data2/".
                if (!string.IsNullOrEmpty(_task.SrcPath)) { request.Prefix = _task.SrcPath + '/'; }
                ListObjectsV2Response? response;
                do
                {
                    // Blocks on the async call, which holds up only this dedicated enumeration
                    // thread.
                    response = GetListObjectsAsync(request).GetAwaiter().GetResult();
                    foreach (var s3Object in response.S3Objects)
                    {
                        try
                        {
                            if (!NeedToStopEnumeration())
                            {
                                bool isObjectToBeQueued = false;
                                // With NeedToCheckTimeStamp the utility decides. Otherwise an
                                // object is queued only if its LastModified ticks are strictly
                                // greater than the task's LastObjectTime, so an object with
                                // exactly equal ticks is skipped.
                                if (_task.NeedToCheckTimeStamp)
                                {
                                    isObjectToBeQueued = utility.CheckObjectTimeStamp(_task, s3Object.LastModified);
                                }
                                else
                                {
                                    if (s3Object.LastModified.Ticks > _task.LastObjectTime)
                                    {
                                        isObjectToBeQueued = true;
                                    }
                                }
                                if (isObjectToBeQueued)
                                {
                                    // Quotes around the ETag are trimmed, and the record starts as
                                    // PENDING under the current task sequence number.
                                    File file = new()
                                    {
                                        RelativePath = utility.GetS3CompatibleRelativePath(_task.SrcPath, s3Object.Key),
                                        Size = s3Object.Size,
                                        S3Etag = s3Object.ETag.Trim('"'),
                                        LastModifiedTime = s3Object.LastModified.Ticks,
                                        Status = Status.PENDING,
                                        Type = FileType.FILE,
                                        JobSeqNum = _task.TaskCurSeqNum
                                    };
                                    // Only queued objects raise the maximum, so skipped old
                                    // objects never affect _lastObjectTime.
                                    if (file.LastModifiedTime > lastModifiedTimeChecker) { lastModifiedTimeChecker = file.LastModifiedTime; }
                                    // PushFile returns false while the queue is full. The loop
                                    // waits up to QUEUE_FILE_TIMEOUT per attempt and retries. A
                                    // stop request leaves this file unqueued, and the next
                                    // object's stop check then breaks out of the foreach.
                                    while (!_fileQueue.PushFile(file))
                                    {
                                        if (NeedToStopEnumeration())
                                        {
                                            break;
                                        }
                                        _fileQueue.CanQueueFileObj(Constants.QUEUE_FILE_TIMEOUT);
                                    }
                                }
                            }
                            else { break; }

                        }
                        catch (Exception exception)
                        {
                            // A FAILED READ record is written only if the key is not already in
                            // the failed list; the processed and failed counters and the log entry
                            // are updated in both cases.
                            if (!_failedDirectoryList.Any(x => x.RelativePath == utility.GetS3CompatibleRelativePath(_task.SrcPath, s3Object.Key)))
                            {
                                File file = new()
                                {
                                    RelativePath = utility.GetS3CompatibleRelativePath(_task.SrcPath, s3Object.Key),
                                    Status = Status.FAILED,
                                    Type = FileType.FILE,
                                    JobSeqNum = _task.TaskCurSeqNum,
                                    FailureReason = FailureCategory.READ
                                };
                                List<File> failedFileList = [file];
                                _fileDatabase.AddFiles(failedFileList, false);
                            }
                            Interlocked.Increment(ref _consoleHelper.TotalProcessedFiles);
                            _statisticsManager.IncreaseFailedFileCount();
                            _logger.LogError(s3Object.Key + " - Failed to get object information (GetS3ObjectsStructure): " + exception.Message);
                        }
                    }
                    // Passes the continuation token to fetch the next page; paging also ends when
                    // a stop is requested.
                    request.ContinuationToken = response.NextContinuationToken;
                } while (response.IsTruncated == true && !NeedToStopEnumeration());

                // The newest time is kept only when the listing reached its final page. For
                // example, stopping after page 2 of 5 leaves GetLastObjectTime at 0.
                if (response.IsTruncated != true)
                {
                    _lastObjectTime = lastModifiedTimeChecker;
                }
            }
            catch (Amazon.S3.AmazonS3Exception awserror)
            {
                // Falls back to the error code alone when the exception carries no message.
                if (string.IsNullOrEmpty(awserror.Message))
                    _logger.LogError(string.Format(_task.SrcBucketName + " - Failed to enumerate bucket (GetS3ObjectsStructure): {0}", awserror.ErrorCode));
                else
                    _logger.LogError(string.Format(_task.SrcBucketName + " - Failed to enumerate bucket (GetS3ObjectsStructure): {0} / {1}",
                        awserror.ErrorCode, awserror.Message));
            }
            catch (Exception e)
            {
                _logger.LogError(_task.SrcBucketName + " - Failed to enumerate bucket (GetS3ObjectsStructure): " + e.Message);
            }
        }

        //Get S3 objects for RETRY
        private void GetFailedS3Objects()
        {
            int failedRecordsCount = 0;
            String? latestCheckpoint = null;

            _fileDatabase.UpdateRecursiveFiles(_task.TaskCurSeqNum);
            // Fetches failed records a page at a time, passing the last processed relative path as
            // a checkpoint. The loop ends when a page comes back empty or a stop is requested.
            do
            {
                List<File> failedFileList = _fileDatabase.GetFailedDirectoryOrFileList(_task.TaskCurSeqNum, latestCheckpoint);
                failedRecordsCount = failedFileList.Count;
                foreach (var file in failedFileList)
                {
                    try
                    {
                        string absFilePath = string.Empty;
                        // A root entry "/" becomes an empty relative path, so the key is built
                        // from the source path alone.
                        if (string.Equals(file.RelativePath, "/")) { file.RelativePath = string.Empty; }
                        absFilePath = utility.GetAbsoluteSrcPath(_task.SrcPath, file.RelativePath, _task.SrcSysType);
                        // The checkpoint moves forward before the request is made, so a record
                        // whose read fails still advances the next page query.
                        latestCheckpoint = file.RelativePath;
                        GetObjectRequest request = new()
                        {
                            BucketName = _task.SrcBucketName,
                            Key = absFilePath
                        };
                        // GetObject is used here only for size, ETag and LastModified; the body is
                        // not read, and the response is disposed at the end of the try block.
                        using var response = GetObjectAsync(request).GetAwaiter().GetResult();
                        File item = new();
                        // The relative path comes from the returned key. For example, source path
                        // "a/b" and key "a/b/c.txt" give "c.txt".
                        if (!string.IsNullOrEmpty(_task.SrcPath))
                        {
                            item.RelativePath = Path.GetRelativePath(_task.SrcPath, response.Key);
                        }
                        else
                        {
                            item.RelativePath = response.Key;
                        }
                        item.Size = response.ContentLength;
                        item.S3Etag = response.ETag.Trim('"');
                        item.LastModifiedTime = response.LastModified.Ticks;
                        item.Status = Status.PENDING;
                        item.Type = FileType.FILE;
                        item.JobSeqNum = _task.TaskCurSeqNum;
                        // Same bounded wait-and-retry on a full queue as in the full listing.
                        while (!_fileQueue.PushFile(item))
                        {
                            if (NeedToStopEnumeration())
                            {
                                break;
                            }
                            _fileQueue.CanQueueFileObj(Constants.QUEUE_FILE_TIMEOUT);
                        }
                    }
                    catch (Exception exception)
                    {
                        // Carries the existing record's fields over and marks it FAILED with a
                        // READ reason; UpdateFileStatusTrans writes it, not AddFiles as in the
                        // full listing.
                        File item = new()
                        {
                            RelativePath = file.RelativePath,
                            Size = file.Size,
                            LastModifiedTime = file.LastModifiedTime,
                            IsEntryExist = file.IsEntryExist,
                            IsPrevPendingFile = file.IsPrevPendingFile,
                            Status = Status.FAILED,
                            Type = FileType.FILE,
                            JobSeqNum = _task.TaskCurSeqNum,
                            FailureReason = FailureCategory.READ
                        };
                        List<File> failedFileList2 = [item];
                        _fileDatabase.UpdateFileStatusTrans(failedFileList2);
                        Interlocked.Increment(ref _consoleHelper.TotalProcessedFiles);
                        _statisticsManager.IncreaseFailedFileCount();
                        _logger.LogError(file.RelativePath + " - Failed to get object information (GetFailedS3Objects): " + exception.Message);
                    }
                } //foreach
            } while (!NeedToStopEnumeration() && failedRecordsCount != 0);
        }

        private async Task<ListObjectsV2Response> GetListObjectsAsync(ListObjectsV2Request request)
        {
            return await amazonS3Client.ListObjectsV2Async(request);
        }

        /// <summary>
        /// Stops on an explicit request, or once StatisticsManager counts more consecutive file
        /// failures than MaxErrors.
        /// </summary>
        private bool NeedToStopEnumeration()
        {
            return (_statisticsManager.NeedToAbortApplication() || bNeedToStopEnumeration);
        }

        public override Stream GetFileStream(File fileInfo, long startOffset, long end)
        {
            throw new NotImplementedException();
        }

        private async Task<GetObjectResponse> GetObjectAsync(GetObjectRequest request)
        {
            return await amazonS3Client.GetObjectAsync(request);
        }

        //Public methods
        public override void StartEnumeration()
        {
            // Starting the thread a second time throws; the exception is logged rather than
            // rethrown.
            try
            {
                enumThread.Start();
            }
            catch (Exception e)
            {
                _logger.LogError("Failed to start enumeration (StartEnumeration): " + e.Message);
            }
        }

        /// <summary>
        /// Stores the argument as given, so a call without an argument clears the flag.
        /// </summary>
        public override void StopEnumeration(Boolean NeedToStopEnumeration = false)
        {
            bNeedToStopEnumeration = NeedToStopEnumeration;
        }

        public override void Wait()
        {
            // Blocks the caller until the selected enumeration routine returns.
            enumThread.Join();
        }

        /// <summary>
        /// Returns a SourceObject with an optional content stream and optional properties, or null
        /// when any requested part fails.
        /// </summary>
        public override SourceObject GetS3Object(File fileInfo, long startOffset, long end = 0,
            Boolean isStreamRequired = false, Boolean isPropertiesRequired = true)
        {
            SourceObject item = new SourceObject();
            Boolean isSuccess = true;
            string? key = string.Empty;

            try
            {
                // The key is always built with S3 rules, whatever the task's source system type.
                key = utility.GetAbsoluteSrcPath(_task.SrcPath, fileInfo.RelativePath, SystemType.S3);
                if (isStreamRequired == true)
                {
                    try
                    {
                        GetObjectRequest request = new()
                        {
                            BucketName = _task.SrcBucketName,
                            Key = key
                        };
                        // end is exclusive while ByteRange is inclusive. For example, startOffset
                        // 0 and end 1024 request bytes 0–1023 and wrap the stream with length
                        // 1024. An end of 0 reads the whole object, and the wrapper length is then
                        // fileInfo.Size.
                        if (end != 0) { request.ByteRange = new ByteRange(startOffset, end - 1); }
                        var response = GetObjectAsync(request).GetAwaiter().GetResult();
                        if (end != 0)
                        { item.stream = new CustomPartialWrapperStream(response.ResponseStream, end - startOffset); }
                        else
                        { item.stream = new CustomPartialWrapperStream(response.ResponseStream, fileInfo.Size); }

                    }
                    catch (Exception e)
                    {
                        isSuccess = false;
                        _logger.LogError(fileInfo.RelativePath + " - Failed to read object (GetS3Object): " + e.Message);
                    }
                }
                // Properties are fetched only when the stream step succeeded or was not requested.
                if (isSuccess == true && (isPropertiesRequired == true))
                {
                    ObjectProperties properties = _objectPropertiesHelper.GetObjectProperties
                        (_task.SrcBucketName, key, amazonS3Client);
                    if (!properties.HasError)
                    {
                        item.contentType = properties.ContentType;
                        item.metadata = properties.Metadata;
                        item.accessControlList = properties.ACL;
                        item.tagList = properties.Tags;
                        item.retention = properties.Retention;

                    }
                    else
                    {
                        isSuccess = false;
                        _logger.LogError(fileInfo.RelativePath + " - " + properties.ErrorMessage);
                    }
                }
            }
            catch (Exception e)
            {
                item.stream?.Dispose();
                item = null;
                _logger.LogError(fileInfo.RelativePath + " - Failed to read object (GetS3Object): " + e.Message);
                isSuccess = false;
            }

            // On any failure the opened stream is disposed and null is returned, so callers must
            // check for null.
            if (isSuccess == false)
            {
                item?.stream?.Dispose();
                item = null;
            }

            return item;
        }

        public override long GetLastObjectTime()
        {
            return _lastObjectTime;
        }

        public override bool IsS3Source()
        {
            return _task.SrcSysType == SystemType.S3;
        }
    }

    public abstract class SourceReader
    {
        public abstract void StartEnumeration();
        public abstract void StopEnumeration(Boolean NeedToStopEnumeration = false);
        public abstract Stream GetFileStream(File fileInfo, long startOffset, long end = 0);
        public abstract SourceObject GetS3Object(File fileInfo, long startOffset, long end = 0,
            Boolean isStreamRequired = false, Boolean isPropertiesRequired = true);
        public abstract long GetLastObjectTime();
        public abstract void Wait();
        public abstract bool IsS3Source();
    }
}
