/*
 * Holds the criteria for finding documents to reconcile: one flag per document kind, posting-date
 * and document-number ranges, partner filters and three free filter strings.
 */
using System;

namespace Avatax.Biz.Models
{
    /// <summary>Filters of the search for documents to reconcile.</summary>
    public class ReconcileFindFiltersModel
    {
        public bool FindARInvoices { get; set; }
        public bool FindCancellationARInvoices { get; set; }
        public bool FindARCreditMemos { get; set; }
        public bool FindCancellationARCreditMemos { get; set; }
        public bool FindARDownPaymentInvoices { get; set; }
        public DateTime PostingDateFrom { get; set; }
        public DateTime PostingDateTo { get; set; }
        /// <summary>
        /// Unset ranges stay at 0 and DateTime.MinValue, and the class does not check that From is
        /// at most To.
        /// </summary>
        public int DocNumFrom { get; set; }
        public int DocNumTo { get; set; }
        public string BpCode { get; set; }
        public string BpName { get; set; }
        public string BpGroup { get; set; }
        public string Filter1 { get; set; }
        public string Filter2 { get; set; }
        public string Filter3 { get; set; }
    }
}
