using System;

namespace Valrabex.Common
{
    /// <summary>
    /// Outcome of a call: whether it succeeded, the error text when it did not, and the value it
    /// hands back.
    /// </summary>
    public class FunctionResult
    {
        public bool succeed { get; set; }
        public string error { get; set; }
        public object returnObject { get; set; }

        public FunctionResult()
        {
            error = "";
        }

        public FunctionResult(bool succeed) : this()
        {
            this.succeed = succeed;
        }

        public FunctionResult(bool succeed, object value) : this(succeed)
        {
            // A failure carries its message; a success carries its value.
            if (succeed) returnObject = value;
            else error = value == null ? "" : value.ToString();
        }

        public FunctionResult(Exception ex) : this()
        {
            SetFailed(ex);
        }

        public void SetSucceed()
        {
            succeed = true;
            error = "";
        }

        public void SetSucceed(object value)
        {
            SetSucceed();
            returnObject = value;
        }

        public void SetFailed(string message)
        {
            succeed = false;
            error = message;
        }

        public void SetFailed(string message, object value)
        {
            SetFailed(message);
            returnObject = value;
        }

        public void SetFailed(Exception ex)
        {
            SetFailed(ex.Message);
        }
    }

    /// <summary>A yes/no answer with a text value.</summary>
    public class RetVal
    {
        public bool Result { get; set; }
        public string Value { get; set; }
    }

    public static class JTokenExtensions
    {
        /// <summary>The token's text, or "" when the token is missing or null.</summary>
        public static string JTokenToStr(this Newtonsoft.Json.Linq.JToken token)
        {
            return token == null || token.Type == Newtonsoft.Json.Linq.JTokenType.Null ? "" : token.ToString();
        }
    }
}

namespace Valrabex.Common.Functions
{
    /// <summary>The library's logger.</summary>
    public static class Log
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(Log));

        public static void Error(Exception ex)
        {
            log.Error(ex);
        }
    }
}
