using System;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using Avatax.Biz;
using Hangfire;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using Xunit;
using static Avatax.Tests.ApiTests;

namespace Avatax.Tests
{
    /// <summary>
    /// Address-validation jobs in DI Server mode (the scheduled run in Service Layer mode too). The jobs write to the
    /// partners, so each test has a SAP stand-in of its own. A job is saved over C10000's two Seattle addresses and
    /// C50000's Toronto ship-to (outside the US).
    /// </summary>
    [Collection("Api")]
    public class AddressJobTests : IDisposable
    {
        private readonly string jwt;
        private readonly OwnSap sap = new OwnSap();
        private readonly DiServerTests di;

        public AddressJobTests()
        {
            di = new DiServerTests();
            jwt = di.jwt;
            Ok(Call("avataxSettings", "save", new { data = new { Id = "1", SecurityType = "ByAccountLicense", AccountId = "1100", LicenseKey = "KEY1", AvataxTaxCode = "AVATAX" } }, jwt));
        }

        public void Dispose()
        {
            di.Dispose();
            sap.Dispose();
        }


        private JToken Addresses(object filters) => Ok(Call("addresses", "bpAddressesFind", new { filters }, jwt));

        private JToken Job(string id) => Ok(Call("addresses", "getOneWithItemsStats", new { id }, jwt))["Job"];

        private string Counts(string id) => string.Join(" ", Ok(Call("addresses", "getOneWithItemsStats", new { id }, jwt))["Stats"]
            .Select(s => s["Status"] + ":" + s["Count"]).OrderBy(s => s, StringComparer.Ordinal));

        private void SaveJob(string id, bool updateTaxCode = true)
        {
            var items = (JArray)Addresses(new { BpCode = "C10000", City = "Seattle" });
            items.Add(Addresses(new { BpCode = "C50000", AddressType = "S" }).Single());
            var job = new { Id = id, Params = new { UpdateAvataxTaxCode = updateTaxCode, UpdateEntityUseCode = true, EntityUseCode = "G" } };
            Ok(Call("addresses", "saveJobWithItems", new { job, items }, jwt));
        }

        // Schedules the job, lets the recurring "Address validation processing" job pick it up, and gives its Hangfire id.
        private string ScheduleAndPickUp(string id)
        {
            Ok(Call("addresses", "schedule", new { item = new { Id = id, ScheduleDate = DateTime.Now.AddMinutes(-1) } }, jwt));
            Assert.True(AddressValidationJob.ProcessJobs().succeed);
            return (string)Job(id)["JobId"];
        }

        [Fact]
        public void SavedJobIsFoundWithItsItemsAndDeleted()
        {
            SaveJob("addr-keep");
            var found = Ok(Call("addresses", "find", new { filters = new { id = "addr-keep", creationFromDate = DateTime.Today.ToString("yyyy-MM-dd"), creationToDate = "",
                scheduleFromDate = "", scheduleToDate = "", status = "Pending", skip = "0", take = "10" } }, jwt)).Single();
            Assert.Equal(3, (int)found["ItemsTotalCount"]);
            var saved = Ok(Call("addresses", "getOneWithItems", new { id = "addr-keep" }, jwt));
            Assert.Equal(new[] { "C10000/Main Office/B", "C10000/Seattle Store/S", "C50000/Toronto Office/S" },
                saved["Items"].Select(i => i["BPCode"] + "/" + i["AddressName"] + "/" + i["AddressType"]).OrderBy(a => a, StringComparer.Ordinal));
            Assert.Equal("Pending:3", Counts("addr-keep"));

            Ok(Call("addresses", "saveJobWithItems", new { job = saved["Job"], items = saved["Items"].Take(2) }, jwt));
            Assert.Equal(2, Ok(Call("addresses", "itemsGet", new { jobId = "addr-keep", status = "Pending" }, jwt)).Count());
            // A scheduled job is locked against saving until it is stopped.
            Ok(Call("addresses", "schedule", new { item = new { Id = "addr-keep", ScheduleDate = DateTime.Now.AddDays(1) } }, jwt));
            var scheduled = Ok(Call("addresses", "getOneWithItems", new { id = "addr-keep" }, jwt));
            Assert.Equal("Can't update a job in status In Process or Scheduled", (string)Call("addresses", "saveJobWithItems", new { job = scheduled["Job"], items = scheduled["Items"].Take(1) }, jwt)["error"]);
            Assert.Equal(2, Ok(Call("addresses", "itemsGet", new { jobId = "addr-keep", status = "Pending" }, jwt)).Count());
            Ok(Call("addresses", "stop", new { id = "addr-keep" }, jwt));
            Ok(Call("addresses", "delete", new { ids = new[] { "addr-keep" } }, jwt));
            Assert.Equal(JTokenType.Null, Job("addr-keep").Type);
            Assert.Empty(Ok(Call("addresses", "itemsGet", new { jobId = "addr-keep", status = "any" }, jwt)));
        }

        // In Service Layer mode the job leaves the tax codes as they are: Main Office has none.
        [Theory]
        [InlineData("DIServer")]
        [InlineData("ServiceLayer")]
        public void ScheduledJobValidatesTheAddressesAndWritesThemBack(string mode)
        {
            if (mode == "ServiceLayer") ServiceLayerTests.Use(jwt);
            SaveJob("addr-run", mode == "DIServer");
            StandIns.PerformJob(ScheduleAndPickUp("addr-run"));
            Assert.Equal("Completed", (string)Job("addr-run")["Status"]);
            Assert.Equal("Error:1 Succeed:2", Counts("addr-run"));
            var written = Addresses(new { BpCode = "C10000", City = "Seattle" }).OrderBy(a => (string)a["AddressName"]);
            foreach (var a in written)
            {
                Assert.Equal(new[] { "47.610150", "-122.334430", "G", "King" }, new[] { "U_VALRABEX_LAT", "U_VALRABEX_LON", "U_VALRABEX_ENTITYCODE", "County" }.Select(f => (string)a[f]));
                Assert.Equal(DateTime.Today, (DateTime)a["U_VALRABEX_VALDATE"]);
            }
            Assert.Equal(mode == "DIServer" ? "Main Office/B/AVATAX Seattle Store/S/AVATAX" : "Main Office/B/ Seattle Store/S/AVATAX",
                string.Join(" ", written.Select(a => a["AddressName"] + "/" + a["AddressType"] + "/" + a["TaxCode"])));
            // Validated today: not validated since tomorrow, but since yesterday, also where the server counts years in the Thai calendar.
            Func<int, int> notValidatedSince = days => Addresses(new { BpCode = "C10000", City = "Seattle", NotValidatedSince = DateTime.Today.AddDays(days).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) }).Count();
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("th-TH");
            try { Assert.Equal(new[] { 2, 0 }, new[] { notValidatedSince(1), notValidatedSince(-1) }); }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
            var succeed = Ok(Call("addresses", "itemsGet", new { jobId = "addr-run", status = "Succeed" }, jwt));
            Assert.All(succeed, i => Assert.Equal("47.610150 King Validated and updated", i["ValidLatitude"] + " " + i["ValidCounty"] + " " + i["Result"]));

            Ok(Call("addresses", "itemsResetOnError", new { id = "addr-run" }, jwt));
            Assert.Equal("Pending:1 Succeed:2", Counts("addr-run"));
            StandIns.PerformJob(ScheduleAndPickUp("addr-run"));
            var error = Ok(Call("addresses", "itemsGet", new { jobId = "addr-run", status = "Error" }, jwt)).Single();
            Assert.Equal("Toronto Office Not US address. Validation is available only for US addresses.", error["AddressName"] + " " + error["Result"]);

            Ok(Call("addresses", "itemsResetToPending", new { id = "addr-run" }, jwt));
            Assert.Equal("Pending:3", Counts("addr-run"));
            Assert.Equal(0, (int)Job("addr-run")["ItemsSucceedCount"]);
            ScheduleAndPickUp("addr-run");
            Assert.False((bool)Call("addresses", "delete", new { ids = new[] { "addr-run" } }, jwt)["succeed"]);
            Ok(Call("addresses", "stop", new { id = "addr-run" }, jwt));
            Assert.Equal("Pending ", Job("addr-run")["Status"] + " " + Job("addr-run")["JobId"]);
            Ok(Call("addresses", "delete", new { ids = new[] { "addr-run" } }, jwt));
        }

        [Fact]
        public void JobThatCannotStartEndsInError()
        {
            SaveJob("addr-fail");
            di.UseDiServer("wrong");
            StandIns.PerformJob(ScheduleAndPickUp("addr-fail"));
            var job = Job("addr-fail");
            Assert.Equal("Error ", job["Status"] + " " + job["JobId"]);
            Assert.Contains("wrong company user name or password", (string)job["Error"]);
            Ok(Call("addresses", "delete", new { ids = new[] { "addr-fail" } }, jwt));
        }

        [Fact]
        public void StalledJobRunsAgainUnderItsNewHangfireId()
        {
            SaveJob("addr-stall");
            string first = ScheduleAndPickUp("addr-stall");
            var jobs = (IMongoCollection<AddressValidationJob>)MongoCollections.GetCollection(MongoCollections.dbColEnum.addressValidationJob).returnObject;
            jobs.UpdateOne(j => j.Id == "addr-stall", Builders<AddressValidationJob>.Update
                .Set(j => j.Status, AddressValidationJob.AddressValidationJobProcessStatus.InProcess).Set(j => j.LastProcessDate, DateTime.Now.AddMinutes(-10)));
            Assert.True(AddressValidationJob.ProcessJobs().succeed);
            string second = (string)Job("addr-stall")["JobId"];
            Assert.NotEqual(first, second);
            StandIns.PerformJob(second);
            Assert.Equal("Completed", (string)Job("addr-stall")["Status"]);
            Ok(Call("addresses", "delete", new { ids = new[] { "addr-stall" } }, jwt));
        }
    }
}
