/*
 * Exposes address validation and address-validation job operations through one POST endpoint that
 * dispatches on a "method" name in the JSON body. Post checks the request's JWT and keeps its
 * payload. ProcessPOSTMethod sets the language, turns that payload into a session token and picks
 * a handler. Each handler reads its arguments from the body's "params" object, calls Addresses or
 * AddressValidationJob and copies the FunctionResult into the shared WireData reply. The fields
 * carry state from Post through ProcessPOSTMethod to the handlers, so the handlers depend on that
 * order of calls. Failures inside a handler come back as HTTP 200 with succeed false; a failed JWT
 * check or a missing method gives 400 and an unknown method gives 404.
 */
using Valrabex.Common;
using Avalara.AvaTax.RestClient;
using Avatax.Biz;
using Avatax.Biz.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Http;

namespace Avatax.WebApi.Controllers
{
    public class AddressesController : ApiController
    {
        /// <summary>
        /// Decoded JWT payload saved by Post, later handed to Helpers.TokenValidate to produce
        /// sessionToken.
        /// </summary>
        JObject requestJsonToken;
        /// <summary>
        /// Reply object created in Post; each handler sets succeed, value and error on it and
        /// returns it wrapped in Ok.
        /// </summary>
        WireData wd;
        /// <summary>
        /// Set by Helpers.TokenValidate in ProcessPOSTMethod; only Delete, SaveJobWithItems,
        /// Schedule and Stop pass it on to the business layer.
        /// </summary>
        Token sessionToken;
        /// <summary>
        /// Language code used for Lang.Translate error messages; "en" when the body has no "lng"
        /// key.
        /// </summary>
        string lng;

        [HttpPost]
        public async Task<IHttpActionResult> Post()
        {
            // wd is created before anything else so that the catch below and every later step have
            // a reply object to fill.
            wd = new WireData();
            string error;
            string payload;
            // A failed JWT check ends the request with HTTP 400 carrying the validator's error
            // text, before the body is even read.
            if (!JwtToken.Validate(this.Request, out payload, out error))
            {
                return BadRequest(error);
            }
            // This parse sits outside the try, so a payload that is not a JSON object does not
            // become the "Invalid request" reply below.
            requestJsonToken = JObject.Parse(payload);
            var content = await Request.Content.ReadAsStringAsync();
            try
            {
                // A body that is not a JSON object makes JObject.Parse throw, and the catch
                // answers with HTTP 200, succeed false and a fixed "Invalid request" text instead
                // of the exception message.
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
            // lng is set before anything else in the dispatch so every later parameterMissing
            // message can be translated; it falls back to "en".
            if (json["lng"] == null)
                lng = "en";
            else
                lng = json["lng"].ToString();
            // When the session token check fails, wd is returned as Helpers.TokenValidate left it,
            // with HTTP 200; only after a valid token is a missing "method" reported as 400.
            if (!Helpers.TokenValidate(wd, requestJsonToken, out sessionToken))
                return Ok(wd);
            else if (json["method"] == null)
                return BadRequest("Method missing");
            // Method names are matched as exact, case-sensitive strings; for example "Find" does
            // not reach Find and yields 404.
            switch (json["method"].ToString())
            {
                // Only the two address lookups are awaited; every job operation below runs
                // synchronously.
                case "addressValidate":
                    return await AddressValidate(json);
                case "bpAddressesFind":
                    return await BPAddressesFind(json);
                case "delete":
                    return Delete(json);
                case "find":
                    return Find(json);
                case "getOneWithItems":
                    return GetOneWithItems(json);
                case "getOneWithItemsStats":
                    return GetOneWithItemsStats(json);
                case "itemsGet":
                    return ItemsGet(json);
                case "itemsResetOnError":
                    return ItemsResetOnError(json);
                case "itemsResetToPending":
                    return ItemsResetToPending(json);
                case "saveJobWithItems":
                    return SaveJobWithItems(json);
                case "schedule":
                    return Schedule(json);
                case "stop":
                    return Stop(json);
                default:
                    return NotFound();
            }
        }
        async Task<IHttpActionResult> AddressValidate(JObject json)
        {
            try
            {
                // Each handler follows the same steps: require "params", re-parse it as its own
                // JObject, require the handler's keys, call the business layer and copy the result
                // into wd. Because of the re-parse, a "params" value that is not a JSON object
                // throws and ends in the catch with the parser's message.
                if (json["params"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));
                json = JObject.Parse(json["params"].ToString());
                if (json["item"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "item")));
                // Newtonsoft binds "item" to AddressValidationItem; properties absent from the
                // JSON keep their default values.
                AddressValidationItem item = JsonConvert.DeserializeObject<AddressValidationItem>(json["item"].ToString());
                // No settings and no client are passed, so the resolver gets no preloaded settings
                // or connection from here.
                FunctionResult fr = await Addresses.AvataxResolveAddress(item, null, null);
                // The FunctionResult is copied field by field, so a failed resolve still returns
                // HTTP 200 and the caller must read succeed and error.
                wd.value = fr.returnObject;
                wd.succeed = fr.succeed;
                wd.error = fr.error;
                return Ok(wd);
            }
            catch (Exception ex)
            {
                // Any exception, including a failed deserialization or a failed address call, is
                // reported as HTTP 200 with succeed false and the exception's message.
                wd.succeed = false;
                wd.value = null;
                wd.error = ex.Message;
                return Ok(wd);
            }
        }
        async Task<IHttpActionResult> BPAddressesFind(JObject json)
        {
            try
            {
                if (json["params"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));
                json = JObject.Parse(json["params"].ToString());
                if (json["filters"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "filters")));
                // The whole "filters" object is bound to AddressFiltersModel in one step, unlike
                // Find below, which reads each filter key by hand.
                AddressFiltersModel filters = JsonConvert.DeserializeObject<AddressFiltersModel>(json["filters"].ToString());
                FunctionResult fr = await Addresses.BPAddressFind(filters);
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
        IHttpActionResult Delete(JObject json)
        {
            try
            {
                if (json["params"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));
                json = JObject.Parse(json["params"].ToString());
                if (json["ids"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "ids")));
                // "ids" is read as a list of strings, so ["a","b"] becomes a two-item list;
                // anything that cannot be read that way throws into the catch.
                FunctionResult fr = AddressValidationJob.Delete(sessionToken, JsonConvert.DeserializeObject<List<string>>(json["ids"].ToString()));
                // value is true whether or not the delete succeeded, so callers must look at
                // succeed and error for the outcome.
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
                // Each date key must be present. An empty string becomes DateTime.MinValue, and
                // any other value goes through Convert.ToDateTime with the server's current
                // culture. A missing key makes the indexer return null, so ToString throws and the
                // catch reports it.
                DateTime creationFromDate = json["filters"]["creationFromDate"].ToString() == "" ? DateTime.MinValue : Convert.ToDateTime(json["filters"]["creationFromDate"].ToString());
                DateTime creationToDate = json["filters"]["creationToDate"].ToString() == "" ? DateTime.MinValue : Convert.ToDateTime(json["filters"]["creationToDate"].ToString());
                DateTime scheduleFromDate = json["filters"]["scheduleFromDate"].ToString() == "" ? DateTime.MinValue : Convert.ToDateTime(json["filters"]["scheduleFromDate"].ToString());
                DateTime scheduleToDate = json["filters"]["scheduleToDate"].ToString() == "" ? DateTime.MinValue : Convert.ToDateTime(json["filters"]["scheduleToDate"].ToString());
                // id and status pass through as raw strings, while skip and take go through
                // Convert.ToInt32. For example, skip "20" and take "10" become 20 and 10. An empty
                // or non-numeric value throws FormatException into the catch.
                FunctionResult fr = AddressValidationJob.Find(json["filters"]["id"].ToString(), creationFromDate, creationToDate, scheduleFromDate, scheduleToDate, json["filters"]["status"].ToString(), Convert.ToInt32(json["filters"]["skip"].ToString()), Convert.ToInt32(json["filters"]["take"].ToString()));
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
        IHttpActionResult GetOneWithItemsStats(JObject json)
        {
            try
            {
                if (json["params"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));
                json = JObject.Parse(json["params"].ToString());
                if (json["id"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "id")));
                // Only the id string is forwarded; no session token is passed for this read.
                FunctionResult fr = AddressValidationJob.GetOneWithItemsStats(json["id"].ToString());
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
        IHttpActionResult GetOneWithItems(JObject json)
        {
            try
            {
                if (json["params"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));
                json = JObject.Parse(json["params"].ToString());
                if (json["id"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "id")));
                FunctionResult fr = AddressValidationJob.GetOneWithItems(json["id"].ToString());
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
        IHttpActionResult ItemsGet(JObject json)
        {
            try
            {
                if (json["params"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));
                json = JObject.Parse(json["params"].ToString());
                if (json["jobId"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "jobId")));
                if (json["status"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "status")));
                // Both jobId and status must be present; they are forwarded as strings with no
                // check on their values.
                FunctionResult fr = AddressValidationJob.ItemsGet(json["jobId"].ToString(), json["status"].ToString());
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
        IHttpActionResult ItemsResetOnError(JObject json)
        {
            try
            {
                if (json["params"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));
                json = JObject.Parse(json["params"].ToString());
                if (json["id"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "id")));
                // The reset is keyed by the id string alone, with no session token, unlike Delete
                // and Stop.
                FunctionResult fr = AddressValidationJob.ResetOnError(json["id"].ToString());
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
        IHttpActionResult ItemsResetToPending(JObject json)
        {
            try
            {
                if (json["params"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));
                json = JObject.Parse(json["params"].ToString());
                if (json["id"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "id")));
                FunctionResult fr = AddressValidationJob.ResetToPending(json["id"].ToString());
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
        IHttpActionResult SaveJobWithItems(JObject json)
        {
            try
            {
                if (json["params"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));
                json = JObject.Parse(json["params"].ToString());
                if (json["job"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "job")));
                if (json["items"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "items")));
                FunctionResult fr = new FunctionResult();
                // job and items are deserialized separately before the save call, so bad JSON in
                // either one throws before SaveWithItems runs.
                AddressValidationJob job = JsonConvert.DeserializeObject<AddressValidationJob>(json["job"].ToString());
                List<AddressValidationItem> items = JsonConvert.DeserializeObject<List<AddressValidationItem>>(json["items"].ToString());
                fr = AddressValidationJob.SaveWithItems(sessionToken, job, items, true);
                // As in Delete, value is a plain true regardless of whether the save succeeded.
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
        IHttpActionResult Schedule(JObject json)
        {
            try
            {
                if (json["params"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));
                json = JObject.Parse(json["params"].ToString());
                if (json["item"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "item")));
                FunctionResult fr = new FunctionResult();
                // Here the "item" key is bound to a whole AddressValidationJob.
                AddressValidationJob item = JsonConvert.DeserializeObject<AddressValidationJob>(json["item"].ToString());
                fr = AddressValidationJob.Schedule(sessionToken, item);
                // Unlike SaveJobWithItems, Schedule and Stop return the business layer's result object in
                // value, not a plain true.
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
        IHttpActionResult Stop(JObject json)
        {
            try
            {
                if (json["params"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));
                json = JObject.Parse(json["params"].ToString());
                if (json["id"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "id")));
                // Stop needs only the job id string plus the caller's session token.
                FunctionResult fr = AddressValidationJob.Stop(sessionToken, json["id"].ToString());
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
