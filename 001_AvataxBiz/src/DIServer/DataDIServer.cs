/*
 * Reads SAP Business One data through a DI Server session, shapes it into the add-on's models, and
 * offers helpers that read and edit DI Server XML documents. Most readers follow one path: fetch a
 * SQL text by key from DbQueries for the session's database type, fill its placeholders with
 * string.Format (string values go through EscapeSqlValue), run it with Methods.Query, then walk
 * the returned rows matched by local-name so namespaces do not matter. Each of these returns a
 * FunctionResult whose returnObject carries the model, list or string on success, and each logs
 * any exception and returns a failed result instead of throwing. Only SapCompanyInfoGetDIServer()
 * and MarketingUDFsGetDIServer open and close their own session through Auth; every other query
 * method works on a session the caller owns and keeps open. The void, string and XmlNode helpers
 * near the end catch nothing, so their exceptions reach the caller.
 */
using Valrabex.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Avatax.Biz.Models;
using Valrabex.Common.Functions;
using System.Xml.Linq;
using Valrabex.AvataxLogic.Models;
using Avalara.AvaTax.RestClient;
using Valrabex.AvataxLogic.Models.Enums;

namespace Avatax.Biz.DIServer
{
    /// <summary>
    /// Static members only and no fields, so calls share no state here and need no particular order
    /// beyond each having a live session.
    /// </summary>
    public class DataDIServer
    {
        /// <summary>
        /// Logs in, reads the first row of SapCompanyInfoGet and fills Localization (LawsSet
        /// trimmed and upper-cased), ManageFreights (EnblExpns equal to Y in any case) and Version
        /// (an integer), then logs out.
        /// </summary>
        public static FunctionResult SapCompanyInfoGetDIServer()
        {
            FunctionResult result = new FunctionResult();
            SapCompanyInfoModel sapCompanyInfo = new SapCompanyInfoModel();
            Session session = null;

            try
            {
                // This overload opens its own session and closes it afterward, also when a query or
                // parse step fails.
                result = Auth.Login();
                // A failed login is returned unchanged; no session was obtained, so there is
                // nothing to log out here.
                if (!result.succeed) { return result; }

                session = (Session)result.returnObject;

                result = Methods.Query(session, DbQueries.Get(session.DataBaseType, "SapCompanyInfoGet"));
                // The session is closed before the failed query result is returned, since the
                // caller never receives this session and could not close it.
                if (!result.succeed) { Auth.Logout(session); return result; }

                XmlDocument xml = (XmlDocument)result.returnObject;

                // Only the first row is read; when the query returns no row, row is null and the
                // next line throws into the catch, which yields a failed result.
                XmlNode row = xml.SelectSingleNode("//*[local-name()='row']");

                sapCompanyInfo.Localization = row.SelectSingleNode(".//*[local-name()='LawsSet']").InnerText.Trim().ToUpper();
                sapCompanyInfo.ManageFreights = row.SelectSingleNode(".//*[local-name()='EnblExpns']").InnerText.Trim().ToUpper() == "Y";
                // Version must be an integer string; text such as a decimal number makes
                // Convert.ToInt32 throw and ends in the catch.
                sapCompanyInfo.Version = Convert.ToInt32(row.SelectSingleNode(".//*[local-name()='Version']").InnerText.Trim().ToUpper());

                Auth.Logout(session);

                result.SetSucceed(sapCompanyInfo);

                return result;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                result.SetFailed(ex);
                Auth.Logout(session);
                return result;
            }
        }

        /// <summary>
        /// Looks up one additional expense by its numeric code and returns an
        /// AdditionalExpenseModel with code, name and U_VALRABEX_TAXCODE. When no row comes back
        /// the result is failed with a message, whereas AdditionalExpenseGetCodeByName succeeds
        /// with an empty string in that case.
        /// </summary>
        public static FunctionResult AdditionalExpenseGetCodeByCode(Session session, int code)
        {

            FunctionResult result = new FunctionResult();
            AdditionalExpenseModel additionalExpense = new AdditionalExpenseModel();

            try
            {
                // code is an int, so it is formatted into the query without escaping.
                string query = string.Format(DbQueries.Get(session.DataBaseType, "AdditionalExpenseGetByCode"), code);
                result = Methods.Query(session, query);
                if (!result.succeed) { return result; }

                XmlDocument xml = (XmlDocument)result.returnObject;
                var rows = xml.SelectNodes("//*[local-name()='row']");

                if (rows.Count > 0)
                {
                    // These paths begin with //, so each searches the whole result document and
                    // takes the first match in document order rather than being limited to
                    // rows[0].
                    additionalExpense.ExpnsCode = rows[0].SelectSingleNode("//*[local-name()='ExpnsCode']").InnerText;
                    additionalExpense.ExpnsName = rows[0].SelectSingleNode("//*[local-name()='ExpnsName']").InnerText;
                    additionalExpense.TaxCode = rows[0].SelectSingleNode("//*[local-name()='U_VALRABEX_TAXCODE']").InnerText;

                    result.SetSucceed(additionalExpense);
                }
                else
                {
                    // The message names the requested code, so code 12 gives "Additional expense
                    // code 12 not found".
                    result.SetFailed(string.Format("Additional expense code {0} not found", code));
                }

                return result;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return new FunctionResult(ex);
            }
        }

        /// <summary>
        /// Lists marketing-document user fields as CodeNameModel items, opening and closing its own
        /// session the same way the parameterless SapCompanyInfoGetDIServer does.
        /// </summary>
        public static FunctionResult MarketingUDFsGetDIServer(string filterType)
        {
            FunctionResult result = new FunctionResult();
            List<CodeNameModel> list = new List<CodeNameModel>();
            Session session = null;

            try
            {
                result = Auth.Login();
                if (!result.succeed) { return result; }

                string query;

                session = (Session)result.returnObject;
                // A null or empty filterType selects the unfiltered query; any other value is
                // quote-escaped and placed into the by-type query.
                if (string.IsNullOrEmpty(filterType))
                {
                    query = DbQueries.Get(session.DataBaseType, "MarketingDocumentsUDFsGet");
                }
                else
                {
                    query = string.Format(DbQueries.Get(session.DataBaseType, "MarketingDocumentsUDFsGetByType"), EscapeSqlValue(filterType));
                }


                result = Methods.Query(session, query);
                // As with the login failure path, the session is closed here because the caller
                // cannot reach it.
                if (!result.succeed) { Auth.Logout(session); return result; }

                XmlDocument xml = (XmlDocument)result.returnObject;
                var rows = xml.SelectNodes("//*[local-name()='row']");

                for (int i = 0; i < rows.Count; i++)
                {
                    // Code gets a U_ prefix, so AliasID FOO becomes U_FOO, matching the
                    // U_-prefixed element names that BusinessPartnerGet scans; Name is the Descr
                    // text.
                    list.Add(new CodeNameModel()
                    {
                        Name = GetNodeValue(rows[i], "Descr"),
                        Code = "U_" + GetNodeValue(rows[i], "AliasID")
                    });
                }

                Auth.Logout(session);

                result.SetSucceed(list);

                return result;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                result.SetFailed(ex);
                Auth.Logout(session);
                return result;
            }
        }

        /// <summary>
        /// Picks the additional expense configured for a tax jurisdiction level and loads it
        /// through AdditionalExpenseGetCodeByCode. Each case converts its Freight setting with
        /// Convert.ToInt32, so a setting that cannot be converted throws and ends in the catch. A
        /// null or unlisted jurisdictionType returns success with no returnObject, so a caller must
        /// check for that before casting the object to AdditionalExpenseModel.
        /// </summary>
        public static FunctionResult AvataxConfigGetTaxJurisdictionAddExp(Session session, AvataxSettings avataxSettings, JurisdictionType? jurisdictionType)
        {
            try
            {
                switch (jurisdictionType)
                {
                    case JurisdictionType.City: return AdditionalExpenseGetCodeByCode(session, Convert.ToInt32(avataxSettings.FreightCity));
                    case JurisdictionType.Country: return AdditionalExpenseGetCodeByCode(session, Convert.ToInt32(avataxSettings.FreightCountry));
                    case JurisdictionType.County: return AdditionalExpenseGetCodeByCode(session, Convert.ToInt32(avataxSettings.FreightCounty));
                    case JurisdictionType.Special: return AdditionalExpenseGetCodeByCode(session, Convert.ToInt32(avataxSettings.FreightSpecial));
                    case JurisdictionType.State: return AdditionalExpenseGetCodeByCode(session, Convert.ToInt32(avataxSettings.FreightState));
                    default: return new FunctionResult(true);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return new FunctionResult(ex);
            }
        }

        /// <summary>
        /// Returns the ExpnsCode of the first row that AdditionalExpenseGetByName returns for name,
        /// or an empty string when there is no row; both are successes, so the empty string is the
        /// only not-found signal.
        /// </summary>
        public static FunctionResult AdditionalExpenseGetCodeByName(Session session, string name)
        {
            FunctionResult result = new FunctionResult();

            try
            {
                // name is quote-escaped before formatting, so a value such as it's reaches the SQL
                // literal as it''s.
                string query = string.Format(DbQueries.Get(session.DataBaseType, "AdditionalExpenseGetByName"), EscapeSqlValue(name));
                result = Methods.Query(session, query);
                if (!result.succeed) { return result; }

                XmlDocument xml = (XmlDocument)result.returnObject;
                var rows = xml.SelectNodes("//*[local-name()='row']");

                if (rows.Count > 0)
                {
                    result.SetSucceed(rows[0].SelectSingleNode("//*[local-name()='ExpnsCode']").InnerText);
                }
                else
                {
                    result.SetSucceed("");
                }

                return result;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return new FunctionResult(ex);
            }
        }

        /// <summary>
        /// Lists branches as BranchModel items; BPLId must be an integer string, and a single bad
        /// row makes the whole call fail in the catch rather than being skipped.
        /// </summary>
        public static FunctionResult BranchesGet(Session session)
        {
            FunctionResult result = new FunctionResult();
            List<BranchModel> list = new List<BranchModel>();

            try
            {
                string query = DbQueries.Get(session.DataBaseType, "BranchesGet");
                result = Methods.Query(session, query);
                if (!result.succeed) { return result; }

                XmlDocument xml = (XmlDocument)result.returnObject;
                var rows = xml.SelectNodes("//*[local-name()='row']");

                // The row-relative paths (.//) keep each field inside its own row, so the BPLId
                // and BPLName of one row stay paired.
                for (int i = 0; i < rows.Count; i++)
                {
                    list.Add(new BranchModel()
                    {
                        BranchId = Convert.ToInt32(rows[i].SelectSingleNode(".//*[local-name()='BPLId']").InnerText),
                        BranchName = rows[i].SelectSingleNode(".//*[local-name()='BPLName']").InnerText
                    });
                }

                result.SetSucceed(list);

                return result;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return new FunctionResult(ex);
            }
        }

        /// <summary>
        /// Returns every additional expense with its five OcrCode values and tax code; GetNodeValue
        /// turns any missing column into an empty string instead of failing the call.
        /// </summary>
        public static FunctionResult AdditionalExpensesGetAll(Session session)
        {
            FunctionResult result = new FunctionResult();
            List<AdditionalExpenseModel> list = new List<AdditionalExpenseModel>();

            try
            {
                string query = DbQueries.Get(session.DataBaseType, "AdditionalExpensesGetAll");
                result = Methods.Query(session, query);
                if (!result.succeed) { return result; }

                XmlDocument xml = (XmlDocument)result.returnObject;
                var rows = xml.SelectNodes("//*[local-name()='row']");

                for (int i = 0; i < rows.Count; i++)
                {
                    list.Add(new AdditionalExpenseModel()
                    {
                        ExpnsCode = GetNodeValue(rows[i], "ExpnsCode"),
                        ExpnsName = GetNodeValue(rows[i], "ExpnsName"),
                        OcrCode = GetNodeValue(rows[i], "OcrCode"),
                        OcrCode2 = GetNodeValue(rows[i], "OcrCode2"),
                        OcrCode3 = GetNodeValue(rows[i], "OcrCode3"),
                        OcrCode4 = GetNodeValue(rows[i], "OcrCode4"),
                        OcrCode5 = GetNodeValue(rows[i], "OcrCode5"),
                        TaxCode = GetNodeValue(rows[i], "U_VALRABEX_TAXCODE")
                    });
                }

                result.SetSucceed(list);

                return result;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return new FunctionResult(ex);
            }
        }

        /// <summary>
        /// Builds SalesTaxModel entries, each with its list of authorities, from a flat result that
        /// has one row per tax code and authority. Rows are grouped by consecutive Code values, so
        /// the query must return them grouped or sorted by Code; a code that reappears after
        /// another code starts a second entry. Example: rows A/s1, A/s2, B/s3 give A with two STA
        /// items and B with one.
        /// </summary>
        public static FunctionResult SalesTaxesGetAll(Session session)
        {
            FunctionResult result = new FunctionResult();
            List<SalesTaxModel> list = new List<SalesTaxModel>();

            // lastCode and tax carry the open group from one loop pass to the next; tax stays null
            // until the first row is seen.
            string lastCode = "";
            SalesTaxModel tax = null;

            try
            {
                string query = DbQueries.Get(session.DataBaseType, "SalesTaxGetAll");
                result = Methods.Query(session, query);
                if (!result.succeed) { return result; }

                XmlDocument xml = (XmlDocument)result.returnObject;
                var rows = xml.SelectNodes("//*[local-name()='row']");

                for (int i = 0; i < rows.Count; i++)
                {
                    // A new group starts on the first row or whenever Code changes, and the
                    // finished group is added to the list before tax is replaced.
                    if (tax == null || lastCode != GetNodeValue(rows[i], "Code"))
                    {
                        if (tax != null)
                            list.Add(tax);

                        tax = new SalesTaxModel()
                        {
                            Code = GetNodeValue(rows[i], "Code"),
                            Name = GetNodeValue(rows[i], "Name"),
                            STA = new List<SalesTaxAuthorityModel>()
                        };
                    }

                    // Every row adds one authority to the current group; STAType must be numeric,
                    // because an empty value makes Convert.ToInt32 throw and fails the whole call.
                    tax.STA.Add(new SalesTaxAuthorityModel()
                    {
                        Code = GetNodeValue(rows[i], "STACode"),
                        Name = GetNodeValue(rows[i], "STAName"),
                        Type = Convert.ToInt32(GetNodeValue(rows[i], "STAType")),
                        TypeName = GetNodeValue(rows[i], "TypeName"),
                    });

                    lastCode = GetNodeValue(rows[i], "Code");
                }

                // The last group is never followed by a change of code, so it is added here; with
                // no rows tax stays null and the returned list is empty.
                if (tax != null)
                    list.Add(tax);

                result.SetSucceed(list);

                return result;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return new FunctionResult(ex);
            }

        }

        /// <summary>
        /// Lists VAT groups from the OVTGTaxCodes query as code and name pairs, with missing
        /// columns read as empty strings.
        /// </summary>
        public static FunctionResult VatGroupsGet(Session session)
        {
            FunctionResult result = new FunctionResult();
            List<CodeNameModel> list = new List<CodeNameModel>();

            try
            {
                string query = DbQueries.Get(session.DataBaseType, "OVTGTaxCodes");
                result = Methods.Query(session, query);
                if (!result.succeed) { return result; }

                XmlDocument xml = (XmlDocument)result.returnObject;
                var rows = xml.SelectNodes("//*[local-name()='row']");

                for (int i = 0; i < rows.Count; i++)
                {
                    list.Add(new CodeNameModel()
                    {
                        Code = GetNodeValue(rows[i], "Code"),
                        Name = GetNodeValue(rows[i], "Name")
                    });
                }

                result.SetSucceed(list);

                return result;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return new FunctionResult(ex);
            }
        }

        /// <summary>
        /// Lists dimensions; DimCode must convert to an int, as BPLId does in BranchesGet, or the
        /// call fails in the catch.
        /// </summary>
        public static FunctionResult DimensionsGet(Session session)
        {
            FunctionResult result = new FunctionResult();
            List<DimensionModel> list = new List<DimensionModel>();

            try
            {
                string query = DbQueries.Get(session.DataBaseType, "DimensionsGet");
                result = Methods.Query(session, query);
                if (!result.succeed) { return result; }

                XmlDocument xml = (XmlDocument)result.returnObject;
                var rows = xml.SelectNodes("//*[local-name()='row']");

                for (int i = 0; i < rows.Count; i++)
                {
                    list.Add(new DimensionModel()
                    {
                        DimCode = Convert.ToInt32(GetNodeValue(rows[i], "DimCode")),
                        DimDesc = GetNodeValue(rows[i], "DimDesc")
                    });
                }

                result.SetSucceed(list);

                return result;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return new FunctionResult(ex);
            }
        }

        /// <summary>
        /// Reads one column from the business partner address matched by card code, address name
        /// and address type. field is both placed into the query and used as the element name read
        /// back, so it must match the column name as the result returns it. Only the first row is
        /// read; with no rows the call ends in the catch with a failed result.
        /// </summary>
        public static FunctionResult BusinessPartnerAddressGetField(Session session, string field, string cardCode, string address, string addressType)
        {
            FunctionResult result = new FunctionResult();

            try
            {
                string query = string.Format(DbQueries.Get(session.DataBaseType, "BPAddressGetField"), field, EscapeSqlValue(cardCode), EscapeSqlValue(address), EscapeSqlValue(addressType));
                result = Methods.Query(session, query);
                if (!result.succeed) { return result; }

                XmlDocument xml = (XmlDocument)result.returnObject;
                var rows = xml.SelectNodes("//*[local-name()='row']");

                result.SetSucceed(GetNodeValue(rows[0], field));

                return result;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return new FunctionResult(ex);
            }
        }

        /// <summary>
        /// Finds business partner addresses for address validation, building the SQL from a base
        /// query plus one appended condition per filled filter. The base query depends on the
        /// company version: 1000000 or higher uses BPAddressesFind, anything lower uses
        /// BPAddressesFind92. Null or empty filter strings add nothing, so an all-empty filter set
        /// returns whatever the base query returns.
        /// </summary>
        public static FunctionResult BusinessPartnerAddressesGet(
            Session session,
            SapCompanyInfoModel sapCompanyInfo,
            AddressFiltersModel filters)
        {
            FunctionResult result = new FunctionResult();
            List<AddressValidationItem> list = new List<AddressValidationItem>();

            try
            {
                string query;

                if (sapCompanyInfo.Version >= 1000000)
                {
                    query = DbQueries.Get(session.DataBaseType, "BPAddressesFind");
                }
                else
                {
                    query = DbQueries.Get(session.DataBaseType, "BPAddressesFind92");
                }

                // Conditions are appended in a fixed order, each template receiving table, column
                // and quote-escaped value; BpGroup uses the WhereFilterNumberEqual template
                // instead of FilterString.
                if (!string.IsNullOrEmpty(filters.BpCode))
                {
                    query += string.Format(DbQueries.Get(session.DataBaseType, "FilterString"), "CRD1", "CardCode", EscapeSqlValue(filters.BpCode));
                }
                if (!string.IsNullOrEmpty(filters.BpName))
                {
                    query += string.Format(DbQueries.Get(session.DataBaseType, "FilterString"), "OCRD", "CardName", EscapeSqlValue(filters.BpName));
                }
                if (!string.IsNullOrEmpty(filters.BpGroup))
                {
                    query += string.Format(DbQueries.Get(session.DataBaseType, "WhereFilterNumberEqual"), "OCRD", "GroupCode", EscapeSqlValue(filters.BpGroup));
                }
                if (!string.IsNullOrEmpty(filters.BpType))
                {
                    query += string.Format(DbQueries.Get(session.DataBaseType, "FilterString"), "OCRD", "CardType", EscapeSqlValue(filters.BpType));
                }
                if (!string.IsNullOrEmpty(filters.AddressType))
                {
                    query += string.Format(DbQueries.Get(session.DataBaseType, "FilterString"), "CRD1", "AdresType", EscapeSqlValue(filters.AddressType));
                }
                if (!string.IsNullOrEmpty(filters.TaxCode))
                {
                    query += string.Format(DbQueries.Get(session.DataBaseType, "FilterString"), "CRD1", "TaxCode", EscapeSqlValue(filters.TaxCode));
                }
                if (!string.IsNullOrEmpty(filters.AddressName))
                {
                    query += string.Format(DbQueries.Get(session.DataBaseType, "FilterString"), "CRD1", "Address", EscapeSqlValue(filters.AddressName));
                }
                if (!string.IsNullOrEmpty(filters.Street))
                {
                    query += string.Format(DbQueries.Get(session.DataBaseType, "FilterString"), "CRD1", "Street", EscapeSqlValue(filters.Street));
                }
                if (!string.IsNullOrEmpty(filters.City))
                {
                    query += string.Format(DbQueries.Get(session.DataBaseType, "FilterString"), "CRD1", "City", EscapeSqlValue(filters.City));
                }
                if (!string.IsNullOrEmpty(filters.ZipCode))
                {
                    query += string.Format(DbQueries.Get(session.DataBaseType, "FilterString"), "CRD1", "ZipCode", EscapeSqlValue(filters.ZipCode));
                }
                if (!string.IsNullOrEmpty(filters.State))
                {
                    query += string.Format(DbQueries.Get(session.DataBaseType, "FilterString"), "CRD1", "State", EscapeSqlValue(filters.State));
                }
                if (!string.IsNullOrEmpty(filters.Country))
                {
                    query += string.Format(DbQueries.Get(session.DataBaseType, "FilterString"), "CRD1", "Country", EscapeSqlValue(filters.Country));
                }
                // DateTime.MinValue means no date filter; any other date is written as MM/dd/yy
                // with the invariant culture, so the text does not depend on the machine's
                // settings, and passed with U_VALRABEX_VALDATE to WhereFilterDateLE.
                if (filters.NotValidatedSince != DateTime.MinValue)
                {
                    query += string.Format(DbQueries.Get(session.DataBaseType, "WhereFilterDateLE"), "CRD1", "U_VALRABEX_VALDATE", filters.NotValidatedSince.ToString("MM/dd/yy", System.Globalization.CultureInfo.InvariantCulture));
                }

                result = Methods.Query(session, query);
                if (!result.succeed) { return result; }

                XmlDocument xml = (XmlDocument)result.returnObject;
                var rows = xml.SelectNodes("//*[local-name()='row']");

                for (int i = 0; i < rows.Count; i++)
                {
                    // Rows with an empty CardCode are skipped; every row must still contain a
                    // CardCode element, or InnerText on null throws and the whole call fails.
                    // AddressValidationItem reads the remaining fields from the row itself.
                    if (!string.IsNullOrEmpty(rows[i].SelectSingleNode(".//*[local-name()='CardCode']").InnerText))
                    {
                        list.Add(new AddressValidationItem(rows[i]));
                    }
                }

                result.SetSucceed(list);
                return result;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return new FunctionResult(ex);
            }
        }

        /// <summary>
        /// Lists the user fields of the given table as U_-prefixed codes with their descriptions.
        /// </summary>
        public static FunctionResult UdfFromTableGetList(Session session, string table)
        {
            FunctionResult result = new FunctionResult();
            List<CodeNameModel> list = new List<CodeNameModel>();

            try
            {
                string query = string.Format(DbQueries.Get(session.DataBaseType, "UdfFromTableGetList"), EscapeSqlValue(table));
                result = Methods.Query(session, query);
                if (!result.succeed) { return result; }

                XmlDocument xml = (XmlDocument)result.returnObject;
                var rows = xml.SelectNodes("//*[local-name()='row']");

                for (int i = 0; i < rows.Count; i++)
                {
                    // Rows whose AliasID is blank after trimming are skipped, so no bare U_ code
                    // is produced.
                    if (GetNodeValue(rows[i], "AliasID").Trim() != "")
                    {
                        list.Add(new CodeNameModel()
                        {
                            Code = "U_" + GetNodeValue(rows[i], "AliasID"),
                            Name = GetNodeValue(rows[i], "Descr")
                        });
                    }
                }

                result.SetSucceed(list);

                return result;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return new FunctionResult(ex);
            }
        }

        /// <summary>
        /// Reads DocNum and DocDate of a document by its DocEntry and returns them with that
        /// DocEntry and the type. docType chooses the header table, with Invoice and DownPayment
        /// sharing OINV; an unlisted docType returns a failed result without querying. docEntry
        /// must be an integer string, since it is converted both for the query and for DocEntry.
        /// </summary>
        public static FunctionResult GetNewDocumentData(Session session, SapDocType docType, string docEntry, bool draft)
        {
            FunctionResult result;
            NewGeneratedDocModel docData = new NewGeneratedDocModel();

            try
            {
                string table;

                switch (docType)
                {
                    case SapDocType.Invoice: table = "OINV"; break;
                    case SapDocType.DownPayment: table = "OINV"; break;
                    case SapDocType.DeliveryNotes: table = "ODLN"; break;
                    case SapDocType.SalesOrders: table = "ORDR"; break;
                    case SapDocType.ReturnRequest: table = "ORDN"; break;
                    case SapDocType.CreditNote: table = "ORIN"; break;
                    default: return new FunctionResult(false, "Document not defined");
                }

                // draft overrides whatever table the switch chose, so every supported type is read
                // from ODRF when draft is true.
                if (draft) { table = "ODRF"; }

                string query = string.Format(DbQueries.Get(session.DataBaseType, "NewDocumentGetData"), table, Convert.ToInt32(docEntry));
                result = Methods.Query(session, query);
                if (!result.succeed) { return result; }

                XmlDocument xml = (XmlDocument)result.returnObject;

                docData.DocEntry = Convert.ToInt32(docEntry);
                docData.DocNum = Convert.ToInt32(xml.SelectSingleNode("//*[local-name()='DocNum']").InnerText);
                // DocDate arrives as eight digits in yyyyMMdd form; ParseExact with the invariant
                // culture throws on any other shape, which ends in the catch.
                docData.DocDate = DateTime.ParseExact(xml.SelectSingleNode("//*[local-name()='DocDate']").InnerText, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
                docData.DocType = docType;

                result.SetSucceed(docData);

                return result;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return new FunctionResult(ex);
            }
        }

        /// <summary>
        /// Loads a business partner through Methods.GetByField and maps header fields, every U_
        /// element and each address into a BusinessPartnerModel. VATId comes from the element named
        /// by settings.BusinessPartnerIdNoField, so that setting decides which field holds the id.
        /// Missing elements read as empty strings through GetNodeValue, so VatLiable is false
        /// unless the text is exactly vLiable.
        /// </summary>
        public static FunctionResult BusinessPartnerGet(Session session, string cardCode, AvataxSettings settings)
        {
            FunctionResult result = new FunctionResult();
            BusinessPartnerModel bp = new BusinessPartnerModel();

            try
            {
                // GetByField receives the object name oBusinessPartners and the CardCode key; a
                // failed lookup is returned unchanged.
                result = Methods.GetByField(session, "oBusinessPartners", "CardCode", cardCode);
                if (!result.succeed)
                {
                    return result;
                }

                XmlNode node;
                XmlDocument doc = (XmlDocument)result.returnObject;

                // node is the BusinessPartners element; if it is missing, GetNodeValue is called
                // on null, throws, and the call fails in the catch.
                node = doc.SelectSingleNode("//*[local-name()='BusinessPartners']");

                bp.CardCode = GetNodeValue(node, "CardCode");
                bp.CardName = GetNodeValue(node, "CardName");
                bp.FatherCard = GetNodeValue(node, "FatherCard");
                bp.VatLiable = GetNodeValue(node, "VatLiable") == "vLiable";
                bp.ExemptNum = GetNodeValue(node, "ExemptNum");
                bp.Email = GetNodeValue(node, "E_Mail");
                bp.VATId = GetNodeValue(node, settings.BusinessPartnerIdNoField);

                // Selects every descendant of the BusinessPartners node whose name starts with U_,
                // and each match adds its element name and text to bp.UDFs.
                XmlNodeList udfsNodes = node.SelectNodes(".//*[starts-with(name(), 'U_')]");
                for (int i = 0; i < udfsNodes.Count; i++)
                {
                    bp.UDFs.Add(udfsNodes[i].Name, udfsNodes[i].InnerText);
                }

                #region Business Partner Addresses


                // The existence check searches the whole document; when BPAddresses is absent the
                // address list stays empty.
                node = doc.SelectSingleNode(".//*[local-name()='BPAddresses']");

                if (node != null)
                {
                    // The imported copy is not attached to its new document, so the absolute //row
                    // search below is rooted at the BPAddresses node and sees only address rows.
                    node = new XmlDocument().ImportNode(doc.SelectSingleNode("//*[local-name()='BPAddresses']"), true);

                    XmlNodeList nodes = node.SelectNodes("//*[local-name()='row']");

                    for (int i = 0; i < nodes.Count; i++)
                    {
                        // AddressType bo_BillTo maps to Bill and any other text, empty included,
                        // to Ship; Exempt is true only for YES in any letter case.
                        SapAddress address = new SapAddress()
                        {
                            AddressName = GetNodeValue(nodes[i], "AddressName"),
                            AddressType = GetNodeValue(nodes[i], "AddressType") == "bo_BillTo" ? SapAddress.AddressTypeEnum.Bill : SapAddress.AddressTypeEnum.Ship,
                            Street = GetNodeValue(nodes[i], "Street"),
                            Block = GetNodeValue(nodes[i], "Block"),
                            City = GetNodeValue(nodes[i], "City"),
                            State = GetNodeValue(nodes[i], "State"),
                            Country = GetNodeValue(nodes[i], "Country"),
                            County = GetNodeValue(nodes[i], "County"),
                            ZipCode = GetNodeValue(nodes[i], "ZipCode"),
                            ExemptionNo = GetNodeValue(nodes[i], "U_VALRABEX_ADDEXCODE"),
                            EntityUse = GetNodeValue(nodes[i], "U_VALRABEX_ENTITYCODE"),
                            Exempt = GetNodeValue(nodes[i], "U_VALRABEX_EXEMPT").ToUpper() == "YES"
                        };

                        // Coordinates are read for every address when SendGeoCoordinatesInAllTrx
                        // is set, otherwise only when Street and ZipCode are both empty.
                        if (settings.SendGeoCoordinatesInAllTrx || (string.IsNullOrEmpty(address.Street) && string.IsNullOrEmpty(address.ZipCode)))
                        {
                            double latitude, longitude;
                            // double.TryParse uses the current culture and both values must parse;
                            // if either fails, Latitude and Longitude are not set.
                            if (double.TryParse(GetNodeValue(nodes[i], "U_VALRABEX_LAT").Trim(), out latitude) &&
                            double.TryParse(GetNodeValue(nodes[i], "U_VALRABEX_LON").Trim(), out longitude))
                            {
                                // A zero in either coordinate counts as unset, so latitude 0 with
                                // longitude 12.5 leaves both unset.
                                if (latitude != 0 && longitude != 0)
                                {
                                    address.Latitude = Convert.ToDecimal(latitude);
                                    address.Longitude = Convert.ToDecimal(longitude);
                                }
                            }
                        }

                        bp.BPAddresses.Add(address);
                    }
                }
                #endregion

                result.SetSucceed(bp);
                return result;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return new FunctionResult(ex);
            }
        }

        /// <summary>
        /// Fetches a business partner through the BusinessPartnersService by CardCode and returns
        /// the service's XmlDocument as it came back.
        /// </summary>
        public static FunctionResult BusinessPartnerServiceGetXml(Session session, string cardCode)
        {
            try
            {
                FunctionResult result = Methods.ServiceGet(session, Methods.DiService.BusinessPartnersService, "BusinessPartnerParams", "CardCode", cardCode);
                if (!result.succeed) { return result; }

                XmlDocument xmlMasterData = (XmlDocument)result.returnObject;

                result.SetSucceed(xmlMasterData);
                return result;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return new FunctionResult(ex);
            }
        }

        /// <summary>
        /// Reads one item column named by field; no row gives success with an empty string, and
        /// field is also the element name read from the first match.
        /// </summary>
        public static FunctionResult ItemGetField(Session session, string itemCode, string field)
        {
            FunctionResult result = new FunctionResult();

            try
            {
                string query = string.Format(DbQueries.Get(session.DataBaseType, "ItemGetField"), field, EscapeSqlValue(itemCode));
                result = Methods.Query(session, query);
                if (!result.succeed) { return result; }

                XmlDocument xml = (XmlDocument)result.returnObject;
                var rows = xml.SelectNodes("//*[local-name()='row']");

                if (rows.Count > 0)
                {
                    result.SetSucceed(rows[0].SelectSingleNode("//*[local-name()='" + field + "']").InnerText);
                }
                else
                {
                    result.SetSucceed("");
                }

                return result;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return new FunctionResult(ex);
            }
        }

        /// <summary>
        /// Returns the tax code for an item, or success with an empty string when the query returns
        /// no row.
        /// </summary>
        public static FunctionResult ItemGetTaxCode(Session session, string itemCode)
        {
            FunctionResult result = new FunctionResult();

            try
            {
                string query = string.Format(DbQueries.Get(session.DataBaseType, "ItemGetTaxCode"), EscapeSqlValue(itemCode));
                result = Methods.Query(session, query);
                if (!result.succeed) { return result; }

                XmlDocument xml = (XmlDocument)result.returnObject;
                var rows = xml.SelectNodes("//*[local-name()='row']");

                if (rows.Count > 0)
                {
                    // The item's own U_VALRABEX_TAXCODE comes first; when it is blank after
                    // trimming, the GroupTaxCode from the same row is returned instead.
                    var itemTaxCode = rows[0].SelectSingleNode("//*[local-name()='U_VALRABEX_TAXCODE']").InnerText.Trim();
                    if (string.IsNullOrEmpty(itemTaxCode))
                        result.SetSucceed(rows[0].SelectSingleNode("//*[local-name()='GroupTaxCode']").InnerText.Trim());
                    else
                        result.SetSucceed(itemTaxCode);

                }
                else
                {
                    result.SetSucceed("");
                }

                return result;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return new FunctionResult(ex);
            }
        }

        /// <summary>
        /// Reads DfltWhs, ThousSep and the MltpBrnchs flag (Y in any case means true) from the
        /// OADMGet result; no row gives a failed result.
        /// </summary>
        public static FunctionResult AdminInfoGet(Session session)
        {
            FunctionResult result = new FunctionResult();
            AdminInfoModel adminInfo = new AdminInfoModel();

            try
            {
                string query = DbQueries.Get(session.DataBaseType, "OADMGet");
                result = Methods.Query(session, query);
                if (!result.succeed) { return result; }

                XmlDocument xml = (XmlDocument)result.returnObject;
                var rows = xml.SelectNodes("//*[local-name()='row']");

                if (rows.Count > 0)
                {
                    adminInfo.DefaultWarehouse = rows[0].SelectSingleNode("//*[local-name()='DfltWhs']").InnerText;
                    adminInfo.ThousandsSeparator = rows[0].SelectSingleNode("//*[local-name()='ThousSep']").InnerText;
                    adminInfo.MltpBrnchs = rows[0].SelectSingleNode("//*[local-name()='MltpBrnchs']").InnerText.Trim().ToUpper() == "Y";

                    result.SetSucceed(adminInfo);
                }
                else
                {
                    result.SetFailed("Admin info not found");
                }

                return result;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return new FunctionResult(ex);
            }
        }

        /// <summary>
        /// Performs the same read as the parameterless overload on a session the caller owns and
        /// keeps open, and also derives SapCompanyLocalization from the localization code.
        /// </summary>
        public static FunctionResult SapCompanyInfoGetDIServer(Session session)
        {
            FunctionResult result = new FunctionResult();
            SapCompanyInfoModel sapCompanyInfo = new SapCompanyInfoModel();

            try
            {
                result = Methods.Query(session, DbQueries.Get(session.DataBaseType, "SapCompanyInfoGet"));
                if (!result.succeed) { return result; }

                XmlDocument xml = (XmlDocument)result.returnObject;

                XmlNode row = xml.SelectSingleNode("//*[local-name()='row']");

                sapCompanyInfo.Localization = row.SelectSingleNode(".//*[local-name()='LawsSet']").InnerText.Trim().ToUpper();
                sapCompanyInfo.ManageFreights = row.SelectSingleNode(".//*[local-name()='EnblExpns']").InnerText.Trim().ToUpper() == "Y";
                sapCompanyInfo.Version = Convert.ToInt32(row.SelectSingleNode(".//*[local-name()='Version']").InnerText.Trim().ToUpper());

                // CA and US map to CompanyLocalization.US, DE and GB to EU, and every other code
                // to GLOBAL; for example LawsSet " us " is stored as US and maps to US.
                switch (sapCompanyInfo.Localization.ToUpper().Trim())
                {
                    case "CA":
                    case "US":
                        sapCompanyInfo.SapCompanyLocalization = CompanyLocalization.US;
                        break;

                    case "DE":
                    case "GB":
                        sapCompanyInfo.SapCompanyLocalization = CompanyLocalization.EU;
                        break;

                    default:
                        sapCompanyInfo.SapCompanyLocalization = CompanyLocalization.GLOBAL;
                        break;
                }

                result.SetSucceed(sapCompanyInfo);

                return result;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                result.SetFailed(ex);
                return result;
            }
        }

        /// <summary>
        /// Reads three values from the first ShipViaLbsiParamsGet row: two flags that are true for
        /// Y in any case, and U_GFB kept as trimmed text. With no row, row is null and the call
        /// fails in the catch.
        /// </summary>
        public static FunctionResult ShipViaLbsiParamsGet(Session session)
        {
            FunctionResult result = new FunctionResult();
            ShipViaLbsiParamsModel shipViaLbsiParams = new ShipViaLbsiParamsModel();

            try
            {
                result = Methods.Query(session, DbQueries.Get(session.DataBaseType, "ShipViaLbsiParamsGet"));
                if (!result.succeed) { return result; }

                XmlDocument xml = (XmlDocument)result.returnObject;

                XmlNode row = xml.SelectSingleNode("//*[local-name()='row']");

                shipViaLbsiParams.AddFreight = row.SelectSingleNode(".//*[local-name()='U_Add_Freight']").InnerText.Trim().ToUpper() == "Y";
                shipViaLbsiParams.AddHandlingCharges = row.SelectSingleNode(".//*[local-name()='U_Add_HandChg']").InnerText.Trim().ToUpper() == "Y";
                shipViaLbsiParams.GetFreightOn = row.SelectSingleNode(".//*[local-name()='U_GFB']").InnerText.Trim();

                result.SetSucceed(shipViaLbsiParams);

                return result;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                result.SetFailed(ex);
                return result;
            }
        }

        /// <summary>
        /// Runs ShipViaExecuteSPReturnHandling with docNum, quote-escaped objType and key, and
        /// returns success with no object; any rows the query returns are ignored.
        /// </summary>
        public static FunctionResult ShipViaExecuteSPReturnHandling(Session session, int docNum, string objType, int key)
        {
            FunctionResult result = new FunctionResult();

            try
            {
                result = Methods.Query(session, string.Format(DbQueries.Get(session.DataBaseType, "ShipViaExecuteSPReturnHandling"), docNum, EscapeSqlValue(objType), key));
                if (!result.succeed) { return result; }

                result.SetSucceed();

                return result;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                result.SetFailed(ex);
                return result;
            }
        }

        /// <summary>
        /// Runs ShipViaLbsiExpenseChargeDelete for key; the int key is formatted without escaping,
        /// and success carries no object.
        /// </summary>
        public static FunctionResult ShipViaLbsiExpenseChargeDelete(Session session, int key)
        {
            FunctionResult result = new FunctionResult();

            try
            {
                result = Methods.Query(session, string.Format(DbQueries.Get(session.DataBaseType, "ShipViaLbsiExpenseChargeDelete"), key));
                if (!result.succeed) { return result; }

                result.SetSucceed();

                return result;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                result.SetFailed(ex);
                return result;
            }
        }

        /// <summary>
        /// Reads the expense code and charge from the first row for key. U_ExpCharge is parsed with
        /// the invariant culture, so 12.50 reads as twelve and a half whatever the machine's
        /// locale; no row or an unparsable charge ends in the catch.
        /// </summary>
        public static FunctionResult ShipViaLbsiExpenseChargeGet(Session session, int key)
        {
            FunctionResult result = new FunctionResult();
            ShipViaExpenseChargeModel shipViaExpenseCharge = new ShipViaExpenseChargeModel();

            try
            {
                result = Methods.Query(session, string.Format(DbQueries.Get(session.DataBaseType, "ShipViaLbsiExpenseChargeGet"), key));
                if (!result.succeed) { return result; }

                XmlDocument xml = (XmlDocument)result.returnObject;

                XmlNode row = xml.SelectSingleNode("//*[local-name()='row']");

                shipViaExpenseCharge.ExpenseCode = row.SelectSingleNode(".//*[local-name()='U_ExpCode']").InnerText.Trim();
                shipViaExpenseCharge.ExpenseCharge = Convert.ToDouble(row.SelectSingleNode(".//*[local-name()='U_ExpCharge']").InnerText.Trim(), System.Globalization.CultureInfo.InvariantCulture);

                result.SetSucceed(shipViaExpenseCharge);

                return result;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                result.SetFailed(ex);
                return result;
            }
        }

        /// <summary>
        /// Makes sure a DocumentAdditionalExpenses element exists. An existing one anywhere in the
        /// document is left as it is and success is returned; otherwise an empty one is appended as
        /// the last child of the first Document element, in Document's namespace. A document
        /// without a Document element fails in the catch.
        /// </summary>
        public static FunctionResult AddDocumentsAdditionalExpensesNode(XmlDocument xml)
        {
            FunctionResult result = new FunctionResult();

            try
            {
                XmlNode docFatherNode = xml.SelectSingleNode("//*[local-name()='DocumentAdditionalExpenses']");
                if (docFatherNode != null) { return new FunctionResult(true); }

                docFatherNode = xml.SelectSingleNode("//*[local-name()='Document']");
                XmlElement additionalExpensesNode = xml.CreateElement("DocumentAdditionalExpenses", docFatherNode.NamespaceURI);
                docFatherNode.AppendChild(additionalExpensesNode);

                result.SetSucceed();

                return result;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return new FunctionResult(ex);
            }
        }

        /// <summary>
        /// Create a specified node if it doesn't exists
        /// </summary>
        /// <param name="xml"></param>
        /// <param name="nodeName"></param>
        /// <returns></returns>
        public static FunctionResult AddNodeToDoc(XmlDocument xml, string nodeName)
        {
            FunctionResult result = new FunctionResult();

            try
            {
                // Uses the same check-then-append as AddDocumentsAdditionalExpensesNode, but under
                // the first BO element, so calling it twice with one name adds the element once.
                // nodeName sits inside a quoted XPath literal and must not contain an apostrophe.
                XmlNode docFatherNode = xml.SelectSingleNode("//*[local-name()='" + nodeName + "']");
                if (docFatherNode != null) { return new FunctionResult(true); }

                docFatherNode = xml.SelectSingleNode("//*[local-name()='BO']");
                XmlElement newNode = xml.CreateElement(nodeName, docFatherNode.NamespaceURI);
                docFatherNode.AppendChild(newNode);

                result.SetSucceed();

                return result;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return new FunctionResult(ex);
            }
        }

        /// <summary>
        /// Query a value that must be a number
        /// </summary>
        /// <param name="session"></param>
        /// <param name="query"></param>
        /// <returns></returns>
        public static FunctionResult QueryQty(Session session, string query)
        {
            FunctionResult result = new FunctionResult();

            try
            {
                // The query must return a column named Qty holding an integer string; Qty 7 in the
                // first row gives returnObject 7. No row gives a failed result with no message,
                // and a value such as 7.5 fails in the catch.
                result = Methods.Query(session, query);
                if (!result.succeed) { return result; }

                XmlDocument xml = (XmlDocument)result.returnObject;
                var rows = xml.SelectNodes("//*[local-name()='row']");

                if (rows.Count > 0)
                {
                    return new FunctionResult(true, Convert.ToInt32(rows[0].SelectSingleNode(".//*[local-name()='Qty']").InnerText));
                }
                else
                {
                    return new FunctionResult(false);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                result.SetFailed(ex);
                return result;
            }
        }

        public static XmlNode AppendDirectChildNode(XmlDocument xml, XmlNode fatherNode, string nodeName, string value)
        {
            // Only direct children (./) are matched, so a same-named element deeper down is
            // ignored and a new direct child is made instead. An existing child has its text
            // replaced; a new one is created in the parent's namespace and appended last, and
            // either way the returned node holds value.
            XmlNode node = fatherNode.SelectSingleNode("./*[local-name()='" + nodeName + "']");
            if (node != null)
            {
                node.InnerText = value;
            }
            else
            {
                node = xml.CreateElement(nodeName, fatherNode.NamespaceURI);
                node.InnerText = value;
                fatherNode.AppendChild(node);
            }

            return node;
        }

        /// <summary>
        /// Add a child node to the given node with the specified localName and value
        /// </summary>
        /// <param name="xml"></param>
        /// <param name="fatherNode"></param>
        /// <param name="nodeName"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static XmlNode AppendChildNode(XmlDocument xml, XmlNode fatherNode, string nodeName, string value)
        {
            // All descendants (.//) are searched, so the first same-named element at any depth is
            // updated, and a child is appended to fatherNode only when none exists. A new element
            // is created with no namespace, unlike in AppendDirectChildNode.
            XmlNode node = fatherNode.SelectSingleNode(".//*[local-name()='" + nodeName + "']");
            if (node != null)
            {
                node.InnerText = value;
            }
            else
            {
                node = xml.CreateElement(nodeName);
                node.InnerText = value;
                fatherNode.AppendChild(node);
            }

            return node;
        }

        /// <summary>
        /// Copy the specified xml node using the node name once found in the source node
        /// </summary>
        /// <param name="sourceNode"></param>
        /// <param name="targetNode"></param>
        /// <param name="nodeName"></param>
        public static void CopyNode(XmlDocument targetXml, XmlNode sourceNode, XmlNode targetNode, string nodeName)
        {
            // nil records whether the source carries an attribute whose Name is exactly nil; once
            // set it stays true for the rest of the loop.
            bool nil = false;

            XmlNode copyNode;
            // nodeName must exist under sourceNode; otherwise xmlNodeCopyFrom is null and the
            // attribute loop throws to the caller.
            XmlNode xmlNodeCopyFrom = sourceNode.SelectSingleNode(".//*[local-name()='" + nodeName + "']");

            // The copy is created by targetXml because AppendChild on targetNode accepts only
            // nodes owned by the target's document; it gets no namespace.
            copyNode = targetXml.CreateElement(nodeName);

            for (int i = 0; i < xmlNodeCopyFrom.Attributes.Count; i++)
            {
                if (!nil)
                    nil = xmlNodeCopyFrom.Attributes[i].Name == "nil";

                // Attributes are rebuilt by name and value instead of being moved, since the
                // source attributes belong to another document.
                XmlAttribute attribute = targetXml.CreateAttribute(xmlNodeCopyFrom.Attributes[i].Name);
                attribute.Value = xmlNodeCopyFrom.Attributes[i].Value;
                copyNode.Attributes.Append(attribute);
            }

            // When the source is marked nil, its text is not copied and the new element carries
            // only the attributes.
            if (!nil)
                copyNode.InnerText = xmlNodeCopyFrom.InnerText;

            targetNode.AppendChild(copyNode);
        }

        /// <summary>
        /// Sets the text of every descendant with the given local name; when none matches, nothing
        /// changes.
        /// </summary>
        public static void SetMultipleNodesValues(XmlNode xmlNode, string nodeLocalName, string value)
        {
            XmlNodeList nodes = xmlNode.SelectNodes(".//*[local-name()='" + nodeLocalName + "']");

            foreach (XmlNode f in nodes)
            {
                f.InnerText = value;
            }
        }

        /// <summary>
        /// Removes each matching descendant element, with its content, from its parent; when none
        /// matches, nothing changes.
        /// </summary>
        public static void RemoveNodesValues(XmlNode xmlNode, string nodeLocalName)
        {
            XmlNodeList nodes = xmlNode.SelectNodes(".//*[local-name()='" + nodeLocalName + "']");

            foreach (XmlNode f in nodes)
            {
                f.ParentNode.RemoveChild(f);
            }
        }

        public static void RemoveNodeAttributes(XmlNode xmlNode)
        {
            // Copying the attributes into a list first lets each one be removed inside the loop
            // without changing the collection being enumerated.
            foreach (XmlAttribute attribute in xmlNode.Attributes.Cast<XmlAttribute>().ToList())
            {
                xmlNode.Attributes.Remove(attribute);
            }
        }

        /// <summary>
        /// Set an xml node inner text with the specified value
        /// </summary>
        /// <param name="xml"></param>
        /// <param name="value"></param>
        public static void SetNodeValue(XmlDocument xml, string nodeLocalName, string value)
        {
            // Sets the first match in document order and throws NullReferenceException when no
            // element matches.
            xml.SelectSingleNode(".//*[local-name()='" + nodeLocalName + "']").InnerText = value;
        }

        public static void SetNodeValue(XmlNode node, string nodeLocalName, string value)
        {
            // Searches relative to node and, like the XmlDocument overload, throws when no element
            // matches.
            node.SelectSingleNode(".//*[local-name()='" + nodeLocalName + "']").InnerText = value;
        }

        /// <summary>
        /// Get the inner text of the specified xml node localname
        /// </summary>
        /// <param name="xml"></param>
        /// <param name="nodeLocalName"></param>
        /// <returns></returns>
        public static string GetNodeValue(XmlDocument xml, string nodeLocalName)
        {
            // Unlike the XmlNode overload below, this throws when the element is missing; an
            // argument typed as XmlDocument binds here, while one typed as XmlNode binds to the
            // overload that returns an empty string.
            return xml.SelectSingleNode(".//*[local-name()='" + nodeLocalName + "']").InnerText;
        }

        public static string GetNodeValue(XmlNode xmlNode, string nodeLocalName)
        {
            XmlNode node = xmlNode.SelectSingleNode(".//*[local-name()='" + nodeLocalName + "']");
            // A missing element yields an empty string, which lets callers map optional columns to
            // empty values without a null check.
            if (node == null) { return ""; }

            return node.InnerText;
        }

        public static string GetDirectNodeValue(XmlNode xmlNode, string nodeLocalName)
        {
            // Only direct children count, so a same-named grandchild is not read and gives an
            // empty string.
            XmlNode node = xmlNode.SelectSingleNode("./*[local-name()='" + nodeLocalName + "']");
            if (node == null) { return ""; }

            return node.InnerText;
        }

        public static double GetNodeValueAsDouble(XmlNode xmlNode, string nodeLocalName)
        {
            XmlNode node = xmlNode.SelectSingleNode(".//*[local-name()='" + nodeLocalName + "']");
            if (node == null)
            {
                return 0;
            }

            // The server writes numbers with a dot whatever the culture; empty text throws, and
            // only a missing node gives 0.
            return double.Parse(node.InnerText, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Copy the value of the same node between 2 xml documents
        /// </summary>
        /// <param name="fromXml"></param>
        /// <param name="toXml"></param>
        /// <param name="nodeLocalName"></param>
        public static void CopyNodeValue(XmlDocument fromXml, XmlDocument toXml, string nodeLocalName)
        {
            // Both documents must contain the element; the first match on each side is used, and a
            // missing one throws.
            toXml.SelectSingleNode(".//*[local-name()='" + nodeLocalName + "']").InnerText = fromXml.SelectSingleNode(".//*[local-name()='" + nodeLocalName + "']").InnerText;
        }

        public static void CopyNodeValue(XmlNode fromNode, XmlNode toNode, string nodeLocalName)
        {
            // Same copy for nodes; both searches are relative to their node and throw when either
            // element is missing.
            toNode.SelectSingleNode(".//*[local-name()='" + nodeLocalName + "']").InnerText = fromNode.SelectSingleNode(".//*[local-name()='" + nodeLocalName + "']").InnerText;
        }

        /// <summary>
        /// Remove the namespace declarations and prefixes from all the xml nodes
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public static XmlDocument RemoveXmlns(string xml)
        {
            // Takes XML text and parses it with LINQ to XML; malformed text throws to the caller,
            // since nothing here catches.
            XDocument doc = XDocument.Parse(xml);

            // Namespace declarations are removed from the root and every element below it; the loop
            // that follows strips the namespace from every element name, the root included.
            doc.Root.DescendantsAndSelf().Attributes().Where(x => x.IsNamespaceDeclaration).Remove();

            foreach (var elem in doc.Descendants())
            {
                // Setting Name to its LocalName puts each element into no namespace, so its prefix
                // goes as well.
                elem.Name = elem.Name.LocalName;
            }

            XmlDocument output = new XmlDocument();
            // Loading through CreateReader rebuilds the cleaned tree as an XmlDocument, so the
            // XmlNode-based helpers above can work on it.
            output.Load(doc.CreateReader());

            return output;
        }

        /// <summary>
        /// Computes the document-level discount amount from the sum of line totals: lines of 100
        /// and 50 with DiscountPercent 10 give 150 * 10 / 100 = 15. Nothing is caught here, so a
        /// missing Document element or a bad percent throws to the caller.
        /// </summary>
        public static decimal GetDocumentDiscountTotal(XmlNode xmlDoc)
        {
            // The Document node is imported into its own XmlDocument before DiscountPercent is
            // read.
            XmlNode doc = new XmlDocument().ImportNode(xmlDoc.SelectSingleNode("//*[local-name()='Document']"), true);

            // doc is typed as XmlNode, so the empty-string overload of GetNodeValue is used; a
            // missing DiscountPercent then reaches Convert.ToDecimal as an empty string, which
            // throws, and the text is parsed with the current culture.
            decimal discountPercentage = Convert.ToDecimal(GetNodeValue(doc, "DiscountPercent"));

            // The percentage applies to the summed line totals, taken from the whole xmlDoc by
            // GetLinesTotalSum.
            decimal linesTotalSum = GetLinesTotalSum(xmlDoc);

            return (linesTotalSum * discountPercentage) / 100;
        }

        /// <summary>
        /// Sums LineTotal over the children of the first DocumentLines element and returns 0 when
        /// there is no DocumentLines element.
        /// </summary>
        public static decimal GetLinesTotalSum(XmlNode xmlDoc)
        {
            decimal result = 0;

            if (xmlDoc.SelectSingleNode("//*[local-name()='DocumentLines']") != null)
            {
                decimal lineTotal;

                // The lines are imported into a fresh XmlDocument before their totals are read.
                XmlNode documentLines = new XmlDocument().ImportNode(xmlDoc.SelectSingleNode("//*[local-name()='DocumentLines']"), true);

                foreach (XmlNode xmlNode in documentLines.ChildNodes)
                {
                    if (decimal.TryParse(GetNodeValue(xmlNode, "LineTotal"), out lineTotal))
                        result += lineTotal;
                }
            }

            return result;
        }

        /// <summary>
        /// Doubles each single quote so the value stays inside a quoted SQL literal, turning it's
        /// into it''s. Null passes through, and string.Format then writes it as an empty string.
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
    }

}
