/*
 * Exercises document-generation runs and their schedules in DI Server mode, from saving a run to
 * the rows it writes into the company. SaveRun picks documents by display name from documentsFind
 * and stores a run with them. ScheduleAndPickUp schedules the run and lets one Processor pass
 * enqueue a Hangfire job, and StandIns.PerformJob then executes that job. Results are read back
 * through the run API, through Rows on the company's tables, or straight from the Mongo
 * collections. Each test has its own OwnSap created before the constructor runs and disposed last,
 * so runs that add documents and close their bases do not affect other tests. Schedule tests use
 * AutoDocGenRun.Process to turn due schedules into runs.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Xml;
using Avalara.AvaTax.RestClient;
using Avatax.Biz;
using Avatax.Biz.DIServer;
using Avatax.Biz.Logic;
using Hangfire;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using Xunit;
using static Avatax.Tests.ApiTests;

namespace Avatax.Tests
{
    /// <summary>
    /// Document-generation runs in DI Server mode. The runs add documents and close their bases, so each test
    /// has a SAP stand-in of its own (stubs/sap/data.json); the tax goes into the "Sales Tax" expense (4).
    /// </summary>
    [Collection("Api")]
    public class DocGenRunTests : IDisposable
    {
        private readonly string jwt;
        /// <summary>
        /// A field initializer, so it runs before the constructor's DiServerTests and its login.
        /// Dispose disposes it only after the interface has been set back.
        /// </summary>
        private readonly OwnSap sap = new OwnSap();
        private readonly DiServerTests di;

        public DocGenRunTests()
        {
            di = new DiServerTests();
            jwt = di.jwt;
            // Creates the user fields the runs write into, such as U_VALRABEX_TAXSATAX, before
            // SaveTaxSettings stores the tax settings that name the "Sales Tax" expense.
            Ok(Call("settings", "diServerCheckSapDbObjects", new { }, jwt));
            SaveTaxSettings(jwt);
        }

        public void Dispose()
        {
            // Sets the interface back first, while this test's company is still in place, and only
            // then disposes it.
            di.Dispose();
            sap.Dispose();
        }


        /// <summary>
        /// Adds "Draft " in front for drafts, so "Draft Sales Order 2" and "Sales Order 2" can be
        /// told apart when picking documents.
        /// </summary>
        private static string Name(JToken doc) { return ((bool)doc["BaseIsDraft"] ? "Draft " : "") + (string)doc["BaseDocTypeDesc"] + " " + (string)doc["BaseDocNum"]; }

        // Saves a run of the named open documents and draft orders, as documentsFind gives them.
        private void SaveRun(string id, object runParams, params string[] names)
        {
            // Searches quotations, orders, deliveries and type-17 drafts. Returns are not
            // searched.
            var found = Ok(Call("documents", "documentsFind", new { filters = new { FindQuotations = true, FindSalesOrders = true, FindDeliveries = true, FindDraft = true, FindDraftType = "17",
                DocNumFrom = 0, BpCode = "", BpName = "", BpGroup = "" } }, jwt));
            // Only documents whose name is among names go into the run. A name that matches
            // nothing is skipped without an error.
            Ok(Call("docGenRun", "saveWithDocuments", new { item = new { Id = id, Status = "Pending", Params = runParams }, documents = new JArray(found.Where(d => names.Contains(Name(d)))) }, jwt));
        }

        private JToken Run(string id) { return Ok(Call("docGenRun", "getOne", new { id }, jwt)); }

        private string Stats(string id)
        {
            // Gives "Status:Count" pairs sorted ordinally and joined by spaces. For example, one
            // failure and one success read "Error:1 Succeed:1".
            return string.Join(" ", Ok(Call("docGenRun", "getOneWithDocumentsStats", new { id }, jwt))["Stats"].Select(s => s["Status"] + ":" + s["Count"]).OrderBy(s => s, StringComparer.Ordinal));
        }

        // Schedules the run and lets the recurring "Document processing" job enqueue it; gives its Hangfire id.
        private string ScheduleAndPickUp(string id)
        {
            // ScheduleDate is now, so the run is due on the next Processor pass.
            Ok(Call("docGenRun", "schedule", new { item = new { Id = id, ScheduleDate = DateTime.Now } }, jwt));
            // One pass enqueues the Hangfire job and stores its id on the run. The job is not
            // executed until PerformJob is called.
            Assert.True(new Processor(null).Process().succeed);
            return (string)Run(id)["JobId"];
        }

        // Rows of a query on the company, each as its values separated by spaces.
        private static string[] Rows(string sql)
        {
            var session = (Session)Auth.Login().returnObject;
            // Matches rows by local name whatever their namespace. Statements that return no rows,
            // such as CREATE, INSERT or UPDATE, give an empty array.
            var rows = ((XmlDocument)Methods.Query(session, sql).returnObject).SelectNodes("//*[local-name()='row']");
            Auth.Logout(session);
            return rows.Cast<XmlNode>().Select(r => string.Join(" ", r.ChildNodes.Cast<XmlNode>().Select(c => c.InnerText))).ToArray();
        }

        [Fact]
        public void RunTurnsOrdersIntoDeliveriesAndThenIntoInvoices()
        {
            // Orders 1 and 6 are Pine Coffee's (Seattle, 10.35 %), order 3 Lone Star's (Austin, 8.25 %).
            SaveRun("deliver", new { TargetDocType = "Delivery", ConsolidateDefault = true }, "Sales Order 1", "Sales Order 6", "Sales Order 3");
            // Orders 1 and 6 share customer C10000 and ConsolidateDefault is set, so three orders
            // become the two deliveries 3 and 4.
            StandIns.PerformJob(ScheduleAndPickUp("deliver"));
            Assert.Equal("Completed Succeed:3", Run("deliver")["Status"] + " " + Stats("deliver"));
            Assert.Equal(new[] { "3 C10000 726.11 68.11", "4 C40000 1650.81 125.81" }, Rows("SELECT DocNum, CardCode, DocTotal, U_VALRABEX_TAXSATAX FROM ODLN WHERE DocEntry > 2"));
            // Each line keeps its base order (type 17) and line, and gets its own tax. Freight tax
            // has no line of its own, so delivery 3's lines hold 49.68 + 15.53 = 65.21 of its
            // 68.11.
            Assert.Equal(new[] { "3 0 A1000 1 17 0 49.68", "3 1 A3000 6 17 0 15.53", "4 0 A2000 3 17 0 99", "4 1 S1000 3 17 1 24.75" },
                Rows("SELECT DocEntry, LineNum, ItemCode, BaseEntry, BaseType, BaseLine, U_VALRABEX_TAXTAXT FROM DLN1 WHERE DocEntry > 2"));
            // Delivery 3 keeps two code-1 freights, 18 and 10. The remaining 2.90 of tax is 28 ×
            // 10.35 % = 2.898, rounded. Each delivery's tax goes into expense 4.
            Assert.Equal(new[] { "3 0 1 18", "3 1 1 10", "3 2 4 68.11", "4 0 1 25", "4 1 4 125.81" }, Rows("SELECT DocEntry, LineNum, ExpnsCode, LineTotal FROM DLN3"));
            // Only the delivered orders 1, 3 and 6 are closed. Orders 2 and 5 stay open.
            Assert.Equal(new[] { "1 C", "2 O", "3 C", "4 C", "5 O", "6 C" }, Rows("SELECT DocEntry, DocStatus FROM ORDR"));

            SaveRun("invoice", new { TargetDocType = "ARInvoice", ConsolidateDefault = true }, "Delivery 3", "Delivery 4");
            StandIns.PerformJob(ScheduleAndPickUp("invoice"));
            var docs = Ok(Call("docGenRun", "getOneWithDocuments", new { id = "invoice" }, jwt))["Documents"];
            // TargetDocNum tells which invoice each delivery became, and TaxTotal carries the tax
            // over unchanged.
            Assert.Equal(new[] { "Delivery 3 Succeed 5 68.11", "Delivery 4 Succeed 6 125.81" }, docs.Select(d => Name(d) + " " + d["Status"] + " " + d["TargetDocNum"] + " " + d["TaxTotal"]).OrderBy(d => d));
            Assert.Equal(new[] { "5 C10000 726.11 68.11", "6 C40000 1650.81 125.81" }, Rows("SELECT DocNum, CardCode, DocTotal, U_VALRABEX_TAXSATAX FROM OINV WHERE DocEntry > 4"));
            // Each invoice has two lines, both based on its delivery (type 15).
            Assert.Equal(new[] { "5 3 15", "5 3 15", "6 4 15", "6 4 15" }, Rows("SELECT DocEntry, BaseEntry, BaseType FROM INV1 WHERE DocEntry > 4"));
            Assert.Equal(new[] { "3 C", "4 C" }, Rows("SELECT DocEntry, DocStatus FROM ODLN WHERE DocEntry > 2"));
            // The tax is committed after posting, under the invoice's number, where the reconcile audit looks for it.
            var client = new AvaTaxClient("tests", "1", "tests", AvaTaxEnvironment.Sandbox).WithSecurity(1100, "KEY1");
            // The invoice's DocNum "6" is passed as the document code to the audit lookup.
            var audit = (AuditTransactionModel)Valrabex.AvataxLogic.TaxBiz.AuditDocument("DEMO", "6", DocumentType.SalesInvoice, client).returnObject;
            Assert.Equal("Committed 125.81", audit.original.response.status + " " + audit.original.response.totalTax);
        }

        [Fact]
        public void StoppedRunIsPendingAndARunShowsTheDocumentItCannotMake()
        {
            // Quotation 3 carries SAP's own tax code only.
            SaveRun("quotes", new { TargetDocType = "SalesOrder" }, "Quotation 1", "Quotation 3");
            // The job is enqueued but not performed, so stop can still take it back.
            string jobId = ScheduleAndPickUp("quotes");
            Ok(Call("docGenRun", "stop", new { id = "quotes" }, jwt));
            // The stopped run is Pending again, and its JobId reads empty, so the concatenation
            // ends in a space.
            Assert.Equal("Pending ", Run("quotes")["Status"] + " " + Run("quotes")["JobId"]);
            using (var connection = JobStorage.Current.GetConnection()) Assert.Equal("Deleted", connection.GetJobData(jobId).State);

            // The rescheduled run gets a new job, and this time it is performed.
            StandIns.PerformJob(ScheduleAndPickUp("quotes"));
            Assert.Equal("Completed Error:1 Succeed:1", Run("quotes")["Status"] + " " + Stats("quotes"));
            var error = Ok(Call("docGenRun", "documentsGet", new { runId = "quotes", status = "Error" }, jwt)).Single();
            Assert.Equal("Quotation 3 Tax Code or Group AVATAX not found on any line or additional expense line in this document. Calculation will not take place", Name(error) + " " + error["Result"]);
            Assert.Equal(new[] { "7 C10000 1 23 0" }, Rows("SELECT T0.DocNum, T0.CardCode, T1.BaseEntry, T1.BaseType, T1.BaseLine FROM ORDR T0 INNER JOIN RDR1 T1 ON T1.DocEntry = T0.DocEntry WHERE T0.DocEntry > 6"));
            // The failed quotation 3 stays open. Quotation 2 was not in the run.
            Assert.Equal(new[] { "1 C", "2 O", "3 O" }, Rows("SELECT DocEntry, DocStatus FROM OQUT"));
        }

        [Fact]
        public void DocumentWhoseStepFailsIsNotPostedWithTheNextOne()
        {
            // The route is a text, not an amount for the freight: orders 1 and 3 both fail, and neither is posted.
            SaveRun("route", new { TargetDocType = "Delivery", CopyUdfToFreight = true, CopyUdfToFreightBaseUdfName = "Route", CopyUdfToFreightTargetFreightCode = "1" }, "Sales Order 1", "Sales Order 3");
            StandIns.PerformJob(ScheduleAndPickUp("route"));
            // Both documents fail and no delivery is added. A document is posted only if every
            // step for it succeeds.
            Assert.Equal("Completed Error:2", Run("route")["Status"] + " " + Stats("route"));
            Assert.Empty(Rows("SELECT DocEntry FROM ODLN WHERE DocEntry > 2"));
        }

        [Fact]
        public void StepsThatDoNotApplyAreSkipped()
        {
            // An invoice from a draft has no base orders to draw down payments from; the ShipVia add-on adds no freight.
            Ok(Call("avataxSettings", "save", new { data = new { Id = "1", SecurityType = "ByAccountLicense", AccountId = "1100", LicenseKey = "KEY1",
                CompanyCode = "DEMO", AvataxTaxCode = "AVATAX", AvataxExemptTaxCode = "EXEMPT", ExemptionMode = "SAP", Freight = "4", ShipViaLbsiFreightEnabled = true } }, jwt));
            // Creates the add-on's parameter table with one row, so the ShipVia step finds its
            // parameters and adds no freight.
            Rows("CREATE TABLE [@LBSI_SVPARAMS] (U_Add_Freight TEXT, U_Add_HandChg TEXT, U_GFB TEXT)");
            Rows("INSERT INTO [@LBSI_SVPARAMS] VALUES ('N', 'N', 'INV')");
            SaveRun("skip", new { TargetDocType = "ARInvoice" }, "Draft Sales Order 2");
            StandIns.PerformJob(ScheduleAndPickUp("skip"));
            Assert.Equal("Completed Succeed:1", Run("skip")["Status"] + " " + Stats("skip"));
            // The draft was invoiced even though both steps had nothing to do.
            Assert.Equal(new[] { "5 C10000 164.26" }, Rows("SELECT DocNum, CardCode, DocTotal FROM OINV WHERE DocEntry > 4"));
        }

        [Fact]
        public void RunByPartnerGoesToItsDeliveryConsolidationFather()
        {
            // Pine Coffee's orders 1 and 6 are invoiced to Angel Supply, its father for delivery consolidation.
            Rows("UPDATE OCRD SET FatherCard = 'C20000', FatherType = 'D' WHERE CardCode = 'C10000'");
            SaveRun("father", new { TargetDocType = "ARInvoice", ConsolidateBP = true }, "Sales Order 1", "Sales Order 6");
            StandIns.PerformJob(ScheduleAndPickUp("father"));
            Assert.Equal("Completed Succeed:2", Run("father")["Status"] + " " + Stats("father"));
            // The two orders end up in one invoice under the father's code and name.
            Assert.Equal(new[] { "5 C20000 Angel Supply" }, Rows("SELECT DocNum, CardCode, CardName FROM OINV WHERE DocEntry > 4"));
        }

        [Fact]
        public void StalledRunRunsAgainUnderItsNewHangfireId()
        {
            SaveRun("stall", new { TargetDocType = "Delivery" }, "Sales Order 2");
            string first = ScheduleAndPickUp("stall");
            // Reached directly through Mongo, because the API offers no way to make a run look
            // stalled.
            var runs = (IMongoCollection<DocGenRun>)MongoCollections.GetCollection(MongoCollections.dbColEnum.docGenRun).returnObject;
            // The run is made to look stalled: InProcess, with a LastProcessDate ten minutes old.
            runs.UpdateOne(r => r.Id == "stall", Builders<DocGenRun>.Update.Set("Status", "InProcess").Set(r => r.LastProcessDate, DateTime.Now.AddMinutes(-10)));
            // This pass takes the run up again and enqueues a fresh job.
            Assert.True(new Processor(null).Process().succeed);
            string second = (string)Run("stall")["JobId"];
            Assert.NotEqual(first, second);
            // Only the second job is performed. The run still completes with its one document.
            StandIns.PerformJob(second);
            Assert.Equal("Completed Succeed:1", Run("stall")["Status"] + " " + Stats("stall"));
        }

        [Fact]
        public void RunsAreKeptFoundCopiedResetAndDeleted()
        {
            Ok(Call("docGenRun", "add", new { item = new { Id = "Empty", Status = "Pending" } }, jwt));
            // Ids are compared without regard to case: "empty" clashes with "Empty", and the
            // message shows the id in lower case.
            Assert.Equal("A user is already registered with the id 'empty'", (string)Call("docGenRun", "add", new { item = new { Id = "empty" } }, jwt)["error"]);
            // save with the lower-case id updates the existing run instead of adding another, as
            // the next getOne shows.
            Ok(Call("docGenRun", "save", new { item = new { Id = "empty", Status = "Pending", Params = new { TargetDocType = "ARInvoice" } } }, jwt));
            Assert.Equal("ARInvoice", (string)Run("empty")["Params"]["TargetDocType"]);

            SaveRun("keep", new { TargetDocType = "Delivery" }, "Sales Order 2", "Sales Order 5");
            var kept = Ok(Call("docGenRun", "getOneWithDocuments", new { id = "keep" }, jwt));
            Assert.Equal(new[] { "Sales Order 2 Delivery Note", "Sales Order 5 Delivery Note" }, kept["Documents"].Select(d => Name(d) + " " + d["TargetDocTypeDesc"]));
            // Saves the run back with only its first document. The copy below then holds just one,
            // so saveWithDocuments replaces the document list.
            Ok(Call("docGenRun", "saveWithDocuments", new { item = kept["Run"], documents = kept["Documents"].Take(1) }, jwt));
            Ok(Call("docGenRun", "duplicate", new { sourceId = "keep", newId = "copy" }, jwt));
            Assert.Equal("Pending:1", Stats("copy"));
            // id is matched as a pattern anchored to the three names. Empty dates and status "any"
            // do not narrow, and With overrides only the given filters.
            Func<object, string[]> find = filters => Ok(Call("docGenRun", "find", new { filters = JObject.FromObject(new { id = "^(empty|keep|copy)$", creationFromDate = "", creationToDate = "",
                scheduleFromDate = "", scheduleToDate = "", status = "any", skip = "0", take = "10" }).With(filters) }, jwt)).Select(r => (string)r["Id"]).ToArray();
            // All three were created today, and they come back in reverse of the order they were
            // created.
            Assert.Equal(new[] { "copy", "keep", "empty" }, find(new { creationFromDate = DateTime.Today.ToString("yyyy-MM-dd") }));
            Assert.Equal(new[] { "empty" }, find(new { id = "empty", status = "Pending", scheduleToDate = DateTime.Today.ToString("yyyy-MM-dd") }));

            // The copy's document in Error, then back to Pending; every document back to Pending.
            var docs = (IMongoCollection<DocGenRunDoc>)MongoCollections.GetCollection(MongoCollections.dbColEnum.docGenRunDocuments).returnObject;
            // The document is set to Error directly in Mongo, with a Result text that the reset
            // must clear.
            docs.UpdateOne(d => d.DocGenRunId == "copy", Builders<DocGenRunDoc>.Update.Set("Status", "Error").Set(d => d.Result, "failed"));
            Ok(Call("docGenRun", "documentsResetOnError", new { id = "copy" }, jwt));
            var reset = Ok(Call("docGenRun", "documentsGet", new { runId = "copy", status = "Pending" }, jwt)).Single();
            // After the reset, Result is empty, so the concatenation ends in a space.
            Assert.Equal("Sales Order 2 ", Name(reset) + " " + reset["Result"]);
            docs.UpdateOne(d => d.DocGenRunId == "copy", Builders<DocGenRunDoc>.Update.Set("Status", "Succeed"));
            // documentsResetToPending also takes back a document that had succeeded.
            Ok(Call("docGenRun", "documentsResetToPending", new { id = "copy" }, jwt));
            Assert.Equal("Pending:1", Stats("copy"));

            ScheduleAndPickUp("copy");
            // A scheduled run cannot be deleted, so it is stopped first.
            Assert.Equal("Can't delete a run in status In Process or Scheduled", (string)Call("docGenRun", "delete", new { ids = new[] { "copy" } }, jwt)["error"]);
            Ok(Call("docGenRun", "stop", new { id = "copy" }, jwt));
            // Deleting the three runs also removes their documents, as the documentsGet for "keep"
            // shows next.
            Ok(Call("docGenRun", "delete", new { ids = new[] { "copy", "keep", "empty" } }, jwt));
            Assert.Empty(find(new { }));
            Assert.Empty(Ok(Call("docGenRun", "documentsGet", new { runId = "keep", status = "any" }, jwt)));
        }

        [Fact]
        public void SchedulesAreKeptFoundCopiedAndDeleted()
        {
            Ok(Call("autoDocGenRun", "add", new { item = new { Id = "Nightly", Enabled = true } }, jwt));
            // Schedules follow the same case-insensitive id rule and give the same message as
            // runs.
            Assert.Equal("A user is already registered with the id 'nightly'", (string)Call("autoDocGenRun", "add", new { item = new { Id = "nightly" } }, jwt)["error"]);
            Ok(Call("autoDocGenRun", "save", new { item = new { Id = "nightly", Enabled = false, Occurs = "Every", RunEvery = 2, RunEveryType = "Hours", Params = new { TargetDocType = "Delivery" } } }, jwt));
            // The duplicate keeps Occurs, RunEvery, RunEveryType and Params, as the copy read back
            // shows.
            Ok(Call("autoDocGenRun", "duplicate", new { sourceId = "nightly", newId = "weekly" }, jwt));
            var copy = Ok(Call("autoDocGenRun", "getOne", new { id = "weekly" }, jwt));
            Assert.Equal("Every 2 Hours Delivery", copy["Occurs"] + " " + copy["RunEvery"] + " " + copy["RunEveryType"] + " " + copy["Params"]["TargetDocType"]);
            // enabled is passed as a string. An empty string does not narrow, while "true" or
            // "false" selects by that state.
            Func<string, string[]> find = enabled => Ok(Call("autoDocGenRun", "find", new { filters = new { id = "ly$", enabled, skip = "0", take = "10" } }, jwt)).Select(a => (string)a["Id"]).OrderBy(a => a).ToArray();
            Assert.Equal(new[] { "nightly", "weekly" }, find(""));
            // Neither schedule is enabled, since the save above stored Enabled false and the copy
            // kept it.
            Assert.Empty(find("true"));
            // Schedules are deleted by a single id. Runs are deleted through an ids array.
            Ok(Call("autoDocGenRun", "delete", new { id = "nightly" }, jwt));
            Assert.Equal(new[] { "weekly" }, find("false"));
        }

        [Fact]
        public void DueScheduleBecomesARunThatIsProcessed()
        {
            object filters(string bpCode) => new { FindSalesOrders = true, DocNumFrom = 0, BpCode = bpCode, BpName = "", BpGroup = "" };
            // Occurs "Once" with RunAt a minute ago makes an enabled schedule due on the next
            // Process call.
            object schedule(string id, bool enabled, string bpCode) => new { item = new { Id = id, Enabled = enabled, Occurs = "Once", RunAt = DateTime.Now.AddMinutes(-1), Params = new { TargetDocType = "Delivery", ConsolidateDefault = true }, Filters = filters(bpCode) } };
            Ok(Call("autoDocGenRun", "save", schedule("pine", true, "C10000"), jwt));
            // C99999 has no orders, so this schedule is due but finds nothing to process.
            Ok(Call("autoDocGenRun", "save", schedule("nobody", true, "C99999"), jwt));
            Ok(Call("autoDocGenRun", "save", schedule("off", false, "C40000"), jwt));
            // Process returns a Task, and .Result waits for it to finish.
            Assert.True(new AutoDocGenRun().Process().Result.succeed);

            // Finds runs whose id starts with the given schedule id.
            Func<string, string[]> runs = id => Ok(Call("docGenRun", "find", new { filters = new { id = "^" + id, creationFromDate = "", creationToDate = "", scheduleFromDate = "", scheduleToDate = "", status = "any", skip = "0", take = "10" } }, jwt)).Select(r => (string)r["Id"]).ToArray();
            string run = runs("pine").Single();
            // The generated run id is the schedule id followed by the current time as yyMMddHH.
            Assert.StartsWith("pine" + DateTime.Now.ToString("yyMMddHH"), run);
            // The new run waits in Scheduled, with C10000's orders 1 and 6 as Pending documents.
            Assert.Equal("Scheduled Pending:2", Run(run)["Status"] + " " + Stats(run));
            Assert.True(new Processor(null).Process().succeed);
            StandIns.PerformJob((string)Run(run)["JobId"]);
            Assert.Equal("Completed Succeed:2", Run(run)["Status"] + " " + Stats(run));

            // Reads the date of LastRun and the Error text that each schedule recorded.
            Func<string, string> last = id => { var a = Ok(Call("autoDocGenRun", "getOne", new { id }, jwt)); return ((DateTime)a["LastRun"]).Date.ToString("yyyy-MM-dd") + " " + a["Error"]; };
            Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd") + " Succeed", last("pine"));
            // When nothing is found, no run is made. The reason is stored in the schedule's Error.
            Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd") + " No documents to process found", last("nobody"));
            Assert.Empty(runs("nobody"));
            // The disabled schedule never ran: LastRun keeps the DateTime default, and Error is
            // empty.
            Assert.Equal("0001-01-01 ", last("off"));
            Assert.Empty(runs("off"));
        }
    }
}
