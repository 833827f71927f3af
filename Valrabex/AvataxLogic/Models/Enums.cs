namespace Valrabex.AvataxLogic.Models.Enums
{
    /// <summary>
    /// SAP document types. The callers spell some types several ways; each extra spelling is an
    /// alias of the same member.
    /// </summary>
    public enum SapDocType
    {
        SalesOrder, Order = SalesOrder, SalesOrders = SalesOrder,
        Delivery, DeliveryNote = Delivery, DeliveryNotes = Delivery,
        Return, ReturnRequest = Return,
        ARInvoice, ArInvoice = ARInvoice, AR_Invoice = ARInvoice, Invoice = ARInvoice, SalesInvoice = ARInvoice, invoice = ARInvoice,
        Quotation,
        Draft,
        ARCreditMemo, ArCreditMemo = ARCreditMemo, CreditMemo = ARCreditMemo, CreditNote = ARCreditMemo,
        CredinNote = ARCreditMemo, credit = ARCreditMemo,
        ARReserveInvoice, ArReserveInvoice = ARReserveInvoice,
        DownPayment, downPayment = DownPayment
    }

    /// <summary>How the program reaches SAP; HanaServiceLayer and Service_Layer_SAP_Cloud name the Service Layer.</summary>
    public enum AppSapInterface
    {
        ServiceLayer, HanaServiceLayer = ServiceLayer, Service_Layer_SAP_Cloud = ServiceLayer,
        DIServer, DiServer = DIServer
    }

    public enum CompanyLocalization
    {
        USA, US = USA,
        EUROPE, EU = EUROPE,
        OTHER, GLOBAL = OTHER,
        Argentina
    }

    public enum RetailDeliveryFeeModeType { Disabled, None = Disabled, ItemLine, UDF }

    public enum DocDateModeType { none, DocumentDate }

    public enum DocDueDateModeType { none, DocumentDate, PostingDate, CurrentDate, CustomDate, DocDateDefault }
}
