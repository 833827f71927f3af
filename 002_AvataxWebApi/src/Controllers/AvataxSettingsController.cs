/*
 * Reads, saves and tests the stored AvaTax settings through one POST endpoint that dispatches on
 * the body's "method" value, after the same JWT and session-token checks as the other controllers.
 * Get and TestConnection read nothing from the body, while Save requires params.data. Each handler
 * copies its FunctionResult into the shared WireData reply and reports exceptions as HTTP 200 with
 * succeed false.
 */
using Valrabex.Common;
using Avatax.Biz;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;
using System.Web.Http;

namespace Avatax.WebApi.Controllers
{
    public class AvataxSettingsController : ApiController
    {
        JObject requestJsonToken;
        WireData wd;
        Token sessionToken;
        string lng;

        [HttpPost]
        public async Task<IHttpActionResult> Post()
        {
            wd = new WireData();
            string error;
            string payload;
            if (!JwtToken.Validate(this.Request, out payload, out error))
            {
                return BadRequest(error);
            }
            requestJsonToken = JObject.Parse(payload);
            var content = await Request.Content.ReadAsStringAsync();
            try
            {
                var json = JObject.Parse(content);
                return await ProcessPOSTMethod(json);
            }
            catch (Exception)
            {
                wd.succeed = false;
                wd.value = null;
                wd.error = "Invalid request";
                return Ok(wd);
            }
        }
        async Task<IHttpActionResult> ProcessPOSTMethod(JObject json)
        {
            if (json["lng"] == null)
                lng = "en";
            else
                lng = json["lng"].ToString();
            if (!Helpers.TokenValidate(wd, requestJsonToken, out sessionToken))
                return Ok(wd);
            else if (json["method"] == null)
                return BadRequest("Method missing");
            switch (json["method"].ToString())
            {
                // Only "get" is awaited; "save" and "testConnection" run synchronously.
                case "get":
                    return await Get(json);
                case "save":
                    return Save(json);
                case "testConnection":
                    return TestConnection(json);
                default:
                    return NotFound();
            }
        }
        async Task<IHttpActionResult> Get(JObject json)
        {
            try
            {
                // The json argument is never read here, so a "get" request needs no "params"
                // object.
                FunctionResult fr = await AvataxSettings.Get();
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
        IHttpActionResult Save(JObject json)
        {
            try
            {
                if (json["params"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));
                json = JObject.Parse(json["params"].ToString());
                if (json["data"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "data")));
                FunctionResult fr = new FunctionResult();
                // Settings come from the "data" key rather than "item"; the returned value is true
                // whether or not the save succeeded.
                AvataxSettings item = JsonConvert.DeserializeObject<AvataxSettings>(json["data"].ToString());
                fr = AvataxSettings.Save(sessionToken, item);
                wd.value = true;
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
        IHttpActionResult TestConnection(JObject json)
        {
            try
            {
                // TestConnection passes no session token and returns the business layer's result
                // object in value.
                FunctionResult fr = AvataxSettings.TestConnection();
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
    }
}
