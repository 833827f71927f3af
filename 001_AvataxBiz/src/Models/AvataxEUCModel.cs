
namespace Avatax.Biz.Models
{
    /// <summary>An entity-use code of the tax service.</summary>
    public class AvataxEUCModel
    {
        public string Code { get; set; }
        public string Name { get; set; }
    }
}
