/*
 * Calculates tax for one stored document run, through whichever SAP interface is configured, and
 * returns the result as a TaxCalculationStringModel. CalculateTax reads the interface mode from
 * settings and hands the document id to either the DI Server path or the Service Layer path. Both
 * paths load the run document and the Avatax settings first, then fetch or resolve the SAP base
 * document, and finally run the calculation. Every step returns a FunctionResult, and the first
 * failed step ends the method with that result. Exceptions are logged and returned as a failed
 * result instead of being thrown.
 */
using System;
using System.Xml;
using System.Threading.Tasks;
using Valrabex.Common;
using Valrabex.AvataxLogic;
using Valrabex.AvataxLogic.Models;
using Valrabex.AvataxLogic.Models.Enums;
using Avatax.Biz.DIServer;
using Avatax.Biz.Models;
using SAPbobsCOM;

namespace Avatax.Biz
{
    public class Avatax
    {
        /// <summary>
        /// Any mode other than DIServer, including a value added to the enum later, goes to the
        /// Service Layer path.
        /// </summary>
        public static async Task<FunctionResult> CalculateTax(string docId)
        {
            var fr = new FunctionResult();
            try
            {
                // SapInterfaceModeGet inserts a settings document when none exists, so a mode
                // comes back even on an empty collection.
                fr = Settings.SapInterfaceModeGet();
                if(!fr.succeed) return fr;
                var mode = (AppSapInterface) fr.returnObject;
                switch (mode)
                {
                    case AppSapInterface.DIServer:
                        return await CalculateTaxDIServer(docId);
                    default:
                        return await CalculateTaxServiceLayer(docId);
                }
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }
        
        /// <summary>
        /// Loads the run document, then pushes both global and Avatax settings into the logic
        /// library before asking it to calculate and save the tax.
        /// </summary>
        public static async Task<FunctionResult> CalculateTaxServiceLayer(string docId)
        {
            var fr = new FunctionResult();
            try
            {
                fr = DocGenRun.DocumentGetOne(docId);
                if (!fr.succeed) return fr;
                
                var doc = fr.returnObject as DocGenRunDoc;
                
                fr = AvataxSettings.GetBasicSettings();
                if (!fr.succeed) return fr;

                // GetBasicSettings can succeed while returning nothing when Avatax has never been
                // configured, so a null result is turned into a failure here.
                if (fr.returnObject == null)
                {
                    fr.SetFailed("No avatax settings found. Configure it from avatax settings");
                    return fr;
                }
                
                var avataxSettings = fr.returnObject as AvataxSettings;

                // Both setters must run before CalculateAndSaveTax at the call below, because that
                // call works from the library's static settings and not from values passed in.
                Settings.SetAvataxLogicGlobalSettings();
                avataxSettings.SetAvataxLogicSettings();
                
                var docType = doc.SAPBaseDocType;

                // A base document that is still a draft is addressed as oDrafts. For example, a
                // draft order with BaseDocEntry 12 is calculated as draft 12, not as order 12.
                if (doc.BaseIsDraft)
                    docType = BoObjectTypes.oDrafts;
                
                fr = await TaxBizServiceLayer.CalculateAndSaveTax(doc.BaseDocEntry, docType, 
                    false, false, true, false, false, false, "0",true, true);
                if (!fr.succeed) return fr;
                
                var taxCalculation = fr.returnObject as TaxCalculationModel;
                // The calculation model is replaced by its string form, so callers receive a
                // TaxCalculationStringModel rather than the TaxCalculationModel the library
                // returned.
                fr.SetSucceed(new TaxCalculationStringModel(taxCalculation));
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
        /// Logs in once and passes the same session to every later DI Server call: admin info,
        /// company info, freights, the document fetch and the calculation.
        /// </summary>
        public static async Task<FunctionResult> CalculateTaxDIServer(string docId)
        {
            var fr = new FunctionResult();
            try
            {
                fr = DocGenRun.DocumentGetOne(docId);
                if (!fr.succeed) return fr;
                
                var doc = fr.returnObject as DocGenRunDoc;
                
                // AvataxSettings.Get wraps the settings in an ExpandoObject under a Settings
                // member. This differs from GetBasicSettings on the Service Layer path, so the
                // value is read through dynamic.
                fr = await AvataxSettings.Get();
                if (!fr.succeed) return fr;

                if (fr.returnObject == null)
                {
                    fr.SetFailed("No avatax settings found. Configure it from avatax settings");
                    return fr;
                }
                
                dynamic d = fr.returnObject as System.Dynamic.ExpandoObject;
                AvataxSettings avataxSettings = d.Settings as AvataxSettings;

                fr = Auth.Login();
                if (!fr.succeed) return fr;
                var session = fr.returnObject as Session;
                
                fr = DataDIServer.AdminInfoGet(session);
                if(!fr.succeed) return fr;
                var adminInfo = fr.returnObject as AdminInfoModel;
                
                fr = DataDIServer.SapCompanyInfoGetDIServer(session);
                if(!fr.succeed) return fr;
                var sapCompanyInfo = fr.returnObject as SapCompanyInfoModel;
            
                // Freights are resolved from the Avatax settings before the document is read, and
                // the list is passed unchanged into the calculation.
                fr = DIServerCommon.FreightsToExcludeGet(session, avataxSettings);
                if(!fr.succeed) return fr;
                var freightsToExclude = fr.returnObject as System.Collections.Generic.List<AdditionalExpenseModel>;
                

                // The draft check comes before the type switch, so a draft of any base type is
                // read from DraftsService.
                if (doc.BaseIsDraft)
                    fr = Methods.ServiceGetByDocEntry(session, Methods.DiService.DraftsService, doc.BaseDocEntry.ToString());
                else
                    switch (doc.BaseDocType)
                    {
                        // A type not listed fails here rather than going on without a document.
                        case SapDocType.AR_Invoice:
                            fr = Methods.ServiceGetByDocEntry(session, Methods.DiService.InvoicesService, doc.BaseDocEntry.ToString());
                            break;
                        case SapDocType.Delivery:
                            fr = Methods.ServiceGetByDocEntry(session, Methods.DiService.DeliveryNotesService, doc.BaseDocEntry.ToString());
                            break;
                        case SapDocType.Order:
                            fr = Methods.ServiceGetByDocEntry(session, Methods.DiService.OrdersService, doc.BaseDocEntry.ToString());
                            break;
                        case SapDocType.Quotation:
                            fr = Methods.ServiceGetByDocEntry(session, Methods.DiService.QuotationsService, doc.BaseDocEntry.ToString());
                            break;
                        case SapDocType.Return:
                            fr = Methods.ServiceGetByDocEntry(session, Methods.DiService.ReturnsService, doc.BaseDocEntry.ToString());
                            break;
                        case SapDocType.CreditNote:
                            fr = Methods.ServiceGetByDocEntry(session, Methods.DiService.CreditNotesService, doc.BaseDocEntry.ToString());
                            break;
                        default:
                            fr = new FunctionResult(false, string.Format("{0} is not a document the DI Server gives", doc.BaseDocType));
                            break;
                    }
                
                if (!fr.succeed) return fr;
                // The fetched XML is stored on the run document and is used twice below: as the
                // document to calculate and as the source of the document discount total.
                doc.SAPXmlDoc = fr.returnObject as XmlDocument;

                // The document discount is computed from the same XML before the call, so the
                // calculation gets a total that matches the document it is given.
                fr = DIServerAvataxCalculation.CalculateTax(session, false, false, false, true, avataxSettings, adminInfo, sapCompanyInfo, 
                    freightsToExclude, doc.SAPXmlDoc, DataDIServer.GetDocumentDiscountTotal(doc.SAPXmlDoc), null );

                if (!fr.succeed) return fr;
                
                var taxCalculation = fr.returnObject as TaxCalculationModel;
                
                fr.SetSucceed(new TaxCalculationStringModel(taxCalculation));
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
