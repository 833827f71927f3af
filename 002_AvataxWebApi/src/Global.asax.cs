/*
 * Application lifetime hooks: on start, configure log4net, register Web API routes and formatters,
 * and start Hangfire; on end, stop the Hangfire job server.
 */
using log4net;
using log4net.Config;
using System;
using System.Web;
using System.Web.Http;
using System.Web.UI;

namespace Avatax.WebApi
{
  public class App : System.Web.HttpApplication
  {
    public static readonly ILog log = LogManager.GetLogger(typeof(App));

    protected void Application_Start(object sender, EventArgs e)
    {
      XmlConfigurator.Configure();
      log.Info("Application Start. Registering API and starting hangfire");
      GlobalConfiguration.Configure(WebApiConfig.Register);
      // Returns at once if the preload client has already started it.
      HangfireBootstrapper.Instance.Start();
    }

    protected void Application_End(object sender, EventArgs e)
    {
      log.Info("Application Ending and stopping hangfire");
      HangfireBootstrapper.Instance.Stop();
    }
  }
}
