
/*
 * Pairs a numeric dimension code with its description text.
 */
namespace Avatax.Biz.Models
{
    public class DimensionModel
    {
        public int DimCode { get; set; }
        public string DimDesc { get; set; }
    }
}
