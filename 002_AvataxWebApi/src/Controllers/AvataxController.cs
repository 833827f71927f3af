/*
 * Exposes tax calculation for a document to clients holding a valid JWT. Post verifies the bearer
 * token and parses the body; ProcessPOSTMethod re-checks the session and puts a refreshed JWT on
 * the shared wd. It then dispatches calculateDocumentTax, which passes params.id to
 * Biz.Avatax.CalculateTax and copies its result into the same wd.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Web;
using Avatax.Biz;
using System.Web.Http;
using Valrabex.Common;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;


namespace Avatax.WebApi.Controllers
{
  public class AvataxController : ApiController
  {
    /// <summary>
    /// Decoded JWT payload, set in Post before ProcessPOSTMethod reads its id.
    /// </summary>
    private JObject requestJsonToken;
    /// <summary>
    /// Response envelope shared across the request: session validation writes jwt, and the handler
    /// writes value, succeed and error.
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
      if (!JwtToken.Validate(Request, out payload, out error))
        return BadRequest(error);

      this.requestJsonToken = JObject.Parse(payload);
      // Get request body
      string content = await Request.Content.ReadAsStringAsync();
      try
      {
        JObject json = JObject.Parse(content);
        // Exceptions from session validation, such as a payload without id, end here as "Invalid
        // request"; the handler catches its own.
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

      var isTokenValidated = Helpers.TokenValidate(wd, requestJsonToken, out sessionToken);
      if (!isTokenValidated) return Ok(wd);

      if (json["method"] == null) return BadRequest("Method missing");
      string method = json["method"].ToString();
      switch (method)
      {
        case "calculateDocumentTax":
          return await CalculateDocumentTax(json);
      }

      // Unknown methods give 404, unlike a missing method, which gives 400.
      return NotFound();
    }

    #region Methods

    private async Task<IHttpActionResult> CalculateDocumentTax(JObject json)
    {
      try
      {
        if (json["params"] == null)
          return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));

        json = JObject.Parse(json["params"].ToString());
        // A params object without id throws here and is reported as the exception message with
        // succeed false.
        var frAvalaraNtAPI = await Biz.Avatax.CalculateTax(json["id"].ToString());
        wd.value = frAvalaraNtAPI.returnObject;
        wd.succeed = frAvalaraNtAPI.succeed;
        wd.error = frAvalaraNtAPI.error;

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
