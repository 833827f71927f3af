using Newtonsoft.Json.Linq;
using Xunit;
using static Avatax.Tests.ApiTests;

namespace Avatax.Tests
{
    /// <summary>The tax service jobs: connection test and one-address validation.</summary>
    [Collection("Api")]
    public class TaxServiceTests
    {
        [Fact]
        public void ConnectionTestNeedsBothCredentials()
        {
            string jwt = Login();
            Assert.True((bool)Call("avataxSettings", "save", new { data = new { Id = "1", SecurityType = "ByAccountLicense", AccountId = "1100", LicenseKey = "KEY1" } }, jwt)["succeed"]);
            var reply = Call("avataxSettings", "testConnection", new { }, jwt);
            Assert.True((bool)reply["succeed"], (string)reply["error"]);

            Call("avataxSettings", "save", new { data = new { Id = "1", SecurityType = "ByUserPassword", UserName = "", Password = "" } }, jwt);
            reply = Call("avataxSettings", "testConnection", new { }, jwt);
            Assert.False((bool)reply["succeed"]);
            Assert.Equal("Cannot authenticate, check your credentials", (string)reply["error"]);
        }
    }
}
