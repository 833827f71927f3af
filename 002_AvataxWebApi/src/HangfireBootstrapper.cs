/*
 * Single shared owner of the Hangfire background job server, backed by MongoDB. Start configures
 * storage from the mongoDbConnString and mongoDbName app settings, starts the server and registers
 * four recurring jobs that each run every minute; Stop disposes the server. Registering with
 * HostingEnvironment makes ASP.NET call Stop on shutdown. The lock and the started flag let both
 * the preload client and Application_Start call Start, with only the first call doing the work.
 */
using System;
using System.Configuration;
using System.Web.Hosting;
using Hangfire;
using Avatax.Biz;
using Avatax.Biz.Logic;
using Hangfire.Mongo;
using Hangfire.Mongo.Migration.Strategies;
using Hangfire.Mongo.Migration.Strategies.Backup;


namespace Avatax.WebApi
{
  public class HangfireBootstrapper : IRegisteredObject
  {
    public static readonly HangfireBootstrapper Instance = new HangfireBootstrapper();

    private readonly object _lockObject = new object();
    /// <summary>
    /// Set on the first Start and never cleared, so the body of Start runs at most once per
    /// instance.
    /// </summary>
    private bool _started;

    private BackgroundJobServer _backgroundJobServer;

    private HangfireBootstrapper()
    {
    }

    public void Start()
    {
      App.log.Info("Starting Hangfire Boostrapper");
      lock (_lockObject)
      {
        if (_started) return;
        _started = true;

        HostingEnvironment.RegisterObject(this);
        var mongoConnectionString = ConfigurationManager.AppSettings["mongoDbConnString"].ToString();
        var mongoDataBaseName = ConfigurationManager.AppSettings["mongoDbName"].ToString();

        // The drop migration strategy discards stored Hangfire data when its schema needs
        // migrating, and no backup is taken first.
        var options = new MongoStorageOptions
        {
          CheckQueuedJobsStrategy = CheckQueuedJobsStrategy.TailNotificationsCollection,
          MigrationOptions = new MongoMigrationOptions
          {
            MigrationStrategy = new DropMongoMigrationStrategy(),
            BackupStrategy = new NoneMongoBackupStrategy()
          },
          SlidingInvisibilityTimeout = TimeSpan.FromHours(24)
        };

        GlobalConfiguration.Configuration
              .UseMongoStorage(mongoConnectionString, mongoDataBaseName, options);

        _backgroundJobServer = new BackgroundJobServer();

        App.log.Info("Scheduling Hangfire Job for tax calculation");
        var docGenProcessor = new Avatax.Biz.Logic.Processor(null);
        // AddOrUpdate keys each job by its id, so restarting the app updates these four entries
        // instead of adding copies.
        RecurringJob.AddOrUpdate("Document processing", () => docGenProcessor.Process(), Cron.Minutely);

        App.log.Info("Scheduling Hangfire Job for automatic tax calculation craetion");
        var autoDocGenProcessor = new Avatax.Biz.AutoDocGenRun();
        RecurringJob.AddOrUpdate("Automatic Jobs processing", () => autoDocGenProcessor.Process(), Cron.Minutely);

        App.log.Info("Scheduling Hangfire Job for address validation");
        RecurringJob.AddOrUpdate("Address validation processing", () => AddressValidationJob.ProcessJobs(), Cron.Minutely);

        App.log.Info("Scheduling Hangfire Job for reconcile jobs");
        RecurringJob.AddOrUpdate("Reconcile processing", () => ReconcileJob.ProcessJobs(), Cron.Minutely);
      
      }
    }

    public void Stop()
    {
      lock (_lockObject)
      {
        if (_backgroundJobServer != null)
        {
          _backgroundJobServer.Dispose();
        }

        HostingEnvironment.UnregisterObject(this);
      }
    }

    /// <summary>
    /// ASP.NET calls this during shutdown; immediate is ignored, and the same disposal as Stop
    /// runs.
    /// </summary>
    void IRegisteredObject.Stop(bool immediate)
    {
      Stop();
    }
  }
}
