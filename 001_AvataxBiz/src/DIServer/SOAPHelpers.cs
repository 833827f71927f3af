/*
 * Builds SOAP envelope skeletons for DI Server requests, sends single envelopes and turns replies
 * into FunctionResults. The builders append an Envelope, inside Envelopes for batch requests, with
 * a session header and return the empty Body, which callers fill with one dis command. The callers
 * in Methods and Auth pass each reply to HasErrors, which reads fault and Error elements by local
 * name and reports their text.
 */
namespace Avatax.Biz.DIServer
{
    public abstract class SOAPHelpers : ResponseInfo
    {
        public const string namespaceHeader = "http://schemas.xmlsoap.org/soap/envelope/";
        public const string namespaceDIS = "http://www.sap.com/SBO/DIS";
        public const string envPrefix = "env";
        public const string disPrefix = "dis";

        /// <summary>
        /// Returns the Body node of a new envelope appended to prmXMLDoc; with isBatchEnvelope the
        /// envelope is wrapped in Envelopes, the form BatchInteract takes. The Header is written
        /// only when a session is given, so a null session yields just an Envelope with a Body.
        /// prmXMLDoc must not have a root element yet, because appending a second root element
        /// throws.
        /// </summary>
        public static System.Xml.XmlNode BuildSAPSOAPBaseObjectStructure ( System.Xml.XmlDocument prmXMLDoc, Session session = null, bool isBatchEnvelope = false )
        {
            System.Xml.XmlNode envelopeNode;

            if ( isBatchEnvelope )
            {
                System.Xml.XmlNode envelopesNode = prmXMLDoc.AppendChild ( prmXMLDoc.CreateNode ( System.Xml.XmlNodeType.Element, envPrefix, "Envelopes", namespaceHeader ) );
                envelopeNode = envelopesNode.AppendChild ( prmXMLDoc.CreateNode ( System.Xml.XmlNodeType.Element, envPrefix, "Envelope", namespaceHeader ) );
            }
            else
            {
                envelopeNode = prmXMLDoc.AppendChild ( prmXMLDoc.CreateNode ( System.Xml.XmlNodeType.Element, envPrefix, "Envelope", namespaceHeader ) );
            }

            if ( session != null )
            {
                System.Xml.XmlNode headerNode = envelopeNode.AppendChild ( prmXMLDoc.CreateNode ( System.Xml.XmlNodeType.Element, envPrefix, "Header", namespaceHeader ) );
                // SessionID is written unqualified, as the other builder writes it.
                headerNode.AppendChild ( prmXMLDoc.CreateNode ( System.Xml.XmlNodeType.Element, "SessionID", null ) ).InnerText = session.SessionID;
            }

            return envelopeNode.AppendChild ( prmXMLDoc.CreateNode ( System.Xml.XmlNodeType.Element, envPrefix, "Body", namespaceHeader ) );
        }

        /// <summary>
        /// Always builds the batch form with a session header; session must not be null, or reading
        /// SessionID throws.
        /// </summary>
        public static System.Xml.XmlNode BuildSAPSOAPObjectEnvelopesStructure ( System.Xml.XmlDocument xmlDoc, Session session )
        {
            System.Xml.XmlNode XmlNodoEnvelopes = ( xmlDoc.AppendChild ( xmlDoc.CreateNode ( System.Xml.XmlNodeType.Element, envPrefix, "Envelopes", namespaceHeader ) ) );
            System.Xml.XmlNode XmlNodoEnvelope = XmlNodoEnvelopes.AppendChild ( xmlDoc.CreateNode ( System.Xml.XmlNodeType.Element, envPrefix, "Envelope", namespaceHeader ) );
            //Cabecera
            System.Xml.XmlNode env_Header = XmlNodoEnvelope.AppendChild ( xmlDoc.CreateNode ( System.Xml.XmlNodeType.Element, envPrefix, "Header", namespaceHeader ) );
            System.Xml.XmlNode sessionIdNode = env_Header.AppendChild ( xmlDoc.CreateNode ( System.Xml.XmlNodeType.Element, "SessionID", null ) );
            sessionIdNode.InnerText = session.SessionID;
            //BODY
            return XmlNodoEnvelope.AppendChild ( xmlDoc.CreateNode ( System.Xml.XmlNodeType.Element, envPrefix, "Body", namespaceHeader ) );
        }
        /// <summary>
        /// Sends one envelope with Interact and parses the reply; exceptions from the server call
        /// or from a malformed reply go to the caller.
        /// </summary>
        public static System.Xml.XmlDocument InteractWithDIServer ( System.Xml.XmlDocument xmlSoap )
        {
            System.Xml.XmlDocument result = new System.Xml.XmlDocument ();
            SBODI_Server.Node SAPServer = new SBODI_Server.Node ();
            result.LoadXml ( SAPServer.Interact ( xmlSoap.OuterXml ) );
            return result;
        }
        /// <summary>
        /// Gathers error text from a reply, and empty text means success. A fault with
        /// Subcode/Value "A", Reason/Text "B" and no Detail/Command yields "A B ". The presence
        /// tests match literal text, so a fault is read only when written as &lt;env:Fault&gt;, and
        /// an Error element only when written as &lt;Error&gt; with no prefix or attributes. A
        /// fault that has none of the three nodes leaves the text empty and counts as success. A
        /// failed result also gets the whole reply XML.
        /// </summary>
        public static Valrabex.Common.FunctionResult HasErrors ( System.Xml.XmlDocument xmlDoc )
        {
            Valrabex.Common.FunctionResult funcResult = new Valrabex.Common.FunctionResult ();
            string error = "";
            if ( xmlDoc.InnerXml.Contains ( "<env:Fault>" ) )
            {
                System.Xml.XmlNode node = xmlDoc.SelectSingleNode ( "//*[local-name()='Subcode']/*[local-name()='Value']" );
                if ( node != null )
                    error += node.InnerText + " ";

                node = xmlDoc.SelectSingleNode ( "//*[local-name()='Reason']/*[local-name()='Text']" );
                if ( node != null )
                    error += node.InnerText + " ";

                node = xmlDoc.SelectSingleNode ( "//*[local-name()='Detail']/*[local-name()='Command']" );
                if ( node != null )
                    error += node.InnerText;
            }
            if ( xmlDoc.InnerXml.Contains ( "<Error>" ) )
            {
                System.Xml.XmlNode node = xmlDoc.SelectSingleNode ( "//*[local-name()='Error']" );
                if ( node != null )
                    error += node.InnerText + " ";
            }
            if ( error != "" )
                funcResult.SetFailed ( error, xmlDoc.InnerXml );
            else funcResult.SetSucceed ();
            return funcResult;
        }
    }
}
