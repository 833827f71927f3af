/*
 * OWIN startup pieces: a nested preload client that configures log4net and starts the shared
 * Hangfire bootstrapper, and a method that adds a Hangfire server and dashboard to an OWIN
 * pipeline.
 */
using System;
using log4net;
using log4net.Config;
using Owin;
using Hangfire;
using Newtonsoft.Json.Serialization;
using Hangfire.Mongo.Migration.Strategies;
using Hangfire.Mongo.Migration.Strategies.Backup;
using System.Web.Hosting;
using Hangfire.Mongo;

namespace Avatax.WebApi
{
  public class Startup
  {
    /// <summary>
    /// Logs under the App logger name, so entries mix with those from Global.asax.
    /// </summary>
    public static readonly ILog log = LogManager.GetLogger(typeof(App));
    public class ApplicationPreload : IProcessHostPreloadClient
    {
      public void Preload(string[] parameters)
      {
        XmlConfigurator.Configure();
        Startup.log.Info("Preload Application");
        HangfireBootstrapper.Instance.Start();
      }
    }
    public void ConfigureHangfire(IAppBuilder app)
    {
      // Worker count scales with cores; e.g. 4 cores give 40 workers.
      var options = new BackgroundJobServerOptions
      {
        WorkerCount = Environment.ProcessorCount * 10
      };
      app.UseHangfireServer(options);
      app.UseHangfireDashboard();
    }
  }
}
