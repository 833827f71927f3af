/*
 * Plain data classes that carry values between the Service Layer's JSON, the add-on settings and
 * the tax client. Some hold a tax request and its answer, some hold SAP master data (partners,
 * addresses, expenses, sales tax codes), and some hold the options and documents of a
 * document-generation run. BusinessPartnerModel, SalesTaxModel and DocGenProcessModelServiceLayer
 * create their collections or nested objects when constructed, so callers can add to them without
 * null checks. The ServiceLayer namespace holds request bodies whose property names match the
 * Service Layer's own field names, so they serialize straight into a PATCH.
 */
using System;
using System.Collections.Generic;
using Avalara.AvaTax.RestClient;
using Newtonsoft.Json.Linq;
using Valrabex.AvataxLogic.Models.Enums;

namespace Valrabex.AvataxLogic.Models
{
    /// <summary>The tax request and the service's answer for one document.</summary>
    public class TaxCalculationModel
    {
        /// <summary>
        /// CalculateAndSaveTaxToJson sets Request and Response together only after the tax service
        /// has answered, and sets Succeed to true in the same step.
        /// </summary>
        public CreateTransactionModel Request { get; set; }
        public TransactionModel Response { get; set; }
        /// <summary>
        /// Text for the user; on success it reads "Succeed: Tax total is " followed by the answer's
        /// totalTax.
        /// </summary>
        public string Result { get; set; }
        public bool Succeed { get; set; }
    }

    public class AdditionalExpenseModel
    {
        /// <summary>
        /// Filled from the Service Layer's ExpensCode field by FreightsCacheLoad; it is also the
        /// key of that method's dictionary.
        /// </summary>
        public string ExpnsCode { get; set; }
        /// <summary>
        /// Becomes the itemCode of every freight line sent to the tax service, so this name is what
        /// the service sees for the expense.
        /// </summary>
        public string ExpnsName { get; set; }
        /// <summary>
        /// Read from the expense's U_VALRABEX_TAXCODE field; when it is blank or only whitespace,
        /// document expense lines are sent with no tax code at all.
        /// </summary>
        public string TaxCode { get; set; }
        /// <summary>
        /// OcrCode through OcrCode5 are read from DistributionRule through DistributionRule5, in
        /// that order.
        /// </summary>
        public string OcrCode { get; set; }
        public string OcrCode2 { get; set; }
        public string OcrCode3 { get; set; }
        public string OcrCode4 { get; set; }
        public string OcrCode5 { get; set; }
    }

    public class BusinessPartnerModel
    {
        public string CardCode { get; set; }
        public string CardName { get; set; }
        public string FatherCard { get; set; }
        public string ExemptNum { get; set; }
        public string Email { get; set; }
        public string VATId { get; set; }
        public bool VatLiable { get; set; }
        public IDictionary<string, string> UDFs { get; set; }
        public List<SapAddress> BPAddresses { get; set; }

        public BusinessPartnerModel()
        {
            // Created here so that UDFs and BPAddresses are never null on a newly constructed
            // partner.
            UDFs = new Dictionary<string, string>();
            BPAddresses = new List<SapAddress>();
        }
    }

    public class SapAddress
    {
        /// <summary>Bill-to or ship-to; the callers' other spellings are aliases (ordered as in Enums.cs).</summary>
        public enum AddressTypeEnum { Bill = 0, BillTo = 0, Ship = 1, ShipTo = 1, Shipping = 1 }

        public string AddressName { get; set; }
        public string Street { get; set; }
        public string Block { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Country { get; set; }
        public string County { get; set; }
        public string ZipCode { get; set; }
        public string ExemptionNo { get; set; }
        public string EntityUse { get; set; }
        public string LocationCode { get; set; }
        public bool Exempt { get; set; }
        public bool IsDropShip { get; set; }
        /// <summary>
        /// Nullable, and copied unchanged into the location; when it is null, no coordinate is
        /// sent.
        /// </summary>
        public decimal? Latitude { get; set; }
        public decimal? Longitude { get; set; }
        public AddressTypeEnum AddressType { get; set; }

        /// <summary>The address as the tax service takes it; the block goes in the second line.</summary>
        public AddressLocationInfo ToAddressLocation()
        {
            // Only the street, block, city, state, country, zip, location code and coordinates are
            // copied; county, exemption and entity-use values are not part of the location.
            return new AddressLocationInfo
            {
                line1 = Street,
                line2 = Block,
                city = City,
                region = State,
                country = Country,
                postalCode = ZipCode,
                locationCode = LocationCode,
                latitude = Latitude,
                longitude = Longitude
            };
        }
    }

    public class SalesTaxModel
    {
        public string Code { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// STA is created in the constructor, so a code with no authorities has an empty list
        /// rather than null.
        /// </summary>
        public List<SalesTaxAuthorityModel> STA { get; set; }

        public SalesTaxModel()
        {
            STA = new List<SalesTaxAuthorityModel>();
        }
    }

    public class SalesTaxAuthorityModel
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public int Type { get; set; }
        public string TypeName { get; set; }
    }

    public class AvataxSettingsBranchesModel
    {
        public int BranchId { get; set; }
        public string BranchName { get; set; }
        public string FreightCode { get; set; }
    }

    public class AvataxSettingsDiscriminatedModel
    {
    }

    public class ShipViaLbsiParamsModel
    {
        /// <summary>
        /// ShipViaLbsiParamsGet sets this to true only when U_Add_Freight, trimmed and upper-cased,
        /// equals "Y"; any other value, including empty, gives false.
        /// </summary>
        public bool AddFreight { get; set; }
        public bool AddHandlingCharges { get; set; }
        /// <summary>
        /// Holds the trimmed text of U_GFB as read, with no further interpretation.
        /// </summary>
        public string GetFreightOn { get; set; }
    }

    public class ShipViaExpenseChargeModel
    {
        public string ExpenseCode { get; set; }
        public double ExpenseCharge { get; set; }
    }

    public class SapDocumentInfo
    {
        public List<SapDocumentBaseLine> BaseLines { get; set; }
        public double DocumentTotal { get; set; }
    }

    public class SapDocumentBaseLine
    {
        public int BaseEntry { get; set; }
        public int BaseType { get; set; }
    }

    /// <summary>How a document-generation run copies and posts its documents.</summary>
    public class DocGenProcessModelServiceLayer
    {
        public bool AddCaption { get; set; }
        public bool ConsolidateBP { get; set; }
        public bool ConsolidateDefault { get; set; }
        public bool ConsolidateNumAtCard { get; set; }
        public bool ConsolidateShipTo { get; set; }
        public bool ConsolidateOptional { get; set; }
        public bool MultipleDocs { get; set; }
        public bool DeleteDraft { get; set; }
        public bool CloseBaseDocs { get; set; }
        public bool CopyAvataxFreights { get; set; }
        public bool DraftToReal { get; set; }
        public string UseShpdGoodsAct { get; set; }
        /// <summary>
        /// Created with the object, so a caller can set LabelStatus.Caption without allocating it
        /// first.
        /// </summary>
        public StatusLabel LabelStatus { get; set; } = new StatusLabel();

        public class StatusLabel
        {
            public string Caption { get; set; }
        }
    }

    /// <summary>The target document of a document-generation run.</summary>
    public class DocGenTargetModel
    {
        public DateTime DocDueDate { get; set; }
        public DateTime DocumentDate { get; set; }
        public DateTime PostingDate { get; set; }
        public bool IsDraft { get; set; }
        public bool IsReserveInvoice { get; set; }
        public DocDateModeType PostingDateMode { get; set; }
        public DocDateModeType DocumentDateMode { get; set; }
        public DocDueDateModeType DocDueDateMode { get; set; }
        /// <summary>
        /// A DI API object type, unlike the string DocType that base documents carry.
        /// </summary>
        public SAPbobsCOM.BoObjectTypes TargetDoc { get; set; }
    }

    /// <summary>A base document of a document-generation run, as the Service Layer gives it.</summary>
    public class DocGenBaseDocModelServiceLayer
    {
        public int BaseDocEntry { get; set; }
        /// <summary>
        /// The base document's Service Layer JSON as read, with the date handling chosen by the
        /// caller.
        /// </summary>
        public JObject DocJson { get; set; }
        public string DocType { get; set; }
        public bool Processed { get; set; }
        public bool IsDraft { get; set; }
    }
}

namespace Valrabex.AvataxLogic.Models.ServiceLayer
{
    public class BusinessPartner
    {
        public string CardCode { get; set; }
        public List<BusinessPartnerAddress> BPAddresses { get; set; }
    }

    // Unset fields are left out of the PATCH body, so SAP keeps their values.
    [Newtonsoft.Json.JsonObject(ItemNullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public class BusinessPartnerAddress
    {
        public string AddressName { get; set; }
        public string AddressType { get; set; }
        public string BPCode { get; set; }
        public string City { get; set; }
        public string Country { get; set; }
        public string County { get; set; }
        public string State { get; set; }
        public string Street { get; set; }
        public string ZipCode { get; set; }
        public string TaxCode { get; set; }
        /// <summary>
        /// Latitude and longitude are strings here, so they are written into the PATCH exactly as
        /// the caller formats them.
        /// </summary>
        public string U_VALRABEX_LAT { get; set; }
        public string U_VALRABEX_LON { get; set; }
        public string U_VALRABEX_VALDATE { get; set; }
        public string U_VALRABEX_ENTITYCODE { get; set; }
        /// <summary>
        /// An int can never be null, so the null-ignore setting does not apply to it: RowNum is
        /// always written, as 0 when it was not set.
        /// </summary>
        public int RowNum { get; set; }
    }
}
