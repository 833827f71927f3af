/*
 * Flattens a TaxCalculationModel into strings. A non-null Request or Response is converted with
 * ToString; a null one is replaced by the Result text, so a calculation with no request still
 * records its result.
 */
using Valrabex.AvataxLogic.Models;

using Avalara.AvaTax.RestClient;

namespace Avatax.Biz.Models
{
    public class TaxCalculationStringModel
    {
        public bool Succeed;
        public string Result;
        public string Request { get; set; }
        public string Response { get; set; }

        public TaxCalculationStringModel(TaxCalculationModel calc)
        {
            if (calc.Request != null) this.Request = calc.Request.ToString(); else this.Request = calc.Result;
            if (calc.Response != null) this.Response = calc.Response.ToString(); else this.Response = calc.Result;
            this.Succeed = calc.Succeed;
            this.Result = calc.Result;
        }
    }
}
