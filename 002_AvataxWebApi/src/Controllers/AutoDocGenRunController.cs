/*
 * Exposes create, copy, search, read, update and delete operations for AutoDocGenRun records
 * through one POST endpoint that dispatches on the body's "method" value. Post checks the JWT and
 * keeps its payload. ProcessPOSTMethod then sets the language and session token and picks a
 * handler. Each handler reads its arguments from "params" and copies the FunctionResult into the
 * shared WireData reply. All handlers here are synchronous, so Post returns the dispatch result
 * without awaiting it.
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
    public class AutoDocGenRunController : ApiController
    {
        JObject requestJsonToken;
        WireData wd;
        /// <summary>
        /// Filled by Helpers.TokenValidate; Add, Duplicate, Save and Delete pass it on, while Find
        /// and GetOne do not use it.
        /// </summary>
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
                // ProcessPOSTMethod runs synchronously inside this try, so any exception it does
                // not catch itself also ends as the "Invalid request" reply.
                return ProcessPOSTMethod(json);
            }
            catch (Exception)
            {
                wd.succeed = false;
                wd.value = null;
                wd.error = "Invalid request";
                return Ok(wd);
            }
        }
        IHttpActionResult ProcessPOSTMethod(JObject json)
        {
            if (json["lng"] == null)
                lng = "en";
            else
                lng = json["lng"].ToString();
            // On a failed token check, wd is returned with HTTP 200 as the validator filled it; a
            // missing "method" is checked only afterwards and gives 400.
            if (!Helpers.TokenValidate(wd, requestJsonToken, out sessionToken))
                return Ok(wd);
            else if (json["method"] == null)
                return BadRequest("Method missing");
            // Matching is exact and case-sensitive; an unknown name returns 404.
            switch (json["method"].ToString())
            {
                case "add":
                    return Add(json);
                case "delete":
                    return Delete(json);
                case "duplicate":
                    return Duplicate(json);
                case "find":
                    return Find(json);
                case "getOne":
                    return GetOne(json);
                case "save":
                    return Save(json);
                default:
                    return NotFound();
            }
        }
        IHttpActionResult Add(JObject json)
        {
            try
            {
                if (json["params"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));
                json = JObject.Parse(json["params"].ToString());
                if (json["item"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "item")));
                FunctionResult fr = new FunctionResult();
                AutoDocGenRun item = JsonConvert.DeserializeObject<AutoDocGenRun>(json["item"].ToString());
                // Add is called on the deserialized instance, while Save below calls a static
                // method that takes the instance as an argument.
                fr = item.Add(sessionToken);
                // value is true even when Add fails; succeed and error carry the outcome.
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
        IHttpActionResult Duplicate(JObject json)
        {
            try
            {
                if (json["params"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));
                json = JObject.Parse(json["params"].ToString());
                FunctionResult fr = new FunctionResult();
                // Duplicate checks no keys inside "params". A missing "sourceId" or "newId" makes
                // ToString throw on null, and the catch returns that message with succeed false.
                fr = AutoDocGenRun.Duplicate(sessionToken, json["sourceId"].ToString(), json["newId"].ToString());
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
        IHttpActionResult Find(JObject json)
        {
            try
            {
                if (json["params"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));
                json = JObject.Parse(json["params"].ToString());
                if (json["filters"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "filters")));
                // All four filter keys must be present or the call throws into the catch. id and
                // enabled pass as strings, and skip and take go through Convert.ToInt32, so for
                // example "0" and "25" become 0 and 25. The last argument is always true here.
                FunctionResult fr = AutoDocGenRun.Find(json["filters"]["id"].ToString(), json["filters"]["enabled"].ToString(), Convert.ToInt32(json["filters"]["skip"].ToString()), Convert.ToInt32(json["filters"]["take"].ToString()), true);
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
        IHttpActionResult GetOne(JObject json)
        {
            try
            {
                if (json["params"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));
                json = JObject.Parse(json["params"].ToString());
                if (json["id"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "id")));
                // GetOne forwards only the id string, with no session token.
                FunctionResult fr = AutoDocGenRun.GetOne(json["id"].ToString());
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
                if (json["item"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "item")));
                FunctionResult fr = new FunctionResult();
                AutoDocGenRun item = JsonConvert.DeserializeObject<AutoDocGenRun>(json["item"].ToString());
                fr = AutoDocGenRun.Save(sessionToken, item);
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
        IHttpActionResult Delete(JObject json)
        {
            try
            {
                if (json["params"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));
                json = JObject.Parse(json["params"].ToString());
                if (json["id"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "id")));
                // Delete takes a single id string here, unlike the address job Delete that takes a
                // list of ids.
                FunctionResult fr = AutoDocGenRun.Delete(sessionToken, json["id"].ToString());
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
    }
}
