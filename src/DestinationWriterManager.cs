/*
 * Uploads files found by a source reader to an S3-compatible destination bucket, using one
 * dedicated thread plus the .NET ThreadPool. Execute takes files from the shared FileQueue in
 * batches of up to 100. It drops any file whose database entry is neither FAILED nor PENDING but
 * matches in size and modification time, records the rest, and hands each one to PrepareFileUpload
 * on a pool thread once ThreadHelper grants a main work-item slot. PrepareFileUpload either queues
 * PerformSinglePartFileUpload or runs a multipart upload part by part through
 * PerformMultiPartFileUpload, and each whole file or part holds a child slot sized in bytes.
 * Workers report outcomes into two locked lists that Execute writes to the database on every pass.
 * StartThread must run before Shutdown, which blocks until the loop has no work, files or queued
 * items left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using StatusCode = System.Net.HttpStatusCode;
using System.Collections.Concurrent;

namespace pdrcmd
{
    /// <summary>
    /// Each instance owns one S3 client and one worker thread, and every upload call in this class
    /// goes through that single client.
    /// </summary>
    public class DestinationWriterManager
    {
        //*******************************************************************
        //  Private member declarations
        //*******************************************************************
        private GlobalSettings _settings;
        /// <summary>
        /// Supplies the destination endpoint, credentials, bucket, path, retry count, multipart
        /// block size and the metadata, ACL, tag and object-lock switches read throughout the
        /// upload methods.
        /// </summary>
        private TaskConfiguration _task;
        /// <summary>
        /// Used both as the data source, for file streams or source S3 objects, and to stop
        /// enumeration once the data volume limit is reached.
        /// </summary>
        private SourceReader _fsSrcReader;
        /// <summary>
        /// Input side of the pipeline: Execute is the only code here that takes files from it, and
        /// its count also decides whether Execute may stop.
        /// </summary>
        private FileQueue _fileQueue;
        /// <summary>
        /// Receives new batches, bulk status updates and bulk deletes from Execute, and answers the
        /// per-path lookups made in NeedToAddFileToWorkItem.
        /// </summary>
        private FileDatabase _fileDatabase;
        private StatisticsManager _statisticsManager;
        private Logger _logger;
        private Utility _utility;
        private GlobalPropertiesHelper _globalPropertiesHelper;
        /// <summary>
        /// Grants and releases the two kinds of slots: main slots limit how many files are in
        /// PrepareFileUpload at once, and child slots are reserved by byte size for each
        /// single-part file or part.
        /// </summary>
        private ThreadHelper _threadHelper;

        /// <summary>
        /// Filled in the constructor from the task and global settings before being handed to the
        /// S3 client.
        /// </summary>
        private AmazonS3Config amzConfiguration = new AmazonS3Config();
        private AmazonS3Client amazonS3Client = null;
        /// <summary>
        /// Files whose final COMPLETED or FAILED status was decided by worker threads, waiting for
        /// Execute to write them in one bulk call. Every access locks the list itself, because pool
        /// threads add to it while Execute flushes and clears it. The same lock also wraps the
        /// matching statistics updates.
        /// </summary>
        private List<File> FileStatusUpdateList = new List<File>();
        /// <summary>
        /// Stale database entries found by NeedToAddFileToWorkItem, deleted in bulk by Execute on
        /// its next pass. Access is guarded by locking the list itself.
        /// </summary>
        private List<File> FileDeleteList = new List<File>();
        /// <summary>
        /// Created in the constructor with Execute as its body, started only by StartThread and
        /// joined by Shutdown.
        /// </summary>
        private Thread executionThread;
        /// <summary>
        /// Set only by Shutdown. Execute reads it at the end of each pass, so setting it does not
        /// interrupt work in flight: the loop ends only once it is true and no work items or queued
        /// files remain.
        /// </summary>
        private bool bCanShutdown { get; set; }

        //*******************************************************************
        //  DestinationWriterManager - Contructor
        //*******************************************************************
        public DestinationWriterManager(GlobalSettings settings, TaskConfiguration task, SourceReader fsSrcReader, FileQueue fileQueue, FileDatabase fileDatabase, StatisticsManager statisticsManager, Logger logger, GlobalPropertiesHelper globalPropertiesHelper)
        {
            // Stores the collaborators and builds the S3 client. The worker thread is created here
            // but not started, so nothing is uploaded until StartThread is called.
            _globalPropertiesHelper = globalPropertiesHelper;
            _settings = settings;
            _task = task;
            _fsSrcReader = fsSrcReader;
            _fileQueue = fileQueue;
            _fileDatabase = fileDatabase;
            _statisticsManager = statisticsManager;
            _logger = logger;
            _utility = new Utility();
            _threadHelper = new ThreadHelper(_settings);

            // A redirect response from the endpoint is not followed automatically, so it reaches
            // the caller instead of being retried at another address.
            amzConfiguration.AllowAutoRedirect = false;
            amzConfiguration.ServiceURL = _task.DestSrvUrl;
            // Path-style addressing puts the bucket name in the URL path rather than the host
            // name, which many S3-compatible servers require.
            amzConfiguration.ForcePathStyle = _task.DestForcePathStyle;
            // The SDK keeps its own signature choice unless the task names a specific version;
            // that enum member's name is passed as the configuration string.
            if (_task.DestSignatureVersion != SignatureVersion.Default)
            {
                amzConfiguration.SignatureVersion = _task.DestSignatureVersion.ToString();
            }
            // One connection per configured thread, so pool threads uploading at the same time are
            // not held back by a smaller connection pool.
            amzConfiguration.MaxConnectionsPerServer = _settings.TotalThreads;
            amzConfiguration.Timeout = TimeSpan.FromSeconds(_task.DestTimeout);
            // These SDK retries happen inside each single call. The upload methods add their own
            // retry loop on top, so one attempt there may already include several HTTP tries.
            amzConfiguration.MaxErrorRetry = _task.DestMaxErrorRetry;
            // Each SDK retry is signed again, so a retry sent after a delay carries a fresh
            // signature rather than the first one.
            amzConfiguration.ResignRetries = true;
            amzConfiguration.BufferSize = _settings.BufferSizeBytes;
            // Enables Nagle's algorithm on the client's sockets where the platform allows it.
            amzConfiguration.SetUseNagleIfAvailable(true);

            // One client is shared by all pool threads for the life of this instance.
            amazonS3Client = new AmazonS3Client(_task.DestAccessKey, _task.DestSecretKey, amzConfiguration);

            bCanShutdown = false;
            // Created here but not started; StartThread starts it.
            executionThread = new Thread(Execute);
        }

        //*******************************************************************
        //  Shutdown
        //*******************************************************************
        public void Shutdown()
        {
            // Only raises the flag; Join then blocks the caller until Execute has drained all
            // outstanding work. It must come after StartThread, because joining a thread that was
            // never started throws.
            bCanShutdown = true;
            executionThread.Join();
        }

        //*******************************************************************
        //  StartThread
        //*******************************************************************
        public void StartThread()
        {
            // Starts Execute on the dedicated thread. Call it once, before Shutdown.
            executionThread.Start();
        }

        //*******************************************************************
        //  Execute
        //*******************************************************************
        public void Execute()
        {
            // Keeps the license-exhausted message to a single print and log, even though the check
            // keeps failing on every later pass.
            bool bLicenseExhausted = false;

            // Batch buffer reused across passes and cleared after each one, so this loop holds at
            // most 100 File objects at a time.
            List<File> fileList = new List<File>();

            while (true)
            {
                // Builds a batch of up to 100 files. The loop exits early when the queue has
                // nothing to give or when termination has been requested.
                while (fileList.Count < 100)
                {
                    File fileInfo = null;

                    // Once termination is requested no more files are taken, so fileInfo stays
                    // null and the batch ends here.
                    if (!_globalPropertiesHelper.NeedToTerminateImmediately())
                    {
                        fileInfo = _fileQueue.GetFileObj();
                    }

                    // Exit from the loop as there's no file left in the queue.
                    if (fileInfo == null)
                    {
                        break;
                    }

                    // Files already flagged as having a database entry skip the lookup; every
                    // other file is checked and may be dropped.
                    if (fileInfo.IsEntryExist)
                    {
                        fileList.Add(fileInfo);
                    } else
                    {
                        bool bEntryExist = false;
                        bool bPrevPendingEntry = false;
                        // Example: an unchanged file with a PENDING entry returns true with both
                        // flags set, while a COMPLETED entry with the same size and time returns
                        // false and the file is not added.
                        if (NeedToAddFileToWorkItem(fileInfo, out bEntryExist, out bPrevPendingEntry))
                        {
                            if (bEntryExist)
                            {
                                // Marks the file as one the database already knows about, as an
                                // earlier FAILED or PENDING try of the same version.
                                fileInfo.IsEntryExist = true;
                            }
                            if (bPrevPendingEntry)
                            {
                                // Records that the earlier try was still PENDING rather than
                                // FAILED.
                                fileInfo.IsPrevPendingFile = true;
                            }
                            fileList.Add(fileInfo);
                        }
                    }
                }

                // On immediate termination the whole batch is discarded, neither recorded nor
                // uploaded.
                if (!_globalPropertiesHelper.NeedToTerminateImmediately())
                {
                    if(fileList.Count > 0)
                    {
                        // The batch is written to the database before any of its uploads is
                        // queued, so workers report statuses only for files recorded first.
                        _fileDatabase.AddFiles(fileList, false);
                    }

                    // Adding list of files to ThreadPool work items for performing file uploads
                    foreach (File item in fileList)
                    {
                        // We wanted to ensure that 
                        // - There are not too many threads for uploading files.
                        // - All files added to the queue are properly queued and each file gone through the upload process.
                        // - Main loop is not holding too many file objects so that it won't be consuming unnecessarily large memory space.
                        bool bAddedToWorkItem = false;
                        // Holds this file until a main slot is free. If termination is requested
                        // while waiting, the file is abandoned and the rest of the batch falls
                        // through the same check.
                        while (!_globalPropertiesHelper.NeedToTerminateImmediately())
                        {
                            // Resetting before the attempt, not after it, means a Set made after a
                            // failed attempt is not cleared, so WaitOne can return at once instead
                            // of missing it.
                            _threadHelper.mainThreadManualThreadWorkItemsAddingEvent.Reset();

                            if (_threadHelper.AddMainThreadWorkItem())
                            {
                                bAddedToWorkItem = true;
                            }
                            else
                            {
                                // Blocks until another thread signals the event, then loops to try
                                // for a slot again.
                                _threadHelper.mainThreadManualThreadWorkItemsAddingEvent.WaitOne();
                            }

                            if (bAddedToWorkItem)
                            {
                                // The main slot taken above is given back by PrepareFileUpload at
                                // its end, whichever path it takes.
                                ThreadPool.QueueUserWorkItem(new WaitCallback(PrepareFileUpload), item);
                                break;
                            }
                        }
                    }
                }
                // Files that were skipped or abandoned are dropped here too; nothing carries over
                // into the next batch.
                fileList.Clear();

                // Writes the statuses workers have reported since the last pass. Holding the lock
                // during the database call stops workers from adding entries between the write and
                // the Clear, where they would be lost.
                lock (FileStatusUpdateList)
                {
                    if (FileStatusUpdateList.Count > 0)
                    {
                        // Bulk updating file status to DB 
                        _fileDatabase.UpdateFileStatusTrans(FileStatusUpdateList);
                    }
                    FileStatusUpdateList.Clear();
                }

                // Same flush pattern for the stale entries queued by NeedToAddFileToWorkItem.
                lock (FileDeleteList)
                {
                    if (FileDeleteList.Count > 0)
                    {
                        // Bulk deleting DB entries 
                        _fileDatabase.DeleteFiles(FileDeleteList);
                    }
                    FileDeleteList.Clear();
                }

                // Checked on every pass. Once the limit is reached, enumeration stops and
                // termination is requested each time, so Execute stops taking and queuing files.
                if (!IsDataVolumeLicenseValid())
                {
                    if (!bLicenseExhausted)
                    {
                        bLicenseExhausted = true;
                        Console.WriteLine("\nData volume license exhausted.");
                        _logger.LogError("Data volume license exhausted.");
                    }
                        
                    _fsSrcReader.StopEnumeration(true);
                    _globalPropertiesHelper.SetTerminateImmediately();
                }

                // Check whether there are other things to be executed
                if (!bCanShutdown || _threadHelper.GetMainThreadWorkItemsCount() != 0 || _threadHelper.GetChildThreadWorkItemsCount() != 0 || (_fileQueue.GetFileQueueCount() != 0 && !_globalPropertiesHelper.NeedToTerminateImmediately()))
                {
                    // The loop continues while shutdown has not been requested, while any main or
                    // child work item is outstanding, or while queued files remain and termination
                    // is not requested; during termination, leftover queued files no longer keep
                    // it running. Sleeping 100 ms only when the queue is empty avoids a busy spin
                    // while waiting for workers.
                    if (_fileQueue.GetFileQueueCount() == 0)
                        Thread.Sleep(100);

                    // The statistics manager can ask for an abort. This is turned into immediate
                    // termination and also flagged as a cancel.
                    if (_statisticsManager.NeedToAbortApplication())
                    {
                        _globalPropertiesHelper.SetTerminateImmediately();
                        _globalPropertiesHelper.SetCancelTriggered();
                    }
                }
                else
                {
                    // Reached only when shutdown was requested and no work items or relevant
                    // queued files remain, which lets Shutdown's Join return.
                    break;
                }
            }
        }

        //*******************************************************************
        //  IsDataVolumeLicenseValid
        //*******************************************************************
        private bool IsDataVolumeLicenseValid()
        {
            // True means uploads may continue. Without the limitation setting, the method always
            // returns true.
            bool bRet = true;

            // Checking license
            if (_settings.NeedToCheckDataVolumeLimitation)
            {
                // Example: a limit of 1,000 bytes, 600 already counted globally and 400 copied by
                // this task gives 1,000 <= 1,000, so the license counts as exhausted. Reaching the
                // limit exactly counts as exhausted.
                if (_settings.MaxDataVolumeBytes <=
                    _settings.CurrentGlobalDataVolumeBytes + Convert.ToUInt64(_statisticsManager.GetTaskStatistics().TotalBytes))
                {
                    bRet = false;
                }
            }

            return bRet;
        }

        #region "Upload Operations"
        //*******************************************************************
        //  NeedToAddFileToWorkItem
        //*******************************************************************
        protected bool NeedToAddFileToWorkItem(File fileInfo, out bool bEntryExist, out bool bPrevPendingEntry)
        {
            // Decides from the database whether a file still needs uploading. It returns false
            // only for a matching entry that is neither FAILED nor PENDING. Through the out flags
            // it reports a matching FAILED or PENDING entry, and it queues a non-matching FAILED
            // or PENDING entry for deletion.
            bool bRet = true;
            bEntryExist = false;
            bPrevPendingEntry = false;

            // Every entry stored for the same relative path is inspected in the order returned.
            // The first FAILED or PENDING entry, or the first matching entry in another status,
            // ends the scan.
            IList<File> existingItemList = _fileDatabase.GetFileInfoByPath(fileInfo.RelativePath);
            foreach (File sItem in existingItemList)
            {
                // Previous try of upload unsuccessful
                if (sItem.Status == Status.FAILED || sItem.Status == Status.PENDING)
                {
                    // But the file itself is the same
                    if (sItem.Size == fileInfo.Size && sItem.LastModifiedTime == fileInfo.LastModifiedTime)
                    {
                        // Same size and modification time as the earlier unsuccessful try, so the
                        // file is retried under its existing entry.
                        bEntryExist = true;

                        if (sItem.Status == Status.PENDING)
                        {
                            bPrevPendingEntry = true;
                        }
                        break;
                    }
                    else // Delete that entry out of the DownloadStatus as this is not the file we wanted.
                    {
                        // The entry describes a different version of the file, so it is queued for
                        // deletion and this file goes ahead as new work with both out flags false.
                        lock (FileDeleteList)
                        {
                            FileDeleteList.Add(sItem);
                        }
                        break;
                    }

                }
                else if (sItem.Size == fileInfo.Size && sItem.LastModifiedTime == fileInfo.LastModifiedTime)
                {
                    // An entry in any other status with the same size and modification time means
                    // this version needs no upload, so the file is skipped.
                    bRet = false;
                    break;
                }
            }

            // An empty lookup result keeps the defaults: true, with both flags false.
            return bRet;
        }


        //*******************************************************************
        //  PrepareFileUpload
        //*******************************************************************
        protected void PrepareFileUpload(object fileInfo)
        {
            // Runs on a pool thread and always ends by releasing the main slot taken in Execute.
            // The single-part path returns right after queuing, while the multipart path uploads
            // every part on this thread before returning.
            File fileObj = (File)fileInfo;

            // If the data volume limit has been reached since the file was queued, the file is
            // neither uploaded nor given a status here.
            if (IsDataVolumeLicenseValid())
            {
                // Example: with MultiPartBlockSize of 8 MB, a 5 MB file (or one of exactly 8 MB)
                // goes single-part and a 20 MB file goes multipart. A block size of 0 turns
                // multipart off.
                if (_task.MultiPartBlockSize == 0 || fileObj.Size <= _task.MultiPartBlockSize)
                {
                    // Single file upload
                    while (true)
                    {
                        // Same reset-then-try order as in Execute, so a release signalled after a
                        // failed attempt is not lost.
                        _threadHelper.childThreadManualThreadWorkItemsAddingEvent.Reset();

                        // The child slot is reserved by the file's byte size, and
                        // PerformSinglePartFileUpload gives the same size back in its finally
                        // block.
                        if (_threadHelper.AddChildThreadWorkItem(fileObj.Size))
                        {
                            ThreadPool.QueueUserWorkItem(new WaitCallback(PerformSinglePartFileUpload), fileObj);
                            break;
                        }
                        else
                        {
                            _threadHelper.childThreadManualThreadWorkItemsAddingEvent.WaitOne();
                        }
                    }
                }
                else
                {
                    // Multi part upload
                    bool bSucceeded = true;

                    #region "Creating multi part request"

                    // Kept as a fresh response if initiation throws; that response carries no OK
                    // status, so the check further down marks the file failed.
                    InitiateMultipartUploadResponse initiateMultiPartUploadResponse = new InitiateMultipartUploadResponse();
                    string strAbsoluteDestPath = string.Empty;
                    // Stays a fresh object for non-S3 sources, so the content type and retention
                    // read from it later are its defaults unless the source is S3.
                    SourceObject tmpSourceObj = new SourceObject();

                    try
                    {
                        // The destination key is built from the task's destination path and the
                        // file's relative path, with the source system type passed along.
                        strAbsoluteDestPath = _utility.GetAbsoluteDestPath(_task.DestPath, fileObj.RelativePath, _task.SrcSysType);

                        var initiateMultiPartUploadRequest = new InitiateMultipartUploadRequest
                        {
                            BucketName = _task.DestBucketName,
                            Key = strAbsoluteDestPath
                        };

                        // For an S3 source, the object returned by GetS3Object supplies the
                        // metadata, ACL, tags, content type and retention that are copied onto the
                        // new upload.
                        if (_fsSrcReader.IsS3Source())
                        {
                            tmpSourceObj = _fsSrcReader.GetS3Object(fileObj, 0, 0, false, true);

                            if (tmpSourceObj != null)
                            {
                                // Metadata
                                if (_task.MetadataRequired && tmpSourceObj.metadata != null && tmpSourceObj.metadata.Count > 0)
                                {
                                    // Each source metadata entry is copied under the same key.
                                    foreach (string item in tmpSourceObj.metadata.Keys)
                                    {
                                        initiateMultiPartUploadRequest.Metadata.Add(item, tmpSourceObj.metadata[item]);
                                    }
                                }

                                // ACL
                                if (_task.ACLRequired && tmpSourceObj.accessControlList != null && tmpSourceObj.accessControlList.Grants.Count > 0)
                                {
                                    // The source grants are carried over only when the task asks
                                    // for ACLs and the source has at least one grant.
                                    initiateMultiPartUploadRequest.Grants = tmpSourceObj.accessControlList.Grants;
                                }

                                // Tags
                                if (_task.TagsRequired && tmpSourceObj.tagList != null && tmpSourceObj.tagList.Count > 0)
                                {
                                    // Tags are set on the initiate request so the finished object
                                    // carries them.
                                    initiateMultiPartUploadRequest.TagSet = tmpSourceObj.tagList;
                                }

                                bSucceeded = true;
                            }
                            else
                            {
                                // A null source object fails the file without any request to the
                                // destination.
                                bSucceeded = false;
                            }
                        }

                        // Mime type
                        if (_task.SrcSysType == SystemType.FILE_SYSTEM || tmpSourceObj.contentType == null)
                        {
                            // The generic binary type is used for file-system sources and whenever
                            // the source reports no content type.
                            initiateMultiPartUploadRequest.Headers.ContentType = "application/octet-stream";
                        }
                        else
                        {
                            initiateMultiPartUploadRequest.Headers.ContentType = tmpSourceObj.contentType;
                        }

                        if (bSucceeded)
                        {
                            // The async call is blocked on, so this pool thread waits for the
                            // upload ID before any part starts.
                            initiateMultiPartUploadResponse = GetInitiateMultiPartUploadAsync(initiateMultiPartUploadRequest).GetAwaiter().GetResult();
                        }
                    }
                    catch (AmazonS3Exception ex)
                    {
                        // Logs only the error code when the exception has no message, otherwise
                        // the code and the message.
                        if (string.IsNullOrEmpty(ex.Message))
                        {
                            _logger.LogError(fileObj.RelativePath + " - Failed to upload file (InitiateMultipartUpload): " + ex.ErrorCode);
                        }
                        else
                        {
                            _logger.LogError(fileObj.RelativePath + " - Failed to upload file (InitiateMultipartUpload): " + ex.ErrorCode + " / " + ex.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(fileObj.RelativePath + " - Failed to upload file (InitiateMultipartUpload): " + ex.Message);
                    }

                    #endregion "Creating multi part request"

                    #region "Performing multi part file upload"
                    if (bSucceeded)
                    {
                        // Parts are started only after an OK initiation; anything else fails the
                        // file here.
                        if (initiateMultiPartUploadResponse.HttpStatusCode == StatusCode.OK)
                        {
                            // S3 part numbers start at 1, so the counter is raised before its
                            // first use.
                            int partNumber = 0;
                            long filePosition = 0;
                            long partSize = _task.MultiPartBlockSize;
                            // The watcher is told the total part count up front. Example: a 25 MB
                            // file with 10 MB blocks gives ceil(2.5) = 3 parts.
                            FileUploadWatcher fileUploadWatcher = new FileUploadWatcher((int)Math.Ceiling((double)fileObj.Size / partSize));

                            while (filePosition < fileObj.Size)
                            {
                                partNumber += 1;
                                // Only the last part is trimmed. Example: at position 20 MB of a
                                // 25 MB file, 20 + 10 > 25, so that part is 5 MB.
                                if (filePosition + partSize > fileObj.Size)
                                {
                                    partSize = fileObj.Size - filePosition;
                                }

                                FileUploadInfo fileUploadInfo = new FileUploadInfo();
                                fileUploadInfo.Key = strAbsoluteDestPath;
                                fileUploadInfo.FileInfo = fileObj;
                                fileUploadInfo.PartNumber = partNumber;
                                fileUploadInfo.PartSize = partSize;
                                fileUploadInfo.UploadID = initiateMultiPartUploadResponse.UploadId;
                                fileUploadInfo.FilePosition = filePosition;
                                // Left null so the first attempt in PerformMultiPartFileUpload
                                // opens its own stream for this range.
                                fileUploadInfo.FileStream = null;
                                fileUploadInfo.FileUploadWatcher = fileUploadWatcher;
                                // Each part carries the source retention so that whichever call
                                // finishes the upload can apply it.
                                fileUploadInfo.ObjectLockRetention = tmpSourceObj.retention;

                                while (true)
                                {
                                    _threadHelper.childThreadManualThreadWorkItemsAddingEvent.Reset();

                                    // Each part reserves its own byte size, and
                                    // PerformMultiPartFileUpload releases exactly PartSize at its
                                    // end.
                                    if (_threadHelper.AddChildThreadWorkItem(fileUploadInfo.PartSize))
                                    {
                                        // Called directly rather than queued, so the parts of one
                                        // file upload one after another on this thread, while
                                        // child slots bound the bytes in flight across all files.
                                        PerformMultiPartFileUpload(fileUploadInfo);
                                        break;
                                    }
                                    else
                                    {
                                        _threadHelper.childThreadManualThreadWorkItemsAddingEvent.WaitOne();
                                    }
                                }

                                // Advances by the size actually used, so after a trimmed last part
                                // the position equals the file size and the loop ends.
                                filePosition += partSize;
                            }
                        }
                        else
                        {
                            bSucceeded = false;
                            // Initiation returned without OK, so no parts were started and the
                            // file fails with that status code.
                            _logger.LogError(fileObj.RelativePath + " - Failed to upload file (InitiateMultipartUpload): " + initiateMultiPartUploadResponse.HttpStatusCode.ToString());
                        }
                    }

                    // Reached only on failures before any part started. Once parts run, the file's
                    // final status is set by PerformMultiPartFileUpload instead.
                    if (!bSucceeded)
                    {
                        fileObj.Status = Status.FAILED;
                        fileObj.FailureReason = FailureCategory.WRITE;

                        lock (FileStatusUpdateList)
                        {
                            // The counter update and the list append share the lock that Execute
                            // uses for its flush.
                            _statisticsManager.IncreaseFailedFileCount();
                            FileStatusUpdateList.Add(fileObj);
                        }
                    }
                    #endregion "Performing multi part file upload"
                }
            }

            // Releases the main slot whichever branch ran, which may let Execute queue its next
            // file.
            _threadHelper.RemoveMainThreadWorkItem();
        }

        //*******************************************************************
        //  PerformSinglePartFileUpload
        //*******************************************************************
        protected void PerformSinglePartFileUpload(object _fileInfo)
        {
            // Stays false unless the object passes the post-upload check, and the finally block
            // turns it into COMPLETED or FAILED.
            bool bSuccess = false;

            File fileInfo = (File)_fileInfo;
            try
            {
                SourceObject s3Obj = new SourceObject();

                // One request is reused across attempts; only its stream and headers are set again
                // on each pass.
                PutObjectRequest putObjRequest = new PutObjectRequest();
                PutObjectResponse putObjResponse = null;

                putObjRequest.BucketName = _task.DestBucketName;

                string strAbsoluteDestPath = _utility.GetAbsoluteDestPath(_task.DestPath, fileInfo.RelativePath, _task.SrcSysType);
                    
                putObjRequest.Key = strAbsoluteDestPath;

                // We will loop through this for specified retry count
                int nPutObjectRetryCount = 0;
                // Each pass opens a fresh source stream and sends PutObject. On failure it either
                // retries after a random pause or stores a failure message and leaves the loop.
                while (true)
                {
                    AmazonS3Exception amazonS3Exception = null;
                    Exception generalException = null;

                    #region "Obtain Stream"
                    // A fresh source object is fetched on each attempt, which also refreshes the
                    // content type, metadata, ACL, tags and retention.
                    if (_task.SrcSysType == SystemType.S3)
                    {
                        s3Obj = _fsSrcReader.GetS3Object(fileInfo, 0, 0, true, true);
                    }
                    else // FileSystem
                    {
                        // For a file system only the stream is replaced; the other SourceObject
                        // fields keep their defaults.
                        s3Obj.stream = _fsSrcReader.GetFileStream(fileInfo, 0, 0);
                    }

                    // A missing stream counts as a read failure. Leaving with putObjResponse still
                    // null skips verification, and the finally block marks the file FAILED.
                    if (s3Obj == null || s3Obj.stream == null)
                    {
                        // the error will be logged inside individual functions above
                        fileInfo.FailureReason = FailureCategory.READ;
                        break;
                    }
                    // The source stream is sent as the request body.
                    putObjRequest.InputStream = s3Obj.stream;
                    #endregion "Obtain Stream"

                    #region "Attaching Headers"

                    // Filling data size. 
                    // Per Amazon S3's advice, The content length is not automatically calculated and requests without it fail with MissingContentLength.
                    // http://docs.amazonwebservices.com/AmazonS3/latest/API/index.html?RESTObjectPUT.html
                    putObjRequest.Headers.ContentLength = fileInfo.Size;

                    // Mime type
                    if (_task.SrcSysType == SystemType.FILE_SYSTEM || s3Obj.contentType == null)
                    {
                        // Generic binary type for file-system sources or an S3 source with no
                        // content type.
                        putObjRequest.Headers.ContentType = "application/octet-stream";
                    }
                    else
                    {
                        putObjRequest.Headers.ContentType = s3Obj.contentType;
                    }

                    // Metadata
                    if (_task.MetadataRequired && s3Obj.metadata != null && s3Obj.metadata.Count > 0)
                    {
                        foreach (string item in s3Obj.metadata.Keys)
                        {
                            // Source metadata keys are copied one by one onto the request.
                            putObjRequest.Metadata.Add(item, s3Obj.metadata[item]);
                        }
                    }

                    // ACL
                    if (_task.ACLRequired && s3Obj.accessControlList != null && s3Obj.accessControlList.Grants.Count > 0)
                    {
                        // Source grants are copied only when the task asks for ACLs and at least
                        // one grant exists.
                        putObjRequest.Grants = s3Obj.accessControlList.Grants;
                    }

                    // Tags
                    if (_task.TagsRequired && s3Obj.tagList != null && s3Obj.tagList.Count > 0)
                    {
                        // Source tags are copied only when the task asks for tags and the list is
                        // not empty.
                        putObjRequest.TagSet = s3Obj.tagList;
                    }

                    #endregion "Attaching Headers"

                    try
                    {
                        // GetResult rethrows the original exception rather than an
                        // AggregateException, so the AmazonS3Exception catch below can tell S3
                        // errors apart from others.
                        putObjResponse = GetPutObjectAsync(putObjRequest).GetAwaiter().GetResult();

                    }
                    catch (AmazonS3Exception awsException)
                    {
                        amazonS3Exception = awsException;
                    }
                    catch (Exception ex)
                    {
                        generalException = ex;
                    }

                    // Success needs a response with OK and no exception caught on this attempt.
                    if (putObjResponse != null && putObjResponse.HttpStatusCode == StatusCode.OK && amazonS3Exception == null && generalException == null)
                    {
                        // successful upload
                        break;
                    }
                    else // Upload unsuccessful
                    {
                        string strLogMsg = string.Empty;
                        // Default category, replaced whenever a final failure is recorded.
                        FailureCategory eFailureCategory = FailureCategory.UNKNOWN;
                        // Non-S3 errors with a message are retried only up to DestMaxErrorRetry.
                        // Example with 3: retries happen at counts 0, 1 and 2, so there are at
                        // most four attempts and the fourth failure is final.
                        if (generalException != null && !string.IsNullOrEmpty(generalException.Message))
                        {
                            // Error occured while streaming
                            // Upload failed. retry 
                            if (nPutObjectRetryCount < _task.DestMaxErrorRetry)
                            {
                                nPutObjectRetryCount++;
                                // Every scheduled retry is counted in the task statistics, whether
                                // or not it is logged.
                                _statisticsManager.IncreaseRetriesCount();

                                if (_settings.LogLevel >= (int)LogLevels.INFO)
                                {
                                    // Retry warnings appear only at INFO level or above; final
                                    // failures are logged regardless.
                                    _logger.LogWarning(fileInfo.RelativePath + " - Upload file failed and will be retried (PutObject): " + generalException.Message);
                                }

                                // Art delay of 1 ~ 5 seconds
                                Thread.Sleep(new System.Random().Next(1000, 5000));
                            }
                            else
                            {
                                // Upload failed.
                                strLogMsg = fileInfo.RelativePath + " - Failed to upload file (PutObject): " + generalException.Message;
                                // Exhausted retries on a non-S3 error are recorded under OTHER,
                                // apart from the WRITE category used for S3 errors.
                                eFailureCategory = FailureCategory.OTHER;
                            }
                        }
                        else if ((string.Compare(amazonS3Exception.ErrorCode.ToLower(), "slowdown") == 0 && nPutObjectRetryCount < Constants.SLOWDOWN_RETRY_COUNT) || nPutObjectRetryCount < _task.DestMaxErrorRetry)
                        {
                            // Upload failed. retry 
                            nPutObjectRetryCount++;
                            // The error code is lowered before comparing, so any casing of
                            // SlowDown matches. A SlowDown may retry while below
                            // SLOWDOWN_RETRY_COUNT, and any S3 error while below
                            // DestMaxErrorRetry; because the tests are joined by or, the larger
                            // limit applies to SlowDown.
                            _statisticsManager.IncreaseRetriesCount();

                            if (_settings.LogLevel >= (int)LogLevels.INFO)
                            {
                                if (string.IsNullOrEmpty(amazonS3Exception.Message))
                                {
                                    _logger.LogWarning(fileInfo.RelativePath + " - Upload file failed and will be retried (PutObject): " + amazonS3Exception.ErrorCode);
                                }
                                else
                                {
                                    _logger.LogWarning(fileInfo.RelativePath + " - Upload file failed and will be retried (PutObject): " + amazonS3Exception.ErrorCode + " / " + amazonS3Exception.Message);
                                }
                            }

                            // Art delay of 1 ~ 5 seconds
                            Thread.Sleep(new System.Random().Next(1000, 5000));
                        }
                        else
                        {
                            // Upload failed.
                            eFailureCategory = FailureCategory.WRITE;

                            // Final S3 failure: the message includes the error code and, when
                            // present, the exception text.
                            if (string.IsNullOrEmpty(amazonS3Exception.Message))
                            {
                                strLogMsg = fileInfo.RelativePath + " - Failed to upload file (PutObject): " + amazonS3Exception.ErrorCode;
                            }
                            else
                            {
                                strLogMsg = fileInfo.RelativePath + " - Failed to upload file (PutObject): " + amazonS3Exception.ErrorCode + " / " + amazonS3Exception.Message;
                            }
                        }

                        // A non-empty message means the failure is final, so the category is
                        // stored, the message logged and the loop left. An empty message means a
                        // retry was scheduled, so the spent stream is closed and the next pass
                        // opens a new one.
                        if (!string.IsNullOrEmpty(strLogMsg))
                        {
                            fileInfo.FailureReason = eFailureCategory;
                            _logger.LogError(strLogMsg);
                            break;
                        }
                        else
                        {
                            s3Obj.stream.Close();
                        }
                    }
                }

                // Null when no stream could be opened or every attempt threw, in which case only
                // the finally block runs.
                if (putObjResponse != null)
                {
                    if (putObjResponse.HttpStatusCode == StatusCode.OK)
                    {
                        // Allows one repeat. The first failed check, at count 1, is silent; the
                        // count drops to 0, the thread sleeps 5 s, and a second failure is logged
                        // before the loop ends.
                        int getObjectInfoRequestCount = 1;
                        while (true)
                        {
                            try
                            {
                                // HEAD request on the new object, used to confirm what the
                                // destination actually stored.
                                GetObjectMetadataResponse metaObj = GetObjectInfo(_task.DestBucketName, strAbsoluteDestPath);

                                if (metaObj.HttpStatusCode == StatusCode.OK)
                                {
                                    // ETags are compared without their surrounding quotes, and the
                                    // stored length must equal the source size. A mismatch fails
                                    // the file at once with no second check.
                                    if (string.Compare(metaObj.ETag.Trim('"'), putObjResponse.ETag.Trim('"')) == 0 && fileInfo.Size == metaObj.ContentLength)
                                    {
                                        // Retention is applied after the object is verified, and
                                        // only when the task asks for object lock and the source
                                        // had a retention.
                                        if (_task.ObjectLockRequired && s3Obj.retention != null)
                                        {
                                            // Putting Object Retention and break
                                            PutObjectRetentionRequest putObjRetentionRequest = new PutObjectRetentionRequest
                                            {
                                                BucketName = _task.DestBucketName,
                                                Key = strAbsoluteDestPath,
                                                Retention = s3Obj.retention
                                            };

                                            // Only an OK reply counts as success; a failed
                                            // retention on the first round falls through to the 5
                                            // s wait and a full recheck.
                                            if (GetPutObjectRetentionAsync(putObjRetentionRequest).GetAwaiter().GetResult().HttpStatusCode == StatusCode.OK)
                                            {
                                                bSuccess = true;
                                                if (_settings.LogLevel > (int)LogLevels.NONE)
                                                {
                                                    _logger.LogInfo(fileInfo.RelativePath + " - File uploaded successfully with object lock configuration.");
                                                }
                                                break;
                                            }
                                            else
                                            {
                                                // The file is failed and logged only on the second
                                                // round, once the count has reached 0.
                                                if (getObjectInfoRequestCount == 0)
                                                {
                                                    fileInfo.FailureReason = FailureCategory.WRITE;
                                                    _logger.LogError(fileInfo.RelativePath + " - Failed to upload file (PutObjectRetention): object lock configuration");
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Without object lock, a verified object is the
                                            // success condition.
                                            bSuccess = true;
                                            if (_settings.LogLevel > (int)LogLevels.NONE)
                                            {
                                                _logger.LogInfo(fileInfo.RelativePath + " - File uploaded successfully.");
                                            }
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        // A mismatched ETag or length is final and leaves bSuccess
                                        // false.
                                        fileInfo.FailureReason = FailureCategory.WRITE;
                                        _logger.LogError(fileInfo.RelativePath + " - Failed to upload file (GetObjectMetadata): Object metadata do not match.");
                                        break;
                                    }
                                }
                                else
                                {
                                    // A non-OK HEAD on the first round is silent and is retried
                                    // after the wait.
                                    if (getObjectInfoRequestCount == 0)
                                    {
                                        fileInfo.FailureReason = FailureCategory.WRITE;
                                        _logger.LogError(fileInfo.RelativePath + " - Failed to upload file (GetObjectMetadata): " + metaObj.HttpStatusCode.ToString());
                                    }
                                }
                            }
                            catch (AmazonS3Exception ex)
                            {
                                // Only the second failed check is logged and marked; the first
                                // falls through to the 5 s wait.
                                if (getObjectInfoRequestCount == 0)
                                {
                                    fileInfo.FailureReason = FailureCategory.WRITE;

                                    if (string.IsNullOrEmpty(ex.Message))
                                    {
                                        _logger.LogError(fileInfo.RelativePath + " - Failed to upload file (GetObjectMetadata): " + ex.ErrorCode);
                                    }
                                    else
                                    {
                                        _logger.LogError(fileInfo.RelativePath + " - Failed to upload file (GetObjectMetadata): " + ex.ErrorCode + " / " + ex.Message);
                                    }
                                }
                            }

                            // After the second round the loop ends whatever the outcome, and
                            // bSuccess stays false unless a success branch broke out earlier.
                            if (getObjectInfoRequestCount <= 0)
                            {
                                break;
                            }
                            else
                            {
                                getObjectInfoRequestCount--;
                                Thread.Sleep(5000); // Let's wait for sometime before requesting object info again.
                            }
                        }
                    }
                    else
                    {
                        // PutObject returned without an exception but with a non-OK status, so
                        // there is nothing to verify.
                        fileInfo.FailureReason = FailureCategory.WRITE;
                        _logger.LogError(fileInfo.RelativePath + " - Failed to upload file (PutObject): " + putObjResponse.HttpStatusCode.ToString());
                    }
                }
            }
            catch (AmazonS3Exception ex)
            {
                // Catches S3 errors raised outside the inner try, such as from the verification
                // HEAD after its silent first round or from the retention call.
                fileInfo.FailureReason = FailureCategory.WRITE;

                if (string.IsNullOrEmpty(ex.Message))
                {
                    _logger.LogError(fileInfo.RelativePath + " - Failed to upload file (PutObject): " + ex.ErrorCode);
                }
                else
                {
                    _logger.LogError(fileInfo.RelativePath + " - Failed to upload file (PutObject): " + ex.ErrorCode + " / " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                // Any other exception, including those from stream handling or request building,
                // fails the file under OTHER.
                fileInfo.FailureReason = FailureCategory.OTHER;
                _logger.LogError(fileInfo.RelativePath + " - Failed to upload file (PutObject): " + ex.Message);
            }
            finally
            {
                // Runs on every exit path. Status, statistics and the list append happen under the
                // list lock, so counts and pending updates stay in step with Execute's flush.
                lock (FileStatusUpdateList)
                {
                    if (bSuccess)
                    {
                        fileInfo.Status = Status.COMPLETED;
                        _statisticsManager.IncreaseSucceedFileCount();
                        // Bytes are added only for verified uploads, which feeds the data volume
                        // check in IsDataVolumeLicenseValid.
                        _statisticsManager.AddBytes(fileInfo.Size);
                    }
                    else
                    {
                        fileInfo.Status = Status.FAILED;
                        _statisticsManager.IncreaseFailedFileCount();
                    }

                    // Each file reaches the list exactly once from this method, whether it
                    // succeeded or failed.
                    FileStatusUpdateList.Add(fileInfo);
                }
                // Gives back the byte reservation made in PrepareFileUpload, using the same size.
                _threadHelper.RemoveChildThreadWorkItem(fileInfo.Size);
            }
        }

        /// <summary>
        /// Thin async wrapper; callers block on it with GetAwaiter().GetResult().
        /// </summary>
        private async System.Threading.Tasks.Task<PutObjectResponse> GetPutObjectAsync(PutObjectRequest request)
        {
            return await amazonS3Client.PutObjectAsync(request);
        }

        /// <summary>
        /// Thin async wrapper for setting object retention, blocked on by both upload paths after
        /// verification.
        /// </summary>
        private async System.Threading.Tasks.Task<PutObjectRetentionResponse> GetPutObjectRetentionAsync(PutObjectRetentionRequest request)
        {
            return await amazonS3Client.PutObjectRetentionAsync(request);
        }

        //*******************************************************************
        //  PerformMultiPartFileUpload
        //*******************************************************************
        protected void PerformMultiPartFileUpload(object fileUploadInfo)
        {
            // Uploads one part, retrying as needed, and adds its response to the watcher shared by
            // all parts of the file. The call for which the watcher reports completion then
            // completes or aborts the whole upload and records the file's status. Every call ends
            // by releasing the child slot of PartSize bytes.
            FileUploadInfo fiInfo = (FileUploadInfo)fileUploadInfo;
            UploadPartResponse response = new UploadPartResponse();
            // NotImplemented marks a part that never succeeded. If no attempt gets OK, or no
            // stream is ever obtained, this response is stored as it is and the upload is aborted.
            response.HttpStatusCode = StatusCode.NotImplemented;

            SourceObject s3Obj = new SourceObject();

            UploadPartRequest mpuRequest = new UploadPartRequest();
            mpuRequest.BucketName = _task.DestBucketName;
            mpuRequest.Key = fiInfo.Key;
            mpuRequest.UploadId = fiInfo.UploadID;
            mpuRequest.PartNumber = fiInfo.PartNumber;
            // Part number and size come from PrepareFileUpload and stay the same across retries;
            // only the stream changes.
            mpuRequest.PartSize = fiInfo.PartSize;

            int nPutObjectRetryCount = 0;
            // Same retry structure as the single-part upload, applied to one byte range.
            while (true)
            {
                // When termination is requested no new stream is fetched. On the first attempt
                // FileStream is still null from PrepareFileUpload, so the part ends without being
                // uploaded.
                if (!_globalPropertiesHelper.NeedToTerminateImmediately())
                {
                    #region "Obtain Stream"

                    if (_task.SrcSysType == SystemType.FILE_SYSTEM)
                    {
                        // The range runs from FilePosition to FilePosition + PartSize, for example
                        // 20 MB to 25 MB for the last part of a 25 MB file.
                        s3Obj.stream = _fsSrcReader.GetFileStream(fiInfo.FileInfo, fiInfo.FilePosition, fiInfo.FilePosition + fiInfo.PartSize);
                    }
                    else
                    {
                        // For an S3 source the byte range is read through GetS3Object.
                        s3Obj = _fsSrcReader.GetS3Object(fiInfo.FileInfo, fiInfo.FilePosition, fiInfo.FilePosition + fiInfo.PartSize, true, false);
                    }

                    if (s3Obj != null)
                    {
                        // The stream is kept on the part info so the retry path can dispose of it.
                        fiInfo.FileStream = s3Obj.stream;
                    }
                    else
                    {
                        // the error will be logged inside individual functions above
                        fiInfo.FileStream = null;
                    }

                    #endregion "Obtain Stream"
                }
                // No stream means the part cannot be sent. The loop ends and the sentinel response
                // is recorded for it.
                if (fiInfo.FileStream == null)
                {
                    break;
                }
                mpuRequest.InputStream = fiInfo.FileStream;

                AmazonS3Exception amazonS3Exception = null;
                Exception generalException = null;
                try
                {
                    // Blocks this thread on the part upload; GetResult rethrows the original
                    // exception type.
                    response = GetPartUploadAsync(mpuRequest).GetAwaiter().GetResult();
                }
                catch (AmazonS3Exception awsEx)
                {
                    amazonS3Exception = awsEx;
                }
                catch (Exception ex)
                {
                    generalException = ex;
                }

                // Success needs OK and no exception caught on this attempt.
                if (response.HttpStatusCode == StatusCode.OK && amazonS3Exception == null && generalException == null)
                {
                    // successful upload
                    break;
                }
                else
                {   // Upload unsuccessful 
                    string strLogMsg = string.Empty;
                    // Non-S3 errors with a message are retried up to DestMaxErrorRetry; log lines
                    // name the part, for example Part 2 of 3.
                    if (generalException != null && !string.IsNullOrEmpty(generalException.Message))
                    {
                        // Error occured while streaming
                        // Upload failed. retry 
                        if (nPutObjectRetryCount < _task.DestMaxErrorRetry)
                        {
                            nPutObjectRetryCount++;
                            // Each scheduled part retry is counted in the task statistics.
                            _statisticsManager.IncreaseRetriesCount();

                            if (_settings.LogLevel >= (int)LogLevels.INFO)
                            {
                                _logger.LogWarning(fiInfo.FileInfo.RelativePath + " - Upload file failed and will be retried (Part " + fiInfo.PartNumber.ToString() + " of " + fiInfo.FileUploadWatcher.TotalPartsToUpload.ToString() + "): " + generalException.Message);
                            }

                            // Art delay of 1 ~ 5 seconds
                            Thread.Sleep(new System.Random().Next(1000, 5000));
                        }
                        else
                        {
                            // Upload failed.
                            strLogMsg = fiInfo.FileInfo.RelativePath + " - Failed to upload file (Part " + fiInfo.PartNumber.ToString() + " of " + fiInfo.FileUploadWatcher.TotalPartsToUpload.ToString() + "): " + generalException.Message;
                        }
                    }
                    else if ((string.Compare(amazonS3Exception.ErrorCode.ToLower(), "slowdown") == 0 && nPutObjectRetryCount < Constants.SLOWDOWN_RETRY_COUNT) || nPutObjectRetryCount < _task.DestMaxErrorRetry)
                    {
                        // Upload failed. retry 
                        nPutObjectRetryCount++;
                        // Lowercased comparison: SlowDown may retry while below
                        // SLOWDOWN_RETRY_COUNT, and any S3 error while below DestMaxErrorRetry.
                        _statisticsManager.IncreaseRetriesCount();

                        if (_settings.LogLevel >= (int)LogLevels.INFO)
                        {
                            if (string.IsNullOrEmpty(amazonS3Exception.Message))
                            {
                                _logger.LogWarning(fiInfo.FileInfo.RelativePath + " - Upload file failed and will be retried (Part " + fiInfo.PartNumber.ToString() + " of " + fiInfo.FileUploadWatcher.TotalPartsToUpload.ToString() + "): " + amazonS3Exception.ErrorCode);
                            }
                            else
                            {
                                _logger.LogWarning(fiInfo.FileInfo.RelativePath + " - Upload file failed and will be retried (Part " + fiInfo.PartNumber.ToString() + " of " + fiInfo.FileUploadWatcher.TotalPartsToUpload.ToString() + "): " + amazonS3Exception.ErrorCode + " / " + amazonS3Exception.Message);
                            }
                        }

                        // Art delay of 1 ~ 5 seconds
                        Thread.Sleep(new System.Random().Next(1000, 5000));
                    }
                    else
                    {
                        // Upload failed.
                        if (string.IsNullOrEmpty(amazonS3Exception.Message))
                        {
                            strLogMsg = fiInfo.FileInfo.RelativePath + " - Failed to upload file (Part " + fiInfo.PartNumber.ToString() + " of " + fiInfo.FileUploadWatcher.TotalPartsToUpload.ToString() + "): " + amazonS3Exception.ErrorCode;
                        }
                        else
                        {
                            strLogMsg = fiInfo.FileInfo.RelativePath + " - Failed to upload file (Part " + fiInfo.PartNumber.ToString() + " of " + fiInfo.FileUploadWatcher.TotalPartsToUpload.ToString() + "): " + amazonS3Exception.ErrorCode + " / " + amazonS3Exception.Message;
                        }
                    }

                    // A message means the part has failed for good; otherwise the used stream is
                    // disposed and the next pass reopens the range.
                    if (!string.IsNullOrEmpty(strLogMsg))
                    {
                        _logger.LogError(strLogMsg);
                        break;
                    }
                    else
                    {
                        fiInfo.FileStream.Dispose();
                    }
                }
            }

            // Added whatever the outcome, so a failed part adds a non-OK response that later
            // triggers the abort.
            fiInfo.FileUploadWatcher.uploadResponsesListCB.Add(response);

            // Only when IsUploadCompletedWithPartIncrement returns true does this call finish or
            // abort the upload; for other parts the method just releases its slot.
            if (fiInfo.FileUploadWatcher.IsUploadCompletedWithPartIncrement())
            {
                // Not all upload responses are in HttpStatusCode.OK
                if (fiInfo.FileUploadWatcher.uploadResponsesListCB.Any(res => res.HttpStatusCode != StatusCode.OK))
                {
                    // One non-OK part makes the whole upload unusable, so it is aborted to discard
                    // the parts already stored.
                    AbortMultipartUploadRequest abortMPURequest = new AbortMultipartUploadRequest()
                    {
                        BucketName = _task.DestBucketName,
                        Key = fiInfo.Key,
                        UploadId = fiInfo.UploadID
                    };

                    // Stays a fresh response if the abort throws; bErrorOccured then keeps its
                    // status from being logged a second time.
                    AbortMultipartUploadResponse aMPUResp = new AbortMultipartUploadResponse();

                    // Set by either catch, so a thrown error is logged once and its default
                    // response is not reported as well.
                    bool bErrorOccured = false;
                    try
                    {
                        aMPUResp = GetAbortMultiPartAsync(abortMPURequest).GetAwaiter().GetResult();
                    }
                    catch (AmazonS3Exception awsEx)
                    {
                        if (string.IsNullOrEmpty(awsEx.Message))
                        {
                            _logger.LogError(fiInfo.FileInfo.RelativePath + " - Failed to upload file (AbortMultipartUpload): " + awsEx.ErrorCode);
                        }
                        else
                        {
                            _logger.LogError(fiInfo.FileInfo.RelativePath + " - Failed to upload file (AbortMultipartUpload): " + awsEx.ErrorCode + " / " + awsEx.Message);
                        }
                        bErrorOccured = true;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(fiInfo.FileInfo.RelativePath + " - Failed to upload file (AbortMultipartUpload): " + ex.Message);
                        bErrorOccured = true;
                    }

                    // Nice to have. Not essential in overall process
                    if (!bErrorOccured && aMPUResp.HttpStatusCode != StatusCode.OK && aMPUResp.HttpStatusCode != StatusCode.NoContent)
                    {
                        // S3 answers a successful abort with 204 NoContent, so both OK and
                        // NoContent are accepted.
                        _logger.LogError(fiInfo.FileInfo.RelativePath + " - Failed to upload file (AbortMultipartUpload): " + aMPUResp.HttpStatusCode.ToString());
                    }

                    // The file fails even if the abort itself fails.
                    fiInfo.FileInfo.Status = Status.FAILED;
                    fiInfo.FileInfo.FailureReason = FailureCategory.WRITE;
                    lock (FileStatusUpdateList)
                    {
                        _statisticsManager.IncreaseFailedFileCount();
                        FileStatusUpdateList.Add(fiInfo.FileInfo);
                    }
                }
                else
                {
                    // Set by the catches so an exception is not logged twice when the default
                    // response is checked below.
                    bool bErrorOccured = false;

                    CompleteMultipartUploadRequest compMultiPartUploadReq = new CompleteMultipartUploadRequest()
                    {
                        BucketName = _task.DestBucketName,
                        Key = fiInfo.Key,
                        UploadId = fiInfo.UploadID
                    };
                    // Parts are listed in ascending part number, as CompleteMultipartUpload
                    // requires; each stored response supplies its part number and ETag.
                    compMultiPartUploadReq.AddPartETags(fiInfo.FileUploadWatcher.uploadResponsesListCB.OrderBy(x => x.PartNumber).ToList());

                    // Stays a fresh response, without OK, if completion throws, which sends
                    // control to the failure branch below.
                    CompleteMultipartUploadResponse completeMPUResp = new CompleteMultipartUploadResponse();

                    try
                    {
                        completeMPUResp = GetCompleteMultiPartAsync(compMultiPartUploadReq).GetAwaiter().GetResult();
                    }
                    catch (AmazonS3Exception awsEx)
                    {
                        if (string.IsNullOrEmpty(awsEx.Message))
                        {
                            _logger.LogError(fiInfo.FileInfo.RelativePath + " - Failed to upload file (CompleteMultipartUpload): " + awsEx.ErrorCode);
                        }
                        else
                        {
                            _logger.LogError(fiInfo.FileInfo.RelativePath + " - Failed to upload file (CompleteMultipartUpload): " + awsEx.ErrorCode + " / " + awsEx.Message);
                        }
                        bErrorOccured = true;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(fiInfo.FileInfo.RelativePath + " - Failed to upload file (CompleteMultipartUpload): " + ex.Message);
                        bErrorOccured = true;
                    }

                    if (completeMPUResp.HttpStatusCode == StatusCode.OK)
                    {
                        // Same single-repeat verification as in the single-part upload: a silent
                        // first failure, a 5 s wait, then a logged second failure.
                        int getObjectInfoRequestCount = 1;
                        while (true)
                        {
                            try
                            {
                                // HEAD on the assembled object, checked against the completion
                                // response.
                                GetObjectMetadataResponse metaObj = GetObjectInfo(_task.DestBucketName, fiInfo.Key);

                                if (metaObj.HttpStatusCode == StatusCode.OK)
                                {
                                    // A multipart object's stored ETag is not an MD5 of its whole
                                    // content, so it is compared with the ETag returned by
                                    // completion, and the length must equal the source size.
                                    if (string.Compare(metaObj.ETag.Trim('"'), completeMPUResp.ETag.Trim('"')) == 0 && fiInfo.FileInfo.Size == metaObj.ContentLength)
                                    {
                                        // The retention comes from the source object captured in
                                        // PrepareFileUpload and carried on every part.
                                        if (_task.ObjectLockRequired && fiInfo.ObjectLockRetention != null)
                                        {
                                            PutObjectRetentionRequest putObjRetentionRequest = new PutObjectRetentionRequest
                                            {
                                                BucketName = _task.DestBucketName,
                                                Key = fiInfo.Key,
                                                Retention = fiInfo.ObjectLockRetention
                                            };

                                            if (GetPutObjectRetentionAsync(putObjRetentionRequest).GetAwaiter().GetResult().HttpStatusCode == StatusCode.OK)
                                            {
                                                // COMPLETED here is what the status check at the end
                                                // turns into a success count and added bytes.
                                                fiInfo.FileInfo.Status = Status.COMPLETED;
                                                if (_settings.LogLevel > (int)LogLevels.NONE)
                                                {
                                                    _logger.LogInfo(fiInfo.FileInfo.RelativePath + " - Multi part upload completed successfully with object lock configuration.");
                                                }
                                                break;
                                            }
                                            else if (getObjectInfoRequestCount == 0)
                                            {
                                                // Failure is recorded only on the second round; the
                                                // first falls through to the wait.
                                                fiInfo.FileInfo.Status = Status.FAILED;
                                                fiInfo.FileInfo.FailureReason = FailureCategory.WRITE;
                                                _logger.LogError(fiInfo.FileInfo.RelativePath + " - Failed to upload file (PutObjectRetention/MultiPart): object lock configuration");
                                            }
                                        }
                                        else
                                        {
                                            fiInfo.FileInfo.Status = Status.COMPLETED;
                                            if (_settings.LogLevel > (int)LogLevels.NONE)
                                            {
                                                _logger.LogInfo(fiInfo.FileInfo.RelativePath + " - Multi part upload completed successfully.");
                                            }
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        // A mismatch is final: there is no second check.
                                        fiInfo.FileInfo.Status = Status.FAILED;
                                        fiInfo.FileInfo.FailureReason = FailureCategory.WRITE;
                                        _logger.LogError(fiInfo.FileInfo.RelativePath + " - Failed to upload file (GetObjectMetadata/MultiPart): Object metadata do not match.");
                                        break;
                                    }
                                }
                                else if (getObjectInfoRequestCount == 0)
                                {
                                    // A non-OK HEAD is only recorded on the second round.
                                    fiInfo.FileInfo.Status = Status.FAILED;
                                    fiInfo.FileInfo.FailureReason = FailureCategory.WRITE;
                                    _logger.LogError(fiInfo.FileInfo.RelativePath + " - Failed to upload file (GetObjectMetadata/MultiPart): " + metaObj.HttpStatusCode.ToString());
                                }
                            }
                            catch (AmazonS3Exception ex)
                            {
                                // An S3 error during verification is logged and marked only on the
                                // second round.
                                if (getObjectInfoRequestCount == 0)
                                {
                                    fiInfo.FileInfo.Status = Status.FAILED;
                                    fiInfo.FileInfo.FailureReason = FailureCategory.WRITE;

                                    if (string.IsNullOrEmpty(ex.Message))
                                    {
                                        _logger.LogError(fiInfo.FileInfo.RelativePath + " - Failed to upload file (GetObjectMetadata/MultiPart): " + ex.ErrorCode);
                                    }
                                    else
                                    {
                                        _logger.LogError(fiInfo.FileInfo.RelativePath + " - Failed to upload file (GetObjectMetadata/MultiPart): " + ex.ErrorCode + " / " + ex.Message);
                                    }
                                }
                            }

                            // Ends after the second round; earlier success or mismatch branches
                            // have already broken out.
                            if (getObjectInfoRequestCount <= 0)
                            {
                                break;
                            }
                            else
                            {
                                getObjectInfoRequestCount--;
                                Thread.Sleep(5000); // Let's wait for sometime before requesting object info again.
                            }
                        }
                    }
                    else
                    {
                        // Skips the log when a catch above has already reported the cause.
                        if (!bErrorOccured)
                        {
                            _logger.LogError(fiInfo.FileInfo.RelativePath + " - Failed to upload file (CompleteMultipartUpload): " + completeMPUResp.HttpStatusCode.ToString());
                        }
                        fiInfo.FileInfo.Status = Status.FAILED;
                        fiInfo.FileInfo.FailureReason = FailureCategory.WRITE;
                    }

                    // The counters follow the recorded status, so a file not marked FAILED counts
                    // as a success and adds its full size.
                    lock (FileStatusUpdateList)
                    {
                        if (fiInfo.FileInfo.Status == Status.FAILED)
                        {
                            _statisticsManager.IncreaseFailedFileCount();
                        }
                        else
                        {
                            _statisticsManager.IncreaseSucceedFileCount();
                            _statisticsManager.AddBytes(fiInfo.FileInfo.Size);
                        }

                        // Added once per file, by the call that finished or aborted the upload.
                        FileStatusUpdateList.Add(fiInfo.FileInfo);
                    }
                }
            }

            // Releases this part's reservation, whether or not it was the last part.
            _threadHelper.RemoveChildThreadWorkItem(fiInfo.PartSize);
        }

        /// <summary>
        /// Thin async wrapper; PrepareFileUpload blocks on it to get the upload ID.
        /// </summary>
        private async System.Threading.Tasks.Task<InitiateMultipartUploadResponse> GetInitiateMultiPartUploadAsync(InitiateMultipartUploadRequest request)
        {
            return await amazonS3Client.InitiateMultipartUploadAsync(request);
        }

        /// <summary>
        /// Thin async wrapper for one part upload, blocked on by PerformMultiPartFileUpload.
        /// </summary>
        private async System.Threading.Tasks.Task<UploadPartResponse> GetPartUploadAsync(UploadPartRequest request)
        {
            return await amazonS3Client.UploadPartAsync(request);
        }

        /// <summary>
        /// Thin async wrapper for completing a multipart upload from its ordered part list.
        /// </summary>
        private async System.Threading.Tasks.Task<CompleteMultipartUploadResponse> GetCompleteMultiPartAsync(CompleteMultipartUploadRequest request)
        {
            return await amazonS3Client.CompleteMultipartUploadAsync(request);
        }

        /// <summary>
        /// Thin async wrapper for aborting a multipart upload.
        /// </summary>
        private async System.Threading.Tasks.Task<AbortMultipartUploadResponse> GetAbortMultiPartAsync(AbortMultipartUploadRequest request)
        {
            return await amazonS3Client.AbortMultipartUploadAsync(request);
        }

        /// <summary>
        /// Blocking HEAD request that returns the destination object's ETag and length for the
        /// post-upload checks.
        /// </summary>
        private GetObjectMetadataResponse GetObjectInfo(string bucketName, string Key)
        {
            GetObjectMetadataRequest request = new GetObjectMetadataRequest();
            request.BucketName = bucketName;
            request.Key = Key;

            // Waits synchronously on the async call, so verification runs on the calling pool
            // thread.
            return GetObjInfoAsync(request).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Thin async wrapper over GetObjectMetadataAsync, used only by GetObjectInfo.
        /// </summary>
        private async System.Threading.Tasks.Task<GetObjectMetadataResponse> GetObjInfoAsync(GetObjectMetadataRequest request)
        {
            return await amazonS3Client.GetObjectMetadataAsync(request);
        }
        #endregion
    }
}
