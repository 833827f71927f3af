namespace Avatax.Biz.Models
{
    /// <summary>
    /// Carries the code and name pair of one business partner.
    /// </summary>
    internal class BusinessPartneCflModel
    {
        public string CardCode { get; set; }
        public string CardName { get; set; }
    }
}
