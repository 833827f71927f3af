/*
 * Holds one address row of a validation job as a mutable record: the source partner address
 * fields, the corrected values and coordinates, the raw request and response text, and a status.
 * Its identifier stays empty until SetId gives it a fresh GUID. The nested status enum is written
 * to JSON by name through Newtonsoft's StringEnumConverter.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace Avatax.Biz.Models
{
    /// <summary>
    /// One business partner address of an address-validation job, with the validated address and
    /// the outcome.
    /// </summary>
    public class AddressValidationItemModel
    {
        public AddressValidationItemModel()
        {
            // The Id starts as an empty string rather than null, so an item without an id still
            // carries a string value.
            this.Id = "";
        }

        /// <summary>
        /// Replaces any existing Id with a new Guid.NewGuid value in its default hyphenated text
        /// form, so each call changes the id.
        /// </summary>
        public void SetId() { this.Id = Guid.NewGuid().ToString(); }

        public string Id { get; set; }
        public string JobId { get; set; }
        public string BPCode { get; set; }
        public string BPName { get; set; }
        public string GroupName { get; set; }
        public string AddressName { get; set; }
        public string AddressType { get; set; }
        public int RowNum { get; set; }
        public string Street { get; set; }
        public string Block { get; set; }
        public string ZipCode { get; set; }
        public string City { get; set; }
        public string County { get; set; }
        public string State { get; set; }
        public string Country { get; set; }
        public string TaxCode { get; set; }
        public string TaasEnabled { get; set; }
        public string U_VALRABEX_ENTITYCODE { get; set; }
        public string U_VALRABEX_LAT { get; set; }
        public string U_VALRABEX_LON { get; set; }
        public DateTime U_VALRABEX_VALDATE { get; set; }
        public string ValidStreet { get; set; }
        public string ValidCity { get; set; }
        public string ValidZipCode { get; set; }
        public string ValidState { get; set; }
        public string ValidCountry { get; set; }
        public string ValidCounty { get; set; }
        public string ValidLatitude { get; set; }
        public string ValidLongitude { get; set; }
        public string JsonReq { get; set; }
        public string JsonResp { get; set; }
        public string Result { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public ValidationStatus Status { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public enum ValidationStatus
        {
            Pending,
            Succeed,
            Error
        }
    }
}
