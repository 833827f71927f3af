using System;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Avalara.AvaTax.RestClient;
using Avatax.Biz.Logic;
using Newtonsoft.Json.Linq;
using SAPbobsCOM;
using Valrabex.AvataxLogic;
using Valrabex.AvataxLogic.Models;
using Valrabex.ServiceLayer.Models;
using Xunit;
using static Avatax.Tests.ApiTests;
using SL = Valrabex.ServiceLayer.Methods;

namespace Avatax.Tests
{
    /// <summary>
    /// Document-generation runs in Service Layer mode, the runs of DocGenRunTests: the same company, rates and
    /// "Sales Tax" expense (4). The runs add documents and close or delete their bases, so the test has a SAP
    /// stand-in of its own.
    /// </summary>
    [Collection("Api")]
    public class ServiceLayerDocGenTests : IDisposable
    {
        private readonly string jwt = Login();
        private readonly OwnSap sap = new OwnSap();
        private readonly ServiceLayerSettingsModel sl;

        public ServiceLayerDocGenTests()
        {
            sl = sap.ServiceLayer;
            Ok(Call("settings", "save", new { data = new { Id = "1", SapInterface = "ServiceLayer", ServiceLayer = sl } }, jwt));
            SaveTaxSettings(jwt);
        }

        public void Dispose()
        {
            Ok(Call("settings", "save", new { data = new { Id = "1", SapInterface = "ServiceLayer" } }, jwt));
            sap.Dispose();
        }


        private static string Name(JToken doc) { return ((bool)doc["BaseIsDraft"] ? "Draft " : "") + doc["BaseDocTypeDesc"] + " " + doc["BaseDocNum"]; }

        // Saves a run of the named open documents and draft orders as documentsFind gives them, schedules it, lets
        // "Document processing" enqueue it and performs the job; returns the run's documents.
        private JToken Run(string id, object runParams, params string[] names)
        {
            var found = Ok(Call("documents", "documentsFind", new { filters = new { FindSalesOrders = true, FindDeliveries = true, FindDraft = true, FindDraftType = "17",
                DocNumFrom = 0, BpCode = "", BpName = "", BpGroup = "" } }, jwt));
            Ok(Call("docGenRun", "saveWithDocuments", new { item = new { Id = id, Status = "Pending", Params = runParams }, documents = new JArray(found.Where(d => names.Contains(Name(d)))) }, jwt));
            Ok(Call("docGenRun", "schedule", new { item = new { Id = id, ScheduleDate = DateTime.Now } }, jwt));
            Assert.True(new Processor(null).Process().succeed);
            StandIns.PerformJob((string)Ok(Call("docGenRun", "getOne", new { id }, jwt))["JobId"]);
            var run = Ok(Call("docGenRun", "getOneWithDocuments", new { id }, jwt));
            Assert.True("Completed" == (string)run["Run"]["Status"], run["Run"].ToString());
            return run["Documents"];
        }

        // Documents as the Service Layer gives them, each as the given fields, its lines' and its expenses'.
        private string[] Sap(string query, string fields, string lineFields = null, string expenseFields = null)
        {
            Func<JToken, string, string> row = (x, f) => string.Join(" ", f.Split(' ').Select(n => (string)x[n]));
            var session = (SessionData)SL.GetConnection(sl, null, new LoginReq { CompanyDB = sl.CompanyDB, UserName = sl.UserName, Password = sl.Password }).Result.returnObject;
            return JObject.Parse(SL.Get(sl, session, query).Result.returnObject.ToString())["value"].Select(d => row(d, fields)
                + (lineFields == null ? "" : " | " + string.Join(", ", d["DocumentLines"].Select(l => row(l, lineFields))))
                + (expenseFields == null ? "" : " | " + string.Join(", ", d["DocumentAdditionalExpenses"].Select(e => row(e, expenseFields))))).ToArray();
        }

        [Fact]
        public async Task RunTurnsOrdersAndADraftIntoDeliveriesAndThenIntoInvoices()
        {
            // Pine Coffee's orders 1 and 6 and its draft order 2 make one delivery (Seattle, 10.35 %), Lone Star's order 3
            // another (Austin, 8.25 %). The orders are closed by their copied lines, the draft is deleted.
            var docs = Run("sl-deliver", new { TargetDocType = "Delivery", ConsolidateDefault = true }, "Sales Order 1", "Sales Order 6", "Sales Order 3", "Draft Sales Order 2");
            Assert.Equal(new[] { "Draft Sales Order 2 Succeed 3 83.64", "Sales Order 1 Succeed 3 83.64", "Sales Order 3 Succeed 4 125.81", "Sales Order 6 Succeed 3 83.64" },
                docs.Select(d => Name(d) + " " + d["Status"] + " " + d["TargetDocNum"] + " " + d["TaxTotal"]).OrderBy(d => d));
            Assert.Equal(new[] {
                "3 C10000 891.64 83.64 By AvaTax DGW. Monthly beans | A1000 20 1 17 0 49.68, A3000 10    15.53, A3000 10 6 17 0 15.53 | 1 18, 1 10, 4 83.64",
                "4 C40000 1650.81 125.81 By AvaTax DGW. Machine and install | A2000 1 3 17 0 99, S1000 1 3 17 1 24.75 | 1 25, 4 125.81" },
                Sap("DeliveryNotes?$filter=DocEntry gt 2", "DocNum CardCode DocTotal U_VALRABEX_TAXSATAX Comments",
                    "ItemCode Quantity BaseEntry BaseType BaseLine U_VALRABEX_TAXTAXT", "ExpenseCode LineTotal"));
            Assert.Equal(new[] { "1 bost_Close", "2 bost_Open", "3 bost_Close", "4 bost_Close", "5 bost_Open", "6 bost_Close" }, Sap("Orders", "DocEntry DocumentStatus"));
            Assert.Equal(new[] { "1" }, Sap("Drafts", "DocEntry"));

            // The deliveries into invoices, their bases closed by the run too; the tax committed under the invoice's number.
            docs = Run("sl-invoice", new { TargetDocType = "ARInvoice", ConsolidateDefault = true, ForceCloseBaseDocs = true }, "Delivery 3", "Delivery 4");
            Assert.Equal(new[] { "Delivery 3 Succeed 5 83.64", "Delivery 4 Succeed 6 125.81" }, docs.Select(d => Name(d) + " " + d["Status"] + " " + d["TargetDocNum"] + " " + d["TaxTotal"]).OrderBy(d => d));
            Assert.Equal(new[] { "5 C10000 891.64 83.64 | 3 15 0, 3 15 1, 3 15 2 | 1 18, 1 10, 4 83.64", "6 C40000 1650.81 125.81 | 4 15 0, 4 15 1 | 1 25, 4 125.81" },
                Sap("Invoices?$filter=DocEntry gt 4", "DocNum CardCode DocTotal U_VALRABEX_TAXSATAX", "BaseEntry BaseType BaseLine", "ExpenseCode LineTotal"));
            Assert.Equal(new[] { "3 bost_Close", "4 bost_Close" }, Sap("DeliveryNotes?$filter=DocEntry gt 2", "DocEntry DocumentStatus"));
            var client = new AvaTaxClient("tests", "1", "tests", AvaTaxEnvironment.Sandbox).WithSecurity(1100, "KEY1");
            var held = client.GetTransactionByCode("DEMO", "6", DocumentType.SalesInvoice);
            Assert.Equal("Committed 125.81", held.status + " " + held.totalTax);

            // An invoice of delivery 4 draws the down payment of its base order 3 (541.25), up to the invoice's total.
            var invoice = new JObject { ["CardCode"] = "C40000", ["DocumentLines"] = new JArray(new JObject { ["LineTotal"] = 300, ["BaseType"] = 15, ["BaseEntry"] = 4 }) };
            Assert.True((await DocGenWizardServiceLayer.CopyDownPayments(null, new DocGenTargetModel { TargetDoc = BoObjectTypes.oInvoices }, invoice)).succeed);
            Assert.Equal("1 300", invoice["DownPaymentsToDraw"].Single()["DocEntry"] + " " + invoice["DownPaymentsToDraw"].Single()["AmountToDraw"]);
        }
    }
}
