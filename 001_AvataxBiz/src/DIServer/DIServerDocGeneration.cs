/*
 * Turns a queued generation run of SAP sales documents into new target documents through DI
 * Server, with tax from the Avatax calculation. ProcessDocGenRun drives the whole job. It loads
 * settings and master data once, fetches each pending source document as XML, then works in
 * passes: every pass takes the first pending document as the header source and merges in any other
 * pending document judged compatible by IsDocToConsolidate. The private builders copy lines,
 * special lines, expenses, freight and down payments into one shared target XmlDocument, and the
 * order of these calls matters. After each build the document is taxed, posted, committed and the
 * source documents are closed, and the outcome is written to every merged run document.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using Valrabex.Common;
using Valrabex.AvataxLogic.Models;
using Avatax.Biz.Models;

namespace Avatax.Biz.DIServer
{
    /// <summary>
    /// Static helpers only. ProcessDocGenRun is the public entry point; the other methods each edit
    /// the target XmlDocument it passes in, and each returns a FunctionResult rather than throwing,
    /// except IsDocToConsolidate.
    /// </summary>
    public class DIServerDocGeneration
    {
        /// <summary>
        /// Returns a failed FunctionResult as soon as a setup step fails, marking the run with that
        /// error. Per-document failures are recorded on the documents and the run carries on. An
        /// unexpected exception is caught at the bottom, which logs it, logs out the current
        /// session and fails the run. A run seen as Stopped at the start of a pass ends with
        /// SetResultStopped.
        /// </summary>
        public static async Task<FunctionResult> ProcessDocGenRun(DocGenRun run, EventLog eLog)
        {
            var fr = new FunctionResult();
            // XML of the header document for the current pass; later documents in the pass are
            // compared against it to decide whether they merge.
            XmlDocument firstDoc = null;
            // Set during the header step of each pass when at least one other pending document can
            // merge with the header document; SetHeader reads it to choose where the business
            // partner data comes from.
            bool multipleDocs = false;
            // Filled only after a successful post and the read-back of the new document; the
            // closing loop copies its DocEntry, DocNum and DocDate onto each merged document.
            NewGeneratedDocModel newGeneratedDoc = default(NewGeneratedDocModel);
            // One variable serves two purposes: first it picks the read service for each source
            // document, then it picks the service used to post each pass's target.
            Methods.DiService diservice = Methods.DiService.OrdersService;
            ShipViaLbsiParamsModel shipViaParams = null;
            Session DIServerSession = null;
            
            try
            {
                // Marking the run in process must succeed before any DI Server work starts; if it
                // fails, the error is stored on the run and nothing else happens.
                fr = run.SetInProcess();
                if (!fr.succeed)
                {
                    run.SetResultError(fr.error);
                    return fr;
                }

                run.SetStatusDesc("Getting Avatax settings");
                fr = await AvataxSettings.Get();
                if (!fr.succeed) { run.SetResultError(fr.error); return fr; }
                // AvataxSettings.Get hands back an ExpandoObject, so the settings are read through
                // a dynamic member named Settings.
                dynamic res = fr.returnObject as System.Dynamic.ExpandoObject;

                AvataxSettings avataxSettings = res.Settings as AvataxSettings;

                run.SetStatusDesc("Getting DIServer session");
                fr = Auth.Login();
                if (!fr.succeed)
                {
                    run.SetResultError(fr.error);
                    return fr;
                }
                DIServerSession = fr.returnObject as Session;

                // ShipVia parameters are loaded only when that freight feature is on; later
                // ShipViaLbsiIntegration is called only under the same setting, so shipViaParams
                // is never read while it is null.
                if (avataxSettings.ShipViaLbsiFreightEnabled)
                {
                    fr = DataDIServer.ShipViaLbsiParamsGet(DIServerSession);
                    if (!fr.succeed)
                    {
                        Auth.Logout(DIServerSession);
                        run.SetResultError(fr.error);
                        return fr;
                    }
                    shipViaParams = fr.returnObject as ShipViaLbsiParamsModel;

                }

                // Getting from DI Server AdminInfo data
                fr = DataDIServer.AdminInfoGet(DIServerSession);
                // Each setup read after login follows the same rule: on failure the session is
                // logged out before the run is marked failed, so no DI Server session is left
                // open.
                if (!fr.succeed) { Auth.Logout(DIServerSession); run.SetResultError(fr.error); return fr;  }
                AdminInfoModel adminInfo = fr.returnObject as AdminInfoModel;

                // Getting from DI Server SAPCompany data
                fr = DataDIServer.SapCompanyInfoGetDIServer(DIServerSession);
                if (!fr.succeed) { Auth.Logout(DIServerSession); run.SetResultError(fr.error); return fr; }
                SapCompanyInfoModel sapCompanyInfo = fr.returnObject as SapCompanyInfoModel;

                // Getting from DI Server AdditionalExpenses data
                fr = DataDIServer.AdditionalExpensesGetAll(DIServerSession);
                if (!fr.succeed) { Auth.Logout(DIServerSession); run.SetResultError(fr.error); return fr;  }
                List<AdditionalExpenseModel> additionalExpenses = fr.returnObject as List<AdditionalExpenseModel>;

                run.SetStatusDesc("Initializing run documents");
                // The freights to exclude are passed to both tax calculation calls of every pass.
                fr = DIServerCommon.FreightsToExcludeGet(DIServerSession, avataxSettings);
                if (!fr.succeed)
                {
                    Auth.Logout(DIServerSession);
                    run.SetResultError(fr.error);
                    return fr;
                }
                List<AdditionalExpenseModel> freightsToExclude = fr.returnObject as List<AdditionalExpenseModel>;

                

                // Loads all documents of the run regardless of status; the loops below filter by
                // status themselves.
                fr = DocGenRun.DocumentsGet(run.Id, "any");
                if (!fr.succeed)
                {
                    Auth.Logout(DIServerSession);
                    run.SetResultError(fr.error);
                    return fr;
                }
                List<DocGenRunDoc> documents = fr.returnObject as List<DocGenRunDoc>;

                // RETRIEVES DOCUMENT FROM SAP--------------------------------------------------------------------
                foreach (DocGenRunDoc doc in documents.Where(x => (x.Status == DocGenRunDocModel.DocGenRunDocStatus.Pending | x.Status == DocGenRunDocModel.DocGenRunDocStatus.InProcess) & x.SAPXmlDoc == null))
                {
                    // Only documents still Pending or InProcess and not yet fetched are read, so a
                    // document whose XML is already present is never fetched twice. A fetch
                    // failure marks that document and moves on to the next.
                    run.SetStatusDesc(string.Format("Getting SAP Document {0} Num {1}", doc.BaseDocTypeDesc, doc.BaseDocNum));
                    
                    // A draft source is read through the drafts service whatever its type;
                    // otherwise the service follows the source document type.
                    if (doc.BaseIsDraft)
                        diservice = Methods.DiService.DraftsService;
                    else
                        switch (doc.BaseDocType)
                        {
                            case Valrabex.AvataxLogic.Models.Enums.SapDocType.DeliveryNote:
                                diservice = Methods.DiService.DeliveryNotesService;
                                break;

                            case Valrabex.AvataxLogic.Models.Enums.SapDocType.Order:
                                diservice = Methods.DiService.OrdersService;
                                break;

                            case Valrabex.AvataxLogic.Models.Enums.SapDocType.Invoice:
                                diservice = Methods.DiService.InvoicesService;
                                break;

                            case Valrabex.AvataxLogic.Models.Enums.SapDocType.Return:
                                diservice = Methods.DiService.ReturnsService;
                                break;

                            case Valrabex.AvataxLogic.Models.Enums.SapDocType.Quotation:
                                diservice = Methods.DiService.QuotationsService;
                                break;
                        }

                    // BaseDocEntry is sent as a string key; the returned XmlDocument becomes the
                    // document's SAPXmlDoc, which every later step reads.
                    fr = Methods.ServiceGetByDocEntry(DIServerSession, diservice, doc.BaseDocEntry.ToString());
                    if (!fr.succeed)
                    {
                        doc.SetResultError(fr.error);
                        continue;
                    }
                    doc.SAPXmlDoc = fr.returnObject as XmlDocument;
                    // SAP names the object type (oOrders); the base type of the copied lines and the
                    // closing read its number (17).
                    DataDIServer.SetNodeValue(doc.SAPXmlDoc, "DocObjectCode", ((int)Enum.Parse(typeof(SAPbobsCOM.BoObjectTypes), DataDIServer.GetNodeValue(doc.SAPXmlDoc, "DocObjectCode"))).ToString());
                }
                // The session used for fetching is closed here; each processing pass below opens
                // and closes its own session.
                fr = Auth.Logout(DIServerSession);

                // PROCESS DOCUMENTS-------------------------------------------------------------
                while (documents.Count(x => x.Status == DocGenRunDocModel.DocGenRunDocStatus.Pending | x.Status == DocGenRunDocModel.DocGenRunDocStatus.InProcess) > 0)
                {
                    // Each pass of the while loop builds and posts one target document. The loop
                    // repeats while any document is still Pending or InProcess, so every pass must
                    // move the documents it takes out of those two states.
                    run.SetStatusDesc("Getting DIServer session");
                    fr = Auth.Login();
                    if (!fr.succeed)
                    {
                        run.SetResultError(fr.error);
                        return fr;
                    }
                    DIServerSession = fr.returnObject as Session;

                    // Get out of a possible previously aborted process.
                    documents.Where(x => x.Status == DocGenRunDocModel.DocGenRunDocStatus.InProcess).ToList().ForEach(x => { x.Status = DocGenRunDocModel.DocGenRunDocStatus.Pending; x.UpdateStatus();});

                    // True until a document of this pass has supplied the header; if SetHeader or
                    // SetAddressExtension fails, it stays true and the next pending document is
                    // tried as header.
                    bool first = true;
                    // The stop request is checked once per pass, before any document is built, so
                    // a pass already under way always runs to its end.
                    run.RefreshStatus();
                    if (run.Status == DocGenRunModel.DocGenRunProcessStatus.Stopped)
                    {
                        Auth.Logout(DIServerSession);
                        run.SetResultStopped("Run stopped");
                        return fr;
                    }

                    List<DocGenRunDoc> processLoopDocs = new List<DocGenRunDoc>();

                    

                    // pendingDocs is a deferred query, so each time it is enumerated it reads the
                    // statuses again; documents of this pass become InProcess as they are taken.
                    IEnumerable<DocGenRunDoc> pendingDocs = documents.Where(x => x.Status == DocGenRunDocModel.DocGenRunDocStatus.Pending);

                    // A fresh blank template per pass; every builder below appends into this one
                    // document.
                    XmlDocument targetDoc = Methods.GetBlankDocumentTemplate();

                    // Sum of the discount totals of all merged source documents; SetDiscount turns
                    // it into a percentage and both tax calls receive it.
                    decimal totalDiscount = 0;

                    foreach (DocGenRunDoc doc in pendingDocs)
                    {
                        run.SetStatusDesc(string.Format("Processing document {0} Num {1}", doc.BaseDocTypeDesc, doc.BaseDocNum));

                        // SETs HEADER ALWAYS FROM FIRST RECORD ----------------------------------------------
                        if (first)
                        {
                            // Merging is only flagged when some other pending document is judged
                            // mergeable with this one. firstDoc is the reference for the checks on
                            // later documents of this pass.
                            multipleDocs = false;
                            // The header document's XML is kept so that later documents of this
                            // pass are compared with it rather than with each other.
                            firstDoc = doc.SAPXmlDoc;

                            foreach (DocGenRunDoc checkDoc in pendingDocs)
                            {
                                if (checkDoc == doc) { continue; } // Avoids to compare to self
                                // Pairs the header document with every other pending document only
                                // to learn whether any merge will happen; which documents actually
                                // merge is decided later, one by one, in the else branch.
                                fr = IsDocToConsolidate(run.Params, doc.SAPXmlDoc, checkDoc.SAPXmlDoc);

                                if (!fr.succeed) { doc.SetResultError(fr.error); }
                                if (Convert.ToBoolean(fr.returnObject))
                                {
                                    multipleDocs = true;
                                }
                            }

                            // Header fields come only from the first document of the pass; later
                            // merged documents add lines and expenses but never change the header.
                            fr = SetHeader(DIServerSession, avataxSettings, run.Params, multipleDocs, doc.SAPXmlDoc, targetDoc);
                            if (!fr.succeed)
                            {
                                doc.SetResultError(fr.error);
                                continue;
                            }

                            // The address extension is copied once, from the header document, so a
                            // merged target carries the header document's ship and bill addresses.
                            fr = SetAddressExtension(doc.SAPXmlDoc, targetDoc);
                            if (!fr.succeed)
                            {
                                doc.SetResultError(fr.error);
                                continue;
                            }

                            // Reached only when both header steps succeeded, so all later
                            // documents of this pass take the merge branch.
                            first = false;
                        }
                        else
                        // CHECK IF DOC WILL BE CONSOLIDATED-------------------------------------------
                        {
                            // A later document joins this pass only if it merges with the header
                            // document; otherwise it stays Pending for a later pass, where it may
                            // become the header.
                            fr = IsDocToConsolidate(run.Params, firstDoc, doc.SAPXmlDoc);
                            if (!fr.succeed)
                            {
                                doc.SetResultError(fr.error);
                                continue;
                            }
                            if (!Convert.ToBoolean(fr.returnObject))
                            {
                                continue;
                            }

                        }


                        // ADDs TO TOTAL DISCOUNT SUM--------------------------------------------------
                        totalDiscount += DataDIServer.GetDocumentDiscountTotal(doc.SAPXmlDoc);

                        // ADDs TO PROCESSED DOCS LIST-------------------------------------------------
                        processLoopDocs.Add(doc);

                        // CHANGEs TO IN-PROCESS DOCS---------------------------------------------------
                        foreach (DocGenRunDoc loopDoc in processLoopDocs)
                        {
                            // Every document gathered so far is set to InProcess, which also keeps
                            // it out of pendingDocs from here on. If the service stops now, the
                            // next pass resets them to Pending.
                            loopDoc.Status = DocGenRunDocModel.DocGenRunDocStatus.InProcess;
                            loopDoc.UpdateStatus();
                        }

                        // SETs LINES ------------------------------------------------------------------
                        
                        Dictionary<int, int> linesToProcess = new Dictionary<int, int>();

                        // Lines are copied before special lines and expenses so that line
                        // numbering and base links follow the order in which documents were added.
                        fr = SetLines(avataxSettings, doc.BaseIsDraft, doc.SAPXmlDoc, targetDoc, linesToProcess);
                        if (!fr.succeed)
                        {
                            foreach (DocGenRunDoc loopDoc in processLoopDocs) { loopDoc.SetResultError(fr.error); }
                            run.UpdateDocumentStats();
                            break;
                        }

                        // COPIES SPECIAL LINES---------------------------------------------------------
                        fr = CopySpecialLines(doc.SAPXmlDoc, targetDoc);
                        // A failure in any build step fails every document gathered in this pass,
                        // including those whose own parts were already copied, because they share
                        // one target document.
                        if (!fr.succeed)
                        {
                            foreach (DocGenRunDoc loopDoc in processLoopDocs) { loopDoc.SetResultError(fr.error); }
                            run.UpdateDocumentStats();
                            break;
                        }

                        // SETs EXPENSES----------------------------------------------------------------
                        fr = SetExpenses(DIServerSession, avataxSettings, doc.BaseIsDraft, freightsToExclude, additionalExpenses, doc.SAPXmlDoc, targetDoc);
                        // Expenses are copied before the ShipVia and UDF freight steps, because
                        // those steps look for an existing expense line with their code and add to
                        // it or append after the highest LineNum.
                        if (!fr.succeed)
                        {
                            foreach (DocGenRunDoc loopDoc in processLoopDocs) { loopDoc.SetResultError(fr.error); }
                            run.UpdateDocumentStats();
                            break;
                        }

                        // Runs once per merged document, so each source document's ShipVia charge
                        // is worked out from its own DocNum and type.
                        if (avataxSettings.ShipViaLbsiFreightEnabled)
                        {
                            // APPLIES SHIPVIA LBSI ----------------------------------------------------------
                            fr = ShipViaLbsiIntegration(DIServerSession, avataxSettings, shipViaParams, doc.SAPXmlDoc, targetDoc);
                            if (!fr.succeed)
                            {
                                foreach (DocGenRunDoc loopDoc in processLoopDocs) { loopDoc.SetResultError(fr.error); }
                                run.UpdateDocumentStats();
                                break;
                            }
                        }

                        // COPIES BASE UDF TO EXPENSE-----------------------------------------------------

                        if (run.Params.CopyUdfToFreight)
                        {
                            // Two independent UDF-to-freight mappings are run in turn; when both
                            // target the same expense code, both values end up on one line.
                            fr = CopyUdfToFreight(doc.SAPXmlDoc, targetDoc, avataxSettings, additionalExpenses, run.Params.CopyUdfToFreightBaseUdfName, run.Params.CopyUdfToFreightTargetFreightCode);
                            if (!fr.succeed)
                            {
                                foreach (DocGenRunDoc loopDoc in processLoopDocs) { loopDoc.SetResultError(fr.error); }
                                run.UpdateDocumentStats();
                                break;
                            }
                        }
                        if (run.Params.CopyUdf2ToFreight)
                        {
                            // Same as above for the second UDF mapping; its freight line is
                            // updated after the first one's.
                            fr = CopyUdfToFreight(doc.SAPXmlDoc, targetDoc, avataxSettings, additionalExpenses, run.Params.CopyUdf2ToFreightBaseUdfName, run.Params.CopyUdf2ToFreightTargetFreightCode);
                            if (!fr.succeed)
                            {
                                foreach (DocGenRunDoc loopDoc in processLoopDocs) { loopDoc.SetResultError(fr.error); }
                                run.UpdateDocumentStats();
                                break;
                            }
                        }
                        // A failed step above ends the loop with break, so after the loop fr still
                        // holds the failure and every document gathered in this pass fails.
                        fr.SetSucceed();
                        

                    }

                    // EXIT IF THERE IS NO LINES TO PROCESS
                    if (!fr.succeed)
                    {
                        foreach (DocGenRunDoc loopDoc in processLoopDocs) { loopDoc.SetResultError(fr.error); }
                        run.UpdateDocumentStats();
                        Auth.Logout(DIServerSession);
                        continue;
                    }

                    // SETs DOCUMENT TAX CALCULATION -----------------------------------------------------
                    targetDoc = DataDIServer.RemoveXmlns(targetDoc.OuterXml);
                    run.SetStatusDesc("Calulating tax for new document");
                    // First tax call, without commit, before the document is posted: the tax is
                    // written into it. Its result is stored on every merged document and later
                    // gives TaxTotal.
                    fr = DIServerAvataxCalculation.CalculateTax(DIServerSession: DIServerSession, setResultToTarget: true, setOnlyUDFs: false, commit: false, validateAvataxCode: true, avataxSettings: avataxSettings, adminInfo: adminInfo, sapCompanyInfo: sapCompanyInfo, freightsToExclude: freightsToExclude, targetDoc: targetDoc, totalDiscount: totalDiscount, overrideTaxDate: null);

                    // Exit if calculated failed
                    if (!fr.succeed)
                    {
                        foreach (DocGenRunDoc loopDoc in processLoopDocs) { loopDoc.SetResultError(fr.error); }
                        run.UpdateDocumentStats();
                        Auth.Logout(DIServerSession);
                        continue;
                    }
                    // Kept for the closing loop, which turns its totalTax into each document's
                    // TaxTotal.
                    TaxCalculationModel taxCalculation = fr.returnObject as TaxCalculationModel;

                    foreach (DocGenRunDoc loopDoc in processLoopDocs)
                    {
                        // The same tax result is stored on every merged document, because they
                        // share one target.
                        loopDoc.SetTaxResult(taxCalculation);
                    }

                    // SETs DISCOUNT ON DOCUMENT
                    fr = SetDiscount(DIServerSession, adminInfo, targetDoc, totalDiscount);
                    // The discount percent is set only after the first tax call, so that call
                    // works from the undiscounted lines plus the totalDiscount argument.
                    if (!fr.succeed)
                    {
                        foreach (DocGenRunDoc loopDoc in processLoopDocs) { loopDoc.SetResultError(fr.error); }
                        run.UpdateDocumentStats();
                        Auth.Logout(DIServerSession);
                        continue;
                    }

                    // CHECKs TO REMOVE EXPENSES WITH 0 SUM
                    fr = CheckToRemoveExpenses(targetDoc);
                    // Done after the tax call, so a zero-sum expense block is still present while
                    // tax is calculated.
                    if (!fr.succeed)
                    {
                        foreach (DocGenRunDoc loopDoc in processLoopDocs) { loopDoc.SetResultError(fr.error); }
                        run.UpdateDocumentStats();
                        Auth.Logout(DIServerSession);
                        continue;
                    }

                    // Down payments are drawn against the taxed, discounted document total, so
                    // this must come after the tax call and SetDiscount.
                    fr = SetDownPayments(DIServerSession, adminInfo, run, targetDoc);
                    if (!fr.succeed)
                    {
                        foreach (DocGenRunDoc loopDoc in processLoopDocs) loopDoc.SetResultError(fr.error);
                        run.UpdateDocumentStats();
                        Auth.Logout(DIServerSession);
                        continue;
                    }

                    run.SetStatusDesc("Posting document to SAP");

                    // The full target XML is logged only when the logDeep app setting is "true",
                    // in any letter case.
                    if (string.Equals(System.Configuration.ConfigurationManager.AppSettings["logDeep"], "true", StringComparison.OrdinalIgnoreCase)) { Common.Log.Info(targetDoc.OuterXml); }

                    // Try to add document to SAP

                    if (run.Params.Draft)
                        diservice = Methods.DiService.DraftsService;
                    else
                        switch (run.Params.TargetDocType)
                        {
                            // A down payment target is posted through the invoices service;
                            // SetHeader has already marked it with object code 13 and IsIns set to
                            // tYES.
                            case Valrabex.AvataxLogic.Models.Enums.SapDocType.Invoice:
                            case Valrabex.AvataxLogic.Models.Enums.SapDocType.DownPayment:
                                diservice = Methods.DiService.InvoicesService;
                                break;

                            case Valrabex.AvataxLogic.Models.Enums.SapDocType.DeliveryNote:
                                diservice = Methods.DiService.DeliveryNotesService;
                                break;

                            case Valrabex.AvataxLogic.Models.Enums.SapDocType.Order:
                                diservice = Methods.DiService.OrdersService;
                                break;

                            case Valrabex.AvataxLogic.Models.Enums.SapDocType.CreditNote:
                                diservice = Methods.DiService.CreditNotesService;
                                break;

                            case Valrabex.AvataxLogic.Models.Enums.SapDocType.Return:
                                diservice = Methods.DiService.ReturnsService;
                                break;
                        }

                    // On success the returned object is the new document's XML; on failure it may
                    // hold DI Server's error envelope, which is read further down.
                    fr = Methods.ServiceAddDocument(DIServerSession, diservice, targetDoc);
                    object retAddObject = fr.returnObject;

                    if (fr.succeed)
                    {
                        //  When is Ok gets DocNum & DocDate from new document
                        var newDoc = retAddObject as XmlDocument;
                        // This DocEntry is the one stored on the documents if the data read or the
                        // commit below fails.
                        string docEntry = newDoc.SelectSingleNode("//*[local-name()='DocEntry']").InnerText;
                        
                        // If reading the new document's data fails, the second tax call is skipped
                        // and the documents end up as PendingPostAvalara with the new DocEntry.
                        fr = DataDIServer.GetNewDocumentData(DIServerSession, run.Params.TargetDocType, docEntry, run.Params.Draft);
                        if (fr.succeed)
                        {
                            newGeneratedDoc = fr.returnObject as NewGeneratedDocModel;
                            XmlNode baseNode = targetDoc.SelectSingleNode("//*[local-name()='Document']");
                            // DocEntry and DocNum are added to the target XML so that the second
                            // tax call can refer to the posted document.
                            DataDIServer.AppendChildNode(targetDoc, baseNode, "DocEntry", newGeneratedDoc.DocEntry.ToString());
                            DataDIServer.AppendChildNode(targetDoc, baseNode, "DocNum", newGeneratedDoc.DocNum.ToString());
                        }
                        // Second tax call, the commit to the tax service, against the posted
                        // document (its DocNum is the transaction code). Draft targets skip it.
                        if (fr.succeed && !run.Params.Draft)
                            // SETs FINAL TAX CALCULATION TO AVALARA
                            fr = DIServerAvataxCalculation.CalculateTax(DIServerSession: DIServerSession, setResultToTarget: false, setOnlyUDFs: false, commit: true, validateAvataxCode: true, avataxSettings: avataxSettings, adminInfo: adminInfo, sapCompanyInfo: sapCompanyInfo, freightsToExclude: freightsToExclude, targetDoc: targetDoc, totalDiscount: totalDiscount, overrideTaxDate: null);

                        // Reached with success only when the read-back worked and, for non-draft
                        // targets, the commit worked too.
                        if (fr.succeed)
                        { 
                             // LOOPs TO CLOSE PROCESSED BASE DOCUMENTS
                            foreach (DocGenRunDoc loopDoc in processLoopDocs)
                            {
                                // The source's DocObjectCode was turned into its number when the
                                // document was fetched; GetDocObjectNameByCode maps that number
                                // back to the object name CloseObject needs.
                                string objectType = GetDocObjectNameByCode(loopDoc.SAPXmlDoc.SelectSingleNode("//*[local-name()='DocObjectCode']").InnerText);
                                docEntry = loopDoc.SAPXmlDoc.SelectSingleNode("//*[local-name()='DocEntry']").InnerText;
                                // Closing is skipped when either the target or the source is a
                                // draft, so draft work leaves the source documents open.
                                if (!run.Params.Draft && !loopDoc.BaseIsDraft)
                                {
                                    run.SetStatusDesc("Closing base document " + loopDoc.SAPXmlDoc.SelectSingleNode("//*[local-name()='DocNum']").InnerText);
                                    Methods.CloseObject(DIServerSession, objectType, docEntry);
                                }
                                // SETs successful results
                                loopDoc.TargetDocEntry = newGeneratedDoc.DocEntry;
                                loopDoc.TargetDocNum = newGeneratedDoc.DocNum;
                                loopDoc.TargetDocDate = newGeneratedDoc.DocDate;
                                loopDoc.Draft = run.Params.Draft;
                                loopDoc.Status = DocGenRunDocModel.DocGenRunDocStatus.Succeed;
                                loopDoc.Result = "Document processed";

                                // TaxTotal is set only when the first tax call returned a
                                // response.
                                if (taxCalculation != null && taxCalculation.Response != null)
                                    loopDoc.TaxTotal = Convert.ToDouble(taxCalculation.Response.totalTax);

                                // Only invoice, delivery note and order targets get a description
                                // here; any other target type keeps whatever description it had.
                                switch (loopDoc.TargetDocType)
                                {
                                    case Valrabex.AvataxLogic.Models.Enums.SapDocType.Invoice:
                                        loopDoc.TargetDocTypeDesc = "AR Invoice";
                                        break;
                                    case Valrabex.AvataxLogic.Models.Enums.SapDocType.DeliveryNote:
                                        loopDoc.TargetDocTypeDesc = "Delivery Note";
                                        break;
                                    case Valrabex.AvataxLogic.Models.Enums.SapDocType.Order:
                                        loopDoc.TargetDocTypeDesc = "Sales Order";
                                        break;
                                }
                                loopDoc.UpdateResult();
                            }
                        }
                        else
                        {
                            foreach (DocGenRunDoc loopDoc in processLoopDocs)
                            {
                                // The target is already posted in SAP, so these documents are not
                                // reported as failed; they keep the DocEntry so the commit can be
                                // done later.
                                loopDoc.Status = DocGenRunDocModel.DocGenRunDocStatus.PendingPostAvalara;
                                loopDoc.Result = "Document processed. Can't commit to Avalara. " + fr.error;
                                loopDoc.TargetDocEntry = Convert.ToInt32(docEntry);
                                loopDoc.UpdateResult();
                            }
                        }
                    }
                    else if (retAddObject!= null)
                    {
                        // Used as is when the error envelope has no readable reason.
                        string errorDesc = "DI Server error";
                        XmlDocument retError = new XmlDocument();
                        retError.LoadXml(retAddObject.ToString());
                        // Reads the SOAP fault reason; when it has children, the first child's
                        // text is used, otherwise the reason node's own text.
                        XmlNode node = retError.SelectSingleNode("//*[name()='env:Reason']");
                        if (node != null)
                            if (node.ChildNodes.Count > 0)
                                node = node.ChildNodes[0];
                        if (node != null)
                            errorDesc = node.InnerText;

                        foreach (DocGenRunDoc loopDoc in processLoopDocs)
                            loopDoc.SetResultError("SAP DI Server: " + errorDesc);

                    }
                    else
                    { 
                        // No return object at all: the FunctionResult error is the only detail
                        // available.
                        foreach (DocGenRunDoc loopDoc in processLoopDocs) loopDoc.SetResultError(fr.error);
                    }
                    // Stats are updated after every pass, whether it succeeded or failed.
                    run.UpdateDocumentStats();

                    // The session of this pass is closed before the loop test, which counts
                    // Pending and InProcess documents again.
                    fr = Auth.Logout(DIServerSession);
                }

                // Reached once the while loop finds no Pending or InProcess documents left.
                run.SetResultCompleted();
                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                // Covers every step in the try, including exceptions rethrown by
                // IsDocToConsolidate; logging out again here uses whatever session was assigned
                // last.
                Common.Log.Error(ex);
                Auth.Logout(DIServerSession);
                fr.SetFailed(ex);
                run.SetResultError(fr.error);

                return fr;
            }
        }

        /// <summary>
        /// Returns today or the next date that falls on the given weekday.
        /// </summary>
        private static DateTime GetNextDayOfWeek(DayOfWeek dayOfWeek)
        {
            DateTime today = DateTime.Today;
            // Adding 7 before the modulo keeps the result between 0 and 6. With today a Wednesday
            // (3) and Monday (1) asked for: (1 - 3 + 7) % 7 = 5 days ahead. The same weekday gives
            // 0, so it returns today.
            int daysUntilNext = (((int) dayOfWeek) - ((int) today.DayOfWeek) + 7) % 7;
            return today.AddDays(daysUntilNext);
        }

        /// <summary>
        /// Fills the target header from the header source document and the run parameters. The
        /// order of appends matters, because the PostingDate due-date mode reads back the DocDate
        /// written just before it.
        /// </summary>
        private static FunctionResult SetHeader(Session DIServerSession, AvataxSettings avataxSettings, DocGenRunParamsModel runParams, bool multipleConsolidate, XmlDocument baseDocument, XmlDocument targetDocument)
        {
            try
            {
                XmlNode baseNode = baseDocument.SelectSingleNode("//*[local-name()='Document']");
                XmlNode targetNode = targetDocument.SelectSingleNode("//*[local-name()='Document']");

                // DocNum starts empty; the real number is appended from the read-back after
                // posting.
                DataDIServer.AppendChildNode(targetDocument, targetNode, "DocNum", "");

                DataDIServer.AppendChildNode(targetDocument, targetNode, "Cancelled", "tNO");
                DataDIServer.AppendChildNode(targetDocument, targetNode, "U_VALRABEX_ATCRE", "Y");
                DataDIServer.AppendChildNode(targetDocument, targetNode, "BPL_IDAssignedToInvoice", DataDIServer.GetNodeValue(baseNode, "BPL_IDAssignedToInvoice"));
                DataDIServer.AppendChildNode(targetDocument, targetNode, "U_VALRABEX_ATCRE", DataDIServer.GetNodeValue(baseNode, "U_VALRABEX_ATCRE"));
                DataDIServer.AppendChildNode(targetDocument, targetNode, "DocType", DataDIServer.GetNodeValue(baseNode, "DocType"));

                // The target object code comes from the run's target type, not from the source; a
                // down payment is an invoice (13) that also carries IsIns.
                switch (runParams.TargetDocType)
                {
                    case Valrabex.AvataxLogic.Models.Enums.SapDocType.Invoice:
                        DataDIServer.AppendChildNode(targetDocument, targetNode, "DocObjectCode", "13");
                        break;
                        case Valrabex.AvataxLogic.Models.Enums.SapDocType.DownPayment:
                        DataDIServer.AppendChildNode(targetDocument, targetNode, "DocObjectCode", "13");
                        DataDIServer.AppendChildNode(targetDocument, targetNode, "IsIns", "tYES");
                        break;
                    case Valrabex.AvataxLogic.Models.Enums.SapDocType.CreditNote:
                        DataDIServer.AppendChildNode(targetDocument, targetNode, "DocObjectCode", "14");
                        break;
                    case Valrabex.AvataxLogic.Models.Enums.SapDocType.DeliveryNote:
                        DataDIServer.AppendChildNode(targetDocument, targetNode, "DocObjectCode", "15");
                        break;
                    case Valrabex.AvataxLogic.Models.Enums.SapDocType.Return:
                        DataDIServer.AppendChildNode(targetDocument, targetNode, "DocObjectCode", "16");
                        break;
                    case Valrabex.AvataxLogic.Models.Enums.SapDocType.Order:
                        DataDIServer.AppendChildNode(targetDocument, targetNode, "DocObjectCode", "17");
                        break;
                }

                // DocumentDate mode copies the source DocDate; every other mode uses the run's
                // posting date.
                switch (runParams.PostingDateMode)
                {
                    case Valrabex.AvataxLogic.Models.Enums.DocDateModeType.DocumentDate:
                        DataDIServer.AppendChildNode(targetDocument, targetNode, "DocDate", DataDIServer.GetNodeValue(baseNode, "DocDate"));
                        break;
                    default:
                        // The run's stored date is turned to local time before formatting, so the
                        // calendar day written is the server's local day.
                        DataDIServer.AppendChildNode(targetDocument, targetNode, "DocDate", runParams.PostingDate.ToLocalTime().ToString("yyyy-MM-dd"));
                        break;
                }

                // TaxDate follows the same rule as DocDate, under its own mode setting.
                switch (runParams.DocumentDateMode)
                {
                    case Valrabex.AvataxLogic.Models.Enums.DocDateModeType.DocumentDate:
                        DataDIServer.AppendChildNode(targetDocument, targetNode, "TaxDate", DataDIServer.GetNodeValue(baseNode, "TaxDate"));
                        break;
                    default:
                        DataDIServer.AppendChildNode(targetDocument, targetNode, "TaxDate", runParams.DocumentDate.ToLocalTime().ToString("yyyy-MM-dd"));
                        break;
                }

                // The due date is chosen by mode. The calculated modes all run DueDateCalculate
                // with the source's payment-term fields, starting from a different date; a mode
                // not listed adds no DocDueDate.
                switch (runParams.DocDueDateMode)
                {
                    case Valrabex.AvataxLogic.Models.Enums.DocDueDateModeType.CustomDate:
                        DataDIServer.AppendChildNode(targetDocument, targetNode, "DocDueDate", runParams.DocDueDate.ToLocalTime().ToString("yyyy-MM-dd"));
                        break;
                    case Valrabex.AvataxLogic.Models.Enums.DocDueDateModeType.CurrentDate:
                        DataDIServer.AppendChildNode(targetDocument, targetNode, "DocDueDate", DateTime.Now.ToString("yyyy-MM-dd"));
                        break;
                    case Valrabex.AvataxLogic.Models.Enums.DocDueDateModeType.DocDateDefault:
                        // DocDateDefault starts from the current moment, not from either document
                        // date.
                        DataDIServer.AppendChildNode(targetDocument, targetNode, "DocDueDate", DueDateCalculate(DateTime.Now, baseNode).ToString("yyyy-MM-dd"));
                        break;
                    case Valrabex.AvataxLogic.Models.Enums.DocDueDateModeType.DocumentDate:
                        DateTime baseDate = DateTime.ParseExact(DataDIServer.GetNodeValue(baseNode, "DocDate"), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                        DataDIServer.AppendChildNode(targetDocument, targetNode, "DocDueDate", DueDateCalculate(baseDate, baseNode).ToString("yyyy-MM-dd"));
                        break;
                    case Valrabex.AvataxLogic.Models.Enums.DocDueDateModeType.PostingDate:
                        // PostingDate mode parses the DocDate already appended to the target
                        // above, which must be in yyyy-MM-dd.
                        DateTime targetDate = DateTime.ParseExact(DataDIServer.GetNodeValue(targetNode, "DocDate"), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                        DataDIServer.AppendChildNode(targetDocument, targetNode, "DocDueDate", DueDateCalculate(targetDate, baseNode).ToString("yyyy-MM-dd"));
                        break;
                }

                // When documents are merged and the run merges by business partner, the partner's
                // data comes from the partner record, or from its father card when the father type
                // is delivery consolidation ("cDelivery_sum"). In this case the partner gives only
                // CardCode, CardName, Address and PayToCode; NumAtCard, SalesPersonCode and the
                // header UDFs, which the tax calculation reads, come from the first document.
                if (multipleConsolidate && runParams.ConsolidateBP)
                {
                    // The partner record is fetched from the source's CardCode; when the father
                    // type is delivery consolidation, its FatherCard is fetched next.
                    FunctionResult fr = Methods.GetByField(DIServerSession, "oBusinessPartners", "CardCode", DataDIServer.GetNodeValue(baseNode, "CardCode"));
                    XmlDocument bpDocument = fr.returnObject as XmlDocument;
                    string fatherCard = DataDIServer.GetNodeValue(bpDocument, "FatherCard");
                    if (DataDIServer.GetNodeValue(bpDocument, "FatherType") == "cDelivery_sum")
                    {
                        fr = Methods.GetByField(DIServerSession, "oBusinessPartners", "CardCode", fatherCard);
                        XmlDocument fatherCardDocument = fr.returnObject as XmlDocument;
                        DataDIServer.AppendChildNode(targetDocument, targetNode, "CardCode", DataDIServer.GetNodeValue(fatherCardDocument, "CardCode"));
                        DataDIServer.AppendChildNode(targetDocument, targetNode, "CardName", DataDIServer.GetNodeValue(fatherCardDocument, "CardName"));
                        DataDIServer.AppendChildNode(targetDocument, targetNode, "Address", DataDIServer.GetNodeValue(fatherCardDocument, "Address"));
                        DataDIServer.AppendChildNode(targetDocument, targetNode, "PayToCode", DataDIServer.GetNodeValue(fatherCardDocument, "BilltoDefault"));
                    }
                    else
                    {
                        DataDIServer.AppendChildNode(targetDocument, targetNode, "CardCode", DataDIServer.GetNodeValue(bpDocument, "CardCode"));
                        DataDIServer.AppendChildNode(targetDocument, targetNode, "CardName", DataDIServer.GetNodeValue(bpDocument, "CardName"));
                        DataDIServer.AppendChildNode(targetDocument, targetNode, "Address", DataDIServer.GetNodeValue(bpDocument, "Address"));
                        DataDIServer.AppendChildNode(targetDocument, targetNode, "PayToCode", DataDIServer.GetNodeValue(bpDocument, "BilltoDefault"));
                    }
                    DataDIServer.AppendChildNode(targetDocument, targetNode, "NumAtCard", DataDIServer.GetNodeValue(baseNode, "NumAtCard"));
                    DataDIServer.AppendChildNode(targetDocument, targetNode, "SalesPersonCode", DataDIServer.GetNodeValue(baseNode, "SalesPersonCode"));
                }
                else
                {
                    // Without partner merging, the header fields come straight from the source
                    // document, as listed below.
                    DataDIServer.AppendChildNode(targetDocument, targetNode, "CardCode", DataDIServer.GetNodeValue(baseNode, "CardCode"));
                    DataDIServer.AppendChildNode(targetDocument, targetNode, "CardName", DataDIServer.GetNodeValue(baseNode, "CardName"));
                    DataDIServer.AppendChildNode(targetDocument, targetNode, "Address", DataDIServer.GetNodeValue(baseNode, "Address"));
                    string shipToCode = DataDIServer.GetNodeValue(baseNode, "ShipToCode");
                    // Address2 is always copied unless DoNotCopyAddressIfDocHasShipTo is on; with
                    // that setting it is copied only when the source has no ShipToCode.
                    if (!avataxSettings.DoNotCopyAddressIfDocHasShipTo)
                        DataDIServer.AppendChildNode(targetDocument, targetNode, "Address2", DataDIServer.GetNodeValue(baseNode, "Address2"));
                    else
                    { if (string.IsNullOrEmpty(shipToCode)) DataDIServer.AppendChildNode(targetDocument, targetNode, "Address2", DataDIServer.GetNodeValue(baseNode, "Address2")); }
                    DataDIServer.AppendChildNode(targetDocument, targetNode, "AgentCode", DataDIServer.GetNodeValue(baseNode, "AgentCode"));
                    DataDIServer.AppendChildNode(targetDocument, targetNode, "BPChannelCode", DataDIServer.GetNodeValue(baseNode, "BPChannelCode"));
                    DataDIServer.AppendChildNode(targetDocument, targetNode, "BPChannelContact", DataDIServer.GetNodeValue(baseNode, "BPChannelContact"));
                    DataDIServer.AppendChildNode(targetDocument, targetNode, "CancelDate", DataDIServer.GetNodeValue(baseNode, "CancelDate"));
                    DataDIServer.AppendChildNode(targetDocument, targetNode, "ContactPersonCode", DataDIServer.GetNodeValue(baseNode, "ContactPersonCode"));
                    DataDIServer.AppendChildNode(targetDocument, targetNode, "DocCurrency", DataDIServer.GetNodeValue(baseNode, "DocCurrency"));
                    DataDIServer.AppendChildNode(targetDocument, targetNode, "FederalTaxID", DataDIServer.GetNodeValue(baseNode, "FederalTaxID"));
                    DataDIServer.AppendChildNode(targetDocument, targetNode, "NumAtCard", DataDIServer.GetNodeValue(baseNode, "NumAtCard"));
                    DataDIServer.AppendChildNode(targetDocument, targetNode, "PayToCode", DataDIServer.GetNodeValue(baseNode, "PayToCode"));
                    DataDIServer.AppendChildNode(targetDocument, targetNode, "Reference1", DataDIServer.GetNodeValue(baseNode, "Reference1"));
                    DataDIServer.AppendChildNode(targetDocument, targetNode, "Reference2", DataDIServer.GetNodeValue(baseNode, "Reference2"));
                    DataDIServer.AppendChildNode(targetDocument, targetNode, "RequriedDate", DataDIServer.GetNodeValue(baseNode, "RequriedDate"));
                    DataDIServer.AppendChildNode(targetDocument, targetNode, "SalesPersonCode", DataDIServer.GetNodeValue(baseNode, "SalesPersonCode"));
                    DataDIServer.AppendChildNode(targetDocument, targetNode, "ShipToCode", DataDIServer.GetNodeValue(baseNode, "ShipToCode"));
                    DataDIServer.AppendChildNode(targetDocument, targetNode, "TrackingNumber", DataDIServer.GetNodeValue(baseNode, "TrackingNumber"));
                    DataDIServer.AppendChildNode(targetDocument, targetNode, "TransportationCode", DataDIServer.GetNodeValue(baseNode, "TransportationCode"));
                    DataDIServer.AppendChildNode(targetDocument, targetNode, "UseShpdGoodsAct", DataDIServer.GetNodeValue(baseNode, "UseShpdGoodsAct"));
                }

                // Every header UDF (a name starting with "U_") from the source is copied, whether
                // or not documents are merged by partner.
                XmlNodeList udfNodes = baseNode.SelectNodes("./*[starts-with(name(), 'U_')]");

                // CopyNode is given the node name, so each UDF found in the source is copied
                // across by name.
                foreach (XmlNode udfNode in udfNodes)
                    DataDIServer.CopyNode(targetDocument, baseNode, targetNode, udfNode.Name);


                return new FunctionResult(true);
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                return new FunctionResult(ex);
            }
        }

        /// <summary>
        /// Turns the summed money discount into a header percentage of the target's line total.
        /// </summary>
        private static FunctionResult SetDiscount(Session session, AdminInfoModel adminInfo, XmlDocument targetDocument, decimal totalDiscount)
        {
            try
            {
                double discountLevel;
                // Example: a discount of 20 over lines summing 400 gives 20 × 100 / 400 = 5
                // percent. A line sum of zero or less gives 0 percent.
                double linesTotalSum = Convert.ToDouble(DataDIServer.GetLinesTotalSum(targetDocument));
                if (linesTotalSum > 0)
                    discountLevel = (Convert.ToDouble(totalDiscount) * 100) / linesTotalSum;
                else
                    discountLevel = 0;

                XmlNode targetNode = targetDocument.SelectSingleNode(".//*[local-name()='Document']");
                // The percent is written with the server culture's default number format.
                DataDIServer.AppendDirectChildNode(targetDocument, targetNode, "DiscountPercent", discountLevel.ToString());

                return new FunctionResult(true);
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                return new FunctionResult(ex);
            }
        }

        /// <summary>
        /// Removes the whole additional-expenses block from the target when its LineTotals add up
        /// to zero.
        /// </summary>
        private static FunctionResult CheckToRemoveExpenses(XmlDocument targetDocument)
        {
            try
            {
                XmlNode targetExpensesNode = targetDocument.SelectSingleNode(".//*[local-name()='DocumentAdditionalExpenses']");
                decimal expensesSum = 0;

                foreach (XmlNode node in targetExpensesNode.ChildNodes)
                    expensesSum += Convert.ToDecimal(DataDIServer.GetNodeValue(node, "LineTotal"));

                // The test is on the sum, so lines of 10 and -10 also remove the block, along with
                // both lines.
                if (expensesSum == 0)
                    targetExpensesNode.ParentNode.RemoveChild(targetExpensesNode);

                return new FunctionResult(true);
            }
            catch (Exception ex)
            { return new FunctionResult(ex); }
        }

        /// <summary>
        /// Works out a due date from a start date and the source document's payment-term fields
        /// StartFrom, ExtraDays and ExtraMonth.
        /// </summary>
        private static DateTime DueDateCalculate(DateTime baseDate, XmlNode baseDoc)
        {
            DateTime newDate = new DateTime();
            switch (DataDIServer.GetNodeValue(baseDoc, "StartFrom"))
            {
                case "":
                case "pdt_None":
                    // No start rule: the time of day is dropped and the date itself is kept.
                    newDate = new DateTime(baseDate.Year, baseDate.Month, baseDate.Day);
                    break;
                case "pdt_MonthStart":
                    // Month start means the first day of the following month. For example, any day
                    // in a 30-day month moves to the 1st of the next month.
                    newDate = new DateTime(baseDate.Year, baseDate.Month, 1);
                    newDate = newDate.AddMonths(1);
                    break;
                case "pdt_HalfMonth":
                    // Half month gives the 14th in February and the 15th in every other month, in
                    // the base date's own month.
                    if (baseDate.Month == 2)
                        newDate = new DateTime(baseDate.Year, baseDate.Month, 14);
                    else
                        newDate = new DateTime(baseDate.Year, baseDate.Month, 15);
                    break;
                case "pdt_MonthEnd":
                    newDate = new DateTime(baseDate.Year, baseDate.Month, 1);
                    // Month end is the last day of the base date's month: the first of next month
                    // minus one day.
                    newDate = newDate.AddMonths(1).AddDays(-1);
                    break;
            }

            // Both extras are read as integers from the source.
            int extraDays = Convert.ToInt32(DataDIServer.GetNodeValue(baseDoc, "ExtraDays"));
            int extraMonth = Convert.ToInt32(DataDIServer.GetNodeValue(baseDoc, "ExtraMonth"));

            // Days are added before months, so month end plus 10 days plus 1 month first reaches
            // the 10th of the next month and then moves one month further.
            newDate = newDate.AddDays(extraDays);
            newDate = newDate.AddMonths(extraMonth);

            return newDate;
        }

        /// <summary>
        /// Copies the source's AddressExtension block into the target header.
        /// </summary>
        private static FunctionResult SetAddressExtension (XmlDocument baseDoc, XmlDocument targetDoc)
        {
            try
            {
                XmlNode baseNode = baseDoc.SelectSingleNode("//*[local-name()='AddressExtension']");
                XmlNode targetNode = targetDoc.SelectSingleNode("//*[local-name()='Document']");

                try
                {
                    // The DocEntry inside the source address block is taken out first, so the
                    // target does not point at the source document; when it is absent, the failed
                    // removal is ignored. This edits the source XML itself, which is also the run
                    // document's SAPXmlDoc.
                    baseNode.RemoveChild(baseNode.SelectSingleNode(".//*[local-name()='DocEntry']"));
                } catch (Exception) { }

                // ImportNode with deep=true copies the whole address subtree into the target's
                // owner document before it is appended.
                XmlNode newNode = targetNode.OwnerDocument.ImportNode(baseNode, true);
                targetNode.AppendChild(newNode);

                return new FunctionResult(true);
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                Common.Log.Info(baseDoc.OuterXml);
                return new FunctionResult(ex);
            }
        }



        /// <summary>
        /// Copies the open lines of one source document into the target. Each line's quantity
        /// becomes its remaining open quantity, and a non-draft source's line is linked back
        /// through BaseEntry, BaseType and BaseLine.
        /// </summary>
        private static FunctionResult SetLines(AvataxSettings avataxSettings, bool baseIsDraft, XmlDocument baseDoc, XmlDocument targetDoc, Dictionary<int, int> linesToProcess)
        {
            try
            {
                XmlNode baseNode, targetNode, relatedNode;

                string targetDocType = DataDIServer.GetNodeValue(targetDoc, "DocType");

                relatedNode = baseDoc.SelectSingleNode("//*[local-name()='Document']");
                // BaseType is the source DocObjectCode, already turned into its number when the
                // document was fetched.
                string baseDocEntry = DataDIServer.GetNodeValue(relatedNode, "DocEntry");
                string baseDocType = DataDIServer.GetNodeValue(relatedNode, "DocObjectCode");

                baseNode = baseDoc.SelectSingleNode("//*[local-name()='DocumentLines']");
                targetNode = targetDoc.SelectSingleNode("//*[local-name()='DocumentLines']");
                
                foreach (XmlNode node in baseNode.ChildNodes)
                {
                    // Lines that are not open are skipped, so closed lines of a partly delivered
                    // source are not copied again.
                    if (DataDIServer.GetNodeValue(node, "LineStatus") != "bost_Open")
                        continue;
                    XmlNode newNode = targetDoc.ImportNode(node, true);
                    // Source-only fields such as DocEntry, DocNum, return and shipping values go
                    // through RemoveNodesValues before the copy is added to the target.
                    DataDIServer.RemoveNodesValues(newNode, "CCDNumbers");
                    DataDIServer.RemoveNodesValues(newNode, "COGSAccountCode");
                    DataDIServer.RemoveNodesValues(newNode, "DocEntry");
                    DataDIServer.RemoveNodesValues(newNode, "DocNum");
                    DataDIServer.RemoveNodesValues(newNode, "EnableReturnCost");
                    DataDIServer.RemoveNodesValues(newNode, "GeneratedAssets");
                    DataDIServer.RemoveNodesValues(newNode, "LineVendor");
                    DataDIServer.RemoveNodesValues(newNode, "ReturnCost");
                    DataDIServer.RemoveNodesValues(newNode, "ShipFromCode");
                    DataDIServer.RemoveNodesValues(newNode, "ShipFromDescription");
                    DataDIServer.RemoveNodesValues(newNode, "ExportProcesses");
                    DataDIServer.RemoveNodesValues(newNode, "OwnerCode");
                    DataDIServer.RemoveNodesValues(newNode, "ReturnAction");
                    DataDIServer.RemoveNodesValues(newNode, "ReturnReason");

                    // For example, a line ordered at 10 with 4 already delivered is copied with
                    // Quantity 6.
                    DataDIServer.SetNodeValue(newNode, "Quantity", DataDIServer.GetNodeValue(node, "RemainingOpenQuantity"));

                    targetNode.AppendChild(newNode);
                    // Lines merged from several source documents are numbered in the target's order.
                    DataDIServer.SetNodeValue(newNode, "LineNum", (targetNode.ChildNodes.Count - 1).ToString());

                    // Add extra nodes for new document if isn't a draft

                    if (! baseIsDraft)
                    {
                   
                        // Draft sources get no base links, so the new document does not refer back
                        // to a draft.
                        relatedNode = DataDIServer.AppendChildNode(targetDoc, newNode, "BaseEntry", baseDocEntry);
                        DataDIServer.RemoveNodeAttributes(relatedNode);

                        relatedNode = DataDIServer.AppendChildNode(targetDoc, newNode, "BaseType", baseDocType);
                        DataDIServer.RemoveNodeAttributes(relatedNode);

                        relatedNode = DataDIServer.AppendChildNode(targetDoc, newNode, "BaseLine", DataDIServer.GetNodeValue(node, "LineNum"));
                        DataDIServer.RemoveNodeAttributes(relatedNode);
                    }

                    // Maps the source LineNum to the target's line count after the append; a
                    // repeated source LineNum makes Dictionary.Add throw, which turns into a
                    // failed result.
                    linesToProcess.Add(Convert.ToInt32(DataDIServer.GetNodeValue(node,"LineNum")), targetNode.ChildNodes.Count);
                }

                return new FunctionResult(true);
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                return new FunctionResult(ex);
            }
        }

        /// <summary>
        /// Appends the source's special lines to the target. Each one gets the target's line count
        /// before the append as its LineNum, so numbering runs 0, 1, 2 across merged documents.
        /// </summary>
        private static FunctionResult CopySpecialLines(XmlDocument baseDoc, XmlDocument targetDoc)
        {
            try
            {
                XmlNode baseNode = baseDoc.SelectSingleNode("//*[local-name()='DocumentSpecialLines']");
                XmlNode targetNode = targetDoc.SelectSingleNode("//*[local-name()='DocumentSpecialLines']");

                foreach (XmlNode baseLine in baseNode.ChildNodes)
                {
                    XmlNode newNode = targetDoc.ImportNode(baseLine, true);
                    int lineNum = targetNode.ChildNodes.Count;
                    DataDIServer.SetMultipleNodesValues(newNode, "LineNum", lineNum.ToString());
                    targetNode.AppendChild(newNode);
                }

                return new FunctionResult(true);
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                return new FunctionResult(ex);
            }
        }

        /// <summary>
        /// Reads the target's base documents and a gross total from its XML. The total is lines
        /// plus line expenses and their taxes, plus line taxes, plus header expenses and their
        /// taxes, less the header discount percent.
        /// </summary>
        private static SapDocumentInfo DocumentInfoGet(XmlDocument doc)
        {
            double docTotal = 0;
            SapDocumentInfo sapDocumentInfo = new SapDocumentInfo();
            try
            {
                sapDocumentInfo.BaseLines = new List<SapDocumentBaseLine>();
                sapDocumentInfo.DocumentTotal = 0;
                XmlNode baseNode = doc.SelectSingleNode("//*[local-name()='DocumentLines']");

                foreach (XmlNode node in baseNode.ChildNodes)
                {

                    // Getting header & line total
                    if (int.TryParse(DataDIServer.GetNodeValue(node, "BaseEntry"), out int baseEntry) &&
                        int.TryParse(DataDIServer.GetNodeValue(node, "BaseType"), out int baseType))
                    {
                        // A line counts toward BaseLines only when both BaseEntry and BaseType
                        // parse as integers, so draft-sourced lines without links add nothing.
                        SapDocumentBaseLine baseLine = new SapDocumentBaseLine { BaseEntry = baseEntry, BaseType = baseType };
                        // Each base document pair of entry and type is listed once, however many
                        // lines come from it.
                        if (sapDocumentInfo.BaseLines.Where(x => x.BaseEntry == baseLine.BaseEntry && x.BaseType == baseLine.BaseType).Count() == 0)
                            sapDocumentInfo.BaseLines.Add(baseLine);
                    }

                    // Each tax row adds both TaxAmount and ExternalCalcTaxAmount.
                    docTotal += Convert.ToDouble(DataDIServer.GetNodeValue(node, "LineTotal"));

                    // Getting linebased freigths total
                    XmlNode lineAdditionalExpenses = node.SelectSingleNode(".//*[local-name()='DocumentLineAdditionalExpenses']");
                    // Every line is expected to have the line-expense and line-tax blocks; a
                    // missing one throws, which leads to the catch below.
                    foreach (XmlNode childNode in lineAdditionalExpenses.ChildNodes)
                    {
                        docTotal += Convert.ToDouble(DataDIServer.GetNodeValue(childNode, "LineTotal"));

                        // Getting taxes for based freigth
                        XmlNode expenseTaxNode = childNode.SelectSingleNode(".//*[local-name()='LineExpenseTaxJurisdictions']");
                        foreach (XmlNode child2Node in expenseTaxNode.ChildNodes)
                            docTotal += Convert.ToDouble(DataDIServer.GetNodeValue(child2Node, "TaxAmount")) +
                           Convert.ToDouble(DataDIServer.GetNodeValue(child2Node, "ExternalCalcTaxAmount"));
                    }
                    // Getting line taxes total
                    XmlNode lineTaxNode = node.SelectSingleNode(".//*[local-name()='LineTaxJurisdictions']");
                    foreach (XmlNode childNode in lineTaxNode.ChildNodes)
                        docTotal += Convert.ToDouble(DataDIServer.GetNodeValue(childNode, "TaxAmount")) +
                           Convert.ToDouble(DataDIServer.GetNodeValue(childNode, "ExternalCalcTaxAmount"));


                }

                // Getting header based freigths total
                XmlNode additionalExpensesNode = doc.SelectSingleNode("//*[local-name()='DocumentAdditionalExpenses']");
                // Header expenses may be missing, since CheckToRemoveExpenses can remove the whole
                // block, so this block and its tax rows are checked for null.
                if (additionalExpensesNode != null)
                {
                    foreach (XmlNode childNode in additionalExpensesNode.ChildNodes)
                    {
                        docTotal += Convert.ToDouble(DataDIServer.GetNodeValue(childNode, "LineTotal"));

                        // Getting taxes for based freigth
                        XmlNode expenseTaxNode = childNode.SelectSingleNode(".//*[local-name()='DocExpenseTaxJurisdictions']");
                        if (expenseTaxNode != null)
                            foreach (XmlNode child2Node in expenseTaxNode.ChildNodes)
                                docTotal += Convert.ToDouble(DataDIServer.GetNodeValue(child2Node, "TaxAmount")) +
                               Convert.ToDouble(DataDIServer.GetNodeValue(child2Node, "ExternalCalcTaxAmount"));
                    }
                }
                // Applying discount
                double discount = Convert.ToDouble(doc.SelectSingleNode("*/DiscountPercent").InnerText);
                // Example: a gross total of 1000 with DiscountPercent 5 gives 1000 − 50 = 950.
                double discountTotal = docTotal * discount / 100;
                docTotal -= discountTotal;
                sapDocumentInfo.DocumentTotal = docTotal;

                return sapDocumentInfo;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                // On error the total counted so far is returned with a success-shaped object, so
                // the caller sees no failure.
                sapDocumentInfo.DocumentTotal = docTotal;
                return sapDocumentInfo;
            }

        }

        /// <summary>
        /// Adds DownPaymentsToDraw entries for down payments tied to the base orders and base
        /// deliveries of an invoice or down payment target, drawing no more in all than the
        /// document total.
        /// </summary>
        private static FunctionResult SetDownPayments(Session session, AdminInfoModel adminInfo, DocGenRun run, XmlDocument targetDoc)
        {
            try
            {
                // Other target types take no down payments and return success unchanged.
                if (run.Params.TargetDocType != Valrabex.AvataxLogic.Models.Enums.SapDocType.Invoice && run.Params.TargetDocType != Valrabex.AvataxLogic.Models.Enums.SapDocType.DownPayment)
                {
                    return new FunctionResult(true);
                }
                string qry = "";
                FunctionResult dpQryRslt = new FunctionResult();
                // The document total from DocumentInfoGet is the most that can be drawn across all
                // down payments.
                SapDocumentInfo docInfo = DocumentInfoGet(targetDoc);

                double maxBalDueDraw = docInfo.DocumentTotal;

                // With no linked base documents there is nothing to look up, for example when
                // every source was a draft.
                if (docInfo.BaseLines.Count == 0) return new FunctionResult(true);

                // The DownPaymentsToDraw container is created when the target has none.
                XmlNode dpNode = targetDoc.SelectSingleNode("//*[local-name()='DownPaymentsToDraw']");
                if (dpNode == null)
                {
                    targetDoc.SelectSingleNode("//*[local-name()='Document']").AppendChild(targetDoc.CreateElement("DownPaymentsToDraw"));
                    dpNode = targetDoc.SelectSingleNode("//*[local-name()='DownPaymentsToDraw']");
                }

                // Downpayments for base order
                List<int> baseDocEntries = docInfo.BaseLines.Where(x => x.BaseType == (int)SAPbobsCOM.BoObjectTypes.oOrders).Select(x => x.BaseEntry).ToList();

                // Base orders are handled before base deliveries, so order down payments use up
                // the drawable balance first.
                if (baseDocEntries.Count()>0)
                {
                    // The base DocEntry numbers are joined with commas and placed into the stored
                    // query for the session's database type.
                    string docEntryList = string.Join(",", baseDocEntries);
                    qry = string.Format(DbQueries.Get(session.DataBaseType, "DownPaymentsGetFromOrder"), docEntryList);
                    dpQryRslt = Methods.Query(session, qry);
                    if (!dpQryRslt.succeed) return dpQryRslt;
                    XmlDocument dpDocument = dpQryRslt.returnObject as XmlDocument;
                    XmlNodeList rowNodes = dpDocument.SelectNodes("//*[local-name()='row']");

                    foreach (XmlNode node in rowNodes)
                    {
                        // Rows with a DocEntry of zero or less are skipped.
                        int dpDocEntry = Convert.ToInt32(DataDIServer.GetNodeValue(node, "DocEntry"));
                        if (dpDocEntry <= 0) continue;
                        XmlElement downPaymentToDraw = targetDoc.CreateElement("DownPaymentToDraw");
                        DataDIServer.AppendChildNode(targetDoc, downPaymentToDraw, "DocEntry", dpDocEntry.ToString());
                        double applyAmount;
                        // Each row draws the lesser of the remaining balance and its DPtotal.
                        // Example: a total of 1000 with down payments of 600 and 700 draws 600,
                        // then 400, then 0 for any later row.
                        if (maxBalDueDraw <= Convert.ToDouble(DataDIServer.GetNodeValue(node, "DPtotal"))) applyAmount = maxBalDueDraw;
                        else applyAmount = Convert.ToDouble(DataDIServer.GetNodeValue(node, "DPtotal"));
                        DataDIServer.AppendChildNode(targetDoc, downPaymentToDraw, "AmountToDraw", applyAmount.ToString());
                        maxBalDueDraw = maxBalDueDraw - applyAmount;
                        dpNode.AppendChild(downPaymentToDraw);
                    }
                }

                // Downpayments for base delivery
                baseDocEntries = docInfo.BaseLines.Where(x => x.BaseType == (int)SAPbobsCOM.BoObjectTypes.oDeliveryNotes).Select(x => x.BaseEntry).ToList();

                // Same draw as for orders, using the balance left after the order down payments.
                if (baseDocEntries.Count() > 0)
                {
                    string docEntryList = string.Join(",", baseDocEntries);
                    qry = string.Format(DbQueries.Get(session.DataBaseType, "DownPaymentsGetFromDelivery"), docEntryList);
                    dpQryRslt = Methods.Query(session, qry);
                    if (!dpQryRslt.succeed) return dpQryRslt;
                    XmlDocument dpDocument = dpQryRslt.returnObject as XmlDocument;
                    XmlNodeList rowNodes = dpDocument.SelectNodes("//*[local-name()='row']");

                    foreach (XmlNode node in rowNodes)
                    {
                        int dpDocEntry = Convert.ToInt32(DataDIServer.GetNodeValue(node, "DocEntry"));
                        if (dpDocEntry <= 0) { continue; }
                        XmlElement downPaymentToDraw = targetDoc.CreateElement("DownPaymentToDraw");
                        DataDIServer.AppendChildNode(targetDoc, downPaymentToDraw, "DocEntry", dpDocEntry.ToString());
                        double applyAmount;
                        if (maxBalDueDraw <= Convert.ToDouble(DataDIServer.GetNodeValue(node, "DPtotal"))) applyAmount = maxBalDueDraw;
                        else applyAmount = Convert.ToDouble(DataDIServer.GetNodeValue(node, "DPtotal"));
                        DataDIServer.AppendChildNode(targetDoc, downPaymentToDraw, "AmountToDraw", applyAmount.ToString());
                        maxBalDueDraw = maxBalDueDraw - applyAmount;
                        dpNode.AppendChild(downPaymentToDraw);
                    }
                }

                return new FunctionResult(true);
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                return new FunctionResult(ex);
            }
        }

        /// <summary>
        /// Maps a numeric DocObjectCode to the object name passed to CloseObject.
        /// </summary>
        public static string GetDocObjectNameByCode(string DocObjectCode)
        {
            switch (DocObjectCode)
            {
                case "13":
                    return "oInvoices"; 
                case "15":
                    return "oDeliveryNotes"; 
                case "16":
                    return "oReturns";
                case "17":
                    return "oOrders";
                case "23":
                    return "oQuotations";
                case "112":
                    return "oDrafts";
            }

            // Codes not listed give an empty string.
            return "";
        }

        /// <summary>
        /// Copies the open header expenses of one source document into the target, fills empty
        /// distribution rules from the expense master, then adds or updates a ShipEasy freight line
        /// when that feature is on.
        /// </summary>
        private static FunctionResult SetExpenses(Session session, AvataxSettings avataxSettings, bool baseIsDraft, List<AdditionalExpenseModel> freightsToExclude, List<AdditionalExpenseModel> additionalExpenses, XmlDocument baseDoc, XmlDocument targetDoc)
        {
            try
            {
                XmlNode baseNode, targetNode, relatedNode;

                relatedNode = baseDoc.SelectSingleNode("//*[local-name()='Document']");
                string baseDocEntry = DataDIServer.GetNodeValue(relatedNode, "DocEntry");
                string baseDocType = DataDIServer.GetNodeValue(relatedNode, "DocObjectCode");

                baseNode = baseDoc.SelectSingleNode(".//*[local-name()='DocumentAdditionalExpenses']");
                targetNode = targetDoc.SelectSingleNode(".//*[local-name()='DocumentAdditionalExpenses']");
                // A source without an expense block adds nothing, and the ShipEasy step is skipped
                // too, since this returns first.
                if (baseNode == null) { return new FunctionResult(true); }
                foreach (XmlNode node in baseNode.ChildNodes)
                {
                    XmlNode newNode;

                    // Only open expenses are copied.
                    if (DataDIServer.GetNodeValue(node, "Status") != "bost_Open")
                        continue;

                    newNode = targetDoc.ImportNode(node, true);
                    targetNode.AppendChild(newNode);

                    // As with lines, a draft source's expenses get no base links.
                    if (! baseIsDraft)
                    {
                        DataDIServer.AppendChildNode(targetDoc, newNode, "BaseDocEntry", baseDocEntry);
                        DataDIServer.AppendChildNode(targetDoc, newNode, "BaseDocType", baseDocType);
                        DataDIServer.AppendChildNode(targetDoc, newNode, "BaseDocLine", DataDIServer.GetNodeValue(node, "LineNum"));
                    }

                    // Renumbered to its position in the target, so expenses from merged documents
                    // run 0, 1, 2 in order.
                    int lineNum = targetNode.ChildNodes.Count - 1;
                    DataDIServer.SetMultipleNodesValues(newNode, "LineNum", lineNum.ToString());
                    DataDIServer.SetMultipleNodesValues(newNode, "LineNumber", lineNum.ToString());

                    // The expense master row is looked up by ExpenseCode and supplies any
                    // DistributionRule left empty on the line.
                    AdditionalExpenseModel expenseMod = additionalExpenses.Where(x => x.ExpnsCode == DataDIServer.GetNodeValue(newNode, "ExpenseCode")).FirstOrDefault();
                    if (string.IsNullOrEmpty(DataDIServer.GetNodeValue(newNode, "DistributionRule")))
                    {
                        relatedNode = DataDIServer.AppendChildNode(targetDoc, newNode, "DistributionRule", expenseMod.OcrCode);
                        DataDIServer.RemoveNodeAttributes(relatedNode);
                    }
                    if (string.IsNullOrEmpty(DataDIServer.GetNodeValue(newNode, "DistributionRule2")))
                    {
                        relatedNode = DataDIServer.AppendChildNode(targetDoc, newNode, "DistributionRule2", expenseMod.OcrCode2);
                        DataDIServer.RemoveNodeAttributes(relatedNode);
                    }
                    if (string.IsNullOrEmpty(DataDIServer.GetNodeValue(newNode, "DistributionRule3")))
                    {
                        relatedNode = DataDIServer.AppendChildNode(targetDoc, newNode, "DistributionRule3", expenseMod.OcrCode3);
                        DataDIServer.RemoveNodeAttributes(relatedNode);
                    }
                    if (string.IsNullOrEmpty(DataDIServer.GetNodeValue(newNode, "DistributionRule4")))
                    {
                        relatedNode = DataDIServer.AppendChildNode(targetDoc, newNode, "DistributionRule4", expenseMod.OcrCode4);
                        DataDIServer.RemoveNodeAttributes(relatedNode);
                    }
                    if (string.IsNullOrEmpty(DataDIServer.GetNodeValue(newNode, "DistributionRule5")))
                    {
                        relatedNode = DataDIServer.AppendChildNode(targetDoc, newNode, "DistributionRule5", expenseMod.OcrCode5);
                        DataDIServer.RemoveNodeAttributes(relatedNode);
                    }

                }

                // ADDs SHIP IF APPLIES
                if (avataxSettings.ShipEasyAddExpense && avataxSettings.ShipEasyFreight.Trim() != "")
                {
                    // The ShipEasy charge is read from the source header; when it does not parse
                    // as a number, no freight line is added.
                    XmlNode docNode = baseDoc.SelectSingleNode("//*[local-name()='Document']");
                    double shipEasyCharge;
                    if (double.TryParse(DataDIServer.GetNodeValue(docNode, "U_TWBS_UPSExpense"), out shipEasyCharge))
                    {
                        // Counted as free unless the free-ship field is "N", so an empty value
                        // also counts as free.
                        bool shipFree = (DataDIServer.GetNodeValue(docNode, "U_TWBS_UPS_FreeShp").Trim().ToUpper() == "N" ? false : true);
                        // A free shipment is still added unless ShipEasyExcludeIfFree is set; only
                        // a charged shipment gets ShipEasyCost added to the charge.
                        if (!shipFree || (shipFree && (!avataxSettings.ShipEasyExcludeIfFree)))
                        {
                            if (!shipFree)
                                shipEasyCharge += avataxSettings.ShipEasyCost;
                            int lineNumSE = 0;
                            bool seAlreadyExists = false;
                            XmlNode shipNode = null;

                            targetNode = targetDoc.SelectSingleNode(".//*[local-name()='DocumentAdditionalExpenses']");

                            foreach (XmlNode nodeSE in targetNode.ChildNodes)
                            {
                                if (int.TryParse(DataDIServer.GetNodeValue(nodeSE, "LineNum"), out int currentLineNum))
                                    if (currentLineNum >= lineNumSE)
                                        lineNumSE = currentLineNum + 1;
                                if (DataDIServer.GetNodeValue(nodeSE, "ExpenseCode") == avataxSettings.ShipEasyFreight)
                                {
                                    shipNode = nodeSE;
                                    seAlreadyExists = true;
                                    break;
                                }
                            }
                            // A new line gets the Avatax tax code and an empty tax-jurisdiction
                            // block.
                            if (!seAlreadyExists)
                            {
                                shipNode = targetDoc.CreateElement("DocumentAdditionalExpense");
                                targetNode.AppendChild(shipNode);
                                DataDIServer.AppendChildNode(targetDoc, shipNode, "ExpenseCode", avataxSettings.ShipEasyFreight);
                                DataDIServer.AppendChildNode(targetDoc, shipNode, "LineNum", lineNumSE.ToString());
                                DataDIServer.AppendChildNode(targetDoc, shipNode, "TaxCode", avataxSettings.AvataxTaxCode);
                                shipNode.AppendChild(targetDoc.CreateElement("DocExpenseTaxJurisdictions"));
                            }
                            // The charge is written on the ShipEasy line whether it was new or
                            // already there.
                            DataDIServer.AppendChildNode(targetDoc, shipNode, "LineTotal", shipEasyCharge.ToString());
                            AdditionalExpenseModel expenseMod = additionalExpenses.Where(x => x.ExpnsCode == avataxSettings.ShipEasyFreight).FirstOrDefault();
                            if (string.IsNullOrEmpty(DataDIServer.GetNodeValue(shipNode, "DistributionRule")))
                            {
                                relatedNode = DataDIServer.AppendChildNode(targetDoc, shipNode, "DistributionRule", expenseMod.OcrCode);
                                DataDIServer.RemoveNodeAttributes(relatedNode);
                            }
                            if (string.IsNullOrEmpty(DataDIServer.GetNodeValue(shipNode, "DistributionRule2")))
                            {
                                relatedNode = DataDIServer.AppendChildNode(targetDoc, shipNode, "DistributionRule2", expenseMod.OcrCode2);
                                DataDIServer.RemoveNodeAttributes(relatedNode); 
                            }
                            if (string.IsNullOrEmpty(DataDIServer.GetNodeValue(shipNode, "DistributionRule3")))
                            {
                                relatedNode = DataDIServer.AppendChildNode(targetDoc, shipNode, "DistributionRule3", expenseMod.OcrCode3);
                                DataDIServer.RemoveNodeAttributes(relatedNode);
                            }
                            if (string.IsNullOrEmpty(DataDIServer.GetNodeValue(shipNode, "DistributionRule4")))
                            {
                                relatedNode = DataDIServer.AppendChildNode(targetDoc, shipNode, "DistributionRule4", expenseMod.OcrCode4);
                                DataDIServer.RemoveNodeAttributes(relatedNode);
                            }
                            if (string.IsNullOrEmpty(DataDIServer.GetNodeValue(shipNode, "DistributionRule5")))
                            {
                                relatedNode = DataDIServer.AppendChildNode(targetDoc, shipNode, "DistributionRule5", expenseMod.OcrCode5);
                                DataDIServer.RemoveNodeAttributes(relatedNode);
                            }

                            // APPLIES SHIPEASY DIMENSION-----------------------------------
                            if (avataxSettings.ShipEasyDimLocation > 0 && !string.IsNullOrEmpty(avataxSettings.ShipEasyDimLocationFromCRD1Field))
                            {
                                // Location 1 uses "DistributionRule" and higher values add their
                                // number, so location 3 gives "DistributionRule3".
                                string distributionRuleName = "DistributionRule";
                                if (avataxSettings.ShipEasyDimLocation > 1) distributionRuleName = distributionRuleName + avataxSettings.ShipEasyDimLocation.ToString();
                                string CardCode = DataDIServer.GetNodeValue(targetDoc, "CardCode");
                                string ShiptoCode = DataDIServer.GetNodeValue(targetDoc, "ShipToCode");
                                // The dimension value comes from the partner's ship-to address
                                // row, by CardCode and ShipToCode already in the target; a failed
                                // lookup fails the whole expense step.
                                FunctionResult fr = DataDIServer.BusinessPartnerAddressGetField(session, avataxSettings.ShipEasyDimLocationFromCRD1Field, CardCode, ShiptoCode, "S");
                                if (!fr.succeed) { return fr; }
                                relatedNode = DataDIServer.AppendChildNode(targetDoc, shipNode, distributionRuleName, fr.returnObject.ToString());
                                DataDIServer.RemoveNodeAttributes(relatedNode);


                            }
                        }
                    }
                }
                return new FunctionResult(true);
            }
            catch (Exception ex)
            {
                return new FunctionResult(ex);
            }
        }

        /// <summary>
        /// Adds the ShipVia freight charge for one source document to the target's expenses, only
        /// when AddFreight is set and the target type matches the GetFreightOn setting.
        /// </summary>
        private static FunctionResult ShipViaLbsiIntegration(Session session, AvataxSettings avataxSettings, ShipViaLbsiParamsModel shipViaParams, XmlDocument baseDoc, XmlDocument targetDoc)
        {
            try
            {
                FunctionResult fr = new FunctionResult(true);

                // AddFreight off means success with no change.
                if (!shipViaParams.AddFreight) { return fr;  }

                XmlNode baseNode;
                XmlNode targetNode = targetDoc.SelectSingleNode("//*[local-name()='Document']");
                string targetDocObjectCode = DataDIServer.GetNodeValue(targetNode, "DocObjectCode");

                baseNode = baseDoc.SelectSingleNode("//*[local-name()='Document']");
                int docNum = Convert.ToInt32(DataDIServer.GetNodeValue(baseNode, "DocNum"));
                string baseDocObjectCode = DataDIServer.GetNodeValue(baseNode, "DocObjectCode");

                // "INV" applies only to invoice targets (13) and "DO" only to delivery targets
                // (15); any other value adds no freight.
                switch (shipViaParams.GetFreightOn.ToUpper())
                {
                    case "INV":
                        if (targetDocObjectCode != "13") 
                            return fr;
                        break;
                    case "DO":
                        if (targetDocObjectCode != "15")
                            return fr;
                        break;
                    default:
                        return fr;
                }

                // The time of day as HHmmssfff serves as a key for the stored procedure's rows.
                // For example, 14:05:09.123 gives 140509123, and the largest value, 235959999,
                // fits in an int.
                int spSessionCode = Convert.ToInt32(DateTime.Now.ToString("HHmmssfff"));
                fr = DataDIServer.ShipViaExecuteSPReturnHandling(session, docNum, baseDocObjectCode, spSessionCode);
                if (!fr.succeed) { return fr; }
                
                fr = DataDIServer.ShipViaLbsiExpenseChargeGet(session, spSessionCode);
                if (!fr.succeed) { return fr; }
                ShipViaExpenseChargeModel expenseCharge = fr.returnObject as ShipViaExpenseChargeModel;

                // The charge rows are deleted after reading; the result of the delete is not
                // checked.
                fr = DataDIServer.ShipViaLbsiExpenseChargeDelete(session, spSessionCode);

                // GETS SHIP VIA TOTAL
                XmlNode documentNode = targetDoc.SelectSingleNode("//*[local-name()='Document']");
                double newFreightTotal;
                // Freight terms "PPDA" charge the freight plus the handling charge; any other term
                // charges handling only. Both values are read from the target header.
                if (DataDIServer.GetNodeValue(documentNode, "U_LBSIFrtTrm").Trim().ToUpper() == "PPDA")
                    newFreightTotal = expenseCharge.ExpenseCharge + Convert.ToDouble(DataDIServer.GetNodeValue(documentNode, "U_LBSIHndChg"));
                else
                    newFreightTotal = Convert.ToDouble(DataDIServer.GetNodeValue(documentNode, "U_LBSIHndChg"));

                // BUILDs EXPENSE NODE
                int lineNum = 0;
                bool exists = false;
                XmlNode expenseNode = null;

                targetNode = targetDoc.SelectSingleNode(".//*[local-name()='DocumentAdditionalExpenses']");

                // Finds an existing line with the ShipVia expense code, or else works out the next
                // LineNum after the highest seen.
                foreach (XmlNode node in targetNode.ChildNodes)
                {
                    if (int.TryParse(DataDIServer.GetNodeValue(node, "LineNum"), out int currentLineNum))
                        if (currentLineNum >= lineNum)
                            lineNum = currentLineNum + 1;
                    if (DataDIServer.GetNodeValue(node, "ExpenseCode") == expenseCharge.ExpenseCode)
                    {
                        expenseNode = node;
                        exists = true;
                        break;
                    }
                }

                // A new line gets the Avatax tax code and an empty tax-jurisdiction block, like
                // the ShipEasy line.
                if (!exists)
                {
                    expenseNode = targetDoc.CreateElement("DocumentAdditionalExpense");
                    targetNode.AppendChild(expenseNode);
                    DataDIServer.AppendChildNode(targetDoc, expenseNode, "ExpenseCode", expenseCharge.ExpenseCode);
                    DataDIServer.AppendChildNode(targetDoc, expenseNode, "LineNum", lineNum.ToString());
                    DataDIServer.AppendChildNode(targetDoc, expenseNode, "TaxCode", avataxSettings.AvataxTaxCode);
                    expenseNode.AppendChild(targetDoc.CreateElement("DocExpenseTaxJurisdictions"));
                }

                // The computed total is written on the line, whether it was new or already there.
                DataDIServer.AppendChildNode(targetDoc, expenseNode, "LineTotal", newFreightTotal.ToString());

                return new FunctionResult(true);
            }
            catch (Exception ex)
            {
                return new FunctionResult(ex);
            }
        }

        /// <summary>
        /// Adds the numeric value of a source header UDF to a target freight line, creating that
        /// line when the target has none with the given expense code.
        /// </summary>
        private static FunctionResult CopyUdfToFreight(XmlDocument baseDoc, XmlDocument targetDoc, AvataxSettings avataxSettings, List<AdditionalExpenseModel> additionalExpenses, string baseUdf, string targetFreight)
        {
            FunctionResult fr = new FunctionResult();
            int lineNum = 0;
            // Starting at -1 means a target with no expense lines gives the new line LineNum 0.
            int maxLineNum = -1;
            try
            {
                XmlNode baseNode = baseDoc.SelectSingleNode("//*[local-name()='Document']");
                // The UDF name is given without its "U_" prefix; a value of zero or less leaves
                // the target unchanged.
                double baseUdfValue = Convert.ToDouble(DataDIServer.GetNodeValue(baseNode, "U_" + baseUdf));
                if (baseUdfValue <= 0)
                {
                    fr.SetSucceed();
                    return fr;
                }

                XmlNode targetNode = targetDoc.SelectSingleNode("//*[local-name()='DocumentAdditionalExpenses']");
                bool exists = false;

                // The highest LineNum is needed only when no matching line exists, and in that
                // case every line has been scanned.
                foreach (XmlNode node in targetNode.ChildNodes)
                {
                    if (DataDIServer.GetNodeValue(node, "LineNum") != null)
                    {
                        if (int.TryParse(DataDIServer.GetNodeValue(node, "LineNum"), out int currentLineNum))
                            if (currentLineNum > maxLineNum)
                                maxLineNum = currentLineNum;
                    }
                    if (DataDIServer.GetNodeValue(node, "ExpenseCode") == targetFreight.ToString())
                    {
                        double freightValue = Convert.ToDouble(DataDIServer.GetNodeValue(node, "LineTotal"));
                        // Example: an existing line of 25 and a UDF value of 10 become 35, and the
                        // Remarks get ". From UDF" and the UDF name added.
                        DataDIServer.SetNodeValue(node, "LineTotal", (freightValue + baseUdfValue).ToString());
                        string remarks = string.Format("{0}. From UDF {1}", DataDIServer.GetNodeValue(node, "Remarks"), baseUdf);
                        DataDIServer.SetNodeValue(node, "Remarks", remarks);
                        exists = true;
                        break;
                    }
                }
                if (!exists)
                {
                    // With lines numbered 0, 1 and 2, the new freight line gets 3.
                    lineNum = maxLineNum + 1;
                    XmlElement newNode = targetDoc.CreateElement("DocumentAdditionalExpense");
                    targetNode.AppendChild(newNode);
                    DataDIServer.AppendChildNode(targetDoc, newNode, "ExpenseCode", targetFreight.ToString());
                    DataDIServer.AppendChildNode(targetDoc, newNode, "LineNum", lineNum.ToString());
                    // The tax code follows how tax results are written to the document: the
                    // external tax code for SAPExternalTax, otherwise the Avatax tax code.
                    if (avataxSettings.TaxResultToDocumentAs == AvataxSettingsModel.TaxResultToDocumentAsEnum.SAPExternalTax)
                        DataDIServer.AppendChildNode(targetDoc, newNode, "TaxCode", avataxSettings.ExternalTaxCode);
                    else
                        DataDIServer.AppendChildNode(targetDoc, newNode, "TaxCode", avataxSettings.AvataxTaxCode);
                    DataDIServer.AppendChildNode(targetDoc, newNode, "LineTotal", baseUdfValue.ToString());
                    string remarks = string.Format("From UDF {0}", baseUdf);
                    DataDIServer.AppendChildNode(targetDoc, newNode, "Remarks", remarks);
                }
                fr.SetSucceed();
                return fr;
            }
            catch(Exception ex)
            {
                fr.SetFailed(ex);
                return fr;
            }
        }



        /// <summary>
        /// Decides whether a second document merges into the target built from the first; the
        /// boolean goes through FunctionResult.SetSucceed. Exceptions are passed on to the caller.
        /// </summary>
        private static FunctionResult IsDocToConsolidate(DocGenRunParamsModel runParams, XmlDocument firstDoc, XmlDocument secondDoc)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                // The same XML object always counts as mergeable.
                if (firstDoc == secondDoc)
                { 
                    fr.SetSucceed(true);
                    return fr;
                }

                // With any consolidation option on, documents of one partner merge; the ship-to and
                // the customer reference must match too when their options are on.
                Func<string, bool> same = field => DataDIServer.GetDirectNodeValue(firstDoc.SelectSingleNode("//*[local-name()='Document']"), field) == DataDIServer.GetDirectNodeValue(secondDoc.SelectSingleNode("//*[local-name()='Document']"), field);
                // Example: with only ConsolidateShipTo on, two documents of one partner merge only
                // when their ShipToCode values are equal. With every option off, nothing merges.
                fr.SetSucceed((runParams.ConsolidateDefault || runParams.ConsolidateBP || runParams.ConsolidateShipTo || runParams.ConsolidateNumAtCard) && same("CardCode")
                    && (!runParams.ConsolidateShipTo || same("ShipToCode")) && (!runParams.ConsolidateNumAtCard || same("NumAtCard")));
                return fr;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
