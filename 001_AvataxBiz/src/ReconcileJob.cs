/*
 * Manages reconciliation jobs stored in MongoDB, each with its own documents in a separate
 * collection linked by JobId, and runs them in the background through Hangfire. Match and
 * Reconcile flag the chosen documents, set the job's status and enqueue MatchDocuments or
 * ReconcileJobDocuments. Those read each document from the ERP over DI Server or Service Layer,
 * and then either audit it against Avatax or recalculate its tax and write it back. The job's
 * status is the shared state: Schedule, Stop, the status setters and GetReadyToProcess move it
 * between None, Scheduled, Matching, Reconciling, Matched, Reconciled and Error. The running loops
 * refresh LastProcessDate so that a stalled run can be found and restarted. Most methods catch
 * exceptions, log them and return them as a failed FunctionResult instead of throwing.
 */
using Valrabex.AvataxLogic;
using Valrabex.AvataxLogic.Models;
using Valrabex.AvataxLogic.Models.Enums;
using Valrabex.Common;
using Valrabex.ServiceLayer;
using Avalara.AvaTax.RestClient;
using Avatax.Biz.DIServer;
using Avatax.Biz.ServiceLayer;
using Hangfire;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using SAPbobsCOM;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using static Valrabex.AvataxLogic.Globals;
using static Avatax.Biz.DIServer.Methods;
using static Avatax.Biz.Globals;
using static Avatax.Biz.MongoCollections;
using static Avatax.Biz.Models.ReconcileDocumentModel;
using static Avatax.Biz.Models.ReconcileJobModel;
using static Avatax.Biz.Settings;

namespace Avatax.Biz
{
    /// <summary>
    /// Job records are read and written as this type in the reconcileJob collection. The status
    /// setters and SetLastProcessDate use only this instance's Id to find the stored record. So a
    /// new ReconcileJob with just Id set, as in the finally block of MatchDocuments, is enough to
    /// update a stored job.
    /// </summary>
    public class ReconcileJob : Models.ReconcileJobModel
    {
        /// <summary>
        /// Lists jobs newest first by CreationDate and adds only the filters whose arguments are
        /// given. An empty id, a DateTime.MinValue date, and a blank or "any" status each add
        /// nothing. The Filters field is left out of every returned job.
        /// </summary>
        public static FunctionResult Find(string id, DateTime creationFromDate, DateTime creationToDate, DateTime scheduleFromDate, DateTime scheduleToDate, string status, int skip= 0, int limit = 0)
        {
            FunctionResult fr = new FunctionResult();

            try
            {

                fr = GetCollection(dbColEnum.reconcileJob);
                if (!fr.succeed) return fr;
                IMongoCollection<ReconcileJob> collection = (IMongoCollection<ReconcileJob>)fr.returnObject;

                // Starts from a filter that every stored document passes, so each optional
                // condition below can be joined with & whether or not another one came first.
                FilterDefinition<ReconcileJob> filter = Builders<ReconcileJob>.Filter.Exists("_id", true);
                // The id is wrapped as /id/, so it is read as a regular expression pattern, not an
                // exact value: id "ab" matches the Ids "ab", "xaby" and "ab1".
                if (id != "") filter = filter & Builders<ReconcileJob>.Filter.Regex(x => x.Id, new BsonRegularExpression("/" + id + "/"));
                if (creationFromDate!= DateTime.MinValue) filter = filter & Builders<ReconcileJob>.Filter.Gte(x => x.CreationDate, creationFromDate);
                // A to-date is widened to 23:59:59 on its own day, so jobs created at any time
                // that day are included. A from-date is used exactly as passed, with its time of
                // day.
                if (creationToDate != DateTime.MinValue) filter = filter & Builders<ReconcileJob>.Filter.Lte(x => x.CreationDate, new DateTime(creationToDate.Year, creationToDate.Month, creationToDate.Day, 23, 59, 59));
                 if (scheduleFromDate != DateTime.MinValue) filter = filter & Builders<ReconcileJob>.Filter.Gte(x => x.ScheduleDate, scheduleFromDate);
                if (scheduleToDate != DateTime.MinValue) filter = filter & Builders<ReconcileJob>.Filter.Lte(x => x.ScheduleDate, new DateTime(scheduleToDate.Year, scheduleToDate.Month, scheduleToDate.Day, 23, 59, 59));
                // A status that doesn't parse as a JobProcessStatus name or number adds no filter
                // rather than failing, so a misspelt status returns jobs of every status.
                // Enum.TryParse is case-sensitive here.
                if (status.Trim()!="") if (status.Trim().ToLower() != "any")
                    {
                        JobProcessStatus result;
                        if (Enum.TryParse(status, out result))
                            filter = filter & Builders<ReconcileJob>.Filter.Eq(x => x.Status, result);
                    }
                var sort = Builders<ReconcileJob>.Sort.Descending(x => x.CreationDate);
                var fluent = collection.Find(filter).Sort(sort);
                // Skip and limit apply after the sort, so skip 20 with limit 10 returns the 21st
                // to 30th newest jobs. Zero for either means no skipping or no limit.
                if (skip>0) fluent = fluent.Skip(skip);
                if (limit > 0) fluent = fluent.Limit(limit);
                var projection = Builders<ReconcileJob>.Projection.Exclude(x => x.Filters);
                var list = fluent.Project<ReconcileJob>(projection).ToList();
                fr.SetSucceed(list);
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
        /// Loads the job whose Id equals id. No match is not a failure: the result succeeds with a
        /// null job, so callers must check for null before using it.
        /// </summary>
        public static FunctionResult GetOne(string id)
        {
            FunctionResult fr = new FunctionResult();

            try
            {

                fr = GetCollection(dbColEnum.reconcileJob);
                if (!fr.succeed) return fr;
                IMongoCollection<ReconcileJob> collection = (IMongoCollection<ReconcileJob>)fr.returnObject;

                FilterDefinition<ReconcileJob> filter = Builders<ReconcileJob>.Filter.Eq("Id", id);

                var fluent = collection.Find(filter);
                ReconcileJob job = fluent.FirstOrDefault();

                fr.SetSucceed(job);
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
        /// Builds one ExpandoObject with Job, Documents (every document of the job) and Stats
        /// (document counts per status) from three separate queries. If the documents or stats
        /// query fails, that failure is returned and the job already read is dropped.
        /// </summary>
        public static FunctionResult GetOneWithDocuments(string id)
        {
            FunctionResult fr = new FunctionResult();

            try
            {

                fr = GetCollection(dbColEnum.reconcileJob);
                if (!fr.succeed) return fr;
                IMongoCollection<ReconcileJob> collection = (IMongoCollection<ReconcileJob>)fr.returnObject;

                FilterDefinition<ReconcileJob> filter = Builders<ReconcileJob>.Filter.Eq("Id", id);

                var fluent = collection.Find(filter);
                ReconcileJob job = fluent.FirstOrDefault();

                dynamic res = new ExpandoObject();
                res.Job = job;

                fr = DocumentsGet(id);
                if (!fr.succeed) return fr;
                res.Documents = fr.returnObject;

                fr = GetRunDocStats(id);
                if (!fr.succeed) return fr;
                res.Stats = fr.returnObject;

                fr.SetSucceed(res);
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
        /// Works like GetOneWithDocuments but leaves out the documents list, and the job is stored
        /// under Run rather than Job, so callers must read res.Run. Schedule returns this result
        /// after a successful schedule.
        /// </summary>
        public static FunctionResult GetOneWithDocumentsStats(string id)
        {
            FunctionResult fr = new FunctionResult();

            try
            {

                fr = GetCollection(dbColEnum.reconcileJob);
                if (!fr.succeed) return fr;
                IMongoCollection<ReconcileJob> collection = (IMongoCollection<ReconcileJob>)fr.returnObject;

                FilterDefinition<ReconcileJob> filter = Builders<ReconcileJob>.Filter.Eq("Id", id);

                var fluent = collection.Find(filter);
                ReconcileJob job = fluent.FirstOrDefault();

                dynamic res = new ExpandoObject();
                res.Run = job;

                fr = GetRunDocStats(id);
                if (!fr.succeed) return fr;
                res.Stats = fr.returnObject;

                fr.SetSucceed(res);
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
        /// Returns the job, the documents of jobId refreshed at or after fromDate, and the
        /// per-status counts, so progress can be polled during a run. Match and Reconcile set
        /// RefreshTs to DateTime.MinValue, and MatchDocuments stamps DateTime.Now when it writes a
        /// document. A pending document therefore drops out of this list until it is processed.
        /// </summary>
        public static FunctionResult GetDocumentsRefresh(string jobId, DateTime fromDate)
        {
            FunctionResult fr = new FunctionResult();

            try
            {
                dynamic res = new ExpandoObject();

                fr = GetCollection(dbColEnum.reconcileJob);
                if (!fr.succeed) return fr;
                IMongoCollection<ReconcileJob> colJob = (IMongoCollection<ReconcileJob>)fr.returnObject;

                FilterDefinition<ReconcileJob> filterJob = Builders<ReconcileJob>.Filter.Eq("Id", jobId);
                res.Job = colJob.Find(filterJob).FirstOrDefault();

                fr = GetCollection(dbColEnum.reconcileDocument);
                if (!fr.succeed) return fr;
                IMongoCollection<ReconcileDocument> colDocs = (IMongoCollection<ReconcileDocument>)fr.returnObject;

                // fromDate goes through ToLocalTime before the comparison. A value of Kind Utc
                // becomes the same instant in local time, and a Local one is returned unchanged.
                FilterDefinition<ReconcileDocument> filterDocs = Builders<ReconcileDocument>.Filter.Eq("JobId", jobId) & Builders<ReconcileDocument>.Filter.Gte("RefreshTs", fromDate.ToLocalTime()); 
                
                res.Documents = colDocs.Find(filterDocs).ToList();

                fr = GetRunDocStats(jobId);
                if (!fr.succeed) return fr;
                res.Stats = fr.returnObject;

                fr.SetSucceed(res);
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
        /// Starts matching for the chosen documents of a job and returns at once; the work runs
        /// later in MatchDocuments on a Hangfire worker. Only documents that are both in
        /// documentIds and belong to jobId are reset. An empty list resets none, though the job is
        /// still queued and marked Matching.
        /// </summary>
        public static FunctionResult Match(string jobId, List<string> documentIds)
        {
            FunctionResult fr = new FunctionResult();

            try
            {
                fr = GetCollection(dbColEnum.reconcileJob);
                if (!fr.succeed) return fr;
                IMongoCollection<ReconcileJob> colJob = (IMongoCollection<ReconcileJob>)fr.returnObject;

                fr = GetCollection(dbColEnum.reconcileDocument);
                if (!fr.succeed) return fr;
                IMongoCollection<ReconcileDocument> colDocs = (IMongoCollection<ReconcileDocument>)fr.returnObject;

                FilterDefinition<ReconcileDocument> filterDocs = Builders<ReconcileDocument>.Filter.Eq("JobId", jobId) & Builders<ReconcileDocument>.Filter.In("Id", documentIds);
                // Clears every Avatax and comparison field, so a document waiting in Matching
                // shows no values from an earlier run. RefreshTs at DateTime.MinValue also keeps
                // the document out of GetDocumentsRefresh until it is processed again.
                var updateDocs = Builders<ReconcileDocument>.Update
                    .Set("Status", ReconcileDocStatus.Matching)
                    .Set("Result", "")
                    .Set("RefreshTs", DateTime.MinValue)
                    .Set("AvataxDocType", "")
                    .Set("AvataxDocStatus", "")
                    .Set("AvataxTaxable", 0d)
                    .Set("AvataxDiscount", 0d)
                    .Set("AvataxExempt", 0d)
                    .Set("AvataxTotalTax", 0d)
                    .Set("AvataxTotalAmount", 0d)
                    .Set("TaxMatch", "")
                    .Set("TotalMatch", "")
                    .Set("ExistsInAvatax", "")
                    ;
                colDocs.UpdateMany(filterDocs, updateDocs);

                FilterDefinition<ReconcileJob> filterJob = Builders<ReconcileJob>.Filter.Eq("Id", jobId);
                var job = colJob.Find(filterJob).FirstOrDefault();
                // Enqueued only after the documents are flagged Matching, because MatchDocuments
                // selects by that status. The returned Hangfire id is stored so Stop and the
                // stuck-job check can delete it; that check's clock starts now.
                string hangFireJobId = BackgroundJob.Enqueue(() => MatchDocuments(jobId));
                // Status Matching here is what Stop, Schedule and ValidateBeforeDelete test.
                // MatchDocuments sets it again, together with RunStartDate, when the background
                // run actually starts.
                var updateJob = Builders<ReconcileJob>.Update
                    .Set("HangFireJobId", hangFireJobId)
                    .Set("LastProcessDate", DateTime.Now.ToLocalTime())
                    .Set("Status", JobProcessStatus.Matching);
                colJob.UpdateOne(filterJob, updateJob);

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
        /// Hangfire entry point that audits each document of job id left in Matching against
        /// Avatax. It opens one ERP connection for the whole run and reads each document fresh from
        /// the ERP. It then looks up the Avatax transaction by company code and transaction code,
        /// and stores both sets of totals with the Y/N comparison flags. At the end the job gets
        /// its document counts and status Matched.
        /// </summary>
        public static async Task<FunctionResult> MatchDocuments(string id)
        {
            FunctionResult fr = new FunctionResult();
            DIServer.Session diSession = null;
            List<Models.BpGroupModel> bpGroups = null;
            ReconcileDocument refreshDoc = null;
            string transactionCode;
            try
            {
                fr = SapInterfaceModeGet();
                if (!fr.succeed) return fr;
                Valrabex.AvataxLogic.Models.Enums.AppSapInterface mode = (Valrabex.AvataxLogic.Models.Enums.AppSapInterface)fr.returnObject;

                // The interface mode chooses the ERP connection. DI Server needs a logged-in
                // session, which is passed to each read. Service Layer opens its session and also
                // loads business partner groups once, because DocumentForReconcileFindOne takes
                // them for every document.
                switch (mode)
                {
                    case Valrabex.AvataxLogic.Models.Enums.AppSapInterface.DIServer:
                        fr = DIServer.Auth.Login();
                        if (!fr.succeed) return fr;
                        diSession = fr.returnObject as DIServer.Session;
                        break;
                    case Valrabex.AvataxLogic.Models.Enums.AppSapInterface.ServiceLayer:
                        fr = await ServiceLayer.DataServiceLayer.GetSession();
                        if (!fr.succeed) return fr;

                        fr = await ServiceLayer.DataServiceLayer.BusinessPartnerGroupsGet();
                        if (!fr.succeed) return fr;
                        bpGroups = fr.returnObject as List<Models.BpGroupModel>;
                        break;
                }

                fr = GetCollection(dbColEnum.reconcileJob);
                if (!fr.succeed) return fr;
                IMongoCollection<ReconcileJob> colJob = (IMongoCollection<ReconcileJob>)fr.returnObject;

                fr = GetCollection(dbColEnum.reconcileDocument);
                if (!fr.succeed) return fr;
                IMongoCollection<ReconcileDocument> colDocs = (IMongoCollection<ReconcileDocument>)fr.returnObject;

                FilterDefinition<ReconcileJob> filterJob = Builders<ReconcileJob>.Filter.Eq("Id", id);
                var job = colJob.Find(filterJob).FirstOrDefault();
                // SetMatching writes status Matching and RunStartDate to the stored job. The later
                // calls on this job object also act on the stored record through its Id.
                job.SetMatching();

                // Only documents still in Matching are read, which are the ones Match reset;
                // documents in any other status keep their earlier results.
                FilterDefinition<ReconcileDocument> filterDocs = Builders<ReconcileDocument>.Filter.Eq("JobId", id) & Builders<ReconcileDocument>.Filter.Eq("Status", ReconcileDocStatus.Matching);
                List<ReconcileDocument> docs = colDocs.Find(filterDocs).ToList();

                fr = await AvataxSettings.Get();
                if (!fr.succeed) return fr;
                // AvataxSettings.Get can succeed with no object when nothing is configured, so
                // that case becomes a failure here. The finally block then marks the job Error
                // with this message.
                if (fr.returnObject == null)
                {
                    fr.SetFailed("No avatax settings found. Configure it from avatax settings");
                    return fr;
                }

                dynamic res = fr.returnObject as ExpandoObject;
                // The settings object sits under the Settings member of the dynamic result that
                // AvataxSettings.Get returns.
                AvataxSettings avataxSettings = res.Settings as AvataxSettings;

                // One Avatax client is built from these settings and reused for every audit in the
                // loop below.
                fr = AvataxCommon.AvataxClientGet(avataxSettings);
                if (!fr.succeed) return fr;
                AvaTaxClient client = fr.returnObject as AvaTaxClient;

                // Documents are processed from the highest DocEntry down. Each iteration refreshes
                // LastProcessDate first, so GetReadyToProcess does not take a run that keeps
                // advancing for a stuck one.
                foreach (ReconcileDocument doc in docs.OrderByDescending(x => x.DocEntry))
                {
                    job.SetLastProcessDate();
                    transactionCode = doc.DocNum.ToString();
                    DocumentType docType = DocumentType.SalesInvoice;
                    string table, serviceLayerDocument;
                    // The transaction code looked up in Avatax is the DocNum with a prefix that
                    // depends on the case. A down payment with DocNum 1050 becomes DP1050 whatever
                    // its Cancelled value, a cancelled credit note or invoice 1050 becomes C1050,
                    // and any other stays 1050. Credit notes are audited as ReturnInvoice and
                    // everything else as SalesInvoice.
                    switch (doc.DocType)
                    {
                        case Valrabex.AvataxLogic.Models.Enums.SapDocType.downPayment:
                            table = "ODPI";
                            serviceLayerDocument = "DownPayments";
                            docType = DocumentType.SalesInvoice;
                            transactionCode = "DP" + doc.DocNum.ToString();
                            break;            
                        case Valrabex.AvataxLogic.Models.Enums.SapDocType.credit:
                            table = "ORIN";
                            serviceLayerDocument = "CreditNotes";
                            docType = DocumentType.ReturnInvoice;
                            if (doc.Cancelled == "C") transactionCode = "C" + doc.DocNum.ToString();
                            break;
                        default:
                            // Any doc type not named above, invoices included, is read from OINV
                            // or the Invoices entity and audited as a sales invoice.
                            table = "OINV";
                            serviceLayerDocument = "Invoices";
                            docType = DocumentType.SalesInvoice;
                            if (doc.Cancelled == "C") transactionCode = "C" + doc.DocNum.ToString();
                            break;
                    }

                    // Reads the document again from the ERP by DocEntry, from the table or Service
                    // Layer entity chosen above, into a ReconcileDocument that holds the current
                    // ERP totals.
                    switch (mode)
                    {
                        case Valrabex.AvataxLogic.Models.Enums.AppSapInterface.DIServer:
                            fr = Documents.DocFindOneReconcileDocumentDIServer(diSession, table, doc.DocEntry);
                            refreshDoc = fr.returnObject as ReconcileDocument;
                            break;
                        case Valrabex.AvataxLogic.Models.Enums.AppSapInterface.ServiceLayer:
                            fr = await ServiceLayer.DataServiceLayer.DocumentForReconcileFindOne(serviceLayerDocument, doc.DocEntry, bpGroups);
                            refreshDoc = fr.returnObject as ReconcileDocument;
                            break;
                    }
                    // A document that can no longer be read from the ERP is in Error with the reason.
                    if (!fr.succeed) { doc.SetResultError(fr.error); continue; }

                    // Fresh ERP totals are copied before the audit, so the comparisons below use
                    // current ERP values rather than those stored when the job was built.
                    doc.SAPDiscount = refreshDoc.SAPDiscount;
                    doc.SAPCancelled = refreshDoc.SAPCancelled;
                    doc.SAPTaxTotal = refreshDoc.SAPTaxTotal;
                    doc.SAPTotalAmount = refreshDoc.SAPTotalAmount;

                    // Looks up the Avatax transaction for this company code and transaction code;
                    // a failed result sends the document to the else branch instead of comparing
                    // totals.
                    fr = Valrabex.AvataxLogic.TaxBiz.AuditDocument(avataxSettings.CompanyCode, transactionCode, docType, client); 
                    if (fr.succeed)
                    {
                        AuditTransactionModel auditRet = fr.returnObject as AuditTransactionModel;

                        // Avatax values come from the original response inside the audit result.
                        // The document becomes Matched even when the totals differ; only TaxMatch
                        // and TotalMatch show a difference.
                        doc.AvataxDocType = auditRet.original.response.type.ToString();
                        doc.AvataxDocStatus = auditRet.original.response.status.ToString();
                        doc.AvataxTaxable = Convert.ToDouble(auditRet.original.response.totalTaxable);
                        doc.AvataxDiscount = Convert.ToDouble(auditRet.original.response.totalDiscount);
                        doc.AvataxExempt = Convert.ToDouble(auditRet.original.response.totalExempt);
                        doc.AvataxTotalTax = Convert.ToDouble(auditRet.original.response.totalTax);
                        doc.AvataxTotalAmount = Convert.ToDouble(auditRet.original.response.totalAmount);
                        doc.Status = ReconcileDocStatus.Matched;
                        doc.Result = "Matched";
                        if (doc.AvataxTotalTax == doc.SAPTaxTotal) doc.TaxMatch = "Y"; else doc.TaxMatch = "N";
                        // Both comparisons are exact, so a one-cent rounding difference gives "N".
                        // The sum is taken in decimal, so that amounts that add up exactly match.
                        // Example: Avatax amount 100.00 plus tax 8.25 must equal the ERP total of
                        // exactly 108.25 for TotalMatch "Y".
                        if (((decimal)doc.AvataxTotalAmount + (decimal)doc.AvataxTotalTax) == (decimal)doc.SAPTotalAmount) doc.TotalMatch = "Y"; else doc.TotalMatch = "N";
                        doc.ExistsInAvatax = "Y";
                    }
                    else
                    {
                        doc.ExistsInAvatax = "N";
                        doc.Status = ReconcileDocStatus.Error;
                        doc.Result = fr.error;
                    }
                    // This update is written for every document read from the ERP, with the ERP
                    // values. When the
                    // audit failed, the document is in Error with the tax service's message, the
                    // Avatax fields keep what was read (Match reset them to empty or zero), and
                    // ExistsInAvatax is "N".
                    FilterDefinition<ReconcileDocument> filterDoc = Builders<ReconcileDocument>.Filter.Eq("Id", doc.Id);
                    var updateDoc = Builders<ReconcileDocument>.Update
                        .Set("Status", doc.Status)
                        .Set("Result", doc.Result)
                        .Set("RefreshTs", DateTime.Now)
                        .Set("AvataxDocType", doc.AvataxDocType)
                        .Set("AvataxDocStatus", doc.AvataxDocStatus)
                        .Set("AvataxTaxable", doc.AvataxTaxable)
                        .Set("AvataxDiscount", doc.AvataxDiscount)
                        .Set("AvataxExempt", doc.AvataxExempt)
                        .Set("AvataxTotalTax", doc.AvataxTotalTax)
                        .Set("AvataxTotalAmount", doc.AvataxTotalAmount)
                        .Set("TaxMatch", doc.TaxMatch)
                        .Set("TotalMatch", doc.TotalMatch)
                        .Set("ExistsInAvatax", doc.ExistsInAvatax)
                        .Set("SAPDiscount", doc.SAPDiscount)
                        .Set("SAPCancelled", doc.SAPCancelled)
                        .Set("SAPTaxTotal", doc.SAPTaxTotal)
                        .Set("SAPTotalAmount", doc.SAPTotalAmount)
                        ;
                    colDocs.UpdateOne(filterDoc, updateDoc);
                }
                // UpdateDocumentStats is called with no list, so the counts are recomputed from
                // the stored documents, which now hold this run's results. Matched is not one of
                // the statuses GetReadyToProcess treats as stuck, so the finished job is not
                // restarted.
                job.UpdateDocumentStats();
                var updateJob = Builders<ReconcileJob>.Update
                    .Set("Status", JobProcessStatus.Matched);
                colJob.UpdateOne(filterJob, updateJob);

                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
            finally
            {
                // A failure ends the job in Error rather than leaving it Matching.
                if (!fr.succeed) new ReconcileJob { Id = id }.SetResultError(fr.error);
            }
        }

        /// <summary>
        /// Like Match, but for recalculation. It flags the chosen documents Reconciling and clears
        /// only Result and RefreshTs, so the Avatax fields keep their last values until a document
        /// is processed. It then enqueues ReconcileJobDocuments with the mode and records the
        /// Hangfire id, LastProcessDate and status Reconciling on the job.
        /// </summary>
        public static FunctionResult Reconcile(string jobId, ReconcileModeType mode, List<string> documentIds)
        {
            FunctionResult fr = new FunctionResult();

            try
            {
                fr = GetCollection(dbColEnum.reconcileJob);
                if (!fr.succeed) return fr;
                IMongoCollection<ReconcileJob> colJob = (IMongoCollection<ReconcileJob>)fr.returnObject;
                FilterDefinition<ReconcileJob> filterJob = Builders<ReconcileJob>.Filter.Eq("Id", jobId);
                ReconcileJob reconcileJob = colJob.Find(filterJob).FirstOrDefault();

                fr = GetCollection(dbColEnum.reconcileDocument);
                if (!fr.succeed) return fr;
                IMongoCollection<ReconcileDocument> colDocs = (IMongoCollection<ReconcileDocument>)fr.returnObject;

                FilterDefinition<ReconcileDocument> filterDocs = Builders<ReconcileDocument>.Filter.Eq("JobId", jobId);
                filterDocs = filterDocs & Builders<ReconcileDocument>.Filter.In("Id", documentIds);
                var updateDocs = Builders<ReconcileDocument>.Update.Set("Status", ReconcileDocStatus.Reconciling).Set("Result", "").Set("RefreshTs", DateTime.MinValue);
                colDocs.UpdateMany(filterDocs, updateDocs);

                // Enqueued only after the documents are flagged, because ReconcileJobDocuments
                // loads only documents in Reconciling. The mode is stored in the Hangfire job's
                // arguments, so the background run performs the mode chosen here.
                string hangFireJobId = BackgroundJob.Enqueue(() => ReconcileJobDocuments(jobId, mode));
                var updateJob = Builders<ReconcileJob>.Update
                    .Set("HangFireJobId", hangFireJobId)
                    .Set("LastProcessDate", DateTime.Now.ToLocalTime())
                    .Set("Status", JobProcessStatus.Reconciling);
                colJob.UpdateOne(filterJob, updateJob);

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
        /// Hangfire entry point for a reconcile run. It loads the job and its documents still in
        /// Reconciling, then hands them to the DI Server or Service Layer routine chosen by the
        /// interface mode. A failure from that routine is written to the job with SetResultError,
        /// and this method still reports success, so the outcome must be read from the job record.
        /// </summary>
        public static async Task<FunctionResult> ReconcileJobDocuments(string id, ReconcileModeType reconcileMode)
        {
            FunctionResult fr = new FunctionResult();

            try
            {
                //###### Section - Get objects

                // Get reconcileJob
                fr = GetCollection(dbColEnum.reconcileJob);
                if (!fr.succeed) return fr;
                IMongoCollection<ReconcileJob> colJob = (IMongoCollection<ReconcileJob>)fr.returnObject;

                // Get reconcileDocument
                fr = GetCollection(dbColEnum.reconcileDocument);
                if (!fr.succeed) return fr;
                IMongoCollection<ReconcileDocument> colDocs = (IMongoCollection<ReconcileDocument>)fr.returnObject;

                // Get job run
                FilterDefinition<ReconcileJob> filterJob = Builders<ReconcileJob>.Filter.Eq("Id", id);
                var job = colJob.Find(filterJob).FirstOrDefault();

                // Get job documents
                FilterDefinition<ReconcileDocument> filterDocs = Builders<ReconcileDocument>.Filter.Eq("JobId", id) & Builders<ReconcileDocument>.Filter.Eq("Status", ReconcileDocStatus.Reconciling);
                // The document list is loaded once, before processing. A document flagged
                // Reconciling after this point is not part of this run.
                var docs = colDocs.Find(filterDocs).ToList();

                //##### Section - Process
                fr = SapInterfaceModeGet();
                if (!fr.succeed) return fr;
                Valrabex.AvataxLogic.Models.Enums.AppSapInterface mode = (Valrabex.AvataxLogic.Models.Enums.AppSapInterface)fr.returnObject;

                switch (mode)
                {
                    case Valrabex.AvataxLogic.Models.Enums.AppSapInterface.DIServer:

                        fr = await ReconcileDocumentsDIServer(job, reconcileMode, docs);
                        break;
                    case Valrabex.AvataxLogic.Models.Enums.AppSapInterface.ServiceLayer:
                        fr = await ReconcileDocumentsServiceLayer(job, reconcileMode, docs);
                        break;
                }

                if (!fr.succeed) job.SetResultError(fr.error);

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
        /// Recalculates each document over DI Server. It fetches the document as XML by DocEntry
        /// and runs the Avatax calculation or adjustment on it. On success it writes the XML back
        /// to the ERP and stores the resulting totals on the document. A failure on one document
        /// marks only that document Error and the loop goes on; a failure in the setup steps
        /// returns at once, and the job is then marked Error.
        /// </summary>
        private static async Task<FunctionResult> ReconcileDocumentsDIServer(ReconcileJob reconcileJob, ReconcileModeType mode, List<ReconcileDocument> reconcileDocuments)
        {
            DIServer.Methods.DiService diService = DIServer.Methods.DiService.InvoicesService;
            Valrabex.AvataxLogic.Models.TaxCalculationModel taxCalculation = new Valrabex.AvataxLogic.Models.TaxCalculationModel();
            FunctionResult fr = new FunctionResult();
            try
            { 
                //##### Section - Get values
                reconcileJob.SetReconciling();

                fr = await AvataxSettings.Get();
                if (!fr.succeed) return fr;
                if (fr.returnObject == null)
                {
                    fr.SetFailed("No avatax settings found. Configure it from avatax settings");
                    return fr;
                }
                dynamic resSettings = fr.returnObject as ExpandoObject;
                AvataxSettings avataxSettings = resSettings.Settings as AvataxSettings;

                // The session, admin info, company info and freights to exclude are fetched once
                // and passed to every calculation in the loop.
                fr = DIServer.Auth.Login();
                if (!fr.succeed) return fr;
                DIServer.Session session = fr.returnObject as DIServer.Session;

                fr = DIServer.DataDIServer.AdminInfoGet(session);
                if (!fr.succeed) return fr;
                Models.AdminInfoModel adminInfo = fr.returnObject as Models.AdminInfoModel;

                fr = DIServer.DataDIServer.SapCompanyInfoGetDIServer(session);
                if (!fr.succeed) return fr;
                Models.SapCompanyInfoModel sapCompanyInfo = fr.returnObject as Models.SapCompanyInfoModel;

                fr = DIServer.DIServerCommon.FreightsToExcludeGet(session, avataxSettings);
                if (!fr.succeed) return fr;
                List<AdditionalExpenseModel> freightsToExclude = fr.returnObject as List<AdditionalExpenseModel>;

                //##### Section - Calculate document and update
                foreach (ReconcileDocument reconcileDoc in reconcileDocuments)
                {
                    // Check editing
                    fr = GetOne(reconcileJob.Id);
                    // The stored status is read again before each document. Once Stop or anything
                    // else has moved the job off Reconciling, the run ends with success and skips
                    // the stats update and SetSucceed, so the status it was given stays. If that
                    // read itself fails, processing continues.
                    if (fr.succeed)
                    {
                        ReconcileJob checkJob = fr.returnObject as ReconcileJob;
                        if (checkJob.Status != JobProcessStatus.Reconciling)
                        {
                            fr.SetSucceed();
                            return fr;
                        }
                    }
                    // This is the heartbeat for the stuck-job check: a gap of more than five
                    // minutes between these writes lets GetReadyToProcess treat the job as stuck.
                    reconcileJob.SetLastProcessDate();

                    // The DI service chosen here is used both to read the document and to write it
                    // back below.
                    switch (reconcileDoc.DocType)
                    {
                        case Valrabex.AvataxLogic.Models.Enums.SapDocType.invoice:
                            diService = DIServer.Methods.DiService.InvoicesService;
                            break;
                        case Valrabex.AvataxLogic.Models.Enums.SapDocType.credit:
                            diService = DIServer.Methods.DiService.CreditNotesService;
                            break;
                        case Valrabex.AvataxLogic.Models.Enums.SapDocType.downPayment:
                            diService = DIServer.Methods.DiService.DownPaymentsService;
                            break;
                    }

                    // A read failure marks only this document Error. The else branch is skipped,
                    // so the loop moves on to the next document.
                    fr = DIServer.Methods.ServiceGetByDocEntry(session, diService, reconcileDoc.DocEntry.ToString());
                    if (!fr.succeed)
                    {
                        reconcileDoc.SetResultError(fr.error);
                    }
                    else
                    {
                        // LoadXml replaces the whole XmlDocument with the markup of the first
                        // Document element, found with an XPath on name(), which compares the
                        // qualified name. The result then passes through RemoveXmlns, and the
                        // document it returns is used from here on.
                        XmlDocument xmlDoc = fr.returnObject as XmlDocument;
                        xmlDoc.LoadXml(xmlDoc.SelectSingleNode("//*[name()='Document']").OuterXml);
                        xmlDoc = DIServer.DIServerCommon.RemoveXmlns(xmlDoc.OuterXml);

                        // Reconcile runs CalculateTax and Adjust runs AdjustTransaction, with the
                        // same arguments; the document's discount total is read from the XML for
                        // both. A call that fails outright marks the document Error and skips to
                        // the next one.
                        switch (mode)
                        {
                            case ReconcileModeType.Reconcile:
                                fr = DIServer.DIServerAvataxCalculation.CalculateTax(session, true, true, true, reconcileJob.ValidateTaxCode, avataxSettings, adminInfo, sapCompanyInfo, freightsToExclude, xmlDoc, DIServer.DataDIServer.GetDocumentDiscountTotal(xmlDoc), null);
                                if (!fr.succeed)
                                {
                                    reconcileDoc.SetResultError(fr.error);
                                    continue;
                                }
                                taxCalculation = fr.returnObject as Valrabex.AvataxLogic.Models.TaxCalculationModel;
                                break;
                            case ReconcileModeType.Adjust:
                                fr = DIServer.DIServerAvataxCalculation.AdjustTransaction(session, true, true, true, reconcileJob.ValidateTaxCode, avataxSettings, adminInfo, sapCompanyInfo, freightsToExclude, xmlDoc, DIServer.DataDIServer.GetDocumentDiscountTotal(xmlDoc), null);
                                if (!fr.succeed)
                                {
                                    reconcileDoc.SetResultError(fr.error);
                                    continue;
                                }
                                taxCalculation = fr.returnObject as Valrabex.AvataxLogic.Models.TaxCalculationModel;
                                break;
                        }

                        // A calculation can return normally yet report failure in its model. Its
                        // Result text then becomes the document's error, and nothing is written to
                        // the ERP.
                        if (taxCalculation.Succeed)
                        {
                            // The XML that was passed to the calculation is written back through
                            // the same DI service. The document's values change only after this
                            // update succeeds, and SAPTaxTotal is then taken from the
                            // U_VALRABEX_TAXSATAX field of that XML.
                            fr = DIServer.Methods.ServiceUpdate(session, diService, xmlDoc);
                            if (!fr.succeed)
                            {
                                reconcileDoc.SetResultError(fr.error);
                                continue;
                            }
                            reconcileDoc.SAPTaxTotal = Convert.ToDouble(DIServer.DataDIServer.GetNodeValue(xmlDoc, "U_VALRABEX_TAXSATAX"));
                            reconcileDoc.AvataxDocType = taxCalculation.Response.type.ToString();
                            reconcileDoc.AvataxDocStatus = taxCalculation.Response.status.ToString();
                            reconcileDoc.AvataxTaxable = Convert.ToDouble(taxCalculation.Response.totalTaxable);
                            reconcileDoc.AvataxDiscount = Convert.ToDouble(taxCalculation.Response.totalDiscount);
                            reconcileDoc.AvataxExempt = Convert.ToDouble(taxCalculation.Response.totalExempt);
                            reconcileDoc.AvataxTotalTax = Convert.ToDouble(taxCalculation.Response.totalTax);
                            reconcileDoc.AvataxTotalAmount = Convert.ToDouble(taxCalculation.Response.totalAmount);

                            reconcileDoc.Result = "Reconciled";
                            reconcileDoc.SetReconciledSucceed();
                        }
                        else
                        {
                            reconcileDoc.SetResultError(taxCalculation.Result);
                        }
                    }
                }
                // Counts are recomputed from the stored documents after the loop, and the job is
                // marked Reconciled even when some documents ended in Error; those show in
                // DocErrorCount.
                reconcileJob.UpdateDocumentStats();

                reconcileJob.SetSucceed();
                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                // An exception marks the job Error here with its message. ReconcileJobDocuments
                // then sees the failed result and writes the job's error again, with the failure
                // text from fr.
                reconcileJob.SetResultError(ex.Message);
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }

        /// <summary>
        /// Service Layer counterpart of ReconcileDocumentsDIServer: documents are read as JSON and
        /// run through the Avatax reconcile or adjust routine of TaxBizServiceLayer. Unlike the DI
        /// Server path, an unsupported document type or a failed read ends the whole run with a
        /// failure, which the caller writes to the job. A failed calculation still marks only that
        /// document.
        /// </summary>
        private static async Task<FunctionResult> ReconcileDocumentsServiceLayer(ReconcileJob reconcileJob, ReconcileModeType mode, List<ReconcileDocument> reconcileDocuments)
        {
            Valrabex.AvataxLogic.Models.TaxCalculationModel taxCalculation = new Valrabex.AvataxLogic.Models.TaxCalculationModel();
            FunctionResult fr = new FunctionResult();
            string objectEndpoint;

            try { 
                //##### Section - Get values
                reconcileJob.SetReconciling();

                fr = await ServiceLayer.DataServiceLayer.GetSession();
                if (!fr.succeed) return fr;
                Valrabex.AvataxLogic.Globals.serviceLayerSession = fr.returnObject as Valrabex.ServiceLayer.Models.SessionData;

                fr = await AvataxSettings.Get();
                if (!fr.succeed) return fr;
                if (fr.returnObject == null)
                {
                    fr.SetFailed("No avatax settings found. Configure it from avatax settings");
                    return fr;
                }
                dynamic resSettings = fr.returnObject as ExpandoObject;
                AvataxSettings avataxSettings = resSettings.Settings as AvataxSettings;

                // These steps copy the settings into the static Globals of Valrabex.AvataxLogic
                // before any calculation, and the company localization is set to US on every run.
                Settings.SetAvataxLogicGlobalSettings();
                avataxSettings.SetAvataxLogicSettings();
                Valrabex.AvataxLogic.Globals.SapCompanyLocalization = Valrabex.AvataxLogic.Models.Enums.CompanyLocalization.US;

                // The freight cache is loaded once per run, before the loop, and the run fails if
                // it cannot be loaded.
                fr = await Valrabex.AvataxLogic.DataServiceLayer.FreightsCacheLoad();
                if (!fr.succeed) return fr;

                //##### Section - Calculate document and update
                foreach (ReconcileDocument reconcileDoc in reconcileDocuments)
                {
                    // Check editing
                    fr = GetOne(reconcileJob.Id);
                    // This is the same stop check as on the DI Server path: once the stored status
                    // is no longer Reconciling, the run returns success without updating the
                    // counts or the status.
                    if (fr.succeed)
                    {
                        ReconcileJob checkJob = fr.returnObject as ReconcileJob;
                        if (checkJob.Status != JobProcessStatus.Reconciling)
                        {
                            fr.SetSucceed();
                            return fr;
                        }
                    }
                    reconcileJob.SetLastProcessDate();

                    // Get doc
                    BoObjectTypes docType;
                    // Maps the document type to the Service Layer entity set and the object type
                    // that the tax routines take. Any other type fails the whole run, so the
                    // documents after it in the list are not processed.
                    switch (reconcileDoc.DocType)
                    {
                        case Valrabex.AvataxLogic.Models.Enums.SapDocType.invoice:
                            objectEndpoint = "Invoices";
                            docType = BoObjectTypes.oInvoices;
                            break;
                        case Valrabex.AvataxLogic.Models.Enums.SapDocType.credit:
                            objectEndpoint = "CreditNotes";
                            docType = BoObjectTypes.oCreditNotes;
                            break;
                        case Valrabex.AvataxLogic.Models.Enums.SapDocType.downPayment:
                            objectEndpoint = "DownPayments";
                            docType = BoObjectTypes.oDownPayments;
                            break;
                        default:
                            fr.SetFailed(string.Format("Unsupported type: {0}", reconcileDoc.DocType));
                            return fr;
                    }

                    // Fetches the document by key, for example Invoices(123) for an invoice with
                    // DocEntry 123. A failed read returns at once and leaves the remaining
                    // documents in Reconciling.
                    fr = await Valrabex.ServiceLayer.Methods.Get(Globals.settings.ServiceLayer, Globals.serviceLayerSession, string.Format("{0}({1})", objectEndpoint, reconcileDoc.DocEntry));
                    if (!fr.succeed) return fr;
                    JObject docJson = JObject.Parse(fr.returnObject.ToString());

                    switch (mode)
                    {
                        case ReconcileModeType.Reconcile:
                            // The third argument is true only for a document whose Cancelled is
                            // "C"; Reconcile and Adjust receive the same arguments.
                            fr = await TaxBizServiceLayer.ReconcileDocument(docJson, docType, reconcileDoc.Cancelled == "C", true, true, "", false);
                            if (!fr.succeed)
                            {
                                reconcileDoc.SetResultError(fr.error);
                                continue;
                            }
                            taxCalculation = fr.returnObject as Valrabex.AvataxLogic.Models.TaxCalculationModel;
                            break;
                        case ReconcileModeType.Adjust:
                            fr = await TaxBizServiceLayer.AdjustDocument(docJson, docType, reconcileDoc.Cancelled == "C", true, true, "", false);
                            if (!fr.succeed)
                            {
                                reconcileDoc.SetResultError(fr.error);
                                continue;
                            }
                            taxCalculation = fr.returnObject as Valrabex.AvataxLogic.Models.TaxCalculationModel;
                            break;
                    }

                    if (taxCalculation.Succeed)
                    { 
                        // SAPTaxTotal comes from the JSON read before the calculation, whereas the
                        // DI Server path reads it from the XML after writing the document back.
                        reconcileDoc.SAPTaxTotal = Convert.ToDouble(docJson["U_VALRABEX_TAXSATAX"]);
                        reconcileDoc.AvataxDocType = taxCalculation.Response.type.ToString();
                        reconcileDoc.AvataxDocStatus = taxCalculation.Response.status.ToString();
                        reconcileDoc.AvataxTaxable = Convert.ToDouble(taxCalculation.Response.totalTaxable);
                        reconcileDoc.AvataxDiscount = Convert.ToDouble(taxCalculation.Response.totalDiscount);
                        reconcileDoc.AvataxExempt = Convert.ToDouble(taxCalculation.Response.totalExempt);
                        reconcileDoc.AvataxTotalTax = Convert.ToDouble(taxCalculation.Response.totalTax);
                        reconcileDoc.AvataxTotalAmount = Convert.ToDouble(taxCalculation.Response.totalAmount);

                        reconcileDoc.Result = "Reconciled";
                        reconcileDoc.SetReconciledSucceed();
                    }
                    else
                    {
                        reconcileDoc.SetResultError(taxCalculation.Result);
                    }
                }
                // Counts are written to the job once, after the loop, over all its documents.
                reconcileJob.UpdateDocumentStats();

                reconcileJob.SetSucceed();
                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                reconcileJob.SetResultError(ex.Message);
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }

        /// <summary>
        /// Trims the Document element of a DI XML document, in place, down to the children in
        /// nodesToKeep. The element is found by local-name(), so a namespace prefix on it doesn't
        /// matter. An exception, such as the one raised when there is no Document element, is only
        /// logged, and the XML stays as it was at that point.
        /// </summary>
        private static void ClearDocumentNonUpdatableValues(XmlDocument xml)
        {
            try { 
                List<string> nodesToKeep = new List<string>() { "DocEntry", "U_VALRABEX_TAXCDAT", "U_VALRABEX_TAXSATAX", "U_VALRABEX_FGTCHR", "U_VALRABEX_ATCAL" };
                XmlNodeList nodes = (xml.SelectSingleNode("//*[local-name()='Document']")).ChildNodes;
                // Walks backwards because removing a child shifts the live ChildNodes list; a
                // forward loop would skip the node after each removal. Only children named in
                // nodesToKeep survive: every other child of Document is removed, and listed ones
                // are kept.
                for (int i = (nodes.Count - 1); i >= 0; i--)
                {
                    if (!nodesToKeep.Contains(nodes[i].Name)) nodes[i].ParentNode.RemoveChild(nodes[i]);
                }
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
            }
        }
        /// <summary>
        /// Inserts this job after lowercasing its Id, and fails with the translated idExists
        /// message when a job with that Id already exists. Example: adding Job-A stores job-a, and
        /// a later Add of JOB-A fails because it lowercases to the same Id. ByUser is set from the
        /// token's subject.
        /// </summary>
        public FunctionResult Add(Token token)
        {
            FunctionResult fr = new FunctionResult();

            try
            {                
                this.Id = Id.ToLower();

                fr = GetCollection(dbColEnum.reconcileJob);
                if (!fr.succeed) return fr;
                IMongoCollection<ReconcileJob> collection = (IMongoCollection<ReconcileJob>)fr.returnObject;

                FilterDefinition<ReconcileJob> filter = Builders<ReconcileJob>.Filter.Eq("Id", Id);
                long count = collection.Find(filter).CountDocuments();

                if (count > 0)
                {
                    fr.SetFailed(string.Format(Lang.Translate("idExists", token.lng), Id));
                    return fr;
                }
                ByUser = token.sub;
                collection.InsertOne(this);
                fr.SetSucceed(this);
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
        /// Deletes the jobs and every document linked to them by JobId, but only after
        /// ValidateBeforeDelete has accepted all the ids. If any listed job is running or
        /// scheduled, nothing is deleted.
        /// </summary>
        public static FunctionResult Delete(Token token, List<string> ids)
        {
            FunctionResult fr = new FunctionResult();

            try
            {
                fr = ValidateBeforeDelete(ids);
                if (!fr.succeed) return fr;

                fr = GetCollection(dbColEnum.reconcileJob);
                if (!fr.succeed) return fr;
                IMongoCollection <ReconcileJob> collection = (IMongoCollection<ReconcileJob>)fr.returnObject;

                fr = GetCollection(dbColEnum.reconcileDocument);
                if (!fr.succeed) return fr;
                IMongoCollection<ReconcileDocument> collectionDocs = (IMongoCollection<ReconcileDocument>)fr.returnObject;

                FilterDefinition<ReconcileJob> filter = Builders<ReconcileJob>.Filter.In("Id", ids);
                // Both deletes use In over the same id list, so an empty list deletes nothing.
                // Jobs are removed first, then their documents.
                collection.DeleteMany(filter);

                FilterDefinition<ReconcileDocument> filterDocs = Builders<ReconcileDocument>.Filter.In("JobId", ids);
                collectionDocs.DeleteMany(filterDocs);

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
        /// Checks each id in turn and stops at the first job that is Matching, Reconciling or
        /// Scheduled, or at the first failed read; an empty list passes.
        /// </summary>
        public static FunctionResult ValidateBeforeDelete(List<string> ids)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                 foreach(string id in ids)
                {
                    fr = GetOne(id);
                    if (!fr.succeed) return fr;
                    ReconcileJob job = fr.returnObject as ReconcileJob;
                    if (job.Status== JobProcessStatus.Matching || job.Status == JobProcessStatus.Reconciling || job.Status== JobProcessStatus.Scheduled)
                    {
                        fr.SetFailed("Can't delete a job in status In Matching, Reconciling or Scheduled");
                        return fr;
                    }
                }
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
        /// Upserts the job as given and replaces any stored job with the same Id in full. A job
        /// without CreationDate is treated as new, so both CreationDate and ScheduleDate become
        /// now. ByUser is always taken from the token, which must be non-null here, unlike in
        /// SaveWithDocuments.
        /// </summary>
        public static FunctionResult Save(Token token, ReconcileJob job)
        {
            FunctionResult fr = new FunctionResult();

            try
            {
                // Get collection
                fr = GetCollection(dbColEnum.reconcileJob);
                if (!fr.succeed) return fr;
                IMongoCollection<ReconcileJob> collection = (IMongoCollection<ReconcileJob>)fr.returnObject;
                if (job.CreationDate == DateTime.MinValue)
                {
                    job.CreationDate = DateTime.Now;
                    job.ScheduleDate = job.CreationDate;
                }
                job.ByUser = token.sub;

                FilterDefinition<ReconcileJob> filter = Builders<ReconcileJob>.Filter.Eq("Id", job.Id);
                collection.ReplaceOne(filter, job, new ReplaceOptions { IsUpsert = true });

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
        /// Saves a job and replaces its whole document set: the counts are computed from the given
        /// list, the job is upserted, then every stored document of the job is deleted and the list
        /// is inserted in its place. ValidateBeforeSave is called with its status check off, so a
        /// job in any status is accepted. A null token leaves ByUser as passed.
        /// </summary>
        public static FunctionResult SaveWithDocuments(Token token, ReconcileJob job, List<ReconcileDocument> documents)
        {
            FunctionResult fr = new FunctionResult();

            try
            {
                fr = ValidateBeforeSave(job, documents, false);
                if (!fr.succeed) return fr;

                // Get collection
                fr = GetCollection(dbColEnum.reconcileJob);
                if (!fr.succeed) return fr;
                IMongoCollection<ReconcileJob> collection = (IMongoCollection<ReconcileJob>)fr.returnObject;
                if (job.CreationDate == DateTime.MinValue)
                {
                    job.CreationDate = DateTime.Now;
                    job.ScheduleDate = job.CreationDate;
                }

                // Counts come from the passed list rather than from the database, because the
                // stored documents are replaced only after the job is written.
                fr = job.DocumentStatsSet(documents);
                if(token!=null) job.ByUser = token.sub;

                FilterDefinition<ReconcileJob> filter = Builders<ReconcileJob>.Filter.Eq("Id", job.Id);
                collection.ReplaceOne(filter, job, new ReplaceOptions { IsUpsert = true });

                // Get doc collection
                fr = GetCollection(dbColEnum.reconcileDocument);
                if (!fr.succeed) return fr;
                IMongoCollection<ReconcileDocument> collectionDoc = (IMongoCollection<ReconcileDocument>)fr.returnObject;

                //Set Ids
                documents.ForEach(x =>
                {
                    // Each document is tied to the job through JobId, and a null Id is replaced by
                    // an empty string before insertion.
                    if (x.Id == null) x.Id = "";
                    x.JobId = job.Id;
                });

                FilterDefinition<ReconcileDocument> filterDoc = Builders<ReconcileDocument>.Filter.Eq("JobId", job.Id);
                // Old documents are deleted before the new list is inserted. An empty list
                // therefore clears the job's documents, and InsertMany is skipped for it.
                collectionDoc.DeleteMany(filterDoc);
                if(documents.Count>0) collectionDoc.InsertMany(documents);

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
        /// Counts a job's documents per status with a server-side aggregation that groups by
        /// Status. Example: 6 Matched and 3 Error documents give two entries, Matched 6 and Error
        /// 3; a status with no documents has no entry at all.
        /// </summary>
        private static FunctionResult GetRunDocStats(string jobId)
        {
            FunctionResult fr = new FunctionResult();

            try
            {

                fr = GetCollection(dbColEnum.reconcileDocument);
                if (!fr.succeed) return fr;
                IMongoCollection<ReconcileDocument> collection = (IMongoCollection<ReconcileDocument>)fr.returnObject;

                FilterDefinition<ReconcileDocument> filter = Builders<ReconcileDocument>.Filter.Eq("JobId", jobId);

               List<Models.ReconcileJobStatModel> res = collection.Aggregate().Match(filter).Group(x => x.Status, g => new Models.ReconcileJobStatModel
               {
                   Count = g.Select(x => x.Status).Count(),
                   Status = g.Key
               }).ToList();

                fr.SetSucceed(res);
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
        /// Recomputes the four document counts on this instance, from the given list or, when none
        /// is given, from the stored documents, and then writes them to the stored job with this
        /// Id.
        /// </summary>
        public FunctionResult UpdateDocumentStats(List<ReconcileDocument> documents=null)
        {
            FunctionResult fr = new FunctionResult();

            try
            {
                fr = GetCollection(dbColEnum.reconcileJob);
                if (!fr.succeed) return fr;
                IMongoCollection<ReconcileJob> colJob = (IMongoCollection<ReconcileJob>)fr.returnObject;

                // With documents null, DocumentStatsSet loads the stored documents, so the counts
                // reflect whatever the run has already written.
                DocumentStatsSet(documents);

                FilterDefinition<ReconcileJob> filterJob = Builders<ReconcileJob>.Filter.Eq("Id", Id);
                ReconcileJob job = colJob.Find(filterJob).FirstOrDefault();
                var updateJob = Builders<ReconcileJob>.Update
                                .Set("DocTotalCount", DocTotalCount)
                                .Set("DocReconciledCount", DocReconciledCount)
                                .Set("DocMatchedCount", DocMatchedCount)
                                .Set("DocErrorCount", DocErrorCount)
                                ;
                colJob.UpdateOne(filterJob, updateJob);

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
        /// Sets DocTotalCount and the counts of Reconciled, Matched and Error documents on this
        /// instance only; nothing is saved here. Other statuses count only toward the total: 10
        /// documents with 6 Matched, 3 Error and 1 None give total 10, matched 6, error 3 and
        /// reconciled 0.
        /// </summary>
        public FunctionResult DocumentStatsSet(List<ReconcileDocument> documents = null)
        {
            FunctionResult fr = new FunctionResult();

            try
            {
                if (documents == null)
                {
                    fr = DocumentsGet(Id);
                    if (!fr.succeed) return fr;
                    documents = fr.returnObject as List<ReconcileDocument>;
                }

                DocTotalCount = documents.Count();
                DocReconciledCount = documents.Count(x => x.Status == ReconcileDocStatus.Reconciled);
                DocMatchedCount = documents.Count(x => x.Status == ReconcileDocStatus.Matched);
                DocErrorCount = documents.Count(x => x.Status == ReconcileDocStatus.Error);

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
        /// With checkStatus true, a job that is Reconciling, Matching or Scheduled is refused. With
        /// it false, as SaveWithDocuments passes, every job passes. The documents argument is not
        /// examined.
        /// </summary>
        private static FunctionResult ValidateBeforeSave(ReconcileJob job, List<ReconcileDocument> documents, bool checkStatus = true)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                if (checkStatus)
                {
                    if (job.Status == JobProcessStatus.Reconciling || job.Status == JobProcessStatus.Matching || job.Status == JobProcessStatus.Scheduled)
                    {
                        fr.SetFailed("Can't change a job in status In Process or Scheduled");
                        return fr;
                    }
                }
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
        /// Moves a job to Scheduled with the given ScheduleDate in one conditional update, which is
        /// accepted only from None, Matched, Reconciled or Error. HangFireJobId is cleared because
        /// GetReadyToProcess picks up only scheduled jobs whose id is empty.
        /// </summary>
        public static FunctionResult Schedule(Token token, ReconcileJob job)
        {
            FunctionResult fr = new FunctionResult();

            try
            {
                fr = GetCollection(dbColEnum.reconcileJob);
                if (!fr.succeed) return fr;
                IMongoCollection<ReconcileJob> collection = (IMongoCollection<ReconcileJob>)fr.returnObject;

                FilterDefinition<ReconcileJob> filter = Builders<ReconcileJob>.Filter.Eq("Id", job.Id)
                    & (Builders<ReconcileJob>.Filter.Eq("Status", JobProcessStatus.None)
                    | Builders<ReconcileJob>.Filter.Eq("Status", JobProcessStatus.Matched)
                    | Builders<ReconcileJob>.Filter.Eq("Status", JobProcessStatus.Reconciled)
                    | Builders<ReconcileJob>.Filter.Eq("Status", JobProcessStatus.Error));
                var update = Builders<ReconcileJob>.Update
                    .Set("HangFireJobId", "")
                    .Set("Status", JobProcessStatus.Scheduled)
                    .Set("Error", "")
                    .Set("StatusDesc", "Scheduled to start")
                    .Set("ScheduleDate", job.ScheduleDate);
                var response = collection.UpdateOne(filter, update);
                // MatchedCount counts jobs the filter found, so a job that is missing, or is
                // already Matching, Reconciling or Scheduled, gives Failed to schedule.
                if (response == null || response.MatchedCount < 1)
                {
                    fr.SetFailed("Failed to schedule");
                    return fr;
                }

                fr.SetSucceed();
                // On success the result is the job with its document counts from
                // GetOneWithDocumentsStats, not the empty result set just above.
                return GetOneWithDocumentsStats(job.Id);
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }

        /// <summary>
        /// Stops a job. It deletes the Hangfire job when an id is stored, puts a running or
        /// scheduled job back to None, and returns its Matching or Reconciling documents to None
        /// with an empty Result. A reconcile that is already executing sees the new status before
        /// its next document and ends.
        /// </summary>
        public static FunctionResult Stop(Token token, string id)
        {
            FunctionResult fr = new FunctionResult();

            try
            {
                fr = GetOne(id);
                if (!fr.succeed) return fr;
                ReconcileJob job = fr.returnObject as ReconcileJob;
                // A null or blank HangFireJobId skips the Hangfire delete, and the status updates
                // below still run.
                if (job.HangFireJobId != null && job.HangFireJobId.Trim() != "") BackgroundJob.Delete(job.HangFireJobId);

                fr = GetCollection(dbColEnum.reconcileJob);
                if (!fr.succeed) return fr;
                IMongoCollection<ReconcileJob> colJob = (IMongoCollection<ReconcileJob>)fr.returnObject;

                // Each update also filters on the status just read, so a job whose status changed
                // after that read is left alone. A running job gets the description Process
                // stopped, and a scheduled one an empty description.
                if (job.Status == JobProcessStatus.Matching || job.Status == JobProcessStatus.Reconciling)
                {
                    FilterDefinition<ReconcileJob> filterRunning = Builders<ReconcileJob>.Filter.Eq("Id", id)
                        & (Builders<ReconcileJob>.Filter.Eq("Status", JobProcessStatus.Matching)
                        | Builders<ReconcileJob>.Filter.Eq("Status", JobProcessStatus.Reconciling));
                    var updateRunning = Builders<ReconcileJob>.Update
                        .Set("HangFireJobId", "")
                        .Set("Status", JobProcessStatus.None)
                        .Set("StatusDesc", "Process stopped");
                    colJob.UpdateOne(filterRunning, updateRunning);
                }
                if (job.Status == JobProcessStatus.Scheduled)
                {
                    FilterDefinition<ReconcileJob> filterScheduled = Builders<ReconcileJob>.Filter.Eq("Id", id)
                        & Builders<ReconcileJob>.Filter.Eq("Status", JobProcessStatus.Scheduled);
                    var updateScheduled = Builders<ReconcileJob>.Update
                        .Set("HangFireJobId", "")
                        .Set("Status", JobProcessStatus.None)
                        .Set("StatusDesc", "");
                    colJob.UpdateOne(filterScheduled, updateScheduled);
                }

                fr = GetCollection(dbColEnum.reconcileDocument);
                if (!fr.succeed) return fr;
                IMongoCollection<ReconcileDocument> colDocs = (IMongoCollection<ReconcileDocument>)fr.returnObject;

                // Documents are reset whatever the job's status was, including a job that was
                // neither running nor scheduled.
                FilterDefinition<ReconcileDocument> filterDocs = Builders<ReconcileDocument>.Filter.Eq("JobId", id)
                    & (Builders<ReconcileDocument>.Filter.Eq("Status", ReconcileDocStatus.Matching)
                    | Builders<ReconcileDocument>.Filter.Eq("Status", ReconcileDocStatus.Reconciling));
                var updateDocs = Builders<ReconcileDocument>.Update
                    .Set("Status", ReconcileDocStatus.None)
                    .Set("Result", "");
                colDocs.UpdateMany(filterDocs, updateDocs);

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
        /// Loads the documents of jobId, all of them by default; no sort is applied.
        /// </summary>
        public static FunctionResult DocumentsGet(string jobId, string status = "any")
        {
            FunctionResult fr = new FunctionResult();

            try
            {

                fr = GetCollection(dbColEnum.reconcileDocument);
                if (!fr.succeed) return fr;
                IMongoCollection<ReconcileDocument> collection = (IMongoCollection<ReconcileDocument>)fr.returnObject;

                FilterDefinition<ReconcileDocument> filter = Builders<ReconcileDocument>.Filter.Eq("JobId", jobId);
                // "any" returns all statuses. Any other value must be an exact member name of
                // ReconcileDocStatus (Enum.Parse is case-sensitive here). An unknown name throws and comes back as a failed result.
                if (status.Trim().ToLower() != "any") 
                    filter = filter &Builders<ReconcileDocument>.Filter.Eq("Status", (ReconcileDocStatus)Enum.Parse(typeof(ReconcileDocStatus), status));

                var docs = collection.Find(filter).ToList();

                fr.SetSucceed(docs);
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
        /// Loads one document by Id; a missing document gives success with a null object.
        /// </summary>
        public static FunctionResult DocumentGetOne(string docId)
        {
            FunctionResult fr = new FunctionResult();

            try
            {

                fr = GetCollection(dbColEnum.reconcileDocument);
                if (!fr.succeed) return fr;
                IMongoCollection<ReconcileDocument> collection = (IMongoCollection<ReconcileDocument>)fr.returnObject;

                FilterDefinition<ReconcileDocument> filter = Builders<ReconcileDocument>.Filter.Eq("Id", docId);
                var doc = collection.Find(filter).FirstOrDefault();
                fr.SetSucceed(doc);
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
        /// Returns the jobs due to run: first the scheduled jobs whose ScheduleDate has passed and
        /// that have no Hangfire id yet, then the running jobs that look stuck. Example: a Matching
        /// job last updated at 10:00 and checked at 10:06 has a LastProcessDate before the 10:01
        /// cut-off and is stuck; checked at 10:04, it is not.
        /// </summary>
        public static FunctionResult GetReadyToProcess()
        {
            FunctionResult fr = new FunctionResult();

            try
            {

                fr = GetCollection(dbColEnum.reconcileJob);
                if (!fr.succeed) return fr;
                IMongoCollection<ReconcileJob> collection = (IMongoCollection<ReconcileJob>)fr.returnObject;

                // Due means ScheduleDate at or before now. Requiring an empty HangFireJobId skips
                // a scheduled job that already has a Hangfire id stored.
                FilterDefinition<ReconcileJob> filter = Builders<ReconcileJob>.Filter.Lte("ScheduleDate", DateTime.Now.ToLocalTime()) 
                    & Builders<ReconcileJob>.Filter.Eq("Status", JobProcessStatus.Scheduled)
                    & Builders<ReconcileJob>.Filter.Eq("HangFireJobId", "");
                List<ReconcileJob> jobs = collection.Find(filter).ToList();

                // A job in Matching or Reconciling that has a Hangfire id and no LastProcessDate
                // update for five minutes counts as stuck; the run loops refresh that date for
                // every document.
                DateTime stuckBefore = DateTime.Now.AddMinutes(-5);
                filter = Builders<ReconcileJob>.Filter.Lte("ScheduleDate", DateTime.Now.ToLocalTime())
                    & (Builders<ReconcileJob>.Filter.Eq("Status", JobProcessStatus.Matching)
                    | Builders<ReconcileJob>.Filter.Eq("Status", JobProcessStatus.Reconciling))
                    & Builders<ReconcileJob>.Filter.Ne("HangFireJobId", "")
                    & Builders<ReconcileJob>.Filter.Lt("LastProcessDate", stuckBefore);
                List<ReconcileJob> stuckJobs = collection.Find(filter).ToList();
                // The stuck jobs' Hangfire jobs are deleted in Hangfire before the jobs are
                // returned, so ProcessJobs can queue a fresh run for each through Match.
                foreach (ReconcileJob job in stuckJobs) BackgroundJob.Delete(job.HangFireJobId);

                jobs.AddRange(stuckJobs);

                fr.SetSucceed(jobs);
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
        /// The recurring "Reconcile processing" job: every job GetReadyToProcess gives has all its
        /// documents matched, as Match does for chosen ones (Match stores the new Hangfire id).
        /// </summary>
        public static FunctionResult ProcessJobs()
        {
            FunctionResult fr = GetReadyToProcess();
            if (!fr.succeed) return fr;
            // Jobs are handled in the order returned, due scheduled jobs first. The first failure
            // returns at once and leaves the remaining jobs for a later run. With no jobs, the
            // successful result of GetReadyToProcess is returned.
            foreach (ReconcileJob job in (List<ReconcileJob>)fr.returnObject)
            {
                fr = DocumentsGet(job.Id);
                // All the job's document ids are passed to Match, so every document is matched
                // again whatever its current status.
                if (fr.succeed) fr = Match(job.Id, ((List<ReconcileDocument>)fr.returnObject).Select(x => x.Id).ToList());
                if (!fr.succeed) return fr;
            }
            return fr;
        }

        /// <summary>
        /// Stores a Hangfire id on a job that is Scheduled or None; any other status fails. Only a
        /// null response counts as a failure, so an update that matched nothing still succeeds.
        /// </summary>
        public static FunctionResult SetHangFireJobId(string id, string hangFireJobId)
        {
            FunctionResult fr = new FunctionResult();

            try
            {

                fr = GetCollection(dbColEnum.reconcileJob);
                if (!fr.succeed) return fr;
                IMongoCollection<ReconcileJob> collection = (IMongoCollection<ReconcileJob>)fr.returnObject;

                FilterDefinition<ReconcileJob> filter = Builders<ReconcileJob>.Filter.Eq("Id", id);

                var fluent = collection.Find(filter);
                ReconcileJob job = fluent.FirstOrDefault();
                if (job.Status!=JobProcessStatus.Scheduled && job.Status!=JobProcessStatus.None)
                {
                    fr.SetFailed("Job is not in status Scheduled or None");
                    return fr;
                }
                var update = Builders<ReconcileJob>.Update.Set("HangFireJobId", hangFireJobId);
                var response = collection.UpdateOne(filter, update);
                if (response==null)
                {
                    fr.SetFailed("Failed to set job id");
                    return fr;
                }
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
        /// Marks the stored job with this Id as Matching and stamps LastProcessDate and
        /// RunStartDate; MatchDocuments calls it as it starts. No other field of this instance is
        /// written.
        /// </summary>
        public FunctionResult SetMatching()
        {
            FunctionResult fr = new FunctionResult();

            try
            {
                fr = GetCollection(dbColEnum.reconcileJob);
                if (!fr.succeed) return fr;
                IMongoCollection<ReconcileJob> collection = (IMongoCollection<ReconcileJob>)fr.returnObject;

                FilterDefinition<ReconcileJob> filter = Builders<ReconcileJob>.Filter.Eq("Id", Id);

                var fluent = collection.Find(filter);
                ReconcileJob job = fluent.FirstOrDefault();

                var updateDoc = Builders<ReconcileJob>.Update.Set("LastProcessDate", DateTime.Now.ToLocalTime()).Set("Status", JobProcessStatus.Matching).Set("RunStartDate", DateTime.Now.ToLocalTime());
                collection.UpdateOne(filter, updateDoc);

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
        /// Same as SetMatching, but with status Reconciling. Both reconcile paths call it before
        /// their setup, so RunStartDate covers the whole run.
        /// </summary>
        public FunctionResult SetReconciling()
        {
            FunctionResult fr = new FunctionResult();

            try
            {
                fr = GetCollection(dbColEnum.reconcileJob);
                if (!fr.succeed) return fr;
                IMongoCollection<ReconcileJob> collection = (IMongoCollection<ReconcileJob>)fr.returnObject;

                FilterDefinition<ReconcileJob> filter = Builders<ReconcileJob>.Filter.Eq("Id", Id);

                var fluent = collection.Find(filter);
                ReconcileJob job = fluent.FirstOrDefault();

                var updateDoc = Builders<ReconcileJob>.Update.Set("LastProcessDate", DateTime.Now.ToLocalTime()).Set("Status", JobProcessStatus.Reconciling).Set("RunStartDate", DateTime.Now.ToLocalTime());
                collection.UpdateOne(filter, updateDoc);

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
        /// Writes a free-text status description and refreshes LastProcessDate, leaving Status
        /// unchanged.
        /// </summary>
        public FunctionResult SetStatusDesc(string str)
        {
            FunctionResult fr = new FunctionResult();

            try
            {
                fr = GetCollection(dbColEnum.reconcileJob);
                if (!fr.succeed) return fr;
                IMongoCollection<ReconcileJob> collection = (IMongoCollection<ReconcileJob>)fr.returnObject;

                FilterDefinition<ReconcileJob> filter = Builders<ReconcileJob>.Filter.Eq("Id", Id);

                var fluent = collection.Find(filter);
                ReconcileJob job = fluent.FirstOrDefault();

                var updateDoc = Builders<ReconcileJob>.Update.Set("LastProcessDate", DateTime.Now.ToLocalTime()).Set("StatusDesc", str);
                collection.UpdateOne(filter, updateDoc);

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
        /// Ends a run in Error: records the message, RunEndDate and StatusDesc Error, and clears
        /// HangFireJobId. The stuck check needs a non-empty id, so it no longer picks the job up,
        /// and Schedule accepts the job again.
        /// </summary>
        public FunctionResult SetResultError(string error)
        {
            FunctionResult fr = new FunctionResult();

            try
            {
                fr = GetCollection(dbColEnum.reconcileJob);
                if (!fr.succeed) return fr;
                IMongoCollection<ReconcileJob> collection = (IMongoCollection<ReconcileJob>)fr.returnObject;

                FilterDefinition<ReconcileJob> filter = Builders<ReconcileJob>.Filter.Eq("Id", Id);

                var fluent = collection.Find(filter);
                ReconcileJob job = fluent.FirstOrDefault();

                var updateDoc = Builders<ReconcileJob>.Update.Set("LastProcessDate", DateTime.Now.ToLocalTime()).Set("RunEndDate", DateTime.Now.ToLocalTime()).Set("Status", JobProcessStatus.Error).Set("HangFireJobId", "").Set("StatusDesc", "Error").Set("Error", error);
                collection.UpdateOne(filter, updateDoc);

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
        /// Ends a run back in None with StatusDesc Process stopped, stores msg in Error and clears
        /// HangFireJobId, as SetResultError does.
        /// </summary>
        public FunctionResult SetResultNone(string msg)
        {
            FunctionResult fr = new FunctionResult();

            try
            {
                fr = GetCollection(dbColEnum.reconcileJob);
                if (!fr.succeed) return fr;
                IMongoCollection<ReconcileJob> collection = (IMongoCollection<ReconcileJob>)fr.returnObject;

                FilterDefinition<ReconcileJob> filter = Builders<ReconcileJob>.Filter.Eq("Id", Id);

                var fluent = collection.Find(filter);
                ReconcileJob job = fluent.FirstOrDefault();

                var updateDoc = Builders<ReconcileJob>.Update.Set("LastProcessDate", DateTime.Now.ToLocalTime()).Set("RunEndDate", DateTime.Now.ToLocalTime()).Set("Status", JobProcessStatus.None).Set("HangFireJobId", "").Set("StatusDesc", "Process stopped").Set("Error", msg);
                collection.UpdateOne(filter, updateDoc);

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
        /// Ends a run in Reconciled: sets RunEndDate, and clears HangFireJobId and any earlier
        /// Error text. Both reconcile paths call it, while MatchDocuments writes Matched itself.
        /// </summary>
        public FunctionResult SetSucceed()
        {
            FunctionResult fr = new FunctionResult();

            try
            {
                fr = GetCollection(dbColEnum.reconcileJob);
                if (!fr.succeed) return fr;
                IMongoCollection<ReconcileJob> collection = (IMongoCollection<ReconcileJob>)fr.returnObject;

                FilterDefinition<ReconcileJob> filter = Builders<ReconcileJob>.Filter.Eq("Id", Id);

                var fluent = collection.Find(filter);
                ReconcileJob job = fluent.FirstOrDefault();

                var updateDoc = Builders<ReconcileJob>.Update.Set("LastProcessDate", DateTime.Now.ToLocalTime()).Set("RunEndDate", DateTime.Now.ToLocalTime()).Set("Status", JobProcessStatus.Reconciled).Set("StatusDesc", "Reconciled").Set("HangFireJobId", "").Set("Error", "");
                collection.UpdateOne(filter, updateDoc);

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
        /// Writes only LastProcessDate. This is the heartbeat the run loops write for every
        /// document and that GetReadyToProcess compares with its five-minute cut-off.
        /// </summary>
        public FunctionResult SetLastProcessDate()
        {
            FunctionResult fr = new FunctionResult();

            try
            {
                fr = GetCollection(dbColEnum.reconcileJob);
                if (!fr.succeed) return fr;
                IMongoCollection<ReconcileJob> collection = (IMongoCollection<ReconcileJob>)fr.returnObject;

                FilterDefinition<ReconcileJob> filter = Builders<ReconcileJob>.Filter.Eq("Id", Id);

                var updateDoc = Builders<ReconcileJob>.Update.Set("LastProcessDate", DateTime.Now.ToLocalTime());
                collection.UpdateOne(filter, updateDoc);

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
        /// Copies only the stored Status into this instance and leaves its other fields as they
        /// are. Any failure is logged, and the instance keeps its old status.
        /// </summary>
        public void RefreshStatus()
        {
            try {
                FunctionResult fr = GetCollection(dbColEnum.reconcileJob);
                if (!fr.succeed) return;
                IMongoCollection<ReconcileJob> collection = (IMongoCollection<ReconcileJob>)fr.returnObject;

                FilterDefinition<ReconcileJob> filter = Builders<ReconcileJob>.Filter.Eq("Id", Id);

                var fluent = collection.Find(filter);
                ReconcileJob job = fluent.FirstOrDefault();
                this.Status = job.Status;
            } catch(Exception ex)
            {
                Common.Log.Error(ex);
            }
        }
    }
}
