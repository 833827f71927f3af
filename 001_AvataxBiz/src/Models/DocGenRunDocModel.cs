/*
 * Tracks one base document inside a generation run: its SAP identity, partner and totals, the
 * loaded document as XML or JSON, the target document produced from it, and the outcome and
 * status. SAPBaseDocType converts BaseDocType into the SAPbobsCOM object type needed for DI calls.
 * TargetDocType and Status are written to JSON by name.
 */
using Valrabex.AvataxLogic.Models.Enums;

using MongoDB.Bson.Serialization.Attributes;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

using SAPbobsCOM;

using System;
using System.Xml;

namespace Avatax.Biz.Models
{
    public class DocGenRunDocModel
    {
        public DocGenRunDocModel()
        {
            // Id starts empty, not null; SetId overwrites it with a fresh GUID string, and each
            // call yields a different value.
            this.Id = "";
        }

        public void SetId() { this.Id = Guid.NewGuid().ToString(); }

        public string Id { get; set; }
        public string DocGenRunId { get; set; }
        public bool BaseIsDraft { get; set; }
        public SapDocType BaseDocType { get; set; }
        public BoObjectTypes SAPBaseDocType
        {
            get
            {
                // Each SapDocType with a case maps to its SAPbobsCOM object; any other value falls
                // through to oOrders, the same result as Order.
                switch (this.BaseDocType)
                {
                    case SapDocType.ARCreditMemo:
                        return BoObjectTypes.oCreditNotes;
                    case SapDocType.ARInvoice:
                        return BoObjectTypes.oInvoices;
                    case SapDocType.Delivery:
                        return BoObjectTypes.oDeliveryNotes;
                    case SapDocType.Return:
                        return BoObjectTypes.oReturns;
                    case SapDocType.Order:
                        return BoObjectTypes.oOrders;
                    case SapDocType.Quotation:
                        return BoObjectTypes.oQuotations;
                    default:
                        return BoObjectTypes.oOrders;
                }
            }
        }
        public string BaseDocTypeDesc { get; set; }
        public string BaseEndpointSL { get; set; }
        public int BaseDocEntry { get; set; }
        public int BaseDocNum { get; set; }
        public DateTime BaseDocDate { get; set; }
        public DateTime BaseDocDueDate { get; set; }
        public string BaseDocSapStatus { get; set; }
        public string CardCode { get; set; }
        public string CardName { get; set; }
        public string GroupName { get; set; }
        public double DocTotal { get; set; }
        public double TotalDiscount { get; set; }
        public double TaxTotal { get; set; }
        /// <summary>
        /// BsonIgnore keeps both loaded document forms out of MongoDB, so a copy read back from the
        /// database has SAPXmlDoc and SAPJsonDoc null.
        /// </summary>
        [BsonIgnore]
        public XmlDocument SAPXmlDoc { get; set; }
        [BsonIgnore]
        public JObject SAPJsonDoc { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public SapDocType TargetDocType { get; set; }
        public string TargetDocTypeDesc { get; set; }
        public int TargetDocEntry { get; set; }
        public int TargetDocNum { get; set; }
        public DateTime TargetDocDate { get; set; }
        public bool Draft { get; set; }
        public enum DocGenRunDocStatus
        {
            Pending,
            InProcess,
            Succeed,
            PendingPostAvalara,
            Error
        }

        public string Result { get; set; }
        public bool TaxSucceed { get; set; }
        public string TaxResult { get; set; }
        public string Comments { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public DocGenRunDocStatus Status { get; set; }
        public string Channel { get; set; }
    }
}
