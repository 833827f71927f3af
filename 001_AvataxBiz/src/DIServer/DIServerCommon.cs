/*
 * Builds the list of additional expenses whose codes are set as freight in the Avatax settings,
 * and turns DI Server XML into an XmlDocument with no namespaces. FreightsToExcludeGet joins the
 * configured codes into one comma-separated string and checks it. It then runs the string through
 * the "AdditionalExpensesGetIn" query and maps each returned row to a code and name pair.
 * RemoveXmlns does not depend on it and only reshapes XML text.
 */
using Valrabex.AvataxLogic.Models;
using Valrabex.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Avatax.Biz.DIServer
{
    public class DIServerCommon
    {
        /// <summary>
        /// Returns a FunctionResult holding a List&lt;AdditionalExpenseModel&gt;, which is empty
        /// when no freight code is set. A failed query result is passed back as is, and exceptions
        /// are logged and returned as a failed result.
        /// </summary>
        public static FunctionResult FreightsToExcludeGet(Session session, AvataxSettings avataxSettings)
        {
            var expenseCodes = "";
            var result = new FunctionResult();
            var additionalExpenses = new List<AdditionalExpenseModel>();
            try
            {
                // The main freight code always starts the list. With Freight 5 and
                // DiscriminateTaxes on, the string grows to "5, 6, 7, 8, 9, 10" for the country,
                // state, city, county and special codes.
                expenseCodes = string.Format("{0}", avataxSettings.Freight);
                if (avataxSettings.DiscriminateTaxes)
                {
                    expenseCodes += string.Format(", {0}", avataxSettings.FreightCountry);
                    expenseCodes += string.Format(", {0}", avataxSettings.FreightState);
                    expenseCodes += string.Format(", {0}", avataxSettings.FreightCity);
                    expenseCodes += string.Format(", {0}", avataxSettings.FreightCounty);
                    expenseCodes += string.Format(", {0}", avataxSettings.FreightSpecial);
                }
                if (avataxSettings.UseFreightByBranch)
                {
                    // Branch freight codes that are blank after trimming are skipped, so they add
                    // no empty entry between commas.
                    foreach (var freight in avataxSettings.FreightByBranch)
                        if (freight.FreightCode.Trim() != "")
                            expenseCodes += string.Format(", {0}", freight.FreightCode);
                }
                // The ShipEasy expense counts as excluded freight only when it is added and not
                // taxable.
                if (avataxSettings.ShipEasyAddExpense && !avataxSettings.ShipEasyExpenseTaxable)
                {
                    if (avataxSettings.ShipEasyFreight.Trim() != "")
                        expenseCodes += string.Format(", {0}", avataxSettings.ShipEasyFreight);
                }
                // A blank main freight setting leaves a leading ", " before the other codes.
                expenseCodes = expenseCodes.TrimStart(',', ' ');
                // Covers the case where no freight code is set at all.
                if (expenseCodes.Trim() == "")
                {
                    result.SetSucceed(additionalExpenses);
                    return result;
                }
                // The list is put into the query text by string.Format, so only digits, commas and
                // spaces are allowed. For example, "5, 12" passes while "5;12" fails.
                if (expenseCodes.Any(c => (c < '0' || c > '9') && c != ',' && c != ' '))
                {
                    result.SetFailed("Freight expense codes in settings must be numeric");
                    return result;
                }
                var cmd = string.Format(DbQueries.Get(session.DataBaseType, "AdditionalExpensesGetIn"), expenseCodes);
                result = Methods.Query(session, cmd);
                if (!result.succeed) return result;
                var xmlDocument = result.returnObject as XmlDocument;
                var rows = xmlDocument.SelectNodes("//*[local-name()='row']");
                foreach (XmlNode rowNode in rows)
                {
                    // Each row is copied out on its own so that the "//" lookups, which start at
                    // the top of the tree the node sits in, read this row's fields rather than
                    // those of the first row in the whole result.
                    var rowCopy = new XmlDocument().ImportNode(rowNode, true);
                    additionalExpenses.Add(new AdditionalExpenseModel() { ExpnsCode = rowCopy.SelectSingleNode("//*[local-name()='ExpnsCode']").InnerText, ExpnsName = rowCopy.SelectSingleNode("//*[local-name()='ExpnsName']").InnerText });
                }

                result.SetSucceed(additionalExpenses);
                return result;
            }
            catch (Exception exc)
            {
                Common.Log.Error(exc);
                return new FunctionResult(exc);
            }
        }

        /// <summary>
        /// Parses the text with LINQ to XML, strips every namespace declaration, renames each
        /// element to its local name and loads the result into an XmlDocument through a reader.
        /// Text that is not well-formed XML throws to the caller.
        /// </summary>
        public static XmlDocument RemoveXmlns(string xml)
        {
            XDocument doc = XDocument.Parse(xml);
            // The root's own declarations go too, so that no default namespace is left on an
            // element whose name, renamed to its local name below, has none.
            doc.Root.DescendantsAndSelf().Attributes().Where(x => x.IsNamespaceDeclaration).Remove();

            // After this no element name carries a namespace, so an element written as <a:Row
            // xmlns:a="..."> comes out as <Row>.
            foreach (var elem in doc.Descendants()) elem.Name = elem.Name.LocalName;
            var xmlDoc = new XmlDocument();
            xmlDoc.Load(doc.CreateReader());
            return xmlDoc;
        }
    }
}
