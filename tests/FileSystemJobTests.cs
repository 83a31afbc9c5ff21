/*
 * Runs the program's jobs end to end on a temporary folder tree against the shared moto S3
 * fixture. Each test builds a Workspace, writes config.json and runs commands, in-process through
 * Workspace.Run or as the built program through Workspace.Launch. It then checks the printed
 * lines, the bucket keys and the SQLite databases left in the workspace root. The tests read
 * pdr_tasks.db Status as 1 after a successful task and 0 after a failed one, and pdr_files_N.db as
 * the per-file records of task N. Several tests run commands in sequence on one workspace, so each
 * later command sees the records and objects the earlier ones left.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace pdrcmd.Tests
{
    /// <summary>
    /// The jobs of a task whose source is a folder, against moto
    /// </summary>
    public class FileSystemJobTests : IClassFixture<MotoServer>
    {
        /// <summary>
        /// One instance is shared by every test of the class through IClassFixture, so each test
        /// creates its own bucket with NewBucket rather than sharing objects.
        /// </summary>
        private readonly MotoServer _s3;

        public FileSystemJobTests(MotoServer s3)
        {
            _s3 = s3;
        }

        /// <summary>
        /// Copies a folder holding a file and a dangling symbolic link: the link's upload fails, the task is FAILED
        /// </summary>
        private string CopyWithDanglingLink(Workspace ws, string bucket)
        {
            ws.WriteFile("a.txt", "alpha");
            ws.WriteFile("sub/b.txt", "beta");
            // The link targets a path that is never created, so reading link.txt fails while a.txt
            // (5 bytes) and sub/b.txt (4 bytes) upload, 9 bytes in all.
            System.IO.File.CreateSymbolicLink(Path.Combine(ws.Source, "link.txt"), Path.Combine(ws.Root, "missing"));
            ws.WriteConfig(ws.FileSystemTask(_s3, bucket, "target"));
            string strOutput = ws.Run("copy");
            // A single unreadable file is enough to leave the task in status 0.
            Assert.Equal(0L, ws.Query("pdr_tasks.db", "SELECT Status FROM Tasks WHERE TaskID=1"));
            return strOutput;
        }

        [Fact]
        public void CopyUploadsTreeThenOnlyChangesAndLargeFilesInParts()
        {
            using Workspace ws = new Workspace();
            string strBucket = _s3.NewBucket();
            // Whether MB is counted in 1000s or 1024s, 6 MiB plus 100 bytes is more than one 5 MB
            // part but not more than two, so the upload needs exactly two parts.
            byte[] large = new byte[6 * 1024 * 1024 + 100];
            // A fixed seed gives the same bytes on every run.
            new Random(1).NextBytes(large);
            ws.WriteFile("a.txt", "alpha");
            ws.WriteFile("sub/deeper/b.txt", "beta");
            System.IO.File.WriteAllBytes(Path.Combine(ws.Source, "large.bin"), large);
            ws.WriteConfig(ws.FileSystemTask(_s3, strBucket, "target", mpuPartSizeMB: 5));

            string strOutput = ws.Run("copy");

            Assert.Contains("Task 1", strOutput);
            // The three files are a.txt, sub/deeper/b.txt and large.bin, and the nested folders
            // reappear in the key target/sub/deeper/b.txt.
            Assert.Contains("* Files successfully copied: 3", strOutput);
            Assert.Equal("alpha", _s3.Read(strBucket, "target/a.txt"));
            Assert.Equal("beta", _s3.Read(strBucket, "target/sub/deeper/b.txt"));
            _s3.AssertUploadedInTwoParts(strBucket, "target/large.bin", large);
            Assert.Equal(1L, ws.Query("pdr_tasks.db", "SELECT Status FROM Tasks WHERE TaskID=1"));
            // SucceedBytes sums the file contents: large.Length plus 5 for alpha and 4 for beta.
            Assert.Equal((long)large.Length + 9, ws.Query("pdr_tasks.db", "SELECT SucceedBytes FROM Tasks WHERE TaskID=1"));
            // Exactly three rows carry Status 1, one per uploaded file.
            Assert.Equal(3L, ws.Query("pdr_files_1.db", "SELECT COUNT(*) FROM Files WHERE Status=1"));

            // Only a.txt changes, so the second copy is expected to upload that one file and leave
            // large.bin and b.txt alone.
            ws.WriteFile("a.txt", "alpha two");
            strOutput = ws.Run("copy");

            // Following the count with the newline and the Directory line pins it to exactly 1,
            // rather than the start of a larger number such as 10.
            Assert.Contains("* Files successfully copied: 1" + Environment.NewLine + "* Directory", strOutput);
            Assert.Equal("alpha two", _s3.Read(strBucket, "target/a.txt"));
        }

        [Fact]
        public void CopyLeavesOutFilesOutsideTheTimeWindow()
        {
            using Workspace ws = new Workspace();
            string strBucket = _s3.NewBucket();
            ws.WriteFile("old.txt", "old");
            ws.WriteFile("inside.txt", "inside");
            ws.WriteFile("new.txt", "new");
            // old.txt gets a time before MinTimeStamp and inside.txt one within the window, while
            // new.txt keeps the time it was written, which the test expects to fall after
            // MaxTimeStamp.
            System.IO.File.SetLastWriteTime(Path.Combine(ws.Source, "old.txt"), new DateTime(2019, 12, 31, 23, 0, 0));
            System.IO.File.SetLastWriteTime(Path.Combine(ws.Source, "inside.txt"), new DateTime(2022, 6, 1));
            // An empty target path puts keys at the bucket root, so the single expected key is
            // plain inside.txt.
            ws.WriteConfig(ws.FileSystemTask(_s3, strBucket, "", copyOptions: new { MinTimeStamp = "2020-01-01", MaxTimeStamp = "2025-12-31" }));

            ws.Run("copy");

            Assert.Equal(["inside.txt"], _s3.Keys(strBucket));
        }

        [Fact]
        public void RetryUploadsWhatCopyCouldNotRead()
        {
            using Workspace ws = new Workspace();
            string strBucket = _s3.NewBucket();
            // The first copy leaves link.txt as the one failed file and the task in status 0.
            Assert.Contains("* File copy failures: 1", CopyWithDanglingLink(ws, strBucket));
            // Replacing the dangling link with a regular file under the same relative path makes
            // that failed entry readable for retry.
            System.IO.File.Delete(Path.Combine(ws.Source, "link.txt"));
            ws.WriteFile("link.txt", "now a file");

            string strOutput = ws.Run("retry");

            Assert.Contains("* Files successfully copied: 1", strOutput);
            Assert.Equal("now a file", _s3.Read(strBucket, "target/link.txt"));
            // With its only failure resolved, retry moves the task to status 1.
            Assert.Equal(1L, ws.Query("pdr_tasks.db", "SELECT Status FROM Tasks WHERE TaskID=1"));
        }

        [Fact]
        public void RetryCancelledAfterFailuresKeepsTheFolderItDidNotFinish()
        {
            using Workspace ws = new Workspace();
            string strBucket = _s3.NewBucket();
            ws.WriteFile("a.txt", "alpha");
            // MaxErrors 1 lets the retry job give up after its first failures.
            ws.WriteConfigWithSettings(new { Threads = 4, MaxErrors = 1 }, ws.FileSystemTask(_s3, strBucket, "target"));
            ws.Run("copy");
            // a folder that copy could not read, now holding more unreadable links than the job may fail
            Directory.CreateDirectory(Path.Combine(ws.Source, "d"));
            // All 500 links point at the same absent path, so each one fails to read and together
            // they exceed MaxErrors.
            for (int i = 0; i < 500; i++)
            {
                System.IO.File.CreateSymbolicLink(Path.Combine(ws.Source, "d", "link" + i), Path.Combine(ws.Root, "missing"));
            }
            // Adds a Files row for d with Type 1, Status 0 and reason Read, a failed folder entry
            // that retry has to walk again.
            ws.Query("pdr_files_1.db", "INSERT INTO Files VALUES ('d', 1, 0, 0, 0, 0, 'Read')");

            ws.Run("retry");

            // The folder row must still have Status 0: the job ended on errors before finishing d,
            // so d remains for a later retry.
            Assert.Equal(1L, ws.Query("pdr_files_1.db", "SELECT COUNT(*) FROM Files WHERE RelSrcPath='d' AND Type=1 AND Status=0"));
        }

        [Fact]
        public void VerifyCountsMatchedDifferingAndMissingAndUpdateRecordsMatches()
        {
            using Workspace ws = new Workspace();
            string strBucket = _s3.NewBucket();
            ws.WriteFile("same.txt", "same");
            ws.WriteFile("changed.txt", "changed");
            ws.WriteFile("sub/gone.txt", "gone");
            ws.WriteConfig(ws.FileSystemTask(_s3, strBucket, "target"));
            ws.Run("copy");
            _s3.Put(strBucket, "target/changed.txt", "CHANGED");
            _s3.Client.DeleteObjectAsync(strBucket, "target/sub/gone.txt").GetAwaiter().GetResult();
            ws.WriteFile("unrecorded.txt", "unrecorded");
            _s3.Put(strBucket, "target/unrecorded.txt", "unrecorded");

            string strOutput = ws.Run("verify");

            // Matched are same.txt (4 bytes) and unrecorded.txt (10 bytes), 14 in all;
            // unrecorded.txt counts even without a Files row because source and object are
            // identical.
            Assert.Contains("Objects successfully matched: 2 (14 Byte)", strOutput);
            Assert.Contains("Objects differ: 1 (7 Byte)", strOutput);
            Assert.Contains("Objects missing: 1 (4 Byte)", strOutput);
            // Plain verify only reports, so it adds no row for the unrecorded file.
            Assert.Equal(0L, ws.Query("pdr_files_1.db", "SELECT COUNT(*) FROM Files WHERE RelSrcPath='unrecorded.txt'"));

            ws.Run("verify", "--update");

            // With --update the matching file gets a succeeded row and its 10 bytes join the
            // total: 15 from the copy (same 4, changed 7, gone 4) plus 10 gives 25.
            Assert.Equal(1L, ws.Query("pdr_files_1.db", "SELECT COUNT(*) FROM Files WHERE RelSrcPath='unrecorded.txt' AND Status=1"));
            Assert.Equal(25L, ws.Query("pdr_tasks.db", "SELECT SucceedBytes FROM Tasks WHERE TaskID=1"));
        }

        [Fact]
        public void ProtocolListsFilesOfTheChosenType()
        {
            using Workspace ws = new Workspace();
            // a time zone half an hour off the hour, whose offset the log and the protocol must give in full
            Environment.SetEnvironmentVariable("TZ", "Asia/Kolkata");
            // Clearing the cached zone data makes TimeZoneInfo.Local pick up the TZ value just
            // set; the finally block does the same after unsetting it.
            TimeZoneInfo.ClearCachedData();
            try
            {
                // This gives a task with two uploaded files and one failed link to report on.
                CopyWithDanglingLink(ws, _s3.NewBucket());

                // each protocol from a thread of its own: the lock that one takes must be free for the next
                foreach (string strType in new[] { "SUCCESS", "FAILURES", "ALL" })
                {
                    // LongRunning gives the protocol a dedicated thread, and the 30-second Wait
                    // turns a protocol stuck on a held lock into a failed assertion instead of a
                    // hung test.
                    System.Threading.Tasks.Task<string> protocol = System.Threading.Tasks.Task.Factory.StartNew(() => ws.Run("--task", "1", "protocol", "--type", strType, "--file", Path.Combine(ws.Root, strType)), System.Threading.Tasks.TaskCreationOptions.LongRunning);
                    Assert.True(protocol.Wait(TimeSpan.FromSeconds(30)), strType + " protocol is blocked");
                    Assert.Contains("Protocol successfully generated.", protocol.Result);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", null);
                TimeZoneInfo.ClearCachedData();
            }
            // The first log line beginning with 'S ' must carry a full ISO time stamp with the
            // +05:30 offset written out.
            Assert.Matches(@"^S \d{4}-\d\d-\d\dT\d\d:\d\d:\d\d\+05:30 - ", System.IO.File.ReadAllLines(Path.Combine(ws.Root, "pdr_log_1.log")).First(x => x.StartsWith("S ")));

            string[] success = System.IO.File.ReadAllLines(Path.Combine(ws.Root, "SUCCESS"));
            string[] failures = System.IO.File.ReadAllLines(Path.Combine(ws.Root, "FAILURES"));
            string[] all = System.IO.File.ReadAllLines(Path.Combine(ws.Root, "ALL"));
            // SUCCESS holds two 'i ' lines, one for each uploaded .txt file.
            Assert.Equal(2, success.Count(x => x.StartsWith("i ") && x.EndsWith(".txt - File has been uploaded.")));
            Assert.DoesNotContain(success, x => x.Contains("/link.txt"));
            // FAILURES holds exactly one 'S ' line for the link, ending with its reason Read.
            Assert.Single(failures, x => x.StartsWith("S ") && x.EndsWith("+05:30 - /link.txt - Failed to upload file. (Reason: Read)"));
            Assert.DoesNotContain(failures, x => x.Contains("uploaded"));
            // ALL lists all three .txt entries, and its total of 9 bytes is alpha's 5 plus beta's
            // 4.
            Assert.Equal(3, all.Count(x => x.Contains(".txt - ")));
            Assert.Contains(all, x => x.EndsWith("* Files successfully copied: 2"));
            Assert.Contains(all, x => x.EndsWith("* File copy failures: 1"));
            Assert.Contains(all, x => x.EndsWith("* Total data copied: 9 Byte (9 Byte)"));
        }

        [Fact]
        public void ShowRunsWithoutLicenceWhileCopyIsRefused()
        {
            using Workspace ws = new Workspace();
            string strBucket = _s3.NewBucket();
            ws.WriteFile("a.txt", "alpha");
            object task = ws.FileSystemTask(_s3, strBucket, "target");
            ws.WriteConfig(task);
            ws.Run("copy");
            ws.WriteFile("b.txt", "beta");

            // Launch runs the built program with its licence check, which the test expects to
            // refuse copy, so b.txt never reaches the bucket.
            string strCopy = Workspace.Launch("--config", ws.Config, "copy");
            string strShow = Workspace.Launch("--config", ws.Config, "show");

            Assert.Contains("Failed to verify license", strCopy);
            // The bucket still holds only target/a.txt from the earlier in-process copy.
            Assert.Equal(1, _s3.Keys(strBucket).Length);
            // show reads the task back from its stored state and prints alias, status, target
            // folder and counts one per line.
            Assert.Contains("Task: 1" + Environment.NewLine + "Config alias: fs" + Environment.NewLine + "Status: Completed successfully.", strShow);
            Assert.Contains("Target folder: target" + Environment.NewLine + "Files successfully copied: 1" + Environment.NewLine + "File copy failures: 0", strShow);
            // The refusal that stopped copy leaves show's output untouched.
            Assert.DoesNotContain("license", strShow);

            // A task that left the configuration is shown with --all only
            System.IO.File.WriteAllText(ws.Config, "{ \"settings\": {}, \"tasks\": [] }");
            // With no configured tasks, a plain show finds nothing to list.
            Assert.Contains("No task configured or all tasks disabled in configuration file.", Workspace.Launch("--config", ws.Config, "show"));
            // --all still lists task 1 from pdr_tasks.db, with the 5 bytes of alpha as its total.
            string strAll = Workspace.Launch("--config", ws.Config, "show", "--all");
            Assert.Contains("Task: 1", strAll);
            Assert.Contains("Total data copied: 5 Byte (5 Byte)", strAll);
        }

        [Fact]
        public void RemoveDeletesTaskAndItsFileDatabase()
        {
            using Workspace ws = new Workspace();
            string strBucket = _s3.NewBucket();
            ws.WriteFile("a.txt", "alpha");
            // Two tasks with aliases first and second and target paths one and two copy the same
            // source; they get IDs 1 and 2 in that order.
            ws.WriteConfig(ws.FileSystemTask(_s3, strBucket, "one", "first"), ws.FileSystemTask(_s3, strBucket, "two", "second"));
            ws.Run("copy");
            // Each task has its own pdr_files_N.db, which remove must delete along with the task
            // row.
            Assert.True(System.IO.File.Exists(Path.Combine(ws.Root, "pdr_files_2.db")));

            // One task is removed by ID and the other by alias.
            Assert.Contains("Task 1 remove successfully.", ws.Run("--task", "1", "remove"));
            Assert.Contains("Task with config alias 'second' remove successfully.", ws.Run("--alias", "second", "remove"));

            Assert.Equal(0L, ws.Query("pdr_tasks.db", "SELECT COUNT(*) FROM Tasks"));
            Assert.False(System.IO.File.Exists(Path.Combine(ws.Root, "pdr_files_1.db")));
            Assert.False(System.IO.File.Exists(Path.Combine(ws.Root, "pdr_files_2.db")));
            // Removing a task a second time, by ID or by alias, reports that it does not exist.
            Assert.Contains("Task 1 does not exist.", ws.Run("--task", "1", "remove"));
            Assert.Contains("Task config alias 'first' does not exist.", ws.Run("--alias", "first", "remove"));
        }

        [Theory]
        [InlineData("Provide either Task id or Alias.", "--task", "1", "--alias", "fs", "copy")]
        [InlineData("No appropriate task information found.", "--alias", "nothing", "copy")]
        [InlineData("Protocol command requires task specification.", "protocol", "--file", "protocol.txt")]
        [InlineData("Remove command requires task specification.", "remove")]
        [InlineData("Replicate command requires task specification.", "replicate")]
        public void CommandsRefuseWrongTaskSelection(string expected, params string[] args)
        {
            using Workspace ws = new Workspace();
            // The config itself is valid, so each refusal comes from the arguments alone.
            ws.WriteConfig(ws.FileSystemTask(_s3, _s3.NewBucket(), "target"));

            Assert.Contains(expected, ws.Run(args));
            // The absence of task 1's log file shows the command stopped before any job wrote to
            // it.
            Assert.False(System.IO.File.Exists(Path.Combine(ws.Root, "pdr_log_1.log")));
        }

        [Theory]
        [InlineData("Settings section is missing in config file", "{ \"tasks\": [] }")]
        [InlineData("Cannot parse Timestamp 'yesterday'", "{ \"settings\": {}, \"tasks\": [ { \"SourceType\": \"filesystem\", \"SourcePath\": \"/\", \"TargetType\": \"s3\", \"TargetPath\": \"\", \"CopyOptions\": { \"MinTimeStamp\": \"yesterday\" } } ] }")]
        [InlineData("MinTimeStamp can not be higher than MaxTimeStamp", "{ \"settings\": {}, \"tasks\": [ { \"SourceType\": \"filesystem\", \"SourcePath\": \"/\", \"TargetType\": \"s3\", \"TargetPath\": \"\", \"CopyOptions\": { \"MinTimeStamp\": \"2021-02-01\", \"MaxTimeStamp\": \"2021-01-01\" } } ] }")]
        public void ConfigurationErrorsStopTheJob(string expected, string config)
        {
            using Workspace ws = new Workspace();
            // Raw JSON is written here instead of going through WriteConfig, so a missing section
            // or a bad time stamp can be given.
            System.IO.File.WriteAllText(ws.Config, config);

            // Every configuration error reaches the output behind the same ReadConfigFile prefix.
            Assert.Contains("Failed to read configuration file (ReadConfigFile): " + expected, ws.Run("copy"));
        }

        [Fact]
        public void PrechecksStopCopy()
        {
            using Workspace ws = new Workspace();
            string strBucket = _s3.NewBucket();
            // Two tasks with the same bucket and target path under different aliases count as
            // duplicates.
            ws.WriteConfig(ws.FileSystemTask(_s3, strBucket, "same", "one"), ws.FileSystemTask(_s3, strBucket, "same", "two"));
            Assert.Contains("Configuration has duplicate tasks.", ws.Run("copy"));

            ws.WriteConfig(new { SourceType = "filesystem", SourcePath = Path.Combine(ws.Root, "absent"), TargetType = "s3", TargetPath = "", TargetOptions = Workspace.Target(_s3, strBucket) });
            // A source folder that does not exist is refused by name.
            Assert.Contains("Source path does not exist or is not accessible: " + Path.Combine(ws.Root, "absent"), ws.Run("copy"));

            ws.WriteConfig(new { SourceType = "s3", SourcePath = "", TargetType = "s3", TargetPath = "", SourceOptions = Workspace.Target(_s3, "absent"), TargetOptions = Workspace.Target(_s3, strBucket) });
            Assert.Contains("Bucket 'absent' on '" + _s3.Url + "' does not exist or is not accessible.", ws.Run("copy"));
            // None of the refused runs created the task database.
            Assert.False(System.IO.File.Exists(Path.Combine(ws.Root, "pdr_tasks.db")));

            // a task chosen by its alias is not held up by another whose source is gone
            ws.WriteFile("a.txt", "alpha");
            // The second task's source is absent, but selecting the first by alias keeps that task
            // out of the prechecks.
            ws.WriteConfig(ws.FileSystemTask(_s3, strBucket, "chosen", "chosen"), new { Alias = "other", SourceType = "filesystem", SourcePath = Path.Combine(ws.Root, "absent"), TargetType = "s3", TargetPath = "", TargetOptions = Workspace.Target(_s3, strBucket) });
            Assert.Contains("* Files successfully copied: 1", ws.Run("--alias", "chosen", "copy"));
            // Only the chosen task copied, so the bucket holds just chosen/a.txt.
            Assert.Equal(["chosen/a.txt"], _s3.Keys(strBucket));
        }

        [Fact]
        public void CopyStopsWhenDataVolumeIsExhausted()
        {
            using Workspace ws = new Workspace();
            string strBucket = _s3.NewBucket();
            ws.WriteFile("a.txt", "alpha");
            ws.WriteConfig(ws.FileSystemTask(_s3, strBucket, "target"));
            ws.Run("copy");
            // Raises SucceedBytes to 1024^4 bytes; the test expects this total to exhaust the
            // limit of 1 set below.
            ws.Query("pdr_tasks.db", "UPDATE Tasks SET SucceedBytes=1099511627776");
            ws.WriteFile("b.txt", "beta");

            // Capture is called directly instead of Run because the parsed parameters must be
            // changed before FileSync is built from them.
            string strOutput = Workspace.Capture(() =>
            {
                ConsoleParameters parameters = Program.ArgumentParser(["--config", ws.Config, "copy"]);
                parameters.MaxDataVolumeTByte = 1;
                new FileSync(parameters).Execute();
            });

            Assert.Contains("Data volume license exhausted.", strOutput);
            // b.txt stays local, and only the earlier target/a.txt is in the bucket.
            Assert.Equal(1, _s3.Keys(strBucket).Length);
        }
    }
}
