using Avatax.Biz;
using Newtonsoft.Json.Linq;
using Xunit;
using static Avatax.Tests.ApiTests;

namespace Avatax.Tests
{
    /// <summary>Sign-in, users and settings through the controllers.</summary>
    [Collection("Api")]
    public class AccountTests
    {
        private static void AssertSucceed(JObject reply)
        {
            Assert.True((bool)reply["succeed"], (string)reply["error"]);
        }

        [Fact]
        public void UsersAreAddedFoundUpdatedAndDeleted()
        {
            string jwt = Login();
            AssertSucceed(Call("users", "add", new { item = new { Id = "Ann@Example.com", DisplayName = "Ann", Password = "ann1" } }, jwt));
            AssertSucceed(Call("users", "add", new { item = new { Id = "bob@example.com", DisplayName = "Bob", Password = "bob1" } }, jwt));
            var again = Call("users", "add", new { item = new { Id = "bob@example.com", DisplayName = "Bob", Password = "bob1" } }, jwt);
            Assert.False((bool)again["succeed"]);
            Assert.Equal("A user is already registered with the e-mail 'bob@example.com'", (string)again["error"]);

            var found = Call("users", "find", new { filters = new { id = "example.com", skip = "0", take = "10" } }, jwt);
            AssertSucceed(found);
            Assert.Contains(found["value"], u => (string)u["Id"] == "ann@example.com");
            Assert.DoesNotContain(found["value"], u => (string)u["Id"] == AdminEmail);

            AssertSucceed(Call("users", "update", new { item = new { Id = "ann@example.com", DisplayName = "Ann B", Password = "ann2", Active = true } }, jwt));
            var ann = Call("users", "getOne", new { id = "ann@example.com" }, jwt);
            AssertSucceed(ann);
            Assert.Equal("Ann B", (string)ann["value"]["DisplayName"]);
            Assert.Equal("", (string)ann["value"]["Password"]);

            AssertSucceed(Call("users", "delete", new { id = "bob@example.com" }, jwt));
            var gone = Call("users", "getOne", new { id = "bob@example.com" }, jwt);
            Assert.False((bool)gone["succeed"]);
            Assert.Equal("User bob@example.com not found", (string)gone["error"]);
        }

        [Fact]
        public void ChangedPasswordWithCapitalsSignsIn()
        {
            string jwt = Login();
            AssertSucceed(Call("users", "add", new { item = new { Id = "carl@example.com", DisplayName = "Carl", Password = "Carl1" } }, jwt));
            string carl = Login("carl@example.com", "Carl1");
            var wrong = Call("users", "passwordChange", new { password = "nope1", newPassword = "NewPass9" }, carl);
            Assert.Equal("Wrong actual password", (string)wrong["error"]);
            AssertSucceed(Call("users", "passwordChange", new { password = "Carl1", newPassword = "NewPass9" }, carl));
            Login("carl@example.com", "NewPass9");
            Assert.False((bool)Call("auth", "login", new { email = "carl@example.com", password = "Carl1" })["succeed"]);
        }

        [Fact]
        public void WrongPasswordsCountAndTheTenthBlocks()
        {
            string jwt = Login();
            AssertSucceed(Call("users", "add", new { item = new { Id = "dan@example.com", DisplayName = "Dan", Password = "dan1" } }, jwt));
            for (int i = 1; i < 10; i++)
                Assert.Equal("Invalid User Password combination", (string)Call("auth", "login", new { email = "dan@example.com", password = "bad1" })["error"]);
            Assert.Equal(9, (int)Call("users", "getOne", new { id = "dan@example.com" }, jwt)["value"]["FailedLoginCount"]);
            Assert.Equal("Invalid User Password combination. User is now blocked", (string)Call("auth", "login", new { email = "dan@example.com", password = "bad1" })["error"]);
            Assert.Equal("The user is blocked", (string)Call("auth", "login", new { email = "dan@example.com", password = "dan1" })["error"]);
        }

        [Fact]
        public void TokenValidateRenewsTheSession()
        {
            string jwt = Login();
            var reply = Call("auth", "tokenValidate", new { jwt });
            AssertSucceed(reply);
            Assert.Equal(AdminEmail, (string)reply["value"]["Id"]);
            AssertSucceed(Call("users", "getOne", new { id = AdminEmail }, (string)reply["jwt"]));
            Assert.Equal("Session token invalid signature", (string)Call("users", "getOne", new { id = AdminEmail }, jwt + "x")["Message"]);
        }

        [Fact]
        public void SettingsAreReadAndSaved()
        {
            string jwt = Login();
            var settings = Call("settings", "get", new { }, jwt);
            AssertSucceed(settings);
            Assert.Equal("ServiceLayer", (string)settings["value"]["SapInterface"]);

            AssertSucceed(Call("settings", "save", new { data = new { Id = "1", SapInterface = "DIServer", ServiceLayer = new { URI = "http://127.0.0.1:1/b1s/v1" } } }, jwt));
            settings = Call("settings", "get", new { }, jwt);
            Assert.Equal("DIServer", (string)settings["value"]["SapInterface"]);
            Assert.Equal("http://127.0.0.1:1/b1s/v1", (string)settings["value"]["ServiceLayer"]["URI"]);

            AssertSucceed(Call("settings", "diServerSettingsSave", new { item = new { DatabaseName = "SBODEMO", CompanyUsername = "manager", DataBaseType = "dst_HANADB" } }, jwt));
            var di = Call("settings", "diServerSettingsGet", new { }, jwt);
            AssertSucceed(di);
            Assert.Equal("SBODEMO", (string)di["value"]["DatabaseName"]);
            Assert.Equal("dst_HANADB", (string)di["value"]["DataBaseType"]);
        }

        [Fact]
        public void TaxSettingsSaveKeepsItsFlagRules()
        {
            string jwt = Login();
            var refused = Call("avataxSettings", "save", new { data = new { Id = "1", UseFreightByBranch = true, SapCompanyUsesBranches = false } }, jwt);
            Assert.Equal("SAP Company don't have branches enabled. Can't use freight by branches", (string)refused["error"]);
            refused = Call("avataxSettings", "save", new { data = new { Id = "1", TaxResultToDocumentAs = "SAPExternalTax", VATEuropeEnabled = true } }, jwt);
            Assert.Equal("Can't use Calculation Mode external when VAT Europe is enabled", (string)refused["error"]);

            AssertSucceed(Call("avataxSettings", "save", new { data = new { Id = "1", CompanyCode = "ACME", TaxResultToDocumentAs = "AdditionalExpense" } }, jwt));
            var stored = (AvataxSettings)AvataxSettings.GetBasicSettings().returnObject;
            Assert.Equal("ACME", stored.CompanyCode);
        }

        [Fact]
        public void EchoReturnsTheBodyAndMissingParametersAreNamed()
        {
            Assert.Equal("{\"a\":1}", (string)JToken.Parse(PostText("echo", "{\"a\":1}")));
            var reply = Call("users", "add", new { }, Login());
            Assert.False((bool)reply["succeed"]);
            Assert.Equal("Parameter item missing", (string)reply["error"]);
        }
    }
}
