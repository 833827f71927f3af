/*
 * Serves a POST endpoint for application settings and DI server settings. It uses the same JWT
 * check, JSON body parsing, lng and sessionToken setup and method-string dispatch as the other
 * controllers. The get, diServerSettingsGet, diServerCheckSapDbObjects and testSapConnection
 * handlers read nothing from the body beyond method. The two save handlers need params holding
 * item or data. Every handler relays a FunctionResult from Biz.Settings or Biz.DIServer in the
 * WireData envelope, as HTTP 200 even on failure.
 */
using Valrabex.Common;
using Avatax.Biz;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Web.Http;
using System.Threading.Tasks;

namespace Avatax.WebApi.Controllers
{
    public class SettingsController : ApiController
    {
        private JObject requestJsonToken;
        private WireData wd;
        private Token sessionToken;
        private string lng;
        [HttpPost]
        public async Task<IHttpActionResult> Post()
        {
            wd = new WireData();

            if (!JwtToken.Validate(this.Request, out var payload, out var error))
                return BadRequest(error);

            requestJsonToken = JObject.Parse(payload);

            var content = await Request.Content.ReadAsStringAsync();
            try
            {
                JObject json = JObject.Parse(content);
                // Awaited inside the try, so exceptions thrown while dispatching become the fixed
                // Invalid request reply.
                return await ProcessPOSTMethod(json);
            }
            catch(Exception)
            {
                wd.succeed = false;
                wd.value = null;
                wd.error = "Invalid request";
                return Ok(wd);
            }
        }
        /// <summary>
        /// Only testSapConnection is awaited; the other handlers run synchronously and their
        /// results are returned directly from the switch.
        /// </summary>
        private async Task<IHttpActionResult> ProcessPOSTMethod(JObject json)
        {
            if (json["lng"] == null) //Check whether client has sent lng parameter. If not use default language
                lng = "en";
            else
                lng = json["lng"].ToString();
            //Token validation
            if (!Helpers.TokenValidate(wd, requestJsonToken, out sessionToken)) //if not valid return failure message
                return Ok(wd);
            //decide which method to call, based on method parameter value
            if (json["method"] == null)
                return BadRequest("Method missing");
            switch (json["method"].ToString())
            {
                case "diServerSettingsGet":
                    return DIServerSettingsGet(json);
                case "diServerSettingsSave":
                    return DIServerSettingsSave(json);
                case "diServerCheckSapDbObjects":
                    return DIServerCheckSapDbObjects(json);
                case "get":
                    return Get(json);
                case "save":
                    return Save(json);
                case "testSapConnection":
                    return await TestSapConnection(json);
                default:
                    return NotFound();
            }
        }
        /// <summary>
        /// Takes no parameters, but like every case it runs only after ProcessPOSTMethod has
        /// accepted the session token.
        /// </summary>
        private IHttpActionResult DIServerSettingsGet(JObject json)
        {
            try
            {
                FunctionResult fr = Biz.Settings.DIServerSettingsGet();
                wd.value = fr.returnObject;
                wd.succeed = fr.succeed;
                wd.error = fr.error;
                return Ok(wd);
            }
            catch (Exception e)
            {
                wd.succeed = false;
                wd.value = null;
                wd.error = e.Message;
                return Ok(wd);
            }
        }
        private IHttpActionResult DIServerSettingsSave(JObject json)
        {
            try
            {
                if (json["params"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));
                json = JObject.Parse(json["params"].ToString());
                if (json["item"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "item")));
                FunctionResult fr;
                // Params.item must map onto DIServerSettingsModel. The save call's returnObject
                // goes back as value, unlike Save below, which always replies with true.
                Biz.Models.DIServerSettingsModel data = JsonConvert.DeserializeObject<Biz.Models.DIServerSettingsModel>(json["item"].ToString());
                fr = Biz.Settings.DIServerSettingsSave(sessionToken, data);
                wd.value = fr.returnObject;
                wd.succeed = fr.succeed;
                wd.error = fr.error;
                return Ok(wd);
            }
            catch(Exception e)
            {
                wd.succeed = false;
                wd.value = null;
                wd.error = e.Message;
                return Ok(wd);
            }
        }
        private async Task<IHttpActionResult> TestSapConnection(JObject json)
        {
            try
            {
                // The only awaited business call here; an exception thrown while awaiting it lands
                // in this catch with its message.
                FunctionResult fr = await Biz.Settings.TestSapConnection();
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
        private IHttpActionResult DIServerCheckSapDbObjects(JObject json)
        {
            try
            {
                // Dispatched for diServerCheckSapDbObjects; the call made is CreateObjects, and
                // its result is relayed as-is.
                FunctionResult fr = Biz.DIServer.DIServerSAPDbObjects.CreateObjects();
                wd.value = fr.returnObject;
                wd.succeed = fr.succeed;
                wd.error = fr.error;
                return Ok(wd);
            }
            catch (Exception e)
            {
                wd.succeed = false;
                wd.value = null;
                wd.error = e.Message;
                return Ok(wd);
            }
        }
        //GET: global settings available to all users.
        private IHttpActionResult Get(JObject json)
        {
            try
            {
                // Reads the global settings with no input from the body and returns the
                // returnObject as value.
                FunctionResult fr = Biz.Settings.Get();
                wd.value = fr.returnObject;
                wd.succeed = fr.succeed;
                wd.error = fr.error;
                return Ok(wd);
            }
            catch (Exception e)
            {
                wd.succeed = false;
                wd.value = null;
                wd.error = e.Message;
                return Ok(wd);
            }
        }
        private IHttpActionResult Save(JObject json)
        {
            try
            {
                if (json["params"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));
                json = JObject.Parse(json["params"].ToString());
                if (json["data"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "data")));
                FunctionResult fr;
                // The data member becomes a Biz.Settings instance, which the static
                // Biz.Settings.Save receives with the session token. Value is then set to true
                // whatever fr.succeed reports.
                Biz.Settings item = JsonConvert.DeserializeObject<Biz.Settings>(json["data"].ToString());
                fr = Biz.Settings.Save(sessionToken, item);
                wd.value = true;
                wd.succeed = fr.succeed;
                wd.error = fr.error;
                return Ok(wd);
            }
            catch (Exception e)
            {
                wd.succeed = false;
                wd.value = null;
                wd.error = e.Message;
                return Ok(wd);
            }
        }
    }
}
