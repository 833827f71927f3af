using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SAPbobsCOM;
using Valrabex.AvataxLogic.Models;
using Valrabex.AvataxLogic.Models.Enums;
using Valrabex.Common;
using Log = Valrabex.Common.Functions.Log;
using Mode = Valrabex.AvataxLogic.AvataxSettings.AvataxModeType;

namespace Valrabex.AvataxLogic
{
    /// <summary>
    /// A new document built from base documents as the Service Layer gives them (JSON), by the rules of the
    /// DI Server document generation (Avatax.Biz.DIServer.DIServerDocGeneration): the header, dates and
    /// address from the first base, the open lines and expenses of every base with their base references,
    /// the down payments of the base orders; posted, and the bases closed or deleted, through the Service Layer.
    /// </summary>
    public static class DocGenWizardServiceLayer
    {
        private static readonly Dictionary<BoObjectTypes, string> endpoints = new Dictionary<BoObjectTypes, string>
        {
            { BoObjectTypes.oQuotations, "Quotations" }, { BoObjectTypes.oOrders, "Orders" }, { BoObjectTypes.oDeliveryNotes, "DeliveryNotes" },
            { BoObjectTypes.oReturns, "Returns" }, { BoObjectTypes.oInvoices, "Invoices" }, { BoObjectTypes.oCreditNotes, "CreditNotes" }
        };

        // Header fields copied from the first base (the DI Server generation's list), with the discount and
        // comments the Service Layer run reads.
        private static readonly string[] headerFields = { "CardCode", "CardName", "Address", "AgentCode", "BPChannelCode", "BPChannelContact", "CancelDate",
            "ContactPersonCode", "DocCurrency", "FederalTaxID", "NumAtCard", "PayToCode", "Reference1", "Reference2", "RequriedDate", "SalesPersonCode",
            "ShipToCode", "TrackingNumber", "TransportationCode", "UseShpdGoodsAct", "DiscountPercent", "Comments" };

        // Line fields of the base that a new document does not take.
        private static readonly string[] lineFieldsLeftOut = { "CCDNumbers", "COGSAccountCode", "DocEntry", "DocNum", "EnableReturnCost", "GeneratedAssets",
            "LineVendor", "ReturnCost", "ShipFromCode", "ShipFromDescription", "ExportProcesses", "OwnerCode", "ReturnAction", "ReturnReason" };

        /// <summary>An empty document: no lines, no expenses.</summary>
        public static JObject GetNewDocument()
        {
            return new JObject { ["DocumentLines"] = new JArray(), ["DocumentAdditionalExpenses"] = new JArray() };
        }

        /// <summary>The target's object type (a reserve invoice flagged), created-by-AvaTax mark, document type and branch.</summary>
        public static FunctionResult SetTargetHeader(DocGenTargetModel target, JObject targetDoc, DocGenBaseDocModelServiceLayer baseDoc)
        {
            return Try(() =>
            {
                targetDoc["DocObjectCode"] = target.TargetDoc.ToString();
                if (target.IsReserveInvoice) targetDoc["ReserveInvoice"] = "tYES";
                targetDoc["U_VALRABEX_ATCRE"] = "Y";
                targetDoc["DocType"] = baseDoc.DocJson["DocType"];
                if (Str(baseDoc.DocJson["BPL_IDAssignedToInvoice"]) != "") targetDoc["BPL_IDAssignedToInvoice"] = baseDoc.DocJson["BPL_IDAssignedToInvoice"];
            });
        }

        /// <summary>
        /// Posting date (DocDate) and document date (TaxDate): the base's, or the run's; due date: none (SAP's
        /// default), the run's, today, or from today, the base's or the target's date by the base's payment terms.
        /// </summary>
        public static FunctionResult SetDocumentDates(DocGenTargetModel target, JObject targetDoc, DocGenBaseDocModelServiceLayer baseDoc)
        {
            return Try(() =>
            {
                JObject b = baseDoc.DocJson;
                targetDoc["DocDate"] = target.PostingDateMode == DocDateModeType.DocumentDate ? Text(Day(b["DocDate"])) : Text(target.PostingDate.ToLocalTime());
                targetDoc["TaxDate"] = target.DocumentDateMode == DocDateModeType.DocumentDate ? Text(Day(b["TaxDate"])) : Text(target.DocumentDate.ToLocalTime());
                switch (target.DocDueDateMode)
                {
                    case DocDueDateModeType.CustomDate: targetDoc["DocDueDate"] = Text(target.DocDueDate.ToLocalTime()); break;
                    case DocDueDateModeType.CurrentDate: targetDoc["DocDueDate"] = Text(DateTime.Now); break;
                    case DocDueDateModeType.DocDateDefault: targetDoc["DocDueDate"] = Text(DueDate(DateTime.Now, b)); break;
                    case DocDueDateModeType.DocumentDate: targetDoc["DocDueDate"] = Text(DueDate(Day(b["DocDate"]), b)); break;
                    case DocDueDateModeType.PostingDate: targetDoc["DocDueDate"] = Text(DueDate(Day(targetDoc["DocDate"]), b)); break;
                }
            });
        }

        /// <summary>
        /// The partner, addresses, currency and references of the first base, and its user fields that hold a
        /// value; the base's Use-Shipped-Goods-Account flag becomes the one every other base must share.
        /// </summary>
        public static Task<FunctionResult> CopyHeader(DocGenProcessModelServiceLayer process, DocGenTargetModel target, JObject targetDoc, DocGenBaseDocModelServiceLayer baseDoc)
        {
            return Task.FromResult(Try(() =>
            {
                JObject b = baseDoc.DocJson;
                foreach (var field in headerFields.Where(f => b[f] != null)) targetDoc[field] = b[field].DeepClone();
                // Address2 (the ship-to text) is left to the ship-to address when the settings say so and the base names one.
                if (!AvataxSettings.DoNotCopyAddressIfDocHasShipTo || Str(b["ShipToCode"]) == "") targetDoc["Address2"] = b["Address2"];
                foreach (var udf in b.Properties().Where(p => p.Name.StartsWith("U_") && Str(p.Value) != "")) targetDoc[udf.Name] = udf.Value.DeepClone();
                if (b["UseShpdGoodsAct"] != null) process.UseShpdGoodsAct = b["UseShpdGoodsAct"].ToString();
            }));
        }

        /// <summary>The base's address extension (ship-to and bill-to address), without the base's DocEntry.</summary>
        public static FunctionResult CopyAddressExtension(JObject sourceDoc, JObject targetDoc)
        {
            return Try(() =>
            {
                if (!(sourceDoc["AddressExtension"] is JObject ext)) return;
                var copy = (JObject)ext.DeepClone();
                copy.Remove("DocEntry");
                targetDoc["AddressExtension"] = copy;
            });
        }

        /// <summary>
        /// Whether the other base joins the first one's document (returnObject bool): with any consolidation
        /// option, bases of one partner; with the ship-to or customer-reference option, that must match too.
        /// </summary>
        public static Task<FunctionResult> DocumentIsToConsolidate(DocGenProcessModelServiceLayer process, JObject firstDoc, JObject otherDoc)
        {
            Func<string, bool> same = field => Str(firstDoc[field]) == Str(otherDoc[field]);
            bool consolidate = firstDoc == otherDoc || (process.ConsolidateDefault || process.ConsolidateBP || process.ConsolidateShipTo || process.ConsolidateNumAtCard)
                && same("CardCode") && (!process.ConsolidateShipTo || same("ShipToCode")) && (!process.ConsolidateNumAtCard || same("NumAtCard"));
            return Task.FromResult(new FunctionResult(true, consolidate));
        }

        /// <summary>
        /// The base's open lines, each for its open quantity, numbered on in the target; a line of a document
        /// (not of a draft, which cannot be a base) refers to it by BaseType, BaseEntry and BaseLine.
        /// </summary>
        public static FunctionResult CopyLines(DocGenBaseDocModelServiceLayer baseDoc, JObject targetDoc, DocGenProcessModelServiceLayer process)
        {
            return Try(() =>
            {
                var lines = (JArray)targetDoc["DocumentLines"];
                foreach (var line in Rows(baseDoc.DocJson, "DocumentLines").Where(l => Str(l["LineStatus"]) == "bost_Open"))
                {
                    var copy = (JObject)line.DeepClone();
                    foreach (var field in lineFieldsLeftOut) copy.Remove(field);
                    decimal quantity = Dec(line["Quantity"]), open = Dec(line["RemainingOpenQuantity"]);
                    copy["Quantity"] = open;
                    if (quantity != 0 && open != quantity) copy["LineTotal"] = Math.Round(Dec(line["LineTotal"]) * open / quantity, AvataxSettings.SumDecimals);
                    copy["LineNum"] = lines.Count;
                    if (!baseDoc.IsDraft)
                    {
                        copy["BaseType"] = ObjectType(baseDoc.DocJson);
                        copy["BaseEntry"] = baseDoc.BaseDocEntry;
                        copy["BaseLine"] = line["LineNum"];
                    }
                    lines.Add(copy);
                }
            });
        }

        /// <summary>
        /// The base's open additional expenses, numbered on in the target, with their base references (not for
        /// a draft) and the expense's distribution rules where the base has none; the expenses that carry the
        /// tax (the settings' tax freights) only when the run copies them.
        /// </summary>
        public static Task<FunctionResult> CopyExpenses(DocGenBaseDocModelServiceLayer baseDoc, JObject targetDoc, DocGenProcessModelServiceLayer process, bool isHeader, bool additional)
        {
            return Task.FromResult(Try(() =>
            {
                var expenses = (JArray)targetDoc["DocumentAdditionalExpenses"];
                var taxFreights = TaxBizServiceLayer.Excluded();
                foreach (var e in Rows(baseDoc.DocJson, "DocumentAdditionalExpenses").Where(x => Str(x["Status"]) == "bost_Open"))
                {
                    if (!process.CopyAvataxFreights && taxFreights.Contains(Str(e["ExpenseCode"]))) continue;
                    var copy = (JObject)e.DeepClone();
                    copy.Remove("DocEntry");
                    if (!baseDoc.IsDraft)
                    {
                        copy["BaseDocEntry"] = baseDoc.BaseDocEntry;
                        copy["BaseDocType"] = ObjectType(baseDoc.DocJson);
                        copy["BaseDocLine"] = e["LineNum"];
                    }
                    copy["LineNum"] = expenses.Count;
                    var expense = DataServiceLayer.Freight(Str(e["ExpenseCode"]));
                    var rules = new[] { expense.OcrCode, expense.OcrCode2, expense.OcrCode3, expense.OcrCode4, expense.OcrCode5 };
                    for (int i = 0; i < 5; i++)
                    {
                        string rule = "DistributionRule" + (i == 0 ? "" : (i + 1).ToString());
                        if (Str(copy[rule]) == "" && !string.IsNullOrEmpty(rules[i])) copy[rule] = rules[i];
                    }
                    expenses.Add(copy);
                }
            }));
        }

        /// <summary>
        /// A positive amount in the base's user field U_{udfName} goes into the target's expense of that code
        /// (added to it, or a new expense with the tax code, remarked "From UDF").
        /// </summary>
        public static FunctionResult CopyUdfToFreight(DocGenBaseDocModelServiceLayer baseDoc, JObject targetDoc, string udfName, int freightCode)
        {
            return Try(() =>
            {
                decimal amount = Dec(baseDoc.DocJson["U_" + udfName]);
                if (amount <= 0) return;
                var expenses = (JArray)targetDoc["DocumentAdditionalExpenses"];
                var e = expenses.OfType<JObject>().FirstOrDefault(x => Str(x["ExpenseCode"]) == freightCode.ToString());
                if (e != null)
                {
                    e["LineTotal"] = Dec(e["LineTotal"]) + amount;
                    e["Remarks"] = string.Format("{0}. From UDF {1}", Str(e["Remarks"]), udfName);
                    return;
                }
                expenses.Add(new JObject
                {
                    ["ExpenseCode"] = freightCode, ["LineNum"] = expenses.Select(x => (int)Dec(x["LineNum"]) + 1).DefaultIfEmpty(0).Max(),
                    ["TaxCode"] = AvataxSettings.AvataxMode == Mode.FillExternalTaxFormCode ? AvataxSettings.ExternalTaxCode : AvataxSettings.AvataxTaxCode,
                    ["LineTotal"] = amount, ["Remarks"] = "From UDF " + udfName
                });
            });
        }

        /// <summary>
        /// An invoice draws the open down payments of its base orders (the orders of its lines, and of its base
        /// deliveries' lines), each for what is left of the invoice's total (lines and expenses, less the
        /// discount), until nothing is left.
        /// </summary>
        public static async Task<FunctionResult> CopyDownPayments(DocGenProcessModelServiceLayer process, DocGenTargetModel target, JObject targetDoc)
        {
            try
            {
                if (target.TargetDoc != BoObjectTypes.oInvoices) return new FunctionResult(true);
                var lines = Rows(targetDoc, "DocumentLines").ToList();
                var orders = lines.Where(l => Str(l["BaseType"]) == "17").Select(l => Str(l["BaseEntry"])).ToList();
                foreach (var delivery in lines.Where(l => Str(l["BaseType"]) == "15").Select(l => Str(l["BaseEntry"])).Distinct())
                {
                    var fr = await DataServiceLayer.Call("GET", string.Format("DeliveryNotes({0})", delivery));
                    if (!fr.succeed) return fr;
                    orders.AddRange(Rows((JObject)fr.returnObject, "DocumentLines").Where(l => Str(l["BaseType"]) == "17").Select(l => Str(l["BaseEntry"])));
                }
                if (orders.Count == 0) return new FunctionResult(true);

                var found = await DataServiceLayer.Call("GET", string.Format("DownPayments?$filter=CardCode eq '{0}' and DocumentStatus eq 'bost_Open' and Cancelled eq 'tNO'",
                    Str(targetDoc["CardCode"]).Replace("'", "''")));
                if (!found.succeed) return found;
                decimal total = lines.Sum(l => Dec(l["LineTotal"]) + Rows(l, "DocumentLineAdditionalExpenses").Sum(e => Dec(e["LineTotal"])))
                    + Rows(targetDoc, "DocumentAdditionalExpenses").Sum(e => Dec(e["LineTotal"]));
                decimal left = total - total * Dec(targetDoc["DiscountPercent"]) / 100;
                var draws = new JArray();
                foreach (var dp in Rows((JObject)found.returnObject, "value").Where(d => Rows(d, "DocumentLines").Any(l => Str(l["BaseType"]) == "17" && orders.Contains(Str(l["BaseEntry"])))))
                {
                    if (left <= 0) break;
                    decimal amount = Math.Min(left, Dec(dp["DocTotal"]));
                    draws.Add(new JObject { ["DocEntry"] = dp["DocEntry"], ["AmountToDraw"] = amount });
                    left -= amount;
                }
                if (draws.Count > 0) targetDoc["DownPaymentsToDraw"] = draws;
                return new FunctionResult(true);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return new FunctionResult(ex);
            }
        }

        /// <summary>Adds the document (a draft when the run says so); returnObject the new document's JSON text.</summary>
        public static async Task<FunctionResult> PostDocument(DocGenProcessModelServiceLayer process, JObject targetDoc, DocGenTargetModel target)
        {
            if (!target.IsDraft && !endpoints.ContainsKey(target.TargetDoc)) return new FunctionResult(false, string.Format("{0} is not a document the Service Layer adds", target.TargetDoc));
            var fr = await DataServiceLayer.Call("POST", target.IsDraft ? "Drafts" : endpoints[target.TargetDoc], targetDoc.ToString(Formatting.None));
            if (fr.succeed) fr.returnObject = fr.returnObject.ToString();
            return fr;
        }

        /// <summary>Closes a base document (its Close action).</summary>
        public static Task<FunctionResult> CloseDocument(string endpoint, int docEntry)
        {
            return DataServiceLayer.Call("POST", string.Format("{0}({1})/Close", endpoint, docEntry));
        }

        /// <summary>Removes a base draft.</summary>
        public static Task<FunctionResult> DeleteDocument(string endpoint, int docEntry)
        {
            return DataServiceLayer.Call("DELETE", string.Format("{0}({1})", endpoint, docEntry));
        }

        // The due date from a date by the base's payment terms: start of the next month, mid-month or end of
        // the month, then its extra days and months.
        private static DateTime DueDate(DateTime from, JObject baseDoc)
        {
            DateTime day = from.Date;
            switch (Str(baseDoc["StartFrom"]))
            {
                case "pdt_MonthStart": day = new DateTime(day.Year, day.Month, 1).AddMonths(1); break;
                case "pdt_HalfMonth": day = new DateTime(day.Year, day.Month, day.Month == 2 ? 14 : 15); break;
                case "pdt_MonthEnd": day = new DateTime(day.Year, day.Month, 1).AddMonths(1).AddDays(-1); break;
            }
            return day.AddDays((int)Dec(baseDoc["ExtraDays"])).AddMonths((int)Dec(baseDoc["ExtraMonth"]));
        }

        // The base's object type as a number (the Service Layer names it, e.g. oOrders).
        private static int ObjectType(JObject doc)
        {
            int number;
            string code = Str(doc["DocObjectCode"]);
            return int.TryParse(code, out number) ? number : (int)Enum.Parse(typeof(BoObjectTypes), code);
        }

        private static FunctionResult Try(Action body)
        {
            try
            {
                body();
                return new FunctionResult(true);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return new FunctionResult(ex);
            }
        }

        private static DateTime Day(JToken token)
        {
            return token.Type == JTokenType.Date ? (DateTime)token : DateTime.ParseExact(Str(token).Substring(0, 10), "yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        private static string Text(DateTime day) { return day.ToString("yyyy-MM-dd"); }

        private static IEnumerable<JObject> Rows(JToken parent, string name)
        {
            return parent == null ? Enumerable.Empty<JObject>() : (parent[name] as JArray ?? new JArray()).OfType<JObject>();
        }

        private static string Str(JToken token) { return token.JTokenToStr(); }

        private static decimal Dec(JToken token)
        {
            return Str(token) == "" ? 0 : Convert.ToDecimal(((JValue)token).Value, CultureInfo.InvariantCulture);
        }
    }
}
