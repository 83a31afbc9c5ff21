/*
 * Holds File objects in a bounded first-in-first-out queue shared by producer and consumer
 * threads. A producer calls CanQueueFileObj, which waits on queuedListEvent until the count is
 * below the upper threshold, and then calls PushFile. A consumer takes items with GetFileObj,
 * which sets that event once the count falls to the lower threshold. Dequeuing and counting are
 * done while locking the queue itself.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;

namespace pdrcmd
{
    public class FileQueue
    {
        private Queue<File> queuedFileList = new Queue<File>();
        public AutoResetEvent queuedListEvent;
        private ConsoleHelper _consoleHelper;
        private bool _bNeedConsoleTaskStatistics = true;
        /// <summary>
        /// With no console helper, statistics counting is turned off so PushFile never dereferences
        /// the null helper.
        /// </summary>
        public FileQueue(ConsoleHelper consoleHelper=null)
        {
            if (consoleHelper != null)
                this._consoleHelper = consoleHelper;
            else
                _bNeedConsoleTaskStatistics = false;
            queuedFileList = new Queue<File>();
            queuedListEvent = new AutoResetEvent(false);
        }

        public bool PushFile(File fileObj)
        {
            bool bRet = false;
            // A full queue refuses the item instead of blocking, so PushFile returns false and
            // nothing is added.
            if (queuedFileList.Count < Constants.QUEUE_FILE_LIST_UPPER_THRESOLD) //pause producer if over 100 entries in queued list
            {
                lock (queuedFileList)
                {
                    queuedFileList.Enqueue(fileObj);
                    if (_bNeedConsoleTaskStatistics)
                        Interlocked.Increment(ref _consoleHelper.TotalProcessedFiles);
                    bRet = true;
                }
            }
            return bRet;
        }
        public File GetFileObj()
        {
            File fileObj = null;
            lock (queuedFileList)
            {
                if (queuedFileList.Count > 0)
                {
                    fileObj = queuedFileList.Dequeue();
                }
                // This also fires when nothing was dequeued, so an empty queue still wakes a
                // waiting producer.
                if (queuedFileList.Count <= Constants.QUEUE_FILE_LIST_LOWER_THRESOLD)
                {
                    queuedListEvent.Set();
                }
            }
            return fileObj;

        }

        public int GetFileQueueCount()
        {
            int iCount = 0;
            lock (queuedFileList)
            {
                iCount = queuedFileList.Count;
            }
            return iCount;
        }
        public bool CanQueueFileObj(int timeout)
        {
            bool bRet = false;
            do
            {
                if (queuedFileList.Count < Constants.QUEUE_FILE_LIST_UPPER_THRESOLD)
                {
                    bRet = true;
                    break;
                }
            } while (queuedListEvent.WaitOne(timeout));
            return bRet;
        }


    }
}
