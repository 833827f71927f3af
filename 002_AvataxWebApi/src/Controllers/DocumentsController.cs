/*
 * Serves a POST endpoint for document searches. It uses the same pipeline as the other
 * controllers: a JWT check, the body parsed as a JSON object, then lng and sessionToken set before
 * dispatch on the method string. Dispatch and both handlers are awaited because the Documents
 * operations are asynchronous. Each handler turns params.filters into a typed filter model and
 * returns the FunctionResult in the WireData envelope, as HTTP 200 even on failure.
 */
using Valrabex.Common;
using Avatax.Biz;
using Avatax.Biz.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

namespace Avatax.WebApi.Controllers
{
    public class DocumentsController : ApiController
    {
        private JObject requestJsonToken;
        private WireData wd;
        private Token sessionToken;
        private string lng;
        [HttpPost]
        public async Task<IHttpActionResult> Post()
        {
            wd = new WireData();

            if (!JwtToken.Validate(this.Request, out var payload, out var error))
                return BadRequest(error);

            requestJsonToken = JObject.Parse(payload);

            var content = await Request.Content.ReadAsStringAsync();
            try
            {
                JObject json = JObject.Parse(content);
                // Awaited inside the try so that an exception raised during dispatch, before a
                // handler's own try, surfaces here and becomes the Invalid request reply.
                return await ProcessPOSTMethod(json);
            }
            catch(Exception)
            {
                wd.succeed = false;
                wd.value = null;
                wd.error = "Invalid request";
                return Ok(wd);
            }
        }
        private async Task<IHttpActionResult> ProcessPOSTMethod(JObject json)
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
            // Only these two method names are accepted; any other name gets HTTP 404.
            switch (json["method"].ToString())
            {
                case "documentsFind":
                    return await DocumentsFind(json);
                case "documentsForReconcileFind":
                    return await DocumentsForReconcileFind(json);
                default:
                    return NotFound();
            }
        }
        private async Task<IHttpActionResult> DocumentsFind(JObject json)
        {
            try
            {
                if (json["params"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));
                json = JObject.Parse(json["params"].ToString());
                if (json["filters"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "filters")));
                // Filter fields are mapped by Json.NET onto DocGenFindFiltersModel, and fields the
                // client omits keep the model's defaults. How they narrow the search is up to
                // Documents.DocumentsFind.
                var filters = JsonConvert.DeserializeObject<Biz.Models.DocGenFindFiltersModel>(json["filters"].ToString());
                FunctionResult fr = await Avatax.Biz.Documents.DocumentsFind(filters);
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

        private async Task<IHttpActionResult> DocumentsForReconcileFind(JObject json)
        {
            try
            {
                if (json["params"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "params")));
                json = JObject.Parse(json["params"].ToString());
                if (json["filters"] == null)
                    return Ok(WireData.GetInvalidRequest(string.Format(Lang.Translate("parameterMissing", lng), "filters")));
                // Same flow as DocumentsFind, but the filters are deserialized into
                // ReconcileFindFiltersModel and passed to DocumentsForReconcileFind.
                var filters = JsonConvert.DeserializeObject<Biz.Models.ReconcileFindFiltersModel>(json["filters"].ToString());
                FunctionResult fr = await Avatax.Biz.Documents.DocumentsForReconcileFind(filters);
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
