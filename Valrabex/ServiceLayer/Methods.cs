/*
 * Wraps SAP Business One Service Layer REST calls around one login session. GetConnection reuses a
 * live session or posts Login, then keeps the returned session id, the cookies and an expiry time.
 * Get, Post, Patch and Delete go through Call, which goes through Send. Send adds the session
 * cookie and any configured extra headers, and turns HTTP errors and exceptions into a failed
 * FunctionResult. Get also follows paging links until the collection is complete. The caller must
 * get a session first and pass it to every later call.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Valrabex.Common;
using Valrabex.ServiceLayer.Models;

namespace Valrabex.ServiceLayer.Models
{
    /// <summary>A Service Layer session: its cookie, whom it belongs to and when it lapses.</summary>
    public class SessionData
    {
        public string SessionId { get; set; }
        public string Cookie { get; set; }
        public string CompanyDB { get; set; }
        public string UserName { get; set; }
        public string URI { get; set; }
        public DateTime Expires { get; set; }
    }

    public class LoginReq
    {
        public string CompanyDB { get; set; }
        public string Password { get; set; }
        public string UserName { get; set; }
    }

    public class ServiceLayerSettingsModel
    {
        public string URI { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string CompanyDB { get; set; }
        public string HeaderKey1 { get; set; }
        public string HeaderValue1 { get; set; }
        public string HeaderKey2 { get; set; }
        public string HeaderValue2 { get; set; }
    }
}

namespace Valrabex.ServiceLayer
{
    /// <summary>Calls to SAP Business One's Service Layer (REST, OData) over one session.</summary>
    public static class Methods
    {
        // The session's cookie goes out with each call as given; a cookie store of the client
        // itself would put the last login's cookie in its place.
        private static readonly HttpClient client = new HttpClient(new HttpClientHandler { UseCookies = false });

        /// <summary>
        /// Hands back the given session while it is alive and belongs to the same company and user,
        /// otherwise logs in and hands back a new one.
        /// </summary>
        public static async Task<FunctionResult> GetConnection(ServiceLayerSettingsModel settings, SessionData session, LoginReq login)
        {
            var fr = new FunctionResult();
            // A session is reused only if it has not expired and matches the settings URI and the
            // login's company and user; if any of these differ, a new login is made.
            if (session != null && session.Expires > DateTime.Now && session.URI == settings.URI
                && session.CompanyDB == login.CompanyDB && session.UserName == login.UserName)
            {
                fr.SetSucceed(session);
                return fr;
            }
            // A null session means the login request carries no Cookie header.
            fr = await Send(settings, null, HttpMethod.Post, "Login", JsonConvert.SerializeObject(login));
            if (!fr.succeed) return fr;
            // Send returns the reply body as Item1 and the joined session cookies as Item2.
            var reply = (Tuple<string, string>)fr.returnObject;
            var json = JObject.Parse(reply.Item1);
            // If the reply has no SessionTimeout, 30 minutes is used. Expiry is set one minute
            // early, so a timeout of 30 gives 29 minutes and the session is replaced before the
            // service drops it.
            var timeout = json["SessionTimeout"] == null ? 30 : (int)json["SessionTimeout"];
            fr.SetSucceed(new SessionData
            {
                SessionId = json["SessionId"].ToString(),
                Cookie = reply.Item2,
                CompanyDB = login.CompanyDB,
                UserName = login.UserName,
                URI = settings.URI,
                Expires = DateTime.Now.AddMinutes(timeout - 1)
            });
            return fr;
        }

        /// <summary>
        /// A collection comes in pages (odata.nextLink); its callers read only "value", so the pages
        /// are fetched and joined into one reply.
        /// </summary>
        public static async Task<FunctionResult> Get(ServiceLayerSettingsModel settings, SessionData session, string query)
        {
            var fr = await Call(settings, session, HttpMethod.Get, query, null);
            // A failure, or a reply that is not a JSON object (such as a plain count or an empty
            // body), is returned as it is.
            if (!fr.succeed || !fr.returnObject.ToString().TrimStart().StartsWith("{")) return fr;
            // Dates are left as text so the merged reply writes them back exactly as the service
            // sent them.
            var json = Parse(fr.returnObject.ToString());
            if (NextLink(json) == null) return fr;
            // Each page's next link goes through Call, which puts the settings URI in front of it.
            // The "value" arrays are appended in order, so three pages of 20 give one "value" of
            // 60.
            for (var page = json; NextLink(page) != null;)
            {
                var more = await Call(settings, session, HttpMethod.Get, NextLink(page), null);
                // If any later page fails, that failure is returned and the pages already fetched
                // are dropped.
                if (!more.succeed) return more;
                page = Parse(more.returnObject.ToString());
                ((JArray)json["value"]).Merge(page["value"]);
            }
            // Both link names are removed so callers never see a link to a page that is already
            // included.
            json.Remove("odata.nextLink");
            json.Remove("@odata.nextLink");
            // The merged result is a compact JSON string, the same type a single-page reply
            // carries.
            fr.SetSucceed(json.ToString(Formatting.None));
            return fr;
        }

        private static JObject Parse(string text)
        {
            return JObject.Load(new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None });
        }

        private static string NextLink(JObject page)
        {
            // The link may come under either name; the first one present is used.
            return (string)(page["odata.nextLink"] ?? page["@odata.nextLink"]);
        }

        public static Task<FunctionResult> Post(ServiceLayerSettingsModel settings, SessionData session, string path, string body)
        {
            return Call(settings, session, HttpMethod.Post, path, body);
        }

        public static Task<FunctionResult> Patch(ServiceLayerSettingsModel settings, SessionData session, string path, string body)
        {
            return Call(settings, session, new HttpMethod("PATCH"), path, body);
        }

        public static Task<FunctionResult> Delete(ServiceLayerSettingsModel settings, SessionData session, string path)
        {
            return Call(settings, session, HttpMethod.Delete, path, null);
        }

        private static async Task<FunctionResult> Call(ServiceLayerSettingsModel settings, SessionData session, HttpMethod method, string path, string body)
        {
            var fr = await Send(settings, session, method, path, body);
            // Only the body text is kept; callers of Call never see the cookies.
            if (fr.succeed) fr.returnObject = ((Tuple<string, string>)fr.returnObject).Item1;
            return fr;
        }

        // Sends one request; a success carries the reply text and the session cookie it set, a
        // failure the service's error message.
        private static async Task<FunctionResult> Send(ServiceLayerSettingsModel settings, SessionData session, HttpMethod method, string path, string body)
        {
            var fr = new FunctionResult();
            try
            {
                var request = new HttpRequestMessage(method, settings.URI.TrimEnd('/') + "/" + path);
                if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                if (session != null) request.Headers.Add("Cookie", session.Cookie);
                // Headers with an empty key are skipped; values are added without format checks.
                if (!string.IsNullOrEmpty(settings.HeaderKey1)) request.Headers.TryAddWithoutValidation(settings.HeaderKey1, settings.HeaderValue1);
                if (!string.IsNullOrEmpty(settings.HeaderKey2)) request.Headers.TryAddWithoutValidation(settings.HeaderKey2, settings.HeaderValue2);
                using (var response = await client.SendAsync(request))
                {
                    // The body is read before the status check so an error reply can supply its
                    // message.
                    var text = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        fr.SetFailed(ErrorMessage(text, response.ReasonPhrase));
                        return fr;
                    }
                    // Each Set-Cookie keeps only its name=value part before the first ';'. The
                    // parts are joined with "; " into one Cookie header value, such as
                    // "B1SESSION=abc; ROUTEID=.node1".
                    var cookies = response.Headers.Contains("Set-Cookie")
                        ? string.Join("; ", System.Linq.Enumerable.Select(response.Headers.GetValues("Set-Cookie"), c => c.Split(';')[0]))
                        : null;
                    fr.SetSucceed(Tuple.Create(text, cookies));
                    return fr;
                }
            }
            catch (Exception ex)
            {
                // Network errors, timeouts and malformed URIs all become a failure carrying the
                // exception message.
                fr.SetFailed(ex);
                return fr;
            }
        }

        private static string ErrorMessage(string text, string fallback)
        {
            try
            {
                // The service nests the text under error.message, either as an object whose
                // "value" holds it or as the message itself.
                var message = JObject.Parse(text)["error"]["message"];
                return message.Type == JTokenType.Object ? message["value"].ToString() : message.ToString();
            }
            catch (Exception)
            {
                // A body that is not JSON, or has another shape, is returned raw; an empty body
                // falls back to the HTTP reason phrase.
                return string.IsNullOrEmpty(text) ? fallback : text;
            }
        }
    }
}
