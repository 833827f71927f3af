
/*
 * A generic pair of code and name, both plain strings.
 */
namespace Avatax.Biz.Models
{
    public class CodeNameModel
    {
        public string Code { get; set; }
        public string Name { get; set; }
    }
}
