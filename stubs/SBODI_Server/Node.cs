// Stand-in for SAP Business One's DI Server COM client (SBODI_Server.Node), which is not served:
// it posts the SOAP text to the DI Server endpoint of the SAP stand-in (stubs/sap), whose address
// comes from the app setting "sapDiServerUrl".
using System.Configuration;
using System.Net;
using System.Text;

namespace SBODI_Server
{
    public class Node
    {
        public string Interact(string soap)
        {
            return Post(soap, "");
        }

        public string BatchInteract(string soap)
        {
            return Post(soap, "?batch=1");
        }

        private static string Post(string soap, string query)
        {
            using (var client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = "text/xml; charset=utf-8";
                return client.UploadString(ConfigurationManager.AppSettings["sapDiServerUrl"] + query, soap);
            }
        }
    }
}
