/*
 * Holds DI Server login settings and turns them into a SOAP Login request. SOAPGet takes the
 * envelope from SOAPHelpers, then appends one child element per setting under a Login element. The
 * constructor's empty-string defaults mean each element gets text even when a setting was never
 * filled. The two SAP enums are written to JSON by member name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

using SAPbobsCOM;

using System.Xml;

namespace Avatax.Biz.Models
{
    public class DIServerSettingsModel
    {
        public string DatabaseServer { get; set; }
        public string DatabaseName { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public BoDataServerTypes DataBaseType { get; set; }
        public string DatabaseUsername { get; set; }
        public string DatabasePassword { get; set; }
        public string CompanyUsername { get; set; }
        public string CompanyPassword { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public BoSuppLangs Language { get; set; }
        public string LicenseServer { get; set; }
        public string LicenseServerPort { get; set; }

        public XmlDocument SOAPGet()
        {
            var result = new XmlDocument();

            // common soap
            var soap = DIServer.SOAPHelpers.BuildSAPSOAPBaseObjectStructure(result, null, false);
            // Login is placed in the DIS namespace with the env prefix; the child elements below
            // are created with an empty namespace URI instead of inheriting it.
            var loginSOAP = soap.AppendChild(result.CreateNode(XmlNodeType.Element, "env", "Login", "http://www.sap.com/SBO/DIS"));
            loginSOAP.AppendChild(result.CreateNode(XmlNodeType.Element, "DatabaseServer", "")).InnerText = this.DatabaseServer;
            loginSOAP.AppendChild(result.CreateNode(XmlNodeType.Element, "DatabaseName", "")).InnerText = this.DatabaseName;
            // The text is the enum member name, for example dst_MSSQL2012 for the constructor
            // default.
            loginSOAP.AppendChild(result.CreateNode(XmlNodeType.Element, "DatabaseType", "")).InnerText = this.DataBaseType.ToString();
            loginSOAP.AppendChild(result.CreateNode(XmlNodeType.Element, "DatabaseUsername", "")).InnerText = this.DatabaseUsername;
            loginSOAP.AppendChild(result.CreateNode(XmlNodeType.Element, "DatabasePassword", "")).InnerText = this.DatabasePassword;
            loginSOAP.AppendChild(result.CreateNode(XmlNodeType.Element, "CompanyUsername", "")).InnerText = this.CompanyUsername;
            loginSOAP.AppendChild(result.CreateNode(XmlNodeType.Element, "CompanyPassword", "")).InnerText = this.CompanyPassword;
            // Language is left out of the request only when its underlying value is zero;
            // otherwise its member name, such as ln_English by default, is sent.
            if (this.Language != 0)
                loginSOAP.AppendChild(result.CreateNode(XmlNodeType.Element, "Language", "")).InnerText = this.Language.ToString();
            // A port is joined with a colon when present: LicenseServer "srv" and port "40000"
            // give "srv:40000", while an empty port sends "srv" alone.
            loginSOAP.AppendChild(result.CreateNode(XmlNodeType.Element, "LicenseServer", "")).InnerText =
                string.IsNullOrEmpty(this.LicenseServerPort) ? this.LicenseServer : this.LicenseServer + ":" + this.LicenseServerPort;
            return result;
        }

        /// <summary>
        /// Strings start empty rather than null, so SOAPGet writes empty elements for unset values
        /// instead of failing or skipping them.
        /// </summary>
        public DIServerSettingsModel()
        {
            this.DatabaseServer = "";
            this.DatabaseName = "";
            this.DataBaseType = BoDataServerTypes.dst_MSSQL2012;
            this.DatabaseUsername = "";
            this.DatabasePassword = "";
            this.CompanyUsername = "";
            this.CompanyPassword = "";
            this.Language = BoSuppLangs.ln_English;
            this.LicenseServer = "";
            this.LicenseServerPort = "";
        }
    }
}
