/*
 * Describes a recurring document-generation schedule: the run parameters and find filters to use,
 * a daily or weekly frequency, a run time that fires once or repeats every so many minutes or
 * hours, and seven weekday flags. The three enums are written to JSON as member names through
 * StringEnumConverter, so renaming a member changes the stored text.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

using System;

namespace Avatax.Biz.Models
{
    public class AutoDocGenRunModel
    {

        public string Id { get; set; }
        public bool Enabled { get; set; }
        public DocGenRunParamsModel Params { get; set; }
        public DocGenFindFiltersModel Filters { get; set; }
        public DateTime CreationDate { get; set; }
        public DateTime LastRun { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public FrecuencyEnum Frecuency { get; set; }
        public int FrecuencyEvery { get; set; }
        public DateTime RunAt { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public RunEveryEnum RunEveryType { get; set; }
        public int RunEvery { get; set; }
        public TimeSpan RunEveryTs { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public OccursEnum Occurs { get; set; }
        /// <summary>
        /// The weekday flags are independent bools, and nothing in this class requires at least one
        /// of them to be set.
        /// </summary>
        public bool DayMon { get; set; }
        public bool DayTue { get; set; }
        public bool DayWed { get; set; }
        public bool DayThu { get; set; }
        public bool DayFri { get; set; }
        public bool DaySat { get; set; }
        public bool DaySun { get; set; }
        public string ByUser { get; set; }
        public string Error { get; set; }

        public enum FrecuencyEnum
        {
            /// <summary>
            /// The explicit values fix the stored integers, and the zero members (Daily, Once,
            /// Minutes) are what a new instance holds until it is assigned.
            /// </summary>
            Daily = 0,
            Weekly = 1
        }

        public enum OccursEnum
        {
            Once = 0,
            Every = 1
        }

        public enum RunEveryEnum
        {
            Minutes = 0,
            Hours = 1
        }
    }
}
