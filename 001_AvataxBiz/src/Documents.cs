/*
 * Looks up open sales documents, and documents to reconcile, in SAP through one of two interfaces,
 * chosen on each call from the mode that Settings returns. Each public entry point reads that mode
 * and passes the GUI filter object to a Service Layer or a DI Server variant. The Service Layer
 * variants fetch business partner groups once and then ask DataServiceLayer for each selected
 * document type in turn. The DI Server variants log in, build SQL for each table from DbQueries
 * templates keyed by database type, join the tables with UNION ALL and turn each XML result row
 * into a document object. Methods returning FunctionResult log exceptions and return them as a
 * failed result, and the first failing step ends the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Valrabex.Common;
using Valrabex.AvataxLogic.Models.Enums;
using SAPbobsCOM;
using Avatax.Biz.Models;
using System.Xml;
using Hangfire;
using Hangfire.Storage;
using Hangfire.Common;
using Hangfire.Server;
using System.Web;
using Avalara.AvaTax.RestClient;



namespace Avatax.Biz
{
    /// <summary>
    /// Stateless static helpers; nothing is kept between calls, so every DI Server search logs in
    /// again and every Service Layer search asks for a session again.
    /// </summary>
    public class Documents
    {
        /// <summary>
        /// Documents to fetch and parse in docgen application
        /// </summary>
        /// <param name="filters">Object containing filters selected in docgen</param>
        public async static Task<FunctionResult> DocumentsFind(DocGenFindFiltersModel filters)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                // The mode comes back boxed in returnObject, so the cast below is only valid after
                // succeed has been checked.
                fr = Settings.SapInterfaceModeGet();
                if (!fr.succeed) return fr;
                AppSapInterface mode = (AppSapInterface)fr.returnObject;

                switch (mode)
                {
                    // ServiceLayer shares its branch with default, so any mode value other than
                    // DIServer is searched through the Service Layer.
                    case AppSapInterface.ServiceLayer:
                    default:
                        fr = await DocumentsFindServiceLayer(filters);
                        break;
                    case AppSapInterface.DIServer:
                        fr = DocumentsFindDIServer(filters);
                        break;
                }
                return fr;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }

        /// <summary>
        /// Finding documents from selected document tables on service layer
        /// </summary>
        /// <param name="filters">Object with filters selected from the GUI</param>
        /// <returns>List of docs that got fetched and parsed</returns>
        private async static Task<FunctionResult> DocumentsFindServiceLayer(DocGenFindFiltersModel filters)
        {
            FunctionResult fr = new FunctionResult();
            List<DocGenRunDoc> ret = new List<DocGenRunDoc>();
            try
            {
                // Only the success of the session call is checked; the session object itself is
                // not used here.
                fr = await Biz.ServiceLayer.DataServiceLayer.GetSession();
                if (!fr.succeed) return fr;

                // The group list is fetched once and handed to every DocumentFind call below, so
                // it is not read again per document type.
                fr = await Biz.ServiceLayer.DataServiceLayer.BusinessPartnerGroupsGet();
                if (!fr.succeed) return fr;
                var bpGroups = fr.returnObject as List<BpGroupModel>;

                // Types are queried in a fixed order (drafts, quotations, orders, deliveries,
                // returns, invoices) and results are appended in that order. A failure at any step
                // returns that failure, and documents gathered so far are dropped.
                if (filters.FindDraft)
                {
                    //Drafts
                    fr = await Biz.ServiceLayer.DataServiceLayer.DocumentFind("Drafts", filters, true, bpGroups);
                    if (!fr.succeed) return fr;
                    ret.AddRange(fr.returnObject as List<DocGenRunDoc>);
                }
                if (filters.FindQuotations)
                {
                    //Quotes
                    fr = await Biz.ServiceLayer.DataServiceLayer.DocumentFind("Quotations", filters, false, bpGroups);
                    if (!fr.succeed) return fr;
                    ret.AddRange(fr.returnObject as List<DocGenRunDoc>);
                }
                if (filters.FindSalesOrders)
                {
                    //Orders
                    fr = await Biz.ServiceLayer.DataServiceLayer.DocumentFind("Orders", filters, false, bpGroups);
                    if (!fr.succeed) return fr;
                    ret.AddRange(fr.returnObject as List<DocGenRunDoc>);
                }
                if (filters.FindDeliveries)
                {
                    //Deliveries
                    fr = await Biz.ServiceLayer.DataServiceLayer.DocumentFind("DeliveryNotes", filters, false, bpGroups);
                    if (!fr.succeed) return fr;
                    ret.AddRange(fr.returnObject as List<DocGenRunDoc>);
                }
                if (filters.FindReturns)
                {
                    //Returns
                    fr = await Biz.ServiceLayer.DataServiceLayer.DocumentFind("Returns", filters, false, bpGroups);
                    if (!fr.succeed) return fr;
                    ret.AddRange(fr.returnObject as List<DocGenRunDoc>);
                }
                if (filters.FindARInvoices)
                {
                    //AR Invoices
                    fr = await Biz.ServiceLayer.DataServiceLayer.DocumentFind("Invoices", filters, false, bpGroups);
                    if (!fr.succeed) return fr;
                    ret.AddRange(fr.returnObject as List<DocGenRunDoc>);
                }

                // With no type selected this still succeeds, with an empty list.
                fr.SetSucceed(ret);
                return fr;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }

        /// <summary>
        /// Finding documents from selected document tables on DI
        /// </summary>
        /// <param name="filters">Object with filters selected from the GUI</param>
        /// <returns>List of docs that got fetched and parsed</returns>
        private static FunctionResult DocumentsFindDIServer(DocGenFindFiltersModel filters)
        {
            FunctionResult fr = new FunctionResult();
            List<DocGenRunDoc> ret = new List<DocGenRunDoc>();
            // Stays true until the first table has been added, and so decides whether " UNION ALL
            // " must come before the next table's query. Quotations plus invoices gives "<OQUT
            // query> UNION ALL <OINV query>".
            bool firstQuery = true;
            string query = "";
            try
            {
                fr = Biz.DIServer.Auth.Login();
                if (!fr.succeed) return fr;
                Biz.DIServer.Session session = fr.returnObject as Biz.DIServer.Session;


                // Drafts are left out of this union; they get their own query below, with the
                // draft flag set on each row they produce.
                if (filters.FindQuotations)
                {
                    query = DocFindQueryCreate(session, filters, "OQUT");
                    firstQuery = false;
                }
                if (filters.FindSalesOrders)
                {
                    if (!firstQuery)
                        query += " UNION ALL ";
                    query += DocFindQueryCreate(session, filters, "ORDR");
                    firstQuery = false;
                }
                if (filters.FindDeliveries)
                {
                    if (!firstQuery)
                        query += " UNION ALL ";
                    query += DocFindQueryCreate(session, filters, "ODLN");
                    firstQuery = false;
                }
                if (filters.FindReturns)
                {
                    if (!firstQuery)
                        query += " UNION ALL ";
                    query += DocFindQueryCreate(session, filters, "ORDN");
                    firstQuery = false;
                }
                if (filters.FindARInvoices)
                {
                    if (!firstQuery)
                        query += " UNION ALL ";
                    query += DocFindQueryCreate(session, filters, "OINV");
                    firstQuery = false;
                }
                // Still true here means no non-draft table was selected, so no empty query is sent
                // to the DI Server.
                if (!firstQuery)
                {
                    // Non-draft rows are added to ret first and draft rows after them, the reverse
                    // of the Service Layer order.
                    fr = DocFindQueryDocuments(session, query, false, ref ret);
                    if (!fr.succeed) return fr;
                }
                if (filters.FindDraft)
                {
                    // The draft query replaces the union text rather than adding to it, because
                    // the union has already been run.
                    query = DocFindQueryCreate(session, filters, "ODRF");
                    fr = DocFindQueryDocuments(session, query, true, ref ret);
                    if (!fr.succeed) return fr;
                }
                fr.SetSucceed(ret);
                return fr;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }

        /// <summary>
        /// Queries SAP for docs and creates DocGenRunDoc object
        /// </summary>
        /// <param name="session">DI Session</param>
        /// <param name="query">SQL query to find docs</param>
        /// <param name="draftTable">TRUE if query for Drafts, otherwise FALSE</param>
        /// <param name="docList">List the found docs are added to</param>
        /// <returns>Success with no value; the found docs are added to docList</returns>
        private static FunctionResult DocFindQueryDocuments(Biz.DIServer.Session session, string query, bool draftTable, ref List<DocGenRunDoc> docList)
        {
            FunctionResult fr = new FunctionResult();

            try
            {
                // The DI Server answer is an XmlDocument; rows are found by local name, so the
                // element namespace does not matter.
                fr = Biz.DIServer.Methods.Query(session, query);
                if (!fr.succeed) return fr;
                XmlDocument xmlDoc = fr.returnObject as XmlDocument;
                XmlNodeList docNodes = xmlDoc.SelectNodes("//*[local-name()='row']");
                // Rows whose DocEntry is "0" are skipped. A row with no DocEntry element makes
                // SelectSingleNode return null, and the exception path then fails the call,
                // although rows added before it stay in docList.
                foreach (XmlNode rowNode in docNodes)
                    if (rowNode.SelectSingleNode(".//*[local-name()='DocEntry']").InnerText.Trim() != "0")
                        docList.Add(new DocGenRunDoc(rowNode, draftTable));
                // Success carries no value; the caller reads the rows from the list it passed in.
                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }

        /// <summary>
        /// Create SQL query for selected table and filters
        /// </summary>
        /// <param name="session">DI Session</param>
        /// <param name="filters">Object containing the filters</param>
        /// <param name="table">Source table from where to find the documents</param>
        /// <returns></returns>
        private static string DocFindQueryCreate(Biz.DIServer.Session session, DocGenFindFiltersModel filters, string table)
        {
            string query = "";
            try
            {
                // The DocFind template is formatted with the table name; each filter template
                // after it is formatted with the table name as its first argument and is appended
                // in turn.
                query = String.Format(DbQueries.Get(session.DataBaseType, "DocFind"), table);
                // Only open documents are searched (DocStatus = "O"); this filter is appended for
                // every table.
                query += String.Format(DbQueries.Get(session.DataBaseType, "FilterString"), table, "DocStatus", "O");
                // The upper-case comparison lets "odrf" or "ODRF" match; only the drafts table
                // gets the object-type filter from FindDraftType.
                if (table.ToUpper() == "ODRF")
                    query += String.Format(DbQueries.Get(session.DataBaseType, "DocFindObjType"), table, filters.FindDraftType);
                // DateTime.MinValue means no date was picked. Dates are written as
                // month/day/two-digit year with the invariant culture, so the separator is always
                // '/' whatever the server culture.
                if (filters.PostingDateFrom != DateTime.MinValue)
                    query += String.Format(DbQueries.Get(session.DataBaseType, "DocFindDocDateGt"), table, filters.PostingDateFrom.ToString("MM/dd/yy", System.Globalization.CultureInfo.InvariantCulture));
                if (filters.PostingDateTo != DateTime.MinValue)
                    query += String.Format(DbQueries.Get(session.DataBaseType, "DocFindDocDateLt"), table, filters.PostingDateTo.ToString("MM/dd/yy", System.Globalization.CultureInfo.InvariantCulture));
                // Values outside 1 to 31, 0 included, add no day-of-month filter; the same
                // template serves posting (DocDate) and delivery (DocDueDate) days.
                if(filters.PostingDoM >= 1 && filters.PostingDoM <= 31)
                    query += String.Format(DbQueries.Get(session.DataBaseType, "DocFindDayOfMonth"), table, "DocDate", filters.PostingDoM);
                // Delivery dates are nullable, so both null and MinValue count as unset.
                if (filters.DeliveryDateFrom != null && filters.DeliveryDateFrom != DateTime.MinValue)
                    query += String.Format(DbQueries.Get(session.DataBaseType, "DocFindDocDueDateGt"), table, filters.DeliveryDateFrom?.ToString("MM/dd/yy", System.Globalization.CultureInfo.InvariantCulture));
                if (filters.DeliveryDateTo != null && filters.DeliveryDateTo != DateTime.MinValue)
                    query += String.Format(DbQueries.Get(session.DataBaseType, "DocFindDocDueDateLt"), table, filters.DeliveryDateTo?.ToString("MM/dd/yy", System.Globalization.CultureInfo.InvariantCulture));
                if(filters.DeliveryDoM >= 1 && filters.DeliveryDoM <= 31)
                    query += String.Format(DbQueries.Get(session.DataBaseType, "DocFindDayOfMonth"), table, "DocDueDate", filters.DeliveryDoM);
                // A DocNumFrom of 0 still adds the lower bound; only a negative value leaves it
                // out.
                if (filters.DocNumFrom >= 0)
                    query += String.Format(DbQueries.Get(session.DataBaseType, "DocFindDocNumGt"), table, filters.DocNumFrom);
                // The upper bound is added only when it is positive and above the lower bound.
                // From 100 and To 50 gives only the lower bound; From 100 and To 200 gives both.
                if (filters.DocNumTo > 0 && filters.DocNumTo > filters.DocNumFrom)
                    query += String.Format(DbQueries.Get(session.DataBaseType, "DocFindDocNumLt"), table, filters.DocNumTo);
                // BpCode, BpName and BpGroup must not be null, because Trim on null throws and the
                // method then returns "". Single quotes are doubled so the value stays inside its
                // SQL string literal: A'B becomes A''B.
                if (filters.BpCode.Trim() != "")
                    query += String.Format(DbQueries.Get(session.DataBaseType, "DocFindCardCode"), table, filters.BpCode.Replace("'", "''"));
                if (filters.BpName.Trim() != "")
                    query += String.Format(DbQueries.Get(session.DataBaseType, "DocFindCardName"), table, filters.BpName.Replace("'", "''"));
                if (filters.BpGroup.Trim() != "")
                    query += String.Format(DbQueries.Get(session.DataBaseType, "DocFindBpGroup"), table, filters.BpGroup.Replace("'", "''"));
                // The free filters are format strings in which {0} is replaced by the table name,
                // so "{0}.DocTotal > 0" becomes "OINV.DocTotal > 0" for invoices; each is wrapped
                // as " and ... ".
                if (filters.Filter1!=null && filters.Filter1.Trim() != "")
                    query += String.Format(" and {0} ", String.Format(filters.Filter1, table));
                if (filters.Filter2!=null && filters.Filter2.Trim() != "")
                    query += String.Format(" and {0} ", String.Format(filters.Filter2, table));
                if (filters.Filter3!=null && filters.Filter3.Trim() != "")
                    query += String.Format(" and {0} ", String.Format(filters.Filter3, table));
                // The filter fragments end in "and ", so after the last one the query would end in
                // a dangling "and "; these four characters are removed. A query ending any other
                // way is left as it is.
                if (query.Length > 4 && query.Substring(query.Length - 4, 4) == "and ") //Trim the last 'and'
                    query = query.Substring(0, query.Length - 4);
                return query;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                // On error the result is an empty string, and callers append it to their union
                // unchanged.
                return "";
            }
        }

        /// <summary>
        /// Reconcile documents to given tables and with given filters
        /// </summary>
        /// <param name="filters">Object with filters selected from the GUI</param>
        /// <returns>List of ReconcileDocument</returns>
        public async static Task<FunctionResult> DocumentsForReconcileFind(ReconcileFindFiltersModel filters)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                fr = Settings.SapInterfaceModeGet();
                if (!fr.succeed) return fr;
                // Same dispatch as DocumentsFind: any mode other than DIServer goes to the Service
                // Layer.
                AppSapInterface mode = (AppSapInterface)fr.returnObject;

                switch (mode)
                {
                    case AppSapInterface.ServiceLayer:
                    default:
                        fr = await DocumentsForReconcileFindServiceLayer(filters);
                        break;
                    case AppSapInterface.DIServer:
                        fr = DocumentsForReconcileFindDIServer(filters);
                        break;
                }
                return fr;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }

        /// <summary>
        /// Reconcile documents to given tables and with given filters (DI)
        /// </summary>
        /// <param name="filters">Object with filters selected from the GUI</param>
        /// <returns>List of ReconcileDocument</returns>
        private static FunctionResult DocumentsForReconcileFindDIServer(ReconcileFindFiltersModel filters)
        {
            FunctionResult fr = new FunctionResult();
            bool firstQuery = true;
            string query = "";
            try
            {
                fr = Biz.DIServer.Auth.Login();
                if (!fr.succeed) return fr;
                Biz.DIServer.Session session = fr.returnObject as Biz.DIServer.Session;

                //Get a union query from all tables to fetch their docs
                if (filters.FindARInvoices)
                {
                    // Invoices and credit memos can each appear twice, once for non-canceled and
                    // once for canceled rows; the only difference between the two queries is the
                    // canceled flag.
                    query = DocFindReconcileQueryCreate(session, filters, false, "OINV");
                    firstQuery = false;
                }
                if (filters.FindCancellationARInvoices)
                {
                    if (!firstQuery)
                        query += " UNION ALL ";
                    // If both invoice flags are set, OINV is read twice with opposite Canceled
                    // filters, so no document appears in both parts of the union.
                    query += DocFindReconcileQueryCreate(session, filters, true, "OINV");
                    firstQuery = false;
                }
                if (filters.FindARCreditMemos)
                {
                    if (!firstQuery)
                        query += " UNION ALL ";
                    query += DocFindReconcileQueryCreate(session, filters, false, "ORIN");
                    firstQuery = false;
                }
                if (filters.FindCancellationARCreditMemos)
                {
                    if (!firstQuery)
                        query += " UNION ALL ";
                    query += DocFindReconcileQueryCreate(session, filters, true, "ORIN");
                    firstQuery = false;
                }
                if (filters.FindARDownPaymentInvoices)
                {
                    if (!firstQuery)
                        query += " UNION ALL ";
                    query += DocFindReconcileQueryCreate(session, filters, false, "ODPI");
                    firstQuery = false;
                }
                // With no table selected there is nothing to query, as in DocumentsFind.
                fr = firstQuery ? new FunctionResult(true, new List<ReconcileDocument>()) : DocFindQueryReconcileDocuments(session, query);
                return fr;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }

        /// <summary>
        /// Create SQL query to find docs for user selected document tables by user selected filters
        /// </summary>
        /// <param name="session">DI Session</param>
        /// <param name="filters">Object containing filters user selected from GUI</param>
        /// <param name="canceled">TRUE/FALSE docs that are canceled</param>
        /// <param name="table">SQL table name</param>
        /// <returns></returns>
        private static string DocFindReconcileQueryCreate(Biz.DIServer.Session session, ReconcileFindFiltersModel filters, bool canceled, string table)
        {
            string query = "";
            try
            {
                // Unlike DocFindQueryCreate, there is no open-status filter here, and no
                // delivery-date, day-of-month or draft filters.
                query = String.Format(DbQueries.Get(session.DataBaseType,"DocFind"), table);
                if (filters.PostingDateFrom != DateTime.MinValue)
                    query += String.Format(DbQueries.Get(session.DataBaseType,"DocFindDocDateGt"), table, filters.PostingDateFrom.ToString("MM/dd/yy", System.Globalization.CultureInfo.InvariantCulture));
                if (filters.PostingDateTo != DateTime.MinValue)
                    query += String.Format(DbQueries.Get(session.DataBaseType, "DocFindDocDateLt"), table, filters.PostingDateTo.ToString("MM/dd/yy", System.Globalization.CultureInfo.InvariantCulture));
                // Document number bounds follow the same rules as DocFindQueryCreate: 0 still sets
                // a lower bound, and the upper bound needs to be positive and above the lower one.
                if (filters.DocNumFrom >= 0)
                    query += String.Format(DbQueries.Get(session.DataBaseType, "DocFindDocNumGt"), table, filters.DocNumFrom);
                if (filters.DocNumTo > 0 && filters.DocNumTo > filters.DocNumFrom)
                    query += String.Format(DbQueries.Get(session.DataBaseType, "DocFindDocNumLt"), table, filters.DocNumTo);
                if (filters.BpCode.Trim() != "")
                    query += String.Format(DbQueries.Get(session.DataBaseType, "DocFindCardCode"), table, filters.BpCode.Replace("'", "''"));
                if (filters.BpName.Trim() != "")
                    query += String.Format(DbQueries.Get(session.DataBaseType, "DocFindCardName"), table, filters.BpName.Replace("'", "''"));
                if (filters.BpGroup.Trim() != "")
                    query += String.Format(DbQueries.Get(session.DataBaseType, "DocFindBpGroup"), table, filters.BpGroup.Replace("'", "''"));
                // The Canceled filter is always appended, "Y" or "N", so every reconcile query is
                // limited to one side of cancellation.
                if (canceled)
                    query += String.Format(DbQueries.Get(session.DataBaseType, "FilterString"), table, "Canceled", "Y");
                else
                    query += String.Format(DbQueries.Get(session.DataBaseType, "FilterString"), table, "Canceled", "N");
                if (filters.Filter1 != null && filters.Filter1.Trim() != "")
                {
                    query += String.Format(" and {0} ", String.Format(filters.Filter1, table));
                }
                if (filters.Filter2 != null && filters.Filter2.Trim() != "")
                {
                    query += String.Format(" and {0} ", String.Format(filters.Filter2, table));
                }
                if (filters.Filter3 != null && filters.Filter3.Trim() != "")
                {
                    query += String.Format(" and {0} ", String.Format(filters.Filter3, table));
                }
                // Removes the trailing "and " left by the last filter fragment, as in
                // DocFindQueryCreate.
                if (query.Length>4 && query.Substring(query.Length - 4, 4) == "and ") //Trim the last 'and'
                    query = query.Substring(0, query.Length - 4);
                return query;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                // An exception yields an empty string, which is still joined into the caller's
                // union.
                return "";
            }
        }

        /// <summary>
        /// SQL command to fetch one document in reconcile query
        /// </summary>
        /// <param name="session">DI Session</param>
        /// <param name="table">SQL table name to query</param>
        /// <param name="docEntry">Document entry ID in internal SAP system</param>
        /// <returns></returns>
        public static FunctionResult DocFindOneReconcileDocumentDIServer(Biz.DIServer.Session session, string table, int docEntry)
        {
            // Reads one document by internal entry number using a session the caller already
            // holds, so it does no login of its own.
            FunctionResult fr = new FunctionResult();
            try
            {
                string query = String.Format(DbQueries.Get(session.DataBaseType, "DocFind"), table);
                // The number filter is appended to the same DocFind template the search queries
                // start from.
                query += String.Format(DbQueries.Get(session.DataBaseType, "WhereFilterNumberEqual"), table, "DocEntry", docEntry);

                fr = Biz.DIServer.Methods.Query(session, query);
                if (!fr.succeed) return fr;
                XmlDocument xmlDoc = fr.returnObject as XmlDocument;
                XmlNodeList docNodes = xmlDoc.SelectNodes("//*[local-name()='row']");
                // Only the first row is used. XmlNodeList returns null for an index out of range,
                // so when no row matches, null is passed to the ReconcileDocument constructor.
                XmlNode rowNode = docNodes[0];
                // Success carries a single ReconcileDocument, not a list.
                fr.SetSucceed(new ReconcileDocument(rowNode));
                return fr;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }

        /// <summary>
        /// Runs SQL query to fetch docs to reconcile in docgen
        /// </summary>
        /// <param name="session">DI Session</param>
        /// <param name="query">SQL query</param>
        /// <returns></returns>
        private static FunctionResult DocFindQueryReconcileDocuments(Biz.DIServer.Session session, string query)
        {
            FunctionResult fr = new FunctionResult();
            // Unlike DocFindQueryDocuments, the list is created here and returned in the result
            // rather than filled through a caller's list.
            List<ReconcileDocument> docList = new List<ReconcileDocument>();
            try
            {
                fr = Biz.DIServer.Methods.Query(session, query);
                if (!fr.succeed) return fr;
                XmlDocument xmlDoc = fr.returnObject as XmlDocument;
                XmlNodeList docNodes = xmlDoc.SelectNodes("//*[local-name()='row']");
                // Rows whose DocEntry text is "0" are skipped; a row without a DocEntry element
                // throws and the whole call fails.
                foreach (XmlNode rowNode in docNodes)
                    if (rowNode.SelectSingleNode(".//*[local-name()='DocEntry']").InnerText.Trim()!="0")
                         docList.Add(new ReconcileDocument(rowNode));
                fr.SetSucceed(docList);
                return fr;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }

        /// <summary>
        /// Reconcile documents to given tables and with given filters (ServiceLayer)
        /// </summary>
        /// <param name="filters">Object with filters selected from the GUI</param>
        /// <returns>List of ReconcileDocument</returns>
        private async static Task<FunctionResult> DocumentsForReconcileFindServiceLayer(ReconcileFindFiltersModel filters)
        {
            FunctionResult fr = new FunctionResult();
            List<ReconcileDocument> ret = new List<ReconcileDocument>();
            try
            {
                // The session is requested only to check that the Service Layer is reachable; its
                // value is not used.
                fr = await Biz.ServiceLayer.DataServiceLayer.GetSession();
                if (!fr.succeed) return fr;

                fr = await Biz.ServiceLayer.DataServiceLayer.BusinessPartnerGroupsGet();
                if (!fr.succeed) return fr;
                var bpGroups = fr.returnObject as List<BpGroupModel>;

                // The last argument is the canceled flag: each selected type adds its documents in
                // turn, and "Invoices" is called once with false and once with true when both
                // invoice flags are set.
                if (filters.FindARInvoices)
                {
                    //AR Invoices/DownPayment
                    fr = await Biz.ServiceLayer.DataServiceLayer.DocumentsForReconcileFind("Invoices", filters, bpGroups,false);
                    if (!fr.succeed) return fr;
                    ret.AddRange(fr.returnObject as List<ReconcileDocument>);
                }
                if (filters.FindCancellationARInvoices)
                {
                    //AR Invoices/DownPayment Canceled
                    fr = await Biz.ServiceLayer.DataServiceLayer.DocumentsForReconcileFind("Invoices", filters, bpGroups,true);
                    if (!fr.succeed) return fr;
                    ret.AddRange(fr.returnObject as List<ReconcileDocument>);
                }
                if (filters.FindARCreditMemos)
                {
                    //AR Credit notes
                    fr = await Biz.ServiceLayer.DataServiceLayer.DocumentsForReconcileFind("CreditNotes", filters, bpGroups, false);
                    if (!fr.succeed) return fr;
                    ret.AddRange(fr.returnObject as List<ReconcileDocument>);
                }
                if (filters.FindCancellationARCreditMemos)
                {
                    //AR Credit notes canceled
                    fr = await Biz.ServiceLayer.DataServiceLayer.DocumentsForReconcileFind("CreditNotes", filters, bpGroups, true);
                    if (!fr.succeed) return fr;
                    ret.AddRange(fr.returnObject as List<ReconcileDocument>);
                }
                // Down payments are only queried as non-canceled.
                if (filters.FindARDownPaymentInvoices)
                {
                    //AR Down payment invoices
                    fr = await Biz.ServiceLayer.DataServiceLayer.DocumentsForReconcileFind("DownPayments", filters, bpGroups, false);
                    if (!fr.succeed) return fr;
                    ret.AddRange(fr.returnObject as List<ReconcileDocument>);
                }
                // With no type selected the result is a success with an empty list.
                fr.SetSucceed(ret);
                return fr;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }

    }
}
