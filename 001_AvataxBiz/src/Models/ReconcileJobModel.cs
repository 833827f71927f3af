/*
 * Describes a reconcile job as a plain record: the document filters, its schedule and run
 * timestamps, the requesting user, a HangFire job id, a status and per-stage document counters.
 * The nested enums are serialized by name through StringEnumConverter.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace Avatax.Biz.Models
{
    /// <summary>
    /// A reconcile job: which SAP documents it compares with the tax service, its schedule, its
    /// status and its counters.
    /// </summary>
    public class ReconcileJobModel
    {
        public string Id { get; set; }
        public DateTime CreationDate { get; set; }
        public DateTime ScheduleDate { get; set; }
        public DateTime LastProcessDate { get; set; }
        public DateTime RunStartDate { get; set; }
        public DateTime RunEndDate { get; set; }
        public ReconcileFindFiltersModel Filters { get; set; }
        public string ByUser { get; set; }
        public string HangFireJobId { get; set; }
        public bool ValidateTaxCode { get; set; }
        public string Error { get; set; }
        public string StatusDesc { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public JobProcessStatus Status { get; set; }
        /// <summary>
        /// The four counters are independent integers; nothing here keeps the matched, reconciled
        /// and error counts within the total.
        /// </summary>
        public int DocTotalCount { get; set; }
        public int DocMatchedCount { get; set; }
        public int DocReconciledCount { get; set; }
        public int DocErrorCount { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public enum JobProcessStatus
        {
            None,
            Scheduled,
            Matching,
            Matched,
            Reconciling,
            Reconciled,
            Error
        }

        [JsonConverter(typeof(StringEnumConverter))]
        public enum ReconcileModeType
        {
            Reconcile,
            Adjust
        }
    }
}
