using Valrabex.Common;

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
    /// <summary>
    /// Single POST endpoint for reconcile jobs: the body's "method" field selects the handler and
    /// "params" carries its arguments. Handlers report failure as a 200 response whose succeed is
    /// false, so callers must check succeed rather than the HTTP status.
    /// </summary>
    public class ReconcileJobController : ApiController
    {
        /// <summary>
        /// Request state shared between Post and the handlers. Web API creates a controller per
        /// request, so these are not shared across requests.
        /// </summary>
        private JObject requestJsonToken;
        private WireData wd;
        private Token sessionToken;
        private string lng;

        #region Controller Methods

        /// <summary>
        /// This is a response for the HTTP Post method, every time this method is called a service is called too
        /// </summary>
        [HttpPost]
        public async Task<IHttpActionResult> Post()
        {
            // Created before anything else because every handler and the catch below write into
            // this instance.
            wd = new WireData();
            JObject json;
            string error;
  
            string payload;
            // The token is checked before the body is read. A rejected token is the only case that
            // returns 400 with the validation error text.
            if (!JwtToken.Validate(Request, out payload, out error))
                return BadRequest(error);

            //Getting user session information inside the JWT from the apps
            requestJsonToken = JObject.Parse(payload);
            var content = await Request.Content.ReadAsStringAsync();

            // Handlers catch their own exceptions, so this mainly catches a body that is not a
            // JSON object. It returns a fixed message rather than the exception text.
            try
            {

                json = JObject.Parse(content);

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

        #endregion

        #region POST methods processing

        /// <summary>
        ///  This method process the POST method received, making all the validations and redirecting to the operation asked
        /// </summary>
        private IHttpActionResult ProcessPOSTMethod(JObject json)
        {
            // Must run before any handler, because every parameterMissing message is translated
            // with lng. It defaults to "en" when absent.
            if (json["lng"] == null)
                lng = "en";
            else
                lng = json["lng"].ToString();

            // We validate the JWT token agains the session values 
            if (!Helpers.TokenValidate(wd, requestJsonToken, out sessionToken))
                return Ok(wd);

            //method is the external way to identify what operation will be available from this endpoint, it can be considerated the endpoint itself from a general point of view
            if (json["method"] == null)
                return BadRequest("Method missing");


            // Method names match exactly and are case-sensitive. Anything else falls through to
            // 404.
            switch (json["method"].ToString())
            {
                case "delete":
                    return Delete(json);
                case "documentsGet":
                    return DocumentsGet(json);
                case "documentsResetOnError":
                    return DocumentsResetOnError(json);
                case "find":
                    return Find(json);
                case "getOne":
                    return GetOne(json);
                case "getOneWithDocuments":
                    return GetOneWithDocuments(json);
                case "getDocumentsRefresh":
                    return GetDocumentsRefresh(json);
                case "getOneWithDocumentsStats":
                    return GetOneWithDocumentsStats(json);
                case "match":
                    return Match(json);
                case "reconcile":
                    return Reconcile(json);
                case "save":
                    return Save(json);
                case "saveWithDocuments":
                    return SaveWithDocuments(json);
                case "schedule":
                    return Schedule(json);
                case "stop":
                    return Stop(json);
                default:
                    break;
            }

            return NotFound();
        }

        
        #endregion

        



        /// <summary>
        /// Deletes a reconcile job and the associated documents.
        /// </summary>
        /// <param name="json">
        /// Must contain the following values in params
        ///     array ids - Ids of reconcile job to be deleted.
        /// </param>
        private IHttpActionResult Delete(JObject json)
        {
            try
            {
                if (json["params"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));

                // params may be an object or a string holding JSON text, since a string token's
                // ToString yields its raw value. An array or plain text makes Parse throw, and the
                // catch returns that message.
                json = JObject.Parse(json["params"].ToString());
                if (json["ids"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "ids")));

                // ids may likewise be a JSON array or a string containing one, and must hold
                // strings.
                var result = ReconcileJob.Delete(sessionToken,
                                               JsonConvert.DeserializeObject<List<string>>(json["ids"].ToString()));
                // value is true even when the delete fails; only succeed and error carry the
                // outcome.
                wd.value = true;
                wd.succeed = result.succeed;
                wd.error = result.error;
                return Ok(wd);
            }
            catch (Exception ex)
            {
                // Any exception, including parse and deserialize errors, goes back as a 200
                // response with its message in error. This pattern repeats in every handler below.
                wd.succeed = false;
                wd.value = null;
                wd.error = ex.Message;
                return Ok(wd);
            }
        }

        /// <summary>
        /// Reads all documents associated with a Reconcile job
        /// </summary>
        /// <param name="json">
        /// Must contain the following values in params
        ///     string jobId - ID of the Reconcile job
        ///     string status - Reconcile status of the documents
        /// </param>
        private IHttpActionResult DocumentsGet(JObject json)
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

                // No session token is passed to this read; the session was still validated before
                // dispatch.
                var result = ReconcileJob.DocumentsGet(json["jobId"].ToString(), json["status"].ToString());
                wd.value = result.returnObject;
                wd.succeed = result.succeed;
                wd.error = result.error;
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

        /// <summary>
        /// Reset the status of the job's documents in Error to None.
        /// </summary>
        /// <param name="json">
        /// Must contain the following values in params
        ///         id - Id of the Reconcile job.        
        /// </param>
        private IHttpActionResult DocumentsResetOnError(JObject json)
        {
            try
            {
                if (json["params"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));

                json = JObject.Parse(json["params"].ToString());
                if (json["id"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "id")));

                // This goes through ReconcileDocument, not ReconcileJob, and takes the job id.
                var result = ReconcileDocument.ResetOnError(json["id"].ToString());
                wd.value = result.returnObject;
                wd.succeed = result.succeed;
                wd.error = result.error;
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

        /// <summary>
        /// Finds Reconcile jobs based on the filter information.
        /// </summary>
        /// <param name="json">
        /// Must contain the following values in params
        ///     string filters - Stringified json containing all the filter values as given in filters portion. 
        /// </param>
        private IHttpActionResult Find(JObject json)
        {
            DateTime tempDateValue;
            // An absent or unparsable date leaves DateTime.MinValue in place instead of failing
            // the request.
            DateTime creationFromDate = DateTime.MinValue, creationToDate = DateTime.MinValue, scheduleFromDate = DateTime.MinValue, scheduleToDate = DateTime.MinValue;
            try
            {
                if (json["params"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));

                json = JObject.Parse(json["params"].ToString());
                if (json["filters"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "filters")));

                // From here json is the filters object, so id, status, skip and take are read from
                // filters, not from params.
                json = JObject.Parse(json["filters"].ToString());

                if (json["creationFromDate"] != null)
                {
                    // TryParse reads the text with the current culture, so the accepted formats
                    // depend on the server's culture.
                    if (DateTime.TryParse(json["creationFromDate"].ToString(), out tempDateValue))
                        creationFromDate = tempDateValue;
                }

                if (json["creationToDate"] != null)
                {
                    if (DateTime.TryParse(json["creationToDate"].ToString(), out tempDateValue))
                        creationToDate = tempDateValue;
                }

                if (json["scheduleFromDate"] != null)
                {
                    if (DateTime.TryParse(json["scheduleFromDate"].ToString(), out tempDateValue))
                        scheduleFromDate = tempDateValue;
                }

                if (json["scheduleToDate"] != null)
                {
                    if (DateTime.TryParse(json["scheduleToDate"].ToString(), out tempDateValue))
                        scheduleToDate = tempDateValue;
                }

                // id, status, skip and take have no presence check. If one is absent, ToString
                // throws NullReferenceException, and a non-numeric skip or take makes
                // Convert.ToInt32 throw FormatException. Both reach the catch.
                var result = ReconcileJob.Find(json["id"].ToString(),
                                            creationFromDate, creationToDate, scheduleFromDate, scheduleToDate,
                                             json["status"].ToString(), Convert.ToInt32(json["skip"].ToString()),
                                             Convert.ToInt32(json["take"].ToString()));

                wd.value = result.returnObject;
                wd.succeed = result.succeed;
                wd.error = result.error;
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

        /// <summary>
        /// Gets an item to be updated
        /// </summary>
        /// <param name="json">
        /// Must contain the following values in params
        ///     string id - Id of the item
        /// </param>
        private IHttpActionResult GetOne(JObject json)
        {
            try
            {
                if (json["params"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));

                json = JObject.Parse(json["params"].ToString());
                if (json["id"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "id")));

                var result = ReconcileJob.GetOne(json["id"].ToString());

                wd.value = result.returnObject;
                wd.succeed = result.succeed;
                wd.error = result.error;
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

        /// <summary>
        /// Gets a reconcile job and associated documents.
        /// </summary>
        /// <param name="json">
        /// Must contain the following values in params
        ///     string id - Id of reconcile job to get existing values.        
        /// </param>
        private IHttpActionResult GetOneWithDocuments(JObject json)
        {
            try
            {
                if (json["params"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));

                json = JObject.Parse(json["params"].ToString());
                if (json["id"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "id")));

                var result = ReconcileJob.GetOneWithDocuments(json["id"].ToString());
                wd.value = result.returnObject;
                wd.succeed = result.succeed;
                wd.error = result.error;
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

        /// <summary>
        /// Reads the documents of a Reconcile job from the given date
        /// </summary>
        /// <param name="json">
        /// Must contain the following values in params
        ///     string jobId - ID of the job
        ///     DateTime fromDate - Range start date
        /// </param>
        private IHttpActionResult GetDocumentsRefresh(JObject json)
        {
            try
            {
                if (json["params"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));

                json = JObject.Parse(json["params"].ToString());
                if (json["jobId"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "jobId")));
                if (json["fromDate"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "fromDate")));

                // Unlike Find, an unparsable fromDate throws FormatException and fails the
                // request. An ISO date string becomes a date token during JObject.Parse, so
                // ToString reformats it in the current culture without fractional seconds before
                // Convert.ToDateTime reads it back.
                var result = ReconcileJob.GetDocumentsRefresh(json["jobId"].ToString(), Convert.ToDateTime(json["fromDate"].ToString()));
                wd.value = result.returnObject;
                wd.succeed = result.succeed;
                wd.error = result.error;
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

        /// <summary>
        /// Gets a reconcile job and associated documents stats
        /// </summary>
        /// <param name="json">
        /// Must contain the following values in params
        ///     string id - Id of reconcile job to get existing values.        
        /// </param>
        private IHttpActionResult GetOneWithDocumentsStats(JObject json)
        {
            try
            {
                if (json["params"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));

                json = JObject.Parse(json["params"].ToString());
                if (json["id"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "id")));

                var result = ReconcileJob.GetOneWithDocumentsStats(json["id"].ToString());
                wd.value = result.returnObject;
                wd.succeed = result.succeed;
                wd.error = result.error;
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

        /// <summary>
        /// Matches documents of a job
        /// </summary>
        /// <param name="json">
        /// Must contain the following values in params
        ///     string jobId - ID of the job
        ///     string documentIds - List of documents keys as json string
        /// </param>
        private IHttpActionResult Match(JObject json)
        {
            try
            {
                if (json["params"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));

                json = JObject.Parse(json["params"].ToString());
                if (json["jobId"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "id")));
                if (json["documentIds"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "documentIds")));


                // documentIds may be a JSON array or a string containing one; each entry must be a
                // string.
                var result = ReconcileJob.Match(json["jobId"].ToString(), JsonConvert.DeserializeObject<List<string>>(json["documentIds"].ToString()));

                wd.value = result.returnObject;
                wd.succeed = result.succeed;
                wd.error = result.error;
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

        /// <summary>
        /// Reconciles job with document
        /// </summary>
        /// <param name="json">
        /// Must contain the following values in params
        ///     string jobId - ID of the job
        ///     string mode - Reconcile or Adjust
        ///     string documentIds - List of documents keys as json string
        /// </param>
        private IHttpActionResult Reconcile(JObject json)
        {
            try
            {
                if (json["params"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));

                json = JObject.Parse(json["params"].ToString());
                if (json["jobId"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "id")));
                if (json["mode"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "mode")));
                if (json["documentIds"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "documentIds")));


                ReconcileJobModel.ReconcileModeType mode;
                // Enum.TryParse is case-sensitive here and also accepts numeric text, including
                // numbers with no named member. A failure returns a generic invalid request that
                // names no parameter.
                if (!Enum.TryParse<ReconcileJobModel.ReconcileModeType>(json["mode"].ToString(), out mode))
                    return Ok(WireData.GetInvalidRequest());
                var result = ReconcileJob.Reconcile(json["jobId"].ToString(), mode, JsonConvert.DeserializeObject<List<string>>(json["documentIds"].ToString()));

                wd.value = result.returnObject;
                wd.succeed = result.succeed;
                wd.error = result.error;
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

        /// <summary>
        /// Saves and add as a new item
        /// </summary>
        /// <param name="json">
        /// Must contain the following values in params
        ///     object item - Item to be inserted or updated
        /// </param>
        private IHttpActionResult Save(JObject json)
        {
            try
            {
                if (json["params"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));

                json = JObject.Parse(json["params"].ToString());
                if (json["item"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "items")));

                FunctionResult result;

                // Json.NET ignores item properties that ReconcileJob does not declare, and leaves
                // absent members at their defaults.
                var item = JsonConvert.DeserializeObject<ReconcileJob>(json["item"].ToString());
                result = ReconcileJob.Save(sessionToken, item);

                // value is fixed at true whatever Save returns; the outcome is only in succeed and
                // error.
                wd.value = true;
                wd.succeed = result.succeed;
                wd.error = result.error;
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

        /// <summary>
        /// Saves a new reconcile job and the associated documents.
        /// </summary>
        /// <param name="json">
        /// Must contain the following values in params
        ///     object item - Reconcile job information to be inserted or updated.
        ///     array documents - Documents associated with the job.
        /// </param>
        private IHttpActionResult SaveWithDocuments(JObject json)
        {
            try
            {
                if (json["params"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));

                json = JObject.Parse(json["params"].ToString());
                if (json["item"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "items")));
                if (json["documents"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "documents")));

                FunctionResult result;

                var item = JsonConvert.DeserializeObject<ReconcileJob>(json["item"].ToString());
                // Both item and documents must deserialize before anything is saved. A bad
                // documents value throws here, before SaveWithDocuments runs.
                var documents = JsonConvert.DeserializeObject<List<ReconcileDocument>>(json["documents"].ToString());
                result = ReconcileJob.SaveWithDocuments(sessionToken, item, documents);

                wd.value = true;
                wd.succeed = result.succeed;
                wd.error = result.error;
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

        /// <summary>
        /// Schedules a Reconcile job to run based on the schedule information.
        /// </summary>
        /// <param name="json">
        /// Must contain the following values in params
        ///     object item - Item to be scheduled
        /// </param>
        private IHttpActionResult Schedule(JObject json)
        {
            try
            {
                if (json["params"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));

                json = JObject.Parse(json["params"].ToString());
                if (json["item"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "item")));

                FunctionResult result;
                var item = JsonConvert.DeserializeObject<ReconcileJob>(json["item"].ToString());

                result = ReconcileJob.Schedule(sessionToken, item);
                // Unlike Save, this returns whatever Schedule produced in returnObject.
                wd.value = result.returnObject;
                wd.succeed = result.succeed;
                wd.error = result.error;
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

        /// <summary>
        /// Stops a job from running
        /// </summary>
        /// <param name="json">
        /// Must contain the following values in params
        ///     string id - Id of the item
        /// </param>
        private IHttpActionResult Stop(JObject json)
        {
            try
            {
                if (json["params"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));

                json = JObject.Parse(json["params"].ToString());
                if (json["id"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "id")));

                // The session token is passed so the stop runs under the caller's session, as with
                // Delete, Save and Schedule.
                var result = ReconcileJob.Stop(sessionToken, json["id"].ToString());

                wd.value = result.returnObject;
                wd.succeed = result.succeed;
                wd.error = result.error;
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
