/*
 * Wraps single DI Server commands, each as one request and reply. Every command method puts the
 * session ID from a Session obtained at login into a SOAP envelope. Some build the envelope by
 * string concatenation and send it through Interact; others build a batch Envelopes document with
 * SOAPHelpers and send it through BatchInteract. Each then parses the reply, runs
 * SOAPHelpers.HasErrors and returns the parsed reply document on success. Exceptions are caught
 * and turned into a failed FunctionResult, so callers test succeed instead of catching, and each
 * call creates its own SBODI_Server.Node.
 */
using SAPbobsCOM;

namespace Avatax.Biz.DIServer
{
    public class Methods
    {
        /// <summary>
        /// Returns an empty document skeleton with containers for lines, additional expenses and
        /// special lines. Each call parses a new XmlDocument, so changes made to one returned
        /// skeleton do not carry over to the next.
        /// </summary>
        public static System.Xml.XmlDocument GetBlankDocumentTemplate ()
        {
            System.Xml.XmlDocument template = new System.Xml.XmlDocument ();
            template.LoadXml ( "<Document><DocumentLines></DocumentLines>" +
                              "<DocumentAdditionalExpenses></DocumentAdditionalExpenses>" +
                              "<DocumentSpecialLines></DocumentSpecialLines></Document>" );
            return template;
        }
        /// <summary>
        /// Sends a Logout command for the session's ID, which is concatenated into the header as
        /// raw text. On success the result carries the parsed reply document; a null session throws
        /// inside the try and comes back as a failed result.
        /// </summary>
        public static Valrabex.Common.FunctionResult Logout ( Session session )
        {
            Valrabex.Common.FunctionResult funcResult = new Valrabex.Common.FunctionResult ();
            try
            {
                string soap = "<?xml version=\"1.0\" encoding=\"UTF-16\"?>" +
                                "<env:Envelope xmlns:env=\"http://schemas.xmlsoap.org/soap/envelope/\">" +
                                "<env:Header><SessionID>" + session.SessionID + "</SessionID></env:Header>" +
                                "<env:Body>" +
                                    "<dis:Logout xmlns:dis=\"http://www.sap.com/SBO/DIS\">" +
                                    "</dis:Logout>" +
                                "</env:Body></env:Envelope>";

                SBODI_Server.Node SAPServer = new SBODI_Server.Node ();

                System.Xml.XmlDocument responseDoc = new System.Xml.XmlDocument ();

                // Interact takes one envelope string and returns the reply as a string; LoadXml
                // throws on a reply that is not well-formed XML, and the catch reports that.
                responseDoc.LoadXml ( SAPServer.Interact ( soap ) );

                funcResult = SOAPHelpers.HasErrors ( responseDoc );
                if ( !funcResult.succeed ) return funcResult;

                // SetSucceed stores the reply document itself, so any values the server returned
                // are read from it.
                funcResult.SetSucceed ( responseDoc );
                return funcResult;
            }
            catch ( System.Exception err )
            {
                funcResult.SetFailed ( err );
                return funcResult;
            }
        }
        /// <summary>
        /// Sends AddObject with the caller's document as its payload. xml.InnerXml is the markup of
        /// the document's children, so the root element itself, for example the Document element
        /// that GetBlankDocumentTemplate produces, becomes the direct child of dis:AddObject.
        /// </summary>
        public static Valrabex.Common.FunctionResult AddObject ( Session session, System.Xml.XmlDocument xml )
        {
            Valrabex.Common.FunctionResult funcResult = new Valrabex.Common.FunctionResult ();
            try
            {
                string soap = "<?xml version=\"1.0\" encoding=\"UTF-16\"?>" +
                                "<env:Envelope xmlns:env=\"http://schemas.xmlsoap.org/soap/envelope/\">" +
                                "<env:Header><SessionID>" + session.SessionID + "</SessionID></env:Header>" +
                                "<env:Body>" +
                                    "<dis:AddObject xmlns:dis=\"http://www.sap.com/SBO/DIS\">" +
                                    xml.InnerXml +
                                    "</dis:AddObject>" +
                                "</env:Body></env:Envelope>";

                SBODI_Server.Node SAPServer = new SBODI_Server.Node ();

                System.Xml.XmlDocument responseDoc = new System.Xml.XmlDocument ();

                responseDoc.LoadXml ( SAPServer.Interact ( soap ) );

                funcResult = SOAPHelpers.HasErrors ( responseDoc );
                if ( !funcResult.succeed ) return funcResult;

                funcResult.SetSucceed ( responseDoc );
                return funcResult;
            }
            catch ( System.Exception err )
            {
                funcResult.SetFailed ( err );
                return funcResult;
            }
        }
        /// <summary>
        /// Closes the object of the given type and DocEntry. Both values go in as text, so
        /// objectType "T" and docEntry "42" give the payload
        /// &lt;BOM&gt;&lt;BO&gt;&lt;AdmInfo&gt;&lt;Object&gt;T&lt;/Object&gt;&lt;/AdmInfo&gt;&lt;QueryParams&gt;&lt;DocEntry&gt;42&lt;/DocEntry&gt;&lt;/QueryParams&gt;&lt;/BO&gt;&lt;/BOM&gt;.
        /// </summary>
        public static Valrabex.Common.FunctionResult CloseObject ( Session session, string objectType, string docEntry )
        {
            Valrabex.Common.FunctionResult funcResult = new Valrabex.Common.FunctionResult ();
            try
            {
                string objContent =
                    "<BOM>" +
                         "<BO>" +
                             "<AdmInfo><Object>" + objectType + "</Object></AdmInfo>" +
                             "<QueryParams><DocEntry>" + docEntry + "</DocEntry></QueryParams>" +
                         "</BO>" +
                     "</BOM>";

                string soap = "<?xml version=\"1.0\" encoding=\"UTF-16\"?>" +
                                "<env:Envelope xmlns:env=\"http://schemas.xmlsoap.org/soap/envelope/\">" +
                                "<env:Header><SessionID>" + session.SessionID + "</SessionID></env:Header>" +
                                "<env:Body>" +
                                    "<dis:CloseObject xmlns:dis=\"http://www.sap.com/SBO/DIS\">" +
                                    objContent +
                                    "</dis:CloseObject>" +
                                "</env:Body></env:Envelope>";

                SBODI_Server.Node SAPServer = new SBODI_Server.Node ();

                System.Xml.XmlDocument responseDoc = new System.Xml.XmlDocument ();

                responseDoc.LoadXml ( SAPServer.Interact ( soap ) );

                funcResult = SOAPHelpers.HasErrors ( responseDoc );
                if ( !funcResult.succeed ) return funcResult;

                funcResult.SetSucceed ( responseDoc );
                return funcResult;
            }
            catch ( System.Exception err )
            {
                funcResult.SetFailed ( err );
                return funcResult;
            }
        }
        /// <summary>
        /// Fetches one object by a key field in a batch envelope. The field argument becomes an
        /// element name, so GetByField(s, "T", "Code", "A1") sends
        /// &lt;dis:GetByKey&gt;&lt;Object&gt;T&lt;/Object&gt;&lt;Code&gt;A1&lt;/Code&gt;&lt;/dis:GetByKey&gt;.
        /// A field that is not a valid XML name makes CreateNode throw, and the catch logs it.
        /// </summary>
        public static Valrabex.Common.FunctionResult GetByField ( Session session, string objectType, string field, string key )
        {
            // Declared outside the try so the catch can log whatever part of the request had been
            // built when the exception occurred.
            System.Xml.XmlDocument managedSOAP = new System.Xml.XmlDocument ();
            Valrabex.Common.FunctionResult funcResult = new Valrabex.Common.FunctionResult ();
            try
            {
                System.Xml.XmlNode body = SOAPHelpers.BuildSAPSOAPObjectEnvelopesStructure ( managedSOAP, session );

                System.Xml.XmlNode getByKey = body.AppendChild ( managedSOAP.CreateNode ( System.Xml.XmlNodeType.Element, "dis", "GetByKey", "http://www.sap.com/SBO/DIS" ) );
                // The child elements get a null namespace, so they serialize without a prefix
                // under the dis-qualified command element.
                getByKey.AppendChild ( managedSOAP.CreateNode ( System.Xml.XmlNodeType.Element, "Object", null ) ).InnerText = objectType;
                getByKey.AppendChild ( managedSOAP.CreateNode ( System.Xml.XmlNodeType.Element, field, null ) ).InnerText = key;


                SBODI_Server.Node SAPServer = new SBODI_Server.Node ();
                System.Xml.XmlDocument responseDoc = new System.Xml.XmlDocument ();

                // The document was built as Envelopes/Envelope, so it goes through BatchInteract
                // rather than Interact.
                responseDoc.LoadXml ( SAPServer.BatchInteract ( managedSOAP.OuterXml ) );

                funcResult = SOAPHelpers.HasErrors ( responseDoc );
                if ( !funcResult.succeed ) return funcResult;

                funcResult.SetSucceed ( responseDoc );
                return funcResult;
            }
            catch ( System.Exception err )
            {
                Common.Log.Error ( err );
                Common.Log.Info ( managedSOAP.OuterXml );
                funcResult.SetFailed ( err );
                return funcResult;
            }
        }
        /// <summary>
        /// Reads a document through a service's GetByParams, keyed by DocEntry. The service is sent
        /// by its enum name: DiService.OrdersService gives
        /// &lt;Service&gt;OrdersService&lt;/Service&gt;, followed by
        /// &lt;DocumentParams&gt;&lt;DocEntry&gt;…&lt;/DocEntry&gt;&lt;/DocumentParams&gt;. Server
        /// errors are logged with the method name and the full request. Exceptions are not logged
        /// here, because the request document is declared inside the try.
        /// </summary>
        public static Valrabex.Common.FunctionResult ServiceGetByDocEntry ( Session session, Methods.DiService service, string docEntry )
        {
            Valrabex.Common.FunctionResult funcResult = new Valrabex.Common.FunctionResult ();
            try
            {
                System.Xml.XmlDocument managedSOAP = new System.Xml.XmlDocument ();

                System.Xml.XmlNode body = SOAPHelpers.BuildSAPSOAPObjectEnvelopesStructure ( managedSOAP, session );

                System.Xml.XmlNode getByParams = body.AppendChild ( managedSOAP.CreateNode ( System.Xml.XmlNodeType.Element, "dis", "GetByParams", "http://www.sap.com/SBO/DIS" ) );
                getByParams.AppendChild ( managedSOAP.CreateNode ( System.Xml.XmlNodeType.Element, "Service", null ) ).InnerText = service.ToString ();
                // DocumentParams is a fixed container name here; ServiceGet lets the caller choose
                // it.
                System.Xml.XmlNode docParams = getByParams.AppendChild ( managedSOAP.CreateNode ( System.Xml.XmlNodeType.Element, "DocumentParams", null ) );
                docParams.AppendChild ( managedSOAP.CreateNode ( System.Xml.XmlNodeType.Element, "DocEntry", null ) ).InnerText = docEntry;


                SBODI_Server.Node SAPServer = new SBODI_Server.Node ();
                System.Xml.XmlDocument responseDoc = new System.Xml.XmlDocument ();

                responseDoc.LoadXml ( SAPServer.BatchInteract ( managedSOAP.OuterXml ) );

                funcResult = SOAPHelpers.HasErrors ( responseDoc );
                if ( !funcResult.succeed )
                {
                    Common.Log.Error ( "ServiceGetByDocEntry" );
                    Common.Log.Error ( managedSOAP.OuterXml );
                    return funcResult;
                }

                funcResult.SetSucceed ( responseDoc );
                return funcResult;
            }
            catch ( System.Exception err )
            {
                funcResult.SetFailed ( err );
                return funcResult;
            }
        }
        /// <summary>
        /// General form of ServiceGetByDocEntry, in which the caller names both the parameter
        /// container and the single field inside it. ServiceGet(s,
        /// DiService.BusinessPartnersService, "P", "F", "v") sends
        /// &lt;Service&gt;BusinessPartnersService&lt;/Service&gt;&lt;P&gt;&lt;F&gt;v&lt;/F&gt;&lt;/P&gt;
        /// inside dis:GetByParams. Both names must be valid XML element names, or CreateNode throws
        /// into the catch.
        /// </summary>
        public static Valrabex.Common.FunctionResult ServiceGet ( Session session, Methods.DiService service, string paramsNodeName, string paramField, string paramValue )
        {
            Valrabex.Common.FunctionResult funcResult = new Valrabex.Common.FunctionResult ();
            try
            {
                System.Xml.XmlDocument managedSOAP = new System.Xml.XmlDocument ();

                System.Xml.XmlNode body = SOAPHelpers.BuildSAPSOAPObjectEnvelopesStructure ( managedSOAP, session );

                System.Xml.XmlNode getByParams = body.AppendChild ( managedSOAP.CreateNode ( System.Xml.XmlNodeType.Element, "dis", "GetByParams", "http://www.sap.com/SBO/DIS" ) );
                getByParams.AppendChild ( managedSOAP.CreateNode ( System.Xml.XmlNodeType.Element, "Service", null ) ).InnerText = service.ToString ();
                System.Xml.XmlNode docParams = getByParams.AppendChild ( managedSOAP.CreateNode ( System.Xml.XmlNodeType.Element, paramsNodeName, null ) );
                docParams.AppendChild ( managedSOAP.CreateNode ( System.Xml.XmlNodeType.Element, paramField, null ) ).InnerText = paramValue;


                SBODI_Server.Node SAPServer = new SBODI_Server.Node ();
                System.Xml.XmlDocument responseDoc = new System.Xml.XmlDocument ();

                responseDoc.LoadXml ( SAPServer.BatchInteract ( managedSOAP.OuterXml ) );

                funcResult = SOAPHelpers.HasErrors ( responseDoc );
                if ( !funcResult.succeed )
                {
                    Common.Log.Error ( "ServiceGet" );
                    Common.Log.Error ( managedSOAP.OuterXml );
                    return funcResult;
                }

                funcResult.SetSucceed ( responseDoc );
                return funcResult;
            }
            catch ( System.Exception err )
            {
                funcResult.SetFailed ( err );
                return funcResult;
            }
        }
        /// <summary>
        /// Sends a service Update built by string concatenation. The Service element text comes
        /// from the enum name, and the root element of the caller's document follows it inside
        /// dis:Update. Unlike the earlier Interact calls, this envelope has no XML declaration.
        /// </summary>
        public static Valrabex.Common.FunctionResult ServiceUpdate ( Session session, Methods.DiService service, System.Xml.XmlDocument xml )
        {
            Valrabex.Common.FunctionResult funcResult = new Valrabex.Common.FunctionResult ();
            try
            {
                string soap = "<env:Envelope xmlns:env=\"http://schemas.xmlsoap.org/soap/envelope/\">" +
                                "<env:Header><SessionID>" + session.SessionID + "</SessionID></env:Header>" +
                                "<env:Body>" +
                                    "<dis:Update xmlns:dis=\"http://www.sap.com/SBO/DIS\">" +
                                    "<Service>" + service.ToString () + "</Service>" +
                                    xml.InnerXml +
                                    "</dis:Update>" +
                                "</env:Body></env:Envelope>";

                SBODI_Server.Node SAPServer = new SBODI_Server.Node ();

                System.Xml.XmlDocument responseDoc = new System.Xml.XmlDocument ();

                responseDoc.LoadXml ( SAPServer.Interact ( soap ) );

                // Request logging is switched on by the logDeep app setting, compared
                // case-insensitively to "true"; a missing key gives null and nothing is logged.
                // The request is logged after the server call, so with logDeep on, a failed update
                // logs it twice.
                if ( string.Equals ( System.Configuration.ConfigurationManager.AppSettings[ "logDeep" ], "true", System.StringComparison.OrdinalIgnoreCase ) )
                    Common.Log.Info ( soap );

                funcResult = SOAPHelpers.HasErrors ( responseDoc );
                if ( !funcResult.succeed )
                {
                    Common.Log.Info ( soap );

                    return funcResult;
                }

                funcResult.SetSucceed ( responseDoc );
                return funcResult;
            }
            catch ( System.Exception err )
            {
                funcResult.SetFailed ( err );


                return funcResult;
            }
        }
        /// <summary>
        /// Same envelope shape as ServiceUpdate but with dis:Add, and the request is not logged on
        /// success or on failure.
        /// </summary>
        public static Valrabex.Common.FunctionResult ServiceAddDocument ( Session session, Methods.DiService service, System.Xml.XmlDocument xml )
        {
            Valrabex.Common.FunctionResult funcResult = new Valrabex.Common.FunctionResult ();
            try
            {
                string soap = "<env:Envelope xmlns:env=\"http://schemas.xmlsoap.org/soap/envelope/\">" +
                                "<env:Header><SessionID>" + session.SessionID + "</SessionID></env:Header>" +
                                "<env:Body>" +
                                    "<dis:Add xmlns:dis=\"http://www.sap.com/SBO/DIS\">" +
                                    "<Service>" + service.ToString () + "</Service>" +
                                    xml.InnerXml +
                                    "</dis:Add>" +
                                "</env:Body></env:Envelope>";

                SBODI_Server.Node SAPServer = new SBODI_Server.Node ();

                System.Xml.XmlDocument responseDoc = new System.Xml.XmlDocument ();

                responseDoc.LoadXml ( SAPServer.Interact ( soap ) );

                funcResult = SOAPHelpers.HasErrors ( responseDoc );
                if ( !funcResult.succeed ) return funcResult;

                funcResult.SetSucceed ( responseDoc );
                return funcResult;
            }
            catch ( System.Exception err )
            {
                funcResult.SetFailed ( err );
                return funcResult;
            }
        }
        /// <summary>
        /// Runs an SQL statement through ExecuteSQL in a batch envelope. The query is set as the
        /// InnerText of DoQuery, so characters such as &lt; and &amp; are escaped in the request.
        /// On success the result holds the whole reply document.
        /// </summary>
        public static Valrabex.Common.FunctionResult Query ( Session session, string query )
        {
            Valrabex.Common.FunctionResult funcResult = new Valrabex.Common.FunctionResult ();

            // Declared outside the try so both the error branch and the catch can log the request.
            System.Xml.XmlDocument managedSOAP = new System.Xml.XmlDocument ();
            try
            {
                System.Xml.XmlNode body = SOAPHelpers.BuildSAPSOAPObjectEnvelopesStructure ( managedSOAP, session );

                System.Xml.XmlNode executeSql = body.AppendChild ( managedSOAP.CreateNode ( System.Xml.XmlNodeType.Element, "dis", "ExecuteSQL", "http://www.sap.com/SBO/DIS" ) );
                executeSql.AppendChild ( managedSOAP.CreateNode ( System.Xml.XmlNodeType.Element, "DoQuery", null ) ).InnerText = query;


                SBODI_Server.Node SAPServer = new SBODI_Server.Node ();
                System.Xml.XmlDocument responseDoc = new System.Xml.XmlDocument ();

                responseDoc.LoadXml ( SAPServer.BatchInteract ( managedSOAP.OuterXml ) );

                funcResult = SOAPHelpers.HasErrors ( responseDoc );

                if ( !funcResult.succeed )
                {
                    Common.Log.Error ( "QUERY error" );
                    Common.Log.Info ( managedSOAP.OuterXml );
                    Common.Log.Info ( query );

                    return funcResult;
                }


                funcResult.SetSucceed ( responseDoc );
                return funcResult;
            }
            catch ( System.Exception err )
            {
                Common.Log.Error ( err );
                Common.Log.Info ( managedSOAP.OuterXml );
                funcResult.SetFailed (err);
                return funcResult;
            }
        }
        /// <summary>
        /// Members are sent verbatim through ToString as the text of the Service element, so
        /// renaming a member changes what the server receives.
        /// </summary>
        public enum DiService
        {
            BusinessPartnersService,
            CreditNotesService,
            DeliveryNotesService,
            DraftsService,
            DownPaymentsService,
            InvoicesService,
            OrdersService,
            QuotationsService,
            ReturnsService

        }
    }
}
