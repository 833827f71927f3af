// Stand-in for the enums of SAP Business One's DI API COM library (SAPbobsCOM), which is not served.
// Only the members this project names; values are SAP's object type codes where the code compares them.
namespace SAPbobsCOM
{
    public enum BoDataServerTypes { dst_MSSQL2012 = 7, dst_HANADB = 9 }

    public enum BoSuppLangs { ln_English = 3 }

    public enum BoObjectTypes
    {
        oInvoices = 13,
        oCreditNotes = 14,
        oDeliveryNotes = 15,
        oReturns = 16,
        oOrders = 17,
        oQuotations = 23,
        oIncomingPayments = 24,
        oDrafts = 112,
        oDownPayments = 203
    }

    public enum BoFieldTypes { db_Alpha, db_Memo, db_Numeric, db_Date, db_Float }

    public enum BoFldSubTypes { st_None, st_Price, st_Rate }

    public enum BoYesNoEnum { tNO, tYES }

    public enum BoUTBTableType { bott_NoObject }
}
