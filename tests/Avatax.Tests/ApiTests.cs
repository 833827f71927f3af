using System.Net.Http;
using System.Text;
using System.Web.Http;
using Avatax.WebApi;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Avatax.Tests
{
    public class ApiTests
    {
        // Posts a body to a controller of the API as the program registers it, in memory.
        public static JObject Post(string controller, string body)
        {
            var config = new HttpConfiguration();
            WebApiConfig.Register(config);
            using (var server = new HttpServer(config))
            using (var client = new HttpClient(server))
            {
                var reply = client.PostAsync("http://localhost/" + controller, new StringContent(body, Encoding.UTF8, "application/json")).Result;
                return JObject.Parse(reply.Content.ReadAsStringAsync().Result);
            }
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
