/*
 * Holds a task's directory, file and byte totals, with each update under a lock on this instance.
 * File, failure and retry events are also mirrored into ConsoleHelper's shared totals. A separate
 * counter of consecutive file failures is reset by every success. NeedToAbortApplication compares
 * it with MaxErrors, and the S3 reader polls that check to stop enumerating. GetTaskStatistics
 * returns a copy taken under the lock.
 */
using System;
using System.Threading;

namespace pdrcmd
{
    public class StatisticsManager
    {
        private TaskStatistics _taskStatistics;
        private ConsoleHelper _consoleHelper;
        private GlobalSettings _settings;

        public StatisticsManager(ConsoleHelper consoleHelper, GlobalSettings settings)
        {
            _consoleHelper = consoleHelper;
            _settings = settings;
            _taskStatistics = new TaskStatistics();
        }

        public void IncreaseSucceedDirCount()
        {
            lock (this)
            {
                _taskStatistics.SucceedDirsCount++;
            }
        }

        public void IncreaseFailedDirCount()
        {
            lock (this)
            {
                _taskStatistics.FailedDirsCount++;
            }
        }

        public void IncreaseSucceedFileCount()
        {
            lock (this)
            {
                // A success ends the current run of failures, so only uninterrupted failures count
                // toward aborting.
                _taskStatistics.FailedFilesCounterInternal = 0;
                _taskStatistics.SucceedFilesCount++;
                Interlocked.Increment(ref _consoleHelper.TotalSucceedFiles);
            }
        }

        public void IncreaseFailedFileCount()
        {
            lock (this)
            {
                _taskStatistics.FailedFilesCounterInternal++;
                _taskStatistics.FailedFilesCount++;
                Interlocked.Increment(ref _consoleHelper.TotalFailedFiles);
            }
        }

        public void IncreaseRetriesCount()
        {
            lock (this)
            {
                Interlocked.Increment(ref _consoleHelper.TotalNoOfRetries);
            }
        }

        public void AddBytes(long bytes)
        {
            lock (this)
            {
                _taskStatistics.TotalBytes += bytes;
            }
        }

        public Boolean NeedToAbortApplication()
        {
            lock (this)
            {
                // Strictly greater: with MaxErrors 5 the abort starts at the sixth consecutive
                // failure.
                if (_taskStatistics.FailedFilesCounterInternal > _settings.MaxErrors)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        public TaskStatistics GetTaskStatistics()
        {
            lock (this)
            {
                // The copy is taken under the lock so the fields agree with each other; the
                // internal consecutive-failure counter is not copied.
                TaskStatistics taskStatistics = new TaskStatistics()
                {
                    SucceedDirsCount = _taskStatistics.SucceedDirsCount,
                    FailedDirsCount = _taskStatistics.FailedDirsCount,
                    SucceedFilesCount = _taskStatistics.SucceedFilesCount,
                    FailedFilesCount = _taskStatistics.FailedFilesCount,
                    TotalBytes = _taskStatistics.TotalBytes,
                };
                return taskStatistics;
            }
        }
    } //StatisticsManager
}
