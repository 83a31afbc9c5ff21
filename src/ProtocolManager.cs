/*
 * Writes a protocol report for one task by appending to a text file. CreateProtocol writes header
 * lines describing the task, then has FileDatabase list the files selected by the protocol type
 * and call WriteProtocolEntry for each one with the open writer. After that it writes totals taken
 * from the database. Every line starts with a one-letter type, a local timestamp with its UTC
 * offset, and a separator. A static reader-writer lock makes concurrent CreateProtocol calls
 * within the process take turns on the file.
 */
using System;
using System.Threading;
using System.IO;
using System.Reflection;

namespace pdrcmd
{
    public class ProtocolManager
    {
        /// <summary>
        /// Callback shape handed to FileDatabase, so it can pass each listed file back to this
        /// class together with the writer to use.
        /// </summary>
        public delegate void WriteProtocol(File fileInfo, System.IO.StreamWriter writer);
        private FileDatabase _fileDatabase;
        private ProtocolType _protocolType;
        private String _protocolFilePath = string.Empty;
        private TaskConfiguration _taskconfiguration;
        private Utility utility = new Utility();
        /// <summary>
        /// Set by WriteProtocolEntry when a directory entry is failed or pending, and read at the
        /// end of CreateProtocol to add a warning. Only the constructor clears it, so it stays set
        /// for later calls on the same instance.
        /// </summary>
        private bool bHasFailedDirectory;

        /// <summary>
        /// Static, so it is shared by all instances.
        /// </summary>
        static ReaderWriterLock locker = new ReaderWriterLock();

        public ProtocolManager(ProtocolType type, string filePath, FileDatabase fileDatabase, TaskConfiguration task)
        {
            _fileDatabase = fileDatabase;
            _protocolFilePath = filePath;
            _protocolType = type;
            _taskconfiguration = task;
            bHasFailedDirectory = false;
        }

        private void WriteProtocolEntry(File fileInfo, System.IO.StreamWriter writer)
        {
            string strProtocolEntry = string.Empty;
            string strtype = string.Empty;
            string strtypeMsg = string.Empty;

            // COMPLETED maps to an 'i' line. FAILED and every other status, such as pending, map
            // to an 'S' line whose message depends on whether the entry is a file or a directory.
            switch (fileInfo.Status)
            {
                case Status.COMPLETED:
                    strtype = "i";
                    strtypeMsg = "File has been uploaded.";
                    break;

                case Status.FAILED:
                    strtype = "S";
                    if (fileInfo.Type == FileType.FILE)
                    {
                        // UNKNOWN maps to an empty string, which drops the reason part from the
                        // message.
                        string failureReason = MapFailureCategoryToString(fileInfo.FailureReason);

                        if (!string.IsNullOrEmpty(failureReason))
                            strtypeMsg = "Failed to upload file. (Reason: " + failureReason + ")";
                        else strtypeMsg = "Failed to upload file.";
                    }
                    else
                    {
                        bHasFailedDirectory = true;
                        strtypeMsg = "Failed to read a directory.";
                    }
                    break;

                default:
                    // PENDING
                    strtype = "S";
                    if (fileInfo.Type == FileType.FILE)
                    {
                        strtypeMsg = "Failed to upload file. (Reason: Pending)";
                    }
                    else
                    {
                        bHasFailedDirectory = true;
                        strtypeMsg = "Failed to read a directory.";
                    }
                    break;
            }

            DateTimeOffset timeOfToday = DateTimeOffset.Now;
            // "s" gives the sortable local date and time and "zzz" appends the UTC offset,
            // producing yyyy-MM-ddTHH:mm:ss followed by +hh:mm.
            string time = string.Format("{0:s}", timeOfToday) + string.Format("{0:zzz}", timeOfToday);

            strProtocolEntry += strtype;
            strProtocolEntry += " ";
            strProtocolEntry += time;
            strProtocolEntry += " - ";
            strProtocolEntry += Path.Combine(Path.DirectorySeparatorChar.ToString(), fileInfo.RelativePath);
            strProtocolEntry += " - ";
            strProtocolEntry += strtypeMsg;
            writer.WriteLine(strProtocolEntry);
        }

        public void CreateProtocol()
        {
            dbStatistics dbStat;
            int pendingFilesCount = 0;

            try
            {
                // Bound to this instance, so bHasFailedDirectory is updated while the database
                // lists the entries.
                WriteProtocol functionPointer = new WriteProtocol(WriteProtocolEntry);

                // Waits with no practical timeout for exclusive access before opening the file.
                locker.AcquireWriterLock(int.MaxValue);

                // Append keeps earlier reports in the same file, and FileShare.ReadWrite lets
                // other handles read or write the file while this one is open.
                using (FileStream fileStream = new FileStream(_protocolFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                    using (StreamWriter protocolWriter = new StreamWriter(fileStream))
                    {
                        protocolWriter.WriteLine(PrepareCustomMessage("Acme Data Replicator '" + utility.MapOperationTypeToString(OperationType.PROTOCOL) + "' (version: " + Assembly.GetEntryAssembly().GetName().Version.ToString() + ") ", true, MsgType.LOG_INFO));
                        protocolWriter.WriteLine(PrepareCustomMessage("Source path: " + _taskconfiguration.SrcPath, true, MsgType.LOG_INFO));
                        protocolWriter.WriteLine(PrepareCustomMessage("Server address: " + _taskconfiguration.DestSrvUrl, true, MsgType.LOG_INFO));
                        protocolWriter.WriteLine(PrepareCustomMessage("Bucket name: " + _taskconfiguration.DestBucketName, true, MsgType.LOG_INFO));
                        protocolWriter.WriteLine(PrepareCustomMessage("Relative path: " + _taskconfiguration.DestPath, true, MsgType.LOG_INFO));
                        // Entries are written during this call, which places them between the
                        // header and the totals.
                        _fileDatabase.GetFileListByProtocolType(_protocolType, functionPointer, protocolWriter);

                        pendingFilesCount = _fileDatabase.GetPendingFileCount();
                        dbStat = _fileDatabase.GetStatistics();

                        // A null message yields only the type, time and asterisk prefix, which
                        // serves as a separator line before the totals.
                        protocolWriter.WriteLine(PrepareCustomMessage(null, true, MsgType.LOG_INFO));
                        protocolWriter.WriteLine(PrepareCustomMessage("Files successfully copied: " + dbStat.TotalSucceedFiles, true, MsgType.LOG_INFO));
                        protocolWriter.WriteLine(PrepareCustomMessage("File copy failures: " + dbStat.TotalFailedFiles, true, MsgType.LOG_INFO));
                        // The pending line appears only when some files are still pending.
                        if (pendingFilesCount != 0)
                        {
                            protocolWriter.WriteLine(PrepareCustomMessage("File copy pending: " + pendingFilesCount, true, MsgType.LOG_INFO));
                        }
                        // The byte total is shown both scaled and as a raw count.
                        protocolWriter.WriteLine(PrepareCustomMessage("Total data copied: " + utility.GetScaledBytesString((ulong)dbStat.TotalSucceedBytes, false) + " (" + dbStat.TotalSucceedBytes + " Byte)", true, MsgType.LOG_INFO));
                        
                        // Written last, without the asterisk and with the warning marker.
                        if (bHasFailedDirectory)
                            protocolWriter.WriteLine(PrepareCustomMessage("Source Path has not been read completely. There are failures during reading a directory.", false, MsgType.LOG_WARNING));
                    }
                }
            }
            catch (Exception e)
            {
                // Failures are reported on the console and not rethrown, so the caller continues.
                Console.WriteLine("Failed to create protocol file (CreateProtocol): " + e.Message);
            }
            finally
            {
                // Frees the writer lock taken above, whether or not writing succeeded.
                locker.ReleaseLock();
            }
        }

        /// <summary>
        /// Builds the prefix shared by header and summary lines: '!' for warnings, 'S' for errors
        /// and 'i' otherwise, then the timestamp, then " - * " or " - ". Example: an info line with
        /// msg "Bucket name: b" reads i, a space, the time, then " - * Bucket name: b".
        /// </summary>
        private string PrepareCustomMessage(string msg = null, bool bNeedAsterisk = true, MsgType type = MsgType.LOG_INFO)
        {
            string returnMsg = string.Empty;
            DateTimeOffset timeOfToday = DateTimeOffset.Now;
            string time = string.Format("{0:s}", timeOfToday) + string.Format("{0:zzz}", timeOfToday);
            string messageType;

            switch (type)
            {
                case MsgType.LOG_WARNING:
                    messageType = "!";
                    break;
                case MsgType.LOG_ERROR:
                    messageType = "S";
                    break;
                default:
                    messageType = "i";
                    break;
            }

            returnMsg += messageType;
            returnMsg += " ";
            returnMsg += time;

            if (bNeedAsterisk)
            {
                returnMsg += " - * ";
            }
            else
            {
                returnMsg += " - ";
            }

            // A null or empty msg leaves just the prefix.
            if (!string.IsNullOrEmpty(msg))
            {
                returnMsg += msg;
            }
            return returnMsg;
        }

        /// <summary>
        /// Categories not listed fall to "Other", so an added enum value still gets a reason.
        /// </summary>
        private string MapFailureCategoryToString(FailureCategory type)
        {
            string strType = string.Empty;

            switch (type)
            {
                case FailureCategory.UNKNOWN:
                    strType = string.Empty;
                    break;
                case FailureCategory.READ:
                    strType = "Read";
                    break;
                case FailureCategory.WRITE:
                    strType = "Write";
                    break;
                case FailureCategory.ILLEGALNAME:
                    strType = "Illegal Name";
                    break;
                default:
                    strType = "Other";
                    break;
            }

            return strType;
        }
    }
}
