/*
 * Answers a POST with a fixed success envelope carrying "API active", needing no token or body, so
 * callers can check the service responds.
 */
using System.Net.Http;
using System.Web.Http;
using log4net;

namespace Avatax.WebApi.Controllers {
    public class PingController : ApiController
    {
        public PingController()
        {


        }
        [HttpPost]
        public IHttpActionResult Post()
        {
            WireData wd = new WireData();

            wd.succeed = true;
            wd.error = "";
            wd.value = "API active";
            return Ok(wd);
        }
    }
}
