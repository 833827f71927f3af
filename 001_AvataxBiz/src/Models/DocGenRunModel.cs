/*
 * Records one generation run: when it was created, scheduled, started, ended and last processed,
 * its parameters and filters, its status, and per-outcome document counts. ProcessMode selects
 * document generation, reconciliation or tax calculation for the run.
 */
using Valrabex.AvataxLogic.Models;

using MongoDB.Driver;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

using System;

namespace Avatax.Biz.Models
{
    public class DocGenRunModel
    {
        public string Id { get; set; }
        public DateTime CreationDate { get; set; }
        public DateTime ScheduleDate { get; set; }
        public DateTime RunStartDate { get; set; }
        public DateTime RunEndDate { get; set; }
        public string JobId { get; set; }
        public DateTime LastProcessDate { get; set; }
        public DocGenRunParamsModel Params { get; set; }
        public DocGenFindFiltersModel Filters { get; set; }
        public string Error { get; set; }
        public string StatusDesc { get; set; }
        /// <summary>
        /// The property has no converter of its own, but the enum type's attribute still makes
        /// Json.NET write names such as "InProcess".
        /// </summary>
        public DocGenRunProcessStatus Status { get; set; }
        public int DocTotalCount { get; set; }
        public int DocSucceedCount { get; set; }
        public int DocErrorCount { get; set; }
        public int DocTaxPendingCount { get; set; }
        public string ByUser { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public ProcessModeType ProcessMode { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public enum DocGenRunProcessStatus
        {
            Pending,
            Scheduled,
            InProcess,
            Stopped,
            Completed,
            Error
        }

        [JsonConverter(typeof(StringEnumConverter))]
        public enum ProcessModeType
        {
            DocumentGeneration,
            Reconcile,
            TaxCalculation
        }

    }
}
