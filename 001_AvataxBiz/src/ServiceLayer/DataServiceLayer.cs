/*
 * Reads master data and open documents from a Service Layer OData endpoint and maps the JSON
 * replies into the application's models. GetSession logs in with the stored settings and saves
 * both the settings and the session in Globals. Every other query reads those two globals, so
 * GetSession must have succeeded before any of them is called. Each query method returns a
 * FunctionResult whose returnObject holds the mapped model or list. Any exception is logged and
 * turned into a failed result instead of being thrown to the caller.
 */
using Valrabex.Common;
using Valrabex.ServiceLayer;
using Valrabex.ServiceLayer.Models;
using Avatax.Biz.Models;
using Valrabex.AvataxLogic.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Avatax.Biz.ServiceLayer
{
	public static class DataServiceLayer
	{		
		/// <summary>
		/// Loads settings, logs in and publishes the session that all other methods read from
		/// Globals.
		/// </summary>
		public static async Task<FunctionResult> GetSession()
		{
			FunctionResult fr = new FunctionResult();
			try
			{
				// Settings.Get reports failure through its FunctionResult, so a failure here is
				// passed back unchanged before any login is tried.
				fr = Settings.Get();
				if (!fr.succeed) return fr;
				
				var settings = fr.returnObject as Settings;

				var loginReq = new LoginReq {
					CompanyDB = settings.ServiceLayer.CompanyDB,
					Password = settings.ServiceLayer.Password,
					UserName = settings.ServiceLayer.UserName
				};
				// The current global session is passed in together with the login request, and the
				// call's returnObject becomes the new session.
				fr = await Methods.GetConnection(settings.ServiceLayer, global::Avatax.Biz.Globals.serviceLayerSession, loginReq);
				if (!fr.succeed) return fr;
				
				// Globals are written only after a successful connection, so a failed login leaves
				// the previous settings and session in place.
				global::Avatax.Biz.Globals.settings = settings;				
				global::Avatax.Biz.Globals.serviceLayerSession = fr.returnObject as SessionData;
				return fr;
			}
			catch (Exception ex)
			{
				Common.Log.Error(ex);
				fr.SetFailed(ex);
				return fr;
			}		
		}
		
		
		/// <summary>
		/// Lists additional expense definitions with their five distribution rules.
		/// </summary>
		public static async Task<FunctionResult> AdditionalExpensesGetAll()
		{
			var fr = new FunctionResult();
			var ret = new List<AdditionalExpenseModel>();
			
			try
			{
				var query = @"AdditionalExpenses";
				fr = await Methods.Get(global::Avatax.Biz.Globals.settings.ServiceLayer, global::Avatax.Biz.Globals.serviceLayerSession, query: query);
				if (!fr.succeed) return fr;
				
				// A collection reply carries its rows in a "value" array, and every query below
				// reads rows the same way.
				var json = JObject.Parse(fr.returnObject.ToString());
				var array = json["value"] as JArray;
				foreach (var item in array)
				{
					// Distribution rules that are absent from a row become "", while a row without
					// ExpensCode or Name throws inside the try and turns the whole call into a
					// failed result.
					ret.Add(new AdditionalExpenseModel {
						ExpnsCode = item["ExpensCode"].ToString(),
						ExpnsName = item["Name"].ToString(),
						OcrCode = item["DistributionRule"] == null ? "" : item["DistributionRule"].ToString(),
						OcrCode2 = item["DistributionRule2"] == null ? "" : item["DistributionRule2"].ToString(),
						OcrCode3 = item["DistributionRule3"] == null ? "" : item["DistributionRule3"].ToString(),
						OcrCode4 = item["DistributionRule4"] == null ? "" : item["DistributionRule4"].ToString(),
						OcrCode5 = item["DistributionRule5"] == null ? "" : item["DistributionRule5"].ToString()
					});
				}
				
				fr.SetSucceed(ret);
				return fr;
			}
			catch (Exception ex)
			{
				Common.Log.Error(ex);
				fr.SetFailed(ex);
				return fr;
			}
		}
		
		
		/// <summary>
		/// Calls the GetAdminInfo company service action with an empty body and maps the reply into
		/// AdminInfoModel.
		/// </summary>
		public static async Task<FunctionResult> AdminInfoGet()
		{
			var fr = new FunctionResult();
			var ret = new AdminInfoModel();
			
			try
			{
				fr = await Methods.Post(global::Avatax.Biz.Globals.settings.ServiceLayer, global::Avatax.Biz.Globals.serviceLayerSession, "CompanyService_GetAdminInfo", "");
				if (!fr.succeed) return fr;
				
				var json = JObject.Parse(fr.returnObject.ToString());
				ret.DefaultWarehouse = json["DefaultWarehouse"].ToString();
				// The Service Layer sends booleans as the enum strings "tYES" and "tNO", so any
				// other value gives false.
				ret.MltpBrnchs = json["EnableBranches"].ToString() == "tYES";
				ret.ThousandsSeparator = json["ThousandsSeparator"].ToString();
				ret.MainCurrency = json["LocalCurrency"].ToString();
				ret.SystemCurrency = json["SystemCurrency"].ToString();
				// Convert.ToInt32 throws on a missing or non-numeric accuracy field, and the catch
				// below then returns a failed result.
				ret.TotalsAccuracy = Convert.ToInt32(json["TotalsAccuracy"].ToString());
				ret.AccuracyofQuantities = Convert.ToInt32(json["AccuracyofQuantities"].ToString());
				ret.PriceAccuracy = Convert.ToInt32(json["PriceAccuracy"].ToString());
				ret.RateAccuracy = Convert.ToInt32(json["RateAccuracy"].ToString());
				ret.PercentageAccuracy = Convert.ToInt32(json["PercentageAccuracy"].ToString());
				ret.MeasuringAccuracy = Convert.ToInt32(json["MeasuringAccuracy"].ToString());
				
				fr.SetSucceed(ret);
				return fr;
			}
			catch (Exception ex)
			{
				Common.Log.Error(ex);
				fr.SetFailed(ex);
				return fr;
			}
		}
		
		
		/// <summary>
		/// Lists business places as branches with numeric ids.
		/// </summary>
		public static async Task<FunctionResult> BranchesGet()
		{
			var fr = new FunctionResult();
			var ret = new List<BranchModel>();
			
			try
			{
				var query = @"BusinessPlaces";
				fr = await Methods.Get(global::Avatax.Biz.Globals.settings.ServiceLayer, global::Avatax.Biz.Globals.serviceLayerSession, query: query);
				if (!fr.succeed) return fr;
				
				var json = JObject.Parse(fr.returnObject.ToString());
				var array = json["value"] as JArray;
				foreach (var item in array)
				{
					ret.Add(new BranchModel {
						BranchId = int.Parse(item["BPLID"].ToString()),
						BranchName = item["BPLName"].ToString()
					});
				}
				
				fr.SetSucceed(ret);
				return fr;
			}
			catch (Exception ex)
			{
				Common.Log.Error(ex);
				fr.SetFailed(ex);
				return fr;
			}
		}
		
		/// <summary>
		/// Finds open documents of the entity set named by document, joined to their business
		/// partner so the partner group can be filtered and returned.
		/// </summary>
		public static async Task<FunctionResult> DocumentFind(string document, DocGenFindFiltersModel filters, bool isDraft, List<BpGroupModel> bpGroups)
		{
			var fr = new FunctionResult();
			var ret = new List<DocGenRunDoc>();
			string query = "";
			try
			{
				// $crossjoin pairs each document with each business partner, and the join
				// condition in $filter keeps only the matching pairs; $select trims each side to
				// the fields DocGenRunDoc reads.
				query = string.Format(@"$crossjoin({0},BusinessPartners)?$expand={0}($select=DocEntry, DocumentStatus, DocDate, DocDueDate, DocNum, DocType, DocObjectCode, CardCode, CardName, DocTotal, Comments),BusinessPartners($select=GroupCode)", document);
				
				// Every clause ends in " and " so that clauses can be added in any combination;
				// the trailing one is removed after all are added.
				string filterQuery = string.Format("&$filter={0}/CardCode eq BusinessPartners/CardCode and ", document);
				filterQuery += string.Format(@"{0}/DocumentStatus eq 'bost_Open' and ", document);
				// The Drafts entity set holds several document kinds, so FindDraftType restricts
				// it to one object code.
				if (document == "Drafts") filterQuery += string.Format(@"Drafts/DocObjectCode eq '{0}' and ", filters.FindDraftType);
				
				// DateTime.MinValue means "no bound", and dates are written as invariant
				// yyyy-MM-dd literals so that the local culture cannot change the format.
				if (filters.PostingDateFrom != DateTime.MinValue) filterQuery += string.Format(@"{0}/DocDate ge '{1}' and ", document, filters.PostingDateFrom.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
				if (filters.PostingDateTo != DateTime.MinValue) filterQuery += string.Format(@"{0}/DocDate le '{1}' and ", document, filters.PostingDateTo.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
				if (filters.DeliveryDateFrom.HasValue && filters.DeliveryDateFrom.Value != DateTime.MinValue) filterQuery += string.Format(@"{0}/DocDueDate ge '{1}' and ", document, filters.DeliveryDateFrom.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
				if (filters.DeliveryDateTo.HasValue && filters.DeliveryDateTo.Value != DateTime.MinValue) filterQuery += string.Format(@"{0}/DocDueDate le '{1}' and ", document, filters.DeliveryDateTo.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
				if (filters.DocNumFrom > 0) filterQuery += string.Format(@"{0}/DocNum ge {1} and ", document, filters.DocNumFrom);
				if (filters.DocNumTo > 0) filterQuery += string.Format(@"{0}/DocNum le {1} and ", document, filters.DocNumTo);
				// Quotes in text values are doubled by EscapeLiteral so that they stay inside the
				// OData string literal.
				if (filters.BpCode.Trim() != "") filterQuery += string.Format(@"{0}/CardCode eq '{1}' and ", document, EscapeLiteral(filters.BpCode));
				if (filters.BpName.Trim() != "") filterQuery += string.Format(@"{0}/CardName eq '{1}' and ", document, EscapeLiteral(filters.BpName));
				// int.Parse makes the group code a bare number; a non-numeric BpGroup throws and
				// the call fails.
				if (filters.BpGroup.Trim() != "") filterQuery += string.Format(@"BusinessPartners/GroupCode eq {0} and ", int.Parse(filters.BpGroup));
				
				// Filter1 to Filter3 are raw OData expressions used as format strings, with {0}
				// replaced by the entity set name. With document "Orders", "{0}/DocTotal gt 100"
				// becomes "Orders/DocTotal gt 100", and a literal brace in them would have to be
				// doubled.
				if (filters.Filter1 != null && filters.Filter1.Trim() != "") filterQuery += string.Format(@"{0} and ", string.Format(filters.Filter1, document));
				if (filters.Filter2 != null && filters.Filter2.Trim() != "") filterQuery += string.Format(@"{0} and ", string.Format(filters.Filter2, document));
				if (filters.Filter3 != null && filters.Filter3.Trim() != "") filterQuery += string.Format(@"{0} and ", string.Format(filters.Filter3, document));
				
				// Cuts the last five characters, the trailing " and ". With document "Invoices"
				// and DocNumFrom 100, the text ends "Invoices/DocNum ge 100 and " and becomes
				// "Invoices/DocNum ge 100".
				if (!string.IsNullOrEmpty(filterQuery)) filterQuery = filterQuery.Substring(0, filterQuery.Length - 5);
				
				// Newest documents come first because of the ordering on DocEntry descending.
				query  += filterQuery + string.Format(@"&$orderby={0}/DocEntry desc", document);
				
				fr = await Methods.Get(global::Avatax.Biz.Globals.settings.ServiceLayer, global::Avatax.Biz.Globals.serviceLayerSession, query: query);
				if (!fr.succeed) return fr;
				
				var json = JObject.Parse(fr.returnObject.ToString());
				var array = json["value"] as JArray;
				foreach (var item in array) ret.Add(new DocGenRunDoc(item, document, isDraft, bpGroups));
				
				// The day-of-month filters run on the client after the fetch, and a value outside
				// 1 to 31 turns them off. PostingDoM 15 keeps only documents posted on the 15th of
				// any month.
				if (filters.PostingDoM >= 1 && filters.PostingDoM <= 31) ret.RemoveAll(x => x.BaseDocDate.Day != filters.PostingDoM);
				if (filters.DeliveryDoM >= 1 && filters.DeliveryDoM <= 31) ret.RemoveAll(x => x.BaseDocDueDate.Day != filters.DeliveryDoM);
				
				fr.SetSucceed(ret);
				return fr;
			}
			catch (Exception ex)
			{
				Common.Log.Error(ex);
				// The built query is logged so that a rejected filter can be seen as it was sent.
				Common.Log.Info(query);
				fr.SetFailed(ex);
				return fr;
			}
		}
		
		/// <summary>
		/// Finds documents for reconciliation, chosen by cancel status instead of open status, and
		/// maps each pair into ReconcileDocument.
		/// </summary>
		public static async Task<FunctionResult> DocumentsForReconcileFind(string document, ReconcileFindFiltersModel filters, List<BpGroupModel> bpGroups, bool canceled)
		{
			var fr = new FunctionResult();
			var ret = new List<ReconcileDocument>();
			string query = "";
			try
			{		
				// Compared with DocumentFind, the selection adds Cancelled, TotalDiscount and the
				// tax user field that ReconcileDocument reads.
				query = string.Format(@"$crossjoin({0},BusinessPartners)?$expand={0}($select=DocEntry, DocumentStatus, Cancelled, DocDate, DocDueDate, DocNum, DocType, DocObjectCode, CardCode, CardName, DocTotal, TotalDiscount, Comments, U_VALRABEX_TAXSATAX),BusinessPartners($select=GroupCode)", document);
				
				string filterQuery = string.Format("&$filter={0}/CardCode eq BusinessPartners/CardCode and ", document);
				
				// canceled chooses between only canceled documents and only documents not canceled,
				// as the DI Server find does (Canceled Y or N). The two sets never overlap.
				if (canceled) filterQuery += string.Format(@"{0}/CancelStatus eq 'csYes' and ", document);
				else filterQuery += string.Format(@"{0}/CancelStatus eq 'csNo' and ", document);
				
				// Same bounds as in DocumentFind, with no delivery-date or day-of-month filters.
				if (filters.PostingDateFrom != DateTime.MinValue) filterQuery += string.Format(@"{0}/DocDate ge '{1}' and ", document, filters.PostingDateFrom.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
				if (filters.PostingDateTo != DateTime.MinValue) filterQuery += string.Format(@"{0}/DocDate le '{1}' and ", document, filters.PostingDateTo.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
				if (filters.DocNumFrom > 0) filterQuery += string.Format(@"{0}/DocNum ge {1} and ", document, filters.DocNumFrom);
				if (filters.DocNumTo > 0) filterQuery += string.Format(@"{0}/DocNum le {1} and ", document, filters.DocNumTo);
				if (filters.BpCode.Trim() != "") filterQuery += string.Format(@"{0}/CardCode eq '{1}' and ", document, EscapeLiteral(filters.BpCode));
				if (filters.BpName.Trim() != "") filterQuery += string.Format(@"{0}/CardName eq '{1}' and ", document, EscapeLiteral(filters.BpName));
				if (filters.BpGroup.Trim() != "") filterQuery += string.Format(@"BusinessPartners/GroupCode eq {0} and ", int.Parse(filters.BpGroup));
				
				// Only Filter1 has its {0} replaced with the entity set name here; Filter2 and
				// Filter3 are added as they are given.
				if (filters.Filter1 != null && filters.Filter1.Trim() != "") 
				{
					filterQuery += string.Format(@"{0} and ", string.Format(filters.Filter1, document));
				}
				if (filters.Filter2 != null && filters.Filter2.Trim() != "") filterQuery += string.Format(@"{0} and ", filters.Filter2);
				if (filters.Filter3 != null && filters.Filter3.Trim() != "") filterQuery += string.Format(@"{0} and ", filters.Filter3);
				
				if (!string.IsNullOrEmpty(filterQuery)) filterQuery = filterQuery.Substring(0, filterQuery.Length - 5);
				
				query  += filterQuery + string.Format(@"&$orderby={0}/DocEntry desc", document);
				
				fr = await Methods.Get(global::Avatax.Biz.Globals.settings.ServiceLayer, global::Avatax.Biz.Globals.serviceLayerSession, query: query);
				if (!fr.succeed) return fr;
				
				var json = JObject.Parse(fr.returnObject.ToString());
				var array = json["value"] as JArray;
				foreach (var item in array) ret.Add( new ReconcileDocument(item, document, bpGroups) );
				
				fr.SetSucceed(ret);
				return fr;
			}
			catch (Exception ex)
			{
				Common.Log.Error(ex);
				Common.Log.Info(query);
				fr.SetFailed(ex);
				return fr;
			}
		}
		
		/// <summary>
		/// Reads one document by DocEntry through the same cross join so that the partner group
		/// comes with it.
		/// </summary>
		public static async Task<FunctionResult> DocumentForReconcileFindOne(string document, int docEntry, List<BpGroupModel> bpGroups)
		{
			var fr = new FunctionResult();
			string query = "";
			try
			{		
				query = string.Format(@"$crossjoin({0},BusinessPartners)?$expand={0}($select=DocEntry, DocumentStatus, Cancelled, DocDate, DocDueDate, DocNum, DocType, DocObjectCode, CardCode, CardName, DocTotal, TotalDiscount, Comments, U_VALRABEX_TAXSATAX),BusinessPartners($select=GroupCode)", document);
				query += string.Format("&$filter={0}/CardCode eq BusinessPartners/CardCode and ", document);
				// No trailing " and " is added here, so the filter needs no trimming.
				query += string.Format(@"{0}/DocEntry eq {1} ", document, docEntry);
				
				fr = await Methods.Get(global::Avatax.Biz.Globals.settings.ServiceLayer, global::Avatax.Biz.Globals.serviceLayerSession, query: query);
				if (!fr.succeed) return fr;
				
				var json = JObject.Parse(fr.returnObject.ToString());
				var array = json["value"] as JArray;

				// An empty reply makes array[0] throw, so a DocEntry that is not found comes back
				// as a failed result.
				fr.SetSucceed(new ReconcileDocument(array[0], document, bpGroups));
				return fr;
			}
			catch (Exception ex)
			{
				Common.Log.Error(ex);
				Common.Log.Info(query);
				fr.SetFailed(ex);
				return fr;
			}
		}
		
		
		/// <summary>
		/// Lists business partner groups; Code is kept as a string, as the document queries use it.
		/// </summary>
		public static async Task<FunctionResult> BusinessPartnerGroupsGet()
		{
			var fr = new FunctionResult();
			var ret = new List<BpGroupModel>();
			
			try
			{
				var query = @"BusinessPartnerGroups";
				fr = await Methods.Get(global::Avatax.Biz.Globals.settings.ServiceLayer, global::Avatax.Biz.Globals.serviceLayerSession, query: query);
				if (!fr.succeed) return fr;
				
				var json = JObject.Parse(fr.returnObject.ToString());
				var array = json["value"] as JArray;
				foreach (var item in array)
				{
					ret.Add(new BpGroupModel {
						GroupCode = item["Code"].ToString(),
						GroupName = item["Name"].ToString()
					});
				}
				
				fr.SetSucceed(ret);
				return fr;
			}
			catch (Exception ex)
			{
				Common.Log.Error(ex);
				fr.SetFailed(ex);
				return fr;
			}
		}
		
		
		/// <summary>
		/// Starts a fresh session, then joins the company info action and the localization query
		/// into one model.
		/// </summary>
		public static async Task<FunctionResult> CompanyInfoGet()
		{
			var fr = new FunctionResult();
			var ret = new SapCompanyInfoModel();
			
			try
			{
				// The session is refreshed first, so this method does not need an earlier
				// GetSession call.
				fr = await GetSession();
				if (!fr.succeed) return fr;
				
				fr = await Methods.Post(global::Avatax.Biz.Globals.settings.ServiceLayer, global::Avatax.Biz.Globals.serviceLayerSession, "CompanyService_GetCompanyInfo", "");
				if (!fr.succeed) return fr;
				
				var json = JObject.Parse(fr.returnObject.ToString());
				ret.ManageFreights = json["EnableExpensesManagement"].ToString() == "tYES";
				ret.Version = Convert.ToInt32(json["Version"].ToString());
				
				// fr is reused for the localization call, and its result is then replaced by
				// SetSucceed(ret) below.
				fr = await CompanyLocalizationGet();
				if (!fr.succeed) return fr;
				// ToString on the LawsSet token, or on "" when the query returned no rows.
				ret.Localization = fr.returnObject.ToString();
				
				fr.SetSucceed(ret);
				return fr;
			}
			catch (Exception ex)
			{
				Common.Log.Error(ex);
				fr.SetFailed(ex);
				return fr;
			}
		}
		
		/// <summary>
		/// Makes sure a stored SQL query exists in the Service Layer, runs it, and returns the
		/// LawsSet value of its first row.
		/// </summary>
		static async Task<FunctionResult> CompanyLocalizationGet()
		{
			var fr = new FunctionResult();

			try
			{
				var queryName = "ValrabexSapCompanyLocalization";
				
				// A failed read of the stored query is taken to mean that it does not exist yet.
				fr = await Methods.Get(global::Avatax.Biz.Globals.settings.ServiceLayer, global::Avatax.Biz.Globals.serviceLayerSession, query: string.Format("SQLQueries('{0}')", queryName));
				if (!fr.succeed) {
					// Creates the stored query from the text that DbQueries supplies under the
					// same name; if creation fails, that failure is returned.
					fr = await Methods.Post(global::Avatax.Biz.Globals.settings.ServiceLayer, global::Avatax.Biz.Globals.serviceLayerSession, "SQLQueries", DbQueries.GetServiceLayer("ValrabexSapCompanyLocalization"));
					if (!fr.succeed) return fr;
				}
				
				// The /List path runs the stored query and returns its rows in "value".
				fr = await Methods.Get(global::Avatax.Biz.Globals.settings.ServiceLayer, global::Avatax.Biz.Globals.serviceLayerSession, query: string.Format("SQLQueries('{0}')/List", queryName));
				if (!fr.succeed) return fr;

				var jobj = JObject.Parse(fr.returnObject.ToString());
				var rows = jobj["value"] as JArray;
				// With no rows the result is the empty string, so callers always get a value on
				// success.
				if (rows.Count > 0) fr.SetSucceed(rows[0]["LawsSet"]);
				else fr.SetSucceed("");
				
				return fr;
			}
			catch (Exception ex)
			{
				Common.Log.Error(ex);
				fr.SetFailed(ex);
				return fr;
			}
		}
		
		/// <summary>
		/// Builds sales tax codes together with their authority lines, naming each line's authority
		/// type from a first lookup query.
		/// </summary>
		public static async Task<FunctionResult> SalesTaxesGetAll()
		{
			var fr = new FunctionResult();
			var ret = new List<SalesTaxModel>();
			var staTypes = new Dictionary<int, string>();
			
			try
			{
				var query = @"SalesTaxAuthoritiesTypes";
				fr = await Methods.Get(global::Avatax.Biz.Globals.settings.ServiceLayer, global::Avatax.Biz.Globals.serviceLayerSession, query: query);
				if (!fr.succeed) return fr;
				
				var json = JObject.Parse(fr.returnObject.ToString());
				var array = json["value"] as JArray;
				foreach (var item in array)
				{
					// Numerators are dictionary keys, so a duplicate numerator throws and fails
					// the whole call.
					staTypes.Add(int.Parse(item["Numerator"].ToString()), item["Name"].ToString());
				}
				
				query = @"SalesTaxCodes";
				fr = await Methods.Get(global::Avatax.Biz.Globals.settings.ServiceLayer, global::Avatax.Biz.Globals.serviceLayerSession, query: query);
				if (!fr.succeed) return fr;
				
				json = JObject.Parse(fr.returnObject.ToString());
				array = json["value"] as JArray;
				foreach (var item in array)
				{
					var tax = new SalesTaxModel {
						Code = item["Code"].ToString(),
						Name = item["Name"].ToString(),
						STA = new List<SalesTaxAuthorityModel>()
					};
					
					// The lines of each code come embedded in the code row as the
					// SalesTaxCodes_Lines array.
					var lines = item["SalesTaxCodes_Lines"] as JArray;
					foreach (var line in lines)
					{
						// The type name is looked up in staTypes; a line whose STAType was not in
						// the first reply throws KeyNotFoundException and the call fails.
						tax.STA.Add(new SalesTaxAuthorityModel {
							Code = line["STACode"].ToString(),
							Name = line["STCCode"].ToString(),
							Type = int.Parse(line["STAType"].ToString()),
							TypeName = staTypes[int.Parse(line["STAType"].ToString())]
						});
					}
					
					ret.Add(tax);
				}
				
				fr.SetSucceed(ret);
				return fr;
			}
			catch (Exception ex)
			{
				Common.Log.Error(ex);
				fr.SetFailed(ex);
				return fr;
			}
		}
		
		/// <summary>
		/// Lists VAT groups as code and name pairs.
		/// </summary>
		public static async Task<FunctionResult> VatGroupsGetAll()
		{
			var fr = new FunctionResult();
			var ret = new List<CodeNameModel>();
			
			try
			{
				var query = @"VatGroups";
				fr = await Methods.Get(global::Avatax.Biz.Globals.settings.ServiceLayer, global::Avatax.Biz.Globals.serviceLayerSession, query: query);
				if (!fr.succeed) return fr;
				
				var json = JObject.Parse(fr.returnObject.ToString());
				var array = json["value"] as JArray;
				foreach (var item in array)
				{
					ret.Add(new CodeNameModel {
						Code = item["Code"].ToString(),
						Name = item["Name"].ToString()
					});
				}
				
				fr.SetSucceed(ret);
				return fr;
			}
			catch (Exception ex)
			{
				Common.Log.Error(ex);
				fr.SetFailed(ex);
				return fr;
			}
		}	
				
		/// <summary>
		/// Lists only dimensions whose IsActive flag is tYES, with numeric codes.
		/// </summary>
		public static async Task<FunctionResult> DimensionsGetActive()
		{
			var fr = new FunctionResult();
			var ret = new List<DimensionModel>();
			
			try
			{
				var query = @"Dimensions?$filter=IsActive eq 'tYES'";
				fr = await Methods.Get(global::Avatax.Biz.Globals.settings.ServiceLayer, global::Avatax.Biz.Globals.serviceLayerSession, query: query);
				if (!fr.succeed) return fr;
				
				var json = JObject.Parse(fr.returnObject.ToString());
				var array = json["value"] as JArray;
				foreach (var item in array)
				{
					ret.Add(new DimensionModel {
						DimCode = int.Parse(item["DimensionCode"].ToString()),
						DimDesc = item["DimensionDescription"].ToString()
					});
				}
				
				fr.SetSucceed(ret);
				return fr;
			}
			catch (Exception ex)
			{
				Common.Log.Error(ex);
				fr.SetFailed(ex);
				return fr;
			}
		}
		
		
		/// <summary>
		/// Lists user-defined fields of tables whose name starts with tableName, optionally
		/// restricted to text or numeric fields.
		/// </summary>
		public static async Task<FunctionResult> UDFFromTableGet(string tableName, string filterType)
		{
			var fr = new FunctionResult();
			var ret = new List<CodeNameModel>();
			var filter = "";
			
			try
			{
				// Both the short letter and the full enum name choose a type; any other
				// filterType, null included, adds no type restriction.
				switch (filterType) {
					case "A":
					case "db_Alpha":
						filter = " and Type eq 'db_Alpha'";
						break;
					case "B":
					case "db_Float":
						filter = " and Type eq 'db_Float'";
						break;
				}
				
				// startswith matches by prefix, so a tableName such as "OCR" also matches every
				// longer table name that begins with it.
				var query = string.Format(@"UserFieldsMD?$filter=startswith(TableName, '{0}'){1}&$select=Name,Description", EscapeLiteral(tableName), filter);
				fr = await Methods.Get(global::Avatax.Biz.Globals.settings.ServiceLayer, global::Avatax.Biz.Globals.serviceLayerSession, query: query);
				if (!fr.succeed) return fr;
				
				var json = JObject.Parse(fr.returnObject.ToString());
				var array = json["value"] as JArray;
				foreach (var item in array)
				{
					// The "U_" prefix gives the property name under which the field appears in
					// entity JSON, as U_VALRABEX_TAXSATAX does in the document queries.
					ret.Add(new CodeNameModel {
						Code = "U_" + item["Name"].ToString(),
						Name = item["Description"].ToString()
					});
				}
				
				fr.SetSucceed(ret);
				return fr;
			}
			catch (Exception ex)
			{
				Common.Log.Error(ex);
				fr.SetFailed(ex);
				return fr;
			}
		}
		
		
		/// <summary>
		/// Finds business partner addresses for validation, one result per partner and address
		/// pair.
		/// </summary>
		public static async Task<FunctionResult> AddressesFind(AddressFiltersModel filters, List<BpGroupModel> bpGroups)
		{
			var fr = new FunctionResult();
			var ret = new List<AddressValidationItem>();
			string query = "";
			try
			{
				// Crossing partners with their address collection and joining on BPCode gives one
				// row per address, with the partner fields needed for grouping.
				query = @"$crossjoin(BusinessPartners,BusinessPartners/BPAddresses)?$expand=BusinessPartners($select=CardCode, CardName, CardType, GroupCode),BusinessPartners/BPAddresses($select=AddressName, Street, Block, ZipCode, City, County, Country, State, TaxCode, AddressType, RowNum, BPCode, TaasEnabled, U_VALRABEX_ENTITYCODE, U_VALRABEX_VALDATE, U_VALRABEX_LAT, U_VALRABEX_LON)";
		
		
				// This filter starts with the join condition and each clause adds a leading " and
				// ", so nothing needs trimming at the end.
				string filterQuery = "&$filter=BusinessPartners/CardCode eq BusinessPartners/BPAddresses/BPCode ";
				if (!string.IsNullOrEmpty(filters.BpCode)) filterQuery += string.Format(" and BusinessPartners/CardCode eq '{0}'", EscapeLiteral(filters.BpCode));
				if (!string.IsNullOrEmpty(filters.BpName)) filterQuery += string.Format(" and contains(BusinessPartners/CardName,'{0}')", EscapeLiteral(filters.BpName));
				if (!string.IsNullOrEmpty(filters.BpGroup)) filterQuery += string.Format(" and BusinessPartners/GroupCode eq {0}", int.Parse(filters.BpGroup));
				if (!string.IsNullOrEmpty(filters.BpType)) filterQuery += string.Format(" and BusinessPartners/CardType eq '{0}'", EscapeLiteral(filters.BpType));
				if (!string.IsNullOrEmpty(filters.AddressType)) filterQuery += string.Format(" and BusinessPartners/BPAddresses/AddressType eq '{0}'", EscapeLiteral(filters.AddressType));
				if (!string.IsNullOrEmpty(filters.TaxCode)) filterQuery += string.Format(" and BusinessPartners/BPAddresses/TaxCode eq '{0}'", EscapeLiteral(filters.TaxCode));
				if (!string.IsNullOrEmpty(filters.AddressName)) filterQuery += string.Format(" and contains(BusinessPartners/BPAddresses/AddressName,'{0}')", EscapeLiteral(filters.AddressName));
				if (!string.IsNullOrEmpty(filters.Street)) filterQuery += string.Format(" and contains(BusinessPartners/BPAddresses/Street,'{0}')", EscapeLiteral(filters.Street));
				if (!string.IsNullOrEmpty(filters.City)) filterQuery += string.Format(" and BusinessPartners/BPAddresses/City eq '{0}'", EscapeLiteral(filters.City));
				if (!string.IsNullOrEmpty(filters.ZipCode)) filterQuery += string.Format(" and contains(BusinessPartners/BPAddresses/ZipCode,'{0}')", EscapeLiteral(filters.ZipCode));
				if (!string.IsNullOrEmpty(filters.State)) filterQuery += string.Format(" and BusinessPartners/BPAddresses/State eq '{0}'", EscapeLiteral(filters.State));
				if (!string.IsNullOrEmpty(filters.Country)) filterQuery += string.Format(" and BusinessPartners/BPAddresses/Country eq '{0}'", EscapeLiteral(filters.Country));
				// Keeps addresses last validated on or before the given day, together with
				// addresses whose validation date is null, which were never validated.
				if (filters.NotValidatedSince != DateTime.MinValue) filterQuery += string.Format(" and (BusinessPartners/BPAddresses/U_VALRABEX_VALDATE le '{0}' or BusinessPartners/BPAddresses/U_VALRABEX_VALDATE eq null) ", filters.NotValidatedSince.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
				
				// Rows come back ordered by CardCode descending.
				query  += filterQuery + @"&$orderby=BusinessPartners/CardCode desc";
				
				fr = await Methods.Get(global::Avatax.Biz.Globals.settings.ServiceLayer, global::Avatax.Biz.Globals.serviceLayerSession, query: query);
				if (!fr.succeed) return fr;
				
				var json = JObject.Parse(fr.returnObject.ToString());
				var array = json["value"] as JArray;
				// Each row is handed whole to AddressValidationItem, which reads both sides of the
				// join and takes bpGroups for the partner group.
				foreach (var item in array) ret.Add(new AddressValidationItem(item, bpGroups));
				
				fr.SetSucceed(ret);
				return fr;
			}
			catch (Exception ex)
			{
				Common.Log.Error(ex);
				Common.Log.Info(query);
				fr.SetFailed(ex);
				return fr;
			}
		}
		
		/// <summary>
		/// Doubles single quotes to make an OData string literal: A'B becomes A''B. A null value
		/// stays null.
		/// </summary>
		static string EscapeLiteral(string value)
		{
			return value == null ? null : value.Replace("'", "''");
		}
	}
}
