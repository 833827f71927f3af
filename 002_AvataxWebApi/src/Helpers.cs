/*
 * Shared plumbing for the controllers: WireData is the JSON envelope that every endpoint returns,
 * and Helpers turns a decoded JWT payload into a live session token and builds the pre-login
 * token. TokenValidate writes failures and the refreshed JWT into the caller's envelope, so the
 * handler's later writes land in the same object.
 */
using System;
using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Web;
using Avatax.Biz;
using Avatax.Biz.Security;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Net.Http.Headers;

namespace Avatax.WebApi
{
  /// <summary>
  /// Defaults describe a success with no value and empty error and jwt; handlers set succeed to
  /// false only on failure.
  /// </summary>
  public class WireData
  {
    public WireData()
    {
      succeed = true;
      error = "";
      value = null;
      jwt = "";
    }

    public bool succeed { set; get; }
    public string error { set; get; }
    public object value { set; get; }
    public string jwt { set; get; }

    public static WireData Get(bool succeed, string error, Object val)
    {
      WireData apiResult = new WireData();
      apiResult.succeed = succeed;
      apiResult.error = error;
      apiResult.value = val;
      return apiResult;
    }
    public static WireData GetInvalidRequest()
    {
      WireData apiResult = new WireData();
      apiResult.succeed = false;
      apiResult.error = "Invalid request";
      apiResult.value = null;
      return apiResult;
    }
    public static WireData GetInvalidRequest(string error)
    {
      WireData apiResult = new WireData();
      apiResult.succeed = false;
      apiResult.error = error;
      apiResult.value = null;
      return apiResult;
    }
  }

  public class Helpers
  {
    #region Security 
    /// <summary>
    /// Looks up the session by the payload's id. On success it signs the session again as a new JWT
    /// on wd; on failure it copies the reason into wd and returns false with a null token.
    /// </summary>
    public static bool TokenValidate(WireData wd, JObject jsonToken, out Token sessionToken)
    {
      var fr = Authentication.TokenValidate(jsonToken["id"].ToString());
      if (!fr.succeed)
      {
        wd.succeed = false;
        wd.error = fr.error;
        sessionToken = null;
        return false;
      }
      else
      {
        sessionToken = (Token)fr.returnObject;
        wd.jwt = JwtToken.Create(sessionToken.GetAsDictionary());
        return true;
      }
    }

    #endregion
    public static Token GetBasicToken(string userId, string lng)
    {
      Token sessionToken = new Token(userId, lng);
      sessionToken.src = "WebApi";
      sessionToken.bkv = ConfigurationManager.AppSettings["version"].ToString();
      sessionToken.ip = GetIP4Address();

      return sessionToken;
    }
    /// <summary>
    /// Picks the first IPv4 address that the client's host address resolves to. If there is none,
    /// it falls back to the first IPv4 address of this server, and it returns an empty string when
    /// DNS or the request context throws.
    /// </summary>
    public static string GetIP4Address()
    {
      string IP4Address = String.Empty;
      try
      {
        foreach (IPAddress IPA in Dns.GetHostAddresses(HttpContext.Current.Request.UserHostAddress))
        {
          if (IPA.AddressFamily.ToString() == "InterNetwork")
          {
            IP4Address = IPA.ToString();
            break;
          }
        }

        if (IP4Address != String.Empty)
        {
          return IP4Address;
        }

        foreach (IPAddress IPA in Dns.GetHostAddresses(Dns.GetHostName()))
        {
          if (IPA.AddressFamily.ToString() == "InterNetwork")
          {
            IP4Address = IPA.ToString();
            break;
          }
        }
        return IP4Address;
      }
      catch (Exception e)
      {
        return "";
      }
    }
  }
}
