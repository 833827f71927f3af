/*
 * Describes a validation job as a plain record: the address filters it searches with, the
 * write-back options in JobParams, its schedule and run timestamps, a status and per-outcome item
 * counters. Both nested enums serialize as names through StringEnumConverter.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace Avatax.Biz.Models
{
    /// <summary>
    /// An address-validation job: the addresses it looks for, what it writes back, its schedule,
    /// its status and its counters.
    /// </summary>
    public class AddressValidationJobModel
    {
        public string Id { get; set; }
        public string JobId { get; set; }
        public string ByUser { get; set; }
        public DateTime CreationDate { get; set; }
        public DateTime ScheduleDate { get; set; }
        public DateTime LastProcessDate { get; set; }
        public DateTime RunStartDate { get; set; }
        public DateTime RunEndDate { get; set; }
        public AddressFiltersModel Filters { get; set; }
        /// <summary>
        /// Params is null until assigned, like Filters; nothing here creates either object.
        /// </summary>
        public JobParams Params { get; set; }
        public string Error { get; set; }
        public string StatusDesc { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public AddressValidationJobProcessStatus Status { get; set; }
        /// <summary>
        /// These are separate integers, and nothing in this class ties the succeed and error counts
        /// to the total.
        /// </summary>
        public int ItemsTotalCount { get; set; }
        public int ItemsSucceedCount { get; set; }
        public int ItemsErrorCount { get; set; }

        /// <summary>What the job writes back besides the validated address.</summary>
        public class JobParams
        {
            public bool UpdateAvataxTaxCode { get; set; }
            public bool UpdateEntityUseCode { get; set; }
            public string EntityUseCode { get; set; }
        }

        [JsonConverter(typeof(StringEnumConverter))]
        public enum AddressValidationJobProcessStatus
        {
            Pending,
            Scheduled,
            InProcess,
            Stopped,
            Completed,
            Error
        }
    }
}
