
/*
 * Pairs a business partner group code with its name, both as strings.
 */
namespace Avatax.Biz.Models
{
    public class BpGroupModel
    {
        public string GroupCode { get; set; }
        public string GroupName { get; set; }
    }
}
