/*
 * Runs the command-line operations (show, remove, protocol, copy, retry, verify, replicate) for
 * tasks that move data from a file-system or S3 source to an S3 destination. Execute dispatches on
 * the operation type, and most branches first run license and duplicate-configuration checks.
 * GetFilteredTaskList then merges task rows from the task database with tasks from the
 * configuration file and narrows them by task id or alias. As a side effect, that step may insert
 * task rows or increment sequence numbers. Copy, retry and replicate wire a source reader, a file
 * queue and a destination writer for each task, wait for them, and write statistics and final
 * status back to the task database; Stop reaches the active reader or verifier through shared
 * fields and raises a global terminate flag that the run loops check after each task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.IO;
using Amazon.Runtime;
using Amazon.S3;
using System.Net;
using System.Text.RegularExpressions;

namespace pdrcmd
{
    /// <summary>
    /// Keeps the managers of the running task in fields rather than locals, so that Stop can reach
    /// whichever source reader or verification manager the current task created. Each copy, retry
    /// or replicate task replaces the reader, so after a loop the field refers to the last task's
    /// reader.
    /// </summary>
    public class FileSync
    {
        /// <summary>
        /// Shared helper that the show command uses to turn a task status into display text and a
        /// byte count into a scaled size string.
        /// </summary>
        Utility utility = new Utility();
        /// <summary>
        /// Private copy of the command-line parameters, filled in the constructor. Every later
        /// decision (operation, task id, alias, show-all, update-database switch, protocol
        /// settings) reads this copy, not the caller's object.
        /// </summary>
        ConsoleParameters _consoleArguments;
        /// <summary>
        /// Holds the loaded settings and the list of configured tasks. Its settings object is
        /// handed to every database, logger, reader and writer created below, so values written
        /// into it here (data-volume limit, current global volume) reach all of them.
        /// </summary>
        ConfigurationManager _configurationManager;
        /// <summary>
        /// Set per task by copy, retry and replicate to a file-system, S3 or notification reader.
        /// It stays null until the first task starts, which Stop checks before calling it.
        /// </summary>
        SourceReader _srcReaderManager;
        /// <summary>
        /// Set only by the verify command; Stop uses it instead of the source reader when the
        /// operation is VERIFY.
        /// </summary>
        VerificationManager _verificationManager;
        /// <summary>
        /// Set only by replicate, which stops its notification polling once the reader has
        /// finished.
        /// </summary>
        NotificationManager _notificationManager;
        /// <summary>
        /// One instance shared with every destination writer and verification manager. It carries
        /// the immediate-terminate flag raised by Stop and a cancel flag that the run loops read
        /// after each task, so a flag raised during one task also affects the tasks that would
        /// follow.
        /// </summary>
        GlobalPropertiesHelper _globalPropertiesHelper;

        /// <summary>
        /// Copies each console field into a private ConsoleParameters, then loads the configuration
        /// for the chosen operation and file. The data-volume limit is not kept in the copy; it
        /// goes straight into the loaded settings.
        /// </summary>
        public FileSync(ConsoleParameters parameters)
        {
            _globalPropertiesHelper = new GlobalPropertiesHelper();
            _consoleArguments = new ConsoleParameters();
            _consoleArguments.OperationType = parameters.OperationType;
            _consoleArguments.ConfigFilePath = parameters.ConfigFilePath;
            _consoleArguments.TaskID = parameters.TaskID;
            _consoleArguments.TaskName = parameters.TaskName;
            _consoleArguments.ProtocolType = parameters.ProtocolType;
            _consoleArguments.ProtocolFilePath = parameters.ProtocolFilePath;
            _consoleArguments.ShowAllTasks = parameters.ShowAllTasks;
            _consoleArguments.UpdateDatabase = parameters.UpdateDatabase;

            _configurationManager = new ConfigurationManager(_consoleArguments.OperationType, _consoleArguments.ConfigFilePath);
            // The command-line limit overrides whatever the configuration file set, and it can
            // only be written once the ConfigurationManager above has loaded the settings.
            _configurationManager.settings.MaxDataVolumeTByte = parameters.MaxDataVolumeTByte;
        }

        /// <summary>
        /// Each branch runs its checks in sequence and goes no further after the first one that
        /// returns false.
        /// </summary>
        public void Execute()
        {
            bool bRet;
            // A task id of 0 and an empty alias both mean "not given". Giving both is rejected
            // before any operation runs, so later code never has to reconcile an id with a
            // different alias.
            if (_consoleArguments.TaskID != 0 && !string.IsNullOrEmpty(_consoleArguments.TaskName))
            {
                Console.WriteLine("Provide either Task id or Alias.");
            }
            else if (_consoleArguments.OperationType == OperationType.SHOW)
            {
                // Show only needs the duplicate check. With ShowAllTasks that check also passes
                // when no task is configured, so tasks known only to the database can still be
                // listed.
                bRet = CheckForDuplicateTask();
                if (bRet)
                {
                    List<TaskConfiguration> taskList = GetFilteredTaskList();
                    if (taskList.Count > 0)
                        ExecuteShowCommand(taskList);
                    else
                    {
                        // With ShowAllTasks, an empty result means neither the database nor the
                        // configuration yielded anything to list. Without it, a named task that
                        // matched nothing has already been reported by the filtering step.
                        if (_consoleArguments.ShowAllTasks)
                        {
                            Console.WriteLine("No task configured or all tasks disabled in configuration file.");
                        }
                    }
                }
            }
            else if (_consoleArguments.OperationType == OperationType.REMOVE)
            {
                // Remove and protocol skip the license and duplicate checks; each validates its
                // own task selection.
                ExecuteRemoveCommand();
            }
            else if (_consoleArguments.OperationType == OperationType.PROTOCOL)
            {
                ExecuteProtocolCommand();
            }
            else if (_consoleArguments.OperationType == OperationType.COPY)
            {
                // Copy checks in a fixed order: remaining licensed volume, duplicate
                // configuration, then, only when no task is named, connectivity of every
                // configured task. A named task is checked later by PrepareFilteredTaskList, and
                // only if it has no database row yet.
                bRet = IsDataVolumeLicenseValid();
                if (bRet)
                {
                    bRet = CheckForDuplicateTask();
                    if (bRet)
                    {
                        if (_consoleArguments.TaskID == 0 && string.IsNullOrEmpty(_consoleArguments.TaskName))
                        {
                            bRet = TasksPreCheck(_configurationManager.taskList);
                        }
                        if (bRet)
                        {
                            // Thread-pool limits are raised before filtering and before any reader
                            // or writer thread starts, so the configured concurrency is available
                            // from the first task.
                            UpdateThreadSettings();
                            List<TaskConfiguration> taskList = GetFilteredTaskList();
                            if (taskList.Count > 0)
                                ExecuteCopyCommand(taskList);
                        }
                    }
                }
            }
            else if (_consoleArguments.OperationType == OperationType.RETRY)
            {
                // Retry follows the same sequence of checks as copy; it differs only in how it
                // records the final task status.
                bRet = IsDataVolumeLicenseValid();
                if (bRet)
                {
                    bRet = CheckForDuplicateTask();
                    if (bRet)
                    {
                        if (_consoleArguments.TaskID == 0 && string.IsNullOrEmpty(_consoleArguments.TaskName))
                        {
                            bRet = TasksPreCheck(_configurationManager.taskList);
                        }
                        if (bRet)
                        {
                            UpdateThreadSettings();
                            List<TaskConfiguration> taskList = GetFilteredTaskList();
                            if (taskList.Count > 0)
                                ExecuteRetryCommand(taskList);
                        }
                    }
                }
            }
            else if (_consoleArguments.OperationType == OperationType.VERIFY)
            {
                // Verify skips the license check and otherwise runs the same checks as copy.
                bRet = CheckForDuplicateTask();
                if (bRet)
                {
                    if (_consoleArguments.TaskID == 0 && string.IsNullOrEmpty(_consoleArguments.TaskName))
                    {
                        bRet = TasksPreCheck(_configurationManager.taskList);
                    }
                    if (bRet)
                    {
                        UpdateThreadSettings();
                        List<TaskConfiguration> taskList = GetFilteredTaskList();
                        if (taskList.Count > 0)
                            ExecuteVerifyCommand(taskList);
                    }
                }
            }
            else if (_consoleArguments.OperationType == OperationType.REPLICATE)
            {
                // Replicate runs the license and duplicate checks here. Its task-specification
                // requirement, thread settings and per-task checks live in
                // ExecuteReplicateCommand.
                bRet = IsDataVolumeLicenseValid();
                if (bRet)
                {
                    bRet = CheckForDuplicateTask();
                    if (bRet)
                    {
                        ExecuteReplicateCommand();
                    }
                }
            }
        }

        /// <summary>
        /// Check to see if we have used up the entire data volume on the license
        /// </summary>
        private bool IsDataVolumeLicenseValid()
        {
            // Returns true without touching the database when the limit check is switched off in
            // settings. Otherwise the succeeded bytes summed over all tasks are stored in the
            // shared settings and compared strictly: with a limit of 1000 bytes, 999 used passes,
            // but 1000 used reports the license as exhausted.
            bool bRet = true;
            if (_configurationManager.settings.NeedToCheckDataVolumeLimitation)
            {
                TaskDatabase taskDbManager = new TaskDatabase(_configurationManager.settings);
                _configurationManager.settings.CurrentGlobalDataVolumeBytes = taskDbManager.GetSucceedBytesFromAllTasks();

                if (_configurationManager.settings.MaxDataVolumeBytes > _configurationManager.settings.CurrentGlobalDataVolumeBytes)
                { bRet = true; }
                else
                {
                    bRet = false;
                    Console.WriteLine("Data volume license exhausted.");
                }
            }

            return bRet;
        }

        public void Stop()
        {
            // The branch follows the current operation type: verify owns a verification manager,
            // and every other operation owns a source reader. Either may still be null if no task
            // has started, in which case only the flag below is raised.
            if (_consoleArguments.OperationType == OperationType.VERIFY)
            {
                if (_verificationManager != null)
                {
                    _verificationManager.StopEnumeration(true);
                }
            }
            else
            {
                if (_srcReaderManager != null)
                { _srcReaderManager.StopEnumeration(true); }
            }

            // Copy, retry and verify check this flag after the current task's statistics are saved
            // and then skip the remaining tasks. Copy and retry also leave that task's status
            // unchanged.
            _globalPropertiesHelper.SetTerminateImmediately();
        }

        /// <summary>
        /// Raise the thread pool limits if they are below the configured total thread count
        /// </summary>
        private void UpdateThreadSettings()
        {
            int availWorkerThreads;
            int availIOThreads;
            int tempMinWorkerThreads;
            int tempMinIOThreads;

            // The current maximum and minimum pool sizes are read first, so limits are only ever
            // raised, never lowered. Only the worker counts drive each decision, and both the
            // worker and IO limits are then set to TotalThreads.
            ThreadPool.GetMaxThreads(out availWorkerThreads, out availIOThreads);
            ThreadPool.GetMinThreads(out tempMinWorkerThreads, out tempMinIOThreads);

            if (availWorkerThreads < _configurationManager.settings.TotalThreads)
            {
                // The maximum is raised before the minimum because ThreadPool.SetMinThreads
                // refuses a minimum above the current maximum. Example: TotalThreads 200 with a
                // default maximum far above 200 leaves the maximum alone and only lifts the
                // minimum to 200, so the pool can create up to 200 threads on demand without its
                // gradual injection delay.
                ThreadPool.SetMaxThreads(_configurationManager.settings.TotalThreads, _configurationManager.settings.TotalThreads);
            }

            if (tempMinWorkerThreads < _configurationManager.settings.TotalThreads)
            {
                ThreadPool.SetMinThreads(_configurationManager.settings.TotalThreads, _configurationManager.settings.TotalThreads);
            }
        }


        #region CHECK_FUNCTIONS
        /// <summary>
        /// Check for duplicate task source and destination path and the alias settings
        /// </summary>
        private bool CheckForDuplicateTask()
        {
            bool bRet = true;
            // Only configured tasks are compared; database rows play no part in this check.
            if (_configurationManager.taskList.Count > 0)
            {
                //Check for duplicate path source and path,name entries
                var anyDupes = _configurationManager.taskList.GroupBy(a => new
                {
                    SrcBucketName = a.SrcBucketName,
                    SrcSrvUrl = a.SrcSrvUrl,
                    SrcPath = a.SrcPath,
                    DestPath = Path.Combine(a.DestSrvUrl, a.DestBucketName, a.DestPath).Replace('\\', '/')
                }).Where(a => a.Count() > 1);

                // A group with more than one member means two configured tasks share source
                // bucket, source server, source path and combined destination. The destination is
                // joined with Path.Combine and backslashes are turned into slashes, so the key has
                // the same form on any OS: server U, bucket b and path p give U/b/p.
                if (anyDupes.Any())
                {
                    bRet = false;
                    Console.WriteLine("Configuration has duplicate tasks.");
                }
                else
                {
                    // Aliases are checked only when paths are unique. Tasks without an alias fall
                    // into one empty-alias group that is skipped, so any number of unnamed tasks
                    // is allowed. The grouping uses exact string equality, so aliases that differ
                    // only in letter case are not counted together here.
                    var anyTasks = _configurationManager.taskList.GroupBy(a => new
                    {
                        TaskName = a.TaskName
                    });
                    foreach (var group in anyTasks)
                    {
                        if (!string.IsNullOrEmpty(group.Key.TaskName))
                        {
                            if (group.ToList().Count > 1)
                            {
                                bRet = false;
                                Console.WriteLine("Configuration has duplicate tasks.");
                                break;
                            }
                        }
                    }
                }
            }
            else
            {
                // An empty configured list is accepted only for ShowAllTasks, which can still list
                // tasks stored in the database.
                if (_consoleArguments.ShowAllTasks)
                {
                    bRet = true;
                }
                else
                {
                    bRet = false;
                    Console.WriteLine("No task configured or all tasks disabled in configuration file.");
                }
            }
            return bRet;
        }


        /// <summary>
        /// Prepare the complete task list from database and config and then return only the required list
        /// </summary>
        private List<TaskConfiguration> GetFilteredTaskList()
        {
            // Returns an empty list when neither the database nor the configuration holds a task.
            // Filtering is not a pure query: it may insert task rows and increment sequence
            // numbers, so it runs once per command, after the checks in Execute.
            List<TaskConfiguration> taskList = new List<TaskConfiguration>();
            List<TaskConfiguration> completeTaskList = PrepareAllTaskList();
            if (completeTaskList.Count > 0)
            {
                taskList = PrepareFilteredTaskList(completeTaskList);
            }
            return taskList;
        }

        /// <summary>
        /// Prepare all task list from database and config by reconciling both
        /// </summary>
        /// <returns>List<TaskConfiguration></returns>
        private List<TaskConfiguration> PrepareAllTaskList()
        {

            List<TaskConfiguration> completeTaskList = new List<TaskConfiguration>();

            //first get list of task from database
            TaskDatabase taskDbManager = new TaskDatabase(_configurationManager.settings);
            // Each database row becomes a TaskConfiguration rebuilt from its stored full paths. At
            // this point it has id, status, sequence number and endpoints, but no credentials or
            // options.
            List<Task> dbTasks = taskDbManager.GetAllTasks();
            foreach (Task dbTask in dbTasks)
            {
                TaskConfiguration taskConfig = GetTaskConfigFromDBTask(dbTask);
                taskConfig.HasDatabaseEntry = true;

                completeTaskList.Add(taskConfig);
            }
            //Combine both list from config and database
            foreach (TaskConfiguration task in _configurationManager.taskList)
            {
                // A configured task belongs to a database row when all six endpoint fields match
                // exactly as strings, so configured values must equal what GetTaskConfigFromDBTask
                // reconstructs from the stored paths. Matching rows keep their database id,
                // previous status and sequence number, and take the other listed settings,
                // including credentials and alias, from the configuration. If several rows match,
                // each one is updated.
                if (completeTaskList.Any(x => x.SrcSrvUrl == task.SrcSrvUrl &&
                                            x.SrcBucketName == task.SrcBucketName &&
                                            x.SrcPath == task.SrcPath &&
                                            x.DestSrvUrl == task.DestSrvUrl &&
                                            x.DestBucketName == task.DestBucketName &&
                                            x.DestPath == task.DestPath))
                {
                    completeTaskList.Where(x => x.SrcSrvUrl == task.SrcSrvUrl &&
                                            x.SrcBucketName == task.SrcBucketName &&
                                            x.SrcPath == task.SrcPath &&
                                            x.DestSrvUrl == task.DestSrvUrl &&
                                            x.DestBucketName == task.DestBucketName &&
                                            x.DestPath == task.DestPath).ToList().ForEach(_obj =>
                                            {
                                                _obj.TaskName = task.TaskName;
                                                _obj.HasConfigEntry = true;
                                                _obj.DestAccessKey = task.DestAccessKey;
                                                _obj.DestFullPath = task.DestFullPath;
                                                _obj.DestMaxErrorRetry = task.DestMaxErrorRetry;
                                                _obj.DestReadWriteTimeout = task.DestReadWriteTimeout;
                                                _obj.DestSecretKey = task.DestSecretKey;
                                                _obj.DestSignatureVersion = task.DestSignatureVersion;
                                                _obj.DestSysType = task.DestSysType;
                                                _obj.DestTimeout = task.DestTimeout;
                                                _obj.MultiPartBlockSize = task.MultiPartBlockSize;
                                                _obj.DestForcePathStyle = task.DestForcePathStyle;
                                                _obj.SrcSysType = task.SrcSysType;
                                                _obj.SrcAccessKey = task.SrcAccessKey;
                                                _obj.SrcBucketName = task.SrcBucketName;
                                                _obj.SrcFullPath = task.SrcFullPath;
                                                _obj.SrcMaxErrorRetry = task.SrcMaxErrorRetry;
                                                _obj.SrcPath = task.SrcPath;
                                                _obj.SrcReadWriteTimeout = task.SrcReadWriteTimeout;
                                                _obj.SrcSecretKey = task.SrcSecretKey;
                                                _obj.SrcSignatureVersion = task.SrcSignatureVersion;
                                                _obj.SrcSrvUrl = task.SrcSrvUrl;
                                                _obj.SrcTimeout = task.SrcTimeout;
                                                _obj.SrcForcePathStyle = task.SrcForcePathStyle;
                                                _obj.MetadataRequired = task.MetadataRequired;
                                                _obj.ACLRequired = task.ACLRequired;
                                                _obj.TagsRequired = task.TagsRequired;
                                                _obj.ObjectLockRequired = task.ObjectLockRequired;
                                                _obj.MaxTimeStamp = task.MaxTimeStamp;
                                                _obj.MinTimeStamp = task.MinTimeStamp;
                                                _obj.NeedToCheckTimeStamp = task.NeedToCheckTimeStamp;
                                                _obj.NotificationDeviceType = task.NotificationDeviceType;
                                                _obj.NotificationServerURL = task.NotificationServerURL;
                                                _obj.NotificationTopic = task.NotificationTopic;
                                                _obj.NeedToCheckNotificationUpdate = task.NeedToCheckNotificationUpdate;
                                                _obj.TaskSucceedBytes = task.TaskSucceedBytes;
                                            });
                }
                else
                {
                    // A configured task with no matching row is added as a configuration-only
                    // entry; PrepareFilteredTaskList later inserts its row after a connectivity
                    // check.
                    task.HasConfigEntry = true;
                    task.HasDatabaseEntry = false;

                    completeTaskList.Add(task);
                }
            }

            return completeTaskList;
        }

        /// <summary>
        /// Filter task list based on execution type. For show execution, return all the task from db and filtered tasks from config
        /// Filtered task are based on 
        /// 1. Task Alias : if there is any matching task present for the alias and no task id, filter the tasks with matching alias
        /// 2. Task ID : if there is no alias or return only the matching task id.
        /// </summary>
        private List<TaskConfiguration> PrepareFilteredTaskList(List<TaskConfiguration> completeTaskList)
        {
            List<TaskConfiguration> filteredTaskList = new List<TaskConfiguration>();
            try
            {

                // A task was selected by id or alias. The alias test runs after the id test and
                // replaces its result, and alias matching ignores letter case by lower-casing both
                // sides.
                if (_consoleArguments.TaskID != 0 || !string.IsNullOrEmpty(_consoleArguments.TaskName))
                {
                    if (_consoleArguments.TaskID != 0)
                    {
                        filteredTaskList = completeTaskList.Where(x => x.TaskID == _consoleArguments.TaskID).ToList();
                    }

                    if (!string.IsNullOrEmpty(_consoleArguments.TaskName))
                    {
                        filteredTaskList = completeTaskList.Where(x => string.Compare(x.TaskName.ToLower(), _consoleArguments.TaskName.ToLower()) == 0).ToList();
                    }

                    if (filteredTaskList.Count == 0)
                    {
                        //There is no matching task information for alias or id
                        Console.WriteLine("No appropriate task information found.");
                    }
                    else if ((_consoleArguments.OperationType == OperationType.SHOW && !_consoleArguments.ShowAllTasks) //Show all tasks is not applicable
                        || _consoleArguments.OperationType == OperationType.COPY
                        || _consoleArguments.OperationType == OperationType.RETRY
                        || _consoleArguments.OperationType == OperationType.VERIFY
                        || _consoleArguments.OperationType == OperationType.REPLICATE)
                    {
                        // For show without ShowAllTasks and for every running operation, only the
                        // first match is used. A match known only to the database is dropped,
                        // because credentials and options come only from the configuration. Show
                        // with ShowAllTasks, and protocol, skip this block and receive the matches
                        // as they are.
                        if (!filteredTaskList[0].HasConfigEntry)
                        {
                            //Task id does not have any configuration. If database entry is created remove the entries.
                            filteredTaskList.Clear();
                            Console.WriteLine("No appropriate task information found.");
                        }
                        else
                        {
                            //Matching task configuration found. Now check the database entry
                            if (filteredTaskList[0].TaskID == 0)
                            {
                                //first time entry
                                if (TaskPreCheck(filteredTaskList[0]))
                                {
                                    // The new row starts PENDING with sequence number 0 and stores
                                    // the full source and destination strings built by
                                    // GetFullSourcePath and GetFullDestinationPath. The id, status
                                    // and sequence number returned by AddTask are copied back so
                                    // that later steps address this row.
                                    TaskDatabase taskDbManager = new TaskDatabase(_configurationManager.settings);
                                    Task dbTask = new Task();
                                    dbTask.SrcPath = GetFullSourcePath(filteredTaskList[0]);
                                    dbTask.DestPath = GetFullDestinationPath(filteredTaskList[0]);
                                    dbTask.Status = TaskStatus.PENDING;
                                    dbTask.SeqNum = 0;
                                    dbTask = taskDbManager.AddTask(dbTask);

                                    filteredTaskList[0].TaskID = dbTask.TaskID;
                                    filteredTaskList[0].TaskPrevStatus = dbTask.Status;
                                    filteredTaskList[0].TaskCurSeqNum = dbTask.SeqNum;
                                }
                                else
                                {
                                    // A failed connectivity check has already printed its reason;
                                    // clearing the list makes the caller do nothing further.
                                    filteredTaskList.Clear();
                                }
                            }
                            else
                            {
                                //update seq number
                                TaskDatabase taskDbManager = new TaskDatabase(_configurationManager.settings);
                                // The sequence number is bumped in memory and persisted, for
                                // example from 4 to 5. Unlike the unnamed branch below, this
                                // happens for every operation that reaches here, show and verify
                                // included.
                                filteredTaskList[0].TaskCurSeqNum += 1;
                                Task dbTask = new Task();
                                dbTask.SeqNum = filteredTaskList[0].TaskCurSeqNum;
                                dbTask.TaskID = filteredTaskList[0].TaskID;
                                taskDbManager.UpdateTaskSeqNum(dbTask);
                            }
                        }
                    }
                }
                else
                {
                    //No task ID or alias
                    //Filter config and db task lists
                    TaskDatabase taskDbManager = new TaskDatabase(_configurationManager.settings);
                    // No task is named, so the merged list is walked in order: database-backed
                    // entries first, then configuration-only tasks appended by PrepareAllTaskList.
                    foreach (TaskConfiguration task in completeTaskList)
                    {
                        if (task.HasConfigEntry && task.HasDatabaseEntry)
                        {
                            // The mode checked here is held by the configuration manager, which
                            // received the console operation type in the constructor.
                            if (_configurationManager.OperationMode == OperationType.COPY
                                || _configurationManager.OperationMode == OperationType.RETRY)
                            {
                                //update the seq number for copy and retry execution. No need to update sequence number for show or verify execution.
                                task.TaskCurSeqNum += 1;
                                Task dbTask = new Task();
                                dbTask.SeqNum = task.TaskCurSeqNum;
                                dbTask.TaskID = task.TaskID;
                                taskDbManager.UpdateTaskSeqNum(dbTask);
                            }

                            filteredTaskList.Add(task);
                        }
                        else if (task.HasConfigEntry && !task.HasDatabaseEntry)
                        {
                            //task configuration but no database entry
                            if (TaskPreCheck(task))
                            {
                                // Configuration-only tasks get their row inserted here, the same
                                // way as a first-time named task, and are included with the id the
                                // database assigned.
                                Task dbTask = new Task();
                                dbTask.SrcPath = GetFullSourcePath(task);
                                dbTask.DestPath = GetFullDestinationPath(task);
                                dbTask.Status = TaskStatus.PENDING;
                                dbTask.SeqNum = 0;
                                dbTask = taskDbManager.AddTask(dbTask);

                                task.TaskID = dbTask.TaskID;
                                task.TaskPrevStatus = dbTask.Status;
                                task.TaskCurSeqNum = dbTask.SeqNum;
                                filteredTaskList.Add(task);
                            }
                            else
                            {
                                //abort execution
                                filteredTaskList.Clear();
                                // One unreachable task cancels the whole command: tasks already
                                // added are dropped from the list, but rows inserted for them
                                // earlier in this loop stay in the database.
                                break;
                            }
                        }
                        else
                        {
                            // Tasks present only in the database are listed only by show with
                            // ShowAllTasks; every other operation ignores them silently.
                            if (!task.HasConfigEntry && task.HasDatabaseEntry && _configurationManager.OperationMode == OperationType.SHOW
                                && _consoleArguments.ShowAllTasks)
                            {
                                filteredTaskList.Add(task);
                            }
                        }
                    }
                }
                return filteredTaskList;
            }
            catch (Exception ex)
            {
                // Any exception, for example from a database call, is printed and turns into an
                // empty list, so the caller runs nothing. Database changes made before the failure
                // are not undone.
                Console.WriteLine(ex.Message);
                filteredTaskList.Clear();
                return filteredTaskList;
            }
        }

        #endregion

        #region COMMAND_EXECUTION
        private void ExecuteShowCommand(List<TaskConfiguration> taskList)
        {

            // For each task, a logger and that task's file database are opened by task id, and the
            // cumulative counters are read from the file database.
            foreach (TaskConfiguration task in taskList)
            {
                Logger logger = new Logger(_configurationManager.settings, task.TaskID);
                FileDatabase fileDbManager = new FileDatabase(_configurationManager.settings, task.TaskID, logger);
                dbStatistics dbStatistics = fileDbManager.GetStatistics();

                //Show StatisticsManager
                Console.WriteLine("");
                Console.WriteLine("Task: {0}", task.TaskID);
                if (!string.IsNullOrEmpty(task.TaskName))
                {
                    Console.WriteLine("Config alias: {0}", task.TaskName);
                }

                Console.WriteLine("Status: {0}", utility.MapTaskStatusToDetailText(task.TaskPrevStatus));
                // File-system sources have only a path; S3 sources print server, bucket and folder
                // separately.
                if (task.SrcSysType == SystemType.FILE_SYSTEM)
                {
                    Console.WriteLine("Source path: {0}", task.SrcPath);
                }
                else
                {
                    Console.WriteLine("Source server address: {0}", task.SrcSrvUrl);
                    Console.WriteLine("Source bucket: {0}", task.SrcBucketName);
                    Console.WriteLine("Source folder: {0}", task.SrcPath);
                }
                Console.WriteLine("Target server address: {0}", task.DestSrvUrl);
                Console.WriteLine("Target bucket: {0}", task.DestBucketName);
                Console.WriteLine("Target folder: {0}", task.DestPath);

                Console.WriteLine("Files successfully copied: {0}", dbStatistics.TotalSucceedFiles);
                Console.WriteLine("File copy failures: {0}", dbStatistics.TotalFailedFiles);
                // The byte total is printed twice, scaled for reading and raw; the value is cast
                // to ulong for the formatting helper.
                Console.WriteLine("Total data copied: {0} ({1} Byte)", utility.GetScaledBytesString((ulong)dbStatistics.TotalSucceedBytes, false), dbStatistics.TotalSucceedBytes);
            }
        }

        private void ExecuteCopyCommand(List<TaskConfiguration> taskList)
        {
            // Tasks run one after another, each with fresh console, logger, statistics, file
            // database and queue objects. Only the reader field and the global flags outlive a
            // task.
            foreach (TaskConfiguration task in taskList)
            {
                //Start Execution
                Stopwatch jobTime = new Stopwatch();
                // The stopwatch starts before any setup, so the reported duration includes console
                // setup and the multipart cleanup, not just copying.
                jobTime.Start();

                ConsoleHelper consoleManager = new ConsoleHelper(task);
                consoleManager.Initialize();

                Logger logger = new Logger(_configurationManager.settings, task.TaskID);
                logger.LogJobInfo(task, _configurationManager.OperationMode);

                // Unfinished multipart uploads under the destination path are aborted before new
                // writes start, so parts left by an interrupted earlier run do not stay in the
                // bucket.
                AbortPendingMultiPartUpload(task, logger);

                StatisticsManager statisticsManager = new StatisticsManager(consoleManager, _configurationManager.settings);
                FileDatabase fileDbManager = new FileDatabase(_configurationManager.settings, task.TaskID, logger);
                FileQueue fileQueue = new FileQueue(consoleManager);

                // The reader is given the queue and the file database, and the writer below takes
                // the same queue and database. Both receive the same statistics manager, so counts
                // from both sides end up in one object.
                if (task.SrcSysType == SystemType.FILE_SYSTEM)
                {
                    _srcReaderManager = new FileSystemSourceReader(_configurationManager.OperationMode, task, fileQueue, fileDbManager, statisticsManager, consoleManager, logger);
                    _srcReaderManager.StartEnumeration();
                }
                else
                {
                    _srcReaderManager = new S3SourceReader(_configurationManager.settings, _configurationManager.OperationMode, task, fileQueue, fileDbManager, statisticsManager, consoleManager, logger);
                    _srcReaderManager.StartEnumeration();
                }

                DestinationWriterManager destWriter = new DestinationWriterManager(_configurationManager.settings, task, _srcReaderManager, fileQueue, fileDbManager, statisticsManager, logger, _globalPropertiesHelper);
                destWriter.StartThread();

                // The writer is shut down only after the reader's Wait returns, so it is not
                // stopped while the reader may still be adding files to the queue.
                _srcReaderManager.Wait();
                destWriter.Shutdown();

                // Both flags are only logged here. The loop acts on them after the statistics and
                // byte total are saved, so even a cancelled task records what it copied.
                if (_globalPropertiesHelper.NeedToTerminateImmediately())
                {
                    logger.LogWarning("Task has been cancelled.");
                }

                if (_globalPropertiesHelper.DoesCancelTriggered())
                {
                    logger.LogWarning("Task has been cancelled after too many failures.");
                }
                // Two statistics views follow: the manager's counters for this run only, and the
                // file database's totals across all runs of the task. Both are logged and shown
                // when the console closes.
                TaskStatistics taskStatistics = statisticsManager.GetTaskStatistics();

                jobTime.Stop();

                logger.LogStatistics(taskStatistics, jobTime.Elapsed.TotalSeconds);

                dbStatistics dbStatistics = fileDbManager.GetStatistics();

                logger.LogGlobalStatistics(dbStatistics);

                List<string> taskConsoleStatistics = logger.GetJobStatisticsText(taskStatistics, jobTime.Elapsed.TotalSeconds);
                List<string> globalConsoleStatistics = logger.GetGlobalStatisticsText(dbStatistics);


                consoleManager.Close(taskConsoleStatistics, globalConsoleStatistics);

                // The file database's cumulative succeeded bytes are written to the task row
                // before any flag is checked, so a stopped run still updates the stored total.
                TaskDatabase taskDbManager = new TaskDatabase(_configurationManager.settings);

                Task dbTask = new Task();
                dbTask.TaskID = task.TaskID;
                dbTask.TotalSucceedBytes = dbStatistics.TotalSucceedBytes;
                taskDbManager.UpdateTotalSucceedBytes(dbTask);

                // An immediate stop leaves the remaining tasks unstarted and this task's status
                // unchanged. The cancel-after-failures flag returns from the method with the same
                // effect.
                if (_globalPropertiesHelper.NeedToTerminateImmediately())
                {
                    break;
                }

                if (_globalPropertiesHelper.DoesCancelTriggered())
                {
                    return;
                }

                // A run with no failed directories or files marks the task COMPLETED. Any failure
                // marks it FAILED, however many items succeeded.
                if (taskStatistics.FailedDirsCount == 0 && taskStatistics.FailedFilesCount == 0)
                {
                    //Update the status
                    dbTask = new Task();
                    dbTask.TaskID = task.TaskID;
                    dbTask.Status = TaskStatus.COMPLETED;
                    taskDbManager.UpdateTaskStatus(dbTask);


                    // For S3 sources, the reader's latest object time is stored only when it is
                    // positive and only after a fully successful run, so a failed run never moves
                    // this mark forward. GetTaskConfigFromDBTask reads it back into the task on
                    // the next run.
                    if (task.SrcSysType == SystemType.S3)
                    {
                        long timeStamp = _srcReaderManager.GetLastObjectTime();
                        if (timeStamp > 0)
                        {
                            dbTask = new Task();
                            dbTask.TaskID = task.TaskID;
                            dbTask.LastObjectTime = timeStamp;
                            taskDbManager.UpdateLastObjectTime(dbTask);
                        }
                    }
                }
                else if (taskStatistics.FailedDirsCount > 0 || taskStatistics.FailedFilesCount > 0)
                {
                    //Update the status
                    dbTask = new Task();
                    dbTask.TaskID = task.TaskID;
                    dbTask.Status = TaskStatus.FAILED;
                    taskDbManager.UpdateTaskStatus(dbTask);
                }
            }
        }

        private void ExecuteRetryCommand(List<TaskConfiguration> taskList)
        {
            // Runs the same pipeline and bookkeeping as copy; only the closing status update
            // differs, and retry never stores a last object time.
            foreach (TaskConfiguration task in taskList)
            {
                //Start execution
                Stopwatch stopWatch = new Stopwatch();
                stopWatch.Start();

                ConsoleHelper consoleManager = new ConsoleHelper(task);
                consoleManager.Initialize();

                Logger logger = new Logger(_configurationManager.settings, task.TaskID);
                logger.LogJobInfo(task, _configurationManager.OperationMode);

                AbortPendingMultiPartUpload(task, logger);

                StatisticsManager statisticsManager = new StatisticsManager(consoleManager, _configurationManager.settings);
                FileDatabase fileDbManager = new FileDatabase(_configurationManager.settings, task.TaskID, logger);
                FileQueue fileQueue = new FileQueue(consoleManager);

                if (task.SrcSysType == SystemType.FILE_SYSTEM)
                {
                    _srcReaderManager = new FileSystemSourceReader(_configurationManager.OperationMode, task, fileQueue, fileDbManager, statisticsManager, consoleManager, logger);
                    _srcReaderManager.StartEnumeration();
                }
                else
                {
                    _srcReaderManager = new S3SourceReader(_configurationManager.settings, _configurationManager.OperationMode, task, fileQueue, fileDbManager, statisticsManager, consoleManager, logger);
                    _srcReaderManager.StartEnumeration();
                }

                DestinationWriterManager destWriter = new DestinationWriterManager(_configurationManager.settings, task, _srcReaderManager, fileQueue, fileDbManager, statisticsManager, logger, _globalPropertiesHelper);
                destWriter.StartThread();

                _srcReaderManager.Wait();
                destWriter.Shutdown();

                if (_globalPropertiesHelper.NeedToTerminateImmediately())
                {
                    logger.LogWarning("Task has been cancelled.");
                }

                if (_globalPropertiesHelper.DoesCancelTriggered())
                {
                    logger.LogWarning("Task has been cancelled after too many failures.");
                }

                TaskStatistics taskStatistics = statisticsManager.GetTaskStatistics();

                stopWatch.Stop();
                logger.LogStatistics(taskStatistics, stopWatch.Elapsed.TotalSeconds);

                dbStatistics dbStatistics = fileDbManager.GetStatistics();

                logger.LogGlobalStatistics(dbStatistics);

                List<string> taskConsoleStatistics = logger.GetJobStatisticsText(taskStatistics, stopWatch.Elapsed.TotalSeconds);
                List<string> globalConsoleStatistics = logger.GetGlobalStatisticsText(dbStatistics);

                consoleManager.Close(taskConsoleStatistics, globalConsoleStatistics);

                TaskDatabase taskDbManager = new TaskDatabase(_configurationManager.settings);

                Task dbTask = new Task();
                dbTask.TaskID = task.TaskID;
                dbTask.TotalSucceedBytes = dbStatistics.TotalSucceedBytes;
                taskDbManager.UpdateTotalSucceedBytes(dbTask);

                if (_globalPropertiesHelper.NeedToTerminateImmediately())
                {
                    break;
                }

                if (_globalPropertiesHelper.DoesCancelTriggered())
                {
                    return;
                }

                // A task whose previous status is PENDING keeps it, whatever this run's outcome.
                // Otherwise a clean run turns FAILED into COMPLETED, a clean run of a COMPLETED
                // task leaves it as it is, and any failure sets FAILED.
                if (task.TaskPrevStatus != TaskStatus.PENDING)
                {
                    //Update the status
                    dbTask = new Task();
                    if (taskStatistics.FailedDirsCount == 0 && taskStatistics.FailedFilesCount == 0 && task.TaskPrevStatus == TaskStatus.FAILED)
                    {
                        dbTask.TaskID = task.TaskID;
                        dbTask.Status = TaskStatus.COMPLETED;
                        taskDbManager.UpdateTaskStatus(dbTask);
                    }
                    else if (taskStatistics.FailedDirsCount > 0 || taskStatistics.FailedFilesCount > 0)
                    {
                        dbTask.TaskID = task.TaskID;
                        dbTask.Status = TaskStatus.FAILED;
                        taskDbManager.UpdateTaskStatus(dbTask);
                    }
                }
            }
        }

        private void ExecuteProtocolCommand()
        {

            bool bRet = true;

            // Protocol needs a task named by id or alias; without one only the message is printed.
            if (_consoleArguments.TaskID == 0 && string.IsNullOrEmpty(_consoleArguments.TaskName))
            {
                //console pdrcmd protocol task_id or pdrcmd protocol alias
                if (_consoleArguments.OperationType == OperationType.PROTOCOL)
                {
                    bRet = false;
                    Console.WriteLine("Protocol command requires task specification.");
                }
            }

            if (bRet)
            {
                List<TaskConfiguration> taskList = GetFilteredTaskList();
                // Only a result of exactly one task produces a protocol. Because protocol is not
                // among the operations that require a configuration entry, a task known only to
                // the database still qualifies, and no sequence number is bumped.
                if (taskList.Count == 1)
                {
                    TaskConfiguration task = taskList[0];

                    Logger logger = new Logger(_configurationManager.settings, task.TaskID);
                    FileDatabase fileDbManager = new FileDatabase(_configurationManager.settings, task.TaskID, logger);
                    dbStatistics dbStatistics = fileDbManager.GetStatistics();

                    // ProtocolManager receives the requested protocol type and output path
                    // together with the task's file database and task settings.
                    ProtocolManager protocolManager = new ProtocolManager(_consoleArguments.ProtocolType, _consoleArguments.ProtocolFilePath, fileDbManager, task);
                    protocolManager.CreateProtocol();
                    Console.WriteLine("Protocol successfully generated.");
                }
            }
        }


        private void ExecuteRemoveCommand()
        {

            bool bRet = true;

            // Remove works only on a named task: an id must exist as a database row, and an alias
            // must match a task that has one.
            if (_consoleArguments.TaskID == 0 && string.IsNullOrEmpty(_consoleArguments.TaskName))
            {
                //console pdrcmd remove task_id or pdrcmd remove alias
                if (_consoleArguments.OperationType == OperationType.REMOVE)
                {
                    bRet = false;
                    Console.WriteLine("Remove command requires task specification.");
                }
            }

            if (bRet)
            {
                bool bTaskExists = false;
                int taskID = 0;

                // By id, the database rows are searched directly; by alias, the merged list is
                // needed because aliases exist only in the configuration.
                if (_consoleArguments.TaskID != 0)
                {
                    TaskDatabase taskDbManager = new TaskDatabase(_configurationManager.settings);
                    List<Task> dbTasks = taskDbManager.GetAllTasks();
                    if (dbTasks.Exists(x => x.TaskID == _consoleArguments.TaskID))
                    {
                        bTaskExists = true;
                        taskID = _consoleArguments.TaskID;
                    }
                    else
                    {
                        Console.WriteLine("Task {0} does not exist.", _consoleArguments.TaskID);
                    }
                }
                else
                {
                    taskID = GetTaskIDFromTaskName(_consoleArguments.TaskName);
                    if (taskID != 0)
                    { bTaskExists = true; }
                    else
                    {
                        Console.WriteLine("Task config alias '{0}' does not exist.", _consoleArguments.TaskName);
                    }
                }

                if (bTaskExists)
                {
                    TaskDatabase taskDbManager = new TaskDatabase(_configurationManager.settings);
                    // Only the task row is removed; the configuration file is untouched. A task
                    // that is still configured therefore has no matching row next time and is
                    // treated as a first-time task, getting a new row when it is filtered for a
                    // run.
                    if (taskDbManager.RemoveTask(taskID))
                    {
                        // The per-task file database is named from the id: id 7 gives
                        // pdr_files_7.db in the configured database folder. It is deleted only
                        // after the row removal succeeded, and a failed delete is ignored, so the
                        // success message still appears.
                        string DBFilePath = "pdr_files_" + taskID.ToString() + ".db";
                        string fullDBFilePath = Path.Join(_configurationManager.settings.DatabasePath, DBFilePath);
                        try
                        {
                            if (System.IO.File.Exists(fullDBFilePath))
                            {
                                System.IO.File.Delete(fullDBFilePath);
                            }
                        }
                        catch (Exception) { }

                        if (_consoleArguments.TaskID != 0)
                        {
                            Console.WriteLine("Task {0} remove successfully.", taskID);
                        }
                        else
                        {
                            Console.WriteLine("Task with config alias '{0}' remove successfully.", _consoleArguments.TaskName);
                        }
                    }
                    else
                    {
                        if (_consoleArguments.TaskID != 0)
                        {
                            Console.WriteLine("Failed to remove Task {0}.", taskID);
                        }
                        else
                        {
                            Console.WriteLine("Failed to remove Task with config alias '{0}'.", _consoleArguments.TaskName);
                        }
                    }
                }
            }
        }

        private int GetTaskIDFromTaskName(string taskName)
        {
            // Returns the id of the first task whose alias matches, ignoring case, and that has a
            // database row. 0 means not found, in line with 0 meaning "no task id" elsewhere. The
            // full merge is rebuilt just to attach aliases, which exist only in the configuration,
            // to database ids.
            int taskID = 0;
            List<TaskConfiguration> completeTaskList = PrepareAllTaskList();
            if (completeTaskList.Count > 0)
            {
                List<TaskConfiguration> filteredTaskList = completeTaskList.Where(x => string.Compare(x.TaskName.ToLower(), taskName.ToLower()) == 0 && x.HasDatabaseEntry).ToList();

                if (filteredTaskList.Count > 0)
                {
                    taskID = filteredTaskList[0].TaskID;
                }
            }
            return taskID;
        }
        private void ExecuteVerifyCommand(List<TaskConfiguration> taskList)
        {
            // Verify uses the task loop but not the copy pipeline: a verification manager both
            // enumerates and verifies, and no task status is written back.
            foreach (TaskConfiguration task in taskList)
            {
                // Two consoles are built. The verify console is initialized for the live display
                // and feeds the verify statistics, while a plain ConsoleHelper, which is not
                // initialized here, backs a second StatisticsManager handed to the verification
                // manager.
                VerifyConsoleHelper consoleManager = new VerifyConsoleHelper(task);
                consoleManager.Initialize();

                ConsoleHelper verifyConsoleManager = new ConsoleHelper(task);

                Logger logger = new Logger(_configurationManager.settings, task.TaskID);
                logger.LogJobInfo(task, _configurationManager.OperationMode);

                FileDatabase fileDbManager = new FileDatabase(_configurationManager.settings, task.TaskID, logger);
                VerifyStatisticsManager statisticsManager = new VerifyStatisticsManager(consoleManager, _configurationManager.settings);
                StatisticsManager statistic = new StatisticsManager(verifyConsoleManager, _configurationManager.settings);
                // This queue is created without a console helper and is used only by the
                // verification manager.
                FileQueue fileQueue = new FileQueue(null);

                _verificationManager = new VerificationManager(_configurationManager.settings, task, fileQueue, fileDbManager, statisticsManager, consoleManager, logger, _globalPropertiesHelper, _consoleArguments, statistic);
                // Enumeration is started before verification, and Wait returns before Shutdown is
                // called, mirroring the reader-then-writer order of copy.
                _verificationManager.StartEnumeration();
                _verificationManager.StartVerification();

                _verificationManager.Wait();
                _verificationManager.Shutdown();

                if (_globalPropertiesHelper.NeedToTerminateImmediately())
                {
                    logger.LogWarning("Task has been cancelled.");
                }

                if (_globalPropertiesHelper.DoesCancelTriggered())
                {
                    logger.LogWarning("Task has been cancelled after too many failures.");
                }

                VerifyTaskStatistics taskStatistics = statisticsManager.GetVerifyStatistics();
                List<string> taskConsoleStatistics = statisticsManager.GetVerifyStatisticsText(taskStatistics);

                // The statistics text is logged first, then printed in detail after the live
                // display has been closed.
                logger.LogVerificationStatistics(taskConsoleStatistics);
                consoleManager.Close();

                consoleManager.ConsoleVerifyDetailStatistics(taskConsoleStatistics);

                // Only with the update-database switch does verify write the file database's
                // succeeded-byte total back to the task row.
                if (_consoleArguments.UpdateDatabase)
                {
                    dbStatistics dbStatistics = fileDbManager.GetStatistics();

                    TaskDatabase taskDbManager = new TaskDatabase(_configurationManager.settings);

                    Task dbTask = new Task();
                    dbTask.TaskID = task.TaskID;
                    dbTask.TotalSucceedBytes = dbStatistics.TotalSucceedBytes;
                    taskDbManager.UpdateTotalSucceedBytes(dbTask);
                }

                // Only the immediate-stop flag ends the loop; the cancel-after-failures flag is
                // logged and the next task still runs.
                if (_globalPropertiesHelper.NeedToTerminateImmediately())
                {
                    break;
                }
            }
        }

        private void ExecuteReplicateCommand()
        {
            bool bRet = true;

            // Like remove and protocol, replicate requires a task named by id or alias.
            if (_consoleArguments.TaskID == 0 && string.IsNullOrEmpty(_consoleArguments.TaskName))
            {
                //console pdrcmd replicate task_id or pdrcmd replicate alias
                if (_consoleArguments.OperationType == OperationType.REPLICATE)
                {
                    bRet = false;
                    Console.WriteLine("Replicate command requires task specification.");
                }
            }

            if (bRet)
            {
                //Update Thread count 
                UpdateThreadSettings();

                // Exactly one task must result; replicate serves a single task per run.
                List<TaskConfiguration> taskList = GetFilteredTaskList();
                if (taskList.Count == 1)
                {
                    TaskConfiguration task = taskList[0];

                    // Both requirements are checked before giving up, so a file-system task
                    // without notification settings prints both messages. The notification check
                    // tests only for null values.
                    if (task.SrcSysType == SystemType.FILE_SYSTEM)
                    {
                        bRet = false;
                        Console.WriteLine("Replicate command does not support file system as a source.");
                    }

                    if (task.NotificationServerURL == null || task.NotificationTopic == null)
                    {
                        bRet = false;
                        Console.WriteLine("Replicate command requires Notification settings in configuration file.");
                    }

                    if (bRet)
                    {
                        //Start Execution

                        Stopwatch jobTime = new Stopwatch();
                        jobTime.Start();

                        ConsoleHelper consoleManager = new ConsoleHelper(task);
                        consoleManager.Initialize();

                        Logger logger = new Logger(_configurationManager.settings, task.TaskID);
                        logger.LogJobInfo(task, _configurationManager.OperationMode);

                        // As in copy, unfinished multipart uploads below the destination path are
                        // aborted before writing starts.
                        AbortPendingMultiPartUpload(task, logger);

                        StatisticsManager statisticsManager = new StatisticsManager(consoleManager, _configurationManager.settings);
                        FileDatabase fileDbManager = new FileDatabase(_configurationManager.settings, task.TaskID, logger);
                        NotificationDatabase notificationDb = new NotificationDatabase(_configurationManager.settings, task.TaskID, logger);

                        // The notification manager thread is started before the reader and shares
                        // the task's notification database with NotificationReader, which feeds
                        // the queue that the writer consumes.
                        _notificationManager = new NotificationManager(_configurationManager.settings, task, notificationDb, logger);
                        _notificationManager.StartThread();

                        FileQueue fileQueue = new FileQueue(consoleManager);
                        _srcReaderManager = new NotificationReader(_configurationManager.settings, _configurationManager.OperationMode, task, fileQueue, fileDbManager, notificationDb, statisticsManager, consoleManager, logger);
                        _srcReaderManager.StartEnumeration();

                        DestinationWriterManager destWriter = new DestinationWriterManager(_configurationManager.settings, task, _srcReaderManager, fileQueue, fileDbManager, statisticsManager, logger, _globalPropertiesHelper);
                        destWriter.StartThread();

                        // Shutdown runs in order of dependency: wait for the reader, stop
                        // notification polling, then shut down the writer that drains the queue.
                        _srcReaderManager.Wait();
                        _notificationManager.StopPollNotifications();
                        destWriter.Shutdown();

                        // With a single task, both flags are only logged; statistics, byte total
                        // and status are still saved afterwards.
                        if (_globalPropertiesHelper.NeedToTerminateImmediately())
                        {
                            logger.LogWarning("Task has been cancelled.");
                        }

                        if (_globalPropertiesHelper.DoesCancelTriggered())
                        {
                            logger.LogWarning("Task has been cancelled after too many failures.");
                        }

                        TaskStatistics taskStatistics = statisticsManager.GetTaskStatistics();

                        jobTime.Stop();

                        logger.LogStatistics(taskStatistics, jobTime.Elapsed.TotalSeconds);

                        dbStatistics dbStatistics = fileDbManager.GetStatistics();

                        logger.LogGlobalStatistics(dbStatistics);

                        List<string> taskConsoleStatistics = logger.GetJobStatisticsText(taskStatistics, jobTime.Elapsed.TotalSeconds);
                        List<string> globalConsoleStatistics = logger.GetGlobalStatisticsText(dbStatistics);

                        consoleManager.Close(taskConsoleStatistics, globalConsoleStatistics);

                        TaskDatabase taskDbManager = new TaskDatabase(_configurationManager.settings);

                        Task dbTask = new Task();
                        dbTask.TaskID = task.TaskID;
                        dbTask.TotalSucceedBytes = dbStatistics.TotalSucceedBytes;
                        taskDbManager.UpdateTotalSucceedBytes(dbTask);

                        // Same outcome rules as copy: COMPLETED, with the last object time
                        // advanced when it is positive, or FAILED on any failed directory or file.
                        if (taskStatistics.FailedDirsCount == 0 && taskStatistics.FailedFilesCount == 0)
                        {
                            //Update the status
                            dbTask = new Task();
                            dbTask.TaskID = task.TaskID;
                            dbTask.Status = TaskStatus.COMPLETED;
                            taskDbManager.UpdateTaskStatus(dbTask);

                            if (task.SrcSysType == SystemType.S3)
                            {
                                long timeStamp = _srcReaderManager.GetLastObjectTime();
                                if (timeStamp > 0)
                                {
                                    dbTask = new Task();
                                    dbTask.TaskID = task.TaskID;
                                    dbTask.LastObjectTime = timeStamp;
                                    taskDbManager.UpdateLastObjectTime(dbTask);
                                }
                            }
                        }
                        else if (taskStatistics.FailedDirsCount > 0 || taskStatistics.FailedFilesCount > 0)
                        {
                            //Update the status
                            dbTask = new Task();
                            dbTask.TaskID = task.TaskID;
                            dbTask.Status = TaskStatus.FAILED;
                            taskDbManager.UpdateTaskStatus(dbTask);
                        }
                    }
                }
            }
        }
        #endregion

        #region CONNECTION_CHECK_FUNCTIONS

        private bool TasksPreCheck(List<TaskConfiguration> tasks)
        {
            // Starts false, so an empty list yields false without any message. Tasks are checked
            // in configuration order; the first failure prints its reason and ends the loop, so
            // later tasks are not checked.
            bool bRet = false;
            foreach (TaskConfiguration task in tasks)
            {
                string errStr = string.Empty;

                // The source check depends on the source type. The destination is always S3 and is
                // contacted only if the source check passed, so errStr holds the first failure.
                if (task.SrcSysType == SystemType.FILE_SYSTEM)
                {
                    bRet = FileSystemPreCheck(task, out errStr);
                }
                else
                {
                    bRet = S3SourcePreCheck(task, out errStr);
                }

                if (bRet)
                {
                    bRet = S3DestPreCheck(task, out errStr);
                }
                if (!bRet)
                {
                    Console.WriteLine(errStr);
                    break;
                }
            }
            return bRet;
        }

        private bool TaskPreCheck(TaskConfiguration task)
        {
            // Same checks as TasksPreCheck, for one task; it is used when a task is about to get
            // its first database row, and the reason is printed on failure.
            bool bRet = false;

            string errStr = string.Empty;

            if (task.SrcSysType == SystemType.FILE_SYSTEM)
            {
                bRet = FileSystemPreCheck(task, out errStr);
            }
            else
            {
                bRet = S3SourcePreCheck(task, out errStr);
            }

            if (bRet)
            {
                bRet = S3DestPreCheck(task, out errStr);
            }

            if (!bRet)
            {
                Console.WriteLine(errStr);
            }

            return bRet;
        }

        private bool FileSystemPreCheck(TaskConfiguration task, out string errStr)
        {
            errStr = string.Empty;
            bool bRet = false;
            try
            {
                // Directory.Exists returns false instead of throwing for missing paths and for
                // paths the process cannot access, so both cases end with the first message; the
                // catch covers anything else.
                bRet = Directory.Exists(task.SrcPath);

                if (!bRet)
                {
                    errStr = "Source path does not exist or is not accessible: " + task.SrcPath;
                }
            }
            catch (Exception ex)
            {
                errStr = string.Format("Cannot access source path '{0}': {1}", task.SrcPath, ex.Message);
            }

            return bRet;
        }

        private bool S3SourcePreCheck(TaskConfiguration task, out string errStr)
        {
            errStr = string.Empty;
            bool bRet = false;
            try
            {
                // Redirects are not followed, path-style addressing comes from the task, and
                // retried requests are re-signed. The signature version is set only for non-V4
                // tasks, which leaves the SDK default for V4.
                AmazonS3Config clientConfig = new AmazonS3Config();
                clientConfig.AllowAutoRedirect = false;
                clientConfig.ServiceURL = task.SrcSrvUrl;
                clientConfig.ForcePathStyle = task.SrcForcePathStyle;
                clientConfig.ResignRetries = true;
                if (task.SrcSignatureVersion != SignatureVersion.V4)
                {
                    clientConfig.SignatureVersion = task.SrcSignatureVersion.ToString();
                }
                using AmazonS3Client client = new AmazonS3Client(task.SrcAccessKey, task.SrcSecretKey, clientConfig);

                // The async existence check is waited on synchronously. The using declaration
                // disposes the client when the method returns, after the result has been read.
                bRet = S3BucketExistAsync(client, task.SrcBucketName).GetAwaiter().GetResult();
                if (!bRet)
                {
                    errStr = string.Format("Bucket '{0}' on '{1}' does not exist or is not accessible.", task.SrcBucketName, task.SrcSrvUrl);
                }
            }
            catch (Exception ex)
            {
                // SDK exceptions often wrap the underlying error, so the inner message is appended
                // when present to make the printed reason specific.
                if (ex.InnerException != null && !string.IsNullOrEmpty(ex.InnerException.Message))
                {
                    errStr = string.Format("Cannot access bucket '{0}' on '{1}': {2} {3}", task.SrcBucketName, task.SrcSrvUrl, ex.Message, ex.InnerException.Message);
                }
                else
                {
                    errStr = string.Format("Cannot access bucket '{0}' on '{1}': {2}", task.SrcBucketName, task.SrcSrvUrl, ex.Message);
                }
            }
            return bRet;
        }


        private bool S3DestPreCheck(TaskConfiguration task, out string errStr)
        {
            errStr = string.Empty;
            bool bRet = false;
            try
            {
                // Same client setup as the source check, built from the destination server,
                // credentials and signature settings.
                AmazonS3Config clientConfig = new AmazonS3Config();
                clientConfig.AllowAutoRedirect = false;
                clientConfig.ServiceURL = task.DestSrvUrl;
                clientConfig.ForcePathStyle = task.DestForcePathStyle;
                clientConfig.ResignRetries = true;
                if (task.DestSignatureVersion != SignatureVersion.V4)
                {
                    clientConfig.SignatureVersion = task.DestSignatureVersion.ToString();
                }
                using AmazonS3Client client = new AmazonS3Client(task.DestAccessKey, task.DestSecretKey, clientConfig);

                bRet = S3BucketExistAsync(client, task.DestBucketName).GetAwaiter().GetResult();
                if (!bRet)
                {
                    errStr = string.Format("Bucket '{0}' on '{1}' does not exist or is not accessible.", task.DestBucketName, task.DestSrvUrl);
                }
            }
            catch (Exception ex)
            {
                if (ex.InnerException != null && !string.IsNullOrEmpty(ex.InnerException.Message))
                {
                    errStr = string.Format("Cannot access bucket '{0}' on '{1}': {2} {3}", task.DestBucketName, task.DestSrvUrl, ex.Message, ex.InnerException.Message);
                }
                else
                {
                    errStr = string.Format("Cannot access bucket '{0}' on '{1}': {2}", task.DestBucketName, task.DestSrvUrl, ex.Message);
                }
            }
            return bRet;
        }

        async System.Threading.Tasks.Task<bool> S3BucketExistAsync(AmazonS3Client client, string bucketName)
        {
            // Wraps the SDK bucket-existence helper in one awaitable that the synchronous
            // pre-checks block on.
            return await Amazon.S3.Util.AmazonS3Util.DoesS3BucketExistV2Async(client, bucketName);
        }

        private void AbortPendingMultiPartUpload(TaskConfiguration task, Logger logger)
        {
            try
            {
                // The client uses the destination settings, because pending uploads belong to the
                // destination bucket.
                AmazonS3Config clientConfig = new AmazonS3Config();
                clientConfig.AllowAutoRedirect = false;
                clientConfig.ServiceURL = task.DestSrvUrl;
                clientConfig.ForcePathStyle = task.DestForcePathStyle;
                clientConfig.ResignRetries = true;
                if (task.DestSignatureVersion != SignatureVersion.V4)
                {
                    clientConfig.SignatureVersion = task.DestSignatureVersion.ToString();
                }
                using AmazonS3Client client = new AmazonS3Client(task.DestAccessKey, task.DestSecretKey, clientConfig);

                // An empty response object seeds the loop, so the first request goes out without
                // markers.
                Amazon.S3.Model.ListMultipartUploadsResponse listMultipartResponse = new Amazon.S3.Model.ListMultipartUploadsResponse();

                do
                {
                    Amazon.S3.Model.ListMultipartUploadsRequest request = new Amazon.S3.Model.ListMultipartUploadsRequest();
                    request.BucketName = task.DestBucketName;
                    // Markers from the previous page are used only when that page was truncated
                    // and supplied both markers; the loop ends at the first page that is not
                    // truncated.
                    if (!string.IsNullOrEmpty(listMultipartResponse.NextKeyMarker) && !string.IsNullOrEmpty(listMultipartResponse.NextUploadIdMarker) && listMultipartResponse.IsTruncated)
                    {
                        request.KeyMarker = listMultipartResponse.NextKeyMarker;
                        request.UploadIdMarker = listMultipartResponse.NextUploadIdMarker;
                    }

                    listMultipartResponse = GetPendingMultiPartUploadAsync(client, request).GetAwaiter().GetResult();


                    foreach (var upload in listMultipartResponse.MultipartUploads)
                    {
                        // The key is tested as a plain prefix, so an empty destination path
                        // matches every pending upload in the bucket.
                        if (upload.Key.StartsWith(task.DestPath))
                        {
                            AbortMultiPartUpload(client, upload, task.DestBucketName, logger);
                        }
                    }
                }
                while (listMultipartResponse.IsTruncated);
            }
            catch (Exception ex)
            {
                // A listing or connection failure is logged and ends the cleanup; the caller still
                // goes on to run the task.
                logger.LogError(string.Format("Failed to abort multipart upload for bucket '{0}' (GetPendingMultiPartUpload): {1}", task.DestBucketName, ex.Message));
            }
        }

        async System.Threading.Tasks.Task<Amazon.S3.Model.ListMultipartUploadsResponse> GetPendingMultiPartUploadAsync(AmazonS3Client client, Amazon.S3.Model.ListMultipartUploadsRequest request)
        {
            return await client.ListMultipartUploadsAsync(request);
        }
        private void AbortMultiPartUpload(AmazonS3Client client, Amazon.S3.Model.MultipartUpload upload, string bucketName, Logger logger)
        {
            // An upload is identified by bucket, key and upload id together, and all three are
            // needed to abort it.
            Amazon.S3.Model.AbortMultipartUploadRequest abortMultipartRequest = new Amazon.S3.Model.AbortMultipartUploadRequest
            {
                BucketName = bucketName,
                Key = upload.Key,
                UploadId = upload.UploadId
            };

            Amazon.S3.Model.AbortMultipartUploadResponse abortMultipartResponse = new Amazon.S3.Model.AbortMultipartUploadResponse();
            try
            {
                abortMultipartResponse = GetAbortMultiPartAsync(client, abortMultipartRequest).GetAwaiter().GetResult();
                // S3 answers a successful abort with 204 No Content; any other status is logged
                // and not retried.
                if (abortMultipartResponse.HttpStatusCode != HttpStatusCode.NoContent)
                {
                    logger.LogError(string.Format(upload.Key + " - Failed to abort multipart upload (AbortMultipartUpload): {0}", abortMultipartResponse.HttpStatusCode.ToString()));
                }
            }
            catch (Exception ex)
            {
                // Errors are logged per upload and swallowed, so one failed abort does not stop
                // the remaining uploads on the page.
                logger.LogError(string.Format(upload.Key + " - Failed to abort multipart upload (AbortMultipartUpload): {0}", ex.Message));
            }
        }

        async System.Threading.Tasks.Task<Amazon.S3.Model.AbortMultipartUploadResponse> GetAbortMultiPartAsync(AmazonS3Client client, Amazon.S3.Model.AbortMultipartUploadRequest request)
        {
            return await client.AbortMultipartUploadAsync(request);
        }
        private string GetFullDestinationPath(TaskConfiguration task)
        {
            // Builds the string stored as the task row's destination: server U, bucket b and path
            // p give U/b/p, and an empty path gives U/b with no trailing slash.
            // GetTaskConfigFromDBTask splits this string back into its parts.
            string fullPath = string.Empty;
            if (string.IsNullOrEmpty(task.DestPath))
            {
                fullPath = string.Format("{0}/{1}", task.DestSrvUrl, task.DestBucketName);
            }
            else
            {
                fullPath = string.Format("{0}/{1}/{2}", task.DestSrvUrl, task.DestBucketName, task.DestPath);
            }
            return fullPath;
        }

        private string GetFullSourcePath(TaskConfiguration task)
        {
            // S3 sources are stored in the same U/b/p form as destinations. A file-system source
            // is stored as its raw path, which GetTaskConfigFromDBTask tells apart by the missing
            // http prefix.
            string fullPath = string.Empty;
            if (task.SrcSysType == SystemType.S3)
            {
                if (string.IsNullOrEmpty(task.SrcPath))
                {
                    fullPath = string.Format("{0}/{1}", task.SrcSrvUrl, task.SrcBucketName);
                }
                else
                {
                    fullPath = string.Format("{0}/{1}/{2}", task.SrcSrvUrl, task.SrcBucketName, task.SrcPath);
                }
            }
            else
            {
                fullPath = task.SrcPath;
            }
            return fullPath;
        }

        private TaskConfiguration GetTaskConfigFromDBTask(Task dbTask)
        {
            // Rebuilds a task from a database row. Id, status, sequence number, full paths, last
            // object time and byte total are copied directly; server, bucket and path are parsed
            // back out of the full path strings.
            TaskConfiguration taskConfig = new TaskConfiguration();
            taskConfig.TaskID = dbTask.TaskID;
            taskConfig.TaskPrevStatus = dbTask.Status;
            taskConfig.TaskCurSeqNum = dbTask.SeqNum;
            taskConfig.SrcFullPath = dbTask.SrcPath;
            taskConfig.DestFullPath = dbTask.DestPath;
            taskConfig.LastObjectTime = dbTask.LastObjectTime;
            taskConfig.TaskSucceedBytes = Convert.ToUInt64(dbTask.TotalSucceedBytes);

            //Build complete source and destination
            Regex r = new Regex(@"^(?<s1>(?<s0>[^:/\?]+):)?(?<a1>//(?<a0>[^/\?]*))?(?<p0>[^\?]*)(?<q1>\?(?<q0>[^#]*))?(?<f1>#(?<f0>.*))?", RegexOptions.ExplicitCapture);

            // The expression splits a URL into scheme with its colon (s1), authority with its
            // leading slashes (a1), path (p0), query and fragment, and the server URL is s1 plus
            // a1. The prefix test uses the lowercase path, and the http test also covers https.
            if (dbTask.SrcPath.ToLower().StartsWith("http") || dbTask.SrcPath.ToLower().StartsWith("https"))
            {
                taskConfig.SrcSysType = SystemType.S3;
                Match m = r.Match(dbTask.SrcPath);

                // For a stored URL whose path part is /bkt/a/b, the server is the scheme plus
                // authority, the bucket is bkt and the path is a/b.
                taskConfig.SrcSrvUrl = m.Groups["s1"].Value + m.Groups["a1"].Value;
                //split path into bucket and path
                var paths = m.Groups["p0"].Value.Split('/').Where(x => x != "").ToList();
                // Empty segments are dropped before the bucket is split off, so doubled or
                // trailing slashes create no empty parts. A path part holding only the bucket
                // leaves the path empty, and one with no segments leaves bucket and path unset.
                if (paths.Count > 0)
                {
                    taskConfig.SrcBucketName = paths[0];
                    if (paths.Count > 1)
                    {
                        paths.RemoveAt(0);
                        taskConfig.SrcPath = string.Join('/', paths);
                    }
                    else
                    {
                        taskConfig.SrcPath = string.Empty;
                    }
                }
            }
            else
            {
                // Anything without the http prefix is a local path and is used unchanged.
                taskConfig.SrcSysType = SystemType.FILE_SYSTEM;
                taskConfig.SrcPath = dbTask.SrcPath;
            }
            // Destinations are always S3 and are parsed the same way as S3 sources.
            taskConfig.DestSysType = SystemType.S3;
            Match destMatch = r.Match(dbTask.DestPath);
            taskConfig.DestSrvUrl = destMatch.Groups["s1"].Value + destMatch.Groups["a1"].Value;
            //split path into bucket and path
            var destPaths = destMatch.Groups["p0"].Value.Split('/').Where(x => x != "").ToList();
            if (destPaths.Count > 0)
            {
                taskConfig.DestBucketName = destPaths[0];
                if (destPaths.Count > 1)
                {
                    destPaths.RemoveAt(0);
                    taskConfig.DestPath = string.Join('/', destPaths);
                }
                else
                {
                    taskConfig.DestPath = string.Empty;
                }
            }


            return taskConfig;
        }
        #endregion

        #region OBJECT_LOCK_TEST_FUNCTIONS

        /// <summary>
        /// Uses the source connection settings to create a bucket with object lock enabled; the
        /// bucket name is fixed in the code, and the result is only printed.
        /// </summary>
        private void CreateBucketWithObjectLock(TaskConfiguration task)
        {
            try
            {
                AmazonS3Config clientConfig = new AmazonS3Config();
                clientConfig.AllowAutoRedirect = false;
                clientConfig.ServiceURL = task.SrcSrvUrl;
                clientConfig.ForcePathStyle = task.SrcForcePathStyle;
                clientConfig.ResignRetries = true;
                if (task.SrcSignatureVersion != SignatureVersion.V4)
                {
                    clientConfig.SignatureVersion = task.SrcSignatureVersion.ToString();
                }
                AmazonS3Client client = new AmazonS3Client(task.SrcAccessKey, task.SrcSecretKey, clientConfig);
                Amazon.S3.Model.PutBucketRequest makeBucketRequest = new Amazon.S3.Model.PutBucketRequest();
                makeBucketRequest.BucketName = "ab-20200251-2";  //Hardcoding the bucket name for ObjectLocking
                //Enabling Object Lock
                makeBucketRequest.ObjectLockEnabledForBucket = true;

                // Success is recognised only by an HTTP 200 response; an exception prints its
                // message and is not rethrown.
                Amazon.S3.Model.PutBucketResponse makeBucketResponse = CreateBucketAsync(client, makeBucketRequest).GetAwaiter().GetResult();
                if (makeBucketResponse.HttpStatusCode == HttpStatusCode.OK)
                {
                    Console.WriteLine("Bucket Created with Object Lock");
                }
                else
                {
                    Console.WriteLine("Failed to create bucket with object lock");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to create bucket with object lock" + ex.Message);
            }
        }
        async System.Threading.Tasks.Task<Amazon.S3.Model.PutBucketResponse> CreateBucketAsync(AmazonS3Client client, Amazon.S3.Model.PutBucketRequest request)
        {
            return await client.PutBucketAsync(request);
        }

        /// <summary>
        /// Uploads every file in the top level of a fixed local folder into the source bucket in
        /// compliance lock mode. Each object is retained until one day after the local current
        /// time, and its key is the file name.
        /// </summary>
        private void CopyObjectsWithObjectLock(TaskConfiguration task)
        {
            try
            {
                Utility util = new Utility();
                AmazonS3Config clientConfig = new AmazonS3Config();
                clientConfig.AllowAutoRedirect = false;
                clientConfig.ServiceURL = task.SrcSrvUrl;
                clientConfig.ForcePathStyle = task.SrcForcePathStyle;
                clientConfig.ResignRetries = true;
                if (task.SrcSignatureVersion != SignatureVersion.V4)
                {
                    clientConfig.SignatureVersion = task.SrcSignatureVersion.ToString();
                }
                AmazonS3Client client = new AmazonS3Client(task.SrcAccessKey, task.SrcSecretKey, clientConfig);

                foreach (string filePath in System.IO.Directory.EnumerateFiles(@"E:\S3_Client_Data\SmallFiles", "*", SearchOption.TopDirectoryOnly))
                {


                    try
                    {
                        FileInfo info = new FileInfo(filePath);
                        Amazon.S3.Model.PutObjectRequest request = new Amazon.S3.Model.PutObjectRequest();
                        request.BucketName = task.SrcBucketName;
                        request.ObjectLockMode = Amazon.S3.ObjectLockMode.Compliance;
                        request.ObjectLockRetainUntilDate = DateTime.Now.AddDays(1);
                        request.Key = info.Name;
                        // A Content-MD5 digest is sent so that S3 rejects a body that arrived
                        // altered; it is the file hash from the Utility helper, encoded as Base64.
                        request.MD5Digest = util.GetBase64String(util.GetHashFromFile(info.FullName, 0));
                        request.FilePath = info.FullName;

                        Amazon.S3.Model.PutObjectResponse putObjectResponse = client.PutObjectAsync(request).GetAwaiter().GetResult();
                        if (putObjectResponse.HttpStatusCode == HttpStatusCode.OK)
                        {
                            Console.WriteLine("Object upload successfully");
                        }
                        else
                        {
                            Console.WriteLine("Failed to upload object");
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing file prints its message and the loop moves on to the next
                        // file; the outer catch covers client setup and folder enumeration errors.
                        Console.WriteLine("Failed to upload object" + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        #endregion
    }
}
