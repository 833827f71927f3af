/*
 * Opens and closes DI Server sessions. Login reads the connection settings, sends the login
 * envelope those settings produce, checks the reply for faults and wraps the returned session ID
 * in a Session, together with the settings' database name and type. That Session is carried in the
 * FunctionResult. Logout hands an existing session to Methods.Logout. Exceptions are reported
 * through a failed FunctionResult instead of being thrown.
 */
namespace Avatax.Biz.DIServer
{
    public class Auth
    {
        public static Valrabex.Common.FunctionResult Login ()
        {
            Valrabex.Common.FunctionResult funcResult = new Valrabex.Common.FunctionResult ();
            try
            {
                funcResult = Settings.DIServerSettingsGet ();
                // A settings failure is returned as it is, so the caller sees the settings error
                // rather than a login error.
                if ( !funcResult.succeed ) return funcResult;
                global::Avatax.Biz.Models.DIServerSettingsModel settings = funcResult.returnObject as global::Avatax.Biz.Models.DIServerSettingsModel;
                funcResult = DIServerGetSession (settings, settings.SOAPGet ());
                return funcResult;
            }
            catch ( System.Exception err )
            {
                funcResult.SetFailed (err);
                return funcResult;
            }
        }
        static Valrabex.Common.FunctionResult DIServerGetSession ( global::Avatax.Biz.Models.DIServerSettingsModel settings, System.Xml.XmlDocument soapLogin )
        {
            Valrabex.Common.FunctionResult funcResult = new Valrabex.Common.FunctionResult ();
            try
            {
                System.Xml.XmlDocument responseDoc = new System.Xml.XmlDocument ();

                responseDoc.LoadXml ( SOAPHelpers.InteractWithDIServer (soapLogin).OuterXml );

                funcResult = SOAPHelpers.HasErrors ( responseDoc );
                if ( !funcResult.succeed ) return funcResult;

                global::Avatax.Biz.DIServer.Session session = new Session ();
                // The SessionID element is matched by local name, so any namespace prefix in the
                // reply works; if it is absent, SelectSingleNode returns null, InnerText throws
                // and the catch turns that into a failed result.
                session.SessionID = responseDoc.SelectSingleNode ( "//*[local-name()='SessionID']" ).InnerText;
                session.DataBaseType = settings.DataBaseType;
                session.DatabaseName = settings.DatabaseName;

                funcResult.SetSucceed ( session );
                return funcResult;
            }
            catch ( System.Exception err )
            {
                funcResult.SetFailed ( err );
                return funcResult;
            }
        }
        public static Valrabex.Common.FunctionResult Logout ( Session session )
        {
            Valrabex.Common.FunctionResult funcResult = new Valrabex.Common.FunctionResult ( true );
            try
            {
                // With a null session no server call is made and the result built above is
                // returned unchanged.
                if ( session != null ) return global::Avatax.Biz.DIServer.Methods.Logout ( session );
                return funcResult;
            }
            catch ( System.Exception err )
            {
                funcResult.SetFailed ( err );
                return funcResult;
            }
        }
    }
}
