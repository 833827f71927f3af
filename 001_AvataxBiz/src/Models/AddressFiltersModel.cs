/*
 * Carries the search criteria for business partner addresses as plain settable properties, with no
 * logic of its own.
 */
using System;

namespace Avatax.Biz.Models
{
    /// <summary>Filters of the search for business partner addresses to validate.</summary>
    public class AddressFiltersModel
    {
        public string BpCode { get; set; }
        public string BpName { get; set; }
        public string BpGroup { get; set; }
        public string BpType { get; set; }
        public string AddressType { get; set; }
        public string AddressName { get; set; }
        public string Street { get; set; }
        public string City { get; set; }
        public string ZipCode { get; set; }
        public string State { get; set; }
        public string Country { get; set; }
        public string TaxCode { get; set; }
        /// <summary>
        /// This is not nullable, so when unset it holds DateTime.MinValue rather than null; the
        /// string filters are null when unset.
        /// </summary>
        public DateTime NotValidatedSince { get; set; }
    }
}
