/*
 * Pairs a document status with how many documents have it; the status is serialized by name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Avatax.Biz.Models
{
    public class DocGenRunStatModel
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public DocGenRunDocModel.DocGenRunDocStatus Status { get; set; }
        public int Count { get; set; }
    }
}
