/*
 * Carries summary figures for a dashboard: the SAP company and interface, run counts, and the
 * tax-service environment and company.
 */
namespace Avatax.Biz.Models
{
    public class DashboardModel
    {
        public string SAPCompanyDb { get; set; }
        public string SAPInterface { get; set; }
        public long RunScheduleCount { get; set; }
        public long RunInProcessCount { get; set; }
        public string AvataxEnvironment { get; set; }
        public string AvataxCompany { get; set; }
    }
}
