using System;
using System.Threading.Tasks;
using System.Web.Http;

namespace Avatax.WebApi.Controllers
{
    public class EchoController : ApiController
    {
        #region Controller Methods

        /// <summary>
        /// This is a response for the HTTP Post method, every time this method is called a service is called too
        /// </summary>
        [HttpPost]
        public async Task<IHttpActionResult> Post()
        {

            var content = await Request.Content.ReadAsStringAsync();
            return Ok(content);
            

        }

        #endregion


    }
}
