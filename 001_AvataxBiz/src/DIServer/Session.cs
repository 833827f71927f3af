/*
 * Carries the DI Server session ID with the database name and server type.
 */
using SAPbobsCOM;

namespace Avatax.Biz.DIServer
{
    public class Session
    {
        public string SessionID { get; set; }
        public string DatabaseName { get; set; }
        public BoDataServerTypes DataBaseType { get; set; }
    }
}
