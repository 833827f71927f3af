/*
 * Holds one business-partner address queued for validation and keeps its MongoDB record in step
 * with it. Two constructors fill the address fields from a source row: the JSON one resolves the
 * group name through a supplied group list, and the XML one reads the row node directly. Both turn
 * an unparseable validation date into DateTime.MinValue. The instance methods write status, result
 * or validated fields back to the addressValidationItems collection, matching on Id, and two
 * static methods move a job's items back to Pending. Each database method gets the collection
 * through MongoCollections, logs any exception and reports success or failure in a FunctionResult
 * instead of throwing.
 */
using Valrabex.AvataxLogic.Models;
using Valrabex.Common;
using Avatax.Biz.Models;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Avatax.Biz
{
    /// <summary>
    /// Extends the stored model with construction from SAP rows and with the calls that persist
    /// validation progress.
    /// </summary>
    public class AddressValidationItem : AddressValidationItemModel
    {
        public AddressValidationItem() : base()
        {
        }

        /// <summary>
        /// Reads a joined row that keeps business-partner fields under the BusinessPartners key and
        /// address fields under BusinessPartners/BPAddresses. GroupName comes from matching the
        /// row's GroupCode against bpGroups, so that list must contain the code.
        /// </summary>
        public AddressValidationItem(JToken json, List<BpGroupModel> bpGroups)
        {
            // Id starts empty, and every update method below filters on Id, so Id has to be
            // assigned before any of them is called.
            Id = "";
            BPCode = json["BusinessPartners"]["CardCode"].ToString();
            BPName = json["BusinessPartners"]["CardName"].JTokenToStr();
            GroupName = bpGroups.Where(x => x.GroupCode == json["BusinessPartners"]["GroupCode"].ToString()).FirstOrDefault().GroupName;
            AddressName = json["BusinessPartners/BPAddresses"]["AddressName"].JTokenToStr();
            Street = json["BusinessPartners/BPAddresses"]["Street"].JTokenToStr();
            Block = json["BusinessPartners/BPAddresses"]["Block"].JTokenToStr();
            ZipCode = json["BusinessPartners/BPAddresses"]["ZipCode"].JTokenToStr();
            City = json["BusinessPartners/BPAddresses"]["City"].JTokenToStr();
            County = json["BusinessPartners/BPAddresses"]["County"].JTokenToStr();
            Country = json["BusinessPartners/BPAddresses"]["Country"].JTokenToStr();
            State = json["BusinessPartners/BPAddresses"]["State"].JTokenToStr();
            TaxCode = json["BusinessPartners/BPAddresses"]["TaxCode"].JTokenToStr();
            // Only the exact value bo_ShipTo becomes S. Any other value, including an empty one,
            // becomes B, so a missing type is stored the same way as a bill-to address.
            AddressType = json["BusinessPartners/BPAddresses"]["AddressType"].JTokenToStr() == "bo_ShipTo" ? "S" : "B";
            // RowNum must be an integer string, because Convert.ToInt32 throws a FormatException
            // for anything else.
            RowNum = Convert.ToInt32(json["BusinessPartners/BPAddresses"]["RowNum"].ToString());
            TaasEnabled = json["BusinessPartners/BPAddresses"]["TaasEnabled"].JTokenToStr();
            U_VALRABEX_ENTITYCODE = json["BusinessPartners/BPAddresses"]["U_VALRABEX_ENTITYCODE"].JTokenToStr();
            U_VALRABEX_LAT = json["BusinessPartners/BPAddresses"]["U_VALRABEX_LAT"].JTokenToStr();
            U_VALRABEX_LON = json["BusinessPartners/BPAddresses"]["U_VALRABEX_LON"].JTokenToStr();
            DateTime fecha;
            // The JSON source gives the date with dashes: a four-digit year, then month, then day.
            // Any other shape, or an empty value, fails the exact parse.
            if (DateTime.TryParseExact(json["BusinessPartners/BPAddresses"]["U_VALRABEX_VALDATE"].JTokenToStr(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out fecha))
            {
                U_VALRABEX_VALDATE = fecha;
            }
            else
            {
                // DateTime.MinValue marks an address that has no usable validation date.
                U_VALRABEX_VALDATE = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Builds the same item from an XML row node, finding elements by local name so that
        /// namespaces do not matter. GroupName and AddressType are taken as stored, without the
        /// group lookup or the ShipTo mapping that the JSON constructor applies.
        /// </summary>
        public AddressValidationItem(XmlNode node)
        {
            var doc = new XmlDocument();
            // The node is imported into a new, empty document and never attached to it, so the
            // absolute // searches below cover only this node's own subtree and not the rest of
            // the source document.
            XmlNode copiedNode = doc.ImportNode(node, true);

            Id = "";
            // Each lookup takes the first element with that local name found at any depth in the
            // copied subtree.
            BPCode = copiedNode.SelectSingleNode("//*[local-name()='CardCode']").InnerText;
            BPName = copiedNode.SelectSingleNode("//*[local-name()='CardName']").InnerText;
            GroupName = copiedNode.SelectSingleNode("//*[local-name()='GroupName']").InnerText;
            AddressName = copiedNode.SelectSingleNode("//*[local-name()='Address']").InnerText;
            Street = copiedNode.SelectSingleNode("//*[local-name()='Street']").InnerText;
            Block = copiedNode.SelectSingleNode("//*[local-name()='Block']").InnerText;
            ZipCode = copiedNode.SelectSingleNode("//*[local-name()='ZipCode']").InnerText;
            City = copiedNode.SelectSingleNode("//*[local-name()='City']").InnerText;
            County = copiedNode.SelectSingleNode("//*[local-name()='County']").InnerText;
            Country = copiedNode.SelectSingleNode("//*[local-name()='Country']").InnerText;
            State = copiedNode.SelectSingleNode("//*[local-name()='State']").InnerText;
            TaxCode = copiedNode.SelectSingleNode("//*[local-name()='TaxCode']").InnerText;
            // Element names here differ from the JSON keys: Address feeds AddressName, AdresType
            // feeds AddressType, LineNum feeds RowNum and TaaSEnbl feeds TaasEnabled.
            AddressType = copiedNode.SelectSingleNode("//*[local-name()='AdresType']").InnerText;
            RowNum = Convert.ToInt32(copiedNode.SelectSingleNode("//*[local-name()='LineNum']").InnerText);
            TaasEnabled = copiedNode.SelectSingleNode("//*[local-name()='TaaSEnbl']").InnerText;
            U_VALRABEX_ENTITYCODE = copiedNode.SelectSingleNode("//*[local-name()='U_VALRABEX_ENTITYCODE']").InnerText;
            U_VALRABEX_LAT = copiedNode.SelectSingleNode("//*[local-name()='U_VALRABEX_LAT']").InnerText;
            U_VALRABEX_LON = copiedNode.SelectSingleNode("//*[local-name()='U_VALRABEX_LON']").InnerText;

            DateTime fecha;
            // Unlike the JSON constructor, this format has no separators: eight digits giving
            // year, month and day.
            if (DateTime.TryParseExact(copiedNode.SelectSingleNode("//*[local-name()='U_VALRABEX_VALDATE']").InnerText, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out fecha))
            {
                U_VALRABEX_VALDATE = fecha;
            }
            else
            {
                U_VALRABEX_VALDATE = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Writes only Status to the stored document whose Id matches this item, and every other
        /// stored field keeps its value.
        /// </summary>
        public FunctionResult UpdateStatus()
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.addressValidationItems);
                // A failed collection lookup is returned as it is, carrying its own error.
                if (!fr.succeed) return fr;

                IMongoCollection<AddressValidationItem> col = (IMongoCollection<AddressValidationItem>)fr.returnObject;

                FilterDefinition<AddressValidationItem> f = Builders<AddressValidationItem>.Filter.Eq(x => x.Id, this.Id);
                UpdateDefinition<AddressValidationItem> u = Builders<AddressValidationItem>.Update
                    .Set(x => x.Status, Status);

                // If no document has this Id, nothing changes and the method still reports
                // success.
                col.FindOneAndUpdate(f, u);
                fr.SetSucceed();
                return fr;
            }
            catch (Exception e)
            {
                Common.Log.Error(e);
                fr.SetFailed(e);
                return fr;
            }
        }

        /// <summary>
        /// Stores the outcome of a validation from this instance: Status, the Result text and the
        /// eight Valid address and coordinate fields. The input address fields are left as they
        /// are.
        /// </summary>
        public FunctionResult UpdateResult()
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.addressValidationItems);
                if (!fr.succeed) return fr;

                IMongoCollection<AddressValidationItem> col = (IMongoCollection<AddressValidationItem>)fr.returnObject;

                FilterDefinition<AddressValidationItem> f = Builders<AddressValidationItem>.Filter.Eq(x => x.Id, this.Id);
                UpdateDefinition<AddressValidationItem> u = Builders<AddressValidationItem>.Update
                    .Set(x => x.Status, Status)
                    .Set(x => x.Result, Result)
                    .Set(x => x.ValidStreet, ValidStreet)
                    .Set(x => x.ValidCity, ValidCity)
                    .Set(x => x.ValidZipCode, ValidZipCode)
                    .Set(x => x.ValidState, ValidState)
                    .Set(x => x.ValidCountry, ValidCountry)
                    .Set(x => x.ValidCounty, ValidCounty)
                    .Set(x => x.ValidLatitude, ValidLatitude)
                    .Set(x => x.ValidLongitude, ValidLongitude);

                col.FindOneAndUpdate(f, u);
                fr.SetSucceed();
                return fr;
            }
            catch (Exception e)
            {
                Common.Log.Error(e);
                fr.SetFailed(e);
                return fr;
            }
        }

        /// <summary>
        /// Marks this item as failed and stores the given error text in Result.
        /// </summary>
        public FunctionResult SetResultError(string error)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.addressValidationItems);
                if (!fr.succeed) return fr;

                IMongoCollection<AddressValidationItem> col = (IMongoCollection<AddressValidationItem>)fr.returnObject;

                // Status is also set on the in-memory object, so callers see the same state that
                // is written to the database.
                this.Status = ValidationStatus.Error;
                FilterDefinition<AddressValidationItem> f = Builders<AddressValidationItem>.Filter.Eq(x => x.Id, this.Id);
                UpdateDefinition<AddressValidationItem> u = Builders<AddressValidationItem>.Update
                    .Set(x => x.Status, ValidationStatus.Error)
                    .Set(x => x.Result, error);

                col.FindOneAndUpdate(f, u);
                fr.SetSucceed();
                return fr;
            }
            catch (Exception e)
            {
                Common.Log.Error(e);
                fr.SetFailed(e);
                return fr;
            }
        }

        /// <summary>
        /// For one job, moves only the items now in Error back to Pending with an empty Result.
        /// Items in any other status are left as they are.
        /// </summary>
        public static FunctionResult ResetOnError(string jobId)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.addressValidationItems);
                if (!fr.succeed) return fr;

                IMongoCollection<AddressValidationItem> col = (IMongoCollection<AddressValidationItem>)fr.returnObject;

                FilterDefinition<AddressValidationItem> f = Builders<AddressValidationItem>.Filter.Eq(x => x.JobId, jobId) & Builders<AddressValidationItem>.Filter.Eq(x => x.Status, ValidationStatus.Error);
                UpdateDefinition<AddressValidationItem> u = Builders<AddressValidationItem>.Update
                    .Set(x => x.Status, ValidationStatus.Pending)
                    .Set(x => x.Result, "");

                // UpdateMany changes every matching document, so a job with no items in Error
                // changes nothing and still succeeds.
                col.UpdateMany(f, u);
                fr.SetSucceed();
                return fr;
            }
            catch (Exception e)
            {
                Common.Log.Error(e);
                fr.SetFailed(e);
                return fr;
            }
        }

        /// <summary>
        /// Unlike ResetOnError, returns every item of the job to Pending with an empty Result,
        /// whatever its current status. The Valid fields are not cleared.
        /// </summary>
        public static FunctionResult ResetToPending(string jobId)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.addressValidationItems);
                if (!fr.succeed) return fr;

                IMongoCollection<AddressValidationItem> col = (IMongoCollection<AddressValidationItem>)fr.returnObject;

                FilterDefinition<AddressValidationItem> f = Builders<AddressValidationItem>.Filter.Eq(x => x.JobId, jobId);
                UpdateDefinition<AddressValidationItem> u = Builders<AddressValidationItem>.Update
                    .Set(x => x.Status, ValidationStatus.Pending)
                    .Set(x => x.Result, "");

                col.UpdateMany(f, u);
                fr.SetSucceed();
                return fr;
            }
            catch (Exception e)
            {
                Common.Log.Error(e);
                fr.SetFailed(e);
                return fr;
            }
        }
    }
}
