/*
 * Recalculates tax for existing SAP documents listed in a document-generation run and writes each
 * recalculated document back through the SAP DI Server. The single method first marks the run in
 * process, loads Avatax settings, and uses one DI Server session to read admin info, company info
 * and the freights to exclude. It then loads the run's documents and loops while any is Pending or
 * InProcess, checking for a stop request on each pass. For every pending document it opens its own
 * session, fetches the document XML unless it is already held, calculates tax, updates the
 * document in SAP, and records the outcome on the document and the run.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using Valrabex.AvataxLogic.Models;
using Valrabex.AvataxLogic.Models.Enums;
using Valrabex.Common;
using Avatax.Biz.Models;

namespace Avatax.Biz.DIServer
{
    public class DIServerDocTaxCalculation
    {
        /// <summary>
        /// Progress is reported through run.SetStatusDesc, and failures are recorded with
        /// run.SetResultError. The returned FunctionResult is the result of whichever step ended
        /// processing. The setup lookups share one session, which is logged out on each of their
        /// failure paths.
        /// </summary>
        public static async Task<FunctionResult> ProcessDocTaxCalculationRun(DocGenRun run)
        {
            FunctionResult fr = new FunctionResult();
            AvataxSettings avataxSettings;
            AdminInfoModel adminInfo;
            SapCompanyInfoModel sapCompanyInfo;
            List<AdditionalExpenseModel> freightsToExclude;
            TaxCalculationModel taxCalculation;
            // Declared outside the loop, so a non-draft document whose type has no case in the
            // switch below keeps the service chosen for the previous document, or OrdersService on
            // the first.
            Methods.DiService service = Methods.DiService.OrdersService;
            // Starts as null so the catch block can call Logout even when the exception happens
            // before any login.
            Session DIServerSession = null;

            try
            {
                //Change status of the run
                fr = run.SetInProcess();
                if (!fr.succeed)
                {
                    run.SetResultError(fr.error);
                    return fr;
                }


                //Get Settings for Avatax
                run.SetStatusDesc("Getting Avatax settings");
                fr = await AvataxSettings.Get();
                if (!fr.succeed) { run.SetResultError(fr.error); return fr; }
                // The settings call returns an ExpandoObject whose Settings member holds the
                // AvataxSettings; the dynamic access is resolved at run time.
                dynamic res = fr.returnObject as ExpandoObject;
                avataxSettings = res.Settings as AvataxSettings;

                //Get Session for SAP DI Server
                run.SetStatusDesc("Getting DIServer session");
                // This first session serves only the setup lookups below; it is logged out just
                // before per-document processing starts.
                fr = Auth.Login();
                if (!fr.succeed)
                {
                    run.SetResultError(fr.error);
                    return fr;
                }

                DIServerSession = fr.returnObject as Session;


                //Get Admin Info
                fr = DataDIServer.AdminInfoGet(DIServerSession);
                if (!fr.succeed) { run.SetResultError(fr.error); Auth.Logout(DIServerSession); return fr; }
                adminInfo = fr.returnObject as AdminInfoModel;



                //Get SAP Company info
                fr = DataDIServer.SapCompanyInfoGetDIServer(DIServerSession);
                if (!fr.succeed) { run.SetResultError(fr.error); Auth.Logout(DIServerSession); return fr; }
                sapCompanyInfo = fr.returnObject as SapCompanyInfoModel;

                
                //Get Freights to exclude
                run.SetStatusDesc("Initializing run documents");
                fr = DIServerCommon.FreightsToExcludeGet(DIServerSession, avataxSettings);
                if (!fr.succeed)
                {
                    run.SetResultError(fr.error);
                    Auth.Logout(DIServerSession);
                    return fr;
                }
                freightsToExclude = fr.returnObject as List<AdditionalExpenseModel>;



                //Get all documents
                fr = DocGenRun.DocumentsGet(run.Id, "any");
                if (!fr.succeed)
                {
                    run.SetResultError(fr.error);
                    Auth.Logout(DIServerSession);
                    return fr;
                }

                // The list is loaded once, and the while condition re-reads the in-memory Status
                // of these objects. The loop ends only when every document has left Pending and
                // InProcess, either through Succeed or through doc.SetResultError.
                List<DocGenRunDoc> documents = fr.returnObject as List<DocGenRunDoc>;

                //Process loop
                while (((documents.Where(x => x.Status == DocGenRunDocModel.DocGenRunDocStatus.Pending | x.Status == DocGenRunDocModel.DocGenRunDocStatus.InProcess)).Count()) > 0)
                {
                    //Change the InProcess documents to Pending
                    (from x in documents where x.Status == DocGenRunDocModel.DocGenRunDocStatus.InProcess select x).ToList().ForEach(x => { x.Status = DocGenRunDocModel.DocGenRunDocStatus.Pending; x.UpdateStatus(); });

                    //Refresh document status list
                    run.RefreshStatus();

                    //Check if run is cancelled
                    if (run.Status == DocGenRunModel.DocGenRunProcessStatus.Stopped)
                    {
                        // Returns the last FunctionResult unchanged rather than a failure, so a
                        // stopped run is not reported as an error.
                        run.SetResultStopped("Run stopped");
                        return fr;
                    }

                    // Where is deferred, so each document is tested as the foreach reaches it, and
                    // only the ones still Pending at that moment are processed.
                    IEnumerable<DocGenRunDoc> pendingDocs = documents.Where(x => x.Status == DocGenRunDocModel.DocGenRunDocStatus.Pending);

                    //Logout from DI Server
                    fr = Auth.Logout(DIServerSession);

                    //Process tax calcs
                    foreach (DocGenRunDoc doc in pendingDocs)
                    {
                        run.SetStatusDesc($"Processing document {doc.BaseDocTypeDesc} Num {doc.BaseDocNum}");
                        // Marking the document InProcess before any work means that a document
                        // left unfinished is reset to Pending at the top of the next pass and
                        // processed again.
                        doc.Status = DocGenRunDocModel.DocGenRunDocStatus.InProcess;
                        doc.UpdateStatus();

                        //Get Session for SAP DI Server
                        run.SetStatusDesc("Getting DIServer session");
                        // Each document gets its own session. A login failure here ends the whole
                        // run as an error, and the remaining documents are not processed.
                        fr = Auth.Login();
                        if (!fr.succeed)
                        {
                            run.SetResultError(fr.error);
                            return fr;
                        }

                        DIServerSession = fr.returnObject as Session;


                        // Drafts always go through DraftsService whatever their base type;
                        // otherwise the base type picks the matching service.
                        if (doc.BaseIsDraft) service = Methods.DiService.DraftsService; else
                            switch (doc.BaseDocType)
                            {
                                case SapDocType.SalesInvoice: { service = Methods.DiService.InvoicesService; break; }
                                case SapDocType.DeliveryNote: { service = Methods.DiService.DeliveryNotesService; break; }
                                case SapDocType.SalesOrder: { service = Methods.DiService.OrdersService; break; }
                                case SapDocType.Quotation: { service = Methods.DiService.QuotationsService; break; }
                                case SapDocType.Return: { service = Methods.DiService.ReturnsService; break; }
                            }

                        //Validate the XML document
                        if (doc.SAPXmlDoc == null)
                        {
                            //Get the SAP document
                            run.SetStatusDesc($"Getting SAP Document {doc.BaseDocTypeDesc} Num {doc.BaseDocNum}");

                            // On a failed fetch the document is marked in error and skipped, and
                            // its session is logged out before continuing.
                            fr = Methods.ServiceGetByDocEntry(DIServerSession, service, doc.BaseDocEntry.ToString());
                            if (!fr.succeed)
                            {
                                doc.SetResultError(fr.error);
                                Auth.Logout(DIServerSession);
                                continue;
                            }

                            // The response is narrowed to its Document element, reloaded as the
                            // root, and passed through RemoveXmlns. The result is kept on the
                            // document, so a later pass reuses it without fetching again.
                            doc.SAPXmlDoc = fr.returnObject as XmlDocument;
                            doc.SAPXmlDoc.LoadXml(doc.SAPXmlDoc.SelectSingleNode("//*[name()='Document']").OuterXml);
                            doc.SAPXmlDoc = DIServerCommon.RemoveXmlns(doc.SAPXmlDoc.OuterXml);
                        }


                        //Calculate the tax
                        run.SetStatusDesc("Calulating tax for document");
                        // The discount total is read from the same XML before the call. That same
                        // XmlDocument object is what ServiceUpdate sends back to SAP below.
                        fr = DIServerAvataxCalculation.CalculateTax(DIServerSession, true, false, false, true, avataxSettings, adminInfo, sapCompanyInfo, freightsToExclude, doc.SAPXmlDoc, DataDIServer.GetDocumentDiscountTotal(doc.SAPXmlDoc), null);
                        if (!fr.succeed)
                        {
                            doc.SetResultError(fr.error);
                            // Stats are refreshed here because continue skips the
                            // UpdateDocumentStats call after the update step.
                            run.UpdateDocumentStats();
                            Auth.Logout(DIServerSession);
                            continue;
                        }
                        taxCalculation = fr.returnObject as TaxCalculationModel;
                        doc.SetTaxResult(taxCalculation);

                        //Update the document in SAP
                        run.SetStatusDesc("Updating SAP document");
                        fr = Methods.ServiceUpdate(DIServerSession, service, doc.SAPXmlDoc);
                        if (fr.succeed)
                        {
                            // The existing SAP document is updated in place, so the target fields
                            // copy the base entry, number and date.
                            doc.TargetDocEntry = doc.BaseDocEntry;
                            doc.TargetDocNum = doc.BaseDocNum;
                            doc.TargetDocDate = doc.BaseDocDate;
                            doc.Draft = run.Params.Draft;
                            doc.Status = DocGenRunDocModel.DocGenRunDocStatus.Succeed;
                            doc.Result = "Document processed";
                            // The else binds to the inner if. A failed calculation sets TaxTotal
                            // to 0, while a null calculation leaves TaxTotal as it was.
                            if (taxCalculation != null) if (taxCalculation.Succeed) doc.TaxTotal = Convert.ToDouble(taxCalculation.Response.totalTax); else doc.TaxTotal = 0;

                            // There is no case for Return, so returns keep whatever
                            // TargetDocTypeDesc they already had.
                            switch (doc.TargetDocType)
                            {
                                case SapDocType.SalesInvoice: { doc.TargetDocTypeDesc = "AR Invoice"; break; }
                                case SapDocType.DeliveryNote: { doc.TargetDocTypeDesc = "Delivery Note"; break; }
                                case SapDocType.SalesOrder: { doc.TargetDocTypeDesc = "Sales Order"; break; }
                                case SapDocType.Quotation: { doc.TargetDocTypeDesc = "Quotation"; break; }
                            }
                            doc.UpdateResult();
                        }
                        else
                        {
                            // A non-null returnObject is treated as SAP's XML error reply. The
                            // text of the first child of env:Reason is used, or the Reason node's
                            // own text if it has no children, and "DI Server error" if there is no
                            // Reason node.
                            if (fr.returnObject != null)
                            {
                                //Error from SAP
                                string errorDesc = "DI Server error";
                                XmlDocument retError = new XmlDocument();
                                retError.LoadXml(fr.returnObject.ToString());

                                // name() compares the prefixed name, so this matches only when the
                                // reply uses the literal env prefix.
                                XmlNode node = retError.SelectSingleNode("//*[name()='env:Reason']");
                                if (node != null) if (node.ChildNodes.Count > 0) node = node.ChildNodes[0];
                                if (node != null) errorDesc = node.InnerText;
                                
                                doc.SetResultError("SAP DI Server: " + errorDesc);
                            }
                            else
                                doc.SetResultError(fr.error);
                        }
                        // Runs after both update outcomes, so run statistics include this document
                        // before its session is closed.
                        run.UpdateDocumentStats();


                        //Close session with DI Server
                        fr = Auth.Logout(DIServerSession);

                    }
                }

                //Finish process
                run.SetResultCompleted();
                // Only reached when no Pending or InProcess document is left; fr at this point
                // holds the last Logout result, and it is then marked succeeded.
                fr.SetSucceed();
                return fr;

            }
            catch (Exception ex)
            {
                // Any exception ends the whole run as an error. DIServerSession may still be null
                // at this point, or may already have been logged out.
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                run.SetResultError(fr.error);
                Auth.Logout(DIServerSession);
                return fr;
            }
        }
    }
}
