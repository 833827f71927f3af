using System;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using Avalara.AvaTax.RestClient;
using Avatax.Biz.Logic;
using Newtonsoft.Json.Linq;
using Valrabex.ServiceLayer.Models;
using Xunit;
using static Avatax.Tests.ApiTests;
using SL = Valrabex.ServiceLayer.Methods;

namespace Avatax.Tests
{
    /// <summary>
    /// Tax of one document and tax-calculation runs in Service Layer mode, the checks of DiServerTaxTests:
    /// the same company and rates, the tax in the "Sales Tax" expense (4); and an invoice reconciled and
    /// adjusted through a reconcile job. The jobs write into the documents, so each test has a SAP stand-in
    /// of its own.
    /// </summary>
    [Collection("Api")]
    public class ServiceLayerTaxTests : IDisposable
    {
        private readonly string jwt = Login();
        private readonly OwnSap sap = new OwnSap();
        private readonly ServiceLayerSettingsModel sl;

        public ServiceLayerTaxTests()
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

        // Saves a tax-calculation run of the named open documents and drafts, as found by documentsFind; returns its documents.
        private JToken SaveRun(string id, params string[] names)
        {
            var found = Ok(Call("documents", "documentsFind", new { filters = new { FindSalesOrders = true, FindDraft = true, FindDraftType = "13", DocNumFrom = 0, BpCode = "", BpName = "", BpGroup = "" } }, jwt));
            var docs = new JArray(found.Where(d => names.Contains(Name(d))));
            Ok(Call("docGenRun", "saveWithDocuments", new { item = new { Id = id, ProcessMode = "TaxCalculation", Status = "Pending", Params = new { Draft = false } }, documents = docs }, jwt));
            return Ok(Call("docGenRun", "getOneWithDocuments", new { id }, jwt))["Documents"];
        }

        // A document as the Service Layer gives it.
        private JObject SapDocument(string path)
        {
            var session = (SessionData)SL.GetConnection(sl, null, new LoginReq { CompanyDB = sl.CompanyDB, UserName = sl.UserName, Password = sl.Password }).Result.returnObject;
            return JObject.Parse(SL.Get(sl, session, path).Result.returnObject.ToString());
        }

        [Fact]
        public void CalculateDocumentTaxFollowsTheShipToRatesOrTheExemption()
        {
            var docs = SaveRun("sl-onedoc", "Sales Order 3", "Sales Order 5");
            Func<string, JObject> tax = name => JObject.Parse((string)Ok(Call("avatax", "calculateDocumentTax", new { id = (string)docs.Single(d => Name(d) == name)["Id"] }, jwt))["Response"]);
            var austin = tax("Sales Order 3");
            Assert.Equal(new[] { 99m, 24.75m, 2.06m }, austin["lines"].Select(l => (decimal)l["tax"]));
            Assert.Equal(125.81m, (decimal)austin["totalTax"]);
            // Cascade School District is not VAT liable in SAP and has no exemption number.
            var school = tax("Sales Order 5");
            Assert.Equal(0m, (decimal)school["totalTax"]);
            Assert.Equal(372m, (decimal)school["totalExempt"]);
            Assert.Equal("Exempt", (string)school["exemptNo"]);
            // Only the run writes the tax into the document.
            Assert.Equal(JTokenType.Null, SapDocument("Orders(3)")["U_VALRABEX_TAXSATAX"].Type);
        }

        [Fact]
        public void TaxCalculationRunWritesTheTaxIntoEachDocument()
        {
            // The draft A/R invoice 1 (New York) has DocEntry 1 as invoice 1 (Seattle) has.
            SaveRun("sl-taxrun", "Sales Order 3", "Draft A/R Invoice 1");
            Func<JToken> run = () => Ok(Call("docGenRun", "getOneWithDocuments", new { id = "sl-taxrun" }, jwt));
            Ok(Call("docGenRun", "schedule", new { item = new { Id = "sl-taxrun", ScheduleDate = DateTime.Now } }, jwt));
            Assert.True(new Processor(null).Process().succeed);
            StandIns.PerformJob((string)run()["Run"]["JobId"]);
            var done = run();
            Assert.True("Completed" == (string)done["Run"]["Status"], done["Run"].ToString());
            Assert.Equal(new[] { 2, 2, 0 }, new[] { (int)done["Run"]["DocTotalCount"], (int)done["Run"]["DocSucceedCount"], (int)done["Run"]["DocErrorCount"] });
            Assert.Equal(new[] { "Draft A/R Invoice 1 Succeed Succeed: Tax total is 21.30", "Sales Order 3 Succeed Succeed: Tax total is 125.81" },
                done["Documents"].Select(d => Name(d) + " " + d["Status"] + " " + d["TaxResult"]).OrderBy(x => x));

            Func<JObject, string[]> expenses = doc => doc["DocumentAdditionalExpenses"].Select(e => e["ExpenseCode"] + " " + e["LineTotal"]).ToArray();
            var order = SapDocument("Orders(3)");
            Assert.Equal(125.81m, (decimal)order["U_VALRABEX_TAXSATAX"]);
            Assert.Equal(new[] { "1 25", "4 125.81" }, expenses(order));
            Assert.Equal(new[] { 99m, 24.75m }, order["DocumentLines"].Select(l => (decimal)l["U_VALRABEX_TAXTAXT"]));
            var draft = SapDocument("Drafts(1)");
            Assert.Equal(21.3m, (decimal)draft["U_VALRABEX_TAXSATAX"]);
            Assert.Equal(new[] { "4 21.3" }, expenses(draft));
            Assert.Equal(JTokenType.Null, SapDocument("Invoices(1)")["U_VALRABEX_TAXSATAX"].Type);

            // A run that cannot log in to the Service Layer ends in error with the Service Layer's message.
            Ok(Call("settings", "save", new { data = new { Id = "1", SapInterface = "ServiceLayer", ServiceLayer = new { sl.URI, sl.CompanyDB, sl.UserName, Password = "wrong" } } }, jwt));
            Ok(Call("docGenRun", "schedule", new { item = new { Id = "sl-taxrun", ScheduleDate = DateTime.Now } }, jwt));
            Assert.True(new Processor(null).Process().succeed);
            StandIns.PerformJob((string)run()["Run"]["JobId"]);
            Assert.Equal("Error: Login failed: wrong company user name or password", run()["Run"]["Status"] + ": " + run()["Run"]["Error"]);
        }

        [Fact]
        public void ReconcileAndAdjustCommitTheTaxAndWriteItIntoTheInvoice()
        {
            var invoice = Ok(Call("documents", "documentsForReconcileFind", new { filters = new { FindARInvoices = true, DocNumFrom = 1, DocNumTo = 1, BpCode = "", BpName = "", BpGroup = "" } }, jwt));
            Ok(Call("reconcileJob", "saveWithDocuments", new { item = new { Id = "sl-reconcile" }, documents = invoice }, jwt));
            var client = new AvaTaxClient("tests", "1", "tests", AvaTaxEnvironment.Sandbox).WithSecurity(1100, "KEY1");
            foreach (var mode in new[] { "Reconcile", "Adjust" })
            {
                Ok(Call("reconcileJob", "reconcile", new { jobId = "sl-reconcile", mode, documentIds = new JArray(invoice.Select(d => d["Id"])).ToString() }, jwt));
                StandIns.PerformJob((string)Ok(Call("reconcileJob", "getOne", new { id = "sl-reconcile" }, jwt))["HangFireJobId"]);
                var doc = Ok(Call("reconcileJob", "getOneWithDocuments", new { id = "sl-reconcile" }, jwt))["Documents"].Single();
                Assert.Equal("Reconciled SalesInvoice Committed 24.84 Y", doc["Status"] + " " + doc["AvataxDocType"] + " " + doc["AvataxDocStatus"] + " " + doc["AvataxTotalTax"] + " " + doc["TaxMatch"]);
                // Seattle: 240 at 10.35 %, written into SAP and held by the tax service, adjusted the second time.
                Assert.Equal(24.84m, (decimal)SapDocument("Invoices(1)")["U_VALRABEX_TAXSATAX"]);
                var held = client.GetTransactionByCode("DEMO", "1", DocumentType.SalesInvoice);
                Assert.Equal("24.84 " + (mode == "Adjust" ? "Other" : "NotAdjusted"), held.totalTax + " " + held.adjustmentReason);
            }
        }
    }
}
