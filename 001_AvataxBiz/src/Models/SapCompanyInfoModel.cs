using Valrabex.AvataxLogic.Models.Enums;

namespace Avatax.Biz.Models
{
    /// <summary>The SAP company: its localization, version and whether it manages freights.</summary>
    public class SapCompanyInfoModel
    {
        public string Localization { get; set; }
        public CompanyLocalization SapCompanyLocalization { get; set; }
        public bool ManageFreights { get; set; }
        public int Version { get; set; }
    }
}
