/*
 * Checks the lookups the API serves in DI Server mode against the company's known data. The
 * constructor logs in and saves the DI Server settings, each test calls endpoints through
 * ApiTests.Call and compares the JSON it gets back, and Dispose sets the interface back to Service
 * Layer. Tests in the same xUnit collection run one after another, so they can change these shared
 * settings safely. DiServerHanaTests reuses one instance to call four of the test methods again
 * with the HANA database type. JsonMerge lets a test start from a base filter object and lay over
 * it only the fields it varies.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;
using static Avatax.Tests.ApiTests;

namespace Avatax.Tests
{
    /// <summary>
    /// The lookups in DI Server mode, against the SAP stand-in's company (stubs/sap/data.json).
    /// Each test saves the DI Server settings first and sets the Service Layer back after.
    /// </summary>
    [Collection("Api")]
    public class DiServerTests : IDisposable
    {
        /// <summary>
        /// Set by the field initializer before the constructor body runs. It is internal so that
        /// DiServerTaxTests and DocGenRunTests, which each create a DiServerTests, use the same
        /// token for their own calls.
        /// </summary>
        internal readonly string jwt = Login();

        public DiServerTests()
        {
            // The password given here is the one the connection test accepts.
            // TestSapConnectionLogsInAndRefusesAWrongPassword calls UseDiServer again with a
            // different password.
            UseDiServer("manager1");
        }

        public void Dispose()
        {
            // Only Id and SapInterface are sent. This is enough to switch the interface back, so
            // the DI Server choice does not carry over to the next test class in the collection.
            Ok(Call("settings", "save", new { data = new { Id = "1", SapInterface = "ServiceLayer" } }, jwt));
        }

        /// <summary>
        /// Two saves, in this order: first the interface choice, then the connection details.
        /// dataBaseType defaults to the SQL Server value, and DiServerHanaTests passes dst_HANADB.
        /// Calling this again inside a test replaces the stored details, and the next connection
        /// uses them.
        /// </summary>
        internal void UseDiServer(string password, string dataBaseType = "dst_MSSQL2012")
        {
            Ok(Call("settings", "save", new { data = new { Id = "1", SapInterface = "DIServer" } }, jwt));
            Ok(Call("settings", "diServerSettingsSave", new { item = new { DatabaseServer = "127.0.0.1", DatabaseName = "SBODEMOUS", DataBaseType = dataBaseType,
                CompanyUsername = "manager", CompanyPassword = password, LicenseServer = "127.0.0.1", LicenseServerPort = "40000" } }, jwt));
        }


        /// <summary>
        /// Reads one field from each element as a string. An element without that field gives null
        /// instead of throwing.
        /// </summary>
        private static string[] Values(JToken list, string field)
        {
            return list.Select(x => (string)x[field]).ToArray();
        }

        /// <summary>
        /// Wraps the filters under a "filters" key, as the documents endpoints expect, and Ok
        /// unwraps the result.
        /// </summary>
        private JToken Find(string method, object filters)
        {
            return Ok(Call("documents", method, new { filters }, jwt));
        }

        [Fact]
        public void TestSapConnectionLogsInAndRefusesAWrongPassword()
        {
            // On success, testSapConnection returns a plain message string, not an object.
            Assert.Equal("Connected to DI Server", (string)Ok(Call("settings", "testSapConnection", new { }, jwt)));
            UseDiServer("wrong");
            // Call is used without Ok because this call is expected to fail. The raw reply carries
            // succeed false and an error text.
            var refused = Call("settings", "testSapConnection", new { }, jwt);
            Assert.False((bool)refused["succeed"]);
            Assert.Contains("wrong company user name or password", (string)refused["error"]);
        }

        [Fact]
        public void CheckSapDbObjectsCreatesTheUserFieldsOnce()
        {
            Ok(Call("settings", "diServerCheckSapDbObjects", new { }, jwt));
            // A second check straight after the first must not add the fields again. The exact
            // three-code list below would show a duplicate.
            Ok(Call("settings", "diServerCheckSapDbObjects", new { }, jwt));
            var floats = Ok(Call("data", "marketingUdfsGet", new { type = "B" }, jwt));
            // The codes are sorted with ordinal comparison, so the order the server returns them
            // in does not matter. An extra or repeated field would break the equality.
            Assert.Equal(new[] { "U_VALRABEX_FGTCHR", "U_VALRABEX_TAXSATAX", "U_Weight" }, Values(floats, "Code").OrderBy(c => c, StringComparer.Ordinal));
            var settings = Ok(Call("avataxSettings", "get", new { }, jwt));
            // The fields made by the check must also appear in the code-field lists that the tax
            // settings offer.
            Assert.Contains("U_VALRABEX_VATID", Values(settings["CustomerCodeFields"], "Code"));
            Assert.Contains("U_VALRABEX_TAXCODE", Values(settings["ItemCodeFields"], "Code"));
        }

        [Fact]
        public void DataListsComeFromTheCompany()
        {
            var freights = Ok(Call("data", "additionalExpensesGet", new { }, jwt));
            Assert.Equal(new[] { "Freight", "Insurance", "Handling", "Sales Tax" }, Values(freights, "ExpnsName"));
            // Index 2 is Handling in the list above, so this checks the distribution rule that
            // comes with an expense.
            Assert.Equal("SALES", (string)freights[2]["OcrCode"]);
            var groups = Ok(Call("data", "bpGroupsGet", new { }, jwt));
            Assert.Equal(new[] { "100", "101" }, Values(groups, "GroupCode"));
            Assert.Equal(new[] { "Retail", "Wholesale" }, Values(groups, "GroupName"));
            var info = Ok(Call("data", "sapCompanyInfoGet", new { }, jwt));
            Assert.Equal("US", (string)info["Localization"]);
            Assert.True((bool)info["ManageFreights"]);
            Assert.Equal(1000230, (int)info["Version"]);
            // Pairs with the "B" list in CheckSapDbObjectsCreatesTheUserFieldsOnce: U_Weight is in
            // that list, so it must not show up here as well.
            var texts = Ok(Call("data", "marketingUdfsGet", new { type = "A" }, jwt));
            Assert.Contains("U_Route", Values(texts, "Code"));
            Assert.DoesNotContain("U_Weight", Values(texts, "Code"));
            Assert.Equal("Delivery route", (string)texts.First(x => (string)x["Code"] == "U_Route")["Name"]);
        }

        [Fact]
        public void ChooseFromListGivesTheCustomers()
        {
            var bps = Ok(Call("businessPartners", "chooseFromList", new { }, jwt));
            // Exactly six customer codes, in this order. Any change to what chooseFromList
            // returns, or its sort, fails here.
            Assert.Equal(new[] { "C10000", "C20000", "C30000", "C40000", "C50000", "C60000" }, Values(bps, "CardCode"));
            Assert.Equal("Lone Star Tools", (string)bps[3]["CardName"]);
        }

        [Fact]
        public void DashboardNamesTheDiServerCompany()
        {
            var stats = Ok(Call("dashboard", "getStats", new { }, jwt));
            Assert.Equal("DI Server", (string)stats["SAPInterface"]);
            Assert.Equal("SBODEMOUS", (string)stats["SAPCompanyDb"]);
        }

        [Fact]
        public void TaxSettingsGetCarriesTheSapLists()
        {
            var v = Ok(Call("avataxSettings", "get", new { }, jwt));
            Assert.True((bool)v["Settings"]["SapCompanyUsesBranches"]);
            Assert.Equal(new[] { "Seattle Branch", "Austin Branch" }, Values(v["Settings"]["FreightByBranch"], "BranchName"));
            Assert.Equal(4, v["Freights"].Count());
            Assert.Equal(new[] { "AVATAX", "EXEMPT", "SEATTLE" }, Values(v["SalesTaxes"], "Code"));
            // Element 2 is SEATTLE, and its tax types must come back in this order.
            Assert.Equal(new[] { "State", "County", "City" }, v["SalesTaxes"][2]["STA"].Select(s => (string)s["TypeName"]));
            Assert.Equal(new[] { "O1", "X0" }, Values(v["VatGroups"], "Code"));
            Assert.Equal(new[] { "Sales Region", "Department" }, Values(v["Dimensions"], "DimDesc"));
            Assert.Contains("U_CustRef", Values(v["CustomerCodeFields"], "Code"));
            Assert.Contains("U_Brand", Values(v["ItemCodeFields"], "Code"));
            Assert.Equal("US", (string)v["SapCompanyInfo"]["Localization"]);
        }

        [Fact]
        public void DocumentsFindNarrowsByEachFilter()
        {
            // Turns each found document into "type number" and keeps the server's order. The
            // assertions below therefore check both membership and order.
            Func<object, string[]> docs = f => Find("documentsFind", f).Select(d => (string)d["BaseDocTypeDesc"] + " " + (string)d["BaseDocNum"]).ToArray();
            // Every type flag is set, and drafts of type 13 are included. DocNumTo 0 puts no upper
            // limit, as the full list in the next assertion shows.
            var all = new { FindQuotations = true, FindSalesOrders = true, FindDeliveries = true, FindReturns = true, FindARInvoices = true, FindDraft = true, FindDraftType = "13",
                DocNumFrom = 0, DocNumTo = 0, BpCode = "", BpName = "", BpGroup = "" };
            // "A/R Invoice 1" appears twice, so the result is not de-duplicated by this name.
            Assert.Equal(new[] { "Quotation 1", "Quotation 2", "Quotation 3", "Sales Order 1", "Sales Order 2", "Sales Order 3", "Sales Order 5", "Sales Order 6", "Delivery 1", "Delivery 2", "Return 1", "A/R Invoice 1", "A/R Invoice 1" }, docs(all));
            // With only orders requested, the first row must carry the customer code, the group
            // name from the partner, the total and the due date.
            var one = Find("documentsFind", new { FindSalesOrders = true, DocNumFrom = 0, BpCode = "", BpName = "", BpGroup = "" })[0];
            Assert.Equal("C10000", (string)one["CardCode"]);
            Assert.Equal("Retail", (string)one["GroupName"]);
            Assert.Equal(498.0, (double)one["DocTotal"]);
            Assert.Equal(new DateTime(2025, 1, 25), (DateTime)one["BaseDocDueDate"]);
            // The base order filters are merged with f, so each assertion below changes only the
            // fields it names.
            Func<object, string[]> orders = f => docs(JObject.FromObject(new { FindSalesOrders = true, DocNumFrom = 0, BpCode = "", BpName = "", BpGroup = "" }).With(f));
            Assert.Equal(new[] { "Sales Order 2", "Sales Order 3", "Sales Order 5", "Sales Order 6" }, orders(new { PostingDateFrom = "2025-02-01" }));
            Assert.Equal(new[] { "Sales Order 1", "Sales Order 2" }, orders(new { PostingDateTo = "2025-02-03" }));
            Assert.Equal(new[] { "Sales Order 2" }, orders(new { PostingDoM = 3 }));
            Assert.Equal(new[] { "Sales Order 3" }, orders(new { DeliveryDateFrom = "2025-03-01" }));
            Assert.Equal(new[] { "Sales Order 1" }, orders(new { DeliveryDateTo = "2025-02-01" }));
            Assert.Equal(new[] { "Sales Order 2" }, orders(new { DeliveryDoM = 20 }));
            Assert.Equal(new[] { "Sales Order 2", "Sales Order 3", "Sales Order 5", "Sales Order 6" }, orders(new { DocNumFrom = 2 }));
            Assert.Equal(new[] { "Sales Order 1", "Sales Order 2" }, orders(new { DocNumTo = 2 }));
            Assert.Equal(new[] { "Sales Order 2" }, orders(new { BpCode = "C20000" }));
            Assert.Equal(new[] { "Sales Order 3" }, orders(new { BpName = "Star" }));
            Assert.Equal(new[] { "Sales Order 3" }, orders(new { BpGroup = "101" }));
            // Two free-form conditions with a {0} placeholder, given together. Only orders 1 and 3
            // are left.
            Assert.Equal(new[] { "Sales Order 1", "Sales Order 3" }, orders(new { Filter1 = "{0}.DocTotal > 400", Filter2 = "{0}.NumAtCard LIKE 'PO-%'" }));
            // Draft type 17 on its own gives just order 2's draft. Its name shows the base type
            // description, not a draft marker.
            Assert.Equal(new[] { "Sales Order 2" }, docs(new { FindDraft = true, FindDraftType = "17", DocNumFrom = 0, BpCode = "", BpName = "", BpGroup = "" }));

            // A server whose culture counts years in another calendar, or writes decimals with a comma, finds the same.
            var culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                // th-TH formats dates in the Thai Buddhist calendar, so a year written by the
                // culture would be off by 543. The posting-date filter must still select the same
                // orders.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("th-TH");
                Assert.Equal(new[] { "Sales Order 2", "Sales Order 3", "Sales Order 5", "Sales Order 6" }, orders(new { PostingDateFrom = "2025-02-01" }));
                // de-DE writes decimals with a comma. The invoice total must still come back as
                // the same double.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                Assert.Equal(262.94, (double)Find("documentsFind", new { FindARInvoices = true, DocNumFrom = 0, BpCode = "", BpName = "", BpGroup = "" })[0]["DocTotal"]);
            }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
        }

        [Fact]
        public void DocumentsForReconcileFindNarrowsByEachFilter()
        {
            // Merges the base filters with f like the orders helper above. Reconcile rows name
            // themselves through DocTypeDesc and DocNum, not the Base fields that documentsFind
            // uses.
            Func<object, string[]> docs = f => Find("documentsForReconcileFind", JObject.FromObject(new { DocNumFrom = 0, BpCode = "", BpName = "", BpGroup = "" }).With(f))
                .Select(d => (string)d["DocTypeDesc"] + " " + (string)d["DocNum"]).ToArray();
            Assert.Equal(new[] { "A/R Invoice 1", "A/R Invoice 2", "A/R Invoice 3", "A/R Credit Memo 1", "A/R Credit Memo 2", "A/R Down Payment 1" },
                docs(new { FindARInvoices = true, FindCancellationARInvoices = true, FindARCreditMemos = true, FindARDownPaymentInvoices = true }));
            // The cancellation flag alone returns invoice 3, which is still described as an A/R
            // Invoice.
            Assert.Equal(new[] { "A/R Invoice 3" }, docs(new { FindCancellationARInvoices = true }));
            var cancelled = Find("documentsForReconcileFind", new { FindCancellationARInvoices = true, DocNumFrom = 0, BpCode = "", BpName = "", BpGroup = "" })[0];
            // The cancelled document must carry SAPCancelled and the SAP total as reconcile
            // fields.
            Assert.True((bool)cancelled["SAPCancelled"]);
            Assert.Equal(1623.75, (double)cancelled["SAPTotalAmount"]);
            Assert.Equal(new[] { "A/R Invoice 2" }, docs(new { FindARInvoices = true, PostingDateFrom = "2025-02-01", PostingDateTo = "2025-02-10" }));
            Assert.Equal(new[] { "A/R Credit Memo 2" }, docs(new { FindARCreditMemos = true, DocNumFrom = 2, DocNumTo = 3 }));
            Assert.Equal(new[] { "A/R Credit Memo 1" }, docs(new { FindARCreditMemos = true, BpCode = "C20000" }));
            Assert.Equal(new[] { "A/R Invoice 1" }, docs(new { FindARInvoices = true, BpName = "Pine" }));
            // The group filter applies across both document types requested together.
            Assert.Equal(new[] { "A/R Credit Memo 2", "A/R Down Payment 1" }, docs(new { FindARCreditMemos = true, FindARDownPaymentInvoices = true, BpGroup = "101" }));
            Assert.Equal(new[] { "A/R Invoice 2" }, docs(new { FindARInvoices = true, Filter1 = "{0}.DocStatus = 'C'" }));
            Assert.Equal(new[] { "A/R Invoice 1", "A/R Invoice 2", "A/R Credit Memo 2" }, docs(new { FindARInvoices = true, FindARCreditMemos = true, Filter1 = "{0}.DocTotal > 50" }));
        }

        [Fact]
        public void BpAddressesFindNarrowsByEachFilter()
        {
            // Keys each address as code/name/type and sorts them ordinally, so the server's order
            // does not matter.
            Func<object, string[]> find = f => Ok(Call("addresses", "bpAddressesFind", new { filters = f }, jwt))
                .Select(a => (string)a["BPCode"] + "/" + (string)a["AddressName"] + "/" + (string)a["AddressType"]).OrderBy(a => a, StringComparer.Ordinal).ToArray();
            // An empty filter object gives all 13 addresses.
            Assert.Equal(13, find(new { }).Length);
            // Single throws unless exactly one address matches all three filters, so this also
            // checks that the filters combine.
            var first = Ok(Call("addresses", "bpAddressesFind", new { filters = new { BpCode = "C10000", AddressType = "S", City = "Seattle" } }, jwt)).Single();
            Assert.Equal("400 Pine St", (string)first["Street"]);
            Assert.Equal("Retail", (string)first["GroupName"]);
            Assert.Equal(1, (int)first["RowNum"]);
            Assert.Equal(new[] { "C10000/LA Kiosk/S", "C10000/Main Office/B", "C10000/Seattle Store/S" }, find(new { BpName = "Pine" }));
            Assert.Equal(new[] { "C30000/Head Office/B", "C30000/Warehouse/S" }, find(new { BpGroup = "101", State = "NY" }));
            Assert.Equal(new[] { "C10000/LA Kiosk/S", "C20000/Dock/S" }, find(new { BpType = "C", AddressType = "S", ZipCode = "90012" }));
            Assert.Equal(new[] { "C50000/Toronto Office/S" }, find(new { TaxCode = "EXEMPT", Country = "CA" }));
            Assert.Equal(new[] { "C30000/Warehouse/S" }, find(new { AddressName = "Warehouse", Street = "33rd" }));
            // This cutoff still returns all 13 addresses.
            Assert.Equal(13, find(new { NotValidatedSince = "2025-01-01" }).Length);
        }
    }

    /// <summary>
    /// Repeats four lookups with the HANA database type. This shows that the queries built for HANA
    /// return the same rows as those built for SQL Server.
    /// </summary>
    [Collection("Api")]
    public class DiServerHanaTests : IDisposable
    {
        /// <summary>
        /// Constructing the instance logs in and saves the SQL Server settings. Disposing it
        /// restores Service Layer.
        /// </summary>
        private readonly DiServerTests sqlServer = new DiServerTests();

        public void Dispose() { sqlServer.Dispose(); }

        [Fact]
        public void HanaQueriesFindTheSameRows()
        {
            // Overwrites only the connection details, with the same password and the HANA type.
            sqlServer.UseDiServer("manager1", "dst_HANADB");
            // The test methods are called as plain methods, so their assertions run against the
            // HANA settings. The first failure stops the rest.
            sqlServer.DocumentsFindNarrowsByEachFilter();
            sqlServer.DocumentsForReconcileFindNarrowsByEachFilter();
            sqlServer.BpAddressesFindNarrowsByEachFilter();
            sqlServer.TaxSettingsGetCarriesTheSapLists();
        }
    }

    internal static class JsonMerge
    {
        /// <summary>
        /// Merges the properties of more into target in place and returns target for chaining.
        /// Fields in more override those of the same name in target.
        /// </summary>
        public static JObject With(this JObject target, object more)
        {
            target.Merge(JObject.FromObject(more));
            return target;
        }
    }
}
