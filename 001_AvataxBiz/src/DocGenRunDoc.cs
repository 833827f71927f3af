/*
 * Builds tracking records for the documents of a document generation run, either from an XML node
 * or from a JSON payload, and writes their progress to a MongoDB collection. The instance methods
 * fetch the docGenRunDocuments collection, match one stored record by Id and set only the fields
 * they list. Id must therefore already hold the stored value before they are called; both source
 * constructors set it to an empty string. The static reset methods rewrite the records of one run
 * back to Pending and then ask the run to recount its document stats. Every database method
 * catches exceptions, logs them and returns a FunctionResult.
 */
using Valrabex.AvataxLogic;
using Valrabex.AvataxLogic.Models;
using Valrabex.AvataxLogic.Models.Enums;
using Valrabex.Common;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Bson.Serialization.IdGenerators;
using MongoDB.Driver;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Avatax.Biz
{
    /// <summary>
    /// Adds construction from source data and persistence helpers; the stored properties are
    /// inherited from the model.
    /// </summary>
    public class DocGenRunDoc : Models.DocGenRunDocModel
    {
        /// <summary>
        /// Leaves every inherited property at its default value.
        /// </summary>
        public DocGenRunDoc()
        {

        }
        public DocGenRunDoc(XmlNode node, bool isDraft)
        {
            // The imported copy is never appended to doc, so the "//" queries below search only
            // the copied subtree and not the rest of the source document.
            var doc = new XmlDocument();
            var copiedNode = doc.ImportNode(node, true);

            this.Id = "";
            this.Draft = false;
            this.BaseIsDraft = isDraft;
            // Each query takes the first element with that local name, ignoring namespace
            // prefixes. A missing element makes SelectSingleNode return null, so reading InnerText
            // throws; only DocDueDate is guarded.
            this.BaseDocEntry = Convert.ToInt32(copiedNode.SelectSingleNode("//*[local-name()='DocEntry']").InnerText);
            this.BaseDocNum = Convert.ToInt32(copiedNode.SelectSingleNode("//*[local-name()='DocNum']").InnerText);
            // Dates arrive as yyyyMMdd with no separators and are parsed independently of the
            // server culture.
            this.BaseDocDate = DateTime.ParseExact(copiedNode.SelectSingleNode("//*[local-name()='DocDate']").InnerText, "yyyyMMdd", CultureInfo.InvariantCulture);
            // A missing or malformed due date falls back to the document date rather than failing
            // construction.
            try
            {
                this.BaseDocDueDate = DateTime.ParseExact(copiedNode.SelectSingleNode("//*[local-name()='DocDueDate']").InnerText, "yyyyMMdd", CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                this.BaseDocDueDate = this.BaseDocDate;
            }
            this.BaseDocSapStatus = copiedNode.SelectSingleNode("//*[local-name()='DocStatus']").InnerText;
            this.CardCode = copiedNode.SelectSingleNode("//*[local-name()='CardCode']").InnerText;
            this.CardName = copiedNode.SelectSingleNode("//*[local-name()='CardName']").InnerText;
            this.GroupName = copiedNode.SelectSingleNode("//*[local-name()='GroupName']").InnerText;
            // Invariant culture fixes the dot as the decimal separator, so "1234.50" gives 1234.5
            // on any server locale.
            this.DocTotal = Convert.ToDouble(copiedNode.SelectSingleNode("//*[local-name()='DocTotal']").InnerText, CultureInfo.InvariantCulture);
            this.Comments = copiedNode.SelectSingleNode("//*[local-name()='Comments']").InnerText;
            // Maps the numeric object code to a description and enum value. An unlisted code
            // leaves both at their defaults without raising an error.
            switch (copiedNode.SelectSingleNode("//*[local-name()='ObjType']").InnerText)
            {
                case "14":
                    this.BaseDocTypeDesc = "A/R Credit Memo";
                    this.BaseDocType = SapDocType.ArCreditMemo;
                    break;

                case "16":
                    this.BaseDocTypeDesc = "Return";
                    this.BaseDocType = SapDocType.Return;
                    break;

                case "13":
                    this.BaseDocTypeDesc = "A/R Invoice";
                    this.BaseDocType = SapDocType.ArInvoice;
                    break;

                case "17":
                    this.BaseDocTypeDesc = "Sales Order";
                    this.BaseDocType = SapDocType.SalesOrder;
                    break;

                case "15":
                    this.BaseDocTypeDesc = "Delivery";
                    this.BaseDocType = SapDocType.Delivery;
                    break;

                case "23":
                    this.BaseDocTypeDesc = "Quotation";
                    this.BaseDocType = SapDocType.Quotation;
                    break;
            }
        }
        /// <summary>
        /// The document argument names the property that holds the document object. The same json
        /// must also carry BusinessPartners.GroupCode, which is resolved to a name through
        /// bpGroups.
        /// </summary>
        public DocGenRunDoc(JToken json, string document, bool isDraft, List<Models.BpGroupModel> bpGroups)
        {
            this.Id = "";
            this.Draft = false;
            this.BaseIsDraft = isDraft;
            // A missing property yields null, and calling ToString on it throws, so every field
            // except the due date is required.
            this.BaseDocEntry = int.Parse(json[document]["DocEntry"].ToString());
            this.BaseDocNum = int.Parse(json[document]["DocNum"].ToString());
            // Unlike the XML constructor, dates here use the dashed yyyy-MM-dd form.
            this.BaseDocDate = DateTime.ParseExact(json[document]["DocDate"].ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
            try
            {
                // A missing due date also lands here, because ToString on the null token throws
                // and the catch substitutes the document date.
                this.BaseDocDueDate = DateTime.ParseExact(json[document]["DocDueDate"].ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                this.BaseDocDueDate = this.BaseDocDate;
            }
            this.BaseDocSapStatus = json[document]["DocumentStatus"].ToString();
            this.CardCode = json[document]["CardCode"].ToString();
            this.CardName = json[document]["CardName"].ToString();
            // If no entry in bpGroups has the partner's group code, FirstOrDefault returns null
            // and reading GroupName throws.
            this.GroupName = bpGroups.Where(x => x.GroupCode == json["BusinessPartners"]["GroupCode"].ToString()).FirstOrDefault().GroupName;
            // No culture is passed here, so the decimal separator follows the current thread
            // culture, unlike the XML path.
            this.DocTotal = Convert.ToDouble(json[document]["DocTotal"].ToString());
            this.Comments = json[document]["Comments"].ToString();
            // Accepts either the numeric code or the named object code; for example "13" and
            // "oInvoices" both give ArInvoice. Any other value leaves the type fields at their
            // defaults.
            switch (json[document]["DocObjectCode"].ToString())
            {
                case "13":
                case "oInvoices":
                    this.BaseDocTypeDesc = "A/R Invoice";
                    this.BaseDocType = SapDocType.ArInvoice;
                    break;

                case "15":
                case "oDeliveryNotes":
                    this.BaseDocTypeDesc = "Delivery";
                    this.BaseDocType = SapDocType.Delivery;
                    break;

                case "14":
                case "oCreditNotes":
                    this.BaseDocTypeDesc = "A/R Credit Memo";
                    this.BaseDocType = SapDocType.ArCreditMemo;
                    break;

                case "16":
                case "oReturns":
                    this.BaseDocTypeDesc = "Return";
                    this.BaseDocType = SapDocType.Return;
                    break;

                case "17":
                case "oOrders":
                    this.BaseDocTypeDesc = "Sales Order";
                    this.BaseDocType = SapDocType.SalesOrder;
                    break;

                case "23":
                case "oQuotations":
                    this.BaseDocTypeDesc = "Quotation";
                    this.BaseDocType = SapDocType.Quotation;
                    break;
            }
        }
        /// <summary>
        /// 更新單據狀態
        /// </summary>
        /// <returns>bool, string</returns>
        public FunctionResult UpdateStatus()
        {
            var fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.docGenRunDocuments);
                if (!fr.succeed)
                    return fr;
                // The cast relies on GetCollection having returned a collection typed for this
                // class; a different type throws and is reported through the catch.
                IMongoCollection<DocGenRunDoc> col = (IMongoCollection<DocGenRunDoc>)fr.returnObject;

                // If no record has this Id, FindOneAndUpdate changes nothing and returns null. The
                // method still reports success.
                var filter = Builders<DocGenRunDoc>.Filter.Eq(x => x.Id, this.Id);
                var update = Builders<DocGenRunDoc>.Update
                    .Set("Status", this.Status);
                // The returned document is discarded; only the stored change matters.
                col.FindOneAndUpdate<DocGenRunDoc>(filter, update);

                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                // Failures are logged and returned inside fr, so callers must check succeed
                // instead of catching.
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }
        /// <summary>
        /// 更新單據狀態, 加稅後目標單據結果
        /// </summary>
        /// <returns>bool, string</returns>
        public FunctionResult UpdateResult()
        {
            var fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.docGenRunDocuments);
                if (!fr.succeed)
                    return fr;
                IMongoCollection<DocGenRunDoc> col = (IMongoCollection<DocGenRunDoc>)fr.returnObject;

                var filter = Builders<DocGenRunDoc>.Filter.Eq(x => x.Id, this.Id);
                // Writes the whole outcome in one update of a single document. The field names are
                // plain strings, so they must match the stored element names exactly; the compiler
                // does not check them.
                var update = Builders<DocGenRunDoc>.Update
                    .Set("Status", this.Status)
                    .Set("Draft", this.Draft)
                    .Set("Result", this.Result)
                    .Set("TargetDocType", this.TargetDocType)
                    .Set("TargetDocEntry", this.TargetDocEntry)
                    .Set("TargetDocDate", this.TargetDocDate)
                    .Set("TargetDocNum", this.TargetDocNum)
                    .Set("TaxTotal", this.TaxTotal);

                col.FindOneAndUpdate<DocGenRunDoc>(filter, update);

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
        public FunctionResult SetResultError(string error)
        {
            var fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.docGenRunDocuments);
                if (!fr.succeed)
                    return fr;
                IMongoCollection<DocGenRunDoc> col = (IMongoCollection<DocGenRunDoc>)fr.returnObject;
                // Updates the in-memory Status so the object agrees with the stored record. The
                // error text is written only to the database, not to this.Result.
                this.Status = DocGenRunDocStatus.Error;
                var filter = Builders<DocGenRunDoc>.Filter.Eq(x => x.Id, this.Id);
                var update = Builders<DocGenRunDoc>.Update
                    .Set(x => x.Status, DocGenRunDocStatus.Error)
                    .Set(x => x.Result, error);
                col.FindOneAndUpdate<DocGenRunDoc>(filter, update);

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

        public FunctionResult SetTaxResult(TaxCalculationModel taxCalculation)
        {
            var fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.docGenRunDocuments);
                if (!fr.succeed)
                    return fr;
                IMongoCollection<DocGenRunDoc> col = (IMongoCollection<DocGenRunDoc>)fr.returnObject;
                var filter = Builders<DocGenRunDoc>.Filter.Eq(x => x.Id, this.Id);
                // Copies only the calculation's Result and Succeed flag; Status is left for the
                // other update methods to set.
                var update = Builders<DocGenRunDoc>.Update
                    .Set("TaxResult", taxCalculation.Result)
                    .Set("TaxSucceed", taxCalculation.Succeed);
                col.FindOneAndUpdate<DocGenRunDoc>(filter, update);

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
        /// Returns only this run's records in Error to Pending and clears their tax and result
        /// text, so they can be processed again.
        /// </summary>
        public static FunctionResult ResetOnError(string runId)
        {
            var fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.docGenRunDocuments);
                if (!fr.succeed)
                    return fr;
                IMongoCollection<DocGenRunDoc> mcol = (IMongoCollection<DocGenRunDoc>)fr.returnObject;

                // Both conditions must hold; records of the run in any other status are untouched.
                var filter = Builders<DocGenRunDoc>.Filter.Eq(x => x.DocGenRunId, runId)
                    & Builders<DocGenRunDoc>.Filter.Eq("Status", DocGenRunDocStatus.Error);
                var update = Builders<DocGenRunDoc>.Update
                    .Set("Status", DocGenRunDocStatus.Pending)
                    .Set("TaxResult", "")
                    .Set("TaxSucceed", false)
                    .Set("Result", "");
                // Matching zero records is not an error.
                mcol.UpdateMany(filter, update);

                // fr is reused for the run lookup. If the lookup fails, the stats are not
                // refreshed, yet SetSucceed below still reports success.
                fr = DocGenRun.GetOne(runId);
                if(fr.succeed)
                {
                    var actRun = fr.returnObject as DocGenRun;
                    // Recounts the run's documents so its stats reflect the statuses just reset.
                    actRun.UpdateDocumentStats(null);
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
        /// Unlike ResetOnError, resets every record of the run whatever its status, including
        /// finished ones. The target document fields are left as they were.
        /// </summary>
        public static FunctionResult ResetToPending(string runId)
        {
            var fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.docGenRunDocuments);
                if (!fr.succeed)
                    return fr;
                IMongoCollection<DocGenRunDoc> mcol = (IMongoCollection<DocGenRunDoc>)fr.returnObject;

                // Filters on the run id alone, so all of the run's documents are rewritten to
                // Pending.
                var filter = Builders<DocGenRunDoc>.Filter.Eq(x => x.DocGenRunId, runId);
                var update = Builders<DocGenRunDoc>.Update
                    .Set("Status", DocGenRunDocStatus.Pending)
                    .Set("TaxResult", "")
                    .Set("TaxSucceed", false)
                    .Set("Result", "");
                mcol.UpdateMany(filter, update);

                fr = DocGenRun.GetOne(runId);
                if(fr.succeed)
                {
                    var actRun = fr.returnObject as DocGenRun;
                    actRun.UpdateDocumentStats(null);
                }

                // Reports success even when the run could not be loaded for the stats refresh.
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
    }
}
