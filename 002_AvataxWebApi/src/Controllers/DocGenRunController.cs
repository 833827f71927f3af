/*
 * Serves one POST endpoint that manages document-generation runs. Post checks the request's JWT
 * and parses the body as a JSON object. ProcessPOSTMethod then sets the language, validates the
 * session token and dispatches on the body's method string. Each handler unpacks params, calls
 * DocGenRun or DocGenRunDoc, and copies the FunctionResult into the shared WireData reply. State
 * moves through fields: wd is created in Post, and lng and sessionToken are set in
 * ProcessPOSTMethod before any handler reads them. Failures inside handlers still come back as
 * HTTP 200 with succeed false.
 */
using Valrabex.Common;
using Avatax.Biz;
using Avatax.Biz.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

namespace Avatax.WebApi.Controllers
{
    public class DocGenRunController : ApiController
    {
        /// <summary>
        /// Claims parsed from the validated JWT payload; Helpers.TokenValidate turns them into
        /// sessionToken.
        /// </summary>
        private JObject requestJsonToken;
        /// <summary>
        /// Reply envelope for the request. It is built in Post, may be filled with a failure by
        /// Helpers.TokenValidate, and is otherwise filled by the chosen handler.
        /// </summary>
        private WireData wd;
        private Token sessionToken;
        /// <summary>
        /// Language code used by Lang.Translate for the parameterMissing text in every handler.
        /// </summary>
        private string lng;
        [HttpPost]
        public async Task<IHttpActionResult> Post()
        {
            // Created first so every later exit, including the catch below, has an envelope to
            // fill.
            wd = new WireData();

            // A failed JWT check ends the request with HTTP 400 and the validator's error text,
            // before the body is even read.
            if (!JwtToken.Validate(this.Request, out var payload, out var error))
                return BadRequest(error);

            // The payload arrives as text and is parsed here, outside the try below, then kept for
            // the token check in ProcessPOSTMethod.
            requestJsonToken = JObject.Parse(payload);

            var content = await Request.Content.ReadAsStringAsync();
            // Catches a body that is not a JSON object (empty, malformed, or an array) and any
            // exception ProcessPOSTMethod lets out. The client gets HTTP 200, succeed false and
            // the fixed text Invalid request, not the exception's message.
            try
            {
                JObject json = JObject.Parse(content);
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
        /// <summary>
        /// Order matters: lng is set first because handlers build error text with it, and the token
        /// check runs before dispatch so no handler runs without sessionToken. A failed check
        /// returns HTTP 200 with whatever TokenValidate wrote into wd.
        /// </summary>
        private IHttpActionResult ProcessPOSTMethod(JObject json)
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
            // The string match is exact and case-sensitive, so "Add" or "getone" fall through to
            // NotFound (HTTP 404), while a missing method key already got HTTP 400 above.
            switch (json["method"].ToString())
            {
                case "add":
                    return Add(json);
                case "delete":
                    return Delete(json);
                case "duplicate":
                    return Duplicate(json);
                case "documentsGet":
                    return DocumentsGet(json);
                case "documentsResetOnError":
                    return DocumentsResetOnError(json);
                case "documentsResetToPending":
                    return DocumentsResetToPending(json);
                case "find":
                    return Find(json);
                case "getOne":
                    return GetOne(json);
                case "getOneWithDocuments":
                    return GetOneWithDocuments(json);
                case "getOneWithDocumentsStats":
                    return GetOneWithDocumentsStats(json);
                case "save":
                    return Save(json);
                case "saveWithDocuments":
                    return SaveWithDocuments(json);
                case "schedule":
                    return Schedule(json);
                case "stop":
                    return Stop(json);
                default:
                    return NotFound();
            }
        }
        /// <summary>
        /// Only this handler calls an instance method (item.Add) on the deserialized run; the
        /// others use static DocGenRun members.
        /// </summary>
        private IHttpActionResult Add(JObject json)
        {
            try
            {
                if (json["params"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));
                // params is re-parsed from its string form, so it must be a JSON object or a string
                // holding one; any other value throws and lands in the catch.
                json = JObject.Parse(json["params"].ToString());
                if (json["item"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "item")));
                FunctionResult fr;
                // Json.NET maps the item's properties onto DocGenRun. Properties the client leaves
                // out keep their defaults, and by default unknown ones are ignored.
                DocGenRun item = JsonConvert.DeserializeObject<DocGenRun>(json["item"].ToString());
                fr = item.Add(sessionToken);
                // Value is set to true whatever fr.succeed says, so clients must read succeed and
                // error to learn the outcome.
                wd.value = true;
                wd.succeed = fr.succeed;
                wd.error = fr.error;
                return Ok(wd);
            }
            catch (Exception e)
            {
                // Any exception, such as params that is neither an object nor object text, or an
                // item that will not deserialize, is answered with HTTP 200 and the exception's
                // message in error.
                wd.succeed = false;
                wd.value = null;
                wd.error = e.Message;
                return Ok(wd);
            }
        }
        private IHttpActionResult Duplicate(JObject json)
        {
            try
            {
                if (json["params"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));
                // Params is parsed again from its text form, as in Add.
                json = JObject.Parse(json["params"].ToString());
                FunctionResult fr;
                // Neither sourceId nor newId is checked first. If either key is absent, the
                // indexer yields null and ToString throws, so the client sees that exception's
                // message instead of the parameterMissing text.
                fr = DocGenRun.Duplicate(sessionToken, json["sourceId"].ToString(), json["newId"].ToString());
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
        //Find method used for search functionality
        private IHttpActionResult Find(JObject json)
        {
            try
            {
                if (json["params"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));
                json = JObject.Parse(json["params"].ToString());
                // Filters must be a JSON object, because the lines below index into it by key.
                if (json["filters"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "filters")));
                // Each date key must be present. An empty string, or a JSON null whose ToString is
                // empty, becomes DateTime.MinValue; any other text goes through Convert.ToDateTime
                // under the server's current culture, and text that does not parse throws into the
                // catch.
                DateTime creationFromDate = json["filters"]["creationFromDate"].ToString() == ""? DateTime.MinValue : Convert.ToDateTime(json["filters"]["creationFromDate"].ToString());
                DateTime creationToDate = json["filters"]["creationToDate"].ToString() == ""? DateTime.MinValue : Convert.ToDateTime(json["filters"]["creationToDate"].ToString());
                DateTime scheduleFromDate = json["filters"]["scheduleFromDate"].ToString() == ""? DateTime.MinValue : Convert.ToDateTime(json["filters"]["scheduleFromDate"].ToString());
                DateTime scheduleToDate = json["filters"]["scheduleToDate"].ToString() == ""? DateTime.MinValue : Convert.ToDateTime(json["filters"]["scheduleToDate"].ToString());
                // Id, status, skip and take must all be present. Skip and take go through
                // Convert.ToInt32, so "20" gives 20, while "" or "abc" throws FormatException and
                // the client gets that message. The search result is returned as value.
                FunctionResult fr = DocGenRun.Find(json["filters"]["id"].ToString(), creationFromDate, creationToDate, scheduleFromDate, scheduleToDate, json["filters"]["status"].ToString(), Convert.ToInt32(json["filters"]["skip"].ToString()), Convert.ToInt32(json["filters"]["take"].ToString()));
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
        private IHttpActionResult GetOne(JObject json)
        {
            try
            {
                if (json["params"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));
                json = JObject.Parse(json["params"].ToString());
                if (json["id"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "id")));
                // The id is passed on as text whatever its JSON type, so 42 and "42" reach GetOne
                // the same way. The returnObject becomes value.
                FunctionResult fr = DocGenRun.GetOne(json["id"].ToString());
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
        private IHttpActionResult GetOneWithDocuments(JObject json)
        {
            try
            {
                if (json["params"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));
                json = JObject.Parse(json["params"].ToString());
                if (json["id"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "id")));
                // Same contract as GetOne; only the DocGenRun call differs, and its returnObject
                // is sent back as value.
                FunctionResult fr = DocGenRun.GetOneWithDocuments(json["id"].ToString());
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
        private IHttpActionResult GetOneWithDocumentsStats(JObject json)
        {
            try
            {
                if (json["params"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));
                json = JObject.Parse(json["params"].ToString());
                if (json["id"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "id")));
                // Same contract as GetOne, with the id passed to GetOneWithDocumentsStats.
                FunctionResult fr = DocGenRun.GetOneWithDocumentsStats(json["id"].ToString());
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
        private IHttpActionResult SaveWithDocuments(JObject json)
        {
            try
            {
                // Logged on entry, before any parameter check, so the log records the request even
                // when it is rejected as incomplete.
                Common.Log.Info("Received request for SaveWithDocuments");
                if (json["params"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));
                json = JObject.Parse(json["params"].ToString());
                if (json["item"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "items")));
                // Both item and documents are required; either one missing stops the request
                // before anything is deserialized.
                if (json["documents"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "documents")));
                FunctionResult fr;
                DocGenRun item = JsonConvert.DeserializeObject<DocGenRun>(json["item"].ToString());
                // Documents must be a JSON array of DocGenRunDoc objects; an object or a scalar
                // here makes deserialization throw into the catch.
                List<DocGenRunDoc>documents = JsonConvert.DeserializeObject<List<DocGenRunDoc>>(json["documents"].ToString());
                // Run and documents go to one call together with a literal true whose meaning is
                // defined by DocGenRun.SaveWithDocuments.
                fr = DocGenRun.SaveWithDocuments(sessionToken, item, documents, true);
                // As in Add, value is true even when fr.succeed is false.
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
        private IHttpActionResult Save(JObject json)
        {
            try
            {
                if (json["params"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));
                json = JObject.Parse(json["params"].ToString());
                if (json["item"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "items")));
                FunctionResult fr;
                DocGenRun item = JsonConvert.DeserializeObject<DocGenRun>(json["item"].ToString());
                // Unlike Add, the item goes through the static DocGenRun.Save with the session
                // token as an argument.
                fr = DocGenRun.Save(sessionToken, item);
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
        private IHttpActionResult Schedule(JObject json)
        {
            try
            {
                if (json["params"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));
                json = JObject.Parse(json["params"].ToString());
                if (json["item"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "item")));
                FunctionResult fr;
                DocGenRun item = JsonConvert.DeserializeObject<DocGenRun>(json["item"].ToString());
                fr = DocGenRun.Schedule(sessionToken, item);
                // Schedule's returnObject is sent back as value rather than true, so the client
                // receives what the scheduling call produced.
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
        private IHttpActionResult Stop(JObject json)
        {
            try
            {
                if (json["params"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));
                json = JObject.Parse(json["params"].ToString());
                if (json["id"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "id")));
                FunctionResult fr;
                // Only the id is needed; it is passed as text together with the session token, and
                // the returnObject is sent back as value.
                fr = DocGenRun.Stop(sessionToken, json["id"].ToString());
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
        private IHttpActionResult Delete(JObject json)
        {
            try
            {
                if (json["params"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));
                json = JObject.Parse(json["params"].ToString());
                if (json["ids"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "ids")));
                FunctionResult fr;
                // Ids must be a JSON array of strings, or a string holding one: ["r1","r2"] gives
                // a two-item list. A bare non-array string such as "r1" fails to deserialize and
                // lands in the catch.
                fr = DocGenRun.Delete(sessionToken, JsonConvert.DeserializeObject<List<string>>(json["ids"].ToString()));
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
        private IHttpActionResult DocumentsGet(JObject json)
        {
            try
            {
                if (json["params"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));
                json = JObject.Parse(json["params"].ToString());
                if (json["runId"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "runId")));
                if (json["status"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "status")));
                // Both runId and status are required and passed as text; this handler does not
                // check which status values are allowed.
                FunctionResult fr = DocGenRun.DocumentsGet(json["runId"].ToString(), json["status"].ToString());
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
        /// <summary>
        /// Resets the run's documents in Error to Pending; params.id is the run's id (DocGenRunDoc
        /// filters the documents on DocGenRunId).
        /// </summary>
        private IHttpActionResult DocumentsResetOnError(JObject json)
        {
            try
            {
                if (json["params"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));
                json = JObject.Parse(json["params"].ToString());
                if (json["id"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "id")));
                // Calls DocGenRunDoc rather than DocGenRun, and sends its returnObject back as
                // value.
                FunctionResult fr = DocGenRunDoc.ResetOnError(json["id"].ToString());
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
        /// <summary>
        /// Same contract as DocumentsResetOnError, but every document of the run goes back to
        /// Pending, whatever its status.
        /// </summary>
        private IHttpActionResult DocumentsResetToPending(JObject json)
        {
            try
            {
                if (json["params"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));
                json = JObject.Parse(json["params"].ToString());
                if (json["id"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "id")));
                // Same request shape and reply as DocumentsResetOnError; only the DocGenRunDoc
                // call differs.
                FunctionResult fr = DocGenRunDoc.ResetToPending(json["id"].ToString());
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
    }
}
