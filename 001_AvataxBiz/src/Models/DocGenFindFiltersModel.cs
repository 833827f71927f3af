/*
 * Criteria for finding SAP documents to process: which document kinds to include, a
 * document-number range, business-partner code, name and group, posting and delivery date ranges,
 * and three free-form filters.
 */
using System;

namespace Avatax.Biz.Models
{
    public class DocGenFindFiltersModel
    {
        public bool FindQuotations { get; set; }
        public bool FindSalesOrders { get; set; }
        public bool FindDeliveries { get; set; }
        public Boolean FindReturns { get; set; }
        public bool FindARInvoices { get; set; }
        public bool FindDraft { get; set; }
        public string FindDraftType { get; set; }
        public int DocNumFrom { get; set; }
        public int DocNumTo { get; set; }
        public string BpCode { get; set; }
        public string BpName { get; set; }
        public string BpGroup { get; set; }
        public DateTime PostingDateFrom { get; set; }
        public DateTime PostingDateTo { get; set; }
        public int PostingDoM { get; set; }
        /// <summary>
        /// Delivery bounds are nullable while posting bounds are not, so an unset delivery date is
        /// null but an unset posting date is DateTime.MinValue.
        /// </summary>
        public DateTime? DeliveryDateFrom { get; set; }
        public DateTime? DeliveryDateTo { get; set; }
        public int DeliveryDoM { get; set; }
        public string Filter1 { get; set; }
        public string Filter2 { get; set; }
        public string Filter3 { get; set; }
    }
}
