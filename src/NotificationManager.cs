/*
 * Runs a Kafka consumer on its own thread and feeds the notification journal. Each message is
 * deserialized according to the task's device type into a NotificationDetail. Only object-write
 * events for the source bucket under the source prefix are kept, and these can also be filtered by
 * modification time. Kept notifications are buffered and written as one batch after 1000 arrive,
 * after 5 seconds since the first of the batch, or after a poll that returns nothing. The offset
 * of the last kept message is stored only after the batch is written. StartThread begins polling
 * and StopPollNotifications stops it and waits for the thread to finish.
 */
using Confluent.Kafka;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Web;
using static System.Net.Mime.MediaTypeNames;

namespace pdrcmd
{
    public class NotificationManager
    {
        private Logger _logger;
        private GlobalSettings _settings;
        private TaskConfiguration _task = new TaskConfiguration();
        private NotificationDatabase _notificationDatabase;
        private Utility utility = new Utility();

        /// <summary>
        /// Read once per loop pass, so a stop is noticed within about one 500 ms consume wait plus
        /// the current pass.
        /// </summary>
        private bool bNeedToStopPollNotifications;
        private Thread executionThread;

        public NotificationManager(GlobalSettings settings, TaskConfiguration task, NotificationDatabase notificationDatabase, Logger logger)
        {
            _settings = settings;
            _task = task;
            _logger = logger;
            _notificationDatabase = notificationDatabase;

            // The thread is only created here; StartThread must be called once before
            // StopPollNotifications can join it.
            executionThread = new Thread(StartPollNotifications);
        }

        public void StartThread()
        {
            executionThread.Start();
        }

        private void StartPollNotifications()
        {
            try
            {
                // With automatic offset storing off, the position committed for the group advances
                // only through offsets stored explicitly after a batch reaches the journal.
                // Messages still in the buffer can therefore be consumed again after a restart.
                var consumerConfig = new ConsumerConfig
                {
                    BootstrapServers = _task.NotificationServerURL,
                    GroupId = "pdrcmd_notification_service",
                    EnableAutoOffsetStore = false
                };

                using var consumer = new ConsumerBuilder<Ignore, string>(consumerConfig).Build();
                consumer.Subscribe(_task.NotificationTopic);

                // Field names match model properties regardless of case. Trailing commas and JSON
                // comments are tolerated instead of raising JsonException.
                var jsonOptions = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    AllowTrailingCommas = true,
                    ReadCommentHandling = JsonCommentHandling.Skip
                };

                List<NotificationDetail> notificationList = new List<NotificationDetail>();
                // Flush thresholds: whichever comes first of 1000 buffered notifications or 5000
                // ms since the first one entered an empty buffer.
                int COUNT_TO_INSERT = 1000;
                int TIME_IN_MS_TO_INSERT = 5000;
                // Reset when a notification enters an empty buffer. Example: the first is kept at
                // t=0 and three more arrive by t=4900 ms; the first pass at or after t=5000 ms
                // writes all four.
                DateTime firstReceivedTime = DateTime.Now;
                ConsumeResult<Ignore, string> lastConsumeResult = null;

                while (!bNeedToStopPollNotifications)
                {
                    try
                    {
                        // Waits up to 500 ms and returns null if no message arrived in that time.
                        var consumeResult = consumer.Consume(500);
                        if (consumeResult != null)
                        {
                            bool IsValidNotification = true;
                            NotificationDetail notification = new NotificationDetail();
                            NotificationEventType notificationEventType = NotificationEventType.UNKNOWN;

                            if (_task.NotificationDeviceType == NotificationDeviceType.IBMCOS)
                            {
                                IBMCOSNotificationInfo ibmcosNotification = new IBMCOSNotificationInfo();
                                try
                                {
                                    ibmcosNotification = System.Text.Json.JsonSerializer.Deserialize<IBMCOSNotificationInfo>(consumeResult.Message.Value, jsonOptions);
                                    // A null result or a missing event_type leaves the type
                                    // UNKNOWN. Such a message still counts as valid, but the
                                    // filter below drops it without logging.
                                    if (ibmcosNotification != null && ibmcosNotification.event_type != null)
                                    {
                                        MapIBMCOSModelTONotificationDetail(ibmcosNotification, ref notification);
                                        notificationEventType = utility.MapNotificationEventType(ibmcosNotification.event_type, _task.NotificationDeviceType);
                                    }
                                }
                                catch (ArgumentNullException e)
                                {
                                    IsValidNotification = false;
                                    _logger.LogError("Failed to deserialize null json (StartPollNotifications): " + e.Message);
                                }
                                catch (JsonException e)
                                {
                                    IsValidNotification = false;
                                    _logger.LogError("Failed to deserialize invalid json (StartPollNotifications): " + e.Message);
                                }
                                catch (Exception e)
                                {
                                    IsValidNotification = false;
                                    _logger.LogError("Failed to deserialize notification (StartPollNotifications): " + e.Message);
                                }
                            }
                            else if (_task.NotificationDeviceType == NotificationDeviceType.MINIO)
                            {
                                MinIONotificationInfo minioNotification = new MinIONotificationInfo();
                                try
                                {
                                    minioNotification = System.Text.Json.JsonSerializer.Deserialize<MinIONotificationInfo>(consumeResult.Message.Value, jsonOptions);
                                    if (minioNotification != null && minioNotification.EventName != null)
                                    {
                                        MapMinIOModelToNotificationDetail(minioNotification, ref notification);
                                        notificationEventType = utility.MapNotificationEventType(minioNotification.EventName, _task.NotificationDeviceType);
                                    }
                                }
                                catch (ArgumentNullException e)
                                {
                                    IsValidNotification = false;
                                    _logger.LogError("Failed to deserialize null json (StartPollNotifications): " + e.Message);
                                }
                                catch (JsonException e)
                                {
                                    IsValidNotification = false;
                                    _logger.LogError("Failed to deserialize invalid json (StartPollNotifications): " + e.Message);
                                }
                                catch (Exception e)
                                {
                                    IsValidNotification = false;
                                    _logger.LogError("Failed to deserialize notification (StartPollNotifications): " + e.Message);
                                }
                            }
                            else
                            {
                                IsValidNotification = false;
                            }

                            if (IsValidNotification)
                            {
                                // Only write events are kept. A write passes when its bucket
                                // equals the source bucket ignoring case and its key starts with
                                // SrcPath ignoring case under the current culture. Other event
                                // types are dropped silently, apart from ERROR, which is logged.
                                if (notificationEventType == NotificationEventType.OBJECT_WRITE)
                                {
                                    if (string.Equals(_task.SrcBucketName.ToLower(), notification.BucketName.ToLower()) &&
                                        notification.ObjectKey.StartsWith(_task.SrcPath, true, null))
                                    {
                                        IsValidNotification = true;
                                        if (_task.NeedToCheckTimeStamp)
                                        {
                                            // ModificationTime holds DateTime ticks and is rebuilt
                                            // into a DateTime for the configured time check. A
                                            // failed check drops the notification.
                                            DateTime objModifiedTime = new DateTime(notification.ModificationTime);
                                            IsValidNotification = utility.CheckObjectTimeStamp(_task, objModifiedTime);
                                        }

                                        if (IsValidNotification)
                                        {
                                            if (notificationList.Count == 0)
                                            {
                                                firstReceivedTime = DateTime.Now;
                                            }
                                            // Only the newest kept message is remembered. Storing
                                            // its offset marks its partition as consumed up to and
                                            // including that message.
                                            lastConsumeResult = consumeResult;
                                            notificationList.Add(notification);
                                        }
                                    }
                                }
                                else if (notificationEventType == NotificationEventType.ERROR)
                                {
                                    _logger.LogError("Unknown event type returned(StartPollNotifications).");
                                }
                            }
                            else
                            {
                                // Reached both for a device type that neither branch handles and
                                // when deserialization threw.
                                _logger.LogError("Unknown device type returned(StartPollNotifications).");
                            }
                        }

                        // Checked on every pass, including empty polls. A partial batch is
                        // therefore written once the time limit passes or the topic stays quiet
                        // for one 500 ms poll.
                        if ((DateTime.Now - firstReceivedTime).TotalMilliseconds >= TIME_IN_MS_TO_INSERT
                            || notificationList.Count >= COUNT_TO_INSERT
                            || consumeResult == null) //server-down case
                        {
                            if (notificationList.Count > 0)
                            {
                                _notificationDatabase.AddNotifications(notificationList);
                                notificationList.Clear();
                                if (lastConsumeResult != null)
                                {
                                    // Runs only after AddNotifications returns. A database failure
                                    // ends the process inside that call, so no offset is stored
                                    // for an unsaved batch.
                                    consumer.StoreOffset(lastConsumeResult);
                                    lastConsumeResult = null;
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure in one pass is logged and polling goes on. The buffer is not
                        // cleared, so notifications already kept stay queued for the next flush.
                        _logger.LogError("Something goes wrong while polling notification from server (StartPollNotifications): " + e.Message);
                    }
                }
                consumer.Close();
            }
            catch (Exception e)
            {
                // Reached, for example, when building or subscribing the consumer fails. The
                // thread then ends and nothing more is journaled.
                _logger.LogError("Failed to poll notification from server (StartPollNotifications): " + e.Message);
            }
        }

        /// <summary>
        /// object_length goes through Convert.ToInt64, and request_time is parsed by
        /// Convert.ToDateTime under the current culture. The time is stored as ticks (100 ns
        /// units), the same form the timestamp filter and the journal use.
        /// </summary>
        private void MapIBMCOSModelTONotificationDetail(IBMCOSNotificationInfo ibmcosNotification, ref NotificationDetail notificationDetail)
        {
            notificationDetail.BucketName = ibmcosNotification.bucket_name;
            notificationDetail.ObjectKey = ibmcosNotification.object_name;
            notificationDetail.ObjectLength = Convert.ToInt64(ibmcosNotification.object_length);
            notificationDetail.ETag = ibmcosNotification.object_etag;
            notificationDetail.NotificationType = utility.MapNotificationEventType(ibmcosNotification.event_type, _task.NotificationDeviceType);
            notificationDetail.ModificationTime = Convert.ToDateTime(ibmcosNotification.request_time).Ticks;
        }

        /// <summary>
        /// Only Records[0] is read, and any further records in the same message are ignored. With
        /// no records, bucket and key stay null, and the caller's bucket comparison then throws
        /// into the per-message catch.
        /// </summary>
        private void MapMinIOModelToNotificationDetail(MinIONotificationInfo minioNotification, ref NotificationDetail notificationDetail)
        {
            notificationDetail.NotificationType = utility.MapNotificationEventType(minioNotification.EventName, _task.NotificationDeviceType);
            if (minioNotification.Records.Count > 0)
            {
                notificationDetail.BucketName = minioNotification.Records[0].s3.bucket.name;
                // Keys arrive URL-encoded. For example, photos%2Fa+b.jpg decodes to photos/a b.jpg
                // before the prefix check.
                notificationDetail.ObjectKey = HttpUtility.UrlDecode(minioNotification.Records[0].s3.objinfo.key);
                notificationDetail.ObjectLength = minioNotification.Records[0].s3.objinfo.size;
                notificationDetail.ETag = minioNotification.Records[0].s3.objinfo.eTag;
                notificationDetail.ModificationTime = Convert.ToDateTime(minioNotification.Records[0].eventTime).Ticks;
            }
        }

        /// <summary>
        /// Blocks until the polling loop exits and the consumer is closed. Join throws if
        /// StartThread was never called.
        /// </summary>
        public void StopPollNotifications()
        {
            bNeedToStopPollNotifications = true;
            executionThread.Join();
        }
    }
}
