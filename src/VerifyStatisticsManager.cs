/*
 * Tallies the results of a verify job: each Increase method bumps one counter, plus a byte total
 * where one is given, in a private VerifyTaskStatistics, always while holding a lock on the
 * manager instance. GetVerifyStatistics copies every counter into a new object under the same
 * lock. GetVerifyStatisticsText turns such a snapshot into report lines with scaled byte sizes.
 * NeedToAbortApplication checks the failed-file count against the configured error limit so
 * callers can decide to stop the job.
 */
namespace pdrcmd
{
    public class VerifyStatisticsManager
    {
        /// <summary>
        /// The only mutable state here; it is read or written only inside lock(this), so no counter
        /// update is lost when several callers report at once.
        /// </summary>
        private VerifyTaskStatistics _verifyTaskStatistic;
        private VerifyConsoleHelper _consoleHelper;
        private GlobalSettings _settings;
        private readonly Utility _utility = new Utility();

        public VerifyStatisticsManager(VerifyConsoleHelper consoleHelper, GlobalSettings settings)
        {
            _consoleHelper = consoleHelper;
            _settings = settings;
            // Each manager gets its own statistics object, so counts from different managers never
            // mix.
            _verifyTaskStatistic = new VerifyTaskStatistics();
        }

        public void IncreaseSucceedDirCount()
        {
            lock (this)
            {
                _verifyTaskStatistic.SucceedDirCount = _verifyTaskStatistic.SucceedDirCount + 1;
            }
        }

        public void IncreaseFailedDirCount()
        {
            lock (this)
            {
                _verifyTaskStatistic.FailedDirCount = _verifyTaskStatistic.FailedDirCount + 1;
            }
        }

        public void IncreaseHashMatched(long bytes)
        {
            lock (this)
            {
                // Count and bytes change inside one lock, so a snapshot never sees a new count
                // without its bytes.
                _verifyTaskStatistic.HashMatchedCount = _verifyTaskStatistic.HashMatchedCount + 1;
                _verifyTaskStatistic.HashMatchedBytes = _verifyTaskStatistic.HashMatchedBytes + bytes;
            }
        }

        public void IncreaseHashNotMatched(long bytes)
        {
            lock (this)
            {
                _verifyTaskStatistic.HashNotMatchedCount = _verifyTaskStatistic.HashNotMatchedCount + 1;
                _verifyTaskStatistic.HashNotMatchedBytes = _verifyTaskStatistic.HashNotMatchedBytes + bytes;
            }
        }

        /// <summary>
        /// Failed files carry no byte total, and this is the only counter NeedToAbortApplication
        /// looks at.
        /// </summary>
        public void IncreaseFailedFile()
        {
            lock (this)
            {
                _verifyTaskStatistic.FailedFileCount = _verifyTaskStatistic.FailedFileCount + 1;
            }
        }

        public void IncreaseObjNotExist(long bytes)
        {
            lock (this)
            {
                _verifyTaskStatistic.ObjNotExistCount = _verifyTaskStatistic.ObjNotExistCount + 1;
                _verifyTaskStatistic.ObjNotExistBytes = _verifyTaskStatistic.ObjNotExistBytes + bytes;
            }
        }

        public VerifyTaskStatistics GetVerifyStatistics()
        {
            lock (this)
            {
                // Every field is copied into a new object under the lock, so the caller gets a
                // consistent snapshot that later increments do not alter.
                VerifyTaskStatistics result = new VerifyTaskStatistics {SucceedDirCount = _verifyTaskStatistic.SucceedDirCount, FailedDirCount = _verifyTaskStatistic.FailedDirCount, HashMatchedCount = _verifyTaskStatistic.HashMatchedCount, HashMatchedBytes = _verifyTaskStatistic.HashMatchedBytes, ObjNotExistCount = _verifyTaskStatistic.ObjNotExistCount, ObjNotExistBytes = _verifyTaskStatistic.ObjNotExistBytes,
                    HashNotMatchedCount = _verifyTaskStatistic.HashNotMatchedCount, HashNotMatchedBytes = _verifyTaskStatistic.HashNotMatchedBytes, FailedFileCount = _verifyTaskStatistic.FailedFileCount};

                return result;
            }
        }

        /// <summary>
        /// Takes no lock and reads only the statistics passed in, usually a snapshot from
        /// GetVerifyStatistics; the first two lines are a separator and a heading. Convert.ToUInt64
        /// throws OverflowException if a byte total is negative.
        /// </summary>
        public System.Collections.Generic.List<string> GetVerifyStatisticsText(VerifyTaskStatistics statistics)
        {
            System.Collections.Generic.List<string> statsText = new System.Collections.Generic.List<string>();
            statsText.Add("*");
            statsText.Add("Job statistics");
            statsText.Add("Objects successfully matched: " + statistics.HashMatchedCount.ToString() + " (" +
                          _utility.GetScaledBytesString(System.Convert.ToUInt64(statistics.HashMatchedBytes), false) +
                          ")");
            statsText.Add("Objects differ: " + statistics.HashNotMatchedCount.ToString() + " (" +
                          _utility.GetScaledBytesString(System.Convert.ToUInt64(statistics.HashNotMatchedBytes), false) +
                          ")");
            statsText.Add("Objects missing: " + statistics.ObjNotExistCount.ToString() + " (" +
                          _utility.GetScaledBytesString(System.Convert.ToUInt64(statistics.ObjNotExistBytes), false) +
                          ")");
            statsText.Add("Directory failures: " + statistics.FailedDirCount.ToString());
            statsText.Add("Object failures: " + statistics.FailedFileCount.ToString());
            return statsText;
        }

        public bool NeedToAbortApplication()
        {
            lock (this)
            {
                // Strict comparison: with MaxErrors 5 this is false at 5 failed files and true at
                // 6; failed directories, mismatches and missing objects never count toward it.
                return _verifyTaskStatistic.FailedFileCount > _settings.MaxErrors;
            }
        }
    }
}
