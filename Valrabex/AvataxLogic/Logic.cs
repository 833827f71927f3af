using System;
using System.Linq;
using System.Threading.Tasks;
using Avalara.AvaTax.RestClient;
using Newtonsoft.Json.Linq;
using SAPbobsCOM;
using Valrabex.AvataxLogic.Models;
using Valrabex.Common;

namespace Valrabex.AvataxLogic
{
    public static class AvataxHelpers
    {
        /// <summary>The first invoice message the tax service gave for the line, or "".</summary>
        public static string ReponseGetInvoiceMessage(TransactionModel response, string lineNumber)
        {
            if (response.invoiceMessages == null) return "";
            var message = response.invoiceMessages.FirstOrDefault(x => x.lineNumbers != null && x.lineNumbers.Contains(lineNumber));
            return message == null ? "" : message.content;
        }
    }

    public static class TaxBiz
    {
        /// <summary>
        /// The transaction the tax service holds for the document; fails with the service's message
        /// when it holds none.
        /// </summary>
        public static FunctionResult AuditDocument(string companyCode, string transactionCode, DocumentType documentType, AvaTaxClient client)
        {
            var fr = new FunctionResult();
            try
            {
                fr.SetSucceed(client.AuditTransaction(companyCode, transactionCode, documentType));
            }
            catch (AvaTaxError ex)
            {
                fr.SetFailed(ex.error.error.message);
            }
            return fr;
        }
    }

    public static partial class DataServiceLayer
    {
        /// <summary>
        /// The ShipVia (LBSi) add-on's parameters (its table @LBSI_SVPARAMS), read through a saved SQL query that
        /// is added on first use, as the business layer reads the company's localization.
        /// </summary>
        public static async Task<FunctionResult> ShipViaLbsiParamsGet()
        {
            const string code = "ValrabexShipViaLbsiParams";
            var fr = await Call("GET", string.Format("SQLQueries('{0}')", code));
            if (!fr.succeed)
            {
                fr = await Call("POST", "SQLQueries", new JObject { ["SqlCode"] = code, ["SqlName"] = "ShipVia LBSi parameters",
                    ["SqlText"] = "SELECT T0.\"U_Add_Freight\", T0.\"U_Add_HandChg\", T0.\"U_GFB\" FROM \"@LBSI_SVPARAMS\" T0" }.ToString());
                if (!fr.succeed) return fr;
            }
            fr = await Call("GET", string.Format("SQLQueries('{0}')/List", code));
            if (!fr.succeed) return fr;
            var row = ((JObject)fr.returnObject)["value"].FirstOrDefault();
            if (row == null) return new FunctionResult(false, "No ShipVia LBSi parameters (@LBSI_SVPARAMS) found");
            fr.SetSucceed(new ShipViaLbsiParamsModel
            {
                AddFreight = row["U_Add_Freight"].JTokenToStr().Trim().ToUpper() == "Y",
                AddHandlingCharges = row["U_Add_HandChg"].JTokenToStr().Trim().ToUpper() == "Y",
                GetFreightOn = row["U_GFB"].JTokenToStr().Trim()
            });
            return fr;
        }
    }
}
