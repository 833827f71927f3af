using System;
using System.Configuration;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static Avatax.Tests.ApiTests;

namespace Avatax.Tests
{
    /// <summary>
    /// The lookups in Service Layer mode, against the SAP stand-in's company, each compared with the
    /// same call in DI Server mode. Each test saves the Service Layer settings first and sets the
    /// Service Layer back, without settings, after.
    /// </summary>
    [Collection("Api")]
    public class ServiceLayerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test logs in again. Field
        /// initializers run before the constructor body, so the constructor can already use this
        /// token.
        /// </summary>
        private readonly string jwt = Login();

        /// <summary>
        /// Runs before each test, so every test starts from the right password and no extra request
        /// header, whatever the previous test saved.
        /// </summary>
        public ServiceLayerTests()
        {
            UseServiceLayer("manager1");
        }

        /// <summary>
        /// Runs after each test, failing ones included. The payload carries SapInterface only, with
        /// no ServiceLayer block.
        /// </summary>
        public void Dispose()
        {
            Ok(Call("settings", "save", new { data = new { Id = "1", SapInterface = "ServiceLayer" } }, jwt));
        }

        /// <summary>
        /// Passes this instance's token to the static Use, which other test classes can also call
        /// because it is internal.
        /// </summary>
        private void UseServiceLayer(string password, string headerKey = null, string headerValue = null) => Use(jwt, password, headerKey, headerValue);

        // Saves the Service Layer settings of the SAP stand-in that the setting sapDiServerUrl names.
        internal static void Use(string jwt, string password = "manager1", string headerKey = null, string headerValue = null)
        {
            var url = ConfigurationManager.AppSettings["sapDiServerUrl"].Replace("/dis", "/b1s/v1");
            // HeaderKey1 and HeaderValue1 stay null unless a test asks for an extra request
            // header, as the paging test does with Prefer.
            Ok(Call("settings", "save", new { data = new { Id = "1", SapInterface = "ServiceLayer", ServiceLayer = new {
                URI = url, CompanyDB = "SBODEMOUS", UserName = "manager", Password = password, HeaderKey1 = headerKey, HeaderValue1 = headerValue } } }, jwt));
        }


        // The same call in DI Server mode; the Service Layer settings are saved again after.
        private JToken InDiServer(string controller, string method, object parameters)
        {
            // The interface is switched first, then the DI Server connection to the SBODEMOUS
            // company is saved, so the next call goes through DI Server.
            Ok(Call("settings", "save", new { data = new { Id = "1", SapInterface = "DIServer" } }, jwt));
            Ok(Call("settings", "diServerSettingsSave", new { item = new { DatabaseServer = "127.0.0.1", DatabaseName = "SBODEMOUS", DataBaseType = "dst_MSSQL2012",
                CompanyUsername = "manager", CompanyPassword = "manager1", LicenseServer = "127.0.0.1", LicenseServerPort = "40000" } }, jwt));
            // The finally block restores Service Layer even when the call or its check throws.
            // This lets a test run SameRows twice in a row, as the marketing UDF test does.
            try { return Ok(Call(controller, method, parameters, jwt)); }
            finally { UseServiceLayer("manager1"); }
        }

        // Both modes give the same rows, each row seen through the given fields, in any order.
        private void SameRows(string controller, string method, object parameters, params string[] fields)
        {
            // Each row becomes its chosen field values joined by "|". For example, the fields
            // GroupCode and GroupName with values 100 and X give "100|X". A missing field adds an
            // empty piece. The rows are then sorted ordinally, so order does not count but
            // duplicates do.
            Func<JToken, string[]> rows = list => list.Select(x => string.Join("|", fields.Select(f => (string)x[f]))).OrderBy(r => r, StringComparer.Ordinal).ToArray();
            // The Service Layer call comes first, while the mode set by the constructor is still
            // saved.
            var sl = rows(Ok(Call(controller, method, parameters, jwt)));
            // Two empty replies would be equal, so the Service Layer reply must hold at least one
            // row.
            Assert.NotEmpty(sl);
            // DI Server is the expected value and Service Layer the actual one.
            Assert.Equal(rows(InDiServer(controller, method, parameters)), sl);
        }

        [Fact]
        public void TestSapConnectionLogsInAndRefusesAWrongPassword()
        {
            // With the right password saved, the value is the success text itself.
            Assert.Equal("Connected to Service Layer", (string)Ok(Call("settings", "testSapConnection", new { }, jwt)));
            // Saves a wrong password over the good one. The next test's constructor saves the
            // right one again.
            UseServiceLayer("wrong");
            // The raw reply is read here because a failure is expected and its succeed and error
            // fields are checked.
            var refused = Call("settings", "testSapConnection", new { }, jwt);
            Assert.False((bool)refused["succeed"]);
            Assert.Contains("wrong company user name or password", (string)refused["error"]);
        }

        [Fact]
        public void AdditionalExpensesAreTheDiServerOnes()
        {
            // The OcrCode fields are compared as well, so the dimension codes of each expense must
            // agree, not only its code and name.
            SameRows("data", "additionalExpensesGet", new { }, "ExpnsCode", "ExpnsName", "OcrCode", "OcrCode2", "OcrCode5");
        }

        [Fact]
        public void BpGroupsAreTheDiServerOnes()
        {
            SameRows("data", "bpGroupsGet", new { }, "GroupCode", "GroupName");
        }

        [Fact]
        public void MarketingUdfsAreTheDiServerOnesOfEachType()
        {
            // Each type is its own comparison, with a switch to DI Server and a restore between
            // the two.
            SameRows("data", "marketingUdfsGet", new { type = "A" }, "Code", "Name");
            SameRows("data", "marketingUdfsGet", new { type = "B" }, "Code", "Name");
        }

        [Fact]
        public void SapCompanyInfoIsTheDiServerOne()
        {
            var info = Ok(Call("data", "sapCompanyInfoGet", new { }, jwt));
            // Checking one known field keeps two empty objects from passing the comparison below.
            Assert.Equal("US", (string)info["Localization"]);
            // When the trees differ, the failure message prints the Service Layer reply.
            Assert.True(JToken.DeepEquals(InDiServer("data", "sapCompanyInfoGet", new { }), info), info.ToString());
        }

        [Fact]
        public void DashboardNamesTheServiceLayerCompanyAndChooseFromListIsNotAvailable()
        {
            var stats = Ok(Call("dashboard", "getStats", new { }, jwt));
            Assert.Equal("Service Layer", (string)stats["SAPInterface"]);
            Assert.Equal("SBODEMOUS", (string)stats["SAPCompanyDb"]);
            // The error is read from the raw reply; the expected text is "Not available".
            Assert.Equal("Not available", (string)Call("businessPartners", "chooseFromList", new { }, jwt)["error"]);
        }

        [Fact]
        public void TaxSettingsGetCarriesTheDiServerLists()
        {
            var sl = Ok(Call("avataxSettings", "get", new { }, jwt));
            var di = InDiServer("avataxSettings", "get", new { });
            // The Service Layer code does not read an expense's tax code (a user field).
            foreach (var v in new[] { sl, di }) foreach (var f in v["Freights"]) ((JObject)f).Remove("TaxCode");
            // Each list is compared as a whole JSON tree, in the order each mode returns it. The
            // message names the list and prints the Service Layer value.
            foreach (var list in new[] { "Freights", "Dimensions", "ItemCodeFields", "CustomerCodeFields", "SapCompanyInfo" })
                Assert.True(JToken.DeepEquals(di[list], sl[list]), list + ": " + sl[list]);
            Assert.True(JToken.DeepEquals(di["Settings"]["FreightByBranch"], sl["Settings"]["FreightByBranch"]));
            // Each sales tax becomes its code followed by its STA entries as Code/TypeName, in
            // reply order. For example, tax T with entries a/x and b/y gives "T:a/x,b/y".
            Func<JToken, string[]> taxes = v => v["SalesTaxes"].Select(t => t["Code"] + ":" + string.Join(",", t["STA"].Select(a => a["Code"] + "/" + a["TypeName"]))).ToArray();
            Assert.Equal(taxes(di), taxes(sl));
            // The Service Layer code reads every VAT group; the DI Server query only the active output ones.
            Assert.Equal(new[] { "I1", "O1", "X0" }, sl["VatGroups"].Select(g => (string)g["Code"]));
        }

        [Fact]
        public void DocumentsFindGivesTheDiServerDocuments()
        {
            var fields = new[] { "BaseDocTypeDesc", "BaseDocNum", "BaseDocEntry", "CardCode", "CardName", "GroupName", "DocTotal", "BaseDocDate", "BaseDocDueDate", "BaseIsDraft", "Comments" };
            // The base filter carries DocNumFrom 0 and an empty BP code, name and group. Each
            // case's flags are passed onto it through With.
            Func<object, object> find = f => new { filters = JObject.FromObject(new { DocNumFrom = 0, BpCode = "", BpName = "", BpGroup = "" }).With(f) };
            // All five document types at once, plus drafts with FindDraftType 13.
            SameRows("documents", "documentsFind", find(new { FindQuotations = true, FindSalesOrders = true, FindDeliveries = true, FindReturns = true, FindARInvoices = true, FindDraft = true, FindDraftType = "13" }), fields);
            // A posting date range combined with DeliveryDoM 20.
            SameRows("documents", "documentsFind", find(new { FindSalesOrders = true, FindDeliveries = true, PostingDateFrom = "2025-02-01", PostingDateTo = "2025-02-10", DeliveryDoM = 20 }), fields);
            // A document number range from 1 to 2, limited to BP group 100, with drafts of
            // FindDraftType 17.
            SameRows("documents", "documentsFind", find(new { FindSalesOrders = true, FindDraft = true, FindDraftType = "17", DocNumFrom = 1, DocNumTo = 2, BpGroup = "100" }), fields);
            // BP code and name given together, with only a lower bound on the delivery date.
            SameRows("documents", "documentsFind", find(new { FindSalesOrders = true, FindARInvoices = true, BpCode = "C40000", BpName = "Lone Star Tools", DeliveryDateFrom = "2025-03-01" }), fields);
            // Each filter text carries a {0} placeholder. There is no DI Server comparison here:
            // the Service Layer reply is checked directly.
            var filtered = Ok(Call("documents", "documentsFind", find(new { FindSalesOrders = true, FindQuotations = true, Filter1 = "{0}/DocTotal gt 400", Filter2 = "startswith({0}/NumAtCard,'PO-')" }), jwt));
            // The order is the reply's own, so Sales Order 3 coming before Sales Order 1 is part
            // of the check.
            Assert.Equal(new[] { "Sales Order 3", "Sales Order 1" }, filtered.Select(d => d["BaseDocTypeDesc"] + " " + d["BaseDocNum"]));
        }

        [Fact]
        public void DocumentsForReconcileFindGivesTheDiServerDocuments()
        {
            var fields = new[] { "DocTypeDesc", "DocNum", "DocEntry", "CardCode", "CardName", "GroupName", "SAPCancelled", "DocDate", "DocDueDate" };
            Func<object, object> find = f => new { filters = JObject.FromObject(new { DocNumFrom = 0, BpCode = "", BpName = "", BpGroup = "" }).With(f) };
            // All five reconcile document types at once.
            SameRows("documents", "documentsForReconcileFind", find(new { FindARInvoices = true, FindCancellationARInvoices = true, FindARCreditMemos = true, FindCancellationARCreditMemos = true, FindARDownPaymentInvoices = true }), fields);
            SameRows("documents", "documentsForReconcileFind", find(new { FindARInvoices = true, FindARCreditMemos = true, PostingDateFrom = "2025-02-01", PostingDateTo = "2025-02-10", BpGroup = "100" }), fields);
            // Cancellations and down payments, with a number range from 1 to 3 and one BP code.
            SameRows("documents", "documentsForReconcileFind", find(new { FindCancellationARInvoices = true, FindARDownPaymentInvoices = true, DocNumFrom = 1, DocNumTo = 3, BpCode = "C40000" }), fields);
            // Single throws unless exactly one cancellation A/R invoice comes back.
            var cancelled = Ok(Call("documents", "documentsForReconcileFind", find(new { FindCancellationARInvoices = true }), jwt)).Single();
            Assert.True((bool)cancelled["SAPCancelled"]);
            // Filter1 is formatted for each entity set in turn.
            var filtered = Ok(Call("documents", "documentsForReconcileFind", find(new { FindARInvoices = true, FindARCreditMemos = true, Filter1 = "{0}/DocTotal gt 50" }), jwt));
            // Both an invoice set and a credit memo set are filtered, and rows keep the reply's
            // order.
            Assert.Equal(new[] { "A/R Invoice 2", "A/R Invoice 1", "A/R Credit Memo 2" }, filtered.Select(d => d["DocTypeDesc"] + " " + d["DocNum"]));
        }

        [Fact]
        public void BpAddressesFindGivesTheDiServerAddressesAcrossPages()
        {
            var fields = new[] { "BPCode", "BPName", "GroupName", "AddressName", "AddressType", "RowNum", "Street", "City", "County", "State", "ZipCode", "Country", "TaxCode" };
            SameRows("addresses", "bpAddressesFind", new { filters = new { } }, fields);
            SameRows("addresses", "bpAddressesFind", new { filters = new { BpName = "Pine", AddressType = "S", City = "Seattle" } }, fields);
            SameRows("addresses", "bpAddressesFind", new { filters = new { BpGroup = "101", BpType = "C", State = "NY", Street = "33rd", AddressName = "Ware" } }, fields);
            // NotValidatedSince is given as a date string, together with tax code, country and ZIP
            // prefix filters.
            SameRows("addresses", "bpAddressesFind", new { filters = new { BpCode = "C50000", TaxCode = "EXEMPT", Country = "CA", ZipCode = "M5H", NotValidatedSince = "2025-01-01" } }, fields);
            // Two rows a page: the client follows the next links and sends the settings' header.
            UseServiceLayer("manager1", "Prefer", "odata.maxpagesize=2");
            // Thirteen rows at two a page take seven pages, the last with one row. A client that
            // read only the first page would return 2 rows.
            Assert.Equal(13, Ok(Call("addresses", "bpAddressesFind", new { filters = new { } }, jwt)).Count());
        }
    }
}
