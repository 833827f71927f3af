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
        public static Task<FunctionResult> ShipViaLbsiParamsGet()
        {
            throw new NotImplementedException();
        }
    }

    public static class DocGenWizardServiceLayer
    {
        public static JObject GetNewDocument() { throw new NotImplementedException(); }
        public static FunctionResult SetTargetHeader(DocGenTargetModel target, JObject targetDoc, DocGenBaseDocModelServiceLayer baseDoc) { throw new NotImplementedException(); }
        public static FunctionResult SetDocumentDates(DocGenTargetModel target, JObject targetDoc, DocGenBaseDocModelServiceLayer baseDoc) { throw new NotImplementedException(); }
        public static Task<FunctionResult> CopyHeader(DocGenProcessModelServiceLayer process, DocGenTargetModel target, JObject targetDoc, DocGenBaseDocModelServiceLayer baseDoc) { throw new NotImplementedException(); }
        public static FunctionResult CopyAddressExtension(JObject sourceDoc, JObject targetDoc) { throw new NotImplementedException(); }
        public static Task<FunctionResult> DocumentIsToConsolidate(DocGenProcessModelServiceLayer process, JObject firstDoc, JObject otherDoc) { throw new NotImplementedException(); }
        public static FunctionResult CopyLines(DocGenBaseDocModelServiceLayer baseDoc, JObject targetDoc, DocGenProcessModelServiceLayer process) { throw new NotImplementedException(); }
        public static Task<FunctionResult> CopyExpenses(DocGenBaseDocModelServiceLayer baseDoc, JObject targetDoc, DocGenProcessModelServiceLayer process, bool isHeader, bool additional) { throw new NotImplementedException(); }
        public static FunctionResult CopyUdfToFreight(DocGenBaseDocModelServiceLayer baseDoc, JObject targetDoc, string udfName, int freightCode) { throw new NotImplementedException(); }
        public static Task<FunctionResult> CopyDownPayments(DocGenProcessModelServiceLayer process, DocGenTargetModel target, JObject targetDoc) { throw new NotImplementedException(); }
        public static Task<FunctionResult> PostDocument(DocGenProcessModelServiceLayer process, JObject targetDoc, DocGenTargetModel target) { throw new NotImplementedException(); }
        public static Task<FunctionResult> CloseDocument(string endpoint, int docEntry) { throw new NotImplementedException(); }
        public static Task<FunctionResult> DeleteDocument(string endpoint, int docEntry) { throw new NotImplementedException(); }
    }
}
