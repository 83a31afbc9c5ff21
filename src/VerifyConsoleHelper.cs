using System;
using System.Threading;
using System.Collections.Generic;

namespace pdrcmd
{
    /// <summary>
    /// Console Helper for Verify task.
    /// </summary>
    public class VerifyConsoleHelper
    {
        private Utility _utility = new Utility();

        /// <summary>
        /// Total matched files
        /// </summary>
        public long TotalMatchedFiles;

        /// <summary>
        /// Total missing files from target.
        /// </summary>
        public long TotalMissingFiles;

        /// <summary>
        /// Total files have some errors(failures,differs) while verifying.
        /// </summary>
        public long TotalFailedFiles;

        /// <summary>
        /// Total files in target versus source but are not synchronized.
        /// </summary>
        public long TotalDifferFiles;

        /// <summary>
        /// Task Configuration.
        /// </summary>
        private TaskConfiguration _taskConfig;

        /// <summary>
        /// Finalize flag to stop helper thread.
        /// </summary>
        private Boolean bNeedToFinalize;

        /// <summary>
        /// Console helper thread.
        /// </summary>
        private Thread _consoleHelperPrintingThread;

        /// <summary>
        /// Used to store the last printed time.
        /// </summary>
        private DateTime lastConsoledTime;

        /// <summary>
        /// Initialization process.
        /// </summary>
        /// <param name="task">TaskConfiguration object.</param>
        public VerifyConsoleHelper(TaskConfiguration task)
        {
            _taskConfig = task;
            TotalMatchedFiles = 0;
            TotalMissingFiles = 0;
            TotalFailedFiles = 0;
            this.bNeedToFinalize = false;
            this.lastConsoledTime = DateTime.Now;
            // The thread is created here but started by Initialize and stopped by Close.
            this._consoleHelperPrintingThread = new Thread(() => { Update(); });
        }

        /// <summary>
        /// Consoling initialization.
        /// Need to invoke right after constructor is invoked.
        /// </summary>
        public void Initialize()
        {
            Console.WriteLine($"Task {this._taskConfig.TaskID}");
            // Draws the zero line before the thread starts. "\r" returns to the start of the line,
            // so each refresh overwrites it in place.
            Console.Write("\rMatches: {0}   Missing: {1}   Different: {2}   Failures: {3}", 0, 0, 0, 0);
            _consoleHelperPrintingThread.Start();
        }

        /// <summary>
        /// Used to update Consoling.
        /// </summary>
        public void Update()
        {
            // Polls every 200 ms but redraws at most about once per second, to limit console
            // output.
            while (!bNeedToFinalize)
            {
                if ((DateTime.Now - lastConsoledTime).TotalMilliseconds > 1000)
                {
                    // Console data on screen.
                    ConsoleData();
                    lastConsoledTime = System.DateTime.Now;
                }

                Thread.Sleep(200);
            }

            // The final redraw after Close ends with a newline, so later output starts on a fresh
            // line.
            ConsoleData(true);
        }

        /// <summary>
        /// Consoling the current counters.
        /// </summary>
        private void ConsoleData(bool bLastRequest = false)
        {
            // Interlocked.Read gives untorn 64-bit values, even on 32-bit platforms, while other
            // threads increment these counters.
            var totalMatchedCount = Interlocked.Read(ref TotalMatchedFiles);
            var totalMissingCount = Interlocked.Read(ref TotalMissingFiles);
            var totalDifferCount = Interlocked.Read(ref TotalDifferFiles);
            var totalFailedCount = Interlocked.Read(ref TotalFailedFiles);

            if (!bLastRequest)
            {
                Console.Write("\rMatches: {0}   Missing: {1}   Different: {2}   Failures: {3}",
                    totalMatchedCount, totalMissingCount, totalDifferCount, totalFailedCount);
            }
            else
            {
                Console.Write("\rMatches: {0}   Missing: {1}   Different: {2}   Failures: {3}\n",
                    totalMatchedCount, totalMissingCount, totalDifferCount, totalFailedCount);
            }
        }

        /// <summary>
        /// Close VerifyConsoleHelper
        /// </summary>
        public void Close()
        {
            // Must follow Initialize, since joining a thread that was never started throws. Join
            // returns only after the final line has been printed.
            bNeedToFinalize = true;
            this._consoleHelperPrintingThread.Join();
        }

        /// <summary>
        /// Print detailed verify statistics.
        /// </summary>
        public void ConsoleVerifyDetailStatistics(List<string> statisticsTextArray)
        {
            foreach(var statisticText in statisticsTextArray)
            {
                Console.WriteLine(statisticText);
            }
        }
    }
}
