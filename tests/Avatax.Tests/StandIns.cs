using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Hangfire;
using Hangfire.Mongo;
using Hangfire.Mongo.Migration.Strategies;
using Hangfire.Mongo.Migration.Strategies.Backup;
using Hangfire.Server;
using Xunit;

namespace Avatax.Tests
{
    /// <summary>
    /// Starts the stand-ins on free ports for the whole test run and points the app settings at them.
    /// </summary>
    public class StandIns : IDisposable
    {
        public static readonly string Root = FindRoot();
        private readonly Process mongo, sap;

        public StandIns()
        {
            int port = FreePort();
            mongo = StartNode("stubs/mongo/server.js", "--port " + port + " --seed stubs/mongo/seed.json", port);
            SetSetting("mongoDbConnString", "mongodb://127.0.0.1:" + port);
            // Hangfire keeps its jobs in the MongoDB stand-in as the app does (HangfireBootstrapper), so the
            // program's Enqueue and Delete work; no Hangfire server runs: a test performs a job with PerformJob.
            GlobalConfiguration.Configuration.UseMongoStorage("mongodb://127.0.0.1:" + port, ConfigurationManager.AppSettings["mongoDbName"], new MongoStorageOptions
            {
                CheckQueuedJobsStrategy = CheckQueuedJobsStrategy.TailNotificationsCollection,
                MigrationOptions = new MongoMigrationOptions { MigrationStrategy = new DropMongoMigrationStrategy(), BackupStrategy = new NoneMongoBackupStrategy() }
            });
            port = FreePort();
            sap = StartNode("stubs/sap/server.js", "--port " + port, port);
            SetSetting("sapDiServerUrl", "http://127.0.0.1:" + port + "/dis");
        }

        // Mono builds AppSettings anew from its cached configuration on every read, so the setting
        // is changed in that configuration.
        public static void SetSetting(string key, string value)
        {
            object system = typeof(ConfigurationManager).GetProperty("ConfigurationSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var config = (Configuration)system.GetType().GetProperty("Configuration", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(system);
            config.AppSettings.Settings[key].Value = value;
        }

        // Performs a job the program enqueued as a Hangfire worker does: the stored method and arguments,
        // through Hangfire's own performer (an async job is awaited); returns the job's result.
        public static object PerformJob(string jobId)
        {
            using (var connection = JobStorage.Current.GetConnection())
            {
                var data = connection.GetJobData(jobId);
                var job = new BackgroundJob(jobId, data.Job, data.CreatedAt);
                return new BackgroundJobPerformer().Perform(new PerformContext(JobStorage.Current, connection, job, new JobCancellationToken(false)));
            }
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static Process StartNode(string script, string arguments, int port)
        {
            var process = Process.Start(new ProcessStartInfo("node", script + " " + arguments)
            {
                WorkingDirectory = Root,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (var client = new TcpClient()) { client.Connect(IPAddress.Loopback, port); return process; }
                }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new InvalidOperationException(script + " did not start");
        }

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Avatax.sln"))) dir = dir.Parent;
            return dir.FullName;
        }

        public void Dispose()
        {
            if (!mongo.HasExited) mongo.Kill();
            if (!sap.HasExited) sap.Kill();
        }
    }

    /// <summary>
    /// A SAP stand-in of the test's own, for tests that change the company's data; the app settings point at it
    /// until it is disposed.
    /// </summary>
    public class OwnSap : IDisposable
    {
        private readonly string shared = ConfigurationManager.AppSettings["sapDiServerUrl"];
        private readonly Process process;
        public readonly int Port = StandIns.FreePort();
        public readonly Valrabex.ServiceLayer.Models.ServiceLayerSettingsModel ServiceLayer;

        public OwnSap()
        {
            process = StandIns.StartNode("stubs/sap/server.js", "--port " + Port, Port);
            StandIns.SetSetting("sapDiServerUrl", "http://127.0.0.1:" + Port + "/dis");
            ServiceLayer = new Valrabex.ServiceLayer.Models.ServiceLayerSettingsModel { URI = "http://127.0.0.1:" + Port + "/b1s/v1", CompanyDB = "SBODEMOUS", UserName = "manager", Password = "manager1" };
        }

        public void Dispose()
        {
            StandIns.SetSetting("sapDiServerUrl", shared);
            process.Kill();
        }
    }

    [CollectionDefinition("Api")]
    public class ApiCollection : ICollectionFixture<StandIns> { }
}
