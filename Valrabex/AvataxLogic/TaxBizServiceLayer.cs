/*
 * Calculates sales tax for SAP sales documents held as Service Layer JSON and, when asked, writes
 * the result back into SAP. DataServiceLayer.Call sends every request over the session kept in
 * Globals, and FreightsCacheLoad fills a static expense dictionary that the request builder looks
 * names up in. CalculateAndSaveTax reads a document and passes it to CalculateAndSaveTaxToJson,
 * which runs its checks, loads the expense cache if needed, snapshots the JSON, builds the
 * request, then creates or adjusts the transaction. WriteResult puts the answer into the JSON, and
 * Changes compares it with the snapshot so the PATCH carries only the fields that differ. The
 * expense cache must be loaded before any request is built, because Freight looks codes up in it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalara.AvaTax.RestClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SAPbobsCOM;
using Valrabex.AvataxLogic.Models;
using Valrabex.Common;
using Valrabex.ServiceLayer.Models;
using Log = Valrabex.Common.Functions.Log;
using Mode = Valrabex.AvataxLogic.AvataxSettings.AvataxModeType;

namespace Valrabex.AvataxLogic
{
    /// <summary>
    /// The library's Service Layer calls: the session of the settings the business layer copied into
    /// AvataxSettings.ServiceLayerSett and Globals (logging in again when it has lapsed), and the
    /// additional expenses the tax calculation names its freight lines after.
    /// </summary>
    public static partial class DataServiceLayer
    {
        /// <summary>
        /// Shared by all callers in the process; it is null until the first successful load and is
        /// replaced whole on each reload. Keys are the expense codes in their string form.
        /// </summary>
        private static Dictionary<string, AdditionalExpenseModel> freights;

        /// <summary>GET or POST (returnObject the answer's JObject, when it has one), PATCH or DELETE of a Service Layer path.</summary>
        internal static async Task<FunctionResult> Call(string verb, string path, string body = null)
        {
            try
            {
                // The current session in Globals is passed to GetConnection, which logs in again
                // with the company database and the settings' credentials when needed.
                var sett = AvataxSettings.ServiceLayerSett;
                var fr = await ServiceLayer.Methods.GetConnection(sett, Globals.serviceLayerSession,
                    new LoginReq { CompanyDB = Globals.SAPCompanyDB, UserName = sett.UserName, Password = sett.Password });
                if (!fr.succeed) return fr;
                // The session that comes back is stored in Globals, so the next call reuses it
                // instead of logging in again.
                var session = Globals.serviceLayerSession = (SessionData)fr.returnObject;
                // Any verb other than GET, POST or DELETE is sent as PATCH.
                fr = verb == "GET" ? await ServiceLayer.Methods.Get(sett, session, path)
                    : verb == "POST" ? await ServiceLayer.Methods.Post(sett, session, path, body)
                    : verb == "DELETE" ? await ServiceLayer.Methods.Delete(sett, session, path)
                    : await ServiceLayer.Methods.Patch(sett, session, path, body);
                // PATCH answers and empty bodies are returned as they came. With
                // DateParseHandling.None, dates stay as strings, which is why Request also parses
                // DocDate from text.
                if (fr.succeed && verb != "PATCH" && fr.returnObject.ToString() != "")
                    fr.returnObject = JObject.Load(new JsonTextReader(new StringReader(fr.returnObject.ToString())) { DateParseHandling = DateParseHandling.None });
                return fr;
            }
            catch (Exception ex)
            {
                // Every exception is logged and turned into a failed FunctionResult, so callers of
                // Call never see it thrown.
                Log.Error(ex);
                return new FunctionResult(ex);
            }
        }

        /// <summary>Reads the company's additional expenses (code, name, tax code) for the tax calculations that follow.</summary>
        public static async Task<FunctionResult> FreightsCacheLoad()
        {
            // One GET of all additional expenses; on failure the previous cache, or null, is kept.
            var fr = await Call("GET", "AdditionalExpenses");
            if (!fr.succeed) return fr;
            // A code that appears twice would make ToDictionary throw. That exception is not
            // caught here and reaches the caller.
            freights = ((JObject)fr.returnObject)["value"].ToDictionary(x => x["ExpensCode"].JTokenToStr(), x => new AdditionalExpenseModel
            {
                ExpnsCode = x["ExpensCode"].JTokenToStr(), ExpnsName = x["Name"].JTokenToStr(), TaxCode = x["U_VALRABEX_TAXCODE"].JTokenToStr(),
                OcrCode = x["DistributionRule"].JTokenToStr(), OcrCode2 = x["DistributionRule2"].JTokenToStr(), OcrCode3 = x["DistributionRule3"].JTokenToStr(),
                OcrCode4 = x["DistributionRule4"].JTokenToStr(), OcrCode5 = x["DistributionRule5"].JTokenToStr()
            });
            // On success, returnObject is the list of cached expense models.
            fr.SetSucceed(freights.Values.ToList());
            return fr;
        }

        /// <summary>
        /// Becomes true after the first successful load and stays true; callers pass loadFreights
        /// to force a reload.
        /// </summary>
        internal static bool FreightsLoaded { get { return freights != null; } }

        /// <summary>
        /// Requires a prior FreightsCacheLoad, because it reads the dictionary directly.
        /// </summary>
        internal static AdditionalExpenseModel Freight(string code)
        {
            // An unknown code throws, and CalculateAndSaveTaxToJson turns that into a failed
            // result that names the code.
            if (!freights.ContainsKey(code)) throw new InvalidOperationException(string.Format("Additional expense code {0} not found", code));
            return freights[code];
        }
    }

    /// <summary>
    /// Tax of an SAP document as the Service Layer gives it (JSON): the tax request built by the rules of
    /// the DI Server calculation (Avatax.Biz.DIServer.DIServerAvataxCalculation) from the settings in
    /// AvataxSettings, the tax client's answer, and the result written into the document and, when
    /// asked, back to SAP (PATCH of the changed fields).
    /// </summary>
    public static class TaxBizServiceLayer
    {
        /// <summary>
        /// Covers the eight document kinds that can be read and patched; any other object type is
        /// refused before any call is made.
        /// </summary>
        private static readonly Dictionary<BoObjectTypes, string> endpoints = new Dictionary<BoObjectTypes, string>
        {
            { BoObjectTypes.oQuotations, "Quotations" }, { BoObjectTypes.oOrders, "Orders" }, { BoObjectTypes.oDeliveryNotes, "DeliveryNotes" },
            { BoObjectTypes.oReturns, "Returns" }, { BoObjectTypes.oInvoices, "Invoices" }, { BoObjectTypes.oCreditNotes, "CreditNotes" },
            { BoObjectTypes.oDownPayments, "DownPayments" }, { BoObjectTypes.oDrafts, "Drafts" }
        };

        /// <summary>
        /// Reads the document (objectType oDrafts: a draft) and calculates its tax.
        /// commit: the tax service records (commits) the transaction; setOnlyUDFs: only the header result
        /// fields are written; setResultToTarget: the result is written into the document; cancelled: the
        /// document is a cancellation ("C" before its code, negative quantities on invoices);
        /// updateSapDocument: the written result is saved in SAP; adjust: the recorded transaction is
        /// adjusted instead of created; unsavedDocumentCode: the transaction code of a document without a
        /// DocNum; loadFreights: the additional expenses are read again first; validateAvataxCode: a
        /// document without the tax code on a line or expense fails, and lines without it are left out.
        /// A failure that is only a warning (commit skipped by the document's UDF) carries true.
        /// </summary>
        public static async Task<FunctionResult> CalculateAndSaveTax(int docEntry, BoObjectTypes objectType, bool commit, bool setOnlyUDFs, bool setResultToTarget, bool cancelled,
            bool updateSapDocument, bool adjust, string unsavedDocumentCode, bool loadFreights, bool validateAvataxCode)
        {
            if (!endpoints.ContainsKey(objectType)) return new FunctionResult(false, string.Format("{0} is not a document the Service Layer gives", objectType));
            // For example, docEntry 15 of oInvoices becomes a GET of "Invoices(15)".
            var fr = await DataServiceLayer.Call("GET", string.Format("{0}({1})", endpoints[objectType], docEntry));
            if (!fr.succeed) return fr;
            return await CalculateAndSaveTaxToJson((JObject)fr.returnObject, objectType, commit, setOnlyUDFs, setResultToTarget, cancelled,
                updateSapDocument, adjust, unsavedDocumentCode, loadFreights, validateAvataxCode);
        }

        /// <summary>
        /// As CalculateAndSaveTax, on a document's JSON (a document not yet saved: the result goes into the
        /// JSON only, as it has no DocEntry to update).
        /// </summary>
        public static async Task<FunctionResult> CalculateAndSaveTaxToJson(JObject document, BoObjectTypes objectType, bool commit, bool setOnlyUDFs, bool setResultToTarget, bool cancelled,
            bool updateSapDocument, bool adjust, string unsavedDocumentCode, bool loadFreights, bool validateAvataxCode)
        {
            var fr = new FunctionResult();
            // The request is created before the try, so the AvaTaxError handler can always call
            // ToString on it, even when the failure came before Request returned.
            var req = new CreateTransactionModel();
            try
            {
                string skipUdf = (AvataxSettings.SkipCommitPostableDocumentCheckUDF ?? "").Trim();
                // The skip applies only to a new commit, not to an adjustment, and only when both
                // the setting and the UDF name are set and the document's UDF is not blank.
                if (commit && !adjust && AvataxSettings.SkipCommitPostableDocument && skipUdf != "" && Str(document[skipUdf]) != "")
                {
                    fr.SetFailed(string.Format("Skip commit for postable document enabled. This document UDF {0} has a value. Skipping commit", skipUdf), true);
                    return fr;
                }
                // Expenses count too, so a document whose only taxed row is an additional expense
                // still passes.
                if (validateAvataxCode && !SapDocIsForTaxCalculation(document, true))
                {
                    fr.SetFailed(string.Format("Tax Code or Group {0} not found on any line or additional expense line in this document. Calculation will not take place", AvataxSettings.AvataxTaxCode));
                    return fr;
                }
                if (setResultToTarget && !setOnlyUDFs && AvataxSettings.AvataxMode == Mode.FillExternalTaxFormCode)
                {
                    fr.SetFailed("External tax (SAP's jurisdiction rows) is not written in Service Layer mode");
                    return fr;
                }
                // The cache is loaded once per process unless the caller asks for a reload, and
                // always before Request, which looks expense names up in it.
                if (loadFreights || !DataServiceLayer.FreightsLoaded)
                {
                    fr = await DataServiceLayer.FreightsCacheLoad();
                    if (!fr.succeed) return fr;
                }
                // The snapshot is taken before Request, so both the U_VALRABEX_FGTCHR that Request
                // sets and the fields WriteResult sets appear as differences in the PATCH.
                var saved = (JObject)document.DeepClone();
                req = await Request(document, commit, cancelled, unsavedDocumentCode, validateAvataxCode);

                // A new client is built for each calculation. An AccountNumber that is not numeric
                // makes Convert.ToInt32 throw, which the general handler below catches.
                var client = new AvaTaxClient("Valrabex.AvataxLogic", "1.0", Environment.MachineName, AvataxSettings.AvataxEnvironment, null);
                if (AvataxSettings.AvataxSecurityMode == AvataxSettings.AvataxSecurityModeType.ByUserAndPass) client.WithSecurity(AvataxSettings.AccountUserName, AvataxSettings.AccountPss);
                else client.WithSecurity(Convert.ToInt32(AvataxSettings.AccountNumber), AvataxSettings.AccountLicenseCode);
                // An adjustment reuses the request's company code, code and type to find the
                // transaction already held by the service.
                TransactionModel resp = adjust
                    ? client.AdjustTransaction(req.companyCode, req.code, req.type, "", new AdjustTransactionModel { newTransaction = req, adjustmentDescription = "Reconcile document", adjustmentReason = AdjustmentReason.Other })
                    : client.CreateTransaction("", req);

                if (setResultToTarget)
                {
                    WriteResult(document, resp, setOnlyUDFs);
                    // Only a document that has a DocEntry is patched; unsaved JSON keeps the
                    // result in memory only.
                    if (updateSapDocument && Str(document["DocEntry"]) != "")
                    {
                        // The body holds only what Changes finds, so fields that did not change
                        // are left as SAP has them.
                        fr = await DataServiceLayer.Call("PATCH", string.Format("{0}({1})", endpoints[objectType], document["DocEntry"]), Changes(saved, document).ToString(Formatting.None));
                        if (!fr.succeed) return fr;
                    }
                }
                fr.SetSucceed(new TaxCalculationModel { Request = req, Response = resp, Succeed = true, Result = string.Format("Succeed: Tax total is {0}", resp.totalTax) });
                return fr;
            }
            catch (AvaTaxError ex)
            {
                // The service's own message is the failure text, and the request's text is passed
                // along with it.
                fr.SetFailed(ex.error.error.message, req.ToString());
                return fr;
            }
            catch (Exception ex)
            {
                // Covers failures of the Service Layer reads inside Request, unknown expense codes
                // and missing branch freights.
                Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }

        /// <summary>
        /// Whether a line carries the tax code or the exempt tax code; with includeExpenses also a line's
        /// additional expense with either, or a document additional expense with the tax code.
        /// </summary>
        public static bool SapDocIsForTaxCalculation(JObject document, bool includeExpenses)
        {
            // Is never matches a blank code, so a setting left empty matches no line.
            string code = AvataxSettings.AvataxTaxCode, exempt = AvataxSettings.AvataxExemptTaxCode;
            Func<JToken, bool> marked = x => Is(x[TaxField], code) || Is(x[TaxField], exempt);
            // Document-level expenses count only with the taxable code, while lines and line
            // expenses also count with the exempt code.
            return Rows(document, "DocumentLines").Any(l => marked(l) || includeExpenses && Rows(l, "DocumentLineAdditionalExpenses").Any(marked))
                || includeExpenses && Rows(document, "DocumentAdditionalExpenses").Any(e => Is(e[TaxField], code));
        }

        /// <summary>
        /// Recalculates a document read from the Service Layer with commit; with setResultToTarget the
        /// result (only the header fields with setOnlyUDFs) is written into it and saved in SAP.
        /// </summary>
        public static Task<FunctionResult> ReconcileDocument(JObject document, BoObjectTypes objectType, bool cancelled, bool setResultToTarget, bool setOnlyUDFs, string unsavedDocumentCode, bool validateAvataxCode)
        {
            // Always commits and never reloads the expense cache; the document is saved in SAP
            // exactly when the result is written into it.
            return CalculateAndSaveTaxToJson(document, objectType, true, setOnlyUDFs, setResultToTarget, cancelled, setResultToTarget, false, unsavedDocumentCode, false, validateAvataxCode);
        }

        /// <summary>As ReconcileDocument, adjusting the transaction the tax service holds for the document.</summary>
        public static Task<FunctionResult> AdjustDocument(JObject document, BoObjectTypes objectType, bool cancelled, bool setResultToTarget, bool setOnlyUDFs, string unsavedDocumentCode, bool validateAvataxCode)
        {
            // The only difference from ReconcileDocument is adjust set to true, so
            // AdjustTransaction is called instead of CreateTransaction.
            return CalculateAndSaveTaxToJson(document, objectType, true, setOnlyUDFs, setResultToTarget, cancelled, setResultToTarget, true, unsavedDocumentCode, false, validateAvataxCode);
        }

        // The tax request of the document: header, partner and exemptions, addresses, lines with their
        // expenses, then the document's additional expenses as freight lines (their sum goes in U_VALRABEX_FGTCHR).
        private static async Task<CreateTransactionModel> Request(JObject doc, bool commit, bool cancelled, string unsavedDocumentCode, bool validateAvataxCode)
        {
            // Caches each Service Layer read for the length of one request build, so a partner,
            // item, item group or warehouse named on several lines is fetched only once.
            var read = new Dictionary<string, JObject>();
            Func<string, Task<JObject>> get = async path =>
            {
                if (!read.ContainsKey(path))
                {
                    // CompanyService_GetAdminInfo is an action called with POST and an empty body;
                    // every other path is a GET.
                    var fr = path == "CompanyService_GetAdminInfo" ? await DataServiceLayer.Call("POST", path, "") : await DataServiceLayer.Call("GET", path);
                    // A failed read throws, ending the request build; CalculateAndSaveTaxToJson
                    // reports it through its general handler.
                    if (!fr.succeed) throw new InvalidOperationException(fr.error);
                    read[path] = (JObject)fr.returnObject;
                }
                return read[path];
            };
            // In FillExternalTaxFormCode mode, lines are matched against the external tax code
            // instead of the add-on's tax code.
            string liable = AvataxSettings.AvataxMode == Mode.FillExternalTaxFormCode ? AvataxSettings.ExternalTaxCode : AvataxSettings.AvataxTaxCode, exempt = AvataxSettings.AvataxExemptTaxCode;
            var excluded = Excluded();
            // Service documents have no item codes, so their lines are keyed by description
            // instead.
            bool taxIncluded = Str(doc["U_VALRABEX_TAXINCL"]).Trim().ToUpper() == "Y", items = Str(doc["DocType"]) != "dDocument_Service";
            var req = new CreateTransactionModel { addresses = new AddressesModel(), lines = new List<LineItemModel>(), debugLevel = TaxDebugLevel.Normal };
            var bp = await get(Key("BusinessPartners", Str(doc["CardCode"])));

            // The code is the DocNum, or the given unsaved code when there is no DocNum, or ""
            // when both are missing.
            req.code = (Str(doc["DocNum"]) == "" ? unsavedDocumentCode : Str(doc["DocNum"])) ?? "";
            // The "C" is added before the "DP" prefix below, so cancelling down payment 1042 gives
            // the code "DPC1042".
            if (cancelled) req.code = "C" + req.code;
            req.customerUsageType = Str(doc["U_VALRABEX_CUUT"]);
            switch (Str(doc["DocObjectCode"]))
            {
                // Either spelling of the object code is accepted. Invoices are sent as invoices
                // only on commit; otherwise they are sent as a SalesOrder.
                case "13": case "oInvoices": req.type = commit ? DocumentType.SalesInvoice : DocumentType.SalesOrder; break;
                case "203": case "oDownPayments": req.code = "DP" + req.code; req.type = commit ? DocumentType.SalesInvoice : DocumentType.SalesOrder; break;
                // Every other document kind is sent as a SalesOrder.
                default: req.type = DocumentType.SalesOrder; break;
            }

            // Ship-to: the document's address, else the partner's ship-to address it names.
            var ext = doc["AddressExtension"] as JObject;
            // Either address is null when the partner has no address of that name and type.
            JObject shipTo = Address(bp, Str(doc["ShipToCode"]), "bo_ShipTo"), billTo = Address(bp, Str(doc["PayToCode"]), "bo_BillTo");
            // The document's own ship-to is used when any one of its zip, city or country is
            // filled.
            bool extHasShipTo = ext != null && new[] { "ShipToZipCode", "ShipToCity", "ShipToCountry" }.Any(f => Str(ext[f]) != "");
            // The "ShipTo" prefix reads ShipToStreet, ShipToCity and so on from the address
            // extension.
            req.addresses.shipTo = extHasShipTo ? Location(ext, "ShipTo") : Location(shipTo, "");
            if (ext != null && Str(ext["ShipToCountry"]) != "") req.addresses.pointOfOrderOrigin = Location(ext, "ShipTo");
            if (Str(doc["U_VALRABEX_LOCATION"]) != "") req.reportingLocationCode = Str(doc["U_VALRABEX_LOCATION"]);
            // The location code replaces the whole ship-to address, so no street data is sent.
            if (AvataxSettings.DoNotSendShipToIfLocationProvided && Str(doc["U_VALRABEX_STLOCATION"]) != "")
                req.addresses.shipTo = new AddressLocationInfo { locationCode = Str(doc["U_VALRABEX_STLOCATION"]) };

            string customerField = AvataxSettings.CustomerCodeField ?? "";
            // "CARDNAME" and "E_MAIL" are matched in any case. A U_ field is read with its
            // spelling as configured. Any other value falls back to CardCode.
            req.customerCode = customerField.ToUpper() == "CARDNAME" ? Str(bp["CardName"]) : customerField.ToUpper() == "E_MAIL" ? Str(bp["EmailAddress"])
                : customerField.ToUpper().StartsWith("U_") ? Str(bp[customerField]) : Str(bp["CardCode"]);
            // A filled document field named in the settings takes precedence over the
            // partner-based customer code.
            if (AvataxSettings.SendCustomerCodeField && !string.IsNullOrEmpty(AvataxSettings.SendCustomerCodeFieldName) && Str(doc[AvataxSettings.SendCustomerCodeFieldName]) != "")
                req.customerCode = Str(doc[AvataxSettings.SendCustomerCodeFieldName]);
            // The partner's field is named as in SAP's tables; two of them have other names in the Service Layer.
            string idField = AvataxSettings.BusinessPartnerIdNoField ?? "LicTradNum";
            // For example, the default LicTradNum is read from FederalTaxID.
            req.businessIdentificationNo = Str(bp[idField == "LicTradNum" ? "FederalTaxID" : idField == "E_Mail" ? "EmailAddress" : idField]);

            // Exemptions (SAP mode): a partner not liable, then an exempt ship-to, then an exempt bill-to
            // address; the document's exemption number over all; the ship-to address's entity-use code.
            if (AvataxSettings.ExemptionMode == AvataxSettings.ExemptionModeType.ExemptionModeSAP)
            {
                // Each later rule overrides the one before it, so a bill-to exemption takes
                // precedence over a ship-to one, which takes precedence over the partner's. The
                // fixed text is used when the number is blank.
                if (Str(bp["VatLiable"]) != "vLiable") req.exemptionNo = Or(Str(bp["ExemptNum"]).Trim(), "Exempt");
                if (shipTo != null && Str(shipTo["U_VALRABEX_EXEMPT"]).ToUpper() == "YES") req.exemptionNo = Or(Str(shipTo["U_VALRABEX_ADDEXCODE"]).Trim(), "ShipTo Exempt");
                if (billTo != null && Str(billTo["U_VALRABEX_EXEMPT"]).ToUpper() == "YES") req.exemptionNo = Or(Str(billTo["U_VALRABEX_ADDEXCODE"]).Trim(), "BillTo Exempt");
            }
            // When enabled and filled, the document's exemption number takes precedence over every
            // address or partner exemption.
            if (AvataxSettings.ExemptDocumentUdf && Str(doc["U_VALRABEX_TAXEXNUM"]).Trim() != "") req.exemptionNo = Str(doc["U_VALRABEX_TAXEXNUM"]).Trim();
            // Left unset when no named ship-to address was found.
            if (shipTo != null) req.entityUseCode = Str(shipTo["U_VALRABEX_ENTITYCODE"]);

            // Worked out before the loop; it is worked out again below, after the commit setting
            // may turn the type into SalesOrder.
            bool negative = cancelled && (req.type == DocumentType.SalesInvoice || req.type == DocumentType.ReturnInvoice);
            foreach (var line in Rows(doc, "DocumentLines"))
            {
                // With validation on, a line is sent only if it, or one of its own expenses,
                // carries the taxable or exempt code.
                if (validateAvataxCode && !(Is(line[TaxField], liable) || Is(line[TaxField], exempt) || Rows(line, "DocumentLineAdditionalExpenses").Any(x => Is(x[TaxField], liable) || Is(x[TaxField], exempt)))) continue;
                string itemCode = Str(line[items ? "ItemCode" : "ItemDescription"]);
                // Blank lines are skipped, and so is the tax line that SaveOnLine mode writes
                // (matched in any case), so tax is never taxed again.
                if (itemCode.Trim() == "" || itemCode.Trim().ToLower() == (AvataxSettings.AvataxLineItem ?? "").Trim().ToLower()) continue;
                // Rows with a LineType other than regular are skipped; rows without any LineType
                // are kept.
                if (Str(line["LineType"]) != "" && Str(line["LineType"]) != "dlt_Regular") continue;
                var l = new LineItemModel
                {
                    number = (req.lines.Count + 1).ToString(), itemCode = itemCode, description = itemCode, quantity = 1, amount = Dec(line["LineTotal"]),
                    ref2 = "Body" + Str(line["LineNum"]), exemptionCode = req.exemptionNo, taxIncluded = taxIncluded,
                    customerUsageType = Or(Str(line["U_VALRABEX_CUUT"]).Trim(), req.customerUsageType), taxCode = Str(line["U_VALRABEX_TAXCODOVER"]).Trim()
                };
                if (items)
                {
                    var item = await get(Key("Items", itemCode));
                    // The item's configured field replaces the item code that is sent.
                    if (!string.IsNullOrEmpty(AvataxSettings.ItemCodeField) && AvataxSettings.ItemCodeField != "ItemCode") l.itemCode = Str(item[AvataxSettings.ItemCodeField]);
                    // The tax code comes from the line override first, then the item's UDF, then
                    // its item group's UDF.
                    if (l.taxCode == "") l.taxCode = Str(item["U_VALRABEX_TAXCODE"]).Trim();
                    if (l.taxCode == "" && Str(item["ItemsGroupCode"]) != "") l.taxCode = Str((await get("ItemGroups(" + Str(item["ItemsGroupCode"]) + ")"))["U_VALRABEX_TAXCODE"]).Trim();
                    l.description = Str(line["ItemDescription"]);
                    // The sign comes only from the cancellation: a quantity of 3 on a cancelled
                    // invoice is sent as -3, whatever sign SAP stored.
                    l.quantity = Math.Abs(Dec(line["Quantity"])) * (negative ? -1 : 1);
                    l.discounted = true;
                    // The ship-from warehouse comes from the configured line UDF when it is
                    // filled, and from WarehouseCode otherwise.
                    l.ref1 = AvataxSettings.UseShipFromWhseCodeFromUdf && !string.IsNullOrEmpty(AvataxSettings.UseShipFromWhseCodeUdf) && Str(line[AvataxSettings.UseShipFromWhseCodeUdf]) != ""
                        ? Str(line[AvataxSettings.UseShipFromWhseCodeUdf]) : Str(line["WarehouseCode"]);
                    l.addresses = new AddressesModel { shipFrom = Location(await get(Key("Warehouses", l.ref1)), "") };
                    string shipFromCode = Or(Str(line["U_VALRABEX_SFLOCATION"]), Str(doc["U_VALRABEX_SFLOCATION"]));
                    if (shipFromCode != "") l.addresses.shipFrom.locationCode = shipFromCode;
                    // A line uses its own ship-to address only when its U_VALRABEX_SHPTYPE is
                    // "address"; otherwise it shares the header ship-to object.
                    var lineShipTo = Str(line["U_VALRABEX_SHPTYPE"]).Trim().ToLower() == "address" ? Address(bp, Str(line["ShipToCode"]), "bo_ShipTo") : null;
                    l.addresses.shipTo = lineShipTo != null ? Location(lineShipTo, "") : req.addresses.shipTo;
                    string shipToCode = Or(Str(line["U_VALRABEX_STLOCATION"]), Str(doc["U_VALRABEX_STLOCATION"]));
                    if (shipToCode != "")
                    {
                        // The JSON round trip copies the shared header address, so setting a
                        // location code on this line does not change the other lines or the
                        // header.
                        l.addresses.shipTo = AvataxSettings.DoNotSendShipToIfLocationProvided ? new AddressLocationInfo() : JObject.FromObject(l.addresses.shipTo).ToObject<AddressLocationInfo>();
                        l.addresses.shipTo.locationCode = shipToCode;
                    }
                }
                else if (l.taxCode == "") l.taxCode = AvataxSettings.DefaultServiceCode;
                // A line with the exempt tax code is marked "Exempt TaxCode", even when TaxLiable
                // is tNO.
                if (Str(line["TaxLiable"]) == "tNO") l.exemptionCode = "Exempt";
                if (Is(line[TaxField], exempt)) l.exemptionCode = "Exempt TaxCode";
                req.lines.Add(l);
                if (!AvataxSettings.SendFreight) continue;
                // Line expenses are sent only with the taxable code, a non-blank code and no
                // exclusion. WriteResult groups each one with its line by the prefix "LinAddExp"
                // plus the line number and ".".
                foreach (var e in Rows(line, "DocumentLineAdditionalExpenses").Where(x => Str(x["ExpenseCode"]).Trim() != "" && Is(x[TaxField], liable) && !excluded.Contains(Str(x["ExpenseCode"]))))
                    req.lines.Add(new LineItemModel
                    {
                        number = (req.lines.Count + 1).ToString(), itemCode = DataServiceLayer.Freight(Str(e["ExpenseCode"])).ExpnsName, description = Str(e["Remarks"]),
                        quantity = negative ? -1 : 1, amount = Dec(e["LineTotal"]), discounted = AvataxSettings.FreightDiscountLine, taxIncluded = taxIncluded, addresses = l.addresses,
                        ref2 = "LinAddExp" + Str(e["LineNumber"]) + "." + Str(e["GroupCode"]), exemptionCode = Str(e["TaxLiable"]) == "tNO" ? "Exempt" : req.exemptionNo
                    });
            }

            // Ship-from: the company's default warehouse, else the first line's.
            string defaultWarehouse = Str((await get("CompanyService_GetAdminInfo"))["DefaultWarehouse"]);
            // The header ship-from is the company's default warehouse, else the first line's.
            // Service documents with no default warehouse leave it unset.
            if (defaultWarehouse != "") req.addresses.shipFrom = Location(await get(Key("Warehouses", defaultWarehouse)), "");
            else if (req.lines.Count > 0 && req.lines[0].addresses != null) req.addresses.shipFrom = req.lines[0].addresses.shipFrom;

            if (AvataxSettings.SendDocReference && !string.IsNullOrEmpty(AvataxSettings.SendDocReferenceField)) req.referenceCode = Str(doc[AvataxSettings.SendDocReferenceField]);
            // A string date is read from its first ten characters as yyyy-MM-dd, which is the form
            // Call leaves dates in.
            req.date = doc["DocDate"].Type == JTokenType.Date ? (DateTime)doc["DocDate"] : DateTime.ParseExact(Str(doc["DocDate"]).Substring(0, 10), "yyyy-MM-dd", CultureInfo.InvariantCulture);
            // The sum covers every document line, including skipped ones: lines of 100 and 50 with
            // a 10 percent discount give 15.
            req.discount = Rows(doc, "DocumentLines").Sum(x => Dec(x["LineTotal"])) * Dec(doc["DiscountPercent"]) / 100;
            if (req.type == DocumentType.SalesInvoice && cancelled) req.discount = -req.discount;
            req.salespersonCode = Str(doc["SalesPersonCode"]);
            string po = Str(doc["NumAtCard"]);
            // Longer purchase order numbers are cut to their first 50 characters.
            req.purchaseOrderNo = po.Length > 50 ? po.Substring(0, 50) : po;
            req.companyCode = AvataxSettings.UseCompanyCodeFromUDF ? Str(doc["U_VALRABEX_ATCOMCOD"]) : AvataxSettings.CompanyCode;
            // A blank UDF value falls back to the settings' company code.
            if (req.companyCode.Trim() == "") req.companyCode = AvataxSettings.CompanyCode;
            // A PostAsCommittedOrUncommitted setting of "U" keeps every transaction uncommitted,
            // even when commit was asked for.
            req.commit = commit && AvataxSettings.PostAsCommittedOrUncommitted != "U";
            // An uncommitted request is always a SalesOrder, which can turn an invoice into a
            // SalesOrder after the switch above.
            if (req.commit != true) req.type = DocumentType.SalesOrder;
            DateTime taxDate;
            // PadRight keeps Substring from throwing on short values. An empty or unparsable UDF
            // sets no override.
            if (DateTime.TryParseExact(Str(doc["U_VALRABEX_TAXODAT"]).PadRight(10).Substring(0, 10), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out taxDate))
                req.taxOverride = new TaxOverrideModel { taxDate = taxDate, type = TaxOverrideType.TaxDate, reason = "Tax Date Override" };

            // With freight sending off, header expenses are not sent and U_VALRABEX_FGTCHR is not
            // written.
            if (!AvataxSettings.SendFreight) return req;
            negative = cancelled && (req.type == DocumentType.SalesInvoice || req.type == DocumentType.ReturnInvoice);
            decimal freightTotal = 0;
            foreach (var e in Rows(doc, "DocumentAdditionalExpenses"))
            {
                string code = Str(e["ExpenseCode"]);
                // Skipped: zero totals, expenses with neither code, and excluded expenses, which
                // hold tax results from an earlier run.
                if (Dec(e["LineTotal"]) == 0 || !Is(e[TaxField], liable) && !Is(e[TaxField], exempt) || excluded.Contains(code)) continue;
                var expense = DataServiceLayer.Freight(code);
                // Only the expenses that are sent are counted: 10 and 5 give a U_VALRABEX_FGTCHR
                // of 15.
                freightTotal += Dec(e["LineTotal"]);
                req.lines.Add(new LineItemModel
                {
                    number = (req.lines.Count + 1).ToString(), itemCode = expense.ExpnsName, quantity = negative ? -1 : 1, amount = Dec(e["LineTotal"]),
                    discounted = AvataxSettings.FreightDiscountLine, ref2 = "AdEx" + Str(e["LineNum"]), taxIncluded = taxIncluded,
                    taxCode = string.IsNullOrWhiteSpace(expense.TaxCode) ? null : expense.TaxCode, exemptionCode = Is(e[TaxField], exempt) ? "Exempt TaxCode" : null,
                    addresses = new AddressesModel { shipTo = req.addresses.shipTo, shipFrom = req.addresses.shipFrom }
                });
            }
            // Written into the caller's JSON after the snapshot was taken, so it goes into the
            // PATCH.
            doc["U_VALRABEX_FGTCHR"] = freightTotal;
            return req;
        }

        // The answer into the document: the header fields; unless only those, the tax as the settings
        // say (an additional expense, per jurisdiction or in one; or a line item) after clearing the
        // expenses that carry tax results, then each line's and expense's rate, tax and tax code.
        private static void WriteResult(JObject doc, TransactionModel resp, bool setOnlyUDFs)
        {
            // The header result fields are always written, even with setOnlyUDFs; the date is the
            // local date.
            doc["U_VALRABEX_TAXSATAX"] = resp.totalTax;
            doc["U_VALRABEX_ATCAL"] = "Y";
            doc["U_VALRABEX_TAXCDAT"] = DateTime.Now.ToString("yyyy-MM-dd");
            if (setOnlyUDFs) return;
            // Collection creates a missing array, so rows can be added to a document that had
            // none.
            var lines = Collection(doc, "DocumentLines");
            var expenses = Collection(doc, "DocumentAdditionalExpenses");
            var excluded = Excluded();
            // Earlier tax results are zeroed first because AddTax adds to an expense's existing
            // total; without this, each run would add the tax again.
            foreach (var e in expenses.OfType<JObject>().Where(e => excluded.Contains(Str(e["ExpenseCode"]))))
            {
                // The ShipEasy freight expense is left untouched when that option is on.
                if (AvataxSettings.ShipEasyAddExpense && AvataxSettings.ShipEasyFreight == Str(e["ExpenseCode"])) continue;
                // The Service Layer does not remove a row on PATCH: outside additional-expense mode the
                // expense is zeroed instead of removed.
                e["LineTotal"] = 0;
                if (AvataxSettings.AvataxMode != Mode.SaveAsFreight) continue;
                e[TaxField] = "";
                e["Remarks"] = "";
                e["U_VALRABEX_TAXRATE"] = 0;
                e["U_VALRABEX_TAXTAXT"] = 0;
                e["U_VALRABEX_TAXCODE"] = "";
            }
            // A missing total is treated as 0.
            decimal totalTax = resp.totalTax ?? 0;
            switch (AvataxSettings.AvataxMode)
            {
                case Mode.SaveAsFreight:
                    // Each summary row is added to its jurisdiction's freight, so two county rows
                    // of 1.5 and 0.5 put 2.0 on the county expense. Types other than country,
                    // state, county and city go to the special freight.
                    if (AvataxSettings.DiscriminateTaxes)
                        foreach (var s in resp.summary ?? new List<TransactionSummary>())
                            AddTax(expenses, s.jurisType == JurisdictionType.Country ? AvataxSettings.FreightCountry : s.jurisType == JurisdictionType.State ? AvataxSettings.FreightState
                                : s.jurisType == JurisdictionType.County ? AvataxSettings.FreightCounty : s.jurisType == JurisdictionType.City ? AvataxSettings.FreightCity : AvataxSettings.FreightSpecial,
                                s.tax ?? 0, null);
                    else
                    {
                        string freight = AvataxSettings.AvataxFreightCode;
                        if (AvataxSettings.UseFreightByBranch)
                        {
                            // The branch comes from the document's BPL_IDAssignedToInvoice, and a
                            // branch with no freight throws.
                            int branchId = Convert.ToInt32(Str(doc["BPL_IDAssignedToInvoice"]).Trim());
                            var branch = AvataxSettings.FreightByBranch.FirstOrDefault(x => x.BranchId == branchId);
                            if (branch == null) throw new InvalidOperationException(string.Format("Freight for branch {0} is not defined. Check your Avatax Settings configuration", branchId));
                            freight = branch.FreightCode;
                        }
                        // For example, a tax of 8.25 on 100 taxable gives "Rate: 8.250". When
                        // either value is 0 no remark is given, and the existing Remarks is kept.
                        AddTax(expenses, freight, totalTax, resp.totalTaxable != 0 && totalTax != 0
                            ? string.Format("Rate: {0}", Math.Round(totalTax / Convert.ToDecimal(resp.totalTaxable) * 100, 3, MidpointRounding.AwayFromZero)) : null);
                    }
                    break;
                case Mode.SaveOnLine:
                    bool items = Str(doc["DocType"]) != "dDocument_Service";
                    string lineItem = (AvataxSettings.AvataxLineItem ?? "").Trim().ToLower();
                    // An existing tax line is found by item code or description, in any case.
                    var taxLine = lines.OfType<JObject>().FirstOrDefault(l => Str(l[items ? "ItemCode" : "ItemDescription"]).Trim().ToLower() == lineItem);
                    if (taxLine == null)
                    {
                        // A new tax line gets a LineNum one past the highest, or 0 when there are
                        // no lines.
                        taxLine = new JObject { ["LineNum"] = lines.Select(l => (int)Dec(l["LineNum"]) + 1).DefaultIfEmpty(0).Max() };
                        if (items) { taxLine["ItemCode"] = AvataxSettings.AvataxLineItem; taxLine["Quantity"] = 1; }
                        else { taxLine["ItemDescription"] = AvataxSettings.AvataxLineItem; taxLine["AccountCode"] = AvataxSettings.JournalAccountCode; }
                        lines.Add(taxLine);
                    }
                    taxLine[TaxField] = AvataxSettings.AvataxTaxCode;
                    taxLine["LineTotal"] = totalTax;
                    // Item lines also get UnitPrice, so that with quantity 1 the price and the
                    // total agree.
                    if (items) taxLine["UnitPrice"] = totalTax;
                    break;
            }
            foreach (var t in resp.lines.Where(x => x.ref2 != null && x.ref2.StartsWith("Body")))
            {
                // "Body7" gives "7", which is matched against each row's LineNum as text.
                string lineNum = t.ref2.Substring(4);
                Detail(lines.OfType<JObject>().FirstOrDefault(l => Str(l["LineNum"]) == lineNum),
                    resp.lines.Where(x => x == t || x.ref2 != null && x.ref2.StartsWith("LinAddExp" + lineNum + ".")).ToList());
            }
            // "AdEx3" matches the header expense whose LineNum is 3.
            foreach (var t in resp.lines.Where(x => x.ref2 != null && x.ref2.StartsWith("AdEx")))
                Detail(expenses.OfType<JObject>().FirstOrDefault(e => Str(e["LineNum"]) == t.ref2.Substring(4)), new List<TransactionLineModel> { t });
        }

        // Adds the tax to the document's expense of that code, or adds the expense.
        private static void AddTax(JArray expenses, string code, decimal tax, string remarks)
        {
            // When several expenses share the code, the tax goes to the last one.
            var e = expenses.OfType<JObject>().LastOrDefault(x => Str(x["ExpenseCode"]) == code);
            if (e == null)
            {
                int number;
                // A numeric code is stored as a number, and any other code as text. LineNum is one
                // past the highest, or 0 when there are none.
                e = new JObject { ["ExpenseCode"] = int.TryParse(code, out number) ? (JToken)number : code, ["LineNum"] = expenses.Select(x => (int)Dec(x["LineNum"]) + 1).DefaultIfEmpty(0).Max() };
                expenses.Add(e);
            }
            e[TaxField] = AvataxSettings.AvataxTaxCode;
            // Adds to the current total, which is why the excluded expenses are zeroed first.
            e["LineTotal"] = Dec(e["LineTotal"]) + tax;
            if (remarks != null) e["Remarks"] = remarks;
        }

        private static void Detail(JObject row, List<TransactionLineModel> taxLines)
        {
            // Nothing is written when no row matches the ref2.
            if (row == null) return;
            // Sums every jurisdiction's rate over all the given tax lines: rates of 0.06 and 0.01
            // give 0.07.
            row["U_VALRABEX_TAXRATE"] = taxLines.Sum(t => t.details.Sum(d => d.rate ?? 0));
            row["U_VALRABEX_TAXTAXT"] = taxLines.Sum(t => t.details.Sum(d => d.taxCalculated ?? 0));
            // Takes the tax code of the first of the given tax lines; the list always holds at
            // least the line being matched.
            row["U_VALRABEX_TAXCODE"] = taxLines[0].taxCode;
        }

        // What changed between two states of the document: header values, and lines and expenses by
        // LineNum (a new one whole, a changed one with its LineNum and its changed values).
        private static JObject Changes(JObject before, JObject after)
        {
            // Only scalar header values are compared, so nested objects other than the two row
            // arrays never enter the patch.
            var patch = new JObject();
            foreach (var p in after.Properties())
            {
                if (p.Name == "DocumentLines" || p.Name == "DocumentAdditionalExpenses")
                {
                    var rows = new JArray();
                    foreach (var row in Rows(after, p.Name))
                    {
                        // Rows are matched by LineNum as text; rows that no longer exist are not
                        // expressed in the patch.
                        var old = Rows(before, p.Name).FirstOrDefault(o => Str(o["LineNum"]) == Str(row["LineNum"]));
                        var changed = old == null ? row : Changes(old, row);
                        // LineNum is put first so the Service Layer knows which row to change; a
                        // row with no changes is left out altogether.
                        if (old != null && changed.HasValues) changed.AddFirst(new JProperty("LineNum", row["LineNum"]));
                        if (changed.HasValues) rows.Add(changed);
                    }
                    if (rows.Count > 0) patch[p.Name] = rows;
                }
                else if (!(p.Value is JContainer) && !JToken.DeepEquals(p.Value, before[p.Name])) patch[p.Name] = p.Value;
            }
            return patch;
        }

        // The expenses that carry tax results: the settings' tax freights, and those of the branches.
        internal static List<string> Excluded()
        {
            var codes = (AvataxSettings.FreighsToExclude ?? new List<AdditionalExpenseModel>()).Select(x => x.ExpnsCode).ToList();
            if (AvataxSettings.UseFreightByBranch && AvataxSettings.FreightByBranch != null) codes.AddRange(AvataxSettings.FreightByBranch.Select(x => x.FreightCode));
            // Blank codes are dropped and the rest are trimmed.
            return codes.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).ToList();
        }

        private static string TaxField
        {
            // Argentine companies keep the tax code in the VatGroup field, so every tax code check
            // reads that field instead.
            get { return Globals.SapCompanyLocalization == Models.Enums.CompanyLocalization.Argentina ? "VatGroup" : "TaxCode"; }
        }

        private static JObject Address(JObject bp, string name, string type)
        {
            // Names and types are matched exactly, including case.
            return Rows(bp, "BPAddresses").FirstOrDefault(a => Str(a["AddressName"]) == name && Str(a["AddressType"]) == type);
        }

        private static AddressLocationInfo Location(JObject a, string prefix)
        {
            // A null address gives a location whose fields are all empty strings.
            Func<string, string> f = name => a == null ? "" : Str(a[prefix + name]);
            return new AddressLocationInfo { line1 = f("Street"), line2 = f("Block"), city = f("City"), region = f("State"), country = f("Country"), postalCode = f("ZipCode") };
        }

        private static IEnumerable<JObject> Rows(JToken parent, string name)
        {
            // A missing or non-array property gives no rows rather than null.
            return parent == null ? Enumerable.Empty<JObject>() : (parent[name] as JArray ?? new JArray()).OfType<JObject>();
        }

        private static JArray Collection(JObject doc, string name)
        {
            if (!(doc[name] is JArray)) doc[name] = new JArray();
            return (JArray)doc[name];
        }

        /// <summary>
        /// Doubling quotes keeps a code valid in the key, so A'B becomes BusinessPartners('A''B').
        /// </summary>
        private static string Key(string set, string code) { return string.Format("{0}('{1}')", set, code.Replace("'", "''")); }

        private static string Str(JToken token) { return token.JTokenToStr(); }

        private static string Or(string value, string fallback) { return string.IsNullOrEmpty(value) ? fallback : value; }

        /// <summary>
        /// Matches trimmed and in any case; a blank code never matches, not even a blank value.
        /// </summary>
        private static bool Is(JToken token, string code) { return !string.IsNullOrWhiteSpace(code) && Str(token).Trim().ToLower() == code.Trim().ToLower(); }

        private static decimal Dec(JToken token)
        {
            // A blank or missing value gives 0; other values are converted with the invariant
            // culture.
            return Str(token) == "" ? 0 : Convert.ToDecimal(((JValue)token).Value, CultureInfo.InvariantCulture);
        }
    }
}
