/*
 * Checks the tax-service actions of the app's API: the connection test under account-license
 * credentials and under blank user-password credentials, and address validation for a US address,
 * a Canadian one and a US one that cannot be found. Each test saves the AvaTax settings through
 * avataxSettings/save before calling the action. The address test runs inside a DiServerTests
 * instance and uses its token.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static Avatax.Tests.ApiTests;

namespace Avatax.Tests
{
    /// <summary>The tax service jobs: connection test and one-address validation (in DI Server mode).</summary>
    [Collection("Api")]
    public class TaxServiceTests
    {
        [Fact]
        public void ConnectionTestNeedsBothCredentials()
        {
            string jwt = Login();
            Assert.True((bool)Call("avataxSettings", "save", new { data = new { Id = "1", SecurityType = "ByAccountLicense", AccountId = "1100", LicenseKey = "KEY1" } }, jwt)["succeed"]);
            var reply = Call("avataxSettings", "testConnection", new { }, jwt);
            // On failure, the reply's error text becomes the assertion message.
            Assert.True((bool)reply["succeed"], (string)reply["error"]);

            // This save's reply is not checked. The blank user name and password are what the next
            // call must refuse.
            Call("avataxSettings", "save", new { data = new { Id = "1", SecurityType = "ByUserPassword", UserName = "", Password = "" } }, jwt);
            reply = Call("avataxSettings", "testConnection", new { }, jwt);
            Assert.False((bool)reply["succeed"]);
            Assert.Equal("Cannot authenticate, check your credentials", (string)reply["error"]);
        }

        [Fact]
        public void AddressValidateResolvesUsAddressesOnly()
        {
            using (var di = new DiServerTests())
            {
                Assert.True((bool)Call("avataxSettings", "save", new { data = new { Id = "1", SecurityType = "ByAccountLicense", AccountId = "1100", LicenseKey = "KEY1" } }, di.jwt)["succeed"]);
                // Asserts only that the call itself succeeded. Whether the address was accepted is
                // in the Status and Result of the returned value.
                Func<string, string, string, string, JToken> validate = (street, city, zip, country) =>
                {
                    var reply = Call("addresses", "addressValidate", new { item = new { Street = street, City = city, State = "WA", ZipCode = zip, Country = country } }, di.jwt);
                    Assert.True((bool)reply["succeed"], (string)reply["error"]);
                    return reply["value"];
                };
                // Lowercase input and a ZIP+4 code come back normalised: an abbreviated,
                // capitalised street, a five-digit ZIP, and coordinates as strings.
                var v = validate("400 pine street", "seattle", "98101-1234", "US");
                Assert.Equal(new[] { "Succeed", "Address validated", "400 Pine St", "Seattle", "WA", "98101", "US", "47.610150", "-122.334430" },
                    new[] { "Status", "Result", "ValidStreet", "ValidCity", "ValidState", "ValidZipCode", "ValidCountry", "ValidLatitude", "ValidLongitude" }.Select(f => (string)v[f]));
                v = validate("100 King St W", "Toronto", "M5H 1J9", "CA");
                // The Canadian address still gives succeed true; the refusal is carried in Status
                // and Result.
                Assert.Equal("Error: Not US address. Validation is available only for US addresses.", v["Status"] + ": " + v["Result"]);
                v = validate("1 Nowhere Rd", "Springfield", "99999", "US");
                // The double space shows that Result itself begins with a space after "Error: ".
                Assert.Equal("Error:  The address could not be found", v["Status"] + ": " + v["Result"]);
            }
        }
    }
}
