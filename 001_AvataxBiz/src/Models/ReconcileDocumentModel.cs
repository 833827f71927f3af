/*
 * Records one SAP sales document under reconciliation: its SAP identifiers, dates, partner and
 * amounts, the matching tax-service document's type, status and amounts, the match flags and a
 * result text. DocType uses the library's SapDocType enum and Status uses the nested
 * ReconcileDocStatus, and both are written to JSON by name.
 */
using Valrabex.AvataxLogic.Models.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace Avatax.Biz.Models
{
    /// <summary>
    /// One SAP document of a reconcile job, with its SAP figures, the tax service figures and the
    /// outcome of the match.
    /// </summary>
    public class ReconcileDocumentModel
    {
        public string Id { get; set; }
        public string JobId { get; set; }
        public int DocEntry { get; set; }
        public int DocNum { get; set; }
        public DateTime DocDate { get; set; }
        public DateTime DocDueDate { get; set; }
        public DateTime RefreshTs { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public SapDocType DocType { get; set; }
        public string DocTypeDesc { get; set; }
        public string DocSapStatus { get; set; }
        /// <summary>
        /// Cancelled is a text value while SAPCancelled is a bool; the class keeps both and does
        /// not derive one from the other.
        /// </summary>
        public string Cancelled { get; set; }
        public bool SAPCancelled { get; set; }
        public string CardCode { get; set; }
        public string CardName { get; set; }
        public string GroupName { get; set; }
        public string Comments { get; set; }
        public double SAPTotalAmount { get; set; }
        public double SAPTaxTotal { get; set; }
        public double SAPDiscount { get; set; }
        public string ExistsInAvatax { get; set; }
        public string AvataxDocType { get; set; }
        public string AvataxDocStatus { get; set; }
        public double AvataxTaxable { get; set; }
        public double AvataxDiscount { get; set; }
        public double AvataxExempt { get; set; }
        public double AvataxTotalTax { get; set; }
        public double AvataxTotalAmount { get; set; }
        /// <summary>
        /// The match flags and ExistsInAvatax are strings, not bools, so they hold whatever text is
        /// assigned to them.
        /// </summary>
        public string TaxMatch { get; set; }
        public string TotalMatch { get; set; }
        public string Result { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public ReconcileDocStatus Status { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public enum ReconcileDocStatus
        {
            None,
            Matching,
            Matched,
            Reconciling,
            Reconciled,
            Error
        }
    }
}
