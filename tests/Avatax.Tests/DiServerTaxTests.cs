using System;
using System.Linq;
using System.Xml;
using Avatax.Biz.DIServer;
using Avatax.Biz.Logic;
using Hangfire;
using Newtonsoft.Json.Linq;
using Xunit;
using static Avatax.Tests.ApiTests;

namespace Avatax.Tests
{
    /// <summary>
    /// Tax of one document and tax-calculation runs in DI Server mode, against the SAP stand-in's company
    /// (stubs/sap/data.json) and the tax client stand-in's rates; the tax goes into the "Sales Tax" expense (4).
    /// </summary>
    [Collection("Api")]
    public class DiServerTaxTests : IDisposable
    {
        private readonly DiServerTests di = new DiServerTests();
        private readonly string jwt;

        public DiServerTaxTests()
        {
            jwt = di.jwt;
            Ok(Call("settings", "diServerCheckSapDbObjects", new { }, jwt));
            SaveTaxSettings(jwt);
        }

        public void Dispose() { di.Dispose(); }


        private static string Name(JToken doc) { return (string)doc["BaseDocTypeDesc"] + " " + (string)doc["BaseDocNum"]; }

        // Saves a tax-calculation run of the named open documents, as found by documentsFind; returns its documents.
        private JToken SaveRun(string id, params string[] names)
        {
            var found = Ok(Call("documents", "documentsFind", new { filters = new { FindQuotations = true, FindSalesOrders = true, FindReturns = true, DocNumFrom = 0, BpCode = "", BpName = "", BpGroup = "" } }, jwt));
            var docs = new JArray(found.Where(d => names.Contains(Name(d))));
            Ok(Call("docGenRun", "saveWithDocuments", new { item = new { Id = id, ProcessMode = "TaxCalculation", Status = "Pending", Params = new { Draft = false } }, documents = docs }, jwt));
            return Ok(Call("docGenRun", "getOneWithDocuments", new { id }, jwt))["Documents"];
        }

        [Fact]
        public void CalculateDocumentTaxFollowsTheShipToRatesOrTheExemption()
        {
            var docs = SaveRun("onedoc", "Sales Order 3", "Sales Order 5");
            Func<string, JObject> tax = name => JObject.Parse((string)Ok(Call("avatax", "calculateDocumentTax", new { id = (string)docs.Single(d => Name(d) == name)["Id"] }, jwt))["Response"]);
            var austin = tax("Sales Order 3");
            Assert.Equal(new[] { 99m, 24.75m, 2.06m }, austin["lines"].Select(l => (decimal)l["tax"]));
            Assert.Equal(125.81m, (decimal)austin["totalTax"]);
            // Cascade School District is not VAT liable in SAP and has no exemption number.
            var school = tax("Sales Order 5");
            Assert.Equal(0m, (decimal)school["totalTax"]);
            Assert.Equal(372m, (decimal)school["totalExempt"]);
            Assert.Equal("Exempt", (string)school["exemptNo"]);
            // No main freight code: the ShipEasy freight alone is left out of the request, and the tax is the same.
            Ok(Call("avataxSettings", "save", new { data = new { Id = "1", SecurityType = "ByAccountLicense", AccountId = "1100", LicenseKey = "KEY1", CompanyCode = "DEMO",
                AvataxTaxCode = "AVATAX", AvataxExemptTaxCode = "EXEMPT", ExemptionMode = "SAP", Freight = "", ShipEasyAddExpense = true, ShipEasyFreight = "4" } }, jwt));
            Assert.Equal(125.81m, (decimal)tax("Sales Order 3")["totalTax"]);
        }

        // Request and answer of order 3's tax (Lone Star, Austin: lines from warehouse 02, freight 25; the default
        // warehouse 01 is in Seattle) in a company of the test's own, after the given changes to it.
        private JObject[] OrderThreeTax(string id, params string[] changes)
        {
            using (new OwnSap())
            {
                var session = (Session)Auth.Login().returnObject;
                foreach (var sql in changes) Assert.True(Methods.Query(session, sql).succeed, sql);
                Auth.Logout(session);
                var tax = Ok(Call("avatax", "calculateDocumentTax", new { id = (string)SaveRun(id, "Sales Order 3").Single()["Id"] }, jwt));
                return new[] { JObject.Parse((string)tax["Request"]), JObject.Parse((string)tax["Response"]) };
            }
        }

        private static string At(JToken address) { return (string)address["region"] + "/" + (string)address["locationCode"]; }

        [Fact]
        public void DocumentExpensesGoByTheirTaxCodeFromTheirOriginWarehouse()
        {
            // Freight from warehouse 02; Insurance with the exempt code; Handling with SAP's own tax code.
            var tax = OrderThreeTax("expenses", "UPDATE RDR3 SET U_VALRABEX_ORIADDR = '02' WHERE DocEntry = 3",
                "INSERT INTO RDR3 (DocEntry, LineNum, ExpnsCode, LineTotal, TaxCode, Status) VALUES (3, 1, 2, 10, 'EXEMPT', 'O'), (3, 2, 3, 5, 'SEATTLE', 'O')");
            Assert.Equal(new[] { "Body0  TX", "Body1  TX", "AdEx0  TX", "AdEx1 Exempt TaxCode WA" },
                tax[0]["lines"].Select(l => l["ref2"] + " " + l["exemptionCode"] + " " + l["addresses"]["shipFrom"]["region"]));
            Assert.Equal(125.81m, (decimal)tax[1]["totalTax"]);
        }

        [Fact]
        public void LocationCodesOfALineOrOfTheFreightStayOnIt()
        {
            var settings = Ok(Call("avataxSettings", "get", new { }, jwt))["Settings"];
            settings["DoNotSendShipToIfLocationProvided"] = true;
            Ok(Call("avataxSettings", "save", new { data = settings }, jwt));
            // The freight takes the reporting location HQ as its ship-to; the first line has its own locations.
            var tax = OrderThreeTax("locations", "UPDATE ORDR SET U_VALRABEX_LOCATION = 'HQ' WHERE DocEntry = 3",
                "UPDATE RDR1 SET U_VALRABEX_STLOCATION = 'DOCK', U_VALRABEX_SFLOCATION = 'BAY' WHERE DocEntry = 3 AND LineNum = 0");
            SaveTaxSettings(jwt);
            Assert.Equal(new[] { "/DOCK TX/BAY", "TX/ TX/", "/HQ WA/" }, tax[0]["lines"].Select(l => At(l["addresses"]["shipTo"]) + " " + At(l["addresses"]["shipFrom"])));
            Assert.Equal("TX/ WA/", At(tax[0]["addresses"]["shipTo"]) + " " + At(tax[0]["addresses"]["shipFrom"]));
            Assert.Equal(125.81m, (decimal)tax[1]["totalTax"]);
        }

        [Fact]
        public void ServiceDocumentWithoutADefaultWarehouseIsTaxedAtItsShipTo()
        {
            var tax = OrderThreeTax("service", "UPDATE OADM SET DfltWhs = ''", "UPDATE ORDR SET DocType = 'S' WHERE DocEntry = 3");
            Assert.Equal(new[] { 99m, 24.75m, 2.06m }, tax[1]["lines"].Select(l => (decimal)l["tax"]));
        }

        [Fact]
        public void TaxCalculationRunWritesTheTaxIntoEachDocument()
        {
            // Quotation 3 carries SAP's own tax code only; Return 1 has DocEntry 1 as order 1 has.
            SaveRun("taxrun", "Sales Order 3", "Sales Order 5", "Quotation 3", "Return 1");
            var item = new { Id = "taxrun", ScheduleDate = DateTime.Now };
            Func<JToken> run = () => Ok(Call("docGenRun", "getOneWithDocuments", new { id = "taxrun" }, jwt));
            // The recurring "Document processing" job enqueues the run; stopped before a worker takes it, the job is gone.
            Ok(Call("docGenRun", "schedule", new { item }, jwt));
            Assert.True(new Processor(null).Process().succeed);
            string jobId = (string)run()["Run"]["JobId"];
            Ok(Call("docGenRun", "stop", new { id = "taxrun" }, jwt));
            Assert.Equal("Pending", (string)run()["Run"]["Status"]);
            using (var connection = JobStorage.Current.GetConnection()) Assert.Equal("Deleted", connection.GetJobData(jobId).State);

            Ok(Call("docGenRun", "schedule", new { item }, jwt));
            Assert.True(new Processor(null).Process().succeed);
            StandIns.PerformJob((string)run()["Run"]["JobId"]);
            var done = run();
            Assert.True("Completed" == (string)done["Run"]["Status"], done["Run"].ToString());
            Assert.Equal(new[] { 4, 3, 1 }, new[] { (int)done["Run"]["DocTotalCount"], (int)done["Run"]["DocSucceedCount"], (int)done["Run"]["DocErrorCount"] });
            Assert.Equal(new[] {
                    "Quotation 3 Error Tax Code or Group AVATAX not found on any line or additional expense line in this document. Calculation will not take place",
                    "Return 1 Succeed Succeed: Tax total is 4.26", "Sales Order 3 Succeed Succeed: Tax total is 125.81", "Sales Order 5 Succeed Succeed: Tax total is 0" },
                done["Documents"].Select(d => Name(d) + " " + d["Status"] + " " + (d["TaxResult"].Type == JTokenType.Null ? d["Result"] : d["TaxResult"])).OrderBy(x => x));

            var order = SapDocument(Methods.DiService.OrdersService, 3);
            Assert.Equal("125.81", Value(order, "U_VALRABEX_TAXSATAX"));
            Assert.Equal(new[] { "1 25", "4 125.81" }, order.SelectNodes("//DocumentAdditionalExpense").Cast<XmlNode>().Select(e => Value(e, "ExpenseCode") + " " + Value(e, "LineTotal")));
            Assert.Equal(new[] { "99", "24.75" }, order.SelectNodes("//DocumentLine").Cast<XmlNode>().Select(l => Value(l, "U_VALRABEX_TAXTAXT")));
            Assert.Equal("0", Value(SapDocument(Methods.DiService.OrdersService, 5), "U_VALRABEX_TAXSATAX"));
        }

        private static string Value(XmlNode node, string name) { return node.SelectSingleNode(name).InnerText; }

        // A document as the DI Server gives it, through the program's own calls.
        private static XmlNode SapDocument(Methods.DiService service, int docEntry)
        {
            var session = (Session)Auth.Login().returnObject;
            var xml = (XmlDocument)Methods.ServiceGetByDocEntry(session, service, docEntry.ToString()).returnObject;
            Auth.Logout(session);
            return DIServerCommon.RemoveXmlns(xml.SelectSingleNode("//*[local-name()='Document']").OuterXml).DocumentElement;
        }
    }
}
