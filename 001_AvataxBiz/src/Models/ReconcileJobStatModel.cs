using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Avatax.Biz.Models
{
    /// <summary>One status bucket of a reconcile job: the status and the number of documents in it.</summary>
    public class ReconcileJobStatModel
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public ReconcileDocumentModel.ReconcileDocStatus Status { get; set; }
        public int Count { get; set; }
    }
}
