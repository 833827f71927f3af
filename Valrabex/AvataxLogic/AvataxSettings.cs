/*
 * Keeps the tax-calculation configuration and the SAP session values as public static fields, so
 * every caller in the process reads and writes one shared copy with no instance to pass around.
 * AvataxSettings groups the service connection, calculation modes, freight, address, currency and
 * rounding options. Globals holds the company database, currencies, localization and Service Layer
 * session. Nothing here loads or checks values: each field keeps the language default until
 * assigned, so enum modes start at their first member, bools at false, numbers at zero, and
 * strings and lists at null.
 */
using System.Collections.Generic;
using Avalara.AvaTax.RestClient;
using Valrabex.AvataxLogic.Models;
using Valrabex.AvataxLogic.Models.Enums;
using Valrabex.ServiceLayer.Models;

namespace Valrabex.AvataxLogic
{
    /// <summary>
    /// The tax settings in force for the library's calculations; the business layer copies its
    /// stored settings in here before each run.
    /// </summary>
    public static class AvataxSettings
    {
        /// <summary>
        /// With no assignment, each static enum field starts at the first member listed; for
        /// example, AvataxSecurityMode is ByLicense and AvataxMode is SaveOnLine.
        /// </summary>
        public enum AvataxSecurityModeType { ByLicense, ByUserAndPass }
        public enum ExemptionModeType { ExemptionModeSAP, ExemptionModeAvatax }
        public enum AvataxModeType { SaveOnLine, SaveAsFreight, FillExternalTaxFormCode }
        public enum ValidationModeType { ByDI }

        public static ServiceLayerSettingsModel ServiceLayerSett;
        public static AvaTaxEnvironment AvataxEnvironment;
        public static AvataxSecurityModeType AvataxSecurityMode;
        public static ExemptionModeType ExemptionMode;
        public static AvataxModeType AvataxMode;
        public static ValidationModeType AddressValidationOnCalculation;
        public static RetailDeliveryFeeModeType RetailDeliveryFeeMode;

        /// <summary>
        /// All these flags start false, so any option not set explicitly is off.
        /// </summary>
        public static bool AllSeries, SkipTaxCalculation, SapCompanyUsesBranches, UseCompanyCodeFromUDF, MustSaveLineInfo,
            DiscriminateTaxes, SendFreight, UseFirstLineShiptoForFreights, FreightDiscountLine, UseFreightByBranch,
            ExemptDocumentUdf, SendGeoCoordinatesInAllTrx, SendDocReference, SendCustomerCodeField, SendItemCodeFromDocLineUdf,
            UseShipFromWhseCodeFromUdf, DoNotCopyAddressIfDocHasShipTo, DoNotSendShipToIfLocationProvided, UseAISadd,
            SkipCommitPostableDocument, AddTaxToUdfReconcile, JournalEntryAddOnReconcile, VATEuropeEnabled,
            GoodsPlaceOrServiceRenderedLineLevel, ImportAddressLineLevel, UseInvoiceMessageFromAdvancedRules,
            ShipEasyAddExpense, ShipEasyExpenseTaxable, ShipEasyExcludeIfFree, ShipViaLbsiFreightEnabled,
            DropShipMarkupEnabled, RetailDeliveryFeeColoradoEnabled, RetailDeliveryFeeMinnesotaEnabled,
            SendGrossProfitBasePrice, ServiceLayerUpdateTwiceForDownPayment, ServiceLayerUpdateTwiceForDownPaymentBalanceZero;

        public static string AccountLicenseCode, AccountNumber, CompanyCode, AccountUserName, AccountPss,
            PostAsCommittedOrUncommitted, AvataxLineItem, AvataxFreightCode, FreightCountry, FreightState, FreightCounty,
            FreightCity, FreightSpecial, JournalAccountCode, AvataxTaxCode, AvataxExemptTaxCode, DefaultServiceCode,
            ExternalTaxCode, CustomerCodeField, ItemCodeField, BusinessPartnerIdNoField, SendDocReferenceField,
            SendCustomerCodeFieldName, DocLineUdfForItemCode, UseShipFromWhseCodeUdf, SkipCommitPostableDocumentCheckUDF,
            GoodsPlaceOrServiceRenderedUdfLine, GoodsPlaceOrServiceRenderedUdfCity, GoodsPlaceOrServiceRenderedUdfState,
            GoodsPlaceOrServiceRenderedUdfCountry, GoodsPlaceOrServiceRenderedUdfZip, ImportAddressUdfLine,
            ImportAddressUdfCity, ImportAddressUdfState, ImportAddressUdfCountry, ImportAddressUdfZip, ShipEasyFreight,
            ShipEasyDimLocationFromCRD1Field, DropShipMarkupState, RetailDeliveryFeeItem, RetailDeliveryFeeUDF,
            SendGrossProfitBasePriceUDF, MainCurrency, SystemCurrency;

        public static string ExternalSTACity, ExternalSTAState, ExternalSTACounty, ExternalSTACountry, ExternalSTASpecial;
        /// <summary>
        /// Each STA text field has an integer type field with the same suffix, and the two are
        /// assigned separately.
        /// </summary>
        public static int ExternalSTACityType, ExternalSTAStateType, ExternalSTACountyType, ExternalSTACountryType, ExternalSTASpecialType;

        /// <summary>
        /// EnabledSeries is null until assigned, so enumerating it before then throws.
        /// </summary>
        public static List<string> EnabledSeries;
        public static double ShipEasyCost;
        /// <summary>
        /// PriceDecimals and SumDecimals start at 0, so a Math.Round that uses SumDecimals before
        /// it is assigned, as the line copy in document generation does, rounds to whole units.
        /// </summary>
        public static int ShipEasyDimLocation, PriceDecimals, SumDecimals;
        public static decimal DropShipMarkupPercentage;
        public static List<AdditionalExpenseModel> FreighsToExclude, FreighsToDisplaySum;
        public static List<AvataxSettingsBranchesModel> FreightByBranch;
    }

    /// <summary>Values of the SAP company and session shared by the library's calls.</summary>
    public static class Globals
    {
        /// <summary>
        /// This nested class has the same name as the enum, so inside Globals the bare name
        /// CompanyLocalization means the class; that is why the enum is written fully qualified
        /// here and in SapCompanyLocalization.
        /// </summary>
        public static class CompanyLocalization
        {
            /// <summary>
            /// A constant alias for the enum's OTHER member, reachable as
            /// Globals.CompanyLocalization.COMPANY_LOCALIZATION_OTHER.
            /// </summary>
            public const Models.Enums.CompanyLocalization COMPANY_LOCALIZATION_OTHER = Models.Enums.CompanyLocalization.OTHER;
        }

        public static string SAPCompanyDB, SapSystemCurrency, SapLocalCurrency;
        public static Models.Enums.CompanyLocalization SapCompanyLocalization;
        public static SessionData serviceLayerSession;
    }
}
