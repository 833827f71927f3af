/*
 * Returns dashboard statistics to clients with a valid JWT. Post checks the token signature,
 * ProcessPOSTMethod confirms the session and puts a refreshed JWT on wd, and getStats copies the
 * result of Dashboard.GetStats into that same wd. The response therefore carries both the stats
 * and the new token. Any other method name gives 404, and a missing one gives 400.
 */
using System;
using System.Web;
using Avatax.Biz;
using System.Web.Http;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

namespace Avatax.WebApi.Controllers
{
  public class DashboardController : ApiController
  {
    private JObject requestJsonToken;
    private WireData wd;
    private Token sessionToken;
    private string lng;

    [HttpPost]
    public async Task<IHttpActionResult> Post()
    {
      wd = new WireData();

      //Validate JWT token
      string error, payload;
      // A bad or missing Authorization header stops the request with 400 before the body is read.
      if (!JwtToken.Validate(Request, out payload, out error))
        return BadRequest(error);

      this.requestJsonToken = JObject.Parse(payload);
      // Get request body
      string content = await Request.Content.ReadAsStringAsync();
      try
      {
        JObject json = JObject.Parse(content);
        return ProcessPOSTMethod(json);
      }
      catch (Exception exp)
      {
        wd.succeed = false;
        wd.value = null;
        wd.error = "Invalid request";
        return Ok(wd);
      }
    }

    private IHttpActionResult ProcessPOSTMethod(JObject json)
    {
      if (json["lng"] == null) lng = "en";
      else lng = json["lng"].ToString();

      // The session is checked before the method field, so an expired session is reported even
      // when method is missing.
      var isTokenValidated = Helpers.TokenValidate(wd, requestJsonToken, out sessionToken);
      if (!isTokenValidated) return Ok(wd);

      if (json["method"] == null) return BadRequest("Method missing");
      string method = json["method"].ToString();
      switch (method)
      {
        case "getStats":
          return GetStats(json);
      }

      return NotFound();
    }

    #region Methods
    private IHttpActionResult GetStats(JObject json)
    {
      try
      {
        // getStats takes no params, so the request body needs only method.
        var fr = Dashboard.GetStats();

        wd.value = fr.returnObject;
        wd.succeed = fr.succeed;
        wd.error = fr.error;

        return Ok(wd);
      }
      catch (Exception ex)
      {
        wd.succeed = false;
        wd.value = null;
        wd.error = ex.Message;

        return Ok(wd);
      }
    }
    #endregion Methods
  }
}
