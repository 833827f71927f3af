/*
 * Carries a business partner's code and name; internal to this assembly.
 */
namespace Avatax.Biz.Models
{
    internal class BusinessPartnerCflModel
    {
        public string CardCode { get; set; }
        public string CardName { get; set; }
    }
}
