/*
 * Holds the full tax-integration configuration: tax-service credentials and environment, how tax
 * results are written back to SAP documents, freight handling, UDF-based address and code
 * sourcing, and a set of optional features. The constructor gives nearly every property a default,
 * with strings set to empty and the list and authority objects created, so a new instance can be
 * read without null checks. Json.NET runs this parameterless constructor before filling
 * properties, so settings missing from stored JSON keep these defaults. The nested enums are
 * written to JSON by member name.
 */
using Valrabex.AvataxLogic.Models;
using Valrabex.AvataxLogic.Models.Enums;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

using SAPbobsCOM;

using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Avatax.Biz.Models
{
    public class AvataxSettingsModel
    {
        /// <summary>
        /// Four strings are not assigned here and stay null: AvataxExemptTaxCode,
        /// SendDocReferenceField, SendCustomerCodeFieldName and SkipCommitPostableDocumentCheckUDF.
        /// The unassigned bools (SendDocReference, SendCustomerCodeField,
        /// UseInvoiceMessageFromAdvancedRules, DoNotSendShipToIfLocationProvided,
        /// SkipCommitPostableDocument) start as false.
        /// </summary>
        public AvataxSettingsModel()
        {
            AccountId = "";
            AvataxTaxCode = "";
            CompanyCode = "";
            CompanyCodeFromUDF = false;
            // CardCode, like ItemCode and LicTradNum below, is an SAP field name, so these three
            // properties hold which field to read, not the value itself.
            CustomerCodeField = "CardCode";
            DefaultTaxCodeForServiceDocs = "";
            DiscriminateTaxes = false;
            // SandBox must be assigned explicitly because Production is the enum's first,
            // zero-valued member; without this line a new instance would target Production.
            Environment = EnvironmentEnum.SandBox;
            ExemptionMode = ExemptionModeEnum.Avatax;
            Freight = "";
            FreightCity = "";
            FreightCounty = "";
            FreightCountry = "";
            FreightSpecial = "";
            FreightState = "";
            UseFreightByBranch = false;
            // Starts as an empty list rather than null, so it can be enumerated or appended to
            // without a null check even when UseFreightByBranch is off.
            FreightByBranch = new List<AvataxSettingsBranchesModel>();
            // Every new instance gets the same Id, "1".
            Id = "1";
            LicenseKey = "";
            LineItem = "";
            Password = "";
            PostDocumentsAs = PostDocumentsAsEnum.Committed;
            // ByUserPassword is the second member of its enum, as AdditionalExpense is of
            // TaxResultToDocumentAsEnum, so both need explicit assignment to differ from the zero
            // default.
            SecurityType = SecurityTypeEnum.ByUserPassword;
            ItemCodeField = "ItemCode";
            BusinessPartnerIdNoField = "LicTradNum";
            // MustSaveLineInfo, SendFreightsAsLineItems and FreightDiscountLine start true, as do
            // PointOfOrderAcceptanceIsShipFrom, AddTaxToUdfReconcile and both
            // ServiceLayerUpdateTwice flags further down; every other flag starts false.
            MustSaveLineInfo = true;
            SendFreightsAsLineItems = true;
            UseFirstLineShiptoForFreights = false;
            FreightDiscountLine = true;
            SendGeoCoordinatesInAllTrx = false;
            TaxGlAccount = "";
            TaxResultToDocumentAs = TaxResultToDocumentAsEnum.AdditionalExpense;
            UseSODateForTaxInvoices = false;
            UserName = "";
            SapCompanyUsesBranches = false;
            ExternalTaxCode = "";
            // Each external sales-tax authority gets its own instance, so all five are non-null
            // and can be edited independently of one another.
            ExternalSTACity = new SalesTaxAuthorityModel();
            ExternalSTACounty = new SalesTaxAuthorityModel();
            ExternalSTAState = new SalesTaxAuthorityModel();
            ExternalSTACountry = new SalesTaxAuthorityModel();
            ExternalSTASpecial = new SalesTaxAuthorityModel();
            ExemptDocumentUDF = false;
            ShipEasyAddExpense = false;
            ShipEasyExcludeIfFree = false;
            ShipEasyExpenseTaxable = false;
            ShipEasyFreight = "";
            ShipEasyCost = 0d;
            ShipEasyDimLocation = 0;
            ShipEasyDimLocationFromCRD1Field = "";
            ShipViaLbsiFreightEnabled = false;
            VATEuropeEnabled = false;
            // Most optional features come as a bool switch paired with a string naming the UDF,
            // field or item they use; the names default to empty, so turning a switch on without
            // also setting its name leaves an empty name in place.
            UseShipFromWhseCodeFromUdf = false;
            UseShipFromWhseCodeUdf = "";
            DoNotCopyAddressIfDocHasShipTo = false;
            GoodsPlaceOrServiceRenderedLineLevel = false;
            GoodsPlaceOrServiceRenderedUdfLine = "";
            GoodsPlaceOrServiceRenderedUdfCity = "";
            GoodsPlaceOrServiceRenderedUdfState = "";
            GoodsPlaceOrServiceRenderedUdfCountry = "";
            GoodsPlaceOrServiceRenderedUdfZip = "";
            ImportAddressLineLevel = false;
            ImportAddressUdfLine = "";
            ImportAddressUdfCity = "";
            ImportAddressUdfState = "";
            ImportAddressUdfCountry = "";
            ImportAddressUdfZip = "";
            PointOfOrderAcceptanceIsShipFrom = true;
            PointOfOrderAcceptanceUdfCountry = "";
            DropShipMarkupEnabled = false;
            DropShipMarkupState = "";
            DropShipMarkupPercentage = 0.00m;
            // Disabled is set explicitly here, so the fee logic starts switched off whatever that
            // external enum's zero member is.
            RetailDeliveryFeeMode = RetailDeliveryFeeModeType.Disabled;
            RetailDeliveryFeeUDF = "";
            RetailDeliveryFeeItem = "";
            RetailDeliveryFeeColoradoEnabled = false;
            RetailDeliveryFeeMinnesotaEnabled = false;
            UseAISintegration = false;
            SendGrossProfitBasePrice = false;
            SendGrossProfitBasePriceUDF = "";
            AddTaxToUdfReconcile = true;
            JournalEntryAddOnReconcile = false;
            JournalAccountCode = "";
            ServiceLayerUpdateTwiceForDownPayment = true;
            ServiceLayerUpdateTwiceForDownPaymentBalanceZero = true;
            SendItemCodeFromDocLineUdf = false;
            DocLineUdfForItemCode = "";
        }

        public string Id { get; set; }
        public string CompanyCode { get; set; }
        public bool CompanyCodeFromUDF { get; set; }
        public bool MustSaveLineInfo { get; set; }
        public EnvironmentEnum Environment { get; set; }
        public SecurityTypeEnum SecurityType { get; set; }
        public string AccountId { get; set; }
        public string LicenseKey { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public ExemptionModeEnum ExemptionMode { get; set; }
        public TaxResultToDocumentAsEnum TaxResultToDocumentAs { get; set; }
        public PostDocumentsAsEnum PostDocumentsAs { get; set; }
        public string LineItem { get; set; }
        public string Freight { get; set; }
        public bool DiscriminateTaxes { get; set; }
        public string FreightCountry { get; set; }
        public string FreightState { get; set; }
        public string FreightCounty { get; set; }
        public string FreightCity { get; set; }
        public string FreightSpecial { get; set; }
        public string TaxGlAccount { get; set; }
        public string AvataxTaxCode { get; set; }
        public string AvataxExemptTaxCode { get; set; }
        public string DefaultTaxCodeForServiceDocs { get; set; }
        public bool SendFreightsAsLineItems { get; set; }
        public bool UseFirstLineShiptoForFreights { get; set; }
        public bool FreightDiscountLine { get; set; }
        public bool UseSODateForTaxInvoices { get; set; }
        public bool SapCompanyUsesBranches { get; set; }
        public bool UseFreightByBranch { get; set; }
        /// <summary>
        /// Pairs with UseFreightByBranch; it is non-null after construction unless a caller or the
        /// deserializer replaces it.
        /// </summary>
        public List<AvataxSettingsBranchesModel> FreightByBranch { get; set; }
        public string ExternalTaxCode { get; set; }
        public SalesTaxAuthorityModel ExternalSTACountry { get; set; }
        public SalesTaxAuthorityModel ExternalSTAState { get; set; }
        public SalesTaxAuthorityModel ExternalSTACounty { get; set; }
        public SalesTaxAuthorityModel ExternalSTACity { get; set; }
        public SalesTaxAuthorityModel ExternalSTASpecial { get; set; }
        public bool ExemptDocumentUDF { get; set; }
        public string CustomerCodeField { get; set; }
        public string ItemCodeField { get; set; }
        public string BusinessPartnerIdNoField { get; set; }
        public bool SendGeoCoordinatesInAllTrx { get; set; }
        public bool SendDocReference { get; set; }
        public string SendDocReferenceField { get; set; }
        public bool SendCustomerCodeField { get; set; }
        public string SendCustomerCodeFieldName { get; set; }
        public bool ShipEasyAddExpense { get; set; }
        public string ShipEasyFreight { get; set; }
        public double ShipEasyCost { get; set; }
        public bool ShipEasyExpenseTaxable { get; set; }
        public int ShipEasyDimLocation { get; set; }
        public string ShipEasyDimLocationFromCRD1Field { get; set; }
        public bool ShipEasyExcludeIfFree { get; set; }
        public bool ShipViaLbsiFreightEnabled { get; set; }
        public bool VATEuropeEnabled { get; set; }
        public bool UseInvoiceMessageFromAdvancedRules { get; set; }
        public bool GoodsPlaceOrServiceRenderedLineLevel { get; set; }
        public string GoodsPlaceOrServiceRenderedUdfLine { get; set; }
        public string GoodsPlaceOrServiceRenderedUdfCity { get; set; }
        public string GoodsPlaceOrServiceRenderedUdfState { get; set; }
        public string GoodsPlaceOrServiceRenderedUdfCountry { get; set; }
        public string GoodsPlaceOrServiceRenderedUdfZip { get; set; }
        public bool ImportAddressLineLevel { get; set; }
        public string ImportAddressUdfLine { get; set; }
        public string ImportAddressUdfCity { get; set; }
        public string ImportAddressUdfState { get; set; }
        public string ImportAddressUdfCountry { get; set; }
        public string ImportAddressUdfZip { get; set; }
        public bool PointOfOrderAcceptanceIsShipFrom { get; set; }
        public string PointOfOrderAcceptanceUdfCountry { get; set; }
        public bool DoNotSendShipToIfLocationProvided { get; set; }
        public bool DoNotCopyAddressIfDocHasShipTo { get; set; }
        public bool DropShipMarkupEnabled { get; set; }
        public string DropShipMarkupState { get; set; }
        public decimal DropShipMarkupPercentage { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public RetailDeliveryFeeModeType RetailDeliveryFeeMode { get; set; }
        public string RetailDeliveryFeeUDF { get; set; }
        public string RetailDeliveryFeeItem { get; set; }
        public bool RetailDeliveryFeeColoradoEnabled { get; set; }
        public bool RetailDeliveryFeeMinnesotaEnabled { get; set; }
        public bool UseShipFromWhseCodeFromUdf { get; set; }
        public string UseShipFromWhseCodeUdf { get; set; }
        public bool UseAISintegration { get; set; }
        public bool SkipCommitPostableDocument { get; set; }
        public string SkipCommitPostableDocumentCheckUDF { get; set; }
        public bool SendGrossProfitBasePrice { get; set; }
        public string SendGrossProfitBasePriceUDF { get; set; }
        public bool AddTaxToUdfReconcile { get; set; }
        public string JournalAccountCode { get; set; }
        public bool JournalEntryAddOnReconcile { get; set; }
        public bool ServiceLayerUpdateTwiceForDownPayment { get; set; }
        public bool ServiceLayerUpdateTwiceForDownPaymentBalanceZero { get; set; }
        public bool SendItemCodeFromDocLineUdf { get; set; }
        public string DocLineUdfForItemCode { get; set; }

        /// <summary>
        /// These members have no explicit values, so they number 0, 1 in declaration order;
        /// reordering them changes any numeric form stored and changes which member a zero default
        /// selects.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public enum EnvironmentEnum
        {
            Production,
            SandBox
        }

        [JsonConverter(typeof(StringEnumConverter))]
        public enum ExemptionModeEnum
        {
            Avatax,
            SAP
        }

        [JsonConverter(typeof(StringEnumConverter))]
        public enum PostDocumentsAsEnum
        {
            Committed,
            Uncommitted
        }

        [JsonConverter(typeof(StringEnumConverter))]
        public enum SecurityTypeEnum
        {
            ByAccountLicense,
            ByUserPassword
        }

        [JsonConverter(typeof(StringEnumConverter))]
        public enum TaxResultToDocumentAsEnum
        {
            LineItem,
            AdditionalExpense,
            SAPExternalTax
        }
    }
}
