/*
 * Checks that every file from a local directory tree or a source S3 bucket also exists in a
 * destination S3 bucket with the same size and content hash, and optionally the same metadata,
 * ACL, tags and retention. One thread walks the source and pushes File records into the shared
 * FileQueue. A second thread takes records off that queue and hands each to the thread pool,
 * keeping at most MaxChildThreadWorkItems in flight through an Interlocked counter and a
 * manual-reset event. Each worker asks the destination for the object's metadata, compares sizes
 * and then ETag-style MD5 hashes, and records the outcome in the statistics and console counters.
 * Matched files missing from the database are buffered and written in batches. A caller constructs
 * the manager, starts both threads, calls Wait to join enumeration, then calls Shutdown so
 * verification drains the queue and flushes the buffer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Amazon.S3;
using Amazon.S3.Model;
using System.Security.Cryptography;
using Tag = Amazon.S3.Model.Tag;


namespace pdrcmd
{
    public class VerificationManager
    {
        /// <summary>
        /// Set only by Shutdown; BeginVerification leaves its loop only after this is true and no
        /// work items are still running.
        /// </summary>
        private bool bCanShutdown { get; set; }
        /// <summary>
        /// Client settings for the destination endpoint, filled in by the constructor before the
        /// destination client is built from them.
        /// </summary>
        AmazonS3Config amzDestConfiguration = new AmazonS3Config();
        /// <summary>
        /// Client settings for the source endpoint; used only when the source is an S3 system.
        /// </summary>
        AmazonS3Config amazSrcConfiguration = new AmazonS3Config();
        private AmazonS3Client amazonS3DestClient;
        /// <summary>
        /// Stays null for file-system sources, because the constructor builds it only for S3
        /// sources; every use of it is on an S3-source path.
        /// </summary>
        private AmazonS3Client amazonS3SrcClient;

        System.Threading.Thread enumerationThread;
        System.Threading.Thread verificationThread;
        /// <summary>
        /// Written by StopEnumeration and read by NeedToStopEnumeration from the enumeration
        /// thread.
        /// </summary>
        bool bNeedToStopEnumeration;

        TaskConfiguration _task = new TaskConfiguration();
        VerifyStatisticsManager _verifyStatisticsManager;
        StatisticsManager _statisticsManager;
        FileDatabase _fileDatabase;
        FileQueue _fileQueue;
        VerifyConsoleHelper _consoleHelper;
        Logger _logger;
        GlobalSettings _settings;
        ObjectPropertiesHelper _objectPropertiesHelper;
        GlobalPropertiesHelper _globalPropertiesHelper;
        ConsoleParameters _consoleArguments;
        readonly Utility utility = new Utility();

        /// <summary>
        /// Shared by all worker threads. It is cleared the first time a part-size lookup returns no
        /// parts, so later objects skip those extra HEAD requests and fall back to full-content
        /// hashing.
        /// </summary>
        bool bCanGetPartSize = true;

        /// <summary>
        /// Buffer of matched records waiting to be written to the database. Workers add to it and
        /// the dispatcher flushes it; every access locks on the list itself.
        /// </summary>
        List<File> MatchedObjectsNeedToAddToDatabaseList = new List<File>();

        /// <summary>
        /// Wakes the dispatcher when a worker slot frees up. It is reset before each capacity check
        /// and set by ChildThreadCheckForEventSignal.
        /// </summary>
        public System.Threading.ManualResetEvent childThreadManualThreadWorkItemsAddingEvent;
        /// <summary>
        /// Number of work items queued to the thread pool that have not finished yet. It is only
        /// changed with Interlocked.Increment and Interlocked.Decrement.
        /// </summary>
        private int ChildThreadWorkItems;

        /// <summary>
        /// Stores the shared collaborators and builds the S3 clients. It also creates both threads
        /// without starting them; StartEnumeration and StartVerification start them later.
        /// </summary>
        public VerificationManager(GlobalSettings settings, TaskConfiguration task, FileQueue fileQueue, FileDatabase fileDatabase,
            VerifyStatisticsManager verifyStatisticsManager, VerifyConsoleHelper consoleHelper, Logger logger,
            GlobalPropertiesHelper globalPropertiesHelper, ConsoleParameters consoleArguments, StatisticsManager statisticsManager)
        {
            _settings = settings;
            _task = task;
            _fileQueue = fileQueue;
            _fileDatabase = fileDatabase;
            _verifyStatisticsManager = verifyStatisticsManager;
            _consoleHelper = consoleHelper;
            _logger = logger;
            _objectPropertiesHelper = new ObjectPropertiesHelper(_task);
            _globalPropertiesHelper = globalPropertiesHelper;
            _consoleArguments = consoleArguments;
            _statisticsManager = statisticsManager;

            // Redirects are off and ResignRetries is on, so a retried request is signed again.
            // MaxConnectionsPerServer is sized to TotalThreads so each worker thread can have its
            // own connection.
            amzDestConfiguration.AllowAutoRedirect = false;
            amzDestConfiguration.ServiceURL = _task.DestSrvUrl;
            amzDestConfiguration.ForcePathStyle = _task.DestForcePathStyle;
            amzDestConfiguration.ResignRetries = true;
            amzDestConfiguration.BufferSize = _settings.BufferSizeBytes;

            // With SignatureVersion.Default the SDK's own signing choice is kept; any other value
            // is passed through as its string name.
            if (_task.DestSignatureVersion != SignatureVersion.Default)
            {
                amzDestConfiguration.SignatureVersion = _task.DestSignatureVersion.ToString();
            }

            amzDestConfiguration.MaxConnectionsPerServer = _settings.TotalThreads;
            amzDestConfiguration.Timeout = TimeSpan.FromSeconds(_task.DestTimeout);
            amzDestConfiguration.MaxErrorRetry = _task.DestMaxErrorRetry;

            // The destination client is always built, because every verification sends a metadata
            // request to the destination.
            amazonS3DestClient = new Amazon.S3.AmazonS3Client(_task.DestAccessKey, _task.DestSecretKey, amzDestConfiguration);

            // Source credentials and endpoint are only needed when objects must be listed or read
            // from a source bucket.
            if (_task.SrcSysType == SystemType.S3)
            {
                amazSrcConfiguration.ServiceURL = _task.SrcSrvUrl;
                amazSrcConfiguration.ForcePathStyle = _task.SrcForcePathStyle;
                amazSrcConfiguration.AllowAutoRedirect = false;
                amazSrcConfiguration.ResignRetries = true;
                amazSrcConfiguration.BufferSize = _settings.BufferSizeBytes;

                if (_task.SrcSignatureVersion != SignatureVersion.Default)
                {
                    amazSrcConfiguration.SignatureVersion = _task.SrcSignatureVersion.ToString();
                }

                amazSrcConfiguration.MaxConnectionsPerServer = _settings.TotalThreads;
                amazSrcConfiguration.Timeout = TimeSpan.FromSeconds(_task.SrcTimeout);
                amazSrcConfiguration.MaxErrorRetry = _task.SrcMaxErrorRetry;

                amazonS3SrcClient = new Amazon.S3.AmazonS3Client(_task.SrcAccessKey, _task.SrcSecretKey, amazSrcConfiguration);
            }

            // The enumeration thread runs either a recursive directory walk starting at SrcPath or
            // a paged bucket listing, depending on the source type.
            if (_task.SrcSysType == SystemType.FILE_SYSTEM)
            {
                enumerationThread = new System.Threading.Thread(() =>
                {
                    GetFileStructure(_task.SrcPath);
                });
            }
            else
            {
                enumerationThread = new System.Threading.Thread(() =>
                {
                    GetS3ObjectsStructure();
                });
            }

            verificationThread = new System.Threading.Thread(() =>
            {
                BeginVerification();
            });

            // The event starts signaled, so the first capacity wait does not block before any
            // worker has run.
            ChildThreadWorkItems = 0;
            bCanShutdown = false;
            childThreadManualThreadWorkItemsAddingEvent = new System.Threading.ManualResetEvent(true);
        }

        /// <summary>
        /// Blocks only until enumeration has finished. Verification may still be running, and
        /// Shutdown is what waits for it.
        /// </summary>
        public void Wait()
        {
            enumerationThread.Join();
        }

        /// <summary>
        /// A Thread can be started only once. A second call raises an exception, which is logged
        /// here instead of being rethrown.
        /// </summary>
        public void StartEnumeration()
        {
            try
            {
                enumerationThread.Start();
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to start enumeration (StartEnumeration): " + ex.Message);
            }
        }

        public void StartVerification()
        {
            try
            {
                verificationThread.Start();
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to start verification (StartVerification): " + ex.Message);
            }
        }

        /// <summary>
        /// Called by each worker after it decrements the in-flight count. Setting the event when
        /// the count is below the limit releases a dispatcher that is blocked in WaitOne.
        /// </summary>
        private void ChildThreadCheckForEventSignal(int currentCount)
        {
            if (currentCount < _settings.MaxChildThreadWorkItems)
            {
                childThreadManualThreadWorkItemsAddingEvent.Set();
            }
        }

        private int ChildThreadWorkItemsCount()
        {
            return ChildThreadWorkItems;
        }

        /// <summary>
        /// Requests the end of verification and blocks until BeginVerification has drained the
        /// queue or been told to terminate, and has flushed the matched-files buffer.
        /// </summary>
        public void Shutdown()
        {
            bCanShutdown = true;
            verificationThread.Join();
        }

        /// <summary>
        /// Dispatcher loop. It takes one record per pass, waits for a free worker slot, queues the
        /// record, and checks the exit and abort conditions on every pass.
        /// </summary>
        public void BeginVerification()
        {
            while (true)
            {
                File fileInfo = null;

                if (!_globalPropertiesHelper.NeedToTerminateImmediately())
                {
                    //check if there are any file's left in the queue
                    fileInfo = _fileQueue.GetFileObj();
                    if (fileInfo != null)
                    {
                        while (!_globalPropertiesHelper.NeedToTerminateImmediately())
                        {
                            // Reset comes before the count check. If a worker decrements and
                            // signals after the check, the following WaitOne still returns, and
                            // the wake-up is not lost.
                            childThreadManualThreadWorkItemsAddingEvent.Reset();

                            if (ChildThreadWorkItemsCount() < _settings.MaxChildThreadWorkItems)
                            {
                                // The counter is raised before queuing, so the shutdown check
                                // never sees zero while this item is still pending.
                                System.Threading.Interlocked.Increment(ref ChildThreadWorkItems);
                                System.Threading.ThreadPool.QueueUserWorkItem(ExecuteVerification, fileInfo);

                                lock (MatchedObjectsNeedToAddToDatabaseList)
                                {
                                    // The buffer is flushed once it holds 1000 records, so
                                    // database writes happen in batches instead of once per file.
                                    if (MatchedObjectsNeedToAddToDatabaseList.Count >= 1000)
                                    {
                                        _fileDatabase.AddFiles(MatchedObjectsNeedToAddToDatabaseList, bUpdateStatistics: true);
                                        MatchedObjectsNeedToAddToDatabaseList.Clear();
                                    }
                                }
                                break;
                            }
                            else
                            {
                                // Blocks until a worker finishes and frees a slot, then the count
                                // is checked again.
                                childThreadManualThreadWorkItemsAddingEvent.WaitOne();
                            }
                        }
                    }
                }

                // Exit needs three things: Shutdown was called, no worker is running, and the
                // queue is empty or termination was requested. Any records left in the buffer are
                // written before the loop ends.
                if (bCanShutdown && ChildThreadWorkItemsCount() == 0)
                {
                    if (_fileQueue.GetFileQueueCount() == 0 || _globalPropertiesHelper.NeedToTerminateImmediately())
                    {
                        lock (MatchedObjectsNeedToAddToDatabaseList)
                        {
                            if (MatchedObjectsNeedToAddToDatabaseList.Count > 0)
                            {
                                _fileDatabase.AddFiles(MatchedObjectsNeedToAddToDatabaseList, bUpdateStatistics: true);
                                MatchedObjectsNeedToAddToDatabaseList.Clear();
                            }
                        }
                        break;
                    }
                }

                // When the queue is empty, sleeping 100 ms keeps the loop from spinning while
                // enumeration catches up.
                if (_fileQueue.GetFileQueueCount() == 0)
                {
                    System.Threading.Thread.Sleep(100);
                }

                // When the statistics manager reports an abort condition, both global flags are
                // raised. The loop then stops taking records and can exit once workers finish.
                if (_verifyStatisticsManager.NeedToAbortApplication())
                {
                    _globalPropertiesHelper.SetTerminateImmediately();
                    _globalPropertiesHelper.SetCancelTriggered();
                }
            }
        }

        /// <summary>
        /// Thread-pool callback for one record. It resolves source and destination paths, fetches
        /// destination metadata, and decides the outcome in DoesObjectVerified. The in-flight count
        /// is decremented after the try/catch, so a slot is freed even when verification throws.
        /// </summary>
        protected void ExecuteVerification(Object _fileInfo)
        {
            File fileRef = (File)_fileInfo;

            string absSourcePath = string.Empty;
            string absDestPath = string.Empty;
            
            try
            {
                absSourcePath = utility.GetAbsoluteSrcPath(_task.SrcPath, fileRef.RelativePath, _task.SrcSysType);
                absDestPath = utility.GetAbsoluteDestPath(_task.DestPath, fileRef.RelativePath, _task.SrcSysType);

                // GetObjectInfo turns S3 service errors into a response that carries only the
                // status code, so a missing object shows up as NotFound here instead of as an
                // exception.
                GetObjectMetadataResponse destObjResponse = GetObjectInfo(_task.DestBucketName, absDestPath);
                ObjectVerifyStatus _verifyStatus = DoesObjectVerified(destObjResponse, fileRef, absSourcePath, absDestPath);
                
                // Only matched files are offered to the database, and only when the run was asked
                // to update it.
                if (_consoleArguments.UpdateDatabase && _verifyStatus == ObjectVerifyStatus.MATCHED)
                {
                    AddMissingFileToDatabase(fileRef);
                }

            }
            catch (Exception ex)
            {
                //A failed hash is counted where it is caught, before it is rethrown as srcdestnullexception
                if (string.Compare(ex.Message.ToLower(), "srcdestnullexception") != 0)
                {
                    _verifyStatisticsManager.IncreaseFailedFile();
                    _logger.LogError(fileRef.RelativePath + " - Failed to execute verification (ExecuteVerification): " + ex.Message);
                }
            }

            var currentCount = System.Threading.Interlocked.Decrement(ref ChildThreadWorkItems);
            ChildThreadCheckForEventSignal(currentCount);
        }

        /// <summary>
        /// Decides MATCHED, NOT_MATCHED, MISSING or FAILED for one object and updates the counters
        /// that match the outcome. Size is checked first; content is hashed only when sizes agree;
        /// S3 properties are compared only when content matches and the source is S3.
        /// </summary>
        private ObjectVerifyStatus DoesObjectVerified(GetObjectMetadataResponse destObjResponse, File srcFileInfo, string absSourcePath, string absDestPath)
        {
            var _verifyStatus = ObjectVerifyStatus.UNKNOWN;

            if (destObjResponse.HttpStatusCode == System.Net.HttpStatusCode.OK)
            {
                var destObjectSize = destObjResponse.ContentLength;
                // The ETag arrives wrapped in quotes. Trimming them lets it be compared with
                // source ETags, which are trimmed the same way during enumeration, and with
                // locally computed hashes.
                var destObjectHash = destObjResponse.ETag.Trim('"');

                var objSizeMatchStatus = true;

                //Check Size first
                if (srcFileInfo.Size != destObjectSize)
                {
                    _verifyStatisticsManager.IncreaseHashNotMatched(srcFileInfo.Size);
                    System.Threading.Interlocked.Increment(ref _consoleHelper.TotalDifferFiles);

                    objSizeMatchStatus = false;
                    if (_settings.LogLevel >= (int)LogLevels.INFO)
                    {
                        _logger.LogError(srcFileInfo.RelativePath + " - Object size does not match.");
                    }
                }

                if (objSizeMatchStatus)
                {
                    var destObjHash = destObjectHash;
                    // S3Etag is set only for records listed from a source bucket, so it is null
                    // for file-system sources.
                    var srcObjHash = srcFileInfo.S3Etag;

                    var bIsHashCompared = false;

                    // This branch handles the cases where one side has a multipart-style ETag,
                    // marked by a hyphen before the part count. Those ETags cannot be compared
                    // with a plain MD5 without rebuilding the same part layout.
                    if ((srcObjHash == null && destObjHash.Contains('-')) ||
                        (srcObjHash != null && srcObjHash.Contains('-')))
                    {
                        // Identical multipart ETags, with sizes already equal, count as a match
                        // without reading any data. bIsHashCompared stays true and
                        // objSizeMatchStatus stays true.
                        if (srcObjHash != null && string.Compare(srcObjHash, destObjHash) == 0)
                        {
                            bIsHashCompared = true;
                        }
                        else
                        {

                            var partSizeList = new List<long>();
                            // Part sizes are looked up only on a destination multipart object,
                            // because that layout is the one the source hash has to reproduce.
                            if (bCanGetPartSize && destObjHash.Contains('-'))
                            {
                                partSizeList = GetPartsSizes(_task.DestBucketName, absDestPath, amazonS3DestClient);

                                //check if part size found by the Listpart request
                                //at least once (this will confirm that Listpart request is supported)
                                //otherwise there is no point in making these addtional calls again
                                //This check will speedup things for S3 compatibled storage that does not support
                                //this additional part size query
                                if (partSizeList.Count == 0)
                                {
                                    bCanGetPartSize = false;
                                }
                            }

                            // With the destination's part sizes, the source is hashed in the same
                            // slices. Example: destination ETag ends in "-3" with parts of 8, 8
                            // and 4 MiB; a 20 MiB source is hashed in those three slices and
                            // yields "<hex>-3" for a direct string comparison.
                            if (partSizeList.Count != 0)
                            {
                                try
                                {
                                    if (_task.SrcSysType == SystemType.FILE_SYSTEM)
                                    {
                                        srcObjHash = GetHash(srcFileInfo, "", "", null, partSizeList, absSourcePath);
                                    }
                                    else
                                    {
                                        srcObjHash = GetHash(srcFileInfo, _task.SrcBucketName, absSourcePath, amazonS3SrcClient, partSizeList, null);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    _verifyStatisticsManager.IncreaseFailedFile();
                                    _logger.LogError(srcFileInfo.RelativePath + " - Failed to get source object hash (ExecuteVerification): " + ex.Message);
                                    // This message is recognised by ExecuteVerification's catch,
                                    // which then skips a second failure count and a second log
                                    // line.
                                    throw new Exception("srcdestnullexception");
                                }
                                bIsHashCompared = true;
                                objSizeMatchStatus = CompareObjectHash(srcFileInfo, srcObjHash, destObjHash);

                            }
                            else
                            {
                                // No part layout is available, for example when the destination is
                                // single-part while the source ETag is multipart. Clearing the
                                // source hash sends the code into the full-content comparison
                                // below.
                                srcObjHash = null;
                            }
                        }
                    }

                    // Fallback path: both sides are reduced to forms that can be compared. A
                    // missing source hash becomes the plain MD5 of the whole source, and a
                    // multipart destination ETag becomes the plain MD5 of the whole destination
                    // object, since the part list passed in is empty.
                    if (!bIsHashCompared)
                    {
                        if (srcObjHash == null)
                        {
                            var partSizeList = new List<long>();
                            try
                            {
                                if (_task.SrcSysType == SystemType.FILE_SYSTEM)
                                {
                                    srcObjHash = GetHash(srcFileInfo, "", "", null, partSizeList, absSourcePath);
                                }
                                else
                                {
                                    srcObjHash = GetHash(srcFileInfo, _task.SrcBucketName, absSourcePath, amazonS3SrcClient, partSizeList, null);
                                }
                            }
                            catch (Exception ex)
                            {
                                _verifyStatisticsManager.IncreaseFailedFile();
                                _logger.LogError(srcFileInfo.RelativePath + " - Failed to get source object hash (ExecuteVerification): " + ex.Message);
                                throw new Exception("srcdestnullexception");
                            }
                        }

                        // A single-part destination ETag is left as it is. A multipart one is
                        // replaced by the destination content's full MD5, so it can be compared
                        // with a plain source hash.
                        if (destObjHash.Contains('-'))
                        {
                            var partSizeList = new List<long>();
                            try
                            {
                                destObjHash = GetHash(srcFileInfo, _task.DestBucketName, absDestPath, amazonS3DestClient, partSizeList);
                            }
                            catch (Exception ex)
                            {
                                _verifyStatisticsManager.IncreaseFailedFile();
                                _logger.LogError(srcFileInfo.RelativePath + " - Failed to get destination object hash (ExecuteVerification): " + ex.Message);
                                throw new Exception("srcdestnullexception");
                            }
                        }

                        objSizeMatchStatus = CompareObjectHash(srcFileInfo, srcObjHash, destObjHash);

                    }
                }

                // At this point objSizeMatchStatus is true only if both size and hash agreed.
                if (objSizeMatchStatus)
                {
                    // A file-system source has no S3 metadata, ACL, tags or retention, so content
                    // equality alone decides the match.
                    if (_task.SrcSysType == SystemType.FILE_SYSTEM)
                    {
                        _verifyStatisticsManager.IncreaseHashMatched(srcFileInfo.Size);
                        System.Threading.Interlocked.Increment(ref _consoleHelper.TotalMatchedFiles);
                        _verifyStatus = ObjectVerifyStatus.MATCHED;
                    }
                    else
                    {
                        ObjectProperties srcObjProperties;
                        ObjectProperties destObjProperties;

                        // When no property check is requested, empty property objects are used and
                        // no extra requests are sent to either side.
                        if (_task.AnyMetadataRequired)
                        {
                            srcObjProperties = _objectPropertiesHelper.GetObjectProperties(_task.SrcBucketName, absSourcePath, amazonS3SrcClient);
                            destObjProperties = _objectPropertiesHelper.GetObjectProperties(_task.DestBucketName, absDestPath, amazonS3DestClient);
                        }
                        else
                        {
                            srcObjProperties = new ObjectProperties();
                            destObjProperties = new ObjectProperties();
                        }

                        // An error while reading properties on either side marks the object
                        // FAILED, not NOT_MATCHED. The source error message is logged in
                        // preference to the destination one.
                        if (!srcObjProperties.HasError && !destObjProperties.HasError)
                        {
                            _verifyStatus = VerifyObjectProperties(srcFileInfo, srcObjProperties, destObjProperties);
                        }
                        else
                        {
                            _verifyStatisticsManager.IncreaseFailedFile();
                            System.Threading.Interlocked.Increment(ref _consoleHelper.TotalFailedFiles);
                            _verifyStatus = ObjectVerifyStatus.FAILED;
                            _logger.LogError(srcFileInfo.RelativePath + " - " + (srcObjProperties.HasError ? srcObjProperties.ErrorMessage : destObjProperties.ErrorMessage));
                        }
                    }
                }
                else
                {
                    _verifyStatus = ObjectVerifyStatus.NOT_MATCHED;
                }

                if (_settings.LogLevel >= 2 && _verifyStatus == ObjectVerifyStatus.MATCHED)
                {
                    _logger.LogInfo(srcFileInfo.RelativePath + " - Object matches.");
                }
            }
            else if (destObjResponse.HttpStatusCode == System.Net.HttpStatusCode.NotFound)
            {
                _verifyStatisticsManager.IncreaseObjNotExist(srcFileInfo.Size);
                System.Threading.Interlocked.Increment(ref _consoleHelper.TotalMissingFiles);
                _verifyStatus = ObjectVerifyStatus.MISSING;

                if (_settings.LogLevel >= (int)LogLevels.INFO)
                {
                    _logger.LogError(srcFileInfo.RelativePath + " - Object does not exist at destination.");
                }
            }
            else
            {
                _verifyStatisticsManager.IncreaseFailedFile();
                System.Threading.Interlocked.Increment(ref _consoleHelper.TotalFailedFiles);
                _verifyStatus = ObjectVerifyStatus.FAILED;

                _logger.LogError(srcFileInfo.RelativePath + " - Failed to get object from destination (GetObjectMetadata): " + destObjResponse.HttpStatusCode.ToString());
            }

            return _verifyStatus;
        }

        /// <summary>
        /// Buffers a matched file for the database unless a record already exists with the same
        /// relative path, last-modified ticks and size. Duplicates are skipped; a changed size or
        /// timestamp causes a new record to be added.
        /// </summary>
        private void AddMissingFileToDatabase(File fileInfo)
        {
            bool bCanAddFileToDatabaseList = false;

            List<File> destFileInfoList = _fileDatabase.GetFileInfoByPath(fileInfo.RelativePath);
            if (destFileInfoList == null || destFileInfoList.Any(p => p.LastModifiedTime == fileInfo.LastModifiedTime && p.Size == fileInfo.Size) == false)
            {
                bCanAddFileToDatabaseList = true;
            }

            if (bCanAddFileToDatabaseList)
            {
                lock (MatchedObjectsNeedToAddToDatabaseList)
                {
                    // The status is set inside the lock, so the dispatcher never flushes a record
                    // that is still marked pending.
                    fileInfo.Status = Status.COMPLETED;
                    MatchedObjectsNeedToAddToDatabaseList.Add(fileInfo);
                }
            }
        }

        /// <summary>
        /// Case-sensitive ordinal string comparison. Both hashes must therefore be in the same
        /// form: lowercase hex, plus the same "-N" suffix for multipart hashes. A mismatch is
        /// counted and logged here, so callers only act on the returned flag.
        /// </summary>
        private bool CompareObjectHash(File fileInfo, string srcObjHash, string destObjHash)
        {
            bool bIsHashMatched = false;

            if (string.Compare(srcObjHash, destObjHash) == 0)
            {
                bIsHashMatched = true;
            }
            else
            {
                _verifyStatisticsManager.IncreaseHashNotMatched(fileInfo.Size);
                System.Threading.Interlocked.Increment(ref _consoleHelper.TotalDifferFiles);

                if (_settings.LogLevel >= (int)LogLevels.INFO)
                {
                    _logger.LogError(fileInfo.RelativePath + " - Object hash does not match.");
                }
            }

            return bIsHashMatched;
        }

        /// <summary>
        /// Asks for metadata of one part at a time using PartNumber. Part 1's response supplies
        /// PartsCount, which fixes how many parts are requested. Example: a three-part object needs
        /// three HEAD requests and returns three ContentLength values. Any non-206 reply or
        /// exception returns an empty list, which callers read as "part sizes unavailable".
        /// </summary>
        private List<long> GetPartsSizes(string bucketName, string key, AmazonS3Client client)
        {
            var partSizeList = new List<long>();

            // Starting at 1 makes the do-while run at least once, so part 1 is always requested
            // and can replace the count.
            int? maxPart = 1;
            int partNumber = 1;

            do
            {
                try
                {
                    var request = new Amazon.S3.Model.GetObjectMetadataRequest
                    {
                        BucketName = bucketName,
                        Key = key,
                        PartNumber = partNumber
                    };

                    var response = GetMetadataAsync(client, request).GetAwaiter().GetResult();
                    // A ranged part request is answered with 206 Partial Content. A plain 200
                    // means the server ignored PartNumber, so the sizes cannot be trusted.
                    if (response.HttpStatusCode == HttpStatusCode.PartialContent)
                    {
                        // Without PartsCount the object is not treated as multipart, and whatever
                        // sizes were collected are returned as they stand.
                        if (!response.PartsCount.HasValue)
                        {
                            break;
                        }

                        if (partNumber == 1)
                        {
                            maxPart = response.PartsCount;
                        }

                        var partSize = response.ContentLength;
                        partSizeList.Add(partSize);
                    }
                    else
                    {
                        partSizeList.Clear();
                        break;
                    }
                }
                catch (Exception)
                {
                    partSizeList.Clear();
                    break;
                }
                partNumber++;
            } while (partNumber <= maxPart);

            return partSizeList;
        }

        /// <summary>
        /// Awaits the SDK call for a given client. Callers block on the result with
        /// GetAwaiter().GetResult() because they run on synchronous worker threads.
        /// </summary>
        private async System.Threading.Tasks.Task<GetObjectMetadataResponse> GetMetadataAsync(AmazonS3Client client, GetObjectMetadataRequest request)
        {
            return await client.GetObjectMetadataAsync(request);
        }

        /// <summary>
        /// Hashes either a local file, when filePath is non-null, or an S3 object streamed through
        /// the given client. The part list decides between the multipart ETag form and a plain MD5,
        /// as done in GetHashFromStream.
        /// </summary>
        private string GetHash(File fileInfo, string bucketName, string key, AmazonS3Client client, List<long> partSizeList, string filePath = null)
        {
            string objHash = string.Empty;

            if (filePath == null)
            {
                var request = new Amazon.S3.Model.GetObjectRequest
                {
                    BucketName = bucketName,
                    Key = key
                };

                using GetObjectResponse getObjectResponse = GetObjectStreamAsync(request, client).GetAwaiter().GetResult();
                // A non-OK status bumps the console failure counter and throws. The caller catches
                // the exception, updates the statistics and rethrows it as srcdestnullexception.
                if (getObjectResponse.HttpStatusCode == HttpStatusCode.OK)
                {
                    objHash = GetHashFromStream(getObjectResponse.ResponseStream, partSizeList);
                }
                else
                {
                    System.Threading.Interlocked.Increment(ref _consoleHelper.TotalFailedFiles);
                    throw new Exception("Failed to read Object stream.");
                }
            }
            else
            {
                using (var fileStream = System.IO.File.OpenRead(filePath))
                {
                    objHash = GetHashFromStream(fileStream, partSizeList);
                }
            }

            return objHash;
        }

        /// <summary>
        /// Turns the list of property differences into an outcome: an empty list means MATCHED,
        /// anything else NOT_MATCHED. Each difference is logged on its own line at INFO level or
        /// above.
        /// </summary>
        private ObjectVerifyStatus VerifyObjectProperties(File fileInfo, ObjectProperties srcObjProp, ObjectProperties dstObjProp)
        {
            var _verifyStatus = ObjectVerifyStatus.UNKNOWN;

            List<string> _propertiesListOutput = CompareObjectProperties(srcObjProp, dstObjProp);
            if (_propertiesListOutput.Count == 0)
            {
                _verifyStatisticsManager.IncreaseHashMatched(fileInfo.Size);
                System.Threading.Interlocked.Increment(ref _consoleHelper.TotalMatchedFiles);
                _verifyStatus = ObjectVerifyStatus.MATCHED;
            }
            else
            {
                _verifyStatisticsManager.IncreaseHashNotMatched(fileInfo.Size);
                System.Threading.Interlocked.Increment(ref _consoleHelper.TotalDifferFiles);
                _verifyStatus = ObjectVerifyStatus.NOT_MATCHED;

                if (_settings.LogLevel >= (int)LogLevels.INFO)
                {
                    foreach (string _propertyString in _propertiesListOutput)
                    {
                        _logger.LogError(fileInfo.RelativePath + " - " + _propertyString);
                    }
                }
            }
            return _verifyStatus;
        }

        /// <summary>
        /// Returns one message per differing property group; the list is empty when all enabled
        /// checks pass. After the first failure, later groups run only at INFO level or above, so
        /// the log can list every difference. Otherwise checking stops at the first failure. Each
        /// group resets the flag before running its own test.
        /// </summary>
        private List<string> CompareObjectProperties(ObjectProperties srcObjProperties, ObjectProperties destObjProperties)
        {
            bool bIsCompareSucceed = true;
            var _propertyStringOutput = new List<string>();

            //-metadata
            if (_task.MetadataRequired)
            {
                // Metadata counts an object as different when either side is null or the counts
                // differ. Otherwise each source key's value must equal the value stored under the
                // same key at the destination.
                if (srcObjProperties.Metadata != null && destObjProperties.Metadata != null)
                {
                    if (srcObjProperties.Metadata.Count == destObjProperties.Metadata.Count)
                    {
                        foreach (string singleKey in srcObjProperties.Metadata.Keys)
                        {
                            if (string.Compare(srcObjProperties.Metadata[singleKey], destObjProperties.Metadata[singleKey]) != 0)
                            {
                                bIsCompareSucceed = false;
                                break;
                            }
                        }
                    }
                    else
                    {
                        bIsCompareSucceed = false;
                    }
                }
                else
                {
                    bIsCompareSucceed = false;
                }

                if (!bIsCompareSucceed)
                {
                    _propertyStringOutput.Add("Object metadata are different (CompareObjectProperties)");
                }
            }

            if (bIsCompareSucceed || _settings.LogLevel >= (int)LogLevels.INFO)
            {
                //-acl
                if (_task.ACLRequired)
                {
                    bIsCompareSucceed = true;
                    // Grants are matched by count, then each source grant must have a destination
                    // grant with the same grantee fields and permission. Grant order does not
                    // matter.
                    if (srcObjProperties.ACL != null && destObjProperties.ACL != null)
                    {
                        if (srcObjProperties.ACL.Grants.Count == destObjProperties.ACL.Grants.Count)
                        {
                            foreach (S3Grant srcGrant in srcObjProperties.ACL.Grants)
                            {
                                if (!destObjProperties.ACL.Grants.Any(a => a.Grantee.CanonicalUser == srcGrant.Grantee.CanonicalUser &&
                                                                            a.Grantee.DisplayName == srcGrant.Grantee.DisplayName &&
                                                                            a.Grantee.EmailAddress == srcGrant.Grantee.EmailAddress &&
                                                                            a.Grantee.Type == srcGrant.Grantee.Type &&
                                                                            a.Grantee.URI == srcGrant.Grantee.URI &&
                                                                            a.Permission.HeaderName == srcGrant.Permission.HeaderName &&
                                                                            a.Permission.Value == srcGrant.Permission.Value))
                                {
                                    bIsCompareSucceed = false;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            bIsCompareSucceed = false;
                        }
                    }
                    else
                    {
                        bIsCompareSucceed = false;
                    }

                    if (!bIsCompareSucceed)
                    {
                        _propertyStringOutput.Add("Object acl are different (CompareObjectProperties)");
                    }
                }
            }

            if (bIsCompareSucceed || _settings.LogLevel >= (int)LogLevels.INFO)
            {
                //-tags
                if (_task.TagsRequired)
                {
                    bIsCompareSucceed = true;
                    // Tags are compared as a set of key/value pairs: the counts must be equal, and
                    // every source pair must appear at the destination.
                    if (srcObjProperties.Tags != null && destObjProperties.Tags != null)
                    {
                        if (srcObjProperties.Tags.Count == destObjProperties.Tags.Count)
                        {
                            foreach (Tag srcTag in srcObjProperties.Tags)
                            {
                                if (!destObjProperties.Tags.Any(a => a.Key == srcTag.Key && a.Value == srcTag.Value))
                                {
                                    bIsCompareSucceed = false;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            bIsCompareSucceed = false;
                        }
                    }
                    else
                    {
                        bIsCompareSucceed = false;
                    }

                    if (!bIsCompareSucceed)
                    {
                        _propertyStringOutput.Add("Object tags are different (CompareObjectProperties)");
                    }
                }
            }

            if (bIsCompareSucceed || _settings.LogLevel >= (int)LogLevels.INFO)
            {
                //-objectLock
                if (_task.ObjectLockRequired)
                {
                    bIsCompareSucceed = true;
                    //-retention
                    if (srcObjProperties.Retention != null && destObjProperties.Retention != null)
                    {
                        //check retention mode and date
                        if (srcObjProperties.Retention.Mode != destObjProperties.Retention.Mode ||
                            srcObjProperties.Retention.RetainUntilDate != destObjProperties.Retention.RetainUntilDate)
                        {
                            bIsCompareSucceed = false;
                        }
                    }
                    else if (srcObjProperties.Retention == null && destObjProperties.Retention == null)
                    {
                        bIsCompareSucceed = true;
                    }
                    else
                    {
                        bIsCompareSucceed = false;
                    }

                    //-legalHold - don't want to do these checks becuase destination
                    //system does not have any way to query or set this information

                    if (!bIsCompareSucceed)
                    {
                        _propertyStringOutput.Add("Object retention is different (CompareObjectProperties)");
                    }
                }
            }

            return _propertyStringOutput;
        }

        /// <summary>
        /// Builds an S3-style ETag from a stream. With part sizes, each part is MD5-hashed
        /// separately, the part digests are joined, and that concatenation is MD5-hashed again,
        /// giving "&lt;hex&gt;-&lt;partCount&gt;". Without part sizes, it returns the MD5 of the
        /// whole stream.
        /// </summary>
        private string GetHashFromStream(Stream inputStream, List<long> partSizeList)
        {
            string objHash = string.Empty;

            using (MD5 md5Handler = MD5.Create())
            {
                if (partSizeList.Count > 0)
                {
                    long fileCurSize = 0;
                    IEnumerable<byte> concatenatedHash = new byte[0];

                    // The reader consumes the stream in order. The part sizes must therefore add
                    // up to the stream's layout, or later parts are hashed from the wrong offsets.
                    using (var br = new BinaryReader(inputStream))
                    {
                        foreach (var partSize in partSizeList)
                        {
                            using var partMd5Handler = new MD5CryptoServiceProvider();

                            // The number of buffer-sized reads for this part is the ceiling of
                            // partSize / BufferSizeBytes. Example: a 10 MiB part with a 4 MiB
                            // buffer needs 3 reads, of 4, 4 and 2 MiB.
                            var iterations = (int)(partSize / _settings.BufferSizeBytes);
                            if (partSize % _settings.BufferSizeBytes != 0)
                            {
                                iterations++;
                            }

                            long partFileCurSize = 0;
                            var bytesRead = _settings.BufferSizeBytes;

                            for (int iter = 0; iter < iterations; iter++)
                            {
                                // The final read is cut short so it never runs past the end of the
                                // part into the next one.
                                if (partFileCurSize + bytesRead > partSize)
                                {
                                    bytesRead = (int)(partSize - partFileCurSize);
                                }

                                var localBuffer = br.ReadBytes(bytesRead);

                                // Every chunk but the last feeds the running hash. The last chunk
                                // finalises it, which is what makes partMd5Handler.Hash available
                                // afterwards.
                                if (iter != (iterations - 1))
                                {
                                    partMd5Handler.TransformBlock(localBuffer, 0, bytesRead, null, 0);
                                }
                                else
                                {
                                    partMd5Handler.TransformFinalBlock(localBuffer, 0, bytesRead);
                                }
                                partFileCurSize += bytesRead;
                            }

                            var partMd5 = partMd5Handler.Hash;
                            concatenatedHash = concatenatedHash.Concat(partMd5);
                            fileCurSize += partSize;
                        }
                    }

                    // The outer MD5 is taken over the raw part digests joined in part order, 16
                    // bytes per part, not over their hex text.
                    var md5Final = md5Handler.ComputeHash(concatenatedHash.ToArray());

                    objHash = ToHexString(md5Final).Trim('\0') + "-" + (partSizeList.Count).ToString();
                }
                else
                {
                    // With no part layout, the whole stream is hashed in one call. The result can
                    // be compared with a single-part ETag or with another full-content MD5.
                    byte[] md5 = md5Handler.ComputeHash(inputStream);
                    objHash = ToHexString(md5);
                }
            }

            return objHash;
        }

        /// <summary>
        /// The array has two spare leading slots, because cx starts at 1 and is pre-incremented, so
        /// the first digit lands at index 2. The unused '\0' slots are stripped by Trim, and
        /// ToLower gives the lowercase form that S3 ETags use. Example: the byte 0xAB becomes "AB"
        /// and then "ab".
        /// </summary>
        private string ToHexString(byte[] bytes)
        {
            var c = new char[bytes.Length * 2 + 2];

            for (int bx = 0, cx = 1; bx < bytes.Length; ++bx)
            {
                c[++cx] = ToHexDigit(bytes[bx] / 0x10);
                c[++cx] = ToHexDigit(bytes[bx] % 0x10);
            }

            return new string(c).ToLower().Trim('\0');
        }

        /// <summary>
        /// Maps 0 to 9 onto ASCII '0' to '9' (code 48 upward), and 10 to 15 onto 'A' to 'F' (code
        /// 65 upward).
        /// </summary>
        private char ToHexDigit(int i)
        {
            return (char)(i < 10 ? i + 48 : i - 10 + 65);
        }

        /// <summary>
        /// HEAD request against the destination. Only AmazonS3Exception is turned into a
        /// status-only response; any other exception propagates to ExecuteVerification's catch and
        /// is counted as a failure there.
        /// </summary>
        private GetObjectMetadataResponse GetObjectInfo(string bucketName, string key)
        {
            GetObjectMetadataResponse destResponse = null;

            Amazon.S3.Model.GetObjectMetadataRequest destRequest = new Amazon.S3.Model.GetObjectMetadataRequest();
            destRequest.BucketName = bucketName;
            destRequest.Key = key;

            try
            {
                destResponse = GetObjInfoAsync(destRequest).GetAwaiter().GetResult();
            }
            catch (AmazonS3Exception amzexp)
            {
                //we don't need actual error message
                //we just want to know whether it does exist
                destResponse = new GetObjectMetadataResponse();
                destResponse.HttpStatusCode = amzexp.StatusCode;
            }

            return destResponse;
        }

        private async System.Threading.Tasks.Task<GetObjectMetadataResponse> GetObjInfoAsync(GetObjectMetadataRequest request)
        {
            return await amazonS3DestClient.GetObjectMetadataAsync(request);
        }

        private async System.Threading.Tasks.Task<GetObjectResponse> GetObjectStreamAsync(GetObjectRequest request, AmazonS3Client client)
        {
            return await client.GetObjectAsync(request);
        }

        /// <summary>
        /// Depth-first walk: a directory's files are queued before its subdirectories are visited.
        /// A subdirectory that fails is caught in its own call, so its parent is still counted as
        /// succeeded. The stop check runs between subdirectories.
        /// </summary>
        private void GetFileStructure(string directoryPath)
        {
            try
            {
                IEnumerable<string> enumFilesObj = System.IO.Directory.EnumerateFiles(directoryPath, "*", SearchOption.TopDirectoryOnly);
                GetFiles(enumFilesObj);
                var enumDirsObj = System.IO.Directory.EnumerateDirectories(directoryPath, "*", SearchOption.TopDirectoryOnly);
                foreach (string dir in enumDirsObj)
                {
                    if (NeedToStopEnumeration())
                    {
                        break;
                    }

                    GetFileStructure(dir);
                }

                _verifyStatisticsManager.IncreaseSucceedDirCount();
            }
            catch (Exception ex)
            {
                _verifyStatisticsManager.IncreaseFailedDirCount();
                _logger.LogError(directoryPath + " - Failed to enumerate directory (GetFileStructure): " + ex.Message);
            }
        }

        /// <summary>
        /// Each file has its own try/catch, so a file that cannot be read is counted and logged and
        /// the rest of the directory is still processed.
        /// </summary>
        private void GetFiles(IEnumerable<string> enumFilesObj)
        {
            if (enumFilesObj != null)
            {
                foreach (var filename in enumFilesObj)
                {
                    try
                    {
                        if (!NeedToStopEnumeration())
                        {
                            System.IO.FileInfo fileInfo = new System.IO.FileInfo(filename);
                            Boolean bUploadObject = true;

                            //execution of task is based on last write time of the file/object
                            if (_task.NeedToCheckTimeStamp)
                            {
                                // With timestamp checking enabled, files rejected by
                                // CheckObjectTimeStamp are skipped without being counted.
                                bUploadObject = utility.CheckObjectTimeStamp(_task, fileInfo.LastWriteTime);
                            }

                            if (bUploadObject)
                            {
                                File _fileObject = new File();
                                // The path is stored relative to SrcPath, so GetAbsoluteSrcPath
                                // and GetAbsoluteDestPath can rebuild both locations from it
                                // later.
                                _fileObject.RelativePath = System.IO.Path.GetRelativePath(_task.SrcPath, filename);
                                _fileObject.Size = fileInfo.Length;
                                _fileObject.LastModifiedTime = fileInfo.LastWriteTime.Ticks;
                                _fileObject.Status = Status.PENDING;
                                _fileObject.Type = FileType.FILE;
                                _fileObject.JobSeqNum = _task.TaskCurSeqNum;

                                // While the queue is full, the loop waits up to QUEUE_FILE_TIMEOUT
                                // for room and retries. If a stop is requested meanwhile, the
                                // record is dropped and not queued.
                                while (!_fileQueue.PushFile(_fileObject))
                                {
                                    if (NeedToStopEnumeration())
                                    {
                                        break;
                                    }
                                    _fileQueue.CanQueueFileObj(Constants.QUEUE_FILE_TIMEOUT);
                                }
                            }
                        }
                        else
                        {
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        _verifyStatisticsManager.IncreaseFailedFile();
                        System.Threading.Interlocked.Increment(ref _consoleHelper.TotalFailedFiles);

                        _logger.LogError(filename + " - Failed to get file information (GetFiles): " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Lists the source bucket page by page, using the continuation token from each response.
        /// Each object becomes a pending File record in the queue. Listing stops early when a stop
        /// is requested or the application is aborting.
        /// </summary>
        private void GetS3ObjectsStructure()
        {
            try
            {
                var request = new Amazon.S3.Model.ListObjectsV2Request();
                request.BucketName = _task.SrcBucketName;
                if (!string.IsNullOrEmpty(_task.SrcPath))
                {
                    // A "/" is added so the prefix matches only keys under the SrcPath folder, not
                    // keys that merely start with the same characters.
                    request.Prefix = _task.SrcPath + "/";
                }

                Amazon.S3.Model.ListObjectsV2Response response;
                do
                {
                    response = GetListObjectsAsync(request).GetAwaiter().GetResult();

                    foreach (var s3Object in response.S3Objects)
                    {
                        try
                        {
                            if (!NeedToStopEnumeration())
                            {
                                Boolean bUploadObject = true;

                                //execution of task is based on last write time of the file/object
                                if (_task.NeedToCheckTimeStamp)
                                {
                                    bUploadObject = utility.CheckObjectTimeStamp(_task, s3Object.LastModified);
                                }

                                if (bUploadObject)
                                {
                                    File _fileObject = new File();
                                    _fileObject.RelativePath = utility.GetS3CompatibleRelativePath(_task.SrcPath, s3Object.Key);
                                    _fileObject.Size = s3Object.Size;
                                    // The quotes are trimmed to match the destination ETag
                                    // handling, so identical ETags compare equal in
                                    // DoesObjectVerified.
                                    _fileObject.S3Etag = s3Object.ETag.Trim('"');
                                    _fileObject.LastModifiedTime = s3Object.LastModified.Ticks;
                                    _fileObject.Status = Status.PENDING;
                                    _fileObject.Type = FileType.FILE;
                                    _fileObject.JobSeqNum = _task.TaskCurSeqNum;

                                    while (!_fileQueue.PushFile(_fileObject))
                                    {
                                        if (NeedToStopEnumeration())
                                        {
                                            break;
                                        }
                                        _fileQueue.CanQueueFileObj(Constants.QUEUE_FILE_TIMEOUT);
                                    }
                                }
                            }
                            else
                            {
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            _verifyStatisticsManager.IncreaseFailedFile();
                            System.Threading.Interlocked.Increment(ref _consoleHelper.TotalFailedFiles);

                            _logger.LogError(s3Object.Key + " - Failed to get object information (GetS3ObjectsStructure): " + ex.Message);
                        }
                    }

                    // The next request resumes from the token of this page. The loop ends when the
                    // response is no longer truncated.
                    request.ContinuationToken = response.NextContinuationToken;

                } while (response.IsTruncated == true && !NeedToStopEnumeration());
            }
            catch (AmazonS3Exception amzexp)
            {
                // Some S3 errors have no message, so only the error code is logged in that case.
                if (string.IsNullOrEmpty(amzexp.Message))
                {
                    _logger.LogError(_task.SrcBucketName + " - Failed to enumerate bucket (GetS3ObjectsStructure): " + amzexp.ErrorCode);
                }
                else
                {
                    _logger.LogError(_task.SrcBucketName + " - Failed to enumerate bucket (GetS3ObjectsStructure): " + amzexp.ErrorCode + " / " + amzexp.Message);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(_task.SrcBucketName + " - Failed to enumerate bucket (GetS3ObjectsStructure): " + ex.Message);
            }
        }

        private async System.Threading.Tasks.Task<Amazon.S3.Model.ListObjectsV2Response> GetListObjectsAsync(Amazon.S3.Model.ListObjectsV2Request request)
        {
            return await amazonS3SrcClient.ListObjectsV2Async(request);
        }

        /// <summary>
        /// Enumeration stops when either the statistics manager requests an abort or
        /// StopEnumeration has set the local flag.
        /// </summary>
        private bool NeedToStopEnumeration()
        {
            if (_verifyStatisticsManager.NeedToAbortApplication() || bNeedToStopEnumeration)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sets the stop flag to the value passed in; a call without an argument clears it, which
        /// lets enumeration carry on.
        /// </summary>
        public void StopEnumeration(bool NeedToStopEnumeration = false)
        {
            bNeedToStopEnumeration = NeedToStopEnumeration;
        }
    }
}
