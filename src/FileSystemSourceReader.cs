/*
 * Walks a file-system source tree on a background thread, turning every readable file into a
 * pending File entry pushed onto the shared FileQueue for the copy workers. Folders or files that
 * cannot be read are recorded as failed in FileDatabase and counted in StatisticsManager. A normal
 * run starts at the task's source root, while a RETRY run pages through the failed entries stored
 * in the database and re-walks or re-queues them. Callers construct the reader, call
 * StartEnumeration, may call StopEnumeration from another thread, and then call Wait. Every loop
 * polls NeedToStopEnumeration, so a stop request or an application abort ends the walk early.
 * Workers open source files through GetFileStream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Linq;

namespace pdrcmd
{
    /// <summary>
    /// This class is used for enumerating file system source
    /// </summary>
    public class FileSystemSourceReader : SourceReader
    {
        /// <summary>
        /// Written by StopEnumeration from the controlling thread and polled by the enumeration
        /// thread between files, between directories and while waiting for queue space.
        /// </summary>
        private bool bNeedToStopEnumeration;

        /// <summary>
        /// Created in the constructor but only started in StartEnumeration; Wait joins it.
        /// </summary>
        private System.Threading.Thread enumThread;
        private TaskConfiguration _task = new TaskConfiguration();
        /// <summary>
        /// A snapshot of the failed directories taken once at construction; GetFileStructure uses
        /// it to decide whether a folder's database row must be removed on success or added on
        /// failure.
        /// </summary>
        private List<File> _failedDirectoryList = new List<File>();
        private FileQueue _fileQueue;
        private FileDatabase _fileDatabase;
        private StatisticsManager _statisticsManager;
        private ConsoleHelper _consoleHelper;
        private Logger _logger;

        /// <summary>
        /// Used only for the optional modification-time filter in GetFiles.
        /// </summary>
        private Utility utility = new Utility();

        /// <summary>
        /// Initializes a new instance of the <see cref="FileSystemSourceReader"/> class
        /// </summary>
        /// <param name="operationType">The operation type</param>
        /// <param name="task">The task configuration</param>
        /// <param name="fileQueue">The file queue</param>
        /// <param name="fileDatabase">The database helper</param>
        /// <param name="statisticsManager">The statistics helper</param>
        /// <param name="consoleHelper">The console output helper</param>
        /// <param name="logger">The logging helper</param>
        public FileSystemSourceReader(OperationType operationType, TaskConfiguration task, FileQueue fileQueue, FileDatabase fileDatabase, StatisticsManager statisticsManager, ConsoleHelper consoleHelper, Logger logger)
        {
            _task = task;
            _fileQueue = fileQueue;
            _fileDatabase = fileDatabase;
            _statisticsManager = statisticsManager;
            _consoleHelper = consoleHelper;
            _logger = logger;

            // Loaded before the thread is chosen so that both enumeration modes see the same
            // failed-directory snapshot.
            _failedDirectoryList = _fileDatabase.GetFailedDirectoryList();

            // RETRY revisits only what earlier runs recorded as failed; every other operation
            // walks the whole tree from the source root.
            if (operationType == OperationType.RETRY)
            {
                enumThread = new Thread(() => GetFileStructureFromFailedDirectory());
            }
            else
            {
                // Starting at SrcPath itself makes the root's relative path ".", which
                // GetFileStructure records as an empty string.
                enumThread = new Thread(() => GetFileStructure(_task.SrcPath));
            }
        }

        /// <summary>
        /// Method to wait enumeration thread
        /// </summary>
        public override void Wait()
        {
            // Blocks until the enumeration method returns, whether it finished the walk or stopped
            // early; StartEnumeration must have run first.
            enumThread.Join();
        }

        //-------------------------------------------------------------------------
        //-------------------------------------------------------------------------
        /// <summary>
        /// Method to enumerate the file system source
        /// </summary>
        public override void StartEnumeration()
        {
            try
            {
                // An exception here, for example from starting the thread a second time, is only
                // logged, so the caller carries on and should not rely on enumeration having
                // begun.
                enumThread.Start();
            }
            catch (Exception e)
            {
                _logger.LogError("Failed to start enumeration (StartEnumeration): " + e.Message);
            }
        }

        //-------------------------------------------------------------------------
        //-------------------------------------------------------------------------
        private void GetFileStructureFromFailedDirectory()
        {
            // Size of the last page; a page with no entries ends the paging loop.
            int enumFilesObjCount = 0;
            // Paging marker holding the relative path of the last entry handled, passed back to
            // the database to fetch the next page; null requests the first page.
            string nextmarkerrelativepath = null;

            // Runs once, for the current sequence number, before the first page is read.
            _fileDatabase.UpdateRecursiveFiles(_task.TaskCurSeqNum);

            do
            {
                // Fetches the next page of failed entries that follow the marker.
                List<File> objQueFiles = _fileDatabase.GetFailedDirectoryOrFileList(_task.TaskCurSeqNum, nextmarkerrelativepath);
                enumFilesObjCount = objQueFiles.Count;

                foreach (File objKeyFile in objQueFiles)
                {
                    // The marker advances before the entry is processed, so an entry that fails
                    // again is not fetched a second time in this run.
                    nextmarkerrelativepath = objKeyFile.RelativePath;

                    //Queue file object
                    if (objKeyFile.Type == FileType.FILE)
                    {
                        // This break only leaves the foreach; the do-while condition then sees the
                        // same stop state and ends paging.
                        if (NeedToStopEnumeration())
                        {
                            break;
                        }

                        // Files from the database are re-read from disk so that their size and
                        // modification time are current before they are queued.
                        AddFileToQueue(objKeyFile);
                    }
                    else    //Enumerate directory
                    {
                        // Stored paths are relative to the source root, so they are joined back
                        // onto SrcPath before reading.
                        string directoryPath = Path.Combine(_task.SrcPath, objKeyFile.RelativePath);

                        try
                        {
                            //Getting files in directory
                            IEnumerable<string> enumFilesObj = Directory.EnumerateFiles(directoryPath, "*", SearchOption.TopDirectoryOnly);
                            // Files directly inside the failed folder are queued first; subfolders
                            // are handled below.
                            GetFiles(enumFilesObj);

                            //Getting directories in current directory
                            foreach (string directory in Directory.EnumerateDirectories(directoryPath, "*", SearchOption.TopDirectoryOnly))
                            {
                                if (NeedToStopEnumeration())
                                {
                                    break;
                                }

                                // Subfolders go through the normal recursive walk, which records
                                // its own successes and failures.
                                GetFileStructure(directory);
                            }

                            //Directory is succeeded, unless its enumeration was stopped before the end
                            if (!NeedToStopEnumeration())
                            {
                                // Counting and removal happen only when no stop was requested, so
                                // an interrupted folder stays failed and is picked up by the next
                                // retry.
                                _statisticsManager.IncreaseSucceedDirCount();

                                //Remove from failed directory in db
                                _fileDatabase.RemoveFile(objKeyFile.RelativePath);
                            }
                        }
                        catch (Exception e)
                        {
                            // A fresh record marks the folder as failed again while carrying over
                            // the existing-entry and previous-pending flags from its database row.
                            File newFile = new File();
                            newFile.RelativePath = objKeyFile.RelativePath;
                            newFile.Status = Status.FAILED;
                            newFile.FailureReason = FailureCategory.READ;
                            newFile.Type = FileType.DIR;
                            newFile.IsEntryExist = objKeyFile.IsEntryExist;
                            newFile.IsPrevPendingFile = objKeyFile.IsPrevPendingFile;
                            // Tags the failure with the current run so it is found by the next
                            // retry's lookup.
                            newFile.JobSeqNum = _task.TaskCurSeqNum;

                            List<File> failedList = new List<File>();
                            failedList.Add(newFile);

                            // The database API takes a list, so the single record is wrapped in
                            // one.
                            _fileDatabase.UpdateFileStatusTrans(failedList);

                            //Directory is Failed
                            _statisticsManager.IncreaseFailedDirCount();
                            // Failures are logged and counted but do not stop the paging loop.
                            _logger.LogError(objKeyFile.RelativePath + " - Failed to enumerate directory (GetFileStructureFromFailedDirectory): " + e.Message);
                        }
                    }
                }
            } while (!NeedToStopEnumeration() && enumFilesObjCount != 0);
        }

        //-------------------------------------------------------------------------
        //-------------------------------------------------------------------------
        private void GetFileStructure(string directoryPath)
        {
            //The source folder itself is recorded with an empty path
            string strRelativePath = Path.GetRelativePath(_task.SrcPath, directoryPath) == "." ? string.Empty : Path.GetRelativePath(_task.SrcPath, directoryPath);
            // The relative path is computed before the try, so the catch below can record the
            // folder under the same key.
            try
            {
                //Getting files in directory
                IEnumerable<string> enumFilesObj = Directory.EnumerateFiles(directoryPath, "*", SearchOption.TopDirectoryOnly);
                // Files are queued before descending, so a folder's own files enter the queue
                // before those of its subfolders.
                GetFiles(enumFilesObj);

                //Getting directories in current directory
                foreach (string directory in Directory.EnumerateDirectories(directoryPath, "*", SearchOption.TopDirectoryOnly))
                {
                    // Checked once per subfolder; a stop leaves the remaining subfolders
                    // unvisited.
                    if (NeedToStopEnumeration())
                    {
                        break;
                    }

                    // Recursion depth equals the depth of the folder tree below the source root.
                    GetFileStructure(directory);
                }

                //Directory is succeeded, unless its enumeration was stopped before the end
                if (!NeedToStopEnumeration())
                {
                    // Skipped when a stop was requested, because the folder may not have been
                    // fully walked.
                    _statisticsManager.IncreaseSucceedDirCount();

                    // Only folders present in the constructor snapshot have a failed row to
                    // delete.
                    if (_failedDirectoryList.Any(x => x.RelativePath == strRelativePath))
                    {
                        //Remove from failed directory in db
                        _fileDatabase.RemoveFile(strRelativePath);
                    }
                }
            }
            catch (Exception e)
            {
                // Folders already recorded as failed are not added again, which keeps duplicate
                // rows out of the database.
                if (!_failedDirectoryList.Any(x => x.RelativePath == strRelativePath))
                {
                    File objQueue = new File();

                    objQueue.RelativePath = strRelativePath;

                    objQueue.Status = Status.FAILED;
                    objQueue.FailureReason = FailureCategory.READ;
                    objQueue.Type = FileType.DIR;
                    // Tags the row with the current run so a later RETRY can find it.
                    objQueue.JobSeqNum = _task.TaskCurSeqNum;

                    // Unlike the retry path, a new row is added here because the folder has no
                    // database entry yet.
                    _fileDatabase.AddFile(objQueue);
                }

                //Directory is Failed
                _statisticsManager.IncreaseFailedDirCount();
                // Enumeration carries on with sibling folders after a failure.
                _logger.LogError(directoryPath + " - Failed to enumerate directory (GetFileStructure): " + e.Message);
            }
        }

        //---------------------------------------------
        //---------------------------------------------
        private void AddFileToQueue(File fileInfo)
        {
            // Any I/O error below, such as the file having been deleted since it was recorded,
            // moves the entry to the failed path in the catch.
            try
            {
                string filePath = Path.Combine(_task.SrcPath, fileInfo.RelativePath);
                // Reading Length throws when the file no longer exists, which lands in the catch.
                var sourceFileInfo = new FileInfo(filePath);

                fileInfo.Size = sourceFileInfo.Length;
                fileInfo.LastModifiedTime = sourceFileInfo.LastWriteTime.Ticks;

                fileInfo.Status = Status.PENDING;
                fileInfo.Type = FileType.FILE;
                fileInfo.JobSeqNum = _task.TaskCurSeqNum;

                // PushFile returns false while the queue is full; the loop waits on
                // CanQueueFileObj for up to the timeout and then retries, so enumeration is
                // throttled by the copy workers.
                while (!_fileQueue.PushFile(fileInfo))
                {
                    if (NeedToStopEnumeration())
                    {
                        // On stop the file stays unqueued and keeps the status stored in the
                        // database.
                        break;
                    }

                    _fileQueue.CanQueueFileObj(Constants.QUEUE_FILE_TIMEOUT);
                }
            }
            catch (Exception e)
            {
                // The entry already exists in the database, so only its status is updated here,
                // with no insert.
                fileInfo.Status = Status.FAILED;
                fileInfo.Type = FileType.FILE;
                fileInfo.FailureReason = FailureCategory.READ;

                List<File> fileObjList = new List<File>();
                fileObjList.Add(fileInfo);
                _fileDatabase.UpdateFileStatusTrans(fileObjList);

                // Counted as processed so that progress totals include failed files as well as
                // copied ones.
                Interlocked.Increment(ref _consoleHelper.TotalProcessedFiles);
                _statisticsManager.IncreaseFailedFileCount();
                _logger.LogError(fileInfo.RelativePath + " - Failed to get file information (AddFileToQueue): " + e.Message);
            }
        }

        //---------------------------------------------
        //---------------------------------------------
        private void GetFiles(IEnumerable<string> enumFilesObj)
        {
            // Nothing happens for a null sequence.
            if (enumFilesObj != null)
            {
                foreach (string file in enumFilesObj)
                {
                    try
                    {
                        // Checked before each file, so a stop takes effect within one file.
                        if (NeedToStopEnumeration())
                        {
                            break;
                        }
                        
                        var sourceFileInfo = new FileInfo(file);

                        bool checkFlag = true;
                        if (_task.NeedToCheckTimeStamp)
                        {
                            // Files outside the configured time window are skipped without any
                            // database record or statistic.
                            checkFlag = utility.CheckObjectTimeStamp(_task, sourceFileInfo.LastWriteTime);
                        }

                        if (checkFlag)
                        {
                            File filesObj = new File();

                            // Entries are keyed by their path relative to the source root, e.g. a
                            // file at SrcPath/a/b.txt becomes a/b.txt.
                            filesObj.RelativePath = Path.GetRelativePath(_task.SrcPath, file);
                            filesObj.Size = sourceFileInfo.Length;
                            filesObj.LastModifiedTime = sourceFileInfo.LastWriteTime.Ticks;

                            filesObj.Status = Status.PENDING;
                            filesObj.Type = FileType.FILE;
                            filesObj.JobSeqNum = _task.TaskCurSeqNum;

                            // Same back-off as in AddFileToQueue: retry after waiting for queue
                            // space until the push succeeds or a stop is requested.
                            while (!_fileQueue.PushFile(filesObj))
                            {
                                if (NeedToStopEnumeration())
                                {
                                    break;
                                }

                                _fileQueue.CanQueueFileObj(Constants.QUEUE_FILE_TIMEOUT);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // The failed file is new to the database, so it is first added and then
                        // given its failed status.
                        File filesObj = new File();

                        filesObj.RelativePath = Path.GetRelativePath(_task.SrcPath, file);
                        filesObj.Status = Status.FAILED;
                        filesObj.Type = FileType.FILE;
                        filesObj.FailureReason = FailureCategory.READ;

                        filesObj.JobSeqNum = _task.TaskCurSeqNum;

                        List<File> fileObjList = new List<File>();
                        fileObjList.Add(filesObj);
                        // Insert first so that the status update that follows has a row to change.
                        _fileDatabase.AddFiles(fileObjList, false);
                        _fileDatabase.UpdateFileStatusTrans(fileObjList);

                        // Counted as processed and failed so that progress and the final
                        // statistics include it.
                        Interlocked.Increment(ref _consoleHelper.TotalProcessedFiles);
                        _statisticsManager.IncreaseFailedFileCount();
                        _logger.LogError(filesObj.RelativePath + " - Failed to get file information (GetFiles): " + e.Message);
                    }
                }
            }
        }

        //---------------------------------------------
        //---------------------------------------------
        /// <summary>
        /// Method to stop enumeration
        /// </summary>
        /// <param name="NeedToStopEnumeration">The indicator if the enumeration needs to be stopped</param>
        public override void StopEnumeration(bool NeedToStopEnumeration = false)
        {
            //Needs to be called before stopping writer worker from main thread
            bNeedToStopEnumeration = NeedToStopEnumeration;
        }

        //---------------------------------------------
        //---------------------------------------------
        //Return if enumeration should stop
        private bool NeedToStopEnumeration()
        {
            // True when either the statistics manager asks for an application abort or
            // StopEnumeration set the flag.
            return _statisticsManager.NeedToAbortApplication() || bNeedToStopEnumeration;
        }

        //---------------------------------------------
        /// <summary>
        /// Method to get file stream from file source
        /// </summary>
        /// <param name="fileInfo">The file object</param>
        /// <param name="startOffset">The starting offset of file stream</param>
        /// <param name="end">The ending offset of file stream</param>
        /// <returns></returns>
        public override Stream GetFileStream(File fileInfo, long startOffset, long end)
        {
            // Stays null when the relative path is empty or the open fails; callers must check for
            // null.
            FileStream stream = null;

            // An empty relative path denotes the source root itself, which is not opened.
            if (!string.IsNullOrEmpty(fileInfo.RelativePath))
            {
                string filePath = Path.Combine(_task.SrcPath, fileInfo.RelativePath);

                try
                {
                    // Opened read-only with FileShare.Read so other readers can open the same file
                    // concurrently; the caller owns the returned stream and must dispose it.
                    stream = System.IO.File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                    // Positions the stream at startOffset so that a ranged read starts at the
                    // right byte.
                    stream.Seek(startOffset, SeekOrigin.Begin);
                }
                catch (Exception e)
                {
                    // On failure the error is logged and null is returned, never an exception.
                    stream = null;
                    _logger.LogError(fileInfo.RelativePath + " - Failed to open file for reading (GetFileStream): " + e.Message);
                }
            }

            return stream;
        }

        //---------------------------------------------
        /// <summary>
        /// This method is not supported for file system source reader
        /// </summary>
        /// <param name="fileInfo">The file object</param>
        /// <param name="startOffset">The starting offset of file stream</param>
        /// <param name="end">The ending offset of file stream</param>
        /// <param name="isStreamRequired">The indicator if S3 object stream is needed or not</param>
        /// <param name="isPropertiesRequired">The indicator if S3 object properties is needed or not</param>
        /// <returns></returns>
        /// <exception cref="NotSupportedException"></exception>
        public override SourceObject GetS3Object(File fileInfo, long startOffset, long end = 0, bool isStreamRequired = false, bool isPropertiesRequired = true)
        {
            // File-system sources have no S3 objects, so this call always throws.
            throw new NotSupportedException();
        }

        //---------------------------------------------
        /// <summary>
        /// This method is not supported for file system source reader
        /// </summary>
        /// <returns></returns>
        /// <exception cref="NotSupportedException"></exception>
        public override long GetLastObjectTime()
        {
            // There is no last-object time for a file-system source; the call always throws.
            throw new NotSupportedException();
        }

        //---------------------------------------------
        /// <summary>
        /// Method to return if the source is S3
        /// </summary>
        /// <returns></returns>
        public override bool IsS3Source()
        {
            // Reports the task's configured source type, not the concrete type of this reader.
            return _task.SrcSysType == SystemType.S3;
        }
    }
}
