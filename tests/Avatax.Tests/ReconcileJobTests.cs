/*
 * Integration tests drive reconcile jobs through the API and check what they do to SAP and to the
 * tax service. Each test saves a job over documents picked by name from documentsForReconcileFind.
 * It then calls match, reconcile, schedule or stop, and performs the enqueued Hangfire job
 * in-process with StandIns.PerformJob. Last, it reads the job back and compares counts and
 * per-document fields flattened into strings. Each test gets its own SAP instance, DiServerTests
 * instance, login token and tax-service company, and the constructor's order matters: DI Server
 * objects are checked before tax settings are saved.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Xml;
using Avalara.AvaTax.RestClient;
using Avatax.Biz;
using Avatax.Biz.DIServer;
using Hangfire;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using Xunit;
using static Avatax.Tests.ApiTests;

namespace Avatax.Tests
{
    /// <summary>
    /// Reconcile jobs over invoices 1 and 2, down payment 1 and credit memo 1. The tax service holds the three invoices
    /// once a first reconcile job has committed them in DI Server mode (a tax-calculation run and calculateDocumentTax do
    /// not commit); invoice 2's tax is then changed in SAP. The jobs write to the invoices, so each test has a SAP
    /// stand-in of its own, and a company of its own in the tax service (which keeps its transactions in this process).
    /// </summary>
    [Collection("Api")]
    public class ReconcileJobTests : IDisposable
    {
        /// <summary>
        /// Only these three get transactions from TaxInvoicesAndChangeOne, so A/R Credit Memo 1,
        /// when matched, is not found in the tax service and ends in Error.
        /// </summary>
        private static readonly string[] Invoices = { "A/R Invoice 1", "A/R Invoice 2", "A/R Down Payment 1" };
        private readonly string jwt, company;
        private readonly OwnSap sap = new OwnSap();
        private readonly DiServerTests di;

        public ReconcileJobTests()
        {
            di = new DiServerTests();
            jwt = di.jwt;
            // Derived from the SAP instance's port, so with port 5000 the company is RECON5000 and
            // no two tests share transactions.
            company = "RECON" + sap.Port;
            // Runs against this test's SAP instance before SaveTaxSettings stores the settings for
            // the per-test company.
            Ok(Call("settings", "diServerCheckSapDbObjects", new { }, jwt));
            SaveTaxSettings(jwt, company);
        }

        public void Dispose()
        {
            // The DI Server test fixture is disposed before the SAP instance it was talking to.
            di.Dispose();
            sap.Dispose();
        }


        /// <summary>
        /// A document's key, e.g. DocTypeDesc "A/R Invoice" and DocNum 2 give "A/R Invoice 2";
        /// SaveJob, Documents and the lookups in the tests all use it.
        /// </summary>
        private static string Name(JToken doc) => doc["DocTypeDesc"] + " " + doc["DocNum"];

        private JToken Job(string id) => Ok(Call("reconcileJob", "getOneWithDocuments", new { id }, jwt));

        /// <summary>
        /// Ordinal order makes "A/R Credit Memo" sort before "A/R Down Payment" and "A/R Invoice".
        /// Each field adds a space plus its value, so an empty field leaves a trailing space, as in
        /// "A/R Credit Memo 1 Error N  ,".
        /// </summary>
        private static string Documents(JToken job, params string[] fields) => string.Join(", ", job["Documents"].OrderBy(Name, StringComparer.Ordinal)
            .Select(d => Name(d) + string.Concat(fields.Select(f => " " + d[f]))));

        /// <summary>
        /// For example, "Matched 4 3 0 1" reads as status Matched, 4 documents, 3 matched, 0
        /// reconciled, 1 in error.
        /// </summary>
        private static string Counts(JToken job) => string.Join(" ", new[] { "Status", "DocTotalCount", "DocMatchedCount", "DocReconciledCount", "DocErrorCount" }.Select(f => job["Job"][f]));

        // Saves a job over the named documents as documentsForReconcileFind gives them; returns their ids by name.
        private Dictionary<string, string> SaveJob(string id, params string[] names)
        {
            // DocNumFrom 0 and empty business-partner filters return every invoice, credit memo
            // and down payment; only the named ones are kept.
            var found = Ok(Call("documents", "documentsForReconcileFind", new { filters = new { FindARInvoices = true, FindARCreditMemos = true, FindARDownPaymentInvoices = true,
                DocNumFrom = 0, BpCode = "", BpName = "", BpGroup = "" } }, jwt));
            Ok(Call("reconcileJob", "saveWithDocuments", new { item = new { Id = id }, documents = new JArray(found.Where(d => names.Contains(Name(d)))) }, jwt));
            // ToDictionary throws if two saved documents share a name.
            return Job(id)["Documents"].ToDictionary(Name, d => (string)d["Id"]);
        }

        // Calls match or reconcile on the documents and performs the Hangfire job it enqueues, as a worker would.
        private JToken Run(string id, string method, string mode, params string[] documentIds)
        {
            Ok(Call("reconcileJob", method, new { jobId = id, mode, documentIds }, jwt));
            // The job is read only after the call, so the Hangfire id is the one this call
            // enqueued; PerformJob runs it to completion before returning.
            StandIns.PerformJob((string)Job(id)["Job"]["HangFireJobId"]);
            return Job(id);
        }

        // The tax service comes to hold the three invoices; then SAP's tax of invoice 2 is changed, as a user would.
        private void TaxInvoicesAndChangeOne()
        {
            // The separate job id "recon-tax" keeps this seeding job apart from the "recon" jobs
            // the tests save afterwards.
            var job = Run("recon-tax", "reconcile", "Reconcile", SaveJob("recon-tax", Invoices).Values.ToArray());
            Assert.Equal("A/R Down Payment 1 Reconciled Y, A/R Invoice 1 Reconciled Y, A/R Invoice 2 Reconciled Y", Documents(job, "Status", "TaxMatch"));
            var session = (Session)Auth.Login().returnObject;
            var xml = (XmlDocument)Methods.ServiceGetByDocEntry(session, Methods.DiService.InvoicesService, "2").returnObject;
            // Namespaces are stripped so the unqualified XPath below finds the user field.
            var invoice = DIServerCommon.RemoveXmlns(xml.SelectSingleNode("//*[local-name()='Document']").OuterXml);
            // Setting 1.5 makes SAP's tax of invoice 2 disagree with its committed transaction,
            // which later matches report as TaxMatch N.
            invoice.SelectSingleNode("//U_VALRABEX_TAXSATAX").InnerText = "1.5";
            Assert.True(Methods.ServiceUpdate(session, Methods.DiService.InvoicesService, invoice).succeed);
            Auth.Logout(session);
        }

        /// <summary>
        /// Transactions are looked up by document code within this test's company, e.g. "2" for
        /// invoice 2 or "DP1" for down payment 1.
        /// </summary>
        private TransactionModel Transaction(string code) => new AvaTaxClient("test", "1", "test", AvaTaxEnvironment.Sandbox).WithSecurity(1100, "KEY1")
            .GetTransactionByCode(company, code, DocumentType.SalesInvoice);

        [Fact]
        public void SavedJobIsFoundScheduledStoppedAndDeleted()
        {
            var ids = SaveJob("recon-keep", "A/R Invoice 1", "A/R Credit Memo 1");
            var found = Ok(Call("reconcileJob", "find", new { filters = new { id = "recon-keep", creationFromDate = DateTime.Today.ToString("yyyy-MM-dd"), creationToDate = "",
                scheduleFromDate = "", scheduleToDate = "", status = "None", skip = "0", take = "10" } }, jwt)).Single();
            Assert.Equal(2, (int)found["DocTotalCount"]);
            var job = Ok(Call("reconcileJob", "getOne", new { id = "recon-keep" }, jwt));
            job["ValidateTaxCode"] = true;
            Ok(Call("reconcileJob", "save", new { item = job }, jwt));
            Assert.True((bool)Ok(Call("reconcileJob", "getOneWithDocumentsStats", new { id = "recon-keep" }, jwt))["Run"]["ValidateTaxCode"]);
            // Before any match or reconcile, both saved documents are counted under status None.
            Assert.Equal("None:2", string.Join(" ", Ok(Call("reconcileJob", "getOneWithDocumentsStats", new { id = "recon-keep" }, jwt))["Stats"].Select(s => s["Status"] + ":" + s["Count"])));
            Assert.Single(Ok(Call("reconcileJob", "documentsGet", new { jobId = "recon-keep", status = "None" }, jwt)), d => (string)d["CardCode"] == "C20000");

            Ok(Call("reconcileJob", "schedule", new { item = new { Id = "recon-keep", ScheduleDate = DateTime.Now.AddDays(1) } }, jwt));
            // A job that is Scheduled cannot be deleted, so the call fails.
            Assert.False((bool)Call("reconcileJob", "delete", new { ids = new[] { "recon-keep" } }, jwt)["succeed"]);
            Assert.True(ReconcileJob.ProcessJobs().succeed);
            // With the schedule date tomorrow, ProcessJobs leaves the job Scheduled and enqueues
            // nothing, so the Hangfire id is empty after the space.
            Assert.Equal("Scheduled ", Job("recon-keep")["Job"]["Status"] + " " + Job("recon-keep")["Job"]["HangFireJobId"]);
            Ok(Call("reconcileJob", "stop", new { id = "recon-keep" }, jwt));
            Assert.Equal("None", (string)Job("recon-keep")["Job"]["Status"]);
            // A stopped job refuses reconcile in Recalculate mode.
            Assert.Equal("Invalid request", (string)Call("reconcileJob", "reconcile", new { jobId = "recon-keep", mode = "Recalculate", documentIds = ids.Values }, jwt)["error"]);
            // A document that can no longer be read from SAP is in Error; the match goes on with the others.
            var docs = (IMongoCollection<ReconcileDocument>)MongoCollections.GetCollection(MongoCollections.dbColEnum.reconcileDocument).returnObject;
            // Pointing the credit memo at DocEntry 99 makes it unreadable from SAP.
            docs.UpdateOne(d => d.Id == ids["A/R Credit Memo 1"], Builders<ReconcileDocument>.Update.Set(d => d.DocEntry, 99));
            var matched = Run("recon-keep", "match", null, ids.Values.ToArray());
            // Both documents end in Error: the credit memo can't be read, and invoice 1 was never
            // committed in this test's company.
            Assert.Equal("Matched 2 0 0 2", Counts(matched));
            Assert.Equal("Transaction not found: company '" + company + "', code '1'", (string)matched["Documents"].Single(d => Name(d) == "A/R Invoice 1")["Result"]);
            // A match that cannot start ends the job in Error.
            di.UseDiServer("wrong");
            // With the DI Server login set wrong, the match cannot start; the document id "none"
            // does not matter.
            Run("recon-keep", "match", null, "none");
            Assert.Contains("wrong company user name or password", (string)Job("recon-keep")["Job"]["Error"]);
            Ok(Call("reconcileJob", "delete", new { ids = new[] { "recon-keep" } }, jwt));
            // After a successful delete, the job reads back as null with no documents.
            Assert.Equal(JTokenType.Null, Job("recon-keep")["Job"].Type);
            Assert.Empty(Job("recon-keep")["Documents"]);
        }

        [Theory]
        [InlineData("DIServer")]
        [InlineData("ServiceLayer")]
        public void MatchComparesEachDocumentWithItsTransaction(string mode)
        {
            TaxInvoicesAndChangeOne();
            if (mode == "ServiceLayer") ServiceLayerTests.Use(jwt);
            var ids = SaveJob("recon", Invoices.Concat(new[] { "A/R Credit Memo 1" }).ToArray());
            var before = DateTime.Now;
            var job = Run("recon", "match", null, ids.Values.ToArray());
            // Four documents: the three invoices matched, the credit memo in error because the tax
            // service holds no transaction for it.
            Assert.Equal("Matched 4 3 0 1", Counts(job));
            // Invoice 2 shows TaxMatch N because of the 1.5 written into SAP by
            // TaxInvoicesAndChangeOne.
            Assert.Equal("A/R Credit Memo 1 Error N  , A/R Down Payment 1 Matched Y Y Y, A/R Invoice 1 Matched Y Y N, A/R Invoice 2 Matched Y N N",
                Documents(job, "Status", "ExistsInAvatax", "TaxMatch", "TotalMatch"));
            Assert.Equal("Transaction not found: company '" + company + "', code '1'", (string)job["Documents"].Single(d => Name(d) == "A/R Credit Memo 1")["Result"]);
            // Every document written by the match counts as changed since the time taken before
            // it, so all four are returned.
            Assert.Equal(4, Ok(Call("reconcileJob", "getDocumentsRefresh", new { jobId = "recon", fromDate = before }, jwt))["Documents"].Count());
            // Resetting puts Error documents back to None, which the next line checks on the
            // credit memo.
            Ok(Call("reconcileJob", "documentsResetOnError", new { id = "recon" }, jwt));
            Assert.Equal("None", (string)Job("recon")["Documents"].Single(d => Name(d) == "A/R Credit Memo 1")["Status"]);
        }

        [Fact]
        public void ReconcileAndAdjustCommitTheTaxAndWriteItIntoSap()
        {
            TaxInvoicesAndChangeOne();
            var ids = SaveJob("recon", Invoices);
            // Only invoice 2 is reconciled; its committed tax of 7.13 replaces the 1.5 in SAP.
            var job = Run("recon", "reconcile", "Reconcile", ids["A/R Invoice 2"]);
            var invoice = job["Documents"].Single(d => Name(d) == "A/R Invoice 2");
            Assert.Equal("Reconciled Y 7.13", invoice["Status"] + " " + invoice["TaxMatch"] + " " + invoice["AvataxTotalTax"]);
            var sap = Ok(Call("documents", "documentsForReconcileFind", new { filters = new { FindARInvoices = true, DocNumFrom = 2, DocNumTo = 2, BpCode = "", BpName = "", BpGroup = "" } }, jwt)).Single();
            Assert.Equal(new[] { 7.13m, 7.13m }, new[] { (decimal)sap["SAPTaxTotal"], Transaction("2").totalTax.Value });

            job = Run("recon", "reconcile", "Adjust", ids["A/R Down Payment 1"]);
            // Invoice 1 is not part of either reconcile in this test, so it stays None, giving 3
            // documents, 2 reconciled.
            Assert.Equal("Reconciled 3 0 2 0", Counts(job));
            Assert.Equal("A/R Down Payment 1 Reconciled Y Y, A/R Invoice 1 None  , A/R Invoice 2 Reconciled Y N", Documents(job, "Status", "TaxMatch", "TotalMatch"));
            var adjusted = Transaction("DP1");
            // Adjust gives the down payment's transaction version 2 with reason Other.
            Assert.Equal("2 Other 41.25", adjusted.version + " " + adjusted.adjustmentReason + " " + adjusted.totalTax);
            // Matched again, invoice 2 agrees with its transaction.
            job = Run("recon", "match", null, ids["A/R Invoice 2"]);
            invoice = job["Documents"].Single(d => Name(d) == "A/R Invoice 2");
            // Once 7.13 is in SAP, invoice 2's tax matches again.
            Assert.Equal("Matched 3 1 1 0 Matched Y", Counts(job) + " " + invoice["Status"] + " " + invoice["TaxMatch"]);
        }

        [Fact]
        public void StalledMatchRunsAgainUnderItsNewHangfireId()
        {
            var ids = SaveJob("recon-stall", Invoices);
            Ok(Call("reconcileJob", "match", new { jobId = "recon-stall", documentIds = ids.Values }, jwt));
            string first = (string)Job("recon-stall")["Job"]["HangFireJobId"];
            Assert.True(ReconcileJob.ProcessJobs().succeed);
            // A freshly started match is left alone, keeping its Hangfire id.
            Assert.Equal(first, (string)Job("recon-stall")["Job"]["HangFireJobId"]);
            var jobs = (IMongoCollection<ReconcileJob>)MongoCollections.GetCollection(MongoCollections.dbColEnum.reconcileJob).returnObject;
            // Moving LastProcessDate ten minutes back makes ProcessJobs treat the match as
            // stalled.
            jobs.UpdateOne(j => j.Id == "recon-stall", Builders<ReconcileJob>.Update.Set(j => j.LastProcessDate, DateTime.Now.AddMinutes(-10)));
            Assert.True(ReconcileJob.ProcessJobs().succeed);
            string second = (string)Job("recon-stall")["Job"]["HangFireJobId"];
            // The first Hangfire job is deleted once the match is enqueued again under a new id.
            using (var connection = JobStorage.Current.GetConnection()) Assert.Equal("Deleted", connection.GetJobData(first).State);
            StandIns.PerformJob(second);
            // All three are in error because this test never committed them in its company.
            Assert.Equal("Matched 3 0 0 3", Counts(Job("recon-stall")));
        }

        [Theory]
        [InlineData("DIServer")]
        [InlineData("ServiceLayer")]
        public void JobScheduledForNowIsMatchedByTheRecurringJob(string mode)
        {
            TaxInvoicesAndChangeOne();
            if (mode == "ServiceLayer") ServiceLayerTests.Use(jwt);
            SaveJob("recon-now", Invoices);
            Ok(Call("reconcileJob", "schedule", new { item = new { Id = "recon-now", ScheduleDate = DateTime.Now } }, jwt));
            Assert.True(ReconcileJob.ProcessJobs().succeed);
            // A schedule date of now makes ProcessJobs enqueue the match at once and set the job
            // to Matching.
            Assert.Equal("Matching", (string)Job("recon-now")["Job"]["Status"]);
            StandIns.PerformJob((string)Job("recon-now")["Job"]["HangFireJobId"]);
            var job = Job("recon-now");
            Assert.Equal("Matched 3 3 0 0", Counts(job));
            // Only invoice 2, changed in SAP, fails the tax match.
            Assert.Equal("A/R Down Payment 1 Y, A/R Invoice 1 Y, A/R Invoice 2 N", Documents(job, "TaxMatch"));
        }
    }
}
