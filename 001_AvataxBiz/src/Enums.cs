/*
 * Declares three nested enumerations for document kinds, interface choices and localization
 * categories; they hold no logic.
 */
namespace Avatax.Biz
{
    public class Enums
    {
        public enum SapDocType
        {
            /// <summary>
            /// As the first member, SalesOrder has value 0, so an unset SapDocType reads as
            /// SalesOrder.
            /// </summary>
            SalesOrder,
            Delivery,
            Returns,
            ARInvoice,
			Quotation,
			Draft
        }
        public enum AppSapInterface
        {
            ServiceLayer,
            DIServer
        }
        public enum CompanyLocalization
        {
            US,
            EUROPE,
            UNSUPPORTED
        }

    }
}
