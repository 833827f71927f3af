/*
 * Serves lookup data to clients holding a valid JWT over one POST endpoint that dispatches on the
 * method field. Post checks the token signature and parses the body. ProcessPOSTMethod confirms
 * the session, which also stores a refreshed JWT on wd, and then calls one of four handlers. Each
 * handler awaits a call to Avatax.Biz.Data and copies its returnObject, succeed and error into wd,
 * turning exceptions into succeed false with the message. Only marketingUdfsGet reads params.
 */
using System;
using System.Web;
using Valrabex.Common;
using System.Web.Http;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Avatax.Biz;
using System.Threading.Tasks;

namespace Avatax.WebApi.Controllers
{
  public class DataController : ApiController
  {
    /// <summary>
    /// Decoded JWT payload; Helpers.TokenValidate reads its id to find the server-side session.
    /// </summary>
    private JObject requestJsonToken;
    /// <summary>
    /// Response envelope for this request, written first by session validation and then by the one
    /// handler that runs.
    /// </summary>
    private WireData wd;
    private Token sessionToken;
    private string lng;

    [HttpPost]
    public async Task<IHttpActionResult> Post()
    {
      wd = new WireData();

      //Validate JWT token
      string error, payload;
      // Any header failure returns 400 with the reason, e.g. "No authorization header" when none
      // is sent.
      if (!JwtToken.Validate(Request, out payload, out error))
        return BadRequest(error);

      this.requestJsonToken = JObject.Parse(payload);
      // Get request body
      string content = await Request.Content.ReadAsStringAsync();
      try
      {
        JObject json = JObject.Parse(content);
        // Body parse errors and exceptions from session validation end up as succeed false with
        // "Invalid request".
        return await ProcessPOSTMethod(json);
      }
      catch (Exception exp)
      {
        wd.succeed = false;
        wd.value = null;
        wd.error = "Invalid request";
        return Ok(wd);
      }
    }

    private async Task<IHttpActionResult> ProcessPOSTMethod(JObject json)
    {
      if (json["lng"] == null) lng = "en";
      else lng = json["lng"].ToString();

      // On failure, wd already holds the session error, so it is returned as is with HTTP 200.
      var isTokenValidated = Helpers.TokenValidate(wd, requestJsonToken, out sessionToken);
      if (!isTokenValidated) return Ok(wd);

      if (json["method"] == null) return BadRequest("Method missing");
      string method = json["method"].ToString();
      switch (method)
      {
        case "additionalExpensesGet":
          return await AdditionalExpensesGet(json);
        case "bpGroupsGet":
          return await BPGroupsGet(json);
        case "marketingUdfsGet":
          return await MarketingUdfsGet(json);
        case "sapCompanyInfoGet":
          return await SapCompanyInfoGet();
        default:
          return NotFound();
      }
    }

    #region Methods
    private async Task<IHttpActionResult> AdditionalExpensesGet(JObject json)
    {
      FunctionResult fr;
      try
      {
        fr = await Avatax.Biz.Data.AdditionalExpensesGet();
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
    private async Task<IHttpActionResult> BPGroupsGet(JObject json)
    {
      FunctionResult fr;
      try
      {
        fr = await Avatax.Biz.Data.BpGroupsGet();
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
    private async Task<IHttpActionResult> MarketingUdfsGet(JObject json)
    {
      FunctionResult fr;
      try
      {
        if (json["params"] == null)
          return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));

        // type must sit inside params, e.g. {"method":"marketingUdfsGet","params":{"type":...}},
        // and its value is passed on as a string.
        json = JObject.Parse(json["params"].ToString());
        if (json["type"] == null)
          return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "type")));
        fr = await Avatax.Biz.Data.MarketingUDFsGet(json["type"].ToString());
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
    private async Task<IHttpActionResult> SapCompanyInfoGet()
    {
      FunctionResult fr;
      try
      {
        fr = await Avatax.Biz.Data.SapCompanyInfoGet();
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
