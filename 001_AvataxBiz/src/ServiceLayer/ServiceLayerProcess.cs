/*
 * Runs a stored document run against SAP through the Service Layer, in one of two modes.
 * ProcessDocTaxCalculationRun recalculates and saves AvaTax tax on each listed base document in
 * place. ProcessDocGenRun copies base documents into new target documents, calculates tax on the
 * new JSON, posts it, then may close or delete the bases and post invoices to AvaTax. Both entry
 * points first load settings, a Service Layer session and the company's currency and decimal
 * settings into static globals that the tax logic reads, so these steps come before any document
 * work. Outcomes are written back through the run and per-document objects.
 */
using Valrabex.AvataxLogic;
using Valrabex.AvataxLogic.Models;
using Valrabex.AvataxLogic.Models.Enums;
using Valrabex.Common;
using Avatax.Biz.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;

namespace Avatax.Biz.ServiceLayer
{
    public class ServiceLayerProcess
    {
        /// <summary>
        /// Recalculates and saves tax on every document of the run without creating new documents,
        /// so each document's target fields point back at its own base. A stop request seen between
        /// passes ends the run early with a stopped result, returning whatever fr last held.
        /// </summary>
        public static async Task<FunctionResult> ProcessDocTaxCalculationRun(DocGenRun run)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                // SetInProcess must succeed before anything is loaded; if it fails, the run is
                // marked with that error and nothing else happens.
                fr = run.SetInProcess();
                if (!fr.succeed)
                {
                    run.SetResultError(fr.error);
                    return fr;
                }

                run.SetStatusDesc("Getting Avatax settings");
                fr = AvataxSettings.GetBasicSettings();
                if (!fr.succeed) { run.SetResultError(fr.error); return fr; }
                // A successful read that returns no settings object still counts as a failure,
                // because the cast and the settings calls below need an object.
                if (fr.returnObject == null)
                {
                    fr.SetFailed("No avatax settings found. Configure it from avatax settings");
                    return fr;
                }

                AvataxSettings avataxSettings = fr.returnObject as AvataxSettings;
                // Both calls write into static settings used by the tax logic, and they run before
                // any document is touched.
                Settings.SetAvataxLogicGlobalSettings();
                avataxSettings.SetAvataxLogicSettings();

                fr = await DataServiceLayer.GetSession();
                if (!fr.succeed) { run.SetResultError(fr.error); return fr; }
                // The session is kept in a static global so the tax calls below can reach SAP
                // without it being passed along.
                Valrabex.AvataxLogic.Globals.serviceLayerSession = fr.returnObject as Valrabex.ServiceLayer.Models.SessionData;

                fr = await DataServiceLayer.AdminInfoGet();
                if (!fr.succeed) { run.SetResultError(fr.error); return fr; }
                AdminInfoModel adminInfo = fr.returnObject as AdminInfoModel;
                // Currency codes and decimal accuracies from the admin record go into static
                // settings used for amounts. Unlike ProcessDocGenRun, this path does not set
                // SapLocalCurrency.
                Valrabex.AvataxLogic.AvataxSettings.MainCurrency = adminInfo.MainCurrency;
                Valrabex.AvataxLogic.AvataxSettings.SystemCurrency = adminInfo.SystemCurrency;
                Valrabex.AvataxLogic.AvataxSettings.PriceDecimals = adminInfo.PriceAccuracy;
                Valrabex.AvataxLogic.AvataxSettings.SumDecimals = adminInfo.TotalsAccuracy;
                Valrabex.AvataxLogic.Globals.SapSystemCurrency = adminInfo.SystemCurrency;
                Valrabex.AvataxLogic.Globals.SapCompanyLocalization = Valrabex.AvataxLogic.Globals.CompanyLocalization.COMPANY_LOCALIZATION_OTHER;

                run.SetStatusDesc("Initializing run documents");
                // Loads the run's documents whatever their status ("any"), so finished documents
                // are in the list but are filtered out by the loop below.
                fr = DocGenRun.DocumentsGet(run.Id, "any");
                if (!fr.succeed)
                {
                    run.SetResultError(fr.error);
                    return fr;
                }
                List<DocGenRunDoc> documents = fr.returnObject as List<DocGenRunDoc>;

                // Repeats whole passes while any document is still Pending or InProcess. The loop
                // ends only once every handled document has left those two states, through the
                // success branch setting Succeed or through SetResultError.
                while (documents.Where(x => x.Status == DocGenRunDocModel.DocGenRunDocStatus.Pending | x.Status == DocGenRunDocModel.DocGenRunDocStatus.InProcess).Count() > 0)
                {
                    // At the start of each pass, documents still marked InProcess are put back to
                    // Pending and saved, so they are calculated again in this pass.
                    documents.Where(x => x.Status == DocGenRunDocModel.DocGenRunDocStatus.InProcess).ToList().ForEach(x => { x.Status = DocGenRunDocModel.DocGenRunDocStatus.Pending; x.UpdateStatus(); });
                    // The run status is refreshed once per pass, so a Stopped status is noticed
                    // between passes. Within a pass it is not checked again.
                    run.RefreshStatus();
                    if (run.Status == DocGenRunModel.DocGenRunProcessStatus.Stopped)
                    {
                        run.SetResultStopped("Run stopped");
                        return fr;
                    }

                    // pendingDocs is a deferred query over documents and is evaluated as the
                    // foreach advances. Marking the current document InProcess does not disturb
                    // the enumeration, because that element has already been yielded.
                    IEnumerable<DocGenRunDoc> pendingDocs = documents.Where(x => x.Status == DocGenRunDocModel.DocGenRunDocStatus.Pending);
                    foreach (DocGenRunDoc doc in pendingDocs)
                    {
                        run.SetStatusDesc(string.Format("Processing document {0} Num {1}", doc.BaseDocTypeDesc, doc.BaseDocNum));
                        // The InProcess status is saved before the tax call, so the document's
                        // state is visible while the calculation runs.
                        doc.Status = DocGenRunDocModel.DocGenRunDocStatus.InProcess;
                        doc.UpdateStatus();
                        // Draft bases are addressed through the drafts object type rather than
                        // their own document type. In both cases the document is found by its
                        // BaseDocEntry.
                        fr = await TaxBizServiceLayer.CalculateAndSaveTax(doc.BaseDocEntry, doc.BaseIsDraft ? SAPbobsCOM.BoObjectTypes.oDrafts : doc.SAPBaseDocType, false, false, true, false, true, false, "0", true, true);
                        if (!fr.succeed)
                        {
                            doc.SetResultError(fr.error);
                            run.UpdateDocumentStats();
                        }
                        else
                        {
                            TaxCalculationModel taxCalculation = fr.returnObject as TaxCalculationModel;
                                // On success the base document is its own target: its entry,
                                // number and date are copied from the base fields.
                                doc.SetTaxResult(taxCalculation);
                                doc.TargetDocEntry = doc.BaseDocEntry;
                                doc.TargetDocNum = doc.BaseDocNum;
                                doc.TargetDocDate = doc.BaseDocDate;
                                doc.Draft = run.Params.Draft;
                                doc.Status = DocGenRunDocModel.DocGenRunDocStatus.Succeed;
                                doc.Result = "Document processed";
                                // The else binds to the inner if. A null calculation leaves
                                // TaxTotal unchanged, a calculation with Succeed false sets it to
                                // 0, and a successful one takes totalTax from the response.
                                if (taxCalculation != null) if (taxCalculation.Succeed) doc.TaxTotal = Convert.ToDouble(taxCalculation.Response.totalTax);
                                    else doc.TaxTotal = 0;
                                // Only these four target types get a description. Any other
                                // TargetDocType leaves TargetDocTypeDesc as it was.
                                switch (doc.TargetDocType)
                                {
                                    case SapDocType.ArInvoice:
                                        doc.TargetDocTypeDesc = "AR Invoice";
                                        break;
                                    case SapDocType.DeliveryNote:
                                        doc.TargetDocTypeDesc = "Delivery Note";
                                        break;
                                    case SapDocType.SalesOrder:
                                        doc.TargetDocTypeDesc = "Sales Order";
                                        break;
                                    case SapDocType.Quotation:
                                        doc.TargetDocTypeDesc = "Quotation";
                                        break;
                                }
                                // Saves the result fields set above, and the run's counters are
                                // recomputed after each successful or failed document.
                                doc.UpdateResult();
                            run.UpdateDocumentStats();
                        }
                    }
                }
                // Reached only when no document is Pending or InProcess any more.
                run.SetResultCompleted();
                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                // Any exception ends the whole run with that error, and documents keep whatever
                // status they were last saved with.
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                run.SetResultError(fr.error);
                return fr;
            }
        }

        /// <summary>
        /// Entry point for document generation. It prepares the session, settings and the two
        /// parameter objects built from run.Params, then hands the run's documents to the private
        /// overload.
        /// </summary>
        public static async Task<FunctionResult> ProcessDocGenRun(DocGenRun run)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                fr = await DataServiceLayer.GetSession();
                if (!fr.succeed) { run.SetResultError(fr.error); return fr; }
                Valrabex.AvataxLogic.Globals.serviceLayerSession = fr.returnObject as Valrabex.ServiceLayer.Models.SessionData;

                fr = Settings.Get();
                if (!fr.succeed) { run.SetResultError(fr.error); return fr; }
                Settings settings = fr.returnObject as Settings;

                // Unlike the tax run, the session and settings are fetched before the run is
                // marked in process.
                fr = run.SetInProcess();
                if (!fr.succeed)
                {
                    run.SetResultError(fr.error);
                    return fr;
                }

                // Process options are taken from the run parameters. Optional consolidation and
                // multiple documents are fixed to false here. DeleteDraft is the inverse of
                // DoNotDeleteDraft, so draft bases are deleted after a real target is posted
                // unless DoNotDeleteDraft is set.
                DocGenProcessModelServiceLayer dgwProcess = new DocGenProcessModelServiceLayer()
                {
                    AddCaption = run.Params.AddCaptionToTargetDoc,
                    ConsolidateBP = run.Params.ConsolidateBP,
                    ConsolidateDefault = run.Params.ConsolidateDefault,
                    ConsolidateNumAtCard = run.Params.ConsolidateNumAtCard,
                    ConsolidateShipTo = run.Params.ConsolidateShipTo,
                    ConsolidateOptional = false,
                    MultipleDocs = false,
                    DeleteDraft = !run.Params.DoNotDeleteDraft,
                    CloseBaseDocs = run.Params.ForceCloseBaseDocs,
                    CopyAvataxFreights = run.Params.CopyAvataxFreights
                };

                // Dates and their modes pass through unchanged. IsDraft decides whether the target
                // is created as a draft, and it later gates closing and deleting of bases.
                DocGenTargetModel dgwParams = new DocGenTargetModel()
                {
                    DocDueDate = run.Params.DocDueDate,
                    DocumentDate = run.Params.DocumentDate,
                    PostingDate = run.Params.PostingDate,
                    IsDraft = run.Params.Draft,
                    PostingDateMode = run.Params.PostingDateMode,
                    DocDueDateMode = run.Params.DocDueDateMode,
                    DocumentDateMode = run.Params.DocumentDateMode
                };

                // Maps the run's target type to the SAP object type. A reserve invoice is an
                // ordinary invoice flagged IsReserveInvoice, and any unlisted type, such as a
                // quotation, leaves TargetDoc at its default.
                switch (run.Params.TargetDocType)
                {
                    case SapDocType.ArInvoice:
                        dgwParams.TargetDoc = SAPbobsCOM.BoObjectTypes.oInvoices;
                        break;
                    case SapDocType.ArReserveInvoice:
                        dgwParams.TargetDoc = SAPbobsCOM.BoObjectTypes.oInvoices;
                        dgwParams.IsReserveInvoice = true;
                        break;
                    case SapDocType.DeliveryNote:
                        dgwParams.TargetDoc = SAPbobsCOM.BoObjectTypes.oDeliveryNotes;
                        break;
                    case SapDocType.SalesOrder:
                        dgwParams.TargetDoc = SAPbobsCOM.BoObjectTypes.oOrders;
                        break;
                    case SapDocType.Return:
                        dgwParams.TargetDoc = SAPbobsCOM.BoObjectTypes.oReturns;
                        break;
                    case SapDocType.CreditNote:
                        dgwParams.TargetDoc = SAPbobsCOM.BoObjectTypes.oCreditNotes;
                        break;
                }

                run.SetStatusDesc("Loading settings");
                fr = AvataxSettings.GetBasicSettings();
                if (!fr.succeed) { run.SetResultError(fr.error); return fr; }
                if (fr.returnObject == null)
                {
                    fr.SetFailed("No avatax settings found. Configure it from avatax settings");
                    return fr;
                }

                AvataxSettings avataxSettings = fr.returnObject as AvataxSettings;
                Settings.SetAvataxLogicGlobalSettings();
                avataxSettings.SetAvataxLogicSettings();

                fr = await DataServiceLayer.AdminInfoGet();
                if (!fr.succeed) { run.SetResultError(fr.error); return fr; }
                AdminInfoModel adminInfo = fr.returnObject as AdminInfoModel;
                Valrabex.AvataxLogic.AvataxSettings.MainCurrency = adminInfo.MainCurrency;
                Valrabex.AvataxLogic.AvataxSettings.SystemCurrency = adminInfo.SystemCurrency;
                Valrabex.AvataxLogic.AvataxSettings.PriceDecimals = adminInfo.PriceAccuracy;
                Valrabex.AvataxLogic.AvataxSettings.SumDecimals = adminInfo.TotalsAccuracy;
                Valrabex.AvataxLogic.Globals.SapSystemCurrency = adminInfo.SystemCurrency;
                Valrabex.AvataxLogic.Globals.SapLocalCurrency = adminInfo.MainCurrency;

                // Only the success of the company-info call is checked. The localization is then
                // set to the "other" value regardless of what the call returned.
                fr = await DataServiceLayer.CompanyInfoGet();
                if (!fr.succeed) { run.SetResultError(fr.error); return fr; }
                Valrabex.AvataxLogic.Globals.SapCompanyLocalization = Valrabex.AvataxLogic.Globals.CompanyLocalization.COMPANY_LOCALIZATION_OTHER;

                // Freight definitions are cached before any document is copied. A failure aborts
                // the run with a prefixed message.
                fr = await Valrabex.AvataxLogic.DataServiceLayer.FreightsCacheLoad();
                if (!fr.succeed)
                {
                    run.SetResultError($"Error loading freights. {fr.error}");
                    return fr;
                }

                // The ShipVia LBSi parameters are loaded only when that freight option is enabled
                // in the AvaTax settings.
                if (avataxSettings.ShipViaLbsiFreightEnabled)
                {
                    fr = await Valrabex.AvataxLogic.DataServiceLayer.ShipViaLbsiParamsGet();
                    if (!fr.succeed)
                    {
                        run.SetResultError($"Error loading ShipVia LBSi parameters. {fr.error}");
                        return fr;
                    }
                }

                fr = DocGenRun.DocumentsGet(run.Id, "any");
                if (!fr.succeed)
                {
                    run.SetResultError(fr.error);
                    return fr;
                }
                List<DocGenRunDoc> documents = fr.returnObject as List<DocGenRunDoc>;
                bool isConsolidation = false;
                // Any one of the four consolidation flags, for example ConsolidateNumAtCard alone,
                // switches to grouping mode. With none set, each base document produces its own
                // target.
                if ((run.Params.ConsolidateBP || run.Params.ConsolidateDefault || run.Params.ConsolidateShipTo) || run.Params.ConsolidateNumAtCard) isConsolidation = true;

                return await ProcessDocGenRun(run, documents, dgwParams, dgwProcess, settings, isConsolidation);
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                run.SetResultError(fr.error);
                return fr;
            }
        }

        /// <summary>
        /// Drives creation for the loaded documents. Only documents that are Pending at entry are
        /// handled, in ascending BaseDocEntry order, so the lowest entry of each group supplies the
        /// target header.
        /// </summary>
        private static async Task<FunctionResult> ProcessDocGenRun(DocGenRun run,
            List<DocGenRunDoc> documents,
            DocGenTargetModel docGenTarget,
            DocGenProcessModelServiceLayer process,
            Settings settings,
            bool isConsolidation)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                List<DocGenRunDoc> pendingDocs = documents.Where(x => x.Status == DocGenRunDocModel.DocGenRunDocStatus.Pending).OrderBy(x => x.BaseDocEntry).ToList();
                if (isConsolidation)
                {
                    foreach (DocGenRunDoc doc in pendingDocs)
                    {
                        run.SetStatusDesc($"Getting document {doc.BaseDocTypeDesc} Num {doc.BaseDocNum}");
                        // GetDocumentJson records its own error on the document, so a failed read
                        // needs no handling here.
                        fr = await GetDocumentJson(doc, settings, process);
                        // Continue processing other documents even if some fail
                    }

                    // One draft among the pending documents marks the whole consolidation as
                    // draft-to-real. Whether a base is closed or deleted follows its own draft flag.
                    if (pendingDocs.Where(x => x.BaseIsDraft).Count() > 0) process.DraftToReal = true;
                    else process.DraftToReal = false;

                    // Each CreateDocuments call builds one target from the first remaining pending
                    // document plus every pending document that consolidates with it, so the loop
                    // runs once per group. Example: with pending entries 10, 11 and 12, where only
                    // 11 matches 10, one target is built for 10 and 11, then a second pass handles
                    // 12.
                    while (pendingDocs.Count(x => x.Status == DocGenRunDocModel.DocGenRunDocStatus.Pending) > 0)
                    {
                        // A failed result means a document could not be combined (a header step,
                        // line copy, currency or type mismatch, or an exception) and ends the
                        // whole run. Tax and posting errors come back as success, with the
                        // documents marked.
                        fr = await CreateDocuments(run, pendingDocs, docGenTarget, process);
                        if (!fr.succeed)
                        {
                            run.SetResultError(fr.error);
                            return fr;
                        }
                        run.UpdateDocumentStats();
                    }
                }
                else
                {
                    foreach (DocGenRunDoc doc in pendingDocs)
                    {
                        run.SetStatusDesc($"Getting document {doc.BaseDocTypeDesc} Num {doc.BaseDocNum}");
                        // Without consolidation, the draft-to-real flag follows each document's
                        // own draft status. It is set before GetDocumentJson, which uses it to
                        // choose the Drafts entity set.
                        process.DraftToReal = doc.BaseIsDraft;
                        fr = await GetDocumentJson(doc, settings, process);
                        if (!fr.succeed)
                        {
                            // Continue processing other documents even if this one fails
                            continue;
                        }

                        List<DocGenRunDoc> singleDoc = new List<DocGenRunDoc> { doc };
                        // The single-element list makes the document its own first document, so no
                        // consolidation check runs for it.
                        fr = await CreateDocuments(run, singleDoc, docGenTarget, process);
                        if (!fr.succeed)
                        {
                            run.SetResultError(fr.error);
                            return fr;
                        }
                    }
                }

                // Reached once every pending document has been attempted. Individual failures are
                // recorded on the documents, not in this result.
                run.SetResultCompleted();
                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                // An exception is logged and returned as a failure to the public ProcessDocGenRun,
                // which passes it back unchanged.
                fr.SetFailed(ex);
                Common.Log.Error(ex);
                return fr;
            }
        }

        /// <summary>
        /// Reads the base document from the Service Layer and stores the parsed JSON on the
        /// document as SAPJsonDoc, which CreateDocuments copies from. The entity set name stays on
        /// the document as BaseEndpointSL, and the later close and delete calls use it.
        /// </summary>
        private static async Task<FunctionResult> GetDocumentJson(DocGenRunDoc doc, Settings settings, DocGenProcessModelServiceLayer process)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                // Maps the SAP object type to its Service Layer entity set. Types not listed leave
                // BaseEndpointSL unchanged.
                switch (doc.SAPBaseDocType)
                {
                    case SAPbobsCOM.BoObjectTypes.oOrders:
                        doc.BaseEndpointSL = "Orders";
                        break;
                    case SAPbobsCOM.BoObjectTypes.oDeliveryNotes:
                        doc.BaseEndpointSL = "DeliveryNotes";
                        break;
                    case SAPbobsCOM.BoObjectTypes.oReturns:
                        doc.BaseEndpointSL = "Returns";
                        break;
                    case SAPbobsCOM.BoObjectTypes.oInvoices:
                        doc.BaseEndpointSL = "Invoices";
                        break;
                    case SAPbobsCOM.BoObjectTypes.oIncomingPayments:
                        doc.BaseEndpointSL = "Invoices";
                        break;
                    case SAPbobsCOM.BoObjectTypes.oCreditNotes:
                        doc.BaseEndpointSL = "CreditNotes";
                        break;
                    case SAPbobsCOM.BoObjectTypes.oQuotations:
                        doc.BaseEndpointSL = "Quotations";
                        break;
                }

                // A draft base, or any base while draft-to-real is on, is read from the Drafts
                // entity set instead of its type's own set.
                if (process.DraftToReal || doc.BaseIsDraft) doc.BaseEndpointSL = "Drafts";
                // The key goes in parentheses after the set name; for example, order entry 125 is
                // requested as Orders(125).
                fr = await Valrabex.ServiceLayer.Methods.Get(settings.ServiceLayer, Globals.serviceLayerSession, $"{doc.BaseEndpointSL}({doc.BaseDocEntry})");
                if (!fr.succeed)
                {
                    // A failed read is recorded on the document itself, so callers can carry on
                    // with other documents.
                    doc.SetResultError(fr.error);
                    return fr;
                }

                // The response text is parsed as a JSON object. Text that is not valid JSON throws
                // and comes back through the catch as a failure.
                doc.SAPJsonDoc = JObject.Parse(fr.returnObject.ToString());
                return fr;
            }
            catch (Exception ex)
            {
                fr.SetFailed(ex);
                Common.Log.Error(ex);
                return fr;
            }
        }

        /// <summary>
        /// Builds and posts one target document from the pending documents in the given list. The
        /// first pending document by BaseDocEntry supplies the header, and each other pending one
        /// is added only if it consolidates with it; the rest stay Pending for a later call.
        /// Structural failures return a failed result, while tax, down-payment, posting and AvaTax
        /// errors are written to the included documents and return success.
        /// </summary>
        private static async Task<FunctionResult> CreateDocuments(DocGenRun run,
            List<DocGenRunDoc> documents,
            DocGenTargetModel targetParams,
            DocGenProcessModelServiceLayer process)
        {
            FunctionResult fr = new FunctionResult();
            List<DocGenRunDoc> processingDocs = new List<DocGenRunDoc>();
            DocGenBaseDocModelServiceLayer baseDocument;
            try
            {
                // Starts from an empty target JSON that the header, date, line and expense steps
                // fill in place.
                JObject targetDoc = DocGenWizardServiceLayer.GetNewDocument();

                List<DocGenRunDoc> pendingDocs = documents.Where(x => x.Status == DocGenRunDocModel.DocGenRunDocStatus.Pending).OrderBy(x => x.BaseDocEntry).ToList();
                // Callers always pass at least one pending document. The header comes from the
                // lowest BaseDocEntry among them.
                DocGenRunDoc firstDoc = pendingDocs.FirstOrDefault();

                // Document Header
                baseDocument = new DocGenBaseDocModelServiceLayer()
                {
                    BaseDocEntry = firstDoc.BaseDocEntry,
                    DocJson = firstDoc.SAPJsonDoc,
                    DocType = firstDoc.BaseDocTypeDesc,
                    Processed = false
                };

                // The four header steps run in this order on the same targetDoc. A failure in any
                // of them marks only the first document and returns a failed result, which makes
                // the caller stop the run.
                fr = DocGenWizardServiceLayer.SetTargetHeader(targetParams, targetDoc, baseDocument);
                if (!fr.succeed)
                {
                    firstDoc.SetResultError(fr.error);
                    fr.SetFailed(fr.error);
                    return fr;
                }

                fr = DocGenWizardServiceLayer.SetDocumentDates(targetParams, targetDoc, baseDocument);
                if (!fr.succeed)
                {
                    firstDoc.SetResultError(fr.error);
                    fr.SetFailed(fr.error);
                    return fr;
                }

                fr = await DocGenWizardServiceLayer.CopyHeader(process, targetParams, targetDoc, baseDocument);
                if (!fr.succeed)
                {
                    firstDoc.SetResultError(fr.error);
                    fr.SetFailed(fr.error);
                    return fr;
                }

                fr = DocGenWizardServiceLayer.CopyAddressExtension(baseDocument.DocJson, targetDoc);
                if (!fr.succeed)
                {
                    firstDoc.SetResultError(fr.error);
                    fr.SetFailed(fr.error);
                    return fr;
                }

                // Every pending document, the first included, goes through the checks and copy
                // steps below. The first is never tested for consolidation against itself.
                foreach (DocGenRunDoc doc in pendingDocs)
                {
                    if (doc != firstDoc)
                    {
                        // Compares the candidate's JSON with the first document's JSON under the
                        // process's consolidation options. A false result skips the document,
                        // which stays Pending for the next CreateDocuments call.
                        fr = await DocGenWizardServiceLayer.DocumentIsToConsolidate(process, firstDoc.SAPJsonDoc, doc.SAPJsonDoc);
                        if (!fr.succeed)
                        {
                            doc.SetResultError(fr.error);
                            run.UpdateDocumentStats();
                            fr.SetFailed(fr.error);
                            return fr;
                        }
                        if (!Convert.ToBoolean(fr.returnObject))
                        {
                            continue;
                        }
                    }

                    // Only documents added to processingDocs receive the tax, posting and result
                    // updates further down.
                    processingDocs.Add(doc);
                    bool isHeader = doc == firstDoc;
                    baseDocument = new DocGenBaseDocModelServiceLayer()
                    {
                        BaseDocEntry = doc.BaseDocEntry,
                        DocJson = doc.SAPJsonDoc,
                        DocType = doc.BaseDocTypeDesc,
                        Processed = false,
                        IsDraft = doc.BaseIsDraft
                    };
                    // Each included document must share the target's currency. A mismatch fails
                    // the whole run rather than just skipping the document.
                    if (String.Compare(targetDoc["DocCurrency"].ToString(), baseDocument.DocJson["DocCurrency"].ToString()) != 0)
                    {
                        fr.SetFailed("Currency of document #" + baseDocument.DocJson["DocNum"].ToString() + " does not match the one of document #" + firstDoc.SAPJsonDoc["DocNum"].ToString() + ".");
                        run.SetResultError(fr.error);
                        return fr;
                    }
                    // DocType must also match the target's, and a mismatch causes the same
                    // run-level failure.
                    if (targetDoc["DocType"].ToString() != baseDocument.DocJson["DocType"].ToString())
                    {
                        fr.SetFailed("Document type of document #" + baseDocument.DocJson["DocNum"].ToString() + " does not match the one of document #" + firstDoc.SAPJsonDoc["DocNum"].ToString() + ".");
                        run.SetResultError(fr.error);
                        process.LabelStatus.Caption = $"Error. {fr.error}";
                        return fr;
                    }
                    // This check applies only when the process has a UseShpdGoodsAct value. With
                    // null, documents are not compared on that field.
                    if (process.UseShpdGoodsAct != null && process.UseShpdGoodsAct != baseDocument.DocJson["UseShpdGoodsAct"].ToString())
                    {
                        fr.SetFailed("Different types of documents cannot be processed. [Use Shipped Goods Account]. Doc #" + baseDocument.DocJson["DocNum"].ToString() + ".");
                        run.SetResultError(fr.error);
                        process.LabelStatus.Caption = $"Error. {fr.error}";
                        return fr;
                    }

                    // Lines and then expenses are copied from this base into the same target.
                    // CopyExpenses is told whether this document is the header document, and also
                    // the inverse of that flag.
                    fr = DocGenWizardServiceLayer.CopyLines(baseDocument, targetDoc, process);
                    if (!fr.succeed)
                    {
                        doc.SetResultError(fr.error);
                        fr.SetFailed(fr.error);
                        return fr;
                    }

                    fr = await DocGenWizardServiceLayer.CopyExpenses(baseDocument, targetDoc, process, isHeader, !isHeader);
                    if (!fr.succeed)
                    {
                        doc.SetResultError(fr.error);
                        fr.SetFailed(fr.error);
                        return fr;
                    }

                    // Up to two UDF-to-freight copies run per document, each with its own base UDF
                    // name and target freight code. The freight code goes through Convert.ToInt32,
                    // so a value that does not convert throws and ends in the catch.
                    if (run.Params.CopyUdfToFreight)
                    {
                        fr = DocGenWizardServiceLayer.CopyUdfToFreight(baseDocument, targetDoc, run.Params.CopyUdfToFreightBaseUdfName, Convert.ToInt32(run.Params.CopyUdfToFreightTargetFreightCode));
                        if (!fr.succeed)
                        {
                            doc.SetResultError($"Error copying UDF to freight. {fr.error}");
                            run.UpdateDocumentStats();
                            fr.SetFailed(fr.error);
                            return fr;
                        }
                    }

                    if (run.Params.CopyUdf2ToFreight)
                    {
                        fr = DocGenWizardServiceLayer.CopyUdfToFreight(baseDocument, targetDoc, run.Params.CopyUdf2ToFreightBaseUdfName, Convert.ToInt32(run.Params.CopyUdf2ToFreightTargetFreightCode));
                        if (!fr.succeed)
                        {
                            doc.SetResultError($"Error copying UDF to freight. {fr.error}");
                            run.UpdateDocumentStats();
                            fr.SetFailed(fr.error);
                            return fr;
                        }
                    }
                }

                run.SetStatusDesc("Calulating tax for new document");
                // Tax is calculated only when the built target qualifies. Otherwise the target is
                // posted without an AvaTax calculation, and the AvaTax posting step below is
                // skipped too.
                bool docIsForTaxCalculation = TaxBizServiceLayer.SapDocIsForTaxCalculation(targetDoc, true);
                if (docIsForTaxCalculation)
                {
                    fr = await TaxBizServiceLayer.CalculateAndSaveTaxToJson(targetDoc, targetParams.TargetDoc,
                        false, false, true, false, false, false, "1", true, true);
                    if (!fr.succeed)
                    {
                        bool isWarning = false;
                        bool valBool;
                        // A failed result whose returnObject parses as true counts as a warning,
                        // and the documents are marked Succeed with the warning text. Anything
                        // else, such as a null or non-boolean value, marks them as errors. In both
                        // cases nothing is posted, and success is returned so the run continues.
                        if (fr.returnObject != null && Boolean.TryParse(fr.returnObject.ToString(), out valBool)) isWarning = valBool;
                        if (!isWarning) processingDocs.ForEach(x => x.SetResultError($"Error calculating taxes: {fr.error}"));
                        else
                        {
                            processingDocs.ForEach(x => x.Status = DocGenRunDocModel.DocGenRunDocStatus.Succeed);
                            processingDocs.ForEach(x => x.Result = $"Warning: {fr.error}");
                            processingDocs.ForEach(x => x.UpdateResult());
                        }
                        run.UpdateDocumentStats();
                        fr.SetSucceed();
                        return fr;
                    }
                    TaxCalculationModel taxCalculation = fr.returnObject as TaxCalculationModel;
                    // The calculation covers the whole combined target, so every included document
                    // gets the same result and total. For example, two consolidated bases on a
                    // target with total tax 12.50 both record 12.50.
                    processingDocs.ForEach(x => { x.SetTaxResult(taxCalculation); x.TaxTotal = Convert.ToDouble(taxCalculation.Response.totalTax); });
                }

                // A down-payment failure is recorded on the included documents and returned as
                // success, so the run moves on without posting this target.
                fr = await DocGenWizardServiceLayer.CopyDownPayments(process, targetParams, targetDoc);
                if (!fr.succeed)
                {
                    processingDocs.ForEach(x => x.SetResultError($"Error copying Down Payments: {fr.error}"));
                    run.UpdateDocumentStats();
                    fr.SetSucceed();
                    return fr;
                }


                // With AddCaption on, the caption is put in front of the existing comment;
                // otherwise the comment is rewritten as its string form.
                if (process.AddCaption)
                    targetDoc["Comments"] = $"By AvaTax DGW. {targetDoc["Comments"].ToString()}";
                else
                    targetDoc["Comments"] = targetDoc["Comments"].ToString();
                // Comments longer than 254 characters are cut to their first 253; for example, a
                // 300-character comment keeps characters 0 through 252.
                if (targetDoc["Comments"] != null && targetDoc["Comments"].Type != JTokenType.Null)
                    if (targetDoc["Comments"].ToString().Length > 254)
                        targetDoc["Comments"] = targetDoc["Comments"].ToString().Substring(0, 253);
                run.SetStatusDesc("Posting document to SAP");
                // When the logDeep app setting reads true in any letter case, the full target JSON
                // is logged before posting.
                if (System.Configuration.ConfigurationManager.AppSettings["logDeep"].ToString().ToLower() == "true")
                {
                    Common.Log.Info("Posting document to SAP");
                    Common.Log.Info(targetDoc.ToString());
                }
                // A posting failure is written to the included documents and success is returned,
                // so the next group is still processed.
                fr = await DocGenWizardServiceLayer.PostDocument(process, targetDoc, targetParams);
                if (!fr.succeed)
                {
                    processingDocs.ForEach(x => x.SetResultError($"Error posting document to SAP: {fr.error}"));
                    run.UpdateDocumentStats();
                    fr.SetSucceed();
                    return fr;
                }

                // The posting response supplies DocEntry and DocNum, which are shared by all
                // included documents. The target date is set only if DocDate parses.
                JObject newDocJson = JObject.Parse(fr.returnObject.ToString());
                processingDocs.ForEach(x => x.TargetDocEntry = int.Parse(newDocJson["DocEntry"].ToString()));
                processingDocs.ForEach(x => x.TargetDocNum = int.Parse(newDocJson["DocNum"].ToString()));
                DateTime targetDocDate;
                if (DateTime.TryParse(newDocJson["DocDate"].ToString(), out targetDocDate))
                    processingDocs.ForEach(x => x.TargetDocDate = targetDocDate);
                processingDocs.ForEach(x => x.Draft = run.Params.Draft);
                // Results are saved here with the target numbers before bases are closed or
                // deleted. The final status is set further down.
                processingDocs.ForEach(x => x.UpdateResult());

                // Bases are closed only for a non-draft target, and only bases that are not drafts
                // themselves. Draft bases are deleted instead when DeleteDraft is on.
                if (process.CloseBaseDocs && !targetParams.IsDraft)
                {
                    foreach (DocGenRunDoc pd in processingDocs.Where(x => !x.BaseIsDraft))
                        await DocGenWizardServiceLayer.CloseDocument(pd.BaseEndpointSL, pd.BaseDocEntry);
                }
                if (!targetParams.IsDraft && process.DeleteDraft)
                {
                    foreach (DocGenRunDoc pd in processingDocs.Where(x => x.BaseIsDraft))
                        await DocGenWizardServiceLayer.DeleteDocument(pd.BaseEndpointSL, pd.BaseDocEntry);
                }

                if (docIsForTaxCalculation)
                {
                    // After posting, a non-draft AR invoice or reserve invoice target is
                    // recalculated by its new DocEntry for AvaTax. Other target types and draft
                    // runs stop after the SAP posting.
                    if (!run.Params.Draft && (run.Params.TargetDocType == SapDocType.ArInvoice ||
                        run.Params.TargetDocType == SapDocType.ArReserveInvoice))
                    {
                        run.SetStatusDesc("Posting document to AvaTax");
                        fr = await TaxBizServiceLayer.CalculateAndSaveTax(int.Parse(newDocJson["DocEntry"].ToString()), targetParams.TargetDoc, true,
                            false, false, false, false, false, "", true, true);
                        if (!fr.succeed)
                        {
                            bool isWarning = false;
                            bool valBool;
                            // Same warning rule as the first tax call. The documents keep the
                            // target entry and number already saved, but their status becomes an
                            // error unless the failure is a warning.
                            if (fr.returnObject != null && Boolean.TryParse(fr.returnObject.ToString(), out valBool)) isWarning = valBool;
                            if (!isWarning) processingDocs.ForEach(x => x.SetResultError($"Error posting to AvaTax: {fr.error}"));
                            else
                            {
                                processingDocs.ForEach(x => x.Status = DocGenRunDocModel.DocGenRunDocStatus.Succeed);
                                processingDocs.ForEach(x => x.Result = $"Document processed. Warning: {fr.error}");
                                processingDocs.ForEach(x => x.UpdateResult());
                            }
                            run.UpdateDocumentStats();
                            fr.SetSucceed();
                            return fr;
                        }
                    }
                }

                // Reached when posting and any AvaTax step succeeded. All included documents are
                // marked Succeed and the run's counters are refreshed.
                processingDocs.ForEach(x => x.Status = DocGenRunDocModel.DocGenRunDocStatus.Succeed);
                processingDocs.ForEach(x => x.Result = "Document processed");
                processingDocs.ForEach(x => x.UpdateResult());
                run.UpdateDocumentStats();
                fr.SetSucceed();
                return fr;

            }
            catch (Exception ex)
            {
                // An exception leaves the included documents as last saved and returns a failed
                // result, which the callers treat as a run error.
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }
    }
}
