// Local stand-in for the tax service's .NET client (Avalara.AvaTax.RestClient), computing in-process.
// Request and result models, with the members the project's code reads or writes.
// ToString() of every model returns its JSON (the project logs request.ToString()).

using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Avalara.AvaTax.RestClient
{
    /// <summary>Common base: JSON text for ToString().</summary>
    public abstract class AvaTaxModelBase
    {
        internal static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.Indented,
            DateFormatString = "yyyy-MM-dd",
            Converters = { new StringEnumConverter() }
        };

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, JsonSettings);
        }
    }

    // ---------------- Requests ----------------

    public class AddressLocationInfo : AvaTaxModelBase
    {
        public string locationCode { get; set; }
        public string line1 { get; set; }
        public string line2 { get; set; }
        public string line3 { get; set; }
        public string city { get; set; }
        public string region { get; set; }
        public string country { get; set; }
        public string postalCode { get; set; }
        public decimal? latitude { get; set; }
        public decimal? longitude { get; set; }
    }

    public class AddressesModel : AvaTaxModelBase
    {
        public AddressLocationInfo shipFrom { get; set; }
        public AddressLocationInfo shipTo { get; set; }
        public AddressLocationInfo pointOfOrderOrigin { get; set; }
        public AddressLocationInfo pointOfOrderAcceptance { get; set; }
        public AddressLocationInfo goodsPlaceOrServiceRendered { get; set; }
        public AddressLocationInfo import { get; set; }
    }

    public class LineItemModel : AvaTaxModelBase
    {
        public string number { get; set; }
        public decimal? quantity { get; set; }
        public decimal? amount { get; set; }
        public AddressesModel addresses { get; set; }
        public string taxCode { get; set; }
        public string customerUsageType { get; set; }
        public string exemptionCode { get; set; }
        public string itemCode { get; set; }
        public bool? discounted { get; set; }
        public bool? taxIncluded { get; set; }
        public string ref1 { get; set; }
        public string ref2 { get; set; }
        public string description { get; set; }
    }

    public class TaxOverrideModel : AvaTaxModelBase
    {
        public TaxOverrideType? type { get; set; }
        public decimal? taxAmount { get; set; }
        public DateTime? taxDate { get; set; }
        public string reason { get; set; }
    }

    public class TransactionParameterModel : AvaTaxModelBase
    {
        public string name { get; set; }
        public string value { get; set; }
    }

    public class CreateTransactionModel : AvaTaxModelBase
    {
        public string code { get; set; }
        public List<LineItemModel> lines { get; set; }
        public DocumentType type { get; set; }
        public string companyCode { get; set; }
        public DateTime date { get; set; }
        public string salespersonCode { get; set; }
        public string customerCode { get; set; }
        public string customerUsageType { get; set; }
        public string entityUseCode { get; set; }
        public decimal? discount { get; set; }
        public string purchaseOrderNo { get; set; }
        public string exemptionNo { get; set; }
        public AddressesModel addresses { get; set; }
        public List<TransactionParameterModel> parameters { get; set; }
        public string referenceCode { get; set; }
        public string reportingLocationCode { get; set; }
        public bool? commit { get; set; }
        public TaxOverrideModel taxOverride { get; set; }
        public string businessIdentificationNo { get; set; }
        public bool? isSellerImporterOfRecord { get; set; }
        public TaxDebugLevel? debugLevel { get; set; }
    }

    public class AdjustTransactionModel : AvaTaxModelBase
    {
        public AdjustmentReason adjustmentReason { get; set; }
        public string adjustmentDescription { get; set; }
        public CreateTransactionModel newTransaction { get; set; }
    }

    // ---------------- Results ----------------

    public class TransactionLineDetailModel : AvaTaxModelBase
    {
        public string country { get; set; }
        public string region { get; set; }
        public JurisdictionType? jurisdictionType { get; set; }
        public string jurisName { get; set; }
        public decimal? rate { get; set; }
        public decimal? taxableAmount { get; set; }
        public decimal? exemptAmount { get; set; }
        public decimal? tax { get; set; }
        public decimal? taxCalculated { get; set; }
        public string taxName { get; set; }
    }

    public class TransactionLineModel : AvaTaxModelBase
    {
        public string lineNumber { get; set; }
        public string itemCode { get; set; }
        public string description { get; set; }
        public string ref1 { get; set; }
        public string ref2 { get; set; }
        public string taxCode { get; set; }
        public string vatCode { get; set; }
        public string customerUsageType { get; set; }
        public string exemptCertId { get; set; }
        public decimal? quantity { get; set; }
        public decimal? lineAmount { get; set; }
        public decimal? discountAmount { get; set; }
        public decimal? taxableAmount { get; set; }
        public decimal? exemptAmount { get; set; }
        public decimal? tax { get; set; }
        public decimal? taxCalculated { get; set; }
        public bool? taxIncluded { get; set; }
        public DateTime? taxDate { get; set; }
        public List<TransactionLineDetailModel> details { get; set; }
    }

    public class TransactionSummary : AvaTaxModelBase
    {
        public string country { get; set; }
        public string region { get; set; }
        public JurisdictionType? jurisType { get; set; }
        public string jurisName { get; set; }
        public string taxName { get; set; }
        public decimal? rate { get; set; }
        public decimal? taxable { get; set; }
        public decimal? exemption { get; set; }
        public decimal? tax { get; set; }
        public decimal? taxCalculated { get; set; }
    }

    public class InvoiceMessageModel : AvaTaxModelBase
    {
        public string content { get; set; }
        public List<string> lineNumbers { get; set; }
    }

    public class TransactionModel : AvaTaxModelBase
    {
        public long? id { get; set; }
        public string code { get; set; }
        public string companyCode { get; set; }
        public DateTime? date { get; set; }
        public DateTime? taxDate { get; set; }
        public DocumentStatus? status { get; set; }
        public DocumentType? type { get; set; }
        public string customerCode { get; set; }
        public string customerUsageType { get; set; }
        public string exemptNo { get; set; }
        public string purchaseOrderNo { get; set; }
        public string referenceCode { get; set; }
        public string salespersonCode { get; set; }
        public string reportingLocationCode { get; set; }
        public bool? locked { get; set; }
        public int? version { get; set; }
        public AdjustmentReason? adjustmentReason { get; set; }
        public string adjustmentDescription { get; set; }
        public decimal? totalAmount { get; set; }
        public decimal? totalDiscount { get; set; }
        public decimal? totalExempt { get; set; }
        public decimal? totalTaxable { get; set; }
        public decimal? totalTax { get; set; }
        public decimal? totalTaxCalculated { get; set; }
        public DateTime? modifiedDate { get; set; }
        public List<TransactionLineModel> lines { get; set; }
        public AddressesModel addresses { get; set; }
        public List<TransactionSummary> summary { get; set; }
        public List<InvoiceMessageModel> invoiceMessages { get; set; }
    }

    /// <summary>The request as first received and the result recorded for it.</summary>
    public class OriginalApiRequestResponseModel : AvaTaxModelBase
    {
        public CreateTransactionModel request { get; set; }
        public TransactionModel response { get; set; }
    }

    /// <summary>Audit of a recorded transaction (reconcile).</summary>
    public class AuditTransactionModel : AvaTaxModelBase
    {
        public string companyCode { get; set; }
        public string transactionCode { get; set; }
        public DateTime? serverTimestamp { get; set; }
        public OriginalApiRequestResponseModel original { get; set; }
    }

    public class PingResultModel : AvaTaxModelBase
    {
        public string version { get; set; }
        public bool? authenticated { get; set; }
        public string authenticationType { get; set; }
        public string authenticatedUserName { get; set; }
        public int? authenticatedAccountId { get; set; }
    }

    // ---------------- Address resolution ----------------

    public class AddressInfo : AvaTaxModelBase
    {
        public string line1 { get; set; }
        public string line2 { get; set; }
        public string line3 { get; set; }
        public string city { get; set; }
        public string region { get; set; }
        public string country { get; set; }
        public string postalCode { get; set; }
        public decimal? latitude { get; set; }
        public decimal? longitude { get; set; }
    }

    public class ValidatedAddressInfo : AddressInfo
    {
        public string addressType { get; set; }
    }

    public class AvaTaxMessage : AvaTaxModelBase
    {
        public string summary { get; set; }
        public string details { get; set; }
        public string refersTo { get; set; }
        public string severity { get; set; }
        public string source { get; set; }
    }

    public class AddressResolutionModel : AvaTaxModelBase
    {
        public AddressInfo address { get; set; }
        public List<ValidatedAddressInfo> validatedAddresses { get; set; }
        public string resolutionQuality { get; set; }
        public List<AvaTaxMessage> messages { get; set; }
    }
}
