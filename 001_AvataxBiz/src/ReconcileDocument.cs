/*
 * Builds reconciliation records for ERP sales documents from either a JSON payload or an XML node,
 * deriving document type, signed amounts and dates, then persists status changes to the
 * reconcileDocument Mongo collection. The JSON constructor flips signs for cancelled invoices and
 * non-cancelled credit memos, while the XML constructor never does. Each persisting method fetches
 * the collection through MongoCollections.GetCollection, returns that failed FunctionResult
 * unchanged if the fetch fails, and matches the record by Id. Any exception is logged and wrapped
 * in a failed result. SetReconciledSucceed needs AvataxTotalTax and AvataxTotalAmount set
 * beforehand, and ResetOnError returns a job's errored records to None.
 */
using Valrabex.Common;
using Avatax.Biz.Models;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Newtonsoft.Json.Linq;

namespace Avatax.Biz
{
    public class ReconcileDocument : ReconcileDocumentModel
    {
        public ReconcileDocument()
        {
            
        }
        /// <summary>
        /// The document argument names the top-level key holding the document's fields, and the
        /// "BusinessPartners" section supplies the GroupCode looked up in bpGroups. A missing key
        /// makes the chained ToString calls throw, and so does a parse failure; such exceptions
        /// leave the constructor through the rethrow below.
        /// </summary>
        public ReconcileDocument(JToken json, string document, List<BpGroupModel> bpGroups)
        {
            try
            {
                Id = Guid.NewGuid().ToString();
                DocEntry = Int32.Parse(json[document]["DocEntry"].ToString());
                DocNum = Int32.Parse(json[document]["DocNum"].ToString());
                DocDate = DateTime.ParseExact(json[document]["DocDate"].ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
                try
                {
                    // A missing or malformed due date does not fail construction; it falls back to
                    // DocDate.
                    DocDueDate = DateTime.ParseExact(json[document]["DocDueDate"].ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    DocDueDate = DocDate;
                }
                DocSapStatus = json[document]["DocumentStatus"].ToString();
                // SAPCancelled is true only for the exact value "tYES", while Cancelled keeps the
                // raw string that the switch below compares with "C".
                SAPCancelled = json[document]["Cancelled"].ToString() == "tYES";
                Cancelled = json[document]["Cancelled"].ToString();
                CardCode = json[document]["CardCode"].ToString();
                CardName = json[document]["CardName"].ToString();
                // FirstOrDefault returns null when no group has the partner's GroupCode, so
                // reading GroupName then throws instead of leaving the name empty.
                GroupName = bpGroups.Where(x => x.GroupCode == json["BusinessPartners"]["GroupCode"].ToString()).FirstOrDefault().GroupName;
                SAPTotalAmount = Convert.ToDouble(json[document]["DocTotal"].ToString());
                SAPTaxTotal = json[document]["U_VALRABEX_TAXSATAX"].ToString() == "" ? 0 : Convert.ToDouble(json[document]["U_VALRABEX_TAXSATAX"].ToString());
                SAPDiscount = Convert.ToDouble(json[document]["TotalDiscount"].ToString());
                Comments = json[document]["Comments"].ToString();
                // Both the numeric object code and the enum name are accepted; any other value
                // leaves DocType and DocTypeDesc at their defaults, and down payments never change
                // sign.
                switch (json[document]["DocObjectCode"].ToString())
                {
                    case "13":
                    case "oInvoices":
                        DocType = Valrabex.AvataxLogic.Models.Enums.SapDocType.Invoice;
                        DocTypeDesc = "A/R Invoice";
                        // An invoice with Cancelled "C" has total, tax and discount negated. For
                        // example, a DocTotal of 100 is stored as -100.
                        if (Cancelled == "C")
                        {
                            DocTypeDesc = "Cancellation A/R Invoice";
                            SAPTotalAmount *= -1;
                            SAPTaxTotal *= -1;
                            SAPDiscount *= -1;
                        }
                        break;
                    case "14":
                    case "oCreditNotes":
                        DocType = Valrabex.AvataxLogic.Models.Enums.SapDocType.CreditMemo;
                        DocTypeDesc = "A/R Credit Memo";
                        // A credit memo is negated unless Cancelled is "C". For example, a normal
                        // memo of 100 is stored as -100, and a cancelled one stays 100.
                        if (Cancelled == "C")
                        {
                            DocTypeDesc = "Cancellation A/R Credit Memo";
                        }
                        else
                        {
                            SAPTotalAmount *= -1;
                            SAPTaxTotal *= -1;
                            SAPDiscount *= -1;
                        }
                        break;
                    case "203":
                    case "oDownPayments":
                        DocType = Valrabex.AvataxLogic.Models.Enums.SapDocType.DownPayment;
                        DocTypeDesc = "A/R Down Payment";
                        break;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Importing into a fresh XmlDocument detaches the copy, so each "//" query searches only
        /// this node's subtree. local-name() ignores namespace prefixes, and the first match in
        /// document order wins. Only the due date has a fallback, so any other missing element
        /// throws. SAPDiscount is never read and no sign is flipped on this path.
        /// </summary>
        public ReconcileDocument(XmlNode node)
        {
            XmlNode copiedNode = new XmlDocument().ImportNode(node, true);
            Id = Guid.NewGuid().ToString();
            DocEntry = Convert.ToInt32(copiedNode.SelectSingleNode("//*[local-name()='DocEntry']").InnerText);    
            DocNum = Convert.ToInt32(copiedNode.SelectSingleNode("//*[local-name()='DocNum']").InnerText);
            // XML dates use the compact "yyyyMMdd" form, unlike the dashed form in the JSON
            // constructor.
            DocDate = DateTime.ParseExact(copiedNode.SelectSingleNode("//*[local-name()='DocDate']").InnerText, "yyyyMMdd", CultureInfo.InvariantCulture);
            try
            {
                DocDueDate = DateTime.ParseExact(copiedNode.SelectSingleNode("//*[local-name()='DocDueDate']").InnerText, "yyyyMMdd", CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                DocDueDate = DocDate;
            }
            DocSapStatus = copiedNode.SelectSingleNode("//*[local-name()='DocStatus']").InnerText;
            // The comparison is case-insensitive here, while the JSON path compares only against
            // an exact "tYES".
            SAPCancelled = copiedNode.SelectSingleNode("//*[local-name()='Canceled']").InnerText.ToUpper() == "Y";
            CardCode = copiedNode.SelectSingleNode("//*[local-name()='CardCode']").InnerText;
            CardName = copiedNode.SelectSingleNode("//*[local-name()='CardName']").InnerText;
            // GroupName is read straight from the XML, with no lookup in a business-partner group
            // list.
            GroupName = copiedNode.SelectSingleNode("//*[local-name()='GroupName']").InnerText;
            SAPTotalAmount = Convert.ToDouble(copiedNode.SelectSingleNode("//*[local-name()='DocTotal']").InnerText);
            SAPTaxTotal = Convert.ToDouble(copiedNode.SelectSingleNode("//*[local-name()='U_VALRABEX_TAXSATAX']").InnerText);
            Comments = copiedNode.SelectSingleNode("//*[local-name()='Comments']").InnerText;
            // Only numeric object codes are matched here; other values leave DocType and
            // DocTypeDesc unset.
            switch (copiedNode.SelectSingleNode("//*[local-name()='ObjType']").InnerText)
            {
                case "13":
                    DocType = Valrabex.AvataxLogic.Models.Enums.SapDocType.Invoice;
                    DocTypeDesc = "A/R Invoice";
                    break;
                case "14":
                    DocType = Valrabex.AvataxLogic.Models.Enums.SapDocType.CreditMemo;
                    DocTypeDesc = "A/R Credit Memo";
                    break;
                case "203":
                    DocType = Valrabex.AvataxLogic.Models.Enums.SapDocType.DownPayment;
                    DocTypeDesc = "A/R Down Payment";
                    break;
            }
        }
        /// <summary>
        /// Writes only the current in-memory Status. If no stored record has this Id,
        /// FindOneAndUpdate changes nothing and success is still reported.
        /// </summary>
        public FunctionResult UpdateStatus()
        {
            FunctionResult fResult = new FunctionResult();
            try
            {
                // fResult is replaced by the collection lookup result, so a failed lookup is
                // returned to the caller exactly as produced.
                fResult = MongoCollections.GetCollection(MongoCollections.dbColEnum.reconcileDocument);
                if (!fResult.succeed)
                {
                    return fResult;
                }
                IMongoCollection<ReconcileDocument> col = (IMongoCollection<ReconcileDocument>)fResult.returnObject;
                var filter = Builders<ReconcileDocument>.Filter.Eq(x => x.Id, Id);
                var update = Builders<ReconcileDocument>.Update.Set(x => x.Status, Status);
                col.FindOneAndUpdate(filter, update);
                fResult.SetSucceed();
                return fResult;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fResult.SetFailed(ex);
                return fResult;
            }
        }
        /// <summary>
        /// Status and Result are written in one update, so neither is stored without the other.
        /// </summary>
        public FunctionResult UpdateResult()
        {
            FunctionResult fResult = new FunctionResult();
            try
            {
                fResult = MongoCollections.GetCollection(MongoCollections.dbColEnum.reconcileDocument);
                if (!fResult.succeed)
                {
                    return fResult;
                }
                IMongoCollection<ReconcileDocument> col = (IMongoCollection<ReconcileDocument>)fResult.returnObject;
                var filter = Builders<ReconcileDocument>.Filter.Eq(x => x.Id, Id);
                var update = Builders<ReconcileDocument>.Update.Set(x => x.Status, Status).Set(x => x.Result, Result);
                col.FindOneAndUpdate(filter, update);
                fResult.SetSucceed();
                return fResult;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fResult.SetFailed(ex);
                return fResult;
            }
        }
        /// <summary>
        /// Status is set on this instance as well as in the store. RefreshTs and Result are updated
        /// only in the store, with RefreshTs in local time.
        /// </summary>
        public FunctionResult SetResultError(string error)
        {
            FunctionResult fResult = new FunctionResult();
            try
            {
                fResult = MongoCollections.GetCollection(MongoCollections.dbColEnum.reconcileDocument);
                if (!fResult.succeed)
                {
                    return fResult;
                }
                IMongoCollection<ReconcileDocument> col = (IMongoCollection<ReconcileDocument>)fResult.returnObject;
                Status = ReconcileDocStatus.Error;
                var filter = Builders<ReconcileDocument>.Filter.Eq(x => x.Id, Id);
                var update = Builders<ReconcileDocument>.Update.Set(x => x.Status, ReconcileDocStatus.Error)
                                                                .Set(x => x.RefreshTs, DateTime.Now)
                                                                .Set(x => x.Result, error);
                col.FindOneAndUpdate(filter, update);
                fResult.SetSucceed();
                return fResult;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fResult.SetFailed(ex);
                return fResult;
            }
        }
        public FunctionResult SetReconciledSucceed()
        {
            FunctionResult fResult = new FunctionResult();
            try
            {
                fResult = MongoCollections.GetCollection(MongoCollections.dbColEnum.reconcileDocument);
                if (!fResult.succeed)
                {
                    return fResult;
                }
                IMongoCollection<ReconcileDocument> col = (IMongoCollection<ReconcileDocument>)fResult.returnObject;
                Status = ReconcileDocStatus.Reconciled;
                double total = SAPTaxTotal;
                // When the document is cancelled, the stored ERP amount's sign is flipped before
                // comparing it with Avatax. For example, a cancelled credit memo stored as -100 is
                // compared as 100.
                if (SAPCancelled) total *= -1;
                // Tax is compared with exact double equality, so any rounding difference gives
                // "N".
                if (AvataxTotalTax == total) TaxMatch = "Y"; else TaxMatch = "N";
                total = SAPTotalAmount;
                if (SAPCancelled) total *= -1;
                // The sum is compared in decimal. For example, 0.1 + 0.2 as doubles differs from
                // 0.3, but the decimal conversions give 0.1 + 0.2 == 0.3, so the match is "Y".
                if ((decimal)AvataxTotalAmount + (decimal)AvataxTotalTax == (decimal)total) TotalMatch = "Y"; else TotalMatch = "N";
                ExistsInAvatax = "Y";
                RefreshTs = DateTime.Now;
                var filter = Builders<ReconcileDocument>.Filter.Eq(x => x.Id, Id);
                // ReplaceOne stores every field of this instance, overwriting any store-only
                // changes. If no record has this Id, nothing is written and success is still
                // returned.
                col.ReplaceOne(filter, this);
                fResult.SetSucceed();
                return fResult;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fResult.SetFailed(ex);
                return fResult;
            }
        }
        /// <summary>
        /// Matches only records of the given job whose status is Error, setting them to None with
        /// an empty Result. Records in other states, and RefreshTs, are left untouched.
        /// </summary>
        public static FunctionResult ResetOnError(string jobId)
        {
            FunctionResult fResult = new FunctionResult();
            try
            {
                fResult = MongoCollections.GetCollection(MongoCollections.dbColEnum.reconcileDocument);
                if (!fResult.succeed)
                {
                    return fResult;
                }
                IMongoCollection<ReconcileDocument> col = (IMongoCollection<ReconcileDocument>)fResult.returnObject;
                var filter = Builders<ReconcileDocument>.Filter.Eq(x => x.JobId, jobId) & Builders<ReconcileDocument>.Filter.Eq(x => x.Status, ReconcileDocStatus.Error);
                var update = Builders<ReconcileDocument>.Update.Set(x => x.Status, ReconcileDocStatus.None)
                                                                .Set(x => x.Result, "");
                col.UpdateMany(filter, update);
                fResult.SetSucceed();
                return fResult;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fResult.SetFailed(ex);
                return fResult;
            }
        }

    }
}
