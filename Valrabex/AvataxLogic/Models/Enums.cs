namespace Valrabex.AvataxLogic.Models.Enums
{
    // The callers spell some members several ways; each extra spelling is an alias of the same
    // value. A value is written out (JSON, MongoDB) under the name that a binary search over the
    // declared values finds, so within each group the canonical spelling stands where that search
    // lands.

    /// <summary>SAP document types.</summary>
    public enum SapDocType
    {
        Order = 0, SalesOrders = 0, SalesOrder = 0,
        DeliveryNote = 1, DeliveryNotes = 1, Delivery = 1,
        Return = 2, ReturnRequest = 2,
        ArInvoice = 3, AR_Invoice = 3, Invoice = 3, SalesInvoice = 3, ARInvoice = 3, invoice = 3,
        Quotation = 4,
        Draft = 5,
        ArCreditMemo = 6, CreditMemo = 6, CreditNote = 6, ARCreditMemo = 6, CredinNote = 6, credit = 6,
        ARReserveInvoice = 7, ArReserveInvoice = 7,
        DownPayment = 8, downPayment = 8
    }

    /// <summary>How the program reaches SAP; HanaServiceLayer and Service_Layer_SAP_Cloud name the Service Layer.</summary>
    public enum AppSapInterface
    {
        HanaServiceLayer = 0, Service_Layer_SAP_Cloud = 0, ServiceLayer = 0,
        DIServer = 1, DiServer = 1
    }

    public enum CompanyLocalization
    {
        USA = 0, US = 0,
        EU = 1, EUROPE = 1,
        GLOBAL = 2, OTHER = 2,
        Argentina = 3
    }

    public enum RetailDeliveryFeeModeType { None = 0, Disabled = 0, ItemLine = 1, UDF = 2 }

    public enum DocDateModeType { none, DocumentDate }

    public enum DocDueDateModeType { none, DocumentDate, PostingDate, CurrentDate, CustomDate, DocDateDefault }
}
