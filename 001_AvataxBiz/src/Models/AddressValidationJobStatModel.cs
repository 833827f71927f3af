using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Avatax.Biz.Models
{
    /// <summary>One status bucket of an address-validation job: the status and the number of items in it.</summary>
    public class AddressValidationJobStatModel
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public AddressValidationItemModel.ValidationStatus Status { get; set; }
        public int Count { get; set; }
    }
}
