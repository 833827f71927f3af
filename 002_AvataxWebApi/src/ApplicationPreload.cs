/*
 * Runs when IIS preloads the application, before any request arrives, configuring log4net from the
 * config file and starting the shared Hangfire bootstrapper.
 */
using Hangfire;
using log4net;
using log4net.Config;
using System.Web;
using System.Web.Hosting;

namespace Avatax.WebApi
{
  public class ApplicationPreload : IProcessHostPreloadClient
  {
    public static readonly ILog log = LogManager.GetLogger(typeof(ApplicationPreload));
    public void Preload(string[] parameters)
    {
      XmlConfigurator.Configure();
      log.Info("Application Preloaded. Starting hangfire");
      HangfireBootstrapper.Instance.Start();
    }
  }
}
