/*
 * Handles authenticated POST requests for user records through one endpoint that picks an
 * operation from the body's "method" field. Post checks the JWT on the request and parses its
 * payload, then reads the body as JSON and passes it to ProcessPOSTMethod. ProcessPOSTMethod sets
 * the language, validates the session from the payload and dispatches to add, delete, find,
 * getOne, update or passwordChange. Each operation re-parses "params", calls the business layer
 * and copies its FunctionResult into the shared WireData envelope. Most failures come back as HTTP
 * 200 with succeed false and a message; a failed JWT check or a missing method gives 400, and an
 * unknown method gives 404.
 */
using System;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using Valrabex.Common;
using Avatax.Biz;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Avatax.WebApi.Controllers {
    public class UsersController : ApiController
    {
        /// <summary>
        /// Claims parsed from the validated JWT payload. Post sets them, and ProcessPOSTMethod
        /// hands them to Helpers.TokenValidate.
        /// </summary>
        JObject requestJsonToken;
        /// <summary>
        /// Response envelope created in Post. Every handler writes succeed, value and error into
        /// this one instance and returns it, so handlers rely on Post having run first in the same
        /// request.
        /// </summary>
        WireData wd;
        /// <summary>
        /// Filled by Helpers.TokenValidate and passed to the business calls that act on behalf of
        /// the caller.
        /// </summary>
        Token sessionToken;
        /// <summary>
        /// Language code for translated error messages. It is "en" when the body has no "lng".
        /// </summary>
        String lng;

        [HttpPost]
        public async System.Threading.Tasks.Task<IHttpActionResult> Post() {
            wd = new WireData();
            String error;
            String payload;
            // A JWT failure returns HTTP 400 with the validator's error text, unlike the later
            // failures, which return a 200 envelope.
            if (!JwtToken.Validate(Request, out payload, out error)) {
                return BadRequest(error);
            }
            requestJsonToken = JObject.Parse(payload);

            // The body is read only after the JWT check has passed.
            string content = await Request.Content.ReadAsStringAsync();
            try {
                JObject json = JObject.Parse(content);
                return ProcessPOSTMethod(json);
            } catch (Exception) {
                this.wd.succeed = false;
                this.wd.value = null;
                this.wd.error = "Invalid request";
                return Ok(wd);
            }
        }

        private IHttpActionResult ProcessPOSTMethod(JObject json) {
            if (json["lng"] == null) {
                this.lng = "en";
            } else {
                // ToString on a string token gives its raw text; for example, "lng":"de" yields
                // de.
                this.lng = json["lng"].ToString();
            }
            // Must run before dispatch, because the handlers pass sessionToken on. On failure, the
            // response is the envelope that was handed to TokenValidate.
            if (!Helpers.TokenValidate(this.wd, this.requestJsonToken, out sessionToken)) {
                return Ok(wd);
            }
            if (json["method"] == null) {
                return BadRequest("Method missing");
            }
            // The match is exact and case-sensitive, so "Add" falls through to NotFound (404).
            switch (json["method"].ToString()) {
                case "add": return this.Add(json);
                case "delete": return this.Delete(json);
                case "find": return this.Find(json);
                case "getOne": return this.GetOne(json);
                case "update": return this.Update(json);
                case "passwordChange": return this.PasswordChange(json);
            }
            return NotFound();
        }

        /// <summary>
        /// Deserializes params.item into a User and calls its Add with the session token. value is
        /// set to true on this path, so the outcome is carried only by succeed and error.
        /// </summary>
        private IHttpActionResult Add(JObject json) {
            try {
                if (json["params"] == null) {
                    // The translated "parameterMissing" text is used as a format string, with the
                    // key name as {0}. GetInvalidRequest builds a separate envelope, so wd stays
                    // unchanged.
                    return Ok(WireData.GetInvalidRequest(String.Format(Lang.Translate("parameterMissing", lng), "params")));
                }
                // "params" is turned back into text and parsed again as its own object. If
                // "params" is neither a JSON object nor a string holding one, this throws, and the
                // catch puts the exception message into the envelope.
                json = JObject.Parse(json["params"].ToString());
                if (json["item"] == null) {
                    return Ok(WireData.GetInvalidRequest(String.Format(Lang.Translate("parameterMissing", lng), "item")));
                }
                FunctionResult r;
                User item = JsonConvert.DeserializeObject<User>(json["item"].ToString());
                r = item.Add(sessionToken);
                wd.value = true;
                wd.succeed = r.succeed;
                wd.error = r.error;
                return Ok(wd);
            } catch (Exception e) {
                // Any exception from parsing, deserializing or the business call ends here. It is
                // returned as HTTP 200 with succeed false, value null and the exception's message.
                this.wd.succeed = false;
                this.wd.value = null;
                this.wd.error = e.Message;
                return Ok(wd);
            }
        }

        private IHttpActionResult Find(JObject json) {
            try {
                if (json["params"] == null) {
                    return Ok(WireData.GetInvalidRequest(String.Format(Lang.Translate("parameterMissing", lng), "params")));
                }
                json = JObject.Parse(json["params"].ToString());
                if (json["filters"] == null) {
                    return Ok(WireData.GetInvalidRequest(String.Format(Lang.Translate("parameterMissing", lng), "filters")));
                }
                FunctionResult r;
                // Reads id, skip and take from params.filters. skip and take go through
                // Convert.ToInt32 on their text, so {"skip":20,"take":10} gives 20 and 10.
                // Non-numeric text throws FormatException, and an absent key makes the chained
                // ToString throw; both end in the catch.
                r = Biz.User.Find(json["filters"]["id"].ToString(), Convert.ToInt32(json["filters"]["skip"].ToString()), Convert.ToInt32(json["filters"]["take"].ToString()));
                wd.value = r.returnObject;
                wd.succeed = r.succeed;
                wd.error = r.error;
                return Ok(wd);
            } catch (Exception e) {
                this.wd.succeed = false;
                this.wd.value = null;
                this.wd.error = e.Message;
                return Ok(wd);
            }
        }

        private IHttpActionResult GetOne(JObject json) {
            try {
                if (json["params"] == null) {
                    return Ok(WireData.GetInvalidRequest(String.Format(Lang.Translate("parameterMissing", lng), "params")));
                }
                json = JObject.Parse(json["params"].ToString());
                if (json["id"] == null) {
                    return Ok(WireData.GetInvalidRequest(String.Format(Lang.Translate("parameterMissing", lng), "id")));
                }
                FunctionResult r;
                // Fetches one user by params.id for the session. The business layer's returnObject
                // becomes the response value.
                r = Biz.User.Get(sessionToken, json["id"].ToString());
                wd.value = r.returnObject;
                wd.succeed = r.succeed;
                wd.error = r.error;
                return Ok(wd);
            } catch (Exception e) {
                this.wd.succeed = false;
                this.wd.value = null;
                this.wd.error = e.Message;
                return Ok(wd);
            }
        }

        private IHttpActionResult Update(JObject json) {
            try {
                if (json["params"] == null) {
                    return Ok(WireData.GetInvalidRequest(String.Format(Lang.Translate("parameterMissing", lng), "params")));
                }
                json = JObject.Parse(json["params"].ToString());
                if (json["item"] == null) {
                    return Ok(WireData.GetInvalidRequest(String.Format(Lang.Translate("parameterMissing", lng), "items")));
                }
                FunctionResult r;
                // Works like Add, but calls Update on the deserialized User, and value is likewise
                // set to true.
                User item = JsonConvert.DeserializeObject<User>(json["item"].ToString());
                r = item.Update(sessionToken);
                wd.value = true;
                wd.succeed = r.succeed;
                wd.error = r.error;
                return Ok(wd);
            } catch (Exception e) {
                this.wd.succeed = false;
                this.wd.value = null;
                this.wd.error = e.Message;
                return Ok(wd);
            }
        }

        /// <summary>
        /// Deserializes params.item as a DocGenRun and passes it, with the session token, to the
        /// static DocGenRun.Schedule. Whatever that returns as returnObject becomes the response
        /// value.
        /// </summary>
        private IHttpActionResult Schedule(JObject json) {
            try {
                if (json["params"] == null) {
                    return Ok(WireData.GetInvalidRequest(String.Format(Lang.Translate("parameterMissing", lng), "params")));
                }
                json = JObject.Parse(json["params"].ToString());
                if (json["item"] == null) {
                    return Ok(WireData.GetInvalidRequest(String.Format(Lang.Translate("parameterMissing", lng), "item")));
                }
                FunctionResult r;
                DocGenRun item = JsonConvert.DeserializeObject<DocGenRun>(json["item"].ToString());
                r = DocGenRun.Schedule(sessionToken, item);
                wd.value = r.returnObject;
                wd.succeed = r.succeed;
                wd.error = r.error;
                return Ok(wd);
            } catch (Exception e) {
                this.wd.succeed = false;
                this.wd.value = null;
                this.wd.error = e.Message;
                return Ok(wd);
            }
        }

        /// <summary>
        /// Passes params.id and the session token to DocGenRun.Stop and returns its returnObject.
        /// </summary>
        private IHttpActionResult Stop(JObject json) {
            try {
                if (json["params"] == null) {
                    return Ok(WireData.GetInvalidRequest(String.Format(Lang.Translate("parameterMissing", lng), "params")));
                }
                json = JObject.Parse(json["params"].ToString());
                if (json["id"] == null) {
                    return Ok(WireData.GetInvalidRequest(String.Format(Lang.Translate("parameterMissing", lng), "id")));
                }
                FunctionResult r;
                r = DocGenRun.Stop(sessionToken, json["id"].ToString());
                wd.value = r.returnObject;
                wd.succeed = r.succeed;
                wd.error = r.error;
                return Ok(wd);
            } catch (Exception e) {
                this.wd.succeed = false;
                this.wd.value = null;
                this.wd.error = e.Message;
                return Ok(wd);
            }
        }

        /// <summary>
        /// Deletes the user with params.id for the session. value is true on this path, and the
        /// result lies in succeed and error.
        /// </summary>
        private IHttpActionResult Delete(JObject json) {
            try {
                if (json["params"] == null) {
                    return Ok(WireData.GetInvalidRequest(String.Format(Lang.Translate("parameterMissing", lng), "params")));
                }
                json = JObject.Parse(json["params"].ToString());
                if (json["id"] == null) {
                    return Ok(WireData.GetInvalidRequest(String.Format(Lang.Translate("parameterMissing", lng), "id")));
                }
                FunctionResult r;
                r = Biz.User.Delete(sessionToken, json["id"].ToString());
                wd.value = true;
                wd.succeed = r.succeed;
                wd.error = r.error;
                return Ok(wd);
            } catch (Exception e) {
                this.wd.succeed = false;
                this.wd.value = null;
                this.wd.error = e.Message;
                return Ok(wd);
            }
        }

        /// <summary>
        /// Fetches the documents of a run, filtered by status. runId is checked before status, so
        /// when both are absent only runId is reported.
        /// </summary>
        private IHttpActionResult DocumentsGet(JObject json) {
            try {
                if (json["params"] == null) {
                    return Ok(WireData.GetInvalidRequest(String.Format(Lang.Translate("parameterMissing", lng), "params")));
                }
                json = JObject.Parse(json["params"].ToString());

                if (json["runId"] == null) {
                    return Ok(WireData.GetInvalidRequest(String.Format(Lang.Translate("parameterMissing", lng), "runId")));
                }

                if (json["status"] == null) {
                    return Ok(WireData.GetInvalidRequest(String.Format(Lang.Translate("parameterMissing", lng), "status")));
                }
                FunctionResult r;
                r = DocGenRun.DocumentsGet(json["runId"].ToString(), json["status"].ToString());
                wd.value = r.returnObject;
                wd.succeed = r.succeed;
                wd.error = r.error;
                return Ok(wd);
            } catch (Exception e) {
                this.wd.succeed = false;
                this.wd.value = null;
                this.wd.error = e.Message;
                return Ok(wd);
            }
        }

        private IHttpActionResult DocumentsResetOnError(JObject json) {
            try {
                if (json["params"] == null) {
                    return Ok(WireData.GetInvalidRequest(String.Format(Lang.Translate("parameterMissing", lng), "params")));
                }
                json = JObject.Parse(json["params"].ToString());
                if (json["id"] == null) {
                    return Ok(WireData.GetInvalidRequest(String.Format(Lang.Translate("parameterMissing", lng), "id")));
                }
                FunctionResult r;
                // The reset call receives only the id; no session token is passed.
                r = DocGenRunDoc.ResetOnError(json["id"].ToString());
                wd.value = r.returnObject;
                wd.succeed = r.succeed;
                wd.error = r.error;
                return Ok(wd);
            } catch (Exception e) {
                this.wd.succeed = false;
                this.wd.value = null;
                this.wd.error = e.Message;
                return Ok(wd);
            }
        }

        private IHttpActionResult PasswordChange(JObject json) {
            try {
                if (json["params"] == null) {
                    return Ok(WireData.GetInvalidRequest(String.Format(Lang.Translate("parameterMissing", lng), "params")));
                }
                json = JObject.Parse(json["params"].ToString());
                FunctionResult r;
                // password and newPassword are read from params and passed with the session token.
                // An absent key makes ToString throw on null, which the catch turns into succeed
                // false with the exception message.
                r = Biz.User.PasswordChange(sessionToken, json["password"].ToString(), json["newPassword"].ToString());
                wd.value = true;
                wd.succeed = r.succeed;
                wd.error = r.error;
                return Ok(wd);
            } catch (Exception e) {
                this.wd.succeed = false;
                this.wd.value = null;
                this.wd.error = e.Message;
                return Ok(wd);
            }
        }
    }
}
