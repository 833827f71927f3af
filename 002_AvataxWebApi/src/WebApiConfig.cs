/*
 * Configures Web API at start: open CORS, attribute and convention routes, a JSON formatter that
 * also answers text/html requests, and optional request logging. LogHandler, added only when the
 * log setting parses as true, wraps every request, logging the body with passwords and tokens
 * hidden and then the response status.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Configuration;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;

namespace Avatax.WebApi
{
  public static class WebApiConfig
  {
    public static void Register(HttpConfiguration config)
    {
      // Allows any origin, header and method.
      var corsAttr = new EnableCorsAttribute("*", "*", "*");
      config.EnableCors(corsAttr);

      // Web API routes
      config.MapHttpAttributeRoutes();

      // Routes are tried in order, so a two-segment path such as data/x matches this template
      // first, with x as id.
      config.Routes.MapHttpRoute(
        name: "DefaultApi",
        routeTemplate: "{controller}/{id}",
        defaults: new { id = RouteParameter.Optional }
      );
      config.Routes.MapHttpRoute(
        name: "ActionsApi",
        routeTemplate: "{controller}/{action}",
        defaults: new { id = RouteParameter.Optional }
      );

      // Appended after the default formatters; browser requests that accept text/html get indented
      // JSON.
      config.Formatters.Add(new BrowserJsonFormatter());

      bool bLog;
      // A missing or unparseable "log" setting leaves logging off, the same as "false".
      if (bool.TryParse(ConfigurationManager.AppSettings["log"], out bLog))
        if (bLog)
          config.MessageHandlers.Add(new LogHandler());
    }
  }

  public class BrowserJsonFormatter : JsonMediaTypeFormatter
  {
    public BrowserJsonFormatter()
    {
      this.SupportedMediaTypes.Add(new MediaTypeHeaderValue("text/html"));
      this.SerializerSettings.Formatting = Formatting.Indented;
    }

    public override void SetDefaultContentHeaders(Type type, HttpContentHeaders headers, MediaTypeHeaderValue mediaType)
    {
      base.SetDefaultContentHeaders(type, headers, mediaType);
      // The content type is set to application/json even when text/html was negotiated.
      headers.ContentType = new MediaTypeHeaderValue("application/json");
    }
  }

  public class LogHandler : DelegatingHandler
  {
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, System.Threading.CancellationToken cancellationToken)
    {
      App.log.Info(DateTime.Now.ToString());
      string requestBody = await request.Content.ReadAsStringAsync();
      // The whole body is replaced when it contains a "password" or "jwt" key, matched
      // case-insensitively, so every login request is hidden.
      if (requestBody != null &&
          (requestBody.IndexOf("\"password\"", StringComparison.OrdinalIgnoreCase) >= 0 ||
           requestBody.IndexOf("\"jwt\"", StringComparison.OrdinalIgnoreCase) >= 0))
        requestBody = "[REDACTED]";
      App.log.Info(string.Format("BODY: [{0}]", requestBody));

      return await base.SendAsync(request, cancellationToken).ContinueWith(
                task =>
                {
                  try
                  {
                    // Reading task.Result waits for the downstream response; an exception while
                    // logging it is written to the error log with its stack trace.
                    App.log.Info(string.Format("RESPONSE STATUS: [{0}]", task.Result.StatusCode.ToString()));
                    App.log.Info("------");
                    App.log.Info("");
                  }
                  catch (Exception exp)
                  {
                    App.log.Error("LogHandler Error. " + exp.Message);
                    App.log.Error("LogHandler Error. " + exp.StackTrace);
                    return task.Result;
                  }

                  return task.Result;
                });
    }
  }
}
