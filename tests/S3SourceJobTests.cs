/*
 * Runs the copy, retry and verify jobs of a task that reads a bucket prefix and writes to another
 * bucket, against a moto server shared through the class fixture. The constructor seeds fresh
 * buckets for each test: a small object with content type, metadata, public-read ACL and a tag, a
 * nested object, an object outside the prefix and a random binary just over 6 MiB. CopiedWorkspace
 * runs a first copy over the three objects under "in/". Each test then edits the SQLite databases,
 * the buckets or both before running the next job.
 */
using System;
using System.IO;
using System.Linq;
using Amazon.S3;
using Amazon.S3.Model;
using Xunit;

namespace pdrcmd.Tests
{
    /// <summary>
    /// The jobs of a task whose source is a bucket prefix, against moto
    /// </summary>
    public class S3SourceJobTests : IClassFixture<MotoServer>
    {
        private readonly MotoServer _s3;
        private readonly string _source;
        private readonly string _target;
        /// <summary>
        /// The size is 6 MiB plus 100 bytes, which the upload assertion below expects to go up in
        /// two parts under the target options used here.
        /// </summary>
        private readonly byte[] _large = new byte[6 * 1024 * 1024 + 100];

        public S3SourceJobTests(MotoServer s3)
        {
            _s3 = s3;
            // xUnit builds a new instance of this class for each test, so every test gets its own
            // pair of buckets on the shared server.
            _source = s3.NewBucket();
            _target = s3.NewBucket();
            // A fixed seed gives the same bytes on every run; the buffer is filled before it is
            // uploaded at the end of the constructor.
            new Random(2).NextBytes(_large);
            PutObjectRequest request = new PutObjectRequest { BucketName = _source, Key = "in/a.txt", ContentBody = "alpha", ContentType = "text/plain", CannedACL = S3CannedACL.PublicRead };
            request.Metadata.Add("color", "blue");
            request.TagSet = [new Tag { Key = "stage", Value = "raw" }];
            s3.Client.PutObjectAsync(request).GetAwaiter().GetResult();
            s3.Put(_source, "in/sub/b.txt", "beta");
            // This object lies outside the "/in/" source path, so a copy must skip it; every count
            // of 3 in these tests relies on that.
            s3.Put(_source, "out/c.txt", "gamma");
            s3.Client.PutObjectAsync(new PutObjectRequest { BucketName = _source, Key = "in/large.bin", InputStream = new MemoryStream(_large) }).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Writes a task that copies "/in/" to targetPath with metadata, ACL and tags. It runs one
        /// copy and checks that exactly the three objects under the prefix were copied, then hands
        /// back the workspace for further runs.
        /// </summary>
        private Workspace CopiedWorkspace(string targetPath)
        {
            Workspace ws = new Workspace();
            ws.WriteConfig(new { Alias = "bucket", SourceType = "s3", SourcePath = "/in/", TargetType = "s3", TargetPath = targetPath, SourceOptions = Workspace.Target(_s3, _source), TargetOptions = Workspace.Target(_s3, _target, 5), CopyOptions = new { Metadata = true, ACL = true, Tags = true } });
            Assert.Contains("* Files successfully copied: 3", ws.Run("copy"));
            return ws;
        }

        [Fact]
        public void CopyTakesPrefixWithPropertiesThenOnlyNewerObjects()
        {
            using Workspace ws = CopiedWorkspace("copy");

            // The "in/" prefix is replaced by the target path, and out/c.txt is absent.
            Assert.Equal(["copy/a.txt", "copy/large.bin", "copy/sub/b.txt"], _s3.Keys(_target));
            GetObjectMetadataResponse metadata = _s3.Client.GetObjectMetadataAsync(_target, "copy/a.txt").GetAwaiter().GetResult();
            Assert.Equal("text/plain", metadata.Headers.ContentType);
            Assert.Equal("blue", metadata.Metadata["color"]);
            GetObjectTaggingResponse tagging = _s3.Client.GetObjectTaggingAsync(new GetObjectTaggingRequest { BucketName = _target, Key = "copy/a.txt" }).GetAwaiter().GetResult();
            // Joining the tags as key=value pairs checks that exactly the one source tag arrived.
            Assert.Equal("stage=raw", string.Join(",", tagging.Tagging.Select(x => x.Key + "=" + x.Value)));
            GetACLResponse acl = _s3.Client.GetACLAsync(new GetACLRequest { BucketName = _target, Key = "copy/a.txt" }).GetAwaiter().GetResult();
            // The public-read canned ACL set on the source must show up on the target as a READ
            // grant to the all-users group.
            Assert.Contains(acl.AccessControlList.Grants, x => x.Grantee.URI == "http://acs.amazonaws.com/groups/global/AllUsers" && x.Permission == S3Permission.READ);
            _s3.AssertUploadedInTwoParts(_target, "copy/large.bin", _large);
            // A positive time in the task row is what lets the next copy pass over objects it
            // already took.
            Assert.True(ws.Query("pdr_tasks.db", "SELECT ObjLATime FROM Tasks WHERE TaskID=1") is long lastObjectTime && lastObjectTime > 0);

            // The wait of over a second gives late.txt a later modification time than the objects
            // already copied.
            System.Threading.Thread.Sleep(1100);
            _s3.Put(_source, "in/late.txt", "late");
            string strOutput = ws.Run("copy");

            // Only the new object is enumerated, so the three earlier ones were not listed again.
            Assert.Contains("Enumerated: 1   Copied: 1   Failures: 0   Retries: 0\n", strOutput);
            Assert.Equal("late", _s3.Read(_target, "copy/late.txt"));
        }

        [Fact]
        public void RetryFetchesFailedObjectAgain()
        {
            using Workspace ws = CopiedWorkspace("retry");
            // Marks b.txt as a read failure and makes the statistics agree: 3 successes become 2,
            // and 4 bytes ("beta") are taken off. Reopening the task and deleting the target copy
            // forces the retry to fetch b.txt again.
            ws.Query("pdr_files_1.db", "UPDATE Files SET Status=0, Reason='Read' WHERE RelSrcPath='sub/b.txt'");
            ws.Query("pdr_files_1.db", "UPDATE Statistics SET SucceedFiles=2, FailedFiles=1, SucceedBytes=SucceedBytes-4");
            ws.Query("pdr_tasks.db", "UPDATE Tasks SET Status=0");
            _s3.Client.DeleteObjectAsync(_target, "retry/sub/b.txt").GetAwaiter().GetResult();

            string strOutput = ws.Run("retry");

            Assert.Contains("* Files successfully copied: 1", strOutput);
            // The first count is this run's; the summary totals go back to 3 successes and no
            // failures.
            Assert.Contains("* Files successfully copied: 3" + Environment.NewLine + "* File copy failures: 0", strOutput);
            Assert.Equal("beta", _s3.Read(_target, "retry/sub/b.txt"));
            Assert.Equal(1L, ws.Query("pdr_tasks.db", "SELECT Status FROM Tasks WHERE TaskID=1"));

            // An object that failed to upload and is gone from the source now: its own row turns to a read failure
            ws.Query("pdr_files_1.db", "UPDATE Files SET Status=0, Reason='Write' WHERE RelSrcPath='a.txt'");
            // The statistics are made to match the single failure again before the source object
            // is deleted.
            ws.Query("pdr_files_1.db", "UPDATE Statistics SET SucceedFiles=2, FailedFiles=1");
            _s3.Client.DeleteObjectAsync(_source, "in/a.txt").GetAwaiter().GetResult();

            // The retry cannot read a.txt any more, so it ends with 2 copied and 1 failure, and
            // the row's reason changes from Write to Read.
            Assert.Contains("* Files successfully copied: 2" + Environment.NewLine + "* File copy failures: 1" + Environment.NewLine, ws.Run("retry"));
            Assert.Equal("Read", ws.Query("pdr_files_1.db", "SELECT Reason FROM Files WHERE RelSrcPath='a.txt'"));
        }

        [Fact]
        public void RetryReadsMoreFailedObjectsThanItHasConnections()
        {
            using Workspace ws = new Workspace();
            // Thirty objects are more than the 26 connections described below, so the retry has to
            // reuse connections.
            for (int i = 0; i < 30; i++)
            {
                _s3.Put(_source, "many/" + i + ".txt", "many");
            }
            // one upload thread gives 26 connections a server; a request waiting for one gives up after 5 s
            object sourceOptions = new { ServerURL = _s3.Url, PathStyle = true, AccessKey = "test", SecretKey = "test", BucketName = _source, Timeout = 5, MaxErrorRetry = 1 };
            ws.WriteConfigWithSettings(new { Threads = 1 }, new { Alias = "many", SourceType = "s3", SourcePath = "many", TargetType = "s3", TargetPath = "", SourceOptions = sourceOptions, TargetOptions = Workspace.Target(_s3, _target) });
            ws.Run("copy");
            // All 30 rows become read failures with zeroed statistics, so the retry must reopen
            // every object.
            ws.Query("pdr_files_1.db", "UPDATE Files SET Status=0, Reason='Read'");
            ws.Query("pdr_files_1.db", "UPDATE Statistics SET SucceedFiles=0, FailedFiles=30, SucceedBytes=0");

            Assert.Contains("* Files successfully copied: 30" + Environment.NewLine + "* File copy failures: 0", ws.Run("retry"));

            // objects opened but whose properties cannot be read, as moto gives no retention: each fails on that, none waits for a connection
            ws.WriteConfigWithSettings(new { Threads = 1 }, new { Alias = "locked", SourceType = "s3", SourcePath = "many", TargetType = "s3", TargetPath = "locked", SourceOptions = sourceOptions, TargetOptions = Workspace.Target(_s3, _target), CopyOptions = new { ObjectLock = true } });
            ws.Run("copy");
            // The second task written in this workspace logs to its own numbered file.
            string[] log = System.IO.File.ReadAllLines(Path.Combine(ws.Root, "pdr_log_2.log"));
            // Exactly one retention failure is logged per object.
            Assert.Equal(30, log.Count(x => x.Contains(" - Failed to get object retention (GetObjectProperties): ")));
            Assert.DoesNotContain(log, x => x.Contains("Failed to read object"));
        }

        [Fact]
        public void VerifyComparesObjectsIncludingMultipartOnes()
        {
            using Workspace ws = CopiedWorkspace("verify");
            // The new content has the same length as "beta" but differs, and a.txt ("alpha", 5
            // bytes) is removed. That leaves large.bin as the only match.
            _s3.Put(_target, "verify/sub/b.txt", "BETA");
            _s3.Client.DeleteObjectAsync(_target, "verify/a.txt").GetAwaiter().GetResult();

            string strOutput = ws.Run("verify");

            Assert.Contains("Objects successfully matched: 1 (6 MByte)", strOutput);
            Assert.Contains("Objects differ: 1 (4 Byte)", strOutput);
            Assert.Contains("Objects missing: 1 (5 Byte)", strOutput);

            // A target object archived in parts cannot be read for its hash: one failure, counted once
            new Amazon.S3.Transfer.TransferUtility(_s3.Client, new Amazon.S3.Transfer.TransferUtilityConfig { MinSizeBeforePartUpload = 5 * 1024 * 1024 }).Upload(new Amazon.S3.Transfer.TransferUtilityUploadRequest { BucketName = _target, Key = "verify/large.bin", InputStream = new MemoryStream(_large), PartSize = 5 * 1024 * 1024, StorageClass = S3StorageClass.Glacier });
            Assert.Contains("Object failures: 1" + Environment.NewLine, ws.Run("verify"));
        }
    }
}
