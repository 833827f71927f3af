/*
 * Handles a POST that must carry a valid JWT, parses the body as JSON and dispatches on its
 * "method" field; only "chooseFromList" is served, returning the business-layer result in a
 * WireData envelope. Post sets the per-request fields wd and requestJsonToken, which
 * ProcessPOSTMethod and ChooseFromList then read, so those methods depend on Post running first. A
 * bad JWT or missing method gives 400 and an unknown method 404, while a session-token failure or
 * a failing list lookup comes back as 200 with the envelope.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using Newtonsoft.Json.Linq;
using log4net;

namespace Avatax.WebApi.Controllers
{
    public class BusinessPartnersController : ApiController
    {
        /// <summary>
        /// Set during Post and read by the private methods, so they carry the state of the current
        /// request.
        /// </summary>
        private JObject requestJsonToken;
        private WireData wd;
        private Avatax.Biz.Token sessionToken;
        private string lng;

        [HttpPost]
        public async Task<IHttpActionResult> Post()
        {
            wd = new WireData();
            string error;
            string jsonRequestPayload;
            // The JWT is checked before the body is read; a failure returns 400 with the
            // validator's error text.
            if (!JwtToken.Validate(Request, out jsonRequestPayload, out error))
            {
                return BadRequest(error);
            }

            // This parse sits outside the try, so a malformed payload is not turned into the
            // "Invalid request" envelope.
            requestJsonToken = JObject.Parse(jsonRequestPayload);
            string content = await Request.Content.ReadAsStringAsync();
            // The try covers both body parsing and dispatch, so any exception escaping
            // ProcessPOSTMethod also ends as status 200 with succeed false and "Invalid request".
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

        private IHttpActionResult ProcessPOSTMethod(JObject json)
        {
            // A missing "lng" key falls back to "en".
            if (json["lng"] == null)
            {
                lng = "en";
            }
            else
            {
                lng = json["lng"].ToString();
            }

            // On failure wd is returned as it stands after the helper call, with status 200 rather
            // than an error status.
            if (!Helpers.TokenValidate(wd, requestJsonToken, out sessionToken))
            {
                return Ok(wd);
            }

            if (null == json["method"])
            {
                return BadRequest("Method missing");
            }

            string method = json["method"].ToString();

            // Matching is exact and case-sensitive, so "ChooseFromList" falls through to 404.
            switch (method)
            {
                case "chooseFromList":
                    return ChooseFromList(json);
            }

            return NotFound();
        }

        private IHttpActionResult ChooseFromList(JObject json)
        {
            // The business result's returnObject, succeed and error are copied into wd unchanged;
            // an exception instead yields succeed false with its message.
            try
            {
                var result = Avatax.Biz.BusinessPartners.ChooseFromList();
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
