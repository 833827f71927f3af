/*
 * Takes one POST endpoint whose JSON body names a method and carries a nested params object. Post
 * parses the body, and ProcessPOSTMethod dispatches it: login checks credentials through
 * Authentication.Login, and tokenValidate checks a JWT and then the server-side session by its id.
 * Both paths sign a fresh JWT from the session token and load the user profile, returning
 * everything in a WireData envelope. Missing parameters, failed checks and exceptions come back as
 * HTTP 200 with succeed false, while a missing or unknown method is a 400.
 */
using System;
using System.Web;
using System.Web.Http;
using Valrabex.Common;
using Newtonsoft.Json.Linq;
using Avatax.Biz;
using Avatax.Biz.Security;
using System.Threading.Tasks;

namespace Avatax.WebApi.Controllers
{
  /// <summary>
  /// Sign-in and token refresh; like ping and echo, it needs no bearer token.
  /// </summary>
  public class AuthController : ApiController
  {
    /// <summary>
    /// Per-request language code, set before dispatch and used to translate missing-parameter
    /// messages; it defaults to "en".
    /// </summary>
    private string lng;

    [HttpPost]
    public async Task<IHttpActionResult> Post()
    {
      var content = await Request.Content.ReadAsStringAsync();
      var json = JObject.Parse(content);
      return ProcessPOSTMethod(json);
    }

    private IHttpActionResult ProcessPOSTMethod(JObject json)
    {
      if (json["lng"] == null) lng = "en";
      else lng = json["lng"].ToString();

      if (json["method"] == null) return BadRequest("Method missing");
      else
      {
        string method = json["method"].ToString();
        switch (method)
        {
          case "login":
            return LoginAdmin(json);
          case "tokenValidate":
            return TokenValidate(json);
          default:
            return BadRequest("Invalid method");
        }
      }
    }

    private IHttpActionResult LoginAdmin(JObject json)
    {
      FunctionResult fr = new FunctionResult();
      var wireData = new WireData();

      try
      {
        if (json["params"] == null) return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));

        // The params object replaces the outer body, so later lookups read email and password from
        // inside it.
        json = JObject.Parse(json["params"].ToString());
        if (json["email"] == null) return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "email")));
        if (json["password"] == null) return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "password")));

        // The email doubles as the user id of the basic token, which also records source, version
        // and client IP for the login call.
        Token sessionToken = Helpers.GetBasicToken(json["email"].ToString(), lng);
        fr = Authentication.Login(sessionToken, json["email"].ToString(), json["password"].ToString());

        if (fr.succeed)
        {
          Token newToken = (Token)fr.returnObject;
          // The JWT payload is the new session token's dictionary; tokenValidate later reads its
          // id back from it.
          string jwt = JwtToken.Create(newToken.GetAsDictionary());
          wireData.succeed = true;
          wireData.jwt = jwt;
          wireData.error = "";
          // The jwt stays set even if profile loading fails, so the client can get succeed false
          // together with a signed token.
          fr = Biz.User.GetProfile(newToken, json["email"].ToString());
          if (fr.succeed) wireData.value = fr.returnObject;
          else
          {
            wireData.succeed = false;
            wireData.error = fr.error;
          }
        }
        else
        {
          wireData.succeed = false;
          wireData.error = fr.error;
        }
        return Ok(wireData);
      }
      catch (Exception exp)
      {
        wireData.succeed = false;
        wireData.error = exp.Message;
        return Ok(wireData);
      }
    }

    private IHttpActionResult TokenValidate(JObject json)
    {
      FunctionResult fr = new FunctionResult();
      var wireData = new WireData();
      try
      {
        if (json["params"] == null) return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));

        json = JObject.Parse(json["params"].ToString());
        if (json["jwt"] == null) return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "jwt")));

        string error, payload;
        // Signature and expiry are checked first; only a valid JWT reaches the session lookup by
        // id.
        bool succeed = JwtToken.Validate(json["jwt"].ToString(), out payload, out error);

        if (!succeed)
        {
          wireData.succeed = false;
          wireData.jwt = "";
          wireData.error = error;
          return Ok(wireData);
        }

        var jsonPayload = JObject.Parse(payload);

        // A correctly signed JWT can still fail here if the server no longer accepts the session
        // with this id.
        fr = Authentication.TokenValidate(jsonPayload["id"].ToString());

        if (fr.succeed)
        {
          Token sessionToken = (Token)fr.returnObject;
          // Each successful validation signs a fresh JWT, which the client receives in the jwt
          // field.
          wireData.jwt = JwtToken.Create(sessionToken.GetAsDictionary());

          fr = Biz.User.GetProfile(sessionToken, sessionToken.sub);
          if (!fr.succeed)
          {
            wireData.succeed = false;
            wireData.error = fr.error;
          }
          else
          {
            wireData.succeed = true;
            wireData.error = "";
            wireData.value = fr.returnObject;
          }
        }
        else
        {
          wireData.succeed = false;
          wireData.error = fr.error;
        }
        return Ok(wireData);
      }
      catch (Exception exp)
      {
        wireData.succeed = false;
        wireData.error = exp.Message;
        return Ok(wireData);
      }
    }
  }
}
