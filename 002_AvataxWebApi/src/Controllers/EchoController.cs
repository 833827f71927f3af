using System;
using System.Threading.Tasks;
using System.Web.Http;

namespace Avatax.WebApi.Controllers
{
    public class EchoController : ApiController
    {
        #region Controller Methods

        /// <summary>
        /// Returns the request body unchanged, with no token check and no service call
        /// </summary>
        [HttpPost]
        public async Task<IHttpActionResult> Post()
        {

            // Any content type is read as text and echoed back as a string in a 200 response.
            var content = await Request.Content.ReadAsStringAsync();
            return Ok(content);
            

        }

        #endregion


    }
}
