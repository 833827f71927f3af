
/*
 * Pairs a numeric branch id with the branch's display name.
 */
namespace Avatax.Biz.Models
{
    public class BranchModel
    {
        public int BranchId { get; set; }
        public string BranchName { get; set; }
    }
}
