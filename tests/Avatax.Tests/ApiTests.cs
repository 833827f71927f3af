using System.Net.Http;
using System.Text;
using System.Web.Http;
using Avatax.WebApi;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Avatax.Tests
{
    [Collection("Api")]
    public class ApiTests
    {
        public const string AdminEmail = "admin@example.com";
        public const string AdminPassword = "Admin123";

        // Posts a body to a controller of the API as the program registers it, in memory.
        public static JObject Post(string controller, string body, string jwt = null)
        {
            return JObject.Parse(PostText(controller, body, jwt));
        }

        public static string PostText(string controller, string body, string jwt = null)
        {
            var config = new HttpConfiguration();
            WebApiConfig.Register(config);
            using (var server = new HttpServer(config))
            using (var client = new HttpClient(server))
            {
                if (jwt != null) client.DefaultRequestHeaders.Add("Authorization", "Bearer " + jwt);
                var reply = client.PostAsync("http://localhost/" + controller, new StringContent(body, Encoding.UTF8, "application/json")).Result;
                return reply.Content.ReadAsStringAsync().Result;
            }
        }

        // Calls a method of a controller with its params, signed in with the given token.
        public static JObject Call(string controller, string method, object parameters, string jwt = null)
        {
            var body = new JObject { ["method"] = method, ["lng"] = "en", ["params"] = JToken.FromObject(parameters) };
            return Post(controller, body.ToString(), jwt);
        }

        public static JToken Ok(JObject reply)
        {
            Assert.True((bool)reply["succeed"], (string)reply["error"]);
            return reply["value"];
        }

        // The tax settings the tax, run and reconcile tests use: the tax goes into the "Sales Tax" expense (4).
        public static void SaveTaxSettings(string jwt, string company = "DEMO")
        {
            Ok(Call("avataxSettings", "save", new { data = new { Id = "1", SecurityType = "ByAccountLicense", AccountId = "1100", LicenseKey = "KEY1",
                CompanyCode = company, AvataxTaxCode = "AVATAX", AvataxExemptTaxCode = "EXEMPT", ExemptionMode = "SAP", Freight = "4" } }, jwt));
        }

        public static string Login(string email = AdminEmail, string password = AdminPassword)
        {
            var reply = Call("auth", "login", new { email, password });
            Assert.True((bool)reply["succeed"], (string)reply["error"]);
            return (string)reply["jwt"];
        }

        [Fact]
        public void LoginAsSeededAdminGivesProfileAndToken()
        {
            var reply = Call("auth", "login", new { email = AdminEmail, password = AdminPassword });
            Assert.True((bool)reply["succeed"], (string)reply["error"]);
            Assert.Equal(AdminEmail, (string)reply["value"]["Id"]);
            Assert.Equal("", (string)reply["value"]["Password"]);
            Assert.False(string.IsNullOrEmpty((string)reply["jwt"]));
        }

        [Fact]
        public void PingAnswersApiActive()
        {
            var reply = Post("ping", "{}");
            Assert.True((bool)reply["succeed"]);
            Assert.Equal("API active", (string)reply["value"]);
        }
    }
}
