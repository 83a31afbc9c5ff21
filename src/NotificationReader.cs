/*
 * A SourceReader that takes its work from the notification journal instead of listing the bucket.
 * A background thread repeatedly fetches the oldest journal rows and turns each one into a pending
 * File entry. It pushes each entry onto FileQueue, waiting while the queue is full, and then
 * deletes from the journal only the rows it queued, skipped or failed on. GetS3Object serves
 * object content, whole or as a byte range, together with object properties from the source S3
 * endpoint through an AmazonS3Client built from the task settings. The expected order of calls is
 * StartEnumeration, then StopEnumeration(true) or an application abort, then Wait.
 */
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Util;
using Confluent.Kafka;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace pdrcmd
{
    public class NotificationReader : SourceReader
    {
        private FileQueue _fileQueue;
        private FileDatabase _fileDatabase;
        private NotificationDatabase _notificationDatabase;
        private StatisticsManager _statisticsManager;
        private ConsoleHelper _consoleHelper;
        private Logger _logger;
        private TaskConfiguration _task = new TaskConfiguration();
        private GlobalSettings _settings;
        private AmazonS3Client amazonS3Client;
        private AmazonS3Config amzConfiguration = new AmazonS3Config();
        private ObjectPropertiesHelper _objectPropertiesHelper;
        private Utility utility = new Utility();

        private bool bNeedToStopEnumeration;
        private Thread notificationPollThread;
        /// <summary>
        /// Holds the highest modification ticks the polling thread saw. It is set only when that
        /// thread exits, so it reads 0 until then.
        /// </summary>
        private long _lastObjectTime;

        public NotificationReader(GlobalSettings settings,
                                    OperationType operationType,
                                    TaskConfiguration task,
                                    FileQueue fileQueue,
                                    FileDatabase fileDatabase,
                                    NotificationDatabase notificationDatabase,
                                    StatisticsManager statisticsManager,
                                    ConsoleHelper consoleHelper,
                                    Logger logger)
        {
            _lastObjectTime = 0;
            _settings = settings;
            _task = task;
            _fileQueue = fileQueue;
            _fileDatabase = fileDatabase;
            _notificationDatabase = notificationDatabase;
            _statisticsManager = statisticsManager;
            _consoleHelper = consoleHelper;
            _logger = logger;
            _objectPropertiesHelper = new ObjectPropertiesHelper(_task);

            // Redirects are not followed, and path-style addressing follows the task setting.
            // MaxConnectionsPerServer allows as many concurrent connections to the source as there
            // are configured threads.
            amzConfiguration.AllowAutoRedirect = false;
            amzConfiguration.ServiceURL = _task.SrcSrvUrl;
            amzConfiguration.ForcePathStyle = _task.SrcForcePathStyle;
            amzConfiguration.ResignRetries = true;
            amzConfiguration.BufferSize = _settings.BufferSizeBytes;
            // Default leaves the choice to the SDK; any other value is passed as its enum name.
            if (_task.SrcSignatureVersion != SignatureVersion.Default)
            {
                amzConfiguration.SignatureVersion = _task.SrcSignatureVersion.ToString();
            }
            amzConfiguration.MaxConnectionsPerServer = _settings.TotalThreads;
            amzConfiguration.Timeout = TimeSpan.FromSeconds(_task.SrcTimeout);
            amzConfiguration.MaxErrorRetry = _task.SrcMaxErrorRetry;

            amazonS3Client = new AmazonS3Client(_task.SrcAccessKey, _task.SrcSecretKey, amzConfiguration);

            notificationPollThread = new Thread(() => { GetNotifications(); });
        }

        /// <summary>
        /// Loops until a stop or abort is requested, one journal batch per pass. Rows left
        /// undeleted, such as those not queued because of a stop, are read again on the next pass
        /// or the next run. The largest modification time seen across all passes becomes the
        /// reader's last object time.
        /// </summary>
        private void GetNotifications()
        {
            long maxObjLastModifiedTicks = 0L;

            do
            {
                // Waits up to 200 ms when the journal is empty, so the loop does not spin while
                // idle.
                List<NotificationDetail> notificationList = _notificationDatabase.GetNotifications(200);

                if (notificationList.Count != 0)
                {
                    //Notifications that were queued or passed over; the others stay in the database for the next run
                    List<NotificationDetail> handledList = new List<NotificationDetail>();

                    foreach (var notification in notificationList)
                    {
                        try
                        {
                            if (!NeedToStopEnumeration())
                            {
                                bool bQueued = true;
                                File fileInfo = new File();
                                fileInfo.RelativePath = utility.GetS3CompatibleRelativePath(_task.SrcPath, notification.ObjectKey);
                                fileInfo.Size = notification.ObjectLength;
                                // A quoted ETag has its surrounding double quotes removed. A null
                                // ETag throws here and is handled by the catch below.
                                fileInfo.S3Etag = notification.ETag.Trim('"');
                                fileInfo.LastModifiedTime = notification.ModificationTime;
                                fileInfo.Status = Status.PENDING;
                                fileInfo.Type = FileType.FILE;
                                fileInfo.JobSeqNum = _task.TaskCurSeqNum;

                                // The maximum is updated even for entries that end up not queued.
                                if (fileInfo.LastModifiedTime > maxObjLastModifiedTicks)
                                {
                                    maxObjLastModifiedTicks = fileInfo.LastModifiedTime;
                                }

                                // An empty relative path is never queued, but bQueued stays true,
                                // so the notification is still deleted from the journal.
                                if (!string.IsNullOrEmpty(fileInfo.RelativePath))
                                {
                                    // PushFile returns false while the queue is full, and
                                    // CanQueueFileObj waits up to QUEUE_FILE_TIMEOUT before the
                                    // next try. A stop request exits this loop with bQueued false,
                                    // which leaves the row in the journal.
                                    while (!(bQueued = _fileQueue.PushFile(fileInfo)))
                                    {
                                        if (NeedToStopEnumeration())
                                        {
                                            break;
                                        }
                                        _fileQueue.CanQueueFileObj(Constants.QUEUE_FILE_TIMEOUT);
                                    }
                                }

                                if (bQueued)
                                {
                                    handledList.Add(notification);
                                }
                            }
                            else
                            {
                                // When a stop is requested, the rest of this batch stays in the
                                // journal; only the rows handled so far are deleted below.
                                break;
                            }
                        }
                        catch (Exception e)
                        {
                            // A failing notification counts as handled, so it is deleted instead
                            // of failing again on every pass.
                            handledList.Add(notification);
                            _logger.LogError(_task.SrcBucketName + " - Failed to get notification (GetNotifications): " + e.Message);
                        }
                    }

                    _notificationDatabase.DeleteNotifications(handledList);
                }
            }
            while (!NeedToStopEnumeration());

            _lastObjectTime = maxObjLastModifiedTicks;
        }

        private bool NeedToStopEnumeration()
        {
            // Either an application-wide abort or StopEnumeration(true) ends polling.
            return _statisticsManager.NeedToAbortApplication() || bNeedToStopEnumeration;
        }

        override public long GetLastObjectTime()
        {
            return _lastObjectTime;
        }

        override public Stream GetFileStream(File fileInfo, long startOffset, long end)
        {
            // Not supported by this reader; object content comes through GetS3Object.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns the stream when isStreamRequired is set and the properties when
        /// isPropertiesRequired is set. Properties are fetched only if the stream step succeeded.
        /// If any step fails, the method logs, disposes any stream already opened and returns null.
        /// </summary>
        override public SourceObject GetS3Object(File fileInfo, long startOffset, long end = 0, bool isStreamRequired = false, bool isPropertiesRequired = true)
        {
            SourceObject sourceObject = new SourceObject();
            bool success = true;
            string objectKeyName = string.Empty;

            try
            {
                objectKeyName = utility.GetAbsoluteSrcPath(_task.SrcPath, fileInfo.RelativePath, _task.SrcSysType);

                if (isStreamRequired)
                {
                    try
                    {
                        GetObjectRequest request = new GetObjectRequest();
                        request.BucketName = _task.SrcBucketName;
                        request.Key = objectKeyName;

                        // end is exclusive and ByteRange is inclusive. startOffset 0 with end
                        // 1048576 requests bytes 0 to 1048575, and the wrapper is given a length
                        // of 1048576. An end of 0 means the whole object, with its length taken
                        // from fileInfo.Size.
                        if (end != 0)
                        {
                            request.ByteRange = new ByteRange(startOffset, end - 1);
                        }

                        // Blocks on the async call. GetAwaiter().GetResult() rethrows the original
                        // exception rather than an AggregateException.
                        GetObjectResponse response = GetObjectAsync(request).GetAwaiter().GetResult();

                        if (end != 0)
                        {
                           sourceObject.stream = new CustomPartialWrapperStream(response.ResponseStream, end - startOffset);
                        }
                        else
                        {
                           sourceObject.stream = new CustomPartialWrapperStream(response.ResponseStream, fileInfo.Size);
                        }
                    }
                    catch (Exception e)
                    {
                        success = false;
                        _logger.LogError(fileInfo.RelativePath + " - Failed to read object (GetS3Object): " + e.Message);
                    }
                }

                if (success && isPropertiesRequired)
                {
                    var objProperties = _objectPropertiesHelper.GetObjectProperties(_task.SrcBucketName, objectKeyName, amazonS3Client);
                    if (!objProperties.HasError)
                    {
                        sourceObject.contentType = objProperties.ContentType;
                        sourceObject.metadata = objProperties.Metadata;
                        sourceObject.accessControlList = objProperties.ACL;
                        sourceObject.tagList = objProperties.Tags;
                        sourceObject.retention = objProperties.Retention;
                    }
                    else
                    {
                        success = false;
                        _logger.LogError(fileInfo.RelativePath + " - " + objProperties.ErrorMessage);
                    }
                }
            }
            catch (Exception e)
            {
                sourceObject.stream?.Dispose();
                sourceObject = null;
                _logger.LogError(fileInfo.RelativePath + " - Failed to read object (GetS3Object): " + e.Message);
            }

            if (!success)
            {
                sourceObject?.stream?.Dispose();
                sourceObject = null;
            }
            
            return sourceObject;
        }

        private async Task<GetObjectResponse> GetObjectAsync(GetObjectRequest request)
        {
            return await amazonS3Client.GetObjectAsync(request);
        }

        override public bool IsS3Source()
        {
            // The result depends on the configured source system type and is not fixed.
            return (_task.SrcSysType == SystemType.S3);
        }

        override public void StartEnumeration()
        {
            try
            {
                // A Thread can be started only once; a second call throws ThreadStateException,
                // which is logged here.
                notificationPollThread.Start();
            }
            catch (Exception e)
            {
                _logger.LogError("Failed to start enumeration (StartEnumeration): " + e.Message);
            }
        }

        override public void StopEnumeration(bool NeedToStopEnumeration = false)
        {
            // The flag takes the argument as given, so calling with the default false clears an
            // earlier stop request.
            bNeedToStopEnumeration = NeedToStopEnumeration;
        }

        override public void Wait()
        {
            // Blocks until the polling thread ends, which requires StopEnumeration(true) or an
            // application abort. After it returns, GetLastObjectTime holds its final value.
            notificationPollThread.Join();
        }
    }
}
