/*
 * Base holding an error code and texts; the code defaults to "0" and the texts to empty.
 * SOAPHelpers derives from it.
 */
namespace Avatax.Biz.DIServer
{
    public abstract class ResponseInfo
    {
        public string ErrorCode { get; set; }
        public string ErrorDescription { get; set; }
        public string ErrorDetail { get; set; }

        public ResponseInfo ()
        {
            this.ErrorCode = "0";
            this.ErrorDescription = "";
            this.ErrorDetail = "";
        }
    }
}
