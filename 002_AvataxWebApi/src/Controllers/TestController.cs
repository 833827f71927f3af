/*
 * Runs the same pipeline as the business-partners controller: JWT check, body parsing, language
 * default, session-token check and "method" lookup. The switch has no cases, so any request
 * passing every check ends in 404. Failures keep the same statuses: 400 for a bad JWT or missing
 * method, 200 with the envelope for a session-token failure or unparsable body.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using Newtonsoft.Json.Linq;
using log4net;

namespace Avatax.WebApi.Controllers
{
    public class TestController : ApiController
    {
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
            if (!JwtToken.Validate(Request, out jsonRequestPayload, out error))
            {
                return BadRequest(error);
            }
            // Parsed outside the try, so an exception here propagates instead of producing the
            // "Invalid request" envelope.
            requestJsonToken = JObject.Parse(jsonRequestPayload);
            string content = await Request.Content.ReadAsStringAsync();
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
            if (json["lng"] == null)
            {
                lng = "en";
            }
            else
            {
                lng = json["lng"].ToString();
            }

            // A failed session check returns wd with status 200, before the method field is even
            // checked.
            if (!Helpers.TokenValidate(wd, requestJsonToken, out sessionToken))
            {
                return Ok(wd);
            }

            if (null == json["method"])
            {
                return BadRequest("Method missing");
            }

            string method = json["method"].ToString();

            // Only the default branch exists, so every method name reaches the NotFound below.
            switch (method)
            {
                default: break;
            }

            return NotFound();
        }

    }
}
