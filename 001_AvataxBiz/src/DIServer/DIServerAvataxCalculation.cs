/*
 * Turns an SAP Business One document, held as DI Server XML, into an AvaTax
 * CreateTransactionModel, sends it to AvaTax to create or adjust a transaction, and can write the
 * returned tax back into the same XmlDocument. CalculateTax runs these steps in order: the retail
 * delivery fee precalculation, the commit-skip check, the request build, the service call and the
 * write-back. AdjustTransaction goes straight to the request build and then calls
 * AdjustTransaction. The request build reads header fields and the business partner, then appends
 * document lines, each line's own additional expenses and the document-level additional expenses
 * as request lines. Each of these lines is tagged in ref2 with "Body", "LinAddExp" or "AdEx" plus
 * its SAP line number. The write-back first clears tax left by an earlier run, then writes tax as
 * a line item, as additional expenses or as external tax jurisdictions, and finally uses the ref2
 * tags to put per-line rates and amounts on the matching XML nodes.
 */
using Valrabex.Common;
using Valrabex.AvataxLogic;
using Valrabex.AvataxLogic.Models;
using Avalara.AvaTax.RestClient;
using SAPbobsCOM;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using static Valrabex.AvataxLogic.Models.AvataxSettingsDiscriminatedModel;

namespace Avatax.Biz.DIServer
{
    /// <summary>
    /// Has only static members; the warehouse address cache below is the one piece of state that
    /// outlives a single method call, and it is shared by every caller.
    /// </summary>
    public class DIServerAvataxCalculation
    {
        /// <summary>
        /// Branches key = whseCode, value = WhseLocation
        /// </summary>
        static Dictionary<string, AddressLocationInfo> gWhseAddresses;
        /// <summary>
        /// On success the returnObject is a TaxCalculationModel holding the request, the AvaTax
        /// response and a short message. Any step that returns a failed result ends the call with
        /// that result unchanged. setResultToTarget makes the response be written into targetDoc,
        /// and setOnlyUDFs limits that write to the header UDFs. commit goes to both the
        /// commit-skip check and the request build; validateAvataxCode, totalDiscount and
        /// overrideTaxDate go only to the request build.
        /// </summary>
        public static FunctionResult CalculateTax(Session DIServerSession, bool setResultToTarget, bool setOnlyUDFs, bool commit, bool validateAvataxCode, AvataxSettings avataxSettings, Models.AdminInfoModel adminInfo, Models.SapCompanyInfoModel sapCompanyInfo, List<AdditionalExpenseModel> freightsToExclude, XmlDocument targetDoc, decimal totalDiscount, DateTime? overrideTaxDate)
        {
            FunctionResult result = new FunctionResult();
            TaxCalculationModel avataxResult = new TaxCalculationModel();
            // req is declared before the try block so the AvaTaxError handler can include it in
            // the failure, even when the failure happens before the build replaces this empty
            // model.
            CreateTransactionModel req = new CreateTransactionModel();
            try {
                // AvataxClientGet builds the REST client from the settings; on failure its result
                // is returned as is, before any XML is read.
                result = AvataxCommon.AvataxClientGet(avataxSettings);
                if (!result.succeed) return result;
                AvaTaxClient AvaTaxClient = result.returnObject as AvaTaxClient;
                /* ******************Start Document Logic **********************/
                result = PrecalculateProcess(DIServerSession, targetDoc, avataxSettings);
                if (!result.succeed) return result;
                // The precalculation result carries the document to work on, and it replaces the
                // caller's targetDoc for every later step, including the write-back.
                targetDoc = result.returnObject as XmlDocument;
                // The commit-skip check runs after the precalculation so it reads the document
                // that step returned; a failed check stops the call before any request is built or
                // sent.
                result = ValidateProcess(targetDoc, commit, avataxSettings);
                if (!result.succeed) return result;
                // Builds the whole request from the document; the field and ordering rules live in
                // GetCreateTransactionModel.
                result = GetCreateTransactionModel(DIServerSession, commit, validateAvataxCode, avataxSettings, adminInfo, sapCompanyInfo, freightsToExclude, targetDoc, totalDiscount, overrideTaxDate);
                if (!result.succeed) return result;
                req = result.returnObject as CreateTransactionModel;
                // The empty first argument is the include string of the REST client call, so no
                // optional response details are asked for.
                TransactionModel resp = AvaTaxClient.CreateTransaction(String.Empty, req);
                // The response is written into targetDoc only when asked; a failed write ends the
                // call with that failure, and the response is then not returned to the caller.
                if (setResultToTarget)
                {
                    result = ResponseTaxSetToTargetDocument(setOnlyUDFs, DIServerSession, avataxSettings, freightsToExclude, sapCompanyInfo, resp, targetDoc);
                    if (!result.succeed) return result;
                }
                avataxResult.Request = req;
                avataxResult.Response = resp;
                avataxResult.Succeed = true;
                // For a response with a total tax of 8.25 the message reads "Succeed: Tax total is
                // 8.25".
                avataxResult.Result = String.Format("Succeed: Tax total is {0}", resp.totalTax);
                result.SetSucceed(avataxResult);
                /* ************** End Document Logic ******************/
                return result;
            }
            catch (AvaTaxError ex)
            {
                // An AvaTax rejection is reported with the service's own message from
                // ex.error.error.message, together with the request text, so the caller can see
                // what was sent.
                result.SetFailed(ex.error.error.message, req.ToString());
                return result;
            }
            catch (Exception ex)
            {
                // Any other exception is logged and wrapped in a new FunctionResult built from the
                // exception itself.
                Common.Log.Error(ex);
                return new FunctionResult(ex);
            }
        }

        /// <summary>
        /// Runs the retail delivery fee step on the document and returns its result unchanged,
        /// failure included. CalculateTax expects the returnObject of a successful result to be the
        /// XmlDocument it works on from then on. Exceptions are logged and turned into a failed
        /// result.
        /// </summary>
        static FunctionResult PrecalculateProcess(Session DIServerSession, XmlDocument xmlDoc, AvataxSettings avataxSettings)
        {
            FunctionResult rslt = new FunctionResult();
            try
            {
                rslt = DIServerCustomProcesses.RetailDeliveryFee(DIServerSession, xmlDoc, avataxSettings);
                if (!rslt.succeed) return rslt;
                return rslt;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                rslt.SetFailed(ex);
                return rslt;
            }
        }

        /// <summary>
        /// Decides whether a committing calculation should go ahead. The check applies only when
        /// commit is true, SkipCommitPostableDocument is on and SkipCommitPostableDocumentCheckUDF
        /// names a field; a blank or whitespace-only name turns the check off. The named UDF is
        /// then read from the Document node. If it cannot be read, the call fails with flag false.
        /// If it holds any value, the call fails with flag true and a skip message. An empty value
        /// lets the calculation go on.
        /// </summary>
        public static FunctionResult ValidateProcess(XmlDocument xmlDoc, bool commit, AvataxSettings avataxSettings)
        {
            FunctionResult rslt = new FunctionResult();
            try
            {
                string udfValue;
                // The local-name() test matches the Document element whatever namespace prefix the
                // DI Server XML uses; starting from the document root, the search covers the whole
                // tree.
                XmlNode docNode = xmlDoc.SelectSingleNode(".//*[local-name()='Document']");
                if (commit && avataxSettings.SkipCommitPostableDocument && avataxSettings.SkipCommitPostableDocumentCheckUDF.Trim() != "")
                {
                    try
                    {
                        // GetDirectNodeValue throwing is taken to mean the UDF is not on the
                        // document, which gets its own message naming the configured field.
                        udfValue = DataDIServer.GetDirectNodeValue(docNode, avataxSettings.SkipCommitPostableDocumentCheckUDF);
                    }
                    catch (Exception)
                    {
                        rslt.SetFailed("Skip commit for postable document is enabled. But configured UDF is not found: " + avataxSettings.SkipCommitPostableDocumentCheckUDF, false);
                        return rslt;
                    }
                    // Any non-empty value counts: with the UDF set to "X" a committing call stops
                    // here with the skip message, while an empty UDF lets it proceed.
                    if (!String.IsNullOrEmpty(udfValue))
                    {
                        rslt.SetFailed(String.Format("Skip commit for postable document enabled. This document UDF {0} has a value. Skipping commit", avataxSettings.SkipCommitPostableDocumentCheckUDF), true);
                        return rslt;
                    }
                }
                rslt.SetSucceed();
                return rslt;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                rslt.SetFailed(ex);
                return rslt;
            }
        }

        /// <summary>
        /// Rebuilds the request from the document and sends it as an adjustment of the AvaTax
        /// transaction identified by the request's companyCode, code and type. The adjustment uses
        /// reason Other and the description "Reconcile document". Unlike CalculateTax, it runs
        /// neither the precalculation nor the commit-skip check, so it works on targetDoc exactly
        /// as passed. The success result has the same TaxCalculationModel shape, and the write-back
        /// follows the same setResultToTarget and setOnlyUDFs rules.
        /// </summary>
        public static FunctionResult AdjustTransaction(Session DIServerSession, bool setResultToTarget, bool setOnlyUDFs, bool commit, bool validateAvataxCode, AvataxSettings avataxSettings, Models.AdminInfoModel adminInfo, Models.SapCompanyInfoModel sapCompanyInfo, List<AdditionalExpenseModel> freightsToExclude, XmlDocument targetDoc, decimal totalDiscount, DateTime? overrideTaxDate)
        {
            FunctionResult result = new FunctionResult();
            TaxCalculationModel avataxResult = new TaxCalculationModel();
            CreateTransactionModel req = new CreateTransactionModel();
            try
            {
                result = AvataxCommon.AvataxClientGet(avataxSettings);
                if (!result.succeed) return result;
                AvaTaxClient AvaTaxClient = result.returnObject as AvaTaxClient;
                /* ******************Start Document Logic **********************/
                result = GetCreateTransactionModel(DIServerSession, commit, validateAvataxCode, avataxSettings, adminInfo, sapCompanyInfo, freightsToExclude, targetDoc, totalDiscount, overrideTaxDate);
                if (!result.succeed) return result;
                req = result.returnObject as CreateTransactionModel;
                TransactionModel resp;
                try
                {
                    // The transaction key comes from the freshly built request, so the document
                    // number, cancel prefix and type rules of GetCreateTransactionModel decide
                    // which transaction is adjusted; for example a cancelled document 1042 is
                    // looked up as code "C1042".
                    resp = AvaTaxClient.AdjustTransaction(req.companyCode, req.code, req.type, string.Empty, new AdjustTransactionModel()
                    {
                        newTransaction = req,
                        adjustmentDescription = "Reconcile document",
                        adjustmentReason = Avalara.AvaTax.RestClient.AdjustmentReason.Other
                    });
                } catch (AvaTaxError ex)
                {
                    // A rejection of the adjustment itself is caught here and reported with the
                    // service message only, without the request text that the outer handler adds.
                    result.SetFailed(ex.error.error.message);
                    return result;
                }
                if (setResultToTarget)
                {
                    result = ResponseTaxSetToTargetDocument(setOnlyUDFs, DIServerSession, avataxSettings, freightsToExclude, sapCompanyInfo, resp, targetDoc);
                    if (!result.succeed) return result;
                }
                avataxResult.Request = req;
                avataxResult.Response = resp;
                avataxResult.Succeed = true;
                avataxResult.Result = String.Format("Succeed: Tax total is {0}", resp.totalTax);
                result.SetSucceed(avataxResult);
                /* ************** End Document Logic ******************/
                return result;
            }
            catch (AvaTaxError ex)
            {
                result.SetFailed(ex.error.error.message, req.ToString());
                return result;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                return new FunctionResult(ex);
            }
        }

        /// <summary>
        /// Builds the CreateTransactionModel for the document and returns it as the success
        /// returnObject. The order of steps matters. req.type, exemptionNo, customerUsageType,
        /// shipTo and reportingLocationCode are set before LinesLoad and AdditionalExpenses,
        /// because those helpers copy or test them. shipFrom is chosen after LinesLoad so it can
        /// reuse the warehouse addresses LinesLoad cached. The commit rule is applied between
        /// LinesLoad and AdditionalExpenses, so the two helpers see req.type at different stages. A
        /// failed helper result ends the build with that result, and exceptions are logged and
        /// wrapped.
        /// </summary>
        private static FunctionResult GetCreateTransactionModel(Session DIServerSession, bool commit, bool validateAvataxCode, AvataxSettings avataxSettings, Models.AdminInfoModel adminInfo, Models.SapCompanyInfoModel sapCompanyInfo, List<AdditionalExpenseModel> freightsToExclude, XmlDocument targetDoc, decimal totalDiscount, DateTime? overrideTaxDate)
        {
            // Multiplier that flips the sign of the discount for the reversing document cases
            // further down.
            int creditOrder = -1;
            FunctionResult result = new FunctionResult();
            CreateTransactionModel req = new CreateTransactionModel();
            try
            {
                // Resets the shared warehouse cache, so addresses looked up for an earlier
                // document are fetched again for this one.
                gWhseAddresses = new Dictionary<string, AddressLocationInfo>();
                // Expense master data keyed by integer expense code, shared by LinesLoad,
                // LinesAdditionalExpensesLoad and AdditionalExpenses, so each code is fetched at
                // most once per build.
                Dictionary<int, AdditionalExpenseModel> gAdditionalExpenses = new Dictionary<int, AdditionalExpenseModel>();
                // The address container, line list and tax override are created up front because
                // later steps write into them without checking for null.
                req.addresses = new AddressesModel();
                req.lines = new List<LineItemModel>();
                req.taxOverride = new TaxOverrideModel();

                string taxLiableField;
                // With the Argentina localization the Avatax code is looked for in VatGroup; with
                // any other localization it is looked for in TaxCode. The helpers below repeat the
                // same choice.
                if (sapCompanyInfo.SapCompanyLocalization == Valrabex.AvataxLogic.Models.Enums.CompanyLocalization.Argentina)
                    taxLiableField = "VatGroup";
                else
                    taxLiableField = "TaxCode";

                // Only the exact text "tYES" counts as cancelled; the flag changes the transaction
                // code, the discount sign and the sign of line and freight quantities.
                bool isCancelled = DataDIServer.GetNodeValue(targetDoc, "Cancelled") == "tYES";
                // Lines and their line-level expenses are scanned for the Avatax tax code or the
                // exempt code, both compared trimmed and lower-cased, so "AVATAX " on a line
                // matches a setting of "avatax". Once set, the flag stays true whatever later
                // lines hold.
                bool isTheDocTaxable = false;
                XmlNode docLinesTarget;
                docLinesTarget = targetDoc.SelectSingleNode("//*[local-name()='DocumentLines']");    
                if (docLinesTarget != null)
                {
                    foreach (XmlNode docLine in docLinesTarget.ChildNodes)
                    {
                        string taxLiable = DataDIServer.GetNodeValue(docLine, taxLiableField).ToLower().Trim();
                        if (taxLiable == avataxSettings.AvataxTaxCode.ToLower().Trim() || taxLiable == avataxSettings.AvataxExemptTaxCode.ToLower().Trim())
                        {
                            isTheDocTaxable = true;
                            break;
                        }
                        
                        // Reassigning docLinesTarget here does not disturb the outer foreach,
                        // which already holds its own enumerator over the first DocumentLines
                        // node's children.
                        docLinesTarget = docLine.SelectSingleNode(".//*[local-name()='DocumentLineAdditionalExpenses']");
                        if(docLinesTarget != null)
                        {
                            foreach (XmlNode docLAE in docLinesTarget.ChildNodes)
                            {
                                taxLiable = DataDIServer.GetNodeValue(docLAE, taxLiableField).ToLower().Trim();
                                if (taxLiable == avataxSettings.AvataxTaxCode.ToLower().Trim() || taxLiable == avataxSettings.AvataxExemptTaxCode.ToLower().Trim())
                                {
                                    isTheDocTaxable = true;
                                    break;
                                }
                            }
                        }
                    }
                }
                // Document-level expenses are consulted only when no line matched, and only the
                // Avatax code counts there; the exempt code on a document expense does not make
                // the document taxable.
                if (!isTheDocTaxable)
                {
                    docLinesTarget = targetDoc.SelectSingleNode("//*[local-name()='DocumentAdditionalExpenses']");
                    if (docLinesTarget != null)
                    {
                        foreach (XmlNode docAE in docLinesTarget.ChildNodes)
                            if (DataDIServer.GetNodeValue(docAE, taxLiableField).ToLower().Trim() == avataxSettings.AvataxTaxCode.ToLower().Trim())
                            {
                                isTheDocTaxable = true;
                                break;
                            }
                    }
                }
                // Without validateAvataxCode, a document that carries neither code is still built
                // and sent to AvaTax.
                if (validateAvataxCode && !isTheDocTaxable)
                {
                    result.SetFailed(String.Format("Tax Code or Group {0} not found on any line or additional expense line in this document. Calculation will not take place", avataxSettings.AvataxTaxCode));
                    return result;
                }

                XmlNode docNode;
                // The document node is cloned into a separate XmlDocument, so the write of
                // U_VALRABEX_TAXODAT made through docNode below does not reach targetDoc.
                docNode = (new XmlDocument()).ImportNode(targetDoc.SelectSingleNode("//*[local-name()='Document']"), true);

                // These four nodes are read through InnerText, so each must be present; an absent
                // one throws, and the general handler at the end of the method returns a failed
                // result.
                string docObjCode = targetDoc.SelectSingleNode("//*[local-name()='DocObjectCode']").InnerText;
                string shipToCode = targetDoc.SelectSingleNode("//*[local-name()='ShipToCode']").InnerText;
                string billToCode = targetDoc.SelectSingleNode("//*[local-name()='PayToCode']").InnerText;
                string docNum = targetDoc.SelectSingleNode("//*[local-name()='DocNum']").InnerText;

                // The transaction code is built in steps. DocNum 1042 gives "1042", and a
                // cancelled document gives "C1042". A down payment adds "DP" in the switch below,
                // so a cancelled down payment becomes "DPC1042".
                if (docNum != null) req.code = docNum;
                if (isCancelled) req.code = "C" + req.code;

                // The document-level usage type is later copied onto every request line unless
                // that line carries its own U_VALRABEX_CUUT value.
                req.customerUsageType = DataDIServer.GetDirectNodeValue(targetDoc, "U_VALRABEX_CUUT");

                // The business partner supplies the customer code, the VAT id, the exemption data
                // and the addresses used for ship-to exemption, bill-to exemption and entity use.
                result = DataDIServer.BusinessPartnerGet(DIServerSession, targetDoc.SelectSingleNode("//*[local-name()='CardCode']").InnerText, avataxSettings);
                if (!result.succeed) return result;
                BusinessPartnerModel bp = result.returnObject as BusinessPartnerModel;

                if (bp.FatherCard != null && bp.FatherCard != "")
                    result = DataDIServer.BusinessPartnerGet(DIServerSession, bp.FatherCard, avataxSettings);

                // Each group of cases selects the same type. Invoices and down payments become
                // SalesInvoice only when committing and SalesOrder otherwise. Any other object
                // code leaves req.type as the model was created.
                switch (docObjCode)
                {
                    case "15":
                    case "oDeliveryNotes":
                    case "17":
                    case "oOrders":
                    case "23":
                    case "oQuotations":
                        req.type = DocumentType.SalesOrder;
                        break;
                    case "13":
                    case "oInvoices":
                        if (commit) req.type = DocumentType.SalesInvoice; else req.type = DocumentType.SalesOrder;
                        break;
                    case "203": // Down Payment
                    case "oDownPayments":
                        req.code = "DP" + req.code;
                        if (commit) req.type = DocumentType.SalesInvoice; else req.type = DocumentType.SalesOrder;
                        break;
                }


                /* Addresses */
                SapAddress docShipToAddress = ShipToAddressGet(avataxSettings, targetDoc);
                // The SapAddress is kept alongside its converted form because LinesLoad and the
                // drop-ship markup check further down read its IsDropShip and State values.
                req.addresses.shipTo = docShipToAddress.ToAddressLocation();
                // The reporting location is also stamped onto the shipTo of each document-level
                // freight line in AdditionalExpenses.
                if (!String.IsNullOrEmpty(DataDIServer.GetNodeValue(targetDoc, "U_VALRABEX_LOCATION")))
                    req.reportingLocationCode = DataDIServer.GetNodeValue(targetDoc, "U_VALRABEX_LOCATION");
                
                // When the document has a ship-to location code and the setting asks for it, the
                // address fields are blanked and the coordinates zeroed, so the location code
                // alone describes the destination. LinesLoad copies this shipTo onto lines that
                // have no ship-to of their own, so those lines inherit the blanked form.
                if (avataxSettings.DoNotSendShipToIfLocationProvided && !String.IsNullOrEmpty(DataDIServer.GetNodeValue(targetDoc, "U_VALRABEX_STLOCATION")))
                {
                    req.addresses.shipTo.locationCode = DataDIServer.GetNodeValue(targetDoc, "U_VALRABEX_STLOCATION");
                    req.addresses.shipTo.city = "";
                    req.addresses.shipTo.country = "";
                    req.addresses.shipTo.postalCode = "";
                    req.addresses.shipTo.region = "";

                    req.addresses.shipTo.line1 = "";
                    req.addresses.shipTo.line2 = "";
                    req.addresses.shipTo.line3 = "";

                    req.addresses.shipTo.latitude = 0;
                    req.addresses.shipTo.longitude = 0;

                }
                // Adds pointOfOrderOrigin and, when configured at document level, the import and
                // goods-place addresses; its failure ends the build.
                result = TaxRequestSetAdditionalAddresses(ref req, avataxSettings, targetDoc);
                if (!result.succeed) return result;

                // The setting is compared upper-cased, so "cardname" and "CardName" both choose
                // CardName. Any other value starting with "U_" in any case is used as a key into
                // bp.UDFs with its own spelling, so "u_extcode" looks up bp.UDFs["u_extcode"].
                // Anything else falls back to CardCode.
                switch (avataxSettings.CustomerCodeField.ToUpper())
                {
                    case "CARDCODE":
                        req.customerCode = bp.CardCode;
                        break;
                    case "CARDNAME":
                        req.customerCode = bp.CardName;
                        break;
                    case "E_MAIL":
                        req.customerCode = bp.Email;
                        break;
                    default:
                        if (avataxSettings.CustomerCodeField.ToUpper().StartsWith("U_"))
                            req.customerCode = bp.UDFs[avataxSettings.CustomerCodeField];
                        else
                            req.customerCode = bp.CardCode;
                        break;
                }
                // Alternative to send a different customer code
                if (avataxSettings.SendCustomerCodeField && !String.IsNullOrEmpty(avataxSettings.SendCustomerCodeFieldName))
                {
                    // Read from the document field named in the setting; an empty value keeps the
                    // customer code chosen by the switch above.
                    string altCustomerCode = DataDIServer.GetNodeValue(targetDoc, avataxSettings.SendCustomerCodeFieldName);
                    if (!String.IsNullOrEmpty(altCustomerCode))
                        req.customerCode = altCustomerCode;
                }

                // The partner's VAT id is sent whatever the exemption mode.
                req.businessIdentificationNo = bp.VATId;
                // In SAP exemption mode the exemption number is set in order of rising priority,
                // each later match overwriting the earlier one. The order is: a partner that is
                // not VAT liable, then an exempt ship-to address, then an exempt bill-to address.
                // For example, a non-liable partner with ExemptNum "E-1" and an exempt bill-to
                // with ExemptionNo "B-9" ends with "B-9".
                if (avataxSettings.ExemptionMode == Models.AvataxSettingsModel.ExemptionModeEnum.SAP)
                {
                    if (!bp.VatLiable)
                    {
                        // A blank ExemptNum still marks the partner exempt, with the placeholder
                        // text "Exempt".
                        if (bp.ExemptNum != null && bp.ExemptNum.Trim() != "")
                            req.exemptionNo = bp.ExemptNum.Trim();
                        else
                            req.exemptionNo = "Exempt";
                    }
                    // The Count test comes before SingleOrDefault; two ship-to addresses with the
                    // same name would make SingleOrDefault throw, which ends in the general
                    // handler.
                    if (bp.BPAddresses.Count(x => x.AddressName == shipToCode && x.AddressType == SapAddress.AddressTypeEnum.ShipTo) > 0)
                    {
                        SapAddress docShipTo = (from x in bp.BPAddresses where x.AddressName == shipToCode && x.AddressType == SapAddress.AddressTypeEnum.ShipTo select x).SingleOrDefault();
                        if (docShipTo.Exempt)
                        {
                            req.exemptionNo = docShipTo.ExemptionNo;
                            if (req.exemptionNo.Trim() == "")
                                req.exemptionNo = "ShipTo Exempt";
                        }
                    }
                    // The bill-to check runs last, so its exemption number beats the ship-to one
                    // when both addresses are exempt.
                    if (bp.BPAddresses.Count(x => x.AddressName == billToCode && x.AddressType == SapAddress.AddressTypeEnum.BillTo) > 0)
                    {
                        SapAddress docBillTo = (from x in bp.BPAddresses where x.AddressName == billToCode && x.AddressType == SapAddress.AddressTypeEnum.BillTo select x).SingleOrDefault();
                        if (docBillTo.Exempt)
                        {
                            req.exemptionNo = docBillTo.ExemptionNo;
                            if (req.exemptionNo.Trim() == "")
                                req.exemptionNo = "BillTo Exempt";
                        }
                    }
                }

                // When enabled and non-blank, the document UDF overrides every exemption number
                // chosen above, after trimming, whatever the exemption mode.
                if (avataxSettings.ExemptDocumentUDF)
                    if (DataDIServer.GetNodeValue(targetDoc, "U_VALRABEX_TAXEXNUM").Trim() != "")
                        req.exemptionNo = DataDIServer.GetNodeValue(targetDoc, "U_VALRABEX_TAXEXNUM").Trim();


                // The entity use code comes from the document's ship-to address in every exemption
                // mode; with no matching partner address it stays unset.
                if (bp.BPAddresses.Count(x => x.AddressName == shipToCode && x.AddressType == SapAddress.AddressTypeEnum.ShipTo) > 0)
                {
                    string entityUse = (from x in bp.BPAddresses
                                        where x.AddressName == shipToCode && x.AddressType == SapAddress.AddressTypeEnum.ShipTo
                                        select x).SingleOrDefault().EntityUse;
                    req.entityUseCode = entityUse;
                }

                // LinesLoad reads req.type for the sign of quantities, so it sees the type from
                // the switch above, before the commit rule below can change it to SalesOrder.
                result = LinesLoad(DIServerSession, avataxSettings, sapCompanyInfo, freightsToExclude, gAdditionalExpenses, validateAvataxCode, isCancelled, req, bp, docShipToAddress, targetDoc);
                if (!result.succeed) return result;

                // Whse Code
                if (adminInfo.DefaultWarehouse != "")
                {
                    // The default warehouse takes priority for the document shipFrom. If there is
                    // none, the first loaded line's warehouse is used, when there is a line with
                    // addresses (service lines have none).
                    if (gWhseAddresses.ContainsKey(adminInfo.DefaultWarehouse))
                        req.addresses.shipFrom = gWhseAddresses[adminInfo.DefaultWarehouse];
                    else
                    {
                        // The default warehouse is fetched and cached here when no line used it; a
                        // lookup failure ends the build.
                        result = WhseAddressLocationGet(DIServerSession, adminInfo.DefaultWarehouse);
                        if (!result.succeed) return result;
                        gWhseAddresses.Add(adminInfo.DefaultWarehouse, result.returnObject as AddressLocationInfo);
                        req.addresses.shipFrom = gWhseAddresses[adminInfo.DefaultWarehouse];
                    }
                }
                else
                {
                    if (req.lines.Count > 0 && req.lines[0].addresses != null)
                        req.addresses.shipFrom = req.lines[0].addresses.shipFrom;
                }

                // The reference code is read from the configured document field only when both the
                // flag and the field name are set.
                if (avataxSettings.SendDocReference && !String.IsNullOrEmpty(avataxSettings.SendDocReferenceField))
                    req.referenceCode = DataDIServer.GetNodeValue(targetDoc, avataxSettings.SendDocReferenceField);

                // DocDate must be in yyyy-MM-dd form; any other text throws and the build fails
                // through the general handler. The value is read from the cloned node, which holds
                // the same text as the document.
                req.date = DateTime.ParseExact(DataDIServer.GetNodeValue(docNode, "DocDate"), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                // The discount is sent as given; only the reversing cases below change its sign.
                req.discount = totalDiscount;
                // creditOrder is -1, so a discount of 25 becomes -25 when the document reverses
                // sales: a return that is not cancelled or a cancelled invoice. With the types set
                // above, the cancelled invoice case is the one the switch can produce.
                if ((req.type == DocumentType.ReturnInvoice && !isCancelled) || (req.type == DocumentType.SalesInvoice && isCancelled) || (req.type == DocumentType.ReturnOrder && !isCancelled))
                    req.discount = req.discount * creditOrder;
                req.salespersonCode = DataDIServer.GetNodeValue(targetDoc, "SalesPersonCode");
                string purchaseOrderNo = DataDIServer.GetNodeValue(targetDoc, "NumAtCard");
                // At most the first 50 characters are kept, so a 60-character customer reference
                // is cut to its first 50.
                if (purchaseOrderNo.Length > 50) purchaseOrderNo = purchaseOrderNo.Substring(0, 50);
                req.purchaseOrderNo = purchaseOrderNo;

                // With CompanyCodeFromUDF the company comes from U_VALRABEX_ATCOMCOD; a blank
                // value there falls back to the configured company code on the next check.
                if (!avataxSettings.CompanyCodeFromUDF)
                    req.companyCode = avataxSettings.CompanyCode;
                else
                    req.companyCode = DataDIServer.GetNodeValue(targetDoc, "U_VALRABEX_ATCOMCOD");

                if (req.companyCode.Trim() == "") req.companyCode = avataxSettings.CompanyCode;
                // Committing with PostDocumentsAs set to Uncommitted still sends commit false. For
                // example, commit true with Uncommitted gives req.commit false, and the check
                // after this one then turns the type into SalesOrder.
                if (commit)
                {
                    if (avataxSettings.PostDocumentsAs == Models.AvataxSettingsModel.PostDocumentsAsEnum.Uncommitted)
                        req.commit = false;
                    else
                        req.commit = true;
                }
                else
                    req.commit = commit;

                // Every uncommitted request is sent as a SalesOrder whatever the switch chose, so
                // an invoice is sent as SalesInvoice only when it is committed.
                if (!Convert.ToBoolean(req.commit))
                    req.type = DocumentType.SalesOrder;


                DateTime newTaxDate;
                // A valid yyyy-MM-dd date in U_VALRABEX_TAXODAT sets a tax date override. Any
                // other text is ignored silently.
                if (DateTime.TryParseExact(DataDIServer.GetNodeValue(docNode, "U_VALRABEX_TAXODAT"), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out newTaxDate))
                {
                    req.taxOverride.taxDate = newTaxDate;
                    req.taxOverride.type = TaxOverrideType.TaxDate;
                    req.taxOverride.reason = "Tax Date Override";
                }

                // Runs after the UDF override, so for object code "13" with the setting on,
                // overrideTaxDate replaces any date taken from U_VALRABEX_TAXODAT in the request.
                if (avataxSettings.UseSODateForTaxInvoices && docObjCode == "13")
                {
                    DataDIServer.SetNodeValue(docNode, "U_VALRABEX_TAXODAT", Convert.ToDateTime(overrideTaxDate).ToString("yyyy-MM-dd"));
                    req.taxOverride.taxDate = overrideTaxDate;
                    req.taxOverride.type = TaxOverrideType.TaxDate;
                    req.taxOverride.reason = "Based on Sales Order date";
                }
                // The markup percentage stays 0 unless the document ship-to is a drop ship in the
                // configured state; AdditionalExpenses then adds it to each document-level freight
                // amount.
                Decimal dropShipMarkupAmount = 0;
                if (avataxSettings.DropShipMarkupEnabled)
                    if (docShipToAddress.IsDropShip && docShipToAddress.State == avataxSettings.DropShipMarkupState.Trim())
                        dropShipMarkupAmount = avataxSettings.DropShipMarkupPercentage;

                // Document-level freights are appended after the item lines and their expenses,
                // and after the commit rule. Their line numbers therefore follow the item lines,
                // and their sign test sees the final req.type.
                result = AdditionalExpenses(DIServerSession, avataxSettings, sapCompanyInfo, freightsToExclude, gAdditionalExpenses, req, isCancelled, dropShipMarkupAmount, targetDoc);
                if (!result.succeed) return result;

                // With European VAT on, the importer flag is true only for "Y" in any case after
                // trimming. Nine named parameters are then sent, each carrying the raw UDF text as
                // its value, empty values included.
                if (avataxSettings.VATEuropeEnabled)
                {
                    req.isSellerImporterOfRecord = DataDIServer.GetNodeValue(targetDoc, "U_VALRABEX_ATXUISIMP").Trim().ToUpper() == "Y";
                    // A new list is assigned, so these nine entries replace any parameters the
                    // model held before.
                    req.parameters = new List<TransactionParameterModel>();
                    req.parameters.Add(new TransactionParameterModel()
                    {
                        name = "Transport",
                        value = DataDIServer.GetNodeValue(targetDoc, "U_VALRABEX_ATXTRNS")
                    });
                    req.parameters.Add(new TransactionParameterModel()
                    {
                        name = "MiddlemanVatId",
                        value = DataDIServer.GetNodeValue(targetDoc, "U_VALRABEX_ATXMIDVATID")
                    });
                    req.parameters.Add(new TransactionParameterModel()
                    {
                        name = "IsTriangulation",
                        value = DataDIServer.GetNodeValue(targetDoc, "U_VALRABEX_ATXISTRI")
                    });
                    req.parameters.Add(new TransactionParameterModel()
                    {
                        name = "IsGoodsSecondHand",
                        value = DataDIServer.GetNodeValue(targetDoc, "U_VALRABEX_ATXSECHND")
                    });
                    req.parameters.Add(new TransactionParameterModel()
                    {
                        name = "IsSelfBilling",
                        value = DataDIServer.GetNodeValue(targetDoc, "U_VALRABEX_ATXSELFBILL")
                    });
                    req.parameters.Add(new TransactionParameterModel()
                    {
                        name = "IsSellerNotOptedOrBelowDistanceThreshold",
                        value = DataDIServer.GetNodeValue(targetDoc, "U_VALRABEX_ATXBELDTH")
                    });
                    req.parameters.Add(new TransactionParameterModel()
                    {
                        name = "IsCustomerRegisteredThroughFiscalRep",
                        value = DataDIServer.GetNodeValue(targetDoc, "U_VALRABEX_ATXCFISREP")
                    });
                    req.parameters.Add(new TransactionParameterModel()
                    {
                        name = "IsRegisteredThroughFiscalRep",
                        value = DataDIServer.GetNodeValue(targetDoc, "U_VALRABEX_ATXFISREP")
                    });
                    req.parameters.Add(new TransactionParameterModel()
                    {
                        name = "IsImportVatDeferment",
                        value = DataDIServer.GetNodeValue(targetDoc, "U_VALRABEX_ATXIMPDEF")
                    });
                }
                // As a last resort, the first request line's shipTo is used when the document
                // still has no shipTo.
                if (req.addresses.shipTo == null && req.lines.Count > 0)
                    if (req.lines[0].addresses.shipTo != null)
                        req.addresses.shipTo = req.lines[0].addresses.shipTo;

                req.debugLevel = TaxDebugLevel.Normal;

                result.SetSucceed(req);
                return result;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                return new FunctionResult(ex);
            }
        }

        /// <summary>
        /// Builds the document's ship-to address from one of two sources. With UseAISintegration
        /// on, it reads the U_AIS header UDFs plus the ship-to location code and returns without
        /// coordinates. Otherwise it reads the ShipTo fields of AddressExtension. In that case it
        /// also adds coordinates from U_VALRABEX_LAT and U_VALRABEX_LON, when the setting asks for
        /// them in every transaction or when both street and zip are empty. Exceptions are logged
        /// and thrown on to the caller.
        /// </summary>
        static SapAddress ShipToAddressGet(AvataxSettings avataxSettings, XmlDocument targetDoc)
        {
            SapAddress result = new SapAddress();
            try
            {
                if (avataxSettings.UseAISintegration)
                {
                    result.Street = DataDIServer.GetNodeValue(targetDoc, "U_AISStreet");
                    result.City = DataDIServer.GetNodeValue(targetDoc, "U_AISCity");
                    result.ZipCode = DataDIServer.GetNodeValue(targetDoc, "U_AISZip");
                    result.Country = DataDIServer.GetNodeValue(targetDoc, "U_AISCntry");
                    result.State = DataDIServer.GetNodeValue(targetDoc, "U_AISState");
                    // In this path the ship-to location code travels with the address, while the
                    // coordinates stay unset.
                    result.LocationCode = DataDIServer.GetNodeValue(targetDoc, "U_VALRABEX_STLOCATION");
                    return result;
                }
                else
                {
                    XmlNode addressExt = targetDoc.SelectSingleNode("//*[local-name()='AddressExtension']");
                    result.City = DataDIServer.GetNodeValue(addressExt, "ShipToCity");
                    result.ZipCode = DataDIServer.GetNodeValue(addressExt, "ShipToZipCode");
                    result.State = DataDIServer.GetNodeValue(addressExt, "ShipToState");
                    result.Country = DataDIServer.GetNodeValue(addressExt, "ShipToCountry");
                    result.Street = DataDIServer.GetNodeValue(addressExt, "ShipToStreet");
                    if (avataxSettings.SendGeoCoordinatesInAllTrx || (String.IsNullOrEmpty(result.Street) && String.IsNullOrEmpty(result.ZipCode)))
                    {
                        // The Document element is imported into a new XmlDocument without being
                        // attached there, so the "//" searches below run only inside that copied
                        // element.
                        XmlNode docNode = (new XmlDocument()).ImportNode(targetDoc.SelectSingleNode("//*[local-name()='Document']"), true);
                        // Both coordinate UDF nodes must exist; InnerText on an absent one throws,
                        // which is logged and thrown on to GetCreateTransactionModel.
                        string docLatitude = docNode.SelectSingleNode("//*[local-name()='U_VALRABEX_LAT']").InnerText;
                        string docLongitude = docNode.SelectSingleNode("//*[local-name()='U_VALRABEX_LON']").InnerText;
                        // Coordinates are taken only when both parse as decimals in the current
                        // culture and neither is zero, so a latitude of "0" or an unparsable
                        // longitude leaves both unset.
                        if (Decimal.TryParse(docLatitude, out _) && Decimal.TryParse(docLongitude, out _) && Convert.ToDecimal(docLatitude) != Decimal.Zero && Convert.ToDecimal(docLongitude) != Decimal.Zero)
                        {
                            result.Latitude = Convert.ToDecimal(docLatitude);
                            result.Longitude = Convert.ToDecimal(docLongitude);
                        }
                    }
                    return result;
                }
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                throw ex;
            }
        }

        

        /// <summary>
        /// Adds the document-level extra addresses to req. pointOfOrderOrigin copies the ship-to
        /// fields of AddressExtension. The import and goods-place addresses are read from document
        /// fields whose names come from settings, and only when the matching LineLevel setting is
        /// off; LinesLoad fills them per line when it is on. Each address is attached only when its
        /// country is non-empty. Exceptions are logged and thrown on.
        /// </summary>
        static FunctionResult TaxRequestSetAdditionalAddresses(ref CreateTransactionModel req, AvataxSettings avataxSettings, XmlDocument targetDoc)
        {
            FunctionResult rslt = new FunctionResult();
            try
            {
                XmlNode addressExt = targetDoc.SelectSingleNode("//*[local-name()='AddressExtension']");
                AddressLocationInfo poAddress = new AddressLocationInfo();
                poAddress.line1 = DataDIServer.GetNodeValue(addressExt, "ShipToStreet");
                poAddress.city = DataDIServer.GetNodeValue(addressExt, "ShipToCity");
                poAddress.postalCode = DataDIServer.GetNodeValue(addressExt, "ShipToZipCode");
                poAddress.region = DataDIServer.GetNodeValue(addressExt, "ShipToState");
                poAddress.country = DataDIServer.GetNodeValue(addressExt, "ShipToCountry");
                // Country is the gate: a ship-to with city and zip but no country adds no
                // pointOfOrderOrigin at all.
                if (!String.IsNullOrEmpty(poAddress.country))
                    req.addresses.pointOfOrderOrigin = poAddress;

                // For document transaction when no line level
                if (!avataxSettings.ImportAddressLineLevel)
                {
                    AddressLocationInfo importAddress = new AddressLocationInfo();
                    // Each part is read only when its field name is configured, so unconfigured
                    // parts stay unset on the address.
                    if (!String.IsNullOrEmpty(avataxSettings.ImportAddressUdfLine))
                        importAddress.line1 = DataDIServer.GetNodeValue(targetDoc, avataxSettings.ImportAddressUdfLine);

                    if (!String.IsNullOrEmpty(avataxSettings.ImportAddressUdfCity))
                        importAddress.city = DataDIServer.GetNodeValue(targetDoc, avataxSettings.ImportAddressUdfCity);

                    if (!String.IsNullOrEmpty(avataxSettings.ImportAddressUdfState))
                        importAddress.region = DataDIServer.GetNodeValue(targetDoc, avataxSettings.ImportAddressUdfState);

                    if (!String.IsNullOrEmpty(avataxSettings.ImportAddressUdfZip))
                        importAddress.postalCode = DataDIServer.GetNodeValue(targetDoc, avataxSettings.ImportAddressUdfZip);

                    if (!String.IsNullOrEmpty(avataxSettings.ImportAddressUdfCountry))
                        importAddress.country = DataDIServer.GetNodeValue(targetDoc, avataxSettings.ImportAddressUdfCountry);

                    if (!String.IsNullOrEmpty(importAddress.country))
                        req.addresses.import = importAddress;
                }

                // For document transaction when no line level
                if (!avataxSettings.GoodsPlaceOrServiceRenderedLineLevel)
                {
                    AddressLocationInfo placeOfGoodsAddress = new AddressLocationInfo();
                    if (!String.IsNullOrEmpty(avataxSettings.GoodsPlaceOrServiceRenderedUdfLine))
                        placeOfGoodsAddress.line1 = DataDIServer.GetNodeValue(targetDoc, avataxSettings.GoodsPlaceOrServiceRenderedUdfLine);

                    if (!String.IsNullOrEmpty(avataxSettings.GoodsPlaceOrServiceRenderedUdfCity))
                        placeOfGoodsAddress.city = DataDIServer.GetNodeValue(targetDoc, avataxSettings.GoodsPlaceOrServiceRenderedUdfCity);

                    if (!String.IsNullOrEmpty(avataxSettings.GoodsPlaceOrServiceRenderedUdfState))
                        placeOfGoodsAddress.region = DataDIServer.GetNodeValue(targetDoc, avataxSettings.GoodsPlaceOrServiceRenderedUdfState);

                    if (!String.IsNullOrEmpty(avataxSettings.GoodsPlaceOrServiceRenderedUdfZip))
                        placeOfGoodsAddress.postalCode = DataDIServer.GetNodeValue(targetDoc, avataxSettings.GoodsPlaceOrServiceRenderedUdfZip);

                    if (!String.IsNullOrEmpty(avataxSettings.GoodsPlaceOrServiceRenderedUdfCountry))
                        placeOfGoodsAddress.country = DataDIServer.GetNodeValue(targetDoc, avataxSettings.GoodsPlaceOrServiceRenderedUdfCountry);

                    if (!String.IsNullOrEmpty(placeOfGoodsAddress.country))
                        req.addresses.goodsPlaceOrServiceRendered = placeOfGoodsAddress;
                }
                rslt.SetSucceed();
                return rslt;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                throw ex;
            }
        }
        /// <summary>
        /// Looks up a warehouse by WarehouseCode through the DI Server. It maps Street, Block,
        /// City, State, Country and ZipCode to line1, line2, city, region, country and postalCode.
        /// A failed lookup is returned as is, and exceptions become a failed result. LinesLoad and
        /// GetCreateTransactionModel cache the address in gWhseAddresses; AdditionalExpenses uses
        /// it without caching.
        /// </summary>
        static FunctionResult WhseAddressLocationGet(Session session, string whseCode)
        {
            try
            {
                FunctionResult rslt = Methods.GetByField(session, "oWarehouses", "WarehouseCode", whseCode);
                if (!rslt.succeed) return rslt;
                XmlDocument whseDoc = rslt.returnObject as XmlDocument;
                AddressLocationInfo addressLoc = new AddressLocationInfo();
                addressLoc.line1 = DataDIServer.GetNodeValue(whseDoc, "Street");
                addressLoc.line2 = DataDIServer.GetNodeValue(whseDoc, "Block");
                addressLoc.city = DataDIServer.GetNodeValue(whseDoc, "City");
                addressLoc.region = DataDIServer.GetNodeValue(whseDoc, "State");
                addressLoc.country = DataDIServer.GetNodeValue(whseDoc, "Country");
                addressLoc.postalCode = DataDIServer.GetNodeValue(whseDoc, "ZipCode");
                rslt.SetSucceed(addressLoc);
                return rslt;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                return new FunctionResult(ex);
            }
        }

        /// <summary>
        /// Appends document-level additional expenses to req.lines as freight lines tagged "AdEx"
        /// plus the expense LineNum, then writes their summed LineTotal to U_VALRABEX_FGTCHR on
        /// targetDoc. An expense is taken only when three things hold: its LineTotal is non-zero,
        /// its code is the liable code or the exempt code, and its expense code is not in
        /// freightsToExclude. Each freight line gets the expense name as item code, a signed unit
        /// quantity, an optional markup and addresses derived from the request.
        /// </summary>
        static FunctionResult AdditionalExpenses(Session DIServerSession, AvataxSettings avataxSettings, Models.SapCompanyInfoModel sapCompanyInfo, List<AdditionalExpenseModel> freightsToExclude, Dictionary<int, AdditionalExpenseModel> gAdditionalExpenses, CreateTransactionModel req, bool isCancelled, decimal amountMarkUpPercentage, XmlDocument targetDoc)
        {
            // Freight lines always count one unit, so the amount carries the whole value.
            int addExpenseAmount = 1;
            int creditOrder = -1;
            FunctionResult rslt = new FunctionResult();
            try
            {
                bool isNegative = false;
                // Only cancelled invoices and cancelled return invoices give negative freight
                // quantities; the amounts themselves stay positive.
                if ((req.type == DocumentType.ReturnInvoice && isCancelled) || (req.type == DocumentType.SalesInvoice && isCancelled)) isNegative = true;

                // In SAPExternalTax mode expenses are recognised by the external tax code,
                // otherwise by the Avatax code; both are lower-cased here and compared with the
                // trimmed, lower-cased code of each expense.
                string taxLiableExp = avataxSettings.TaxResultToDocumentAs == Models.AvataxSettingsModel.TaxResultToDocumentAsEnum.SAPExternalTax ?
                    avataxSettings.ExternalTaxCode.ToLower() : avataxSettings.AvataxTaxCode.ToLower();

                string taxLiableField;
                if (sapCompanyInfo.SapCompanyLocalization == Valrabex.AvataxLogic.Models.Enums.CompanyLocalization.Argentina)
                    taxLiableField = "VatGroup";
                else
                    taxLiableField = "TaxCode";

                bool taxIncluded = DataDIServer.GetNodeValue(targetDoc, "U_VALRABEX_TAXINCL").ToUpper().Trim() == "Y";

                // When freights are not sent as line items, the method returns before
                // U_VALRABEX_FGTCHR is touched.
                if (!avataxSettings.SendFreightsAsLineItems)
                {
                    return new FunctionResult(true);
                }

                XmlNode docAEs;
                docAEs = targetDoc.SelectSingleNode("//*[local-name()='DocumentAdditionalExpenses']");
                // Without a DocumentAdditionalExpenses node there is nothing to send, and
                // U_VALRABEX_FGTCHR keeps whatever value it had.
                if (docAEs == null)
                {
                    return new FunctionResult(true);
                }
                // Importing the container as a detached node limits the "//" search below to its
                // own DocumentAdditionalExpense children and keeps targetDoc untouched.
                docAEs = (new XmlDocument()).ImportNode(targetDoc.SelectSingleNode("//*[local-name()='DocumentAdditionalExpenses']"), true);

                XmlNodeList docAEsChilds = docAEs.SelectNodes("//*[local-name()='DocumentAdditionalExpense']");
                double totalFgtMinusTax = 0;
                for (int i = 0; i < docAEsChilds.Count; i++)
                {
                    // Zero-value expenses are skipped before any lookup, so they add neither a
                    // request line nor anything to the freight total.
                    if (Convert.ToDouble(DataDIServer.GetNodeValue(docAEsChilds[i], "LineTotal")) == 0) continue;

                    // ExpenseCode must parse as an integer; it keys the expense cache and is
                    // compared as text with the exclusion list.
                    int expenseCode = Convert.ToInt32(DataDIServer.GetNodeValue(docAEsChilds[i], "ExpenseCode"));
                    string taxCode = DataDIServer.GetNodeValue(docAEsChilds[i], taxLiableField).Trim().ToLower();

                    // Only expenses with the liable or the exempt code go through; the exempt
                    // ones are marked exempt below.
                    if (taxCode != taxLiableExp)
                        if (taxCode != avataxSettings.AvataxExemptTaxCode.ToLower()) continue;

                    // Freight to be excluded
                    if ((from x in freightsToExclude where x.ExpnsCode == expenseCode.ToString() select x).Count() > 0) continue;

                    // Expense master data is fetched once per code and then reused from
                    // gAdditionalExpenses; a failed fetch ends the method with that failure.
                    if (!gAdditionalExpenses.ContainsKey(expenseCode))
                    {
                        rslt = DataDIServer.AdditionalExpenseGetCodeByCode(DIServerSession, expenseCode);
                        if (!rslt.succeed) return rslt;
                        gAdditionalExpenses.Add(expenseCode, rslt.returnObject as AdditionalExpenseModel);
                    }
                    AdditionalExpenseModel additionalExpense = gAdditionalExpenses[expenseCode];
                    LineItemModel freightLine = new LineItemModel();
                    freightLine.addresses = new Avalara.AvaTax.RestClient.AddressesModel();
                    freightLine.discounted = avataxSettings.FreightDiscountLine;
                    // The ref2 tag "AdEx" plus LineNum, such as "AdEx2", is how
                    // ResponseTaxSetLineAndFreightDetails and ResponseTaxSetAsExternal find this
                    // expense's node again.
                    freightLine.ref2 = "AdEx" + DataDIServer.GetNodeValue(docAEsChilds[i], "LineNum");
                    // Request line numbers are positions in req.lines counted from 1, so with
                    // three lines already added this freight line is "4".
                    freightLine.number = (req.lines.Count() + 1).ToString();
                    freightLine.itemCode = additionalExpense.ExpnsName;
                    freightLine.quantity = addExpenseAmount;
                    freightLine.amount = Convert.ToDecimal(DataDIServer.GetNodeValue(docAEsChilds[i], "LineTotal"));
                    freightLine.taxIncluded = taxIncluded;

                    // The total in U_VALRABEX_FGTCHR is accumulated before the reverse calculation
                    // and markup adjustments. It reflects the raw document LineTotal values.
                    totalFgtMinusTax += Convert.ToDouble(freightLine.amount);

                    if (isNegative)
                        freightLine.quantity = freightLine.quantity * creditOrder;

                    // For tax-included documents with reverse calculation on, the amount sent is
                    // the expense's U_VALRABEX_ATXTWT value instead of its LineTotal.
                    if (DataDIServer.GetNodeValue(targetDoc, "U_VALRABEX_TAXINCL").ToUpper().Trim() == "Y" && DataDIServer.GetNodeValue(targetDoc, "U_VALRABEX_REVCALC").ToUpper().Trim() == "Y")
                        freightLine.amount = Convert.ToDecimal(DataDIServer.GetNodeValue(docAEsChilds[i], "U_VALRABEX_ATXTWT"));

                    // The markup is a percentage added on top: an amount of 200 with a 5 percent
                    // markup becomes 200 + 200 * 5 / 100 = 210, and with no markup the amount is
                    // unchanged.
                    freightLine.amount = freightLine.amount + (freightLine.amount * amountMarkUpPercentage / 100);

                    // The AvaTax tax code comes only from the expense master; when the master code
                    // is blank, no tax code is sent for this freight.
                    if (additionalExpense.TaxCode != null)
                        if (additionalExpense.TaxCode.Trim() != "")
                            freightLine.taxCode = additionalExpense.TaxCode;

                    // A warehouse code in U_VALRABEX_ORIADDR supplies this freight's shipFrom. A
                    // failed warehouse lookup is ignored here instead of ending the method.
                    string locationCode = DataDIServer.GetNodeValue(docAEsChilds[i], "U_VALRABEX_ORIADDR");
                    if (locationCode != null && locationCode.Trim() != "")
                    {
                        rslt = WhseAddressLocationGet(DIServerSession, locationCode);
                        if (rslt.succeed) freightLine.addresses.shipFrom = rslt.returnObject as AddressLocationInfo;
                    }
                    // An expense carrying the exempt code is sent with the exemption code "Exempt
                    // TaxCode".
                    if (taxCode == avataxSettings.AvataxExemptTaxCode.ToLower())
                        freightLine.exemptionCode = "Exempt TaxCode";
                    
                    // shipTo is a copy of the request's, so changing locationCode and clearing
                    // fields here stay on this freight line.
                    freightLine.addresses.shipTo = Newtonsoft.Json.Linq.JObject.FromObject(req.addresses.shipTo).ToObject<AddressLocationInfo>();
                    // The document's shipFrom is used unless a warehouse shipFrom was resolved from
                    // U_VALRABEX_ORIADDR just above.
                    if (freightLine.addresses.shipFrom == null) freightLine.addresses.shipFrom = req.addresses.shipFrom;
                    // The freight's shipTo location code is always replaced by the document
                    // reporting location, even when that is unset, so a ship-to location from the
                    // document header does not carry over to freights.
                    freightLine.addresses.shipTo.locationCode = req.reportingLocationCode;

                    // Blanking therefore depends on the reporting location: with one set and the
                    // setting on, the freight's address fields are cleared in the same way as the
                    // document's.
                    if (avataxSettings.DoNotSendShipToIfLocationProvided && !String.IsNullOrEmpty(freightLine.addresses.shipTo.locationCode))
                    {
                        freightLine.addresses.shipTo.city = "";
                        freightLine.addresses.shipTo.country = "";
                        freightLine.addresses.shipTo.postalCode = "";
                        freightLine.addresses.shipTo.region = "";

                        freightLine.addresses.shipTo.line1 = "";
                        freightLine.addresses.shipTo.line2 = "";
                        freightLine.addresses.shipTo.line3 = "";

                        freightLine.addresses.shipTo.latitude = 0;
                        freightLine.addresses.shipTo.longitude = 0;
                    }

                    req.lines.Add(freightLine);
                    
                }
                // Only expenses that passed every filter are counted, and the total uses the
                // current culture's double formatting; for example, expenses of 150 and 25.5 give
                // "175.5".
                DataDIServer.SetNodeValue(targetDoc, "U_VALRABEX_FGTCHR", totalFgtMinusTax.ToString());
                rslt.SetSucceed();
                return rslt;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                rslt.SetFailed(ex);
                return rslt;
            }
        }

        /// <summary>
        /// Turns each regular document line into a request line tagged "Body" plus its LineNum and,
        /// right after it, adds that line's own additional expenses through
        /// LinesAdditionalExpensesLoad. Item documents (DocType dDocument_Items) send the item
        /// code, quantity, warehouse shipFrom, tax code and per-line addresses. Every other
        /// document type is handled as a service document, which sends the description with
        /// quantity 1 and no addresses. Failed lookups or helper results end loading with that
        /// result.
        /// </summary>
        static FunctionResult LinesLoad(Session DIServerSession, AvataxSettings avataxSettings, Models.SapCompanyInfoModel sapCompanyInfo, List<AdditionalExpenseModel> freightsToExclude, Dictionary<int, AdditionalExpenseModel> gAdditionalExpenses, bool validateAvataxCode, bool isCancelled, CreateTransactionModel req, BusinessPartnerModel bp, SapAddress documentShipToAddress, XmlDocument targetDoc)
        {
            int creditOrder = -1;
            int addExpenseAmount = 1;
            FunctionResult rslt = new FunctionResult();
            try
            {
                bool isNegative = false;
                // Quantities are negated only for cancelled invoices and cancelled return
                // invoices, judged on req.type as set before the commit rule.
                if ((req.type == DocumentType.ReturnInvoice && isCancelled) || (req.type == DocumentType.SalesInvoice && isCancelled)) isNegative = true;

                bool taxIncluded = DataDIServer.GetNodeValue(targetDoc, "U_VALRABEX_TAXINCL").ToUpper().Trim() == "Y";

                string taxLiableField;
                if (sapCompanyInfo.SapCompanyLocalization == Valrabex.AvataxLogic.Models.Enums.CompanyLocalization.Argentina)
                    taxLiableField = "VatGroup";
                else
                    taxLiableField = "TaxCode";

                string taxLiableExp = avataxSettings.TaxResultToDocumentAs == Models.AvataxSettingsModel.TaxResultToDocumentAsEnum.SAPExternalTax ?
                    avataxSettings.ExternalTaxCode.ToLower() : avataxSettings.AvataxTaxCode.ToLower();

                // A document without DocumentLines adds no lines and still succeeds.
                if (targetDoc.SelectSingleNode("//*[local-name()='DocumentLines']") != null)
                {
                    XmlNode docLines;
                    // The lines container is imported as a detached node, so the relative search
                    // below finds only its DocumentLine descendants, and nothing in this method
                    // writes to targetDoc.
                    docLines = (new XmlDocument()).ImportNode(targetDoc.SelectSingleNode("//*[local-name()='DocumentLines']"), true);
                    XmlNodeList docLinesChilds = docLines.SelectNodes(".//*[local-name()='DocumentLine']");
                    if (DataDIServer.GetNodeValue(targetDoc, "DocType") == "dDocument_Items")
                    {

                        for (int i = 0; i < docLinesChilds.Count; i++)
                        {
                            decimal dropShipPercentage = 0;
                            // With validation on, a line is sent only when LineMustCalculateTax
                            // finds the liable or exempt code on the line itself or on one of its
                            // expenses.
                            if (validateAvataxCode && !LineMustCalculateTax(avataxSettings, sapCompanyInfo, docLinesChilds[i])) continue;
                            // An empty item code, or the configured LineItem that
                            // ResponseTaxSetAsLineItem writes as the tax line, is skipped below;
                            // the LineItem comparison is trimmed and lower-cased.
                            string itemCode = DataDIServer.GetNodeValue(docLinesChilds[i], "ItemCode");
                            string avataxItemCode = itemCode;

                            // Freight / Expenses don't need to be loaded here

                            if (itemCode == "" || itemCode.Trim().ToLower() == avataxSettings.LineItem.Trim().ToLower()) continue;

                            // If this is not a line type item (eg.: note or expense line), we don't process it.
                            if (DataDIServer.GetNodeValue(docLinesChilds[i], "LineType") != "dlt_Regular") continue;

                            string whseCode;
                            // The ship-from warehouse comes from the configured line UDF when that
                            // holds a value, and from the line's WarehouseCode otherwise.
                            if (avataxSettings.UseShipFromWhseCodeFromUdf && !String.IsNullOrEmpty(DataDIServer.GetNodeValue(docLinesChilds[i], avataxSettings.UseShipFromWhseCodeUdf)))
                                whseCode = DataDIServer.GetNodeValue(docLinesChilds[i], avataxSettings.UseShipFromWhseCodeUdf);
                            else
                                whseCode = DataDIServer.GetNodeValue(docLinesChilds[i], "WarehouseCode");

                            // When items are identified to AvaTax by another item field, its value
                            // is fetched per line; the SAP item code is still used for the tax
                            // code lookup further down.
                            if (avataxSettings.ItemCodeField != "ItemCode")
                            {
                                rslt = DataDIServer.ItemGetField(DIServerSession, itemCode, avataxSettings.ItemCodeField);
                                if (!rslt.succeed) return rslt;
                                avataxItemCode = rslt.returnObject.ToString();
                            }

                            LineItemModel lineReq = new LineItemModel();
                            lineReq.addresses = new Avalara.AvaTax.RestClient.AddressesModel();
                            lineReq.itemCode = avataxItemCode;
                            lineReq.description = DataDIServer.GetNodeValue(docLinesChilds[i], "ItemDescription");

                            lineReq.number = Convert.ToString(req.lines.Count() + 1);
                            // The quantity is made positive first, so its sign comes only from
                            // isNegative: a cancelled invoice line of 3 is sent as -3, and any
                            // other line as 3.
                            lineReq.quantity = Math.Abs(Convert.ToDecimal(DataDIServer.GetNodeValue(docLinesChilds[i], "Quantity")));
                            lineReq.amount = Convert.ToDecimal(DataDIServer.GetNodeValue(docLinesChilds[i], "LineTotal"));
                            // discounted true lets the document-level discount apply to item
                            // lines; freights follow the FreightDiscountLine setting instead.
                            lineReq.discounted = true;
                            // ref1 carries the warehouse code, and ref2 carries the "Body" tag,
                            // such as "Body0", which the write-back uses to find this line.
                            lineReq.ref1 = whseCode;
                            lineReq.ref2 = "Body" + DataDIServer.GetNodeValue(docLinesChilds[i], "LineNum");
                            lineReq.exemptionCode = req.exemptionNo;
                            lineReq.taxIncluded = taxIncluded;
                            lineReq.customerUsageType = req.customerUsageType;
                            if (!String.IsNullOrEmpty(DataDIServer.GetNodeValue(docLinesChilds[i], "U_VALRABEX_CUUT")))
                                lineReq.customerUsageType = DataDIServer.GetNodeValue(docLinesChilds[i], "U_VALRABEX_CUUT").Trim();

                            if (isNegative)
                                lineReq.quantity = lineReq.quantity * creditOrder;

                            // With tax-included pricing and reverse calculation, the amount
                            // becomes the absolute quantity times U_VALRABEX_ATXUPWT, so 3 units
                            // at 9.5 give 28.5.
                            if (DataDIServer.GetNodeValue(targetDoc, "U_VALRABEX_TAXINCL").ToUpper().Trim() == "Y" && DataDIServer.GetNodeValue(targetDoc, "U_VALRABEX_REVCALC").ToUpper().Trim() == "Y")
                                lineReq.amount = Math.Abs(Convert.ToDecimal(DataDIServer.GetNodeValue(docLinesChilds[i], "Quantity"))) * Convert.ToDecimal(DataDIServer.GetNodeValue(docLinesChilds[i], "U_VALRABEX_ATXUPWT"));

                            // Warehouse addresses come from gWhseAddresses when cached; otherwise
                            // they are fetched, cached and used, and a failed fetch ends line
                            // loading.
                            if (gWhseAddresses.ContainsKey(whseCode))
                                lineReq.addresses.shipFrom = gWhseAddresses[whseCode];
                            else
                            {
                                rslt = WhseAddressLocationGet(DIServerSession, whseCode);
                                if (!rslt.succeed) return rslt;
                                gWhseAddresses.Add(whseCode, rslt.returnObject as AddressLocationInfo);
                                lineReq.addresses.shipFrom = gWhseAddresses[whseCode];
                            }
                            // A null cached entry is replaced by an empty address for this line,
                            // so a location code can still be set on it.
                            if (lineReq.addresses.shipFrom == null)
                                lineReq.addresses.shipFrom = new AddressLocationInfo();

                            // The document-level ship-from location is written onto the shipFrom
                            // object itself. That object may be the cached warehouse entry, so
                            // every line and the request shipFrom that hold the same entry get the
                            // same code.
                            if (!String.IsNullOrEmpty(DataDIServer.GetNodeValue(targetDoc, "U_VALRABEX_SFLOCATION")))
                                lineReq.addresses.shipFrom.locationCode = DataDIServer.GetNodeValue(targetDoc, "U_VALRABEX_SFLOCATION");

                            // A line-level location overrides the document-level one, on a copy of
                            // the cached warehouse address, which other lines and the document can share.
                            if (!String.IsNullOrEmpty(DataDIServer.GetNodeValue(docLinesChilds[i], "U_VALRABEX_SFLOCATION")))
                            {
                                lineReq.addresses.shipFrom = Newtonsoft.Json.Linq.JObject.FromObject(lineReq.addresses.shipFrom).ToObject<AddressLocationInfo>();
                                lineReq.addresses.shipFrom.locationCode = DataDIServer.GetNodeValue(docLinesChilds[i], "U_VALRABEX_SFLOCATION");
                            }

                            //TaxCode
                            string taxCode = DataDIServer.GetNodeValue(docLinesChilds[i], "U_VALRABEX_TAXCODOVER");
                            // A non-empty U_VALRABEX_TAXCODOVER wins; otherwise the item's tax
                            // code is looked up, and if that lookup fails the line goes without a
                            // tax code.
                            if (taxCode != null && taxCode != "")
                                lineReq.taxCode = taxCode;
                            else
                            {
                                rslt = DataDIServer.ItemGetTaxCode(DIServerSession, itemCode);
                                if (rslt.succeed) lineReq.taxCode = rslt.returnObject.ToString();
                            }

                            // ShipTo
                            string shipType = DataDIServer.GetNodeValue(docLinesChilds[i], "U_VALRABEX_SHPTYPE");
                            string shipToCode = DataDIServer.GetNodeValue(docLinesChilds[i], "ShipToCode");
                            // The ship type is compared trimmed and lower-cased. Empty or
                            // "document" keeps the document ship-to and may add the drop-ship
                            // markup. "address" takes the partner ship-to named in the line's
                            // ShipToCode. Any other value changes nothing.
                            if (shipType != null)
                            {
                                switch (shipType.Trim().ToLower())
                                {
                                    case "":
                                    case "document":
                                        // Markup example: a line of 100 with an 8 percent
                                        // drop-ship markup becomes 108, and dropShipPercentage is
                                        // passed on so the line's own expenses get the same
                                        // markup.
                                        if (avataxSettings.DropShipMarkupEnabled)
                                            if (documentShipToAddress.IsDropShip && documentShipToAddress.State == avataxSettings.DropShipMarkupState.Trim())
                                            {
                                                dropShipPercentage = avataxSettings.DropShipMarkupPercentage;
                                                lineReq.amount = lineReq.amount + (lineReq.amount * dropShipPercentage / 100);
                                            }
                                        break;
                                    case "address":
                                        // The named address must be one of the partner's ship-to
                                        // addresses; otherwise the line falls back to a copy of
                                        // the document ship-to below.
                                        if (shipToCode != null && shipToCode != "")
                                            if (bp.BPAddresses.Count(x => x.AddressType == SapAddress.AddressTypeEnum.ShipTo && x.AddressName == shipToCode) > 0)
                                            {
                                                SapAddress lineShipToAddress = (from x in bp.BPAddresses where x.AddressType == SapAddress.AddressTypeEnum.ShipTo && x.AddressName == shipToCode select x).SingleOrDefault();
                                                lineReq.addresses.shipTo = lineShipToAddress.ToAddressLocation();
                                                if (avataxSettings.DropShipMarkupEnabled)
                                                    if (lineShipToAddress.IsDropShip && lineShipToAddress.State == avataxSettings.DropShipMarkupState.Trim())
                                                    {
                                                        dropShipPercentage = avataxSettings.DropShipMarkupPercentage;
                                                        lineReq.amount = lineReq.amount + (lineReq.amount * dropShipPercentage / 100);
                                                    }
                                            }
                                        break;
                                }
                            }
                            // Lines without their own ship-to get a copy of the document's shipTo, so
                            // the location code and clearing below stay on the line.
                            if (lineReq.addresses.shipTo == null) lineReq.addresses.shipTo = Newtonsoft.Json.Linq.JObject.FromObject(req.addresses.shipTo).ToObject<AddressLocationInfo>();

                            // Manually overriding shipTo locationCode
                            if (!String.IsNullOrEmpty(DataDIServer.GetNodeValue(targetDoc, "U_VALRABEX_STLOCATION")))
                            {
                                if (lineReq.addresses.shipTo == null) lineReq.addresses.shipTo = new AddressLocationInfo();
                                lineReq.addresses.shipTo.locationCode = DataDIServer.GetNodeValue(targetDoc, "U_VALRABEX_STLOCATION");
                            }

                            // The line's own ship-to location is applied after the document's, so
                            // it wins when both are set.
                            if (!String.IsNullOrEmpty(DataDIServer.GetNodeValue(docLinesChilds[i], "U_VALRABEX_STLOCATION")))
                            {
                                if (lineReq.addresses.shipTo == null) lineReq.addresses.shipTo = new AddressLocationInfo();
                                lineReq.addresses.shipTo.locationCode = DataDIServer.GetNodeValue(docLinesChilds[i], "U_VALRABEX_STLOCATION");
                            }

                            // If ship to location provided, don't send shipTo fields to avoid overriding user selection
                            if (avataxSettings.DoNotSendShipToIfLocationProvided && !String.IsNullOrEmpty(lineReq.addresses.shipTo.locationCode))
                            {
                                lineReq.addresses.shipTo.city = "";
                                lineReq.addresses.shipTo.country = "";
                                lineReq.addresses.shipTo.postalCode = "";
                                lineReq.addresses.shipTo.region = "";

                                lineReq.addresses.shipTo.line1 = "";
                                lineReq.addresses.shipTo.line2 = "";
                                lineReq.addresses.shipTo.line3 = "";

                                lineReq.addresses.shipTo.latitude = 0;
                                lineReq.addresses.shipTo.longitude = 0;
                            }

                            // For European VAT, pointOfOrderAcceptance is either the line's
                            // shipFrom object itself, or an address holding only the country read
                            // from the configured document field.
                            if (avataxSettings.VATEuropeEnabled)
                            {
                                if (avataxSettings.PointOfOrderAcceptanceIsShipFrom)
                                    lineReq.addresses.pointOfOrderAcceptance = lineReq.addresses.shipFrom;
                                else
                                {
                                    if (!String.IsNullOrEmpty(avataxSettings.PointOfOrderAcceptanceUdfCountry))
                                    {
                                        AddressLocationInfo poAddress = new AddressLocationInfo();
                                        poAddress.country = DataDIServer.GetNodeValue(targetDoc, avataxSettings.PointOfOrderAcceptanceUdfCountry);
                                        lineReq.addresses.pointOfOrderAcceptance = poAddress;
                                    }
                                }
                                // Line-level import and goods-place addresses read the same
                                // configured field names as TaxRequestSetAdditionalAddresses, but
                                // from the line node, and only when the LineLevel settings are on.
                                if (avataxSettings.ImportAddressLineLevel)
                                {
                                    AddressLocationInfo importAddress = new AddressLocationInfo();
                                    if (!String.IsNullOrEmpty(avataxSettings.ImportAddressUdfLine))
                                        importAddress.line1 = DataDIServer.GetNodeValue(docLinesChilds[i], avataxSettings.ImportAddressUdfLine);

                                    if (!String.IsNullOrEmpty(avataxSettings.ImportAddressUdfCity))
                                        importAddress.city = DataDIServer.GetNodeValue(docLinesChilds[i], avataxSettings.ImportAddressUdfCity);

                                    if (!String.IsNullOrEmpty(avataxSettings.ImportAddressUdfState))
                                        importAddress.region = DataDIServer.GetNodeValue(docLinesChilds[i], avataxSettings.ImportAddressUdfState);

                                    if (!String.IsNullOrEmpty(avataxSettings.ImportAddressUdfZip))
                                        importAddress.postalCode = DataDIServer.GetNodeValue(docLinesChilds[i], avataxSettings.ImportAddressUdfZip);

                                    if (!String.IsNullOrEmpty(avataxSettings.ImportAddressUdfCountry))
                                        importAddress.country = DataDIServer.GetNodeValue(docLinesChilds[i], avataxSettings.ImportAddressUdfCountry);

                                    if (!String.IsNullOrEmpty(importAddress.country))
                                        lineReq.addresses.import = importAddress;
                                }
                                if (avataxSettings.GoodsPlaceOrServiceRenderedLineLevel)
                                {
                                    AddressLocationInfo placeOfGoodsAddress = new AddressLocationInfo();
                                    if (!String.IsNullOrEmpty(avataxSettings.GoodsPlaceOrServiceRenderedUdfLine))
                                        placeOfGoodsAddress.line1 = DataDIServer.GetNodeValue(docLinesChilds[i], avataxSettings.GoodsPlaceOrServiceRenderedUdfLine);

                                    if (!String.IsNullOrEmpty(avataxSettings.GoodsPlaceOrServiceRenderedUdfCity))
                                        placeOfGoodsAddress.city = DataDIServer.GetNodeValue(docLinesChilds[i], avataxSettings.GoodsPlaceOrServiceRenderedUdfCity);

                                    if (!String.IsNullOrEmpty(avataxSettings.GoodsPlaceOrServiceRenderedUdfState))
                                        placeOfGoodsAddress.region = DataDIServer.GetNodeValue(docLinesChilds[i], avataxSettings.GoodsPlaceOrServiceRenderedUdfState);

                                    if (!String.IsNullOrEmpty(avataxSettings.GoodsPlaceOrServiceRenderedUdfZip))
                                        placeOfGoodsAddress.postalCode = DataDIServer.GetNodeValue(docLinesChilds[i], avataxSettings.GoodsPlaceOrServiceRenderedUdfZip);

                                    if (!String.IsNullOrEmpty(avataxSettings.GoodsPlaceOrServiceRenderedUdfCountry))
                                        placeOfGoodsAddress.country = DataDIServer.GetNodeValue(docLinesChilds[i], avataxSettings.GoodsPlaceOrServiceRenderedUdfCountry);

                                    if (!String.IsNullOrEmpty(placeOfGoodsAddress.country))
                                        lineReq.addresses.goodsPlaceOrServiceRendered = placeOfGoodsAddress;
                                }
                            }

                            // Exemption codes are applied in order, with later ones overwriting.
                            // First comes the document exemption number, then "Exempt" for a line
                            // with TaxLiable tNO, then "Exempt TaxCode" for a line carrying the
                            // exempt tax code.
                            if (DataDIServer.GetNodeValue(docLinesChilds[i], "TaxLiable") == "tNO")
                                lineReq.exemptionCode = "Exempt";

                            if (DataDIServer.GetNodeValue(docLinesChilds[i], taxLiableField).ToLower() == avataxSettings.AvataxExemptTaxCode.ToLower())
                                lineReq.exemptionCode = "Exempt TaxCode";

                            // The line is added before its expenses, so numbering follows document
                            // order: item line "1", its two expenses "2" and "3", and the next
                            // item line "4".
                            req.lines.Add(lineReq);
                            rslt = LinesAdditionalExpensesLoad(DIServerSession, docLinesChilds[i], lineReq.addresses, sapCompanyInfo, avataxSettings, req, isNegative, freightsToExclude, gAdditionalExpenses, dropShipPercentage, taxIncluded);
                            if (!rslt.succeed) return rslt;
                        }
                    }
                    else // For service
                    {
                        // Service lines pass the same validation and LineType filters, but the
                        // description stands in for the item code and is what the LineItem check
                        // compares.
                        for (int i = 0; i < docLinesChilds.Count; i++)
                        {
                            decimal dropShipPercentage = 0;
                            if (validateAvataxCode && !LineMustCalculateTax(avataxSettings, sapCompanyInfo, docLinesChilds[i])) continue;

                            if (DataDIServer.GetNodeValue(docLinesChilds[i], "LineType") != "dlt_Regular") continue;
                            string itemDescription = DataDIServer.GetNodeValue(docLinesChilds[i], "ItemDescription");

                            // Freight / Expenses don't need to be loaded here

                            if (itemDescription == "" || itemDescription.Trim().ToLower() == avataxSettings.LineItem.Trim().ToLower()) continue;

                            // Service request lines get no addresses object, and their expenses
                            // are handed the same null addresses.
                            LineItemModel lineReq = new LineItemModel();
                            lineReq.ref2 = "Body" + DataDIServer.GetNodeValue(docLinesChilds[i], "LineNum");
                            lineReq.itemCode = itemDescription;
                            lineReq.description = lineReq.itemCode;
                            lineReq.number = (req.lines.Count() + 1).ToString();
                            // The quantity is always 1, and isNegative is not applied to it on
                            // service lines.
                            lineReq.quantity = addExpenseAmount;
                            lineReq.amount = Convert.ToDecimal(DataDIServer.GetNodeValue(docLinesChilds[i], "LineTotal"));
                            lineReq.exemptionCode = req.exemptionNo;
                            lineReq.taxIncluded = taxIncluded;
                            lineReq.customerUsageType = req.customerUsageType;
                            if (!String.IsNullOrEmpty(DataDIServer.GetNodeValue(docLinesChilds[i], "U_VALRABEX_CUUT")))
                                lineReq.customerUsageType = DataDIServer.GetNodeValue(docLinesChilds[i], "U_VALRABEX_CUUT").Trim();

                            // With reverse calculation the amount is U_VALRABEX_ATXUPWT alone, not
                            // multiplied by any quantity.
                            if (DataDIServer.GetNodeValue(targetDoc, "U_VALRABEX_TAXINCL").ToUpper().Trim() == "Y" && DataDIServer.GetNodeValue(targetDoc, "U_VALRABEX_REVCALC").ToUpper().Trim() == "Y")
                                lineReq.amount = Convert.ToDecimal(DataDIServer.GetNodeValue(docLinesChilds[i], "U_VALRABEX_ATXUPWT"));

                            // On service lines only the document ship-to can trigger the drop-ship
                            // markup.
                            if (avataxSettings.DropShipMarkupEnabled)
                                if (documentShipToAddress.IsDropShip && documentShipToAddress.State == avataxSettings.DropShipMarkupState.Trim())
                                {
                                    dropShipPercentage = avataxSettings.DropShipMarkupPercentage;
                                    lineReq.amount = lineReq.amount + (lineReq.amount * dropShipPercentage / 100);
                                }

                            //TaxCode
                            string taxCode = DataDIServer.GetNodeValue(docLinesChilds[i], "U_VALRABEX_TAXCODOVER");
                            // A trimmed override wins; otherwise the configured default service
                            // tax code is used, with no item lookup.
                            if (taxCode != null && taxCode.Trim() != "")
                                lineReq.taxCode = taxCode.Trim();
                            else
                                lineReq.taxCode = avataxSettings.DefaultTaxCodeForServiceDocs;

                            if (DataDIServer.GetNodeValue(docLinesChilds[i], "TaxLiable") == "tNO")
                                lineReq.exemptionCode = "Exempt";

                            if (DataDIServer.GetNodeValue(docLinesChilds[i], taxLiableField).ToLower() == avataxSettings.AvataxExemptTaxCode.ToLower())
                                lineReq.exemptionCode = "Exempt TaxCode";

                            req.lines.Add(lineReq);
                            rslt = LinesAdditionalExpensesLoad(DIServerSession, docLinesChilds[i], lineReq.addresses, sapCompanyInfo, avataxSettings, req, isNegative, freightsToExclude, gAdditionalExpenses, dropShipPercentage, taxIncluded);
                            if (!rslt.succeed) return rslt;
                        }
                    }
                }
                rslt.SetSucceed();
                return rslt;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                rslt.SetFailed(ex);
                return rslt;
            }
        }

        /// <summary>
        /// Tells LinesLoad whether a line should be sent when validation is on. It returns true
        /// when the line's code matches, or when any of the line's expenses does. The code is read
        /// from VatGroup or TaxCode by localization and lower-cased, and it matches when it equals
        /// the liable code or the exempt code. The liable code is the external code in
        /// SAPExternalTax mode and the Avatax code otherwise. Codes are not trimmed here, so a
        /// trailing space means no match. Any exception is logged and the line is treated as not
        /// needing tax.
        /// </summary>
        static bool LineMustCalculateTax(AvataxSettings avataxSettings, Models.SapCompanyInfoModel sapCompanyInfo, XmlNode line)
        {
            try
            {
                string taxLiableField;
                if (sapCompanyInfo.SapCompanyLocalization == Valrabex.AvataxLogic.Models.Enums.CompanyLocalization.Argentina)
                    taxLiableField = "VatGroup";
                else
                    taxLiableField = "TaxCode";

                string taxLiableCode = avataxSettings.TaxResultToDocumentAs == Models.AvataxSettingsModel.TaxResultToDocumentAsEnum.SAPExternalTax ?
                    avataxSettings.ExternalTaxCode.ToLower() : avataxSettings.AvataxTaxCode.ToLower();

                string taxCode = DataDIServer.GetNodeValue(line, taxLiableField).ToLower();
                if (taxCode == taxLiableCode || taxCode == avataxSettings.AvataxExemptTaxCode.ToLower()) return true;

                // Validating expense lines. If there's any expense with tax code, we load document
                XmlNode docLinesAE;
                docLinesAE = line.SelectSingleNode(".//*[local-name()='DocumentLineAdditionalExpenses']");
                if (docLinesAE != null)
                {
                    foreach (XmlNode docAE in docLinesAE.ChildNodes)
                    {
                        taxCode = DataDIServer.GetNodeValue(docAE, taxLiableField).ToLower();
                        if (taxCode == taxLiableCode || taxCode == avataxSettings.AvataxExemptTaxCode.ToLower()) return true;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Adds one document line's own additional expenses as request lines directly after that
        /// line. Nothing is added when the company manages freights and freights are not sent as
        /// lines. An expense is taken when it has an expense code, its trimmed lower-cased tax code
        /// equals the liable code, and it is not excluded. It then gets a signed unit quantity, the
        /// parent line's markup, the parent's addresses object and a ref2 tag built from the parent
        /// LineNumber and GroupCode. Exceptions become a failed result.
        /// </summary>
        static FunctionResult LinesAdditionalExpensesLoad(Session DIServerSession, XmlNode lineNode, Avalara.AvaTax.RestClient.AddressesModel addresses, Models.SapCompanyInfoModel sapCompanyInfo, AvataxSettings avataxSettings, CreateTransactionModel req, bool isNegative, List<AdditionalExpenseModel> freightsToExclude, Dictionary<int, AdditionalExpenseModel> gAdditionalExpenses, decimal amountMarkUpPercentage, bool taxIncluded)
        {
            int addExpenseAmount = 1;
            int creditOrder = -1;
            FunctionResult result = new FunctionResult();
            try
            {
                if (sapCompanyInfo.ManageFreights && !avataxSettings.SendFreightsAsLineItems)
                {
                    result.SetSucceed();
                    return result;
                }
                string taxLiableField;
                if (sapCompanyInfo.SapCompanyLocalization == Valrabex.AvataxLogic.Models.Enums.CompanyLocalization.Argentina)
                    taxLiableField = "VatGroup";
                else
                    taxLiableField = "TaxCode";

                string taxLiable = avataxSettings.TaxResultToDocumentAs == Models.AvataxSettingsModel.TaxResultToDocumentAsEnum.SAPExternalTax ?
                    avataxSettings.ExternalTaxCode.ToLower() : avataxSettings.AvataxTaxCode.ToLower();

                if (lineNode.SelectSingleNode(".//*[local-name()='DocumentLineAdditionalExpenses']") != null)
                {
                    // Importing the expense container detached scopes the search to it and leaves
                    // targetDoc untouched; lineNode is reused to hold the copy.
                    lineNode = (new XmlDocument()).ImportNode(lineNode.SelectSingleNode(".//*[local-name()='DocumentLineAdditionalExpenses']"), true);
                    XmlNodeList docLineAEs = lineNode.SelectNodes(".//*[local-name()='DocumentLineAdditionalExpense']");
                    for (int i = 0; i < docLineAEs.Count; i++)
                    {
                        if (DataDIServer.GetNodeValue(docLineAEs[i], "ExpenseCode").Trim() == "") continue;
                        // Unlike document-level expenses, only the liable code is accepted here,
                        // so an expense with only the exempt code is skipped.
                        if (DataDIServer.GetNodeValue(docLineAEs[i], taxLiableField).Trim().ToLower() != taxLiable) continue;
                        int expenseCode = Convert.ToInt32(DataDIServer.GetNodeValue(docLineAEs[i], "ExpenseCode"));
                        // Freight to be excluded
                        if ((from x in freightsToExclude where x.ExpnsCode == expenseCode.ToString() select x).Count() > 0) continue;
                        if (!gAdditionalExpenses.ContainsKey(expenseCode))
                        {
                            result = DataDIServer.AdditionalExpenseGetCodeByCode(DIServerSession, expenseCode);
                            if (!result.succeed) return result;
                            gAdditionalExpenses.Add(expenseCode, result.returnObject as AdditionalExpenseModel);
                        }
                        AdditionalExpenseModel additionalExpense = gAdditionalExpenses[expenseCode];
                        LineItemModel freightLine = new LineItemModel();
                        freightLine.addresses = new Avalara.AvaTax.RestClient.AddressesModel();
                        freightLine.itemCode = additionalExpense.ExpnsName;
                        freightLine.description = DataDIServer.GetNodeValue(docLineAEs[i], "Remarks");
                        freightLine.number = Convert.ToString(req.lines.Count() + 1);
                        freightLine.quantity = addExpenseAmount;
                        freightLine.amount = Convert.ToDecimal(DataDIServer.GetNodeValue(docLineAEs[i], "LineTotal"));
                        freightLine.discounted = avataxSettings.FreightDiscountLine;
                        freightLine.ref2 = "LinAddExp" + DataDIServer.GetNodeValue(docLineAEs[i], "LineNumber") + "." + DataDIServer.GetNodeValue(docLineAEs[i], "GroupCode");
                        freightLine.exemptionCode = req.exemptionNo;
                        // The freight line shares the parent line's addresses object instead of a
                        // copy, so both describe the same ship-from and ship-to.
                        freightLine.addresses = addresses;
                        freightLine.taxIncluded = taxIncluded;
                        if (isNegative)
                            freightLine.quantity = freightLine.quantity * creditOrder;
                        // The parent line's drop-ship markup applies to the expense amount too, so
                        // 50 at 8 percent becomes 54.
                        freightLine.amount = freightLine.amount + (freightLine.amount * amountMarkUpPercentage / 100);
                        // Exemption codes follow the item-line order: the document exemption
                        // number first, then "Exempt" for TaxLiable tNO, then "Exempt TaxCode".
                        if (DataDIServer.GetNodeValue(docLineAEs[i], "TaxLiable") == "tNO")
                            freightLine.exemptionCode = "Exempt";
                        if (DataDIServer.GetNodeValue(docLineAEs[i], taxLiableField).ToLower() == avataxSettings.AvataxExemptTaxCode.ToLower())
                            freightLine.exemptionCode = "Exempt TaxCode";
                        req.lines.Add(freightLine);
                    }
                }
                result.SetSucceed();
                return result;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                result.SetFailed(ex);
                return result;
            }
        }

        /// <summary>
        /// Response set the SAP XmlDocument
        /// </summary>
        static FunctionResult ResponseTaxSetToTargetDocument(bool OnlyUDFs, Session DIServerSession, AvataxSettings avataxSettings, List<AdditionalExpenseModel> freightsToExclude, Models.SapCompanyInfoModel sapCompanyInfo, TransactionModel taxResponse, XmlDocument targetDoc)
        {
            FunctionResult rslt = new FunctionResult();
            // Highest existing LineNum, filled by ClearLineItemTax and used to number a new tax
            // line.
            Int32 maxLineNum = 0;
            try
            {
                rslt = ResponseTaxSetHeaderUDFs(avataxSettings, taxResponse, targetDoc);
                if (!rslt.succeed) return rslt;
                if (OnlyUDFs) return rslt;

                // Delete previous tax lines (fixed tax line or exempt tax, etc)
                rslt = ClearLineItemTax(avataxSettings, targetDoc, out maxLineNum);
                if (!rslt.succeed) return rslt;
                // Delete previous additional expenses tax (fixed tax line or exempt tax, etc)
                rslt = ClearAdditionalExpensesTax(avataxSettings, freightsToExclude, targetDoc);
                if (!rslt.succeed) return rslt;

                // Delete previous external tax info
                rslt = ClearExternalTax(targetDoc);
                if (!rslt.succeed) return rslt;

                // Option selected in Avatax Settings
                switch (avataxSettings.TaxResultToDocumentAs)
                {
                    case Models.AvataxSettingsModel.TaxResultToDocumentAsEnum.LineItem:
                        rslt = ResponseTaxSetAsLineItem(avataxSettings, sapCompanyInfo, taxResponse, targetDoc, maxLineNum);
                        if (!rslt.succeed) return rslt;
                        break;
                    case Models.AvataxSettingsModel.TaxResultToDocumentAsEnum.AdditionalExpense:
                        // With DiscriminateTaxes, tax is split into one additional expense per
                        // jurisdiction summary instead of one total expense.
                        if (avataxSettings.DiscriminateTaxes)
                        {
                            rslt = ResponseTaxSetDiscriminated(DIServerSession, avataxSettings, sapCompanyInfo, freightsToExclude, taxResponse, targetDoc);
                            if (!rslt.succeed) return rslt;
                        }
                        else
                        {
                            rslt = ResponseTaxSetAsAdditionalExpense(avataxSettings, sapCompanyInfo, freightsToExclude, taxResponse, targetDoc);
                            if (!rslt.succeed) return rslt;
                        }
                        break;
                    case Models.AvataxSettingsModel.TaxResultToDocumentAsEnum.SAPExternalTax:
                        rslt = ResponseTaxSetAsExternal(DIServerSession, avataxSettings, taxResponse, targetDoc);
                        if (!rslt.succeed) return rslt;
                        break;
                }

                // Per-line rates, amounts and codes are written for every mode after the
                // mode-specific write.
                rslt = ResponseTaxSetLineAndFreightDetails(avataxSettings, taxResponse, targetDoc);
                if (!rslt.succeed) return rslt;

                rslt.SetSucceed();
                return rslt;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                rslt.SetFailed(ex);
                return rslt;
            }
        }

        /// <summary>
        /// Removes the tax lines left by an earlier write and reports, through maxLineNum, the
        /// highest LineNum that parses as an integer. Tax lines are found by the configured
        /// LineItem, compared trimmed and lower-cased, in ItemCode for item documents and in
        /// ItemDescription otherwise. For lines numbered 0, 1 and 2, the next tax line gets 3. The
        /// DocumentLines node must exist, or the method fails through its handler.
        /// </summary>
        static FunctionResult ClearLineItemTax(AvataxSettings avataxSettings, XmlDocument targetDoc, out Int32 maxLineNum)
        {
            FunctionResult rslt = new FunctionResult();
            maxLineNum = 0;
            try
            {
                string lineItemField;
                if (DataDIServer.GetNodeValue(targetDoc, "DocType") == "dDocument_Items")
                    lineItemField = "ItemCode";
                else
                    lineItemField = "ItemDescription";

                XmlNode taxLines = targetDoc.SelectSingleNode("//*[local-name()='DocumentLines']");
                XmlNodeList taxLinesNumChild = taxLines.SelectNodes(".//*[local-name()='DocumentLine']");
                for (int i = 0; i < taxLinesNumChild.Count; i++)
                {
                    if (DataDIServer.GetNodeValue(taxLinesNumChild[i], lineItemField).Trim().ToLower() == avataxSettings.LineItem.Trim().ToLower())
                        taxLinesNumChild[i].ParentNode.RemoveChild(taxLinesNumChild[i]);

                    // Calculate Line Number
                    Int32 lineNumT;
                    if (Int32.TryParse(DataDIServer.GetNodeValue(taxLinesNumChild[i], "LineNum"), out lineNumT))
                        if (lineNumT > maxLineNum)
                            maxLineNum = lineNumT;

                }
                rslt.SetSucceed();
                return rslt;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                rslt.SetFailed(ex);
                return rslt;
            }
        }
        /// <summary>
        /// Resets document-level expenses whose codes are in freightsToExclude. The expense
        /// configured as ShipEasyFreight is kept when ShipEasyAddExpense is on. In
        /// AdditionalExpense mode an excluded node stays, with LineTotal 0, empty Remarks and its
        /// tax UDFs reset, so the write that follows can reuse it. In every other mode the node is
        /// removed.
        /// </summary>
        static FunctionResult ClearAdditionalExpensesTax(AvataxSettings avataxSettings, List<AdditionalExpenseModel> freightsToExclude, XmlDocument targetDoc)
        {
            FunctionResult result = new FunctionResult();
            try
            {
                XmlNode docNodeAE = targetDoc.SelectSingleNode("//*[local-name()='DocumentAdditionalExpenses']");
                if (docNodeAE == null)
                {
                    result.SetSucceed();
                    return result;
                }
                List<string> excludeAE = (from x in freightsToExclude select x.ExpnsCode).ToList();
                // The children are copied to a list first, so removing nodes inside the loop does
                // not disturb the iteration over the remaining siblings.
                foreach (XmlNode docAEChild in docNodeAE.ChildNodes.Cast<XmlNode>().ToList())
                {
                    string expenseCode = DataDIServer.GetNodeValue(docAEChild, "ExpenseCode");
                    if (excludeAE.Contains(expenseCode))
                    {
                        // If Ship Easy Freight, don't clear. Ship Easy shows Fgt Charges on Freight field
                        if (avataxSettings.ShipEasyAddExpense && avataxSettings.ShipEasyFreight == expenseCode)
                            continue;

                        if (avataxSettings.TaxResultToDocumentAs != Models.AvataxSettingsModel.TaxResultToDocumentAsEnum.AdditionalExpense)
                            docNodeAE.RemoveChild(docAEChild);
                        else
                        {
                            DataDIServer.SetNodeValue(docAEChild, "LineTotal", "0");
                            DataDIServer.SetNodeValue(docAEChild, "Remarks", "");
                            DataDIServer.SetNodeValue(docAEChild, "U_VALRABEX_TAXRATE", "0");
                            DataDIServer.SetNodeValue(docAEChild, "U_VALRABEX_TAXTAXT", "0");
                            DataDIServer.SetNodeValue(docAEChild, "U_VALRABEX_TAXCODE", "");
                        }
                    }
                }
                result.SetSucceed();
                return result;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                result.SetFailed(ex);
                return result;
            }
        }

        /// <summary>
        /// Sets every ExternalCalcTaxRate and ExternalCalcTaxAmount value in the document to 0.
        /// This must run before ResponseTaxSetAsExternalForLine, which adds new amounts to whatever
        /// value a jurisdiction node already holds.
        /// </summary>
        static FunctionResult ClearExternalTax(XmlDocument targetDoc)
        {
            FunctionResult rslt = new FunctionResult();

            try
            {
                DataDIServer.SetMultipleNodesValues(targetDoc, "ExternalCalcTaxRate", "0");
                DataDIServer.SetMultipleNodesValues(targetDoc, "ExternalCalcTaxAmount", "0");

                rslt.SetSucceed();
                return rslt;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                rslt.SetFailed(ex);
                return rslt;
            }
        }

        /// <summary>
        /// Appends one DocumentLine that holds the whole response tax as its LineTotal, numbered
        /// maxLineNum + 1 and coded with the configured LineItem and the Avatax tax code. Item
        /// documents get quantity, inventory quantity and factors of 1 and a zero discount. Service
        /// documents get the LineItem as description and the tax GL account as AccountCode.
        /// </summary>
        static FunctionResult ResponseTaxSetAsLineItem(AvataxSettings avataxSettings, Models.SapCompanyInfoModel sapCompanyInfo,TransactionModel taxResponse, XmlDocument targetDoc, Int32 maxLineNum)
        {
            FunctionResult rslt = new FunctionResult();
            XmlNode taxLines;
            XmlNode taxLn = null;

            try
            {
                string taxLiableField;
                if (sapCompanyInfo.SapCompanyLocalization == Valrabex.AvataxLogic.Models.Enums.CompanyLocalization.Argentina)
                    taxLiableField = "VatGroup";
                else
                    taxLiableField = "TaxCode";

                // The total tax is turned into text with the current culture's double formatting.
                string taxNum = Convert.ToDouble(taxResponse.totalTax).ToString();
                taxLines = targetDoc.SelectSingleNode("//*[local-name()='DocumentLines']");

                /* Document Items*/
                if (DataDIServer.GetNodeValue(targetDoc, "DocType") == "dDocument_Items")
                {
                    // The element is created in the DocumentLines namespace so it matches its
                    // sibling lines.
                    taxLn = targetDoc.CreateElement("DocumentLine", taxLines.NamespaceURI);
                    DataDIServer.AppendChildNode(targetDoc, taxLn, "LineNum", (maxLineNum + 1).ToString());
                    DataDIServer.AppendChildNode(targetDoc, taxLn, "ItemCode", avataxSettings.LineItem);
                    DataDIServer.AppendChildNode(targetDoc, taxLn, "Quantity", "1.000000");
                    DataDIServer.AppendChildNode(targetDoc, taxLn, "InventoryQuantity", "1.000000");
                    DataDIServer.AppendChildNode(targetDoc, taxLn, "Factor1", "1.000000");
                    DataDIServer.AppendChildNode(targetDoc, taxLn, "Factor2", "1.000000");
                    DataDIServer.AppendChildNode(targetDoc, taxLn, "Factor3", "1.000000");
                    DataDIServer.AppendChildNode(targetDoc, taxLn, "Factor4", "1.000000");
                    DataDIServer.AppendChildNode(targetDoc, taxLn, "DiscountPercent", "0");
                    // Item Type
                    DataDIServer.AppendChildNode(targetDoc, taxLn, "LineType", "dlt_Regular");
                    //TaxCode
                    DataDIServer.AppendChildNode(targetDoc, taxLn, taxLiableField, avataxSettings.AvataxTaxCode);
                    //Tax
                    DataDIServer.AppendChildNode(targetDoc, taxLn, "LineTotal", taxNum);
                    taxLines.AppendChild(taxLn);
                }
                /* Document Services */
                else
                {
                    taxLn = targetDoc.CreateElement("DocumentLine", taxLines.NamespaceURI);
                    DataDIServer.AppendChildNode(targetDoc, taxLn, "LineNum", (maxLineNum + 1).ToString());
                    //TaxCode
                    DataDIServer.AppendChildNode(targetDoc, taxLn, taxLiableField, avataxSettings.AvataxTaxCode);
                    //Description
                    DataDIServer.AppendChildNode(targetDoc, taxLn, "ItemDescription", avataxSettings.LineItem);
                    // Account code (Tax GL Account)
                    DataDIServer.AppendChildNode(targetDoc, taxLn, "AccountCode", avataxSettings.TaxGlAccount);
                    DataDIServer.AppendChildNode(targetDoc, taxLn, "LineTotal", taxNum);
                    // Item Type
                    DataDIServer.AppendChildNode(targetDoc, taxLn, "LineType", "dlt_Regular");
                    taxLines.AppendChild(taxLn);
                }
                rslt.SetSucceed();
                return rslt;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                rslt.SetFailed(ex);
                return rslt;
            }
        }

        /// <summary>
        /// Writes the total tax to U_VALRABEX_TAXSATAX, "Y" to U_VALRABEX_ATCAL and the local date
        /// as yyyy-MM-dd to U_VALRABEX_TAXCDAT on the Document node, then removes any attributes
        /// from the last two nodes. This is the only write when setOnlyUDFs is true.
        /// </summary>
        static FunctionResult ResponseTaxSetHeaderUDFs(AvataxSettings avataxSettings, TransactionModel taxResponse, XmlDocument targetDoc)
        {
            FunctionResult rslt = new FunctionResult();
            try
            {
                XmlNode docNode;
                string taxNum = Convert.ToDouble(taxResponse.totalTax).ToString();
                docNode = targetDoc.SelectSingleNode(".//*[local-name()='Document']");
                DataDIServer.SetNodeValue(docNode, "U_VALRABEX_TAXSATAX", taxNum);
                DataDIServer.SetNodeValue(docNode, "U_VALRABEX_ATCAL", "Y");
                DataDIServer.RemoveNodeAttributes(docNode.SelectSingleNode(".//*[local-name()='U_VALRABEX_ATCAL']"));
                DataDIServer.SetNodeValue(docNode, "U_VALRABEX_TAXCDAT", DateTime.Now.ToString("yyyy-MM-dd"));
                DataDIServer.RemoveNodeAttributes(docNode.SelectSingleNode(".//*[local-name()='U_VALRABEX_TAXCDAT']"));
                rslt.SetSucceed();
                return rslt;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                rslt.SetFailed(ex);
                return rslt;
            }
        }
        /// <summary>
        /// Copies per-line results back onto the XML. For each response line tagged "Body", the
        /// DocumentLine with that LineNum gets the summed detail rate and tax, plus those of its
        /// "LinAddExp" expenses. It also gets the tax code and, for European VAT, the VAT code and
        /// invoice message. Each response line tagged "AdEx" updates the document expense with that
        /// LineNum in the same way. For open lines of tax-included, reverse-calculated documents,
        /// the totals are replaced by AvaTax line amounts.
        /// </summary>
        static FunctionResult ResponseTaxSetLineAndFreightDetails(AvataxSettings avataxSettings, TransactionModel taxResponse, XmlDocument targetDoc)
        {
            FunctionResult rslt = new FunctionResult();
            XmlNode xmlNd;
            try
            {
                xmlNd = targetDoc.SelectSingleNode(".//*[local-name()='DocumentLines']");
                foreach (Avalara.AvaTax.RestClient.TransactionLineModel taxLine in (from x in taxResponse.lines where x.ref2.StartsWith("Body") select x))
                {
                    string lineNum = taxLine.ref2.Replace("Body", "");
                    IEnumerable<Avalara.AvaTax.RestClient.TransactionLineModel> add = (from x in taxResponse.lines where x.ref2.StartsWith("LinAddExp" + lineNum + ".") select x);
                    XmlNode xmlTn = xmlNd.SelectSingleNode("DocumentLine/LineNum[text()='" + lineNum + "']");
                    if (xmlTn != null && xmlTn.ParentNode != null)
                    {
                        xmlTn = xmlTn.ParentNode;
                        // Rates of all detail rows are added: details of 0.06 and 0.01 plus one
                        // expense detail of 0.0725 give 0.1425.
                        decimal taxRate = Convert.ToDecimal(taxLine.details.Sum(x => x.rate));
                        if (add.Count() > 0) taxRate += Convert.ToDecimal(add.Sum(x => x.details.Sum(z => z.rate)));
                        XmlNode temp = DataDIServer.AppendChildNode(targetDoc, xmlTn, "U_VALRABEX_TAXRATE", taxRate.ToString());
                        DataDIServer.RemoveNodeAttributes(temp);
                        decimal taxCalc = Convert.ToDecimal(taxLine.details.Sum(x => x.taxCalculated));
                        if (add.Count() > 0) taxCalc += Convert.ToDecimal(add.Sum(x => x.details.Sum(z => z.taxCalculated)));
                        temp = DataDIServer.AppendChildNode(targetDoc, xmlTn, "U_VALRABEX_TAXTAXT", taxCalc.ToString());
                        DataDIServer.RemoveNodeAttributes(temp);
                        temp = DataDIServer.AppendChildNode(targetDoc, xmlTn, "U_VALRABEX_TAXCODE", taxLine.taxCode);
                        DataDIServer.RemoveNodeAttributes(temp);

                        if (avataxSettings.VATEuropeEnabled)
                        {
                            temp = DataDIServer.AppendChildNode(targetDoc, xmlTn, "U_VALRABEX_VATCODE", taxLine.vatCode);
                            DataDIServer.RemoveNodeAttributes(temp);
                            temp = DataDIServer.AppendChildNode(targetDoc, xmlTn, "U_VALRABEX_AVMSG", "");
                            DataDIServer.RemoveNodeAttributes(temp);
                            DataDIServer.AppendChildNode(targetDoc, xmlTn, "U_VALRABEX_AVMSG", AvataxHelpers.ReponseGetInvoiceMessage(taxResponse, taxLine.lineNumber));
                        }

                        // Only open lines change price; the new unit price is the AvaTax line
                        // amount over its quantity, so 110 over 2 gives 55.
                        if (DataDIServer.GetNodeValue(targetDoc, "U_VALRABEX_TAXINCL").ToUpper().Trim() == "Y" && DataDIServer.GetNodeValue(targetDoc, "U_VALRABEX_REVCALC").ToUpper().Trim() == "Y" && DataDIServer.GetNodeValue(xmlTn, "LineStatus") == "bost_Open")
                        {
                            // NEW UNIT PRICE = LINE AMOUNT / QTY
                            DataDIServer.AppendChildNode(targetDoc, xmlTn, "UnitPrice", Convert.ToDouble(taxLine.lineAmount / taxLine.quantity).ToString());
                            DataDIServer.AppendChildNode(targetDoc, xmlTn, "LineTotal", Convert.ToDouble(taxLine.lineAmount).ToString());
                        }
                    }
                }
                // The expense pass needs a DocumentAdditionalExpenses node whenever the response
                // holds "AdEx" lines, which come only from such expenses.
                xmlNd = targetDoc.SelectSingleNode(".//*[local-name()='DocumentAdditionalExpenses']");
                foreach (Avalara.AvaTax.RestClient.TransactionLineModel taxLine in (from x in taxResponse.lines where x.ref2.StartsWith("AdEx") select x))
                {
                    XmlNode xmlTn = xmlNd.SelectSingleNode("DocumentAdditionalExpense/LineNum[text()='" + taxLine.ref2.Replace("AdEx", "") + "']");
                    if (xmlTn != null && xmlTn.ParentNode != null)
                    {
                        xmlTn = xmlTn.ParentNode;
                        var temp = DataDIServer.AppendChildNode(targetDoc, xmlTn, "U_VALRABEX_TAXRATE", taxLine.details.Sum(x => x.rate).ToString());
                        DataDIServer.RemoveNodeAttributes(temp);
                        // The expense tax is the line's own taxCalculated, not a sum of details as
                        // for document lines.
                        temp = DataDIServer.AppendChildNode(targetDoc, xmlTn, "U_VALRABEX_TAXTAXT", taxLine.taxCalculated.ToString());
                        DataDIServer.RemoveNodeAttributes(temp);
                        temp = DataDIServer.AppendChildNode(targetDoc, xmlTn, "U_VALRABEX_TAXCODE", taxLine.taxCode);
                        DataDIServer.RemoveNodeAttributes(temp);

                        if (avataxSettings.VATEuropeEnabled)
                        {
                            temp = DataDIServer.AppendChildNode(targetDoc, xmlTn, "U_VALRABEX_VATCODE", taxLine.vatCode);
                            DataDIServer.RemoveNodeAttributes(temp);
                            temp = DataDIServer.AppendChildNode(targetDoc, xmlTn, "U_VALRABEX_AVMSG", "");
                            DataDIServer.RemoveNodeAttributes(temp);
                            if (taxResponse.invoiceMessages != null)
                            {
                                // Only the first invoice message that lists this line number is
                                // written to the expense.
                                IEnumerable< Avalara.AvaTax.RestClient.InvoiceMessageModel> invMsgs = (from x in taxResponse.invoiceMessages where x.lineNumbers.Contains(taxLine.lineNumber) select x);
                                if (invMsgs.Count() > 0)
                                    DataDIServer.AppendChildNode(targetDoc, xmlTn, "U_VALRABEX_AVMSG", invMsgs.FirstOrDefault().content);
                            }
                        }
                        // Expenses are tested on a Status field, not LineStatus, before their
                        // LineTotal is replaced.
                        if (DataDIServer.GetNodeValue(targetDoc, "U_VALRABEX_TAXINCL").ToUpper().Trim() == "Y" && DataDIServer.GetNodeValue(targetDoc, "U_VALRABEX_REVCALC").ToUpper().Trim() == "Y" && DataDIServer.GetNodeValue(xmlTn, "Status") == "bost_Open")
                        {
                            DataDIServer.AppendChildNode(targetDoc, xmlTn, "LineTotal", Convert.ToDouble(taxLine.lineAmount).ToString());
                        }
                    }
                }
                rslt.SetSucceed();
                return rslt;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                rslt.SetFailed(ex);
                return rslt;
            }
        }

        /// <summary>
        /// Writes jurisdiction-level tax for SAP external tax. It handles every document line, line
        /// expense and document expense whose TaxCode is one of the company's sales tax codes,
        /// compared without case. Each one is passed to ResponseTaxSetAsExternalForLine with its
        /// jurisdiction node prefix ("Line", "LineExpense" or "DocExpense") and the ref2 tag it was
        /// sent under. An exception thrown there ends the whole write as a failed result.
        /// </summary>
        static FunctionResult ResponseTaxSetAsExternal(Session DIServerSession, AvataxSettings avataxSettings, TransactionModel taxResponse, XmlDocument targetDoc)
        {
            FunctionResult rslt = new FunctionResult();
            try
            {
                // Retrieving Taxable Tax Codes
                rslt = DataDIServer.SalesTaxesGetAll(DIServerSession);
                if (!rslt.succeed) return rslt;
                List<SalesTaxModel> taxCodes = rslt.returnObject as List<SalesTaxModel>;

                XmlNode docLines = targetDoc.SelectSingleNode(".//*[local-name()='DocumentLines']");
                if (docLines != null)
                {
                    foreach (XmlNode docLine in docLines.ChildNodes)
                    {
                        string taxCode = DataDIServer.GetNodeValue(docLine, "TaxCode");
                        // A line whose code is not a sales tax code is skipped together with its
                        // expenses, because the continue also passes over the expense loop below.
                        if (taxCodes.Count(x => x.Code.ToLower() == taxCode.ToLower()) < 1) continue;

                        SalesTaxModel salesTax = (from x in taxCodes where x.Code.ToLower() == taxCode.ToLower() select x).FirstOrDefault();

                        ResponseTaxSetAsExternalForLine(docLine, "Line", "Body" + DataDIServer.GetNodeValue(docLine, "LineNum"), salesTax,
                            avataxSettings, targetDoc, taxResponse);

                        XmlNode docExpenses = docLine.SelectSingleNode(".//*[local-name()='DocumentLineAdditionalExpenses']");
                        if (docExpenses != null)
                        {
                            foreach (XmlNode docExpense in docExpenses.ChildNodes)
                            {
                                taxCode = DataDIServer.GetNodeValue(docExpense, "TaxCode");
                                if (taxCodes.Count(x => x.Code.ToLower() == taxCode.ToLower()) < 1) continue;

                                SalesTaxModel expenseTax = (from x in taxCodes where x.Code.ToLower() == taxCode.ToLower() select x).FirstOrDefault();

                                ResponseTaxSetAsExternalForLine(docExpense, "LineExpense", "LinAddExp" + DataDIServer.GetNodeValue(docExpense, "LineNumber") + "." + DataDIServer.GetNodeValue(docExpense, "GroupCode"), expenseTax,
                                    avataxSettings, targetDoc, taxResponse);
                            }
                        }

                    }
                }

                XmlNode docAdditionalExpenses = targetDoc.SelectSingleNode(".//*[local-name()='DocumentAdditionalExpenses']");
                if (docAdditionalExpenses != null)
                {
                    foreach (XmlNode docExpense in docAdditionalExpenses.ChildNodes)
                    {
                        string taxCode = DataDIServer.GetNodeValue(docExpense, "TaxCode");
                        if (taxCodes.Count(x => x.Code.ToLower() == taxCode.ToLower()) < 1) continue;

                        SalesTaxModel expenseTax = (from x in taxCodes where x.Code.ToLower() == taxCode.ToLower() select x).FirstOrDefault();

                        ResponseTaxSetAsExternalForLine(docExpense, "DocExpense", "AdEx" + DataDIServer.GetNodeValue(docExpense, "LineNum"), expenseTax,
                            avataxSettings, targetDoc, taxResponse);
                    }
                }
                rslt.SetSucceed();
                return rslt;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                rslt.SetFailed(ex);
                return rslt;
            }
        }
        /// <summary>
        /// Adds one line's AvaTax details to its prefix-named TaxJurisdictions node, but only when
        /// the node's TaxCode is exactly the external tax code, case included. The details of the
        /// first response line whose ref2 equals taxRef are grouped by jurisdiction type. Each type
        /// is mapped to a configured SAP code and type, with unknown types getting code "" and type
        /// -99. The values are added to the matching jurisdiction node, which is created if absent.
        /// Exceptions are logged and thrown on.
        /// </summary>
        static void ResponseTaxSetAsExternalForLine(XmlNode docLine, string prefixJurisdictionNode, string taxRef, 
            SalesTaxModel salesTax, AvataxSettings avataxSettings, XmlDocument targetDoc,
            TransactionModel taxResponse)
        {
            int jurType;
            string jurCode;
            bool found = false;
            XmlNode jurNode = null;

            try
            {
                if (DataDIServer.GetNodeValue(docLine, "TaxCode") != avataxSettings.ExternalTaxCode) return;

                XmlNode jurTaxes = docLine.SelectSingleNode(".//*[local-name()='" + prefixJurisdictionNode + "TaxJurisdictions']");
                // The jurisdictions container is created if missing. Note that it is created
                // without a namespace; the jurisdiction nodes added inside it take its namespace.
                if (jurTaxes == null)
                {
                    jurTaxes = targetDoc.CreateElement(prefixJurisdictionNode + "TaxJurisdictions");
                    docLine.AppendChild(jurTaxes);
                }

                IEnumerable<Avalara.AvaTax.RestClient.TransactionLineModel> taxLines = (from x in taxResponse.lines where
                                                                                    x.ref2.Equals(taxRef) select x);
                // A line that AvaTax did not return keeps only its jurisdiction container, with
                // nothing added.
                if (taxLines.Count() == 0) return;

                List<Avalara.AvaTax.RestClient.TransactionLineDetailModel> taxDetails = taxLines.FirstOrDefault().details;

                List<Avalara.AvaTax.RestClient.JurisdictionType?> detailJurisTypes = (from x in taxDetails select x.jurisdictionType).Distinct().ToList();

                foreach(Avalara.AvaTax.RestClient.JurisdictionType? detailJurisType in detailJurisTypes)
                {
                    switch (detailJurisType)
                    {
                        case Avalara.AvaTax.RestClient.JurisdictionType.Country:
                            jurCode= avataxSettings.ExternalSTACountry.Code;
                            jurType = avataxSettings.ExternalSTACountry.Type;
                            break;
                        case Avalara.AvaTax.RestClient.JurisdictionType.State:
                            jurCode = avataxSettings.ExternalSTAState.Code;
                            jurType = avataxSettings.ExternalSTAState.Type;
                            break;
                        case Avalara.AvaTax.RestClient.JurisdictionType.County:
                            jurCode = avataxSettings.ExternalSTACounty.Code;
                            jurType = avataxSettings.ExternalSTACounty.Type;
                            break;
                        case Avalara.AvaTax.RestClient.JurisdictionType.City:
                            jurCode = avataxSettings.ExternalSTACity.Code;
                            jurType = avataxSettings.ExternalSTACity.Type;
                            break;
                        case Avalara.AvaTax.RestClient.JurisdictionType.Special:
                            jurCode = avataxSettings.ExternalSTASpecial.Code;
                            jurType = avataxSettings.ExternalSTASpecial.Type;
                            break;
                        default:
                            jurCode = "";
                            jurType = -99;
                            break;
                    }

                    // A jurisdiction node is matched on both code and type text, so two AvaTax
                    // types mapped to the same configured pair add into one node.
                    found = false;
                    foreach (XmlNode jurChild in jurTaxes.ChildNodes)
                    {
                        if (DataDIServer.GetNodeValue(jurChild, "JurisdictionCode") == jurCode
                            && DataDIServer.GetNodeValue(jurChild, "JurisdictionType") == jurType.ToString())
                        {
                            jurNode = jurChild;
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                    {
                        // A new jurisdiction node takes the container's namespace and records the
                        // line's LineNum, the configured type and the configured code.
                        jurNode = targetDoc.CreateElement(prefixJurisdictionNode + "TaxJurisdiction", jurTaxes.NamespaceURI);
                        DataDIServer.AppendChildNode(targetDoc, jurNode, "LineNumber",
                            DataDIServer.GetNodeValue(docLine, "LineNum"));
                        DataDIServer.AppendChildNode(targetDoc, jurNode, "JurisdictionType",
                            jurType.ToString());
                        DataDIServer.AppendChildNode(targetDoc, jurNode, "JurisdictionCode", 
                            jurCode);
                        jurTaxes.AppendChild(jurNode);
                    }
                    IEnumerable<Avalara.AvaTax.RestClient.TransactionLineDetailModel> detailJuris = (from x in taxDetails where x.jurisdictionType == detailJurisType select x);
                    double taxRate = DataDIServer.GetNodeValueAsDouble(jurNode, "ExternalCalcTaxRate");
                    double taxAmount = DataDIServer.GetNodeValueAsDouble(jurNode, "ExternalCalcTaxAmount");
                    // New values are added to the existing ones, so a State node holding 0.04 that
                    // receives details of 0.01 and 0.005 becomes 0.055. Values are written with
                    // the invariant culture.
                    double newTaxRate = taxRate + Convert.ToDouble(detailJuris.Sum(x => x.rate));
                    double newTaxAmount = taxAmount + Convert.ToDouble(detailJuris.Sum(x => x.taxCalculated));
                    DataDIServer.AppendChildNode(targetDoc, jurNode, "ExternalCalcTaxRate", newTaxRate.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    DataDIServer.AppendChildNode(targetDoc, jurNode, "ExternalCalcTaxAmount", newTaxAmount.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
                
            } catch (Exception ex)
            {
                Common.Log.Error(ex);
                throw ex;
            }
        }
           
        /// <summary>
        /// Writes tax as one additional expense per AvaTax summary row, using the expense that the
        /// settings map to the row's jurisdiction type. The expenses container is created if
        /// absent. Excluded expenses are zeroed, and their tax code and remarks cleared. For each
        /// summary, an existing expense with the mapped code gets the Avatax tax code and the
        /// summary tax added to its LineTotal; otherwise a new expense is appended. Rows mapped to
        /// the same expense accumulate, so rows of 3.00 and 1.50 on a zeroed line give 4.50.
        /// </summary>
        static FunctionResult ResponseTaxSetDiscriminated(Session DIServerSession, AvataxSettings avataxSettings, Models.SapCompanyInfoModel sapCompanyInfo, List<AdditionalExpenseModel> freightsToExclude, TransactionModel taxResponse, XmlDocument targetDoc) 
        {
            FunctionResult rslt = new FunctionResult();
            XmlNode expenseTaxLine = null;
            bool found = false;
            try
            {
                string taxLiableField;
                if (sapCompanyInfo.SapCompanyLocalization == Valrabex.AvataxLogic.Models.Enums.CompanyLocalization.Argentina)
                    taxLiableField = "VatGroup";
                else
                    taxLiableField = "TaxCode";

                XmlNode taxExpenses = targetDoc.SelectSingleNode("//*[local-name()='DocumentAdditionalExpenses']");
                if (taxExpenses == null)
                {
                    rslt = DataDIServer.AddDocumentsAdditionalExpensesNode(targetDoc);
                    if (!rslt.succeed) return rslt;
                    taxExpenses = targetDoc.SelectSingleNode("//*[local-name()='DocumentAdditionalExpenses']");
                }
                //Clearing Aditional Expense code from original request
                List<string> excludeAE = (from x in freightsToExclude select x.ExpnsCode).ToList();
                foreach (XmlNode node in taxExpenses.ChildNodes)
                {
                    if (excludeAE.Contains(DataDIServer.GetNodeValue(node, "ExpenseCode")))
                    {
                        expenseTaxLine = node;
                        found = true;
                        DataDIServer.SetNodeValue(expenseTaxLine, "LineTotal", "0");
                        DataDIServer.SetNodeValue(expenseTaxLine, taxLiableField, "");
                        DataDIServer.SetNodeValue(expenseTaxLine, "Remarks", "");
                    }
                }
                foreach (Avalara.AvaTax.RestClient.TransactionSummary summary in taxResponse.summary)
                {
                    // A failed mapping lookup ends the write, with any earlier summaries already
                    // applied to the document.
                    rslt = DataDIServer.AvataxConfigGetTaxJurisdictionAddExp(DIServerSession, avataxSettings, summary.jurisType);
                    if (!rslt.succeed) return rslt;
                    AdditionalExpenseModel avataxComponent = rslt.returnObject as AdditionalExpenseModel;
                    found = false;
                    foreach (XmlNode node in taxExpenses.ChildNodes)
                    {
                        if (DataDIServer.GetNodeValue(node, "ExpenseCode") == avataxComponent.ExpnsCode)
                        {
                            found = true;
                            expenseTaxLine = node;
                            break;
                        }
                    }
                    if (found)
                    {
                        DataDIServer.SetNodeValue(expenseTaxLine, taxLiableField, avataxSettings.AvataxTaxCode);
                        DataDIServer.SetNodeValue(expenseTaxLine, "LineTotal", (Convert.ToDouble(DataDIServer.GetNodeValue(expenseTaxLine, "LineTotal")) + Convert.ToDouble(summary.tax)).ToString());
                    }
                    else
                    {
                        XmlElement newTaxLine = targetDoc.CreateElement("DocumentAdditionalExpense", taxExpenses.NamespaceURI);
                        DataDIServer.AppendChildNode(targetDoc, newTaxLine, "ExpenseCode", avataxComponent.ExpnsCode);
                        DataDIServer.AppendChildNode(targetDoc, newTaxLine, taxLiableField, avataxSettings.AvataxTaxCode);
                        // The new LineNum is the child count before appending, so it is "2" when
                        // two expenses already exist.
                        DataDIServer.AppendChildNode(targetDoc, newTaxLine, "LineNum", taxExpenses.ChildNodes.Count.ToString());
                        DataDIServer.AppendChildNode(targetDoc, newTaxLine, "LineTotal", Convert.ToDouble(summary.tax).ToString());
                        taxExpenses.AppendChild(newTaxLine);
                    }
                }
                rslt.SetSucceed();
                return rslt;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                rslt.SetFailed(ex);
                return rslt;
            }
        }

        /// <summary>
        /// Writes the whole response tax as a single additional expense. The expense code comes
        /// from the branch table for BPL_IDAssignedToInvoice when freight by branch is on, and from
        /// the Freight setting otherwise. Excluded expenses are zeroed. If any was found, the last
        /// of them receives the Avatax tax code and the total tax; otherwise a new expense with the
        /// freight code is appended. A remark states the effective rate when both total tax and
        /// total taxable are non-zero.
        /// </summary>
        static FunctionResult ResponseTaxSetAsAdditionalExpense(AvataxSettings avataxSettings, Models.SapCompanyInfoModel sapCompanyInfo, List<AdditionalExpenseModel> freightsToExclude, TransactionModel taxResponse, XmlDocument targetDoc)
        {
            FunctionResult rslt = new FunctionResult();
            XmlNode taxExpenseLine = null;
            XmlNode taxExpenses;
            bool found = false;
            string freight = "";
            string taxLiableField;
            try
            {
                if (sapCompanyInfo.SapCompanyLocalization == Valrabex.AvataxLogic.Models.Enums.CompanyLocalization.Argentina)
                    taxLiableField = "VatGroup";
                else
                    taxLiableField = "TaxCode";

                if (avataxSettings.UseFreightByBranch)
                {
                    // The branch id must parse as an integer; an absent node or other text throws
                    // and ends in a failed result.
                    int branchId = Convert.ToInt32(targetDoc.SelectSingleNode("//*[local-name()='BPL_IDAssignedToInvoice']").InnerText.Trim());
                    AvataxSettingsBranchesModel branch = (from x in avataxSettings.FreightByBranch where x.BranchId == branchId select x).FirstOrDefault();
                    if (branch == null)
                    {
                        // A branch with no configured freight is reported as a configuration
                        // failure naming the branch id.
                        rslt.SetFailed(String.Format("Freight for branch {0} is not defined. Check your Avatax Settings configuration", branchId));
                        return rslt;
                    }
                    freight = branch.FreightCode;
                }
                else
                {
                    freight = avataxSettings.Freight;
                }
                taxExpenses = targetDoc.SelectSingleNode("//*[local-name()='DocumentAdditionalExpenses']");
                if (taxExpenses == null)
                {
                    rslt = DataDIServer.AddDocumentsAdditionalExpensesNode(targetDoc);
                    if (!rslt.succeed) return rslt;
                    taxExpenses = targetDoc.SelectSingleNode("//*[local-name()='DocumentAdditionalExpenses']");
                }
                //Clearing Aditional Expense code from original request
                List<string> excludeAE = (from x in freightsToExclude select x.ExpnsCode).ToList();
                foreach (XmlNode node in taxExpenses.ChildNodes)
                {
                    string expenseCode = DataDIServer.GetNodeValue(node, "ExpenseCode");
                    if (excludeAE.Contains(expenseCode))
                    {
                        taxExpenseLine = node;
                        found = true;
                        DataDIServer.SetNodeValue(taxExpenseLine, "LineTotal", "0");
                        DataDIServer.SetNodeValue(taxExpenseLine, taxLiableField, "");
                        DataDIServer.SetNodeValue(taxExpenseLine, "Remarks", "");
                    }
                }
                // taxExpenseLine refers to the last excluded expense seen. The whole tax is added onto
                // that line rather than creating a new one.
                if (found)
                {
                    DataDIServer.SetNodeValue(taxExpenseLine, taxLiableField, avataxSettings.AvataxTaxCode);
                    // LineTotal was zeroed in the loop above, so it ends equal to the total tax.
                    DataDIServer.SetNodeValue(taxExpenseLine, "LineTotal", (Convert.ToDouble(DataDIServer.GetNodeValue(taxExpenseLine, "LineTotal")) + Convert.ToDouble(taxResponse.totalTax)).ToString());
                    // The rate is totalTax / totalTaxable * 100, rounded to three places away from
                    // zero; a tax of 1 on a taxable total of 3 gives "Rate: 33.333".
                    if (taxResponse.totalTaxable != 0 && taxResponse.totalTax != 0)
                        DataDIServer.SetNodeValue(taxExpenseLine, "Remarks", string.Format("Rate: {0}", Math.Round(Convert.ToDecimal(taxResponse.totalTax) / Convert.ToDecimal(taxResponse.totalTaxable) * 100, 3, MidpointRounding.AwayFromZero)));
                }
                else
                {
                    taxExpenses = targetDoc.SelectSingleNode("//*[local-name()='DocumentAdditionalExpenses']");
                    // The new expense's LineNum is the child count before it is added, so it
                    // follows the existing expenses.
                    XmlElement newTaxLine = targetDoc.CreateElement("DocumentAdditionalExpense", taxExpenses.NamespaceURI);
                    DataDIServer.AppendChildNode(targetDoc, newTaxLine, "ExpenseCode", freight);
                    DataDIServer.AppendChildNode(targetDoc, newTaxLine, taxLiableField, avataxSettings.AvataxTaxCode);
                    DataDIServer.AppendChildNode(targetDoc, newTaxLine, "LineNum", taxExpenses.ChildNodes.Count.ToString());
                    DataDIServer.AppendChildNode(targetDoc, newTaxLine, "LineTotal", Convert.ToDouble(taxResponse.totalTax).ToString());
                    if (taxResponse.totalTaxable != 0 && taxResponse.totalTax != 0)
                        DataDIServer.AppendChildNode(targetDoc, newTaxLine, "Remarks", string.Format("Rate: {0}", Math.Round(Convert.ToDecimal(taxResponse.totalTax) / Convert.ToDecimal(taxResponse.totalTaxable) * 100, 3, MidpointRounding.AwayFromZero)));
                    taxExpenses.AppendChild(newTaxLine);
                }
                rslt.SetSucceed();
                return rslt;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                rslt.SetFailed(ex);
                return rslt;
            }
        }


    }
}
