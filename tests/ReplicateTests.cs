/*
 * Runs the replicate command in-process between a source and a target bucket on moto, feeding it
 * S3 event notifications through the MockKafka topic events. It then checks which objects reach
 * the target, the task database and the log. Only objects under the source prefix in are expected
 * to be copied, to the target prefix copy. The Replicate helper runs the job on a pool thread and
 * keeps sending until copy/x.txt appears. It then stops the job through the FileSync that the
 * Workspace.Run callback handed over.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace pdrcmd.Tests
{
    /// <summary>
    /// Replicate of a bucket prefix, following notifications from librdkafka's mock cluster, against moto
    /// </summary>
    public class ReplicateTests : IClassFixture<MotoServer>
    {
        private readonly MotoServer _s3;
        private readonly string _source;
        private readonly string _target;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own pair of buckets on
        /// the shared server; other/y.txt lies outside the source path, and in/deleted.txt is the
        /// object named by the delete event.
        /// </summary>
        public ReplicateTests(MotoServer s3)
        {
            _s3 = s3;
            _source = s3.NewBucket();
            _target = s3.NewBucket();
            s3.Put(_source, "in/x.txt", "xray");
            s3.Put(_source, "in/deleted.txt", "delta");
            s3.Put(_source, "other/y.txt", "yank");
        }

        private object ReplicateTask(string deviceType, string hosts)
        {
            // Source path in maps to target path copy, so in/x.txt is expected to land as
            // copy/x.txt.
            return new { Alias = "r", SourceType = "s3", SourcePath = "in", TargetType = "s3", TargetPath = "copy", SourceOptions = Workspace.Target(_s3, _source), TargetOptions = Workspace.Target(_s3, _target), NotificationSettings = new { DeviceType = deviceType, Hosts = hosts, Topic = "events" } };
        }

        /// <summary>
        /// Runs replicate until the object arrives in the target, then stops it as Ctrl+C does, and returns what it printed
        /// </summary>
        private string Replicate(Workspace ws, MockKafka kafka, params string[] messages)
        {
            return Replicate(ws, kafka, 0, messages);
        }

        /// <summary>
        /// As above, with a first event sent only the given time after replicate started
        /// </summary>
        private string Replicate(Workspace ws, MockKafka kafka, int firstSendDelayMs, params string[] messages)
        {
            FileSync fileSync = null;
            // The callback stores the FileSync before Execute, so this thread can stop the
            // long-running job later.
            System.Threading.Tasks.Task<string> job = System.Threading.Tasks.Task.Run(() => ws.Run(x => fileSync = x, "--alias", "r", "replicate"));
            System.Threading.Thread.Sleep(firstSendDelayMs);
            bool bArrived = kafka.SendUntil(() => _s3.Keys(_target).Contains("copy/x.txt"), messages);
            System.Threading.Thread.Sleep(1000);
            fileSync.Stop();
            string strOutput = job.GetAwaiter().GetResult();
            // If the object never arrived, the printed output becomes the failure message.
            Assert.True(bArrived, strOutput);
            return strOutput;
        }

        private string MinIOEvent(string key)
        {
            // The top-level Key holds bucket/key and the record's object key is URL-escaped; size
            // 4 matches the 4-byte test objects.
            return "{\"EventName\":\"s3:ObjectCreated:Put\",\"Key\":\"" + _source + "/" + key + "\",\"Records\":[{\"eventVersion\":\"2.0\",\"eventSource\":\"minio:s3\",\"eventTime\":\"" + DateTime.UtcNow.ToString("o") +
                "\",\"eventName\":\"s3:ObjectCreated:Put\",\"s3\":{\"bucket\":{\"name\":\"" + _source + "\"},\"object\":{\"key\":\"" + Uri.EscapeDataString(key) + "\",\"size\":4,\"eTag\":\"0f\",\"contentType\":\"text/plain\"}}}]}";
        }

        private string IBMCOSEvent(string eventType, string key)
        {
            return "{\"format\":\"2.0\",\"event_type\":\"" + eventType + "\",\"bucket_name\":\"" + _source + "\",\"object_name\":\"" + key + "\",\"object_length\":\"4\",\"object_etag\":\"0f\",\"request_time\":\"" + DateTime.UtcNow.ToString("o") + "\"}";
        }

        [Fact]
        public void ReplicateCopiesMinIONotifiedObjectsUnderSourcePath()
        {
            using MockKafka kafka = new MockKafka();
            using Workspace ws = new Workspace();
            ws.WriteConfig(ReplicateTask("minio", kafka.Hosts));

            // other/y.txt lies outside in and must not be copied; only in/x.txt is.
            string strOutput = Replicate(ws, kafka, MinIOEvent("other/y.txt"), MinIOEvent("in/x.txt"));

            Assert.StartsWith("Task 1", strOutput);
            Assert.Equal(["copy/x.txt"], _s3.Keys(_target));
            Assert.Equal("xray", _s3.Read(_target, "copy/x.txt"));
            Assert.True(System.IO.File.Exists(Path.Combine(ws.Root, "pdr_log_1.log")));
            Assert.Equal(1L, ws.Query("pdr_tasks.db", "SELECT Status FROM Tasks WHERE TaskID=1"));
            // SucceedBytes counts the 4 bytes of xray.
            Assert.Equal(4L, ws.Query("pdr_tasks.db", "SELECT SucceedBytes FROM Tasks WHERE TaskID=1"));
        }

        [Fact]
        public void ReplicateCopiesIBMCOSWritesAndPassesOverOtherMessages()
        {
            using MockKafka kafka = new MockKafka();
            using Workspace ws = new Workspace();
            ws.WriteConfig(ReplicateTask("ibmcos", kafka.Hosts));

            // The delete event and the non-JSON message are passed over, only the write event
            // copies, and the bad message is recorded in the log.
            Replicate(ws, kafka, IBMCOSEvent("Object:Delete", "in/deleted.txt"), "not json", IBMCOSEvent("Object:Write", "in/x.txt"));

            Assert.Equal(["copy/x.txt"], _s3.Keys(_target));
            Assert.Contains("Failed to deserialize invalid json", System.IO.File.ReadAllText(Path.Combine(ws.Root, "pdr_log_1.log")));
        }

        [Fact]
        public void ReplicateKeepsPollingWhenItStartsBeforeTheTopicExists()
        {
            using MockKafka kafka = new MockKafka();
            using Workspace ws = new Workspace();
            ws.WriteConfig(ReplicateTask("minio", kafka.Hosts));

            // The first send comes 5 seconds after replicate starts, before anything has been
            // produced on events.
            Replicate(ws, kafka, 5000, MinIOEvent("in/x.txt"));

            Assert.Equal(["copy/x.txt"], _s3.Keys(_target));
        }

        [Fact]
        public void ReplicateCancelledAfterFailuresKeepsTheNotificationsItDidNotQueue()
        {
            using MockKafka kafka = new MockKafka();
            using Workspace ws = new Workspace();
            ws.WriteConfigWithSettings(new { Threads = 4, MaxErrors = 1 }, ReplicateTask("minio", kafka.Hosts));
            // notifications of objects that are not in the source, stored by an earlier run
            ws.Query("pdr_journal_1.db", "CREATE TABLE Notifications (ObjPath TEXT, BucketName TEXT, ETag TEXT, Size NUMERIC, MTime NUMERIC, EventType INTEGER)");
            // The recursive CTE yields i from 1 to 300, giving one row per i with key
            // in/missing{i}.txt, size 4, a distinct MTime and EventType 1.
            ws.Query("pdr_journal_1.db", "WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i+1 FROM n WHERE i<300) INSERT INTO Notifications SELECT 'in/missing' || i || '.txt', '" + _source + "', '0f', 4, 638000000000000000 + i, 1 FROM n");

            // No Stop is arranged: with MaxErrors 1 the test expects the job to end by itself
            // after the failed copies.
            ws.Run("--alias", "r", "replicate");

            // Rows left in the journal show that the notifications never queued are kept for a
            // later run.
            Assert.NotEqual(0L, ws.Query("pdr_journal_1.db", "SELECT COUNT(*) FROM Notifications"));
        }

        [Fact]
        public void ReplicateNeedsBucketSourceAndNotificationSettings()
        {
            using Workspace ws = new Workspace();
            ws.WriteConfig(new { Alias = "r", SourceType = "filesystem", SourcePath = ws.Source, TargetType = "s3", TargetPath = "", TargetOptions = Workspace.Target(_s3, _target), NotificationSettings = new { DeviceType = "minio", Hosts = "127.0.0.1:1", Topic = "events" } });
            // A folder source is refused before notification handling starts.
            Assert.Contains("Replicate command does not support file system as a source.", ws.Run("--alias", "r", "replicate"));

            ws.WriteConfig(new { Alias = "r", SourceType = "s3", SourcePath = "in", TargetType = "s3", TargetPath = "", SourceOptions = Workspace.Target(_s3, _source), TargetOptions = Workspace.Target(_s3, _target) });
            // stops the job should it start, so that a missing refusal fails the test instead of hanging it
            Assert.Contains("Replicate command requires Notification settings in configuration file.", ws.Run(x => System.Threading.Tasks.Task.Delay(5000).ContinueWith(_ => x.Stop()), "--alias", "r", "replicate"));
            // No task log file exists, so neither refusal got as far as starting a job.
            Assert.Empty(Directory.GetFiles(ws.Root, "pdr_log_*.log"));
        }
    }
}
