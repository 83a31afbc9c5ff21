using System.Threading;

namespace pdrcmd
{
    /// <summary>
    /// Thread helper to scan.
    /// </summary>
    public class ThreadHelper
    {
        /// <summary>
        /// Global settings.
        /// </summary>
        private GlobalSettings _settings;

        /// <summary>
        /// The counter of the current work items queued(or 1) on the main thread pool.
        /// </summary>
        public int MainThreadWorkItems;

        /// <summary>
        /// The counter of the current work items queued(or 1) on the child thread pool.
        /// </summary>
        public int ChildThreadWorkItems;

        /// <summary>
        /// Current memory occupied,calculated by length of files queued.
        /// </summary>
        public long CurrentMemoryOccupied;

        /// <summary>
        /// Manual thread event to indicate if we can add new main thread work item:
        ///    main thread work items queued are at or below the minimum.
        /// </summary>
        public ManualResetEvent mainThreadManualThreadWorkItemsAddingEvent;

        /// <summary>
        /// Manual thread event to indicate if we can add new child thread work item:
        ///    child thread queued is under threshold AND
        ///    memory occupied is less than threshold.
        /// </summary>
        public ManualResetEvent childThreadManualThreadWorkItemsAddingEvent;

        /// <summary>
        /// Both events start signalled, so the first work items can be added without waiting.
        /// </summary>
        public ThreadHelper(GlobalSettings settings)
        {
            _settings = settings;
            MainThreadWorkItems = 0;
            ChildThreadWorkItems = 0;
            CurrentMemoryOccupied = 0;

            mainThreadManualThreadWorkItemsAddingEvent = new ManualResetEvent(true);
            childThreadManualThreadWorkItemsAddingEvent = new ManualResetEvent(true);
        }

        /// <summary>
        /// Try to add Child Thread Work Item.
        /// </summary>
        public bool AddChildThreadWorkItem(long size)
        {
            bool bRes = false;

            // The limit test and both updates run under one lock, so two callers cannot both take
            // the last slot; with max 4 and 3 queued, only one of two racing callers gets true.
            lock (this)
            {
                // The test includes the new size: with MaxMemoryBytes 100 and 80 occupied, a
                // 30-byte item is refused and a 20-byte one accepted. An item larger than
                // MaxMemoryBytes is never accepted.
                if (ChildThreadWorkItems < _settings.MaxChildThreadWorkItems
                    && (CurrentMemoryOccupied + size) <= _settings.MaxMemoryBytes)
                {
                    bRes = true;
                    Interlocked.Increment(ref ChildThreadWorkItems);
                    Interlocked.Add(ref CurrentMemoryOccupied, size);
                }
            }

            return bRes;
        }

        /// <summary>
        /// Delete Child Thread Work Item.
        /// </summary>
        public void RemoveChildThreadWorkItem(long size)
        {
            lock (this)
            {
                Interlocked.Decrement(ref ChildThreadWorkItems);
                // Size must equal the value passed to AddChildThreadWorkItem, or the memory total
                // drifts.
                Interlocked.Add(ref CurrentMemoryOccupied, size * -1);

                // Signals on the count alone; memory is not checked, so a woken waiter may still
                // be refused by AddChildThreadWorkItem.
                if (ChildThreadWorkItems < _settings.MaxChildThreadWorkItems)
                {
                    // Signal.
                    childThreadManualThreadWorkItemsAddingEvent.Set();
                }
            }
        }

        /// <summary>
        /// Try to add Main Thread Work Item.
        /// </summary>
        public bool AddMainThreadWorkItem()
        {
            bool bRes = false;
            lock (this)
            {
                if (MainThreadWorkItems < _settings.MaxMainThreadWorkItems)
                {
                    bRes = true;
                    Interlocked.Increment(ref MainThreadWorkItems);
                }
            }

            return bRes;
        }

        /// <summary>
        /// Delete Main Thread Work Item.
        /// </summary>
        public void RemoveMainThreadWorkItem()
        {
            lock (this)
            {
                Interlocked.Decrement(ref MainThreadWorkItems);
                // Signals only once the count drains to the minimum; with max 10 and min 5, a full
                // queue must finish five items before waiters are released.
                if (MainThreadWorkItems <= _settings.MinMainThreadWorkItems)
                {
                    // Signal.
                    mainThreadManualThreadWorkItemsAddingEvent.Set();
                }
            }
        }

        /// <summary>
        /// Return current MainThreadWorkItems variable.
        /// </summary>
        public int GetMainThreadWorkItemsCount()
        {
            // Read outside the lock, so the value may already be stale when used.
            return MainThreadWorkItems;
        }

        /// <summary>
        /// Return current ChildThreadWorkItems variable.
        /// </summary>
        public int GetChildThreadWorkItemsCount()
        {
            return ChildThreadWorkItems;
        }
    }
}
