/*
 * Carries the options for one document-generation run as a plain settings object serialized with
 * Newtonsoft.Json. TargetDocType and the three mode properties are written as enum names rather
 * than numbers. The constructor fills most properties with defaults. When Newtonsoft deserializes,
 * it runs the constructor first and then overwrites only the properties present in the JSON, so
 * any absent ones keep those defaults.
 */
using System;

using Valrabex.AvataxLogic.Models.Enums;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Avatax.Biz.Models
{
    public class DocGenRunParamsModel
    {
        /// <summary>
        /// StringEnumConverter makes this appear in JSON as the member name, for example
        /// "SalesOrder", so renaming an enum member changes the JSON text expected.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public SapDocType TargetDocType { get; set; }
        public string TargetDocSeries { get; set; }


        /// <summary>
        /// Posting and document dates each have a mode, a fixed date, a day-of-week string and a
        /// day count; the due date has only a mode and a fixed date.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public DocDateModeType PostingDateMode       { get; set; }
        /// <summary>
        /// The constructor does not set this, so it stays null and the day count below stays 0
        /// unless supplied.
        /// </summary>
        public string          PostingDateNextDayOfWeek { get; set; }
        public int             PostingDatePlusDays      { get; set; }
        public DateTime        PostingDate         { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public DocDueDateModeType DocDueDateMode    { get; set; }
        public DateTime           DocDueDate        { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public DocDateModeType DocumentDateMode    { get; set; }
        public DateTime        DocumentDate        { get; set; }
        public string          DocumentDateNextDayOfWeek { get; set; }
        public int             DocumentDatePlusDays      { get; set; }

        public bool Draft                       { get; set; }
        /// <summary>
        /// This and IsReserveInvoice are also left out of the constructor, so they default to
        /// false.
        /// </summary>
        public bool DoNotDeleteDraft            { get; set; }
        public bool UseBaseDocPostingDate       { get; set; }
        public bool AddCaptionToTargetDoc       { get; set; }
        public bool ConsolidateDefault          { get; set; }
        public bool ConsolidateBP               { get; set; }
        public bool ConsolidateShipTo           { get; set; }
        public bool ConsolidateNumAtCard        { get; set; }
        public bool CopyUdfToFreight            { get; set; }
        /// <summary>
        /// The base UDF name and target freight code pair with the flag above, and a second,
        /// independent set follows for another UDF; all four names start as empty strings.
        /// </summary>
        public string CopyUdfToFreightBaseUdfName        { get; set; }
        public string CopyUdfToFreightTargetFreightCode  { get; set; }
        public bool CopyUdf2ToFreight            { get; set; }
        public string CopyUdf2ToFreightBaseUdfName       { get; set; }
        public string CopyUdf2ToFreightTargetFreightCode { get; set; }
        public bool ForceCloseBaseDocs           { get; set; }
        public bool CopyAvataxFreights           { get; set; }
        public bool IsReserveInvoice             { get; set; }
        public DocGenRunParamsModel()
        {
            TargetDocType                    = SapDocType.SalesOrder;
            TargetDocSeries                  = "";
            // DateTime.Now is read for each of the three default dates, so they can differ by a
            // tick and reflect the local clock, not UTC.
            PostingDate                      = DateTime.Now;
            PostingDateMode                  = DocDateModeType.none;
            DocDueDateMode                   = DocDueDateModeType.none;
            DocumentDateMode                 = DocDateModeType.none;
            DocDueDate                       = DateTime.Now;
            DocumentDate                     = DateTime.Now;
            Draft                            = false;
            CopyAvataxFreights               = false;
            ForceCloseBaseDocs               = false;
            UseBaseDocPostingDate            = false;
            // This is the only flag the constructor turns on.
            AddCaptionToTargetDoc            = true;
            ConsolidateDefault               = false;
            ConsolidateBP                    = false;
            ConsolidateShipTo                = false;
            ConsolidateNumAtCard             = false;
            CopyUdfToFreight                 = false;
            CopyUdfToFreightBaseUdfName      = "";
            CopyUdfToFreightTargetFreightCode = "";
            CopyUdf2ToFreight                 = false;
            CopyUdf2ToFreightBaseUdfName      = "";
            CopyUdf2ToFreightTargetFreightCode = "";
        }
    }
}
