/*
 * Shows live copy progress on one console line. Worker code adds to the four public counters, and
 * a background thread started by Initialize reads them atomically and rewrites the line about once
 * a second. Close stops that thread, waits for its final newline-terminated line and then prints
 * the supplied statistics. Initialize must run before Close, because Close joins the thread and
 * joining a thread that was never started throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace pdrcmd
{
    public class ConsoleHelper
    {
        /// <summary>
        /// ConsoleData reads these with Interlocked.Read, so writers on other threads are expected
        /// to update them through Interlocked as well.
        /// </summary>
        public long TotalProcessedFiles;
        public long TotalSucceedFiles;
        public long TotalFailedFiles;
        public long TotalNoOfRetries;
        private TaskConfiguration _taskConfig;
        private bool bNeedToFinalize;
        private Thread _consoleHelperPrintingThread;
        private DateTime lastConsoledTime;
        
        public ConsoleHelper(TaskConfiguration task)
        {
            _taskConfig = task;
            TotalProcessedFiles = 0;
            TotalSucceedFiles = 0;
            TotalFailedFiles = 0;
            TotalNoOfRetries = 0;
            bNeedToFinalize = false;
            lastConsoledTime = DateTime.Now;
            // The thread is only created here; Initialize starts it.
            _consoleHelperPrintingThread = new Thread(() => Update());
        }

        public void Initialize()
        {
            Console.WriteLine("Task " + _taskConfig.TaskID.ToString() + "");
            Console.Write("\rEnumerated: {0}   Copied: {1}   Failures: {2}   Retries: {3}", 0, 0, 0, 0);
            _consoleHelperPrintingThread.Start();
        }

        public void Update()
        {
            while (!bNeedToFinalize)
            {
                // Polls every 200 ms but prints only when more than 1000 ms have passed, so the
                // line refreshes about once a second.
                if ((DateTime.Now - lastConsoledTime).TotalMilliseconds > 1000)
                {
                    ConsoleData();
                    lastConsoledTime = DateTime.Now;
                }
                Thread.Sleep(200);
            }
            // Once Close sets the flag, one last line ending in a newline is printed so that later
            // output starts on a fresh line.
            ConsoleData(true);
        }

        private void ConsoleData(bool bLastRequest = false)
        {
            long totalProcCount = Interlocked.Read(ref TotalProcessedFiles);
            long totalSucCount = Interlocked.Read(ref TotalSucceedFiles);
            long totalFailCount = Interlocked.Read(ref TotalFailedFiles);
            long totalRetryCount = Interlocked.Read(ref TotalNoOfRetries);

            if (!bLastRequest)
            {
                Console.Write("\rEnumerated: {0}   Copied: {1}   Failures: {2}   Retries: {3}", totalProcCount, totalSucCount, totalFailCount, totalRetryCount);
            }
            else
            {
                Console.Write("\rEnumerated: {0}   Copied: {1}   Failures: {2}   Retries: {3}\n", totalProcCount, totalSucCount, totalFailCount, totalRetryCount);
            }
        }

        public void Close(List<string> jobStatisticsText, List<string> globalStatisticsText)
        {
            bNeedToFinalize = true;
            _consoleHelperPrintingThread.Join();
            foreach (var r in jobStatisticsText)
            {
                System.Console.WriteLine(r);
            }
            foreach (var r in globalStatisticsText)
            {
                System.Console.WriteLine(r);
            }
        }
    }
}
