
namespace Avatax.Biz.Models
{
    /// <summary>One valid value of a user field.</summary>
    public class ValidValuesModel
    {
        public string Value { get; set; }
        public string Description { get; set; }
    }
}
