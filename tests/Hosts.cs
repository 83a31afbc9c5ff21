/*
 * Fixtures for the job tests. MotoServer runs a moto S3 server process for one test class and
 * offers an S3 client with helpers to create buckets and to read, write and list objects.
 * Workspace lays out a temporary source tree and config.json, where the program's databases and
 * logs also appear. It runs commands either in-process with the console captured or as the built
 * program. Target and FileSystemTask build the anonymous objects that WriteConfig serializes,
 * pointing tasks at a MotoServer's URL. MockKafka starts librdkafka's in-process mock cluster and
 * publishes notification messages to it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using Amazon.S3;
using Amazon.S3.Model;
using Confluent.Kafka;
using Microsoft.Data.Sqlite;
using Xunit;

// Console output is process-wide: the jobs' printed lines are read one test at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace pdrcmd.Tests
{
    /// <summary>
    /// The moto S3 server of this machine's Python, on a free loopback port for one test class
    /// </summary>
    public sealed class MotoServer : IDisposable
    {
        /// <summary>
        /// The python3 process, killed together with its children on Dispose.
        /// </summary>
        private readonly Process _process;

        public string Url { get; }
        public AmazonS3Client Client { get; }

        public MotoServer()
        {
            // Binding to port 0 lets the OS pick a free port, which is read and then released so
            // moto can bind it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            Url = "http://127.0.0.1:" + port;
            ProcessStartInfo startInfo = new ProcessStartInfo("python3");
            startInfo.ArgumentList.Add("-c");
            // Runs moto's server entry point after appending an extra module path.
            startInfo.ArgumentList.Add("import sys; sys.path.append('/usr/lib/python3/dist-packages'); from moto.server import main; main()");
            foreach (string strArg in new[] { "-H", "127.0.0.1", "-p", port.ToString() })
            {
                startInfo.ArgumentList.Add(strArg);
            }
            // Both pipes are redirected and read asynchronously, so the server's output is drained
            // and cannot fill a pipe buffer and stall the process.
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            _process = Process.Start(startInfo);
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();

            // Path-style addressing keeps the bucket in the URL path instead of a host name under
            // the loopback address; moto accepts the dummy credentials.
            Client = new AmazonS3Client("test", "test", new AmazonS3Config { ServiceURL = Url, ForcePathStyle = true });
            // Polls ListBuckets until the server answers, retrying up to 100 times 300 ms apart
            // (about 30 s); once i reaches 100 or the process has exited, the filter fails and the
            // exception leaves the constructor.
            for (int i = 0; ; i++)
            {
                try
                {
                    Client.ListBucketsAsync().GetAwaiter().GetResult();
                    break;
                }
                catch (Exception) when (i < 100 && !_process.HasExited)
                {
                    Thread.Sleep(300);
                }
            }
        }

        public string NewBucket()
        {
            // The bucket name is b followed by 12 hex digits of a fresh GUID: 13 lowercase
            // characters, different on every call.
            string strBucket = "b" + Guid.NewGuid().ToString("N").Substring(0, 12);
            Client.PutBucketAsync(strBucket).GetAwaiter().GetResult();
            return strBucket;
        }

        public void Put(string bucket, string key, string content)
        {
            Client.PutObjectAsync(new PutObjectRequest { BucketName = bucket, Key = key, ContentBody = content }).GetAwaiter().GetResult();
        }

        public string[] Keys(string bucket)
        {
            // Returns only the first listing page, up to 1000 keys by default, which is enough for
            // these tests.
            return Client.ListObjectsV2Async(new ListObjectsV2Request { BucketName = bucket }).GetAwaiter().GetResult().S3Objects.Select(x => x.Key).ToArray();
        }

        public string Read(string bucket, string key)
        {
            using GetObjectResponse response = Client.GetObjectAsync(bucket, key).GetAwaiter().GetResult();
            using StreamReader reader = new StreamReader(response.ResponseStream);
            return reader.ReadToEnd();
        }

        /// <summary>
        /// Asserts that an object went up in two parts and holds the expected bytes
        /// </summary>
        public void AssertUploadedInTwoParts(string bucket, string key, byte[] expected)
        {
            using GetObjectResponse response = Client.GetObjectAsync(bucket, key).GetAwaiter().GetResult();
            MemoryStream content = new MemoryStream();
            response.ResponseStream.CopyTo(content);
            // A multipart upload's ETag ends in a dash and the part count, so a suffix of -2 shows
            // there were two parts.
            Assert.EndsWith("-2\"", response.ETag);
            Assert.Equal(expected, content.ToArray());
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree before waiting for exit.
            _process.Kill(true);
            _process.WaitForExit();
        }
    }

    /// <summary>
    /// A temporary folder holding a source tree, config.json, the databases and the logs of one test
    /// </summary>
    public sealed class Workspace : IDisposable
    {
        /// <summary>
        /// Each instance gets a fresh temporary directory, removed again on Dispose.
        /// </summary>
        public string Root { get; } = Directory.CreateTempSubdirectory("pdrcmd").FullName;
        public string Source => Path.Combine(Root, "source");
        public string Config => Path.Combine(Root, "config.json");

        public Workspace()
        {
            Directory.CreateDirectory(Source);
        }

        public void WriteFile(string relativePath, string content)
        {
            string strPath = Path.Combine(Source, relativePath);
            // Parent folders are created first, so nested paths such as sub/deeper/b.txt can be
            // written.
            Directory.CreateDirectory(Path.GetDirectoryName(strPath));
            System.IO.File.WriteAllText(strPath, content);
        }

        public void WriteConfig(params object[] tasks)
        {
            // The default settings ask only for 4 threads.
            WriteConfigWithSettings(new { Threads = 4 }, tasks);
        }

        public void WriteConfigWithSettings(object settings, params object[] tasks)
        {
            // The document is serialized as an object with settings and tasks members, with the
            // inner property names written as they are declared.
            System.IO.File.WriteAllText(Config, JsonSerializer.Serialize(new { settings, tasks }));
        }

        public static object Target(MotoServer s3, string bucket, long mpuPartSizeMB = 0)
        {
            // An MPUPartSizeMB of 0 is the default when no part size is given.
            return new { ServerURL = s3.Url, PathStyle = true, AccessKey = "test", SecretKey = "test", BucketName = bucket, MPUPartSizeMB = mpuPartSizeMB };
        }

        public object FileSystemTask(MotoServer s3, string bucket, string targetPath, string alias = "fs", object copyOptions = null, long mpuPartSizeMB = 0)
        {
            // A copyOptions left at null is written to the JSON as null.
            return new { Alias = alias, SourceType = "filesystem", SourcePath = Source, TargetType = "s3", TargetPath = targetPath, TargetOptions = Target(s3, bucket, mpuPartSizeMB), CopyOptions = copyOptions };
        }

        /// <summary>
        /// Runs a command as Program.Main does once the licence check has passed, and returns what it printed
        /// </summary>
        public string Run(params string[] args)
        {
            return Run(null, args);
        }

        /// <summary>
        /// started receives the FileSync before Execute, which lets another thread hold the running
        /// job and call Stop on it.
        /// </summary>
        public string Run(Action<FileSync> started, params string[] args)
        {
            return Capture(() =>
            {
                // --config with this workspace's file is placed before the caller's arguments.
                FileSync fileSync = new FileSync(Program.ArgumentParser(["--config", Config, .. args]));
                started?.Invoke(fileSync);
                fileSync.Execute();
            });
        }

        /// <summary>
        /// Returns what an action printed, with an exception's message printed as Program.Main does
        /// </summary>
        public static string Capture(Action action)
        {
            TextWriter consoleOut = Console.Out;
            StringWriter writer = new StringWriter();
            // The writer is synchronized because several job threads may print at the same time.
            Console.SetOut(TextWriter.Synchronized(writer));
            try
            {
                action();
            }
            catch (Exception error)
            {
                Console.WriteLine(error.Message);
            }
            finally
            {
                // Console.Out is restored even when the action throws, so later tests print to the
                // real console again.
                Console.SetOut(consoleOut);
            }
            return writer.ToString();
        }

        /// <summary>
        /// Runs the built program itself, licence check included, and returns what it printed
        /// </summary>
        public static string Launch(params string[] args)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("dotnet");
            // The program's dll is taken from the test output directory.
            startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "pdrcmd.dll"));
            foreach (string strArg in args)
            {
                startInfo.ArgumentList.Add(strArg);
            }
            // Only standard output is captured, and standard error goes to the test host's
            // console.
            startInfo.RedirectStandardOutput = true;
            using Process process = Process.Start(startInfo);
            // The output is read to the end before WaitForExit, so a full pipe cannot block the
            // child.
            string strOutput = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return strOutput;
        }

        /// <summary>
        /// Runs one SQL statement on a database of the workspace and returns the first value
        /// </summary>
        public object Query(string database, string sql)
        {
            using SqliteConnection connection = new SqliteConnection("Data Source=" + Path.Combine(Root, database) + ";Pooling=False");
            // Pooling=False makes disposing the connection close the database file, so the
            // workspace can be deleted later.
            connection.Open();
            // ExecuteScalar returns the first column of the first row, or null for statements
            // without rows such as the INSERT and CREATE TABLE the tests also send here; SQLite
            // integers come back as long, hence values such as 1L in the asserts.
            return new SqliteCommand(sql, connection).ExecuteScalar();
        }

        public void Dispose()
        {
            // All pools are cleared before deleting, so no pooled connection keeps a database file
            // open.
            SqliteConnection.ClearAllPools();
            Directory.Delete(Root, true);
        }
    }

    /// <summary>
    /// librdkafka's mock cluster, hosted by a Confluent.Kafka producer that sends the notifications
    /// </summary>
    public sealed class MockKafka : IDisposable
    {
        private readonly IProducer<Null, string> _producer;

        public string Hosts { get; }

        public MockKafka()
        {
            // The bootstrap address is a placeholder: test.mock.num.brokers makes librdkafka run a
            // one-broker mock cluster inside this producer.
            ProducerConfig config = new ProducerConfig { BootstrapServers = "localhost:1" };
            config.Set("test.mock.num.brokers", "1");
            _producer = new ProducerBuilder<Null, string>(config).Build();
            using IAdminClient admin = new DependentAdminClientBuilder(_producer.Handle).Build();
            BrokerMetadata broker = admin.GetMetadata(TimeSpan.FromSeconds(10)).Brokers[0];
            Hosts = broker.Host + ":" + broker.Port;
        }

        /// <summary>
        /// Sends the messages until the condition holds, as replicate reads only what arrives after its group is assigned
        /// </summary>
        public bool SendUntil(Func<bool> condition, params string[] messages)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            // The whole batch is resent every second for up to 60 s, and false is returned if the
            // condition never holds.
            while (stopwatch.Elapsed < TimeSpan.FromSeconds(60))
            {
                foreach (string strMessage in messages)
                {
                    _producer.Produce("events", new Message<Null, string> { Value = strMessage });
                }
                // Flush waits for the messages to be delivered before the condition is checked.
                _producer.Flush();
                Thread.Sleep(1000);
                if (condition())
                {
                    return true;
                }
            }
            return false;
        }

        public void Dispose()
        {
            _producer.Dispose();
        }
    }
}
