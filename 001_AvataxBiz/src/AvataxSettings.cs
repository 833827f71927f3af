/*
 * Reads, checks, stores and applies the Avatax integration settings, kept as one MongoDB document
 * whose Id is "1". Get loads that document, or a new default one, and then pulls lookup lists from
 * SAP through one of two paths: DI Server, where each loader logs in and out on its own, or
 * Service Layer, where one session call comes first. It then fits the saved freight-by-branch
 * codes to the current SAP branches and returns all the data as one dynamic object. Save checks
 * combinations of options before it upserts the document, and TestConnection pings Avatax using
 * the stored credentials. SetAvataxLogicSettings copies a loaded instance into the static settings
 * of the logic library, so those shared values change for every later user of that library.
 */
using Valrabex.AvataxLogic;
using Valrabex.AvataxLogic.Models;
using Valrabex.AvataxLogic.Models.Enums;
using Valrabex.Common;
using Avalara.AvaTax.RestClient;
using Avatax.Biz.Models;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using AvataxLogicSettings = Valrabex.AvataxLogic.AvataxSettings;

namespace Avatax.Biz
{
    /// <summary>
    /// Instances are the stored settings document itself: the static methods read and write the
    /// single record, and the instance method pushes its values into the logic library.
    /// </summary>
    public class AvataxSettings : AvataxSettingsModel
    {
        /// <summary>
        /// Reads only the stored document and makes no SAP calls. On success the return object is
        /// never null, because a new default instance stands in when nothing has been saved.
        /// </summary>
        public static FunctionResult GetBasicSettings()
        {
            FunctionResult fr = new FunctionResult();

            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.avataxSettings);
                // A failed collection lookup is handed back unchanged, so the caller sees that
                // step's error.
                if (!fr.succeed) return fr;
                var col = (IMongoCollection<AvataxSettings>)fr.returnObject;
                // The fixed Id "1" means there is only ever one settings record. Get, Save and
                // TestConnection all use the same key.
                var filter = Builders<AvataxSettings>.Filter.Eq(x => x.Id, "1");
                var avataxSettings = col.Find(filter).FirstOrDefault();

                // The default instance is not written back; it exists only in the returned result
                // until Save is called.
                if (avataxSettings == null) avataxSettings = new AvataxSettings(); 

                fr.SetSucceed(avataxSettings);
                return fr;
            }
            catch (Exception ex)
            {
                // Exceptions are logged and returned as a failed result instead of being thrown.
                // Every method in this class follows this pattern.
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }

        /// <summary>
        /// Builds everything a settings screen needs. Each step's FunctionResult replaces fr, and
        /// the first failed step is returned as it stands, so a partial set of data is never
        /// returned as success.
        /// </summary>
        public static async Task<FunctionResult> Get()
        {
            FunctionResult fr = new FunctionResult();
            // These stay null until a path fills them. On the Service Layer path, branches stays
            // null when the company has no branches.
            List<BranchModel> branches = null;
            List<AdditionalExpenseModel> freightList = null;
            List<DimensionModel> dimensionsList = null;
            List<SalesTaxModel> salesTaxList = null;
            List<CodeNameModel> vatGroups = null;
            // The customer and item code field lists start with fixed built-in choices, and the
            // UDFs found in SAP are appended after them.
            var customerCodeFields = new List<CodeNameModel>();
            var itemCodeFields = new List<CodeNameModel>();
            var sapCompanyInfo = new SapCompanyInfoModel();
            List<CodeNameModel> udfFields = null;

            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.avataxSettings);
                if (!fr.succeed) return fr;
                var col = (IMongoCollection<AvataxSettings>)fr.returnObject;
                var filter = Builders<AvataxSettings>.Filter.Eq(x => x.Id, "1");
                var avataxSettings = col.Find(filter).FirstOrDefault();

                if (avataxSettings == null) avataxSettings = new AvataxSettings();

                // The interface mode chooses which of the two data paths below is used.
                fr = Settings.SapInterfaceModeGet();
                if (!fr.succeed) return fr;
                var mode = (AppSapInterface)fr.returnObject;

                customerCodeFields.Add(new CodeNameModel() { Code = "CardCode", Name = "BP Code (CardCode)" });
                customerCodeFields.Add(new CodeNameModel() { Code = "CardName", Name = "BP Name (CardName)" });
                customerCodeFields.Add(new CodeNameModel() { Code = "E_Mail", Name = "BP Email (E_Mail)" });

                itemCodeFields.Add(new CodeNameModel() { Code = "ItemCode", Name = "Item Code(ItemCode)" });
                itemCodeFields.Add(new CodeNameModel() { Code = "SWW", Name = "Additional Identifier(SWW)" });

                // Only DiServer takes the first branch. Every other mode value, including any
                // added later, falls to the Service Layer path.
                switch (mode)
                {
                    //  DI SERVER
                    case AppSapInterface.DiServer:

                        //  BRANCHES
                        fr = LoadBranchesDIServer(avataxSettings, out branches, out freightList);
                        // Each DI loader opens and closes its own session, so this path logs in
                        // once per loader rather than once overall.
                        if (!fr.succeed) return fr;

                        //  SALES TAXES
                        fr = LoadSalesTaxesDIServer(out salesTaxList);
                        if (!fr.succeed) return fr;

                        //  VAT GROUPS 
                        fr = LoadVatGroupsDIServer(out vatGroups);
                        if (!fr.succeed) return fr;

                        //  DIMENSIONS 
                        fr = LoadDimensionsDIServer(out dimensionsList);
                        if (!fr.succeed) return fr;

                        //  Customer Code UDF
                        fr = LoadCustomerCodeUDFFieldsDIServer(out udfFields);
                        if (!fr.succeed) return fr;
                        // DI Server UDFs are appended in the order they are returned. The Service
                        // Layer path sorts them by Name first.
                        customerCodeFields.AddRange(udfFields);

                        //  Item Code UDF
                        fr = LoadItemUDFFieldsDIServer(out udfFields);
                        if (!fr.succeed) return fr;
                        itemCodeFields.AddRange(udfFields);

                        //  SAP COMPANY INFO
                        fr = DIServer.DataDIServer.SapCompanyInfoGetDIServer();
                        if (!fr.succeed) return fr;
                        sapCompanyInfo = fr.returnObject as SapCompanyInfoModel;

                        break;

                    //  SERVICE LAYER
                    default:

                        // The session call runs before all the reads below, and its return object
                        // is not used here.
                        fr = await ServiceLayer.DataServiceLayer.GetSession();
                        if (!fr.succeed) return fr;

                        //  ADMIN INFO
                        fr = await ServiceLayer.DataServiceLayer.AdminInfoGet();
                        if (!fr.succeed) return fr;
                        var adminInfo = fr.returnObject as AdminInfoModel;

                        //  BRANCHES
                        avataxSettings.SapCompanyUsesBranches = adminInfo.MltpBrnchs;
                        // Branches are queried only when the company uses them. Otherwise branches
                        // stays null and FreightByBranch ends up empty.
                        if (avataxSettings.SapCompanyUsesBranches)
                        {
                            fr = await ServiceLayer.DataServiceLayer.BranchesGet();
                            if (!fr.succeed) return fr;
                            branches = fr.returnObject as List<BranchModel>;
                        }

                        //  ADD EXPENSES
                        fr = await ServiceLayer.DataServiceLayer.AdditionalExpensesGetAll();
                        if (!fr.succeed) return fr;
                        freightList = fr.returnObject as List<AdditionalExpenseModel>;

                        //  SALES TAXES
                        fr = await ServiceLayer.DataServiceLayer.SalesTaxesGetAll();
                        if (!fr.succeed) return fr;
                        salesTaxList = fr.returnObject as List<SalesTaxModel>;

                        //  VAT GROUPS 
                        fr = await ServiceLayer.DataServiceLayer.VatGroupsGetAll();
                        if (!fr.succeed) return fr;
                        vatGroups = fr.returnObject as List<CodeNameModel>;

                        //  DIMENSIONS 
                        fr = await ServiceLayer.DataServiceLayer.DimensionsGetActive();
                        if (!fr.succeed) return fr;
                        dimensionsList = fr.returnObject as List<DimensionModel>;

                        //  Customer Code UDF
                        fr = await ServiceLayer.DataServiceLayer.UDFFromTableGet("OCRD", "A");
                        if (!fr.succeed) return fr;
                        udfFields = fr.returnObject as List<CodeNameModel>;
                        // The customer UDFs are sorted by Name so they appear alphabetically after
                        // the three built-in fields.
                        customerCodeFields.AddRange(udfFields.OrderBy(x => x.Name));

                        //  Item Code UDF
                        fr = await ServiceLayer.DataServiceLayer.UDFFromTableGet("OITM", "A");
                        if (!fr.succeed) return fr;
                        udfFields = fr.returnObject as List<CodeNameModel>;
                        // Item UDFs are handled the same way as the customer ones, sorted and
                        // placed after the two built-in fields.
                        itemCodeFields.AddRange(udfFields.OrderBy(x => x.Name));

                        //  SAP COMPANY INFO
                        fr = await ServiceLayer.DataServiceLayer.CompanyInfoGet();
                        if (!fr.succeed) return fr;
                        sapCompanyInfo = fr.returnObject as SapCompanyInfoModel;

                        break;
                }

                // FreightByBranch is rebuilt from the current SAP branches. For example, if
                // entries for branches 1 and 3 were saved and SAP returns branches 1 and 2, the
                // result holds 1 with its saved freight code and 2 with no code, and 3 is dropped.
                var avataxSettingsBranches = new List<AvataxSettingsBranchesModel>();

                if (branches != null)
                {
                    foreach (var branch in branches)
                    {
                        var item = new AvataxSettingsBranchesModel()
                        {
                            BranchId = branch.BranchId,
                            BranchName = branch.BranchName
                        };

                        // If a branch appears more than once in the saved list, the first saved
                        // entry supplies the freight code.
                        var savedSetting = avataxSettings.FreightByBranch.Where(x => x.BranchId == item.BranchId).FirstOrDefault();
                        if (savedSetting != null)
                        {
                            item.FreightCode = savedSetting.FreightCode;
                        }

                        avataxSettingsBranches.Add(item);
                    }
                }

                // This is replaced even when branches is null, which leaves an empty list.
                avataxSettings.FreightByBranch = avataxSettingsBranches;

                // Without branches, freight by branch is forced off. This matches the first check
                // in Save, so the settings returned here can be saved back.
                if (!avataxSettings.SapCompanyUsesBranches)
                    avataxSettings.UseFreightByBranch = false;

                // A null exempt tax code is returned as an empty string. Other null fields are
                // left as they are.
                if (avataxSettings.AvataxExemptTaxCode == null)
                    avataxSettings.AvataxExemptTaxCode = "";

                // The company localization code is mapped to a region: US and CA map to USA, GB
                // and DE map to EUROPE, and any other code, including null, maps to OTHER.
                switch (sapCompanyInfo.Localization)
                {
                    case "US":
                    case "CA":
                        sapCompanyInfo.SapCompanyLocalization = CompanyLocalization.USA;
                        break;
                    case "GB":
                    case "DE":
                        sapCompanyInfo.SapCompanyLocalization = CompanyLocalization.EUROPE;
                        break;
                    default:
                        sapCompanyInfo.SapCompanyLocalization = CompanyLocalization.OTHER;
                        break;
                }

                // These property names are the keys a consumer reads. Freights, SalesTaxes and the
                // other lists can be null or empty, depending on the path and on what SAP
                // returned.
                dynamic ret = new ExpandoObject();
                ret.Dimensions = dimensionsList;
                ret.Settings = avataxSettings;
                ret.Freights = freightList;
                ret.SalesTaxes = salesTaxList;
                ret.VatGroups = vatGroups;
                ret.ItemCodeFields = itemCodeFields;
                ret.CustomerCodeFields = customerCodeFields;
                ret.SapCompanyInfo = sapCompanyInfo;

                // fr here is the last step's result object, now set to success with ret as its
                // payload.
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
        /// Sets SapCompanyUsesBranches on the settings it is given as a side effect. On success,
        /// branches stays empty when the company has no branches. The finally block logs out.
        /// </summary>
        private static FunctionResult LoadBranchesDIServer(AvataxSettings avataxSettings, out List<BranchModel> branches, out List<AdditionalExpenseModel> freightList)
        {
            FunctionResult fr = new FunctionResult();
            // Both out lists start empty, so they are assigned even when login fails and the
            // method returns early.
            branches = new List<BranchModel>();
            freightList = new List<AdditionalExpenseModel>();
            // company stays null if login fails, and the finally block still passes it to Logout.
            DIServer.Session company = null;

            try
            {
                fr = DIServer.Auth.Login();
                if (!fr.succeed)
                    return fr;
                company = fr.returnObject as DIServer.Session;

                fr = DIServer.DataDIServer.AdminInfoGet(company);
                if (!fr.succeed) return fr;
                var adminInfo = fr.returnObject as AdminInfoModel;

                // This flag is written onto the instance that Get passed in, and Get relies on it
                // afterwards.
                avataxSettings.SapCompanyUsesBranches = adminInfo.MltpBrnchs;
                if (avataxSettings.SapCompanyUsesBranches)
                {
                    fr = DIServer.DataDIServer.BranchesGet(company);
                    if (!fr.succeed) return fr;

                    branches = fr.returnObject as List<BranchModel>;
                }

                // Additional expenses are read whether or not branches are used, because Get
                // returns them as the freight list.
                fr = DIServer.DataDIServer.AdditionalExpensesGetAll(company);
                if (!fr.succeed) return fr;
                freightList = fr.returnObject as List<AdditionalExpenseModel>;

                // The loaded data goes back through the out parameters, not through the result's
                // return object.
                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
            finally
            {
                // Assigning fr in finally does not change what the method returns, because the
                // return value was taken before finally ran. The caller gets the login or load
                // result, and the logout result is discarded.
                fr = DIServer.Auth.Logout(company);
            }
        }

        /// <summary>
        /// Logs out in its finally block, as the sales tax, VAT group and dimension loaders do.
        /// </summary>
        private static FunctionResult LoadCustomerCodeUDFFieldsDIServer(out List<CodeNameModel> ret)
        {
            FunctionResult fr = new FunctionResult();
            ret = new List<CodeNameModel>();
            DIServer.Session company = null;

            try
            {
                fr = DIServer.Auth.Login();
                if (!fr.succeed)
                    return fr;
                company = fr.returnObject as DIServer.Session;

                // The UDFs of table OCRD come back unsorted here. Get appends them to the customer
                // code choices as they are.
                fr = DIServer.DataDIServer.UdfFromTableGetList(company, "OCRD");
                if (!fr.succeed) return fr;
                ret = fr.returnObject as List<CodeNameModel>;

                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
            finally
            {
                fr = DIServer.Auth.Logout(company);
            }
        }

        /// <summary>
        /// Follows the same login, load and logout pattern as the customer loader, but reads the
        /// UDFs of table OITM.
        /// </summary>
        private static FunctionResult LoadItemUDFFieldsDIServer(out List<CodeNameModel> ret)
        {
            FunctionResult fr = new FunctionResult();
            ret = new List<CodeNameModel>();
            DIServer.Session company = null;

            try
            {
                fr = DIServer.Auth.Login();
                if (!fr.succeed)
                    return fr;
                company = fr.returnObject as DIServer.Session;

                // The returned list becomes the item code choices after the two built-in fields.
                fr = DIServer.DataDIServer.UdfFromTableGetList(company, "OITM");
                if (!fr.succeed) return fr;
                ret = fr.returnObject as List<CodeNameModel>;

                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
            finally
            {
                fr = DIServer.Auth.Logout(company);
            }
        }

        /// <summary>
        /// Loads all sales taxes in its own DI session. An empty list is returned if login fails
        /// before the load.
        /// </summary>
        private static FunctionResult LoadSalesTaxesDIServer(out List<SalesTaxModel> salesTaxes)
        {
            FunctionResult fr = new FunctionResult();
            salesTaxes = new List<SalesTaxModel>();
            DIServer.Session company = null;

            try
            {
                fr = DIServer.Auth.Login();
                if (!fr.succeed)
                    return fr;
                company = fr.returnObject as DIServer.Session;

                fr = DIServer.DataDIServer.SalesTaxesGetAll(company);
                if (!fr.succeed) return fr;
                salesTaxes = fr.returnObject as List<SalesTaxModel>;

                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
            finally
            {
                fr = DIServer.Auth.Logout(company);
            }
        }

        /// <summary>
        /// Loads the VAT groups in a separate DI session, following the same pattern as the other
        /// loaders.
        /// </summary>
        private static FunctionResult LoadVatGroupsDIServer(out List<CodeNameModel> vatGroups)
        {
            FunctionResult fr = new FunctionResult();
            vatGroups = new List<CodeNameModel>();
            DIServer.Session company = null;

            try
            {
                fr = DIServer.Auth.Login();
                if (!fr.succeed)
                    return fr;
                company = fr.returnObject as DIServer.Session;

                fr = DIServer.DataDIServer.VatGroupsGet(company);
                if (!fr.succeed) return fr;
                vatGroups = fr.returnObject as List<CodeNameModel>;

                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
            finally
            {
                fr = DIServer.Auth.Logout(company);
            }
        }

        /// <summary>
        /// Loads the dimensions in its own DI session. The Service Layer path asks for active
        /// dimensions only, while this call takes no such filter.
        /// </summary>
        private static FunctionResult LoadDimensionsDIServer(out List<DimensionModel> dimensions)
        {
            FunctionResult fr = new FunctionResult();
            dimensions = new List<DimensionModel>();
            DIServer.Session company = null;

            try
            {
                fr = DIServer.Auth.Login();
                if (!fr.succeed)
                    return fr;
                company = fr.returnObject as DIServer.Session;

                fr = DIServer.DataDIServer.DimensionsGet(company);
                if (!fr.succeed) return fr;
                dimensions = fr.returnObject as List<DimensionModel>;

                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
            finally
            {
                fr = DIServer.Auth.Logout(company);
            }
        }


        /// <summary>
        /// Four combination rules are checked in order, and the first one broken returns a failed
        /// result with its message before anything is written. For example, UseFreightByBranch set
        /// to true on a company without branches fails on the first rule, even if later rules would
        /// also fail.
        /// </summary>
        public static FunctionResult Save(Token token, AvataxSettings data)
        {
            FunctionResult fr = new FunctionResult();

            try
            {
                // SapCompanyUsesBranches is taken as sent in data. Get fills it from SAP, so data
                // that came from Get reflects the company's actual setting.
                if (!data.SapCompanyUsesBranches && data.UseFreightByBranch)
                {
                    fr.SetFailed("SAP Company don't have branches enabled. Can't use freight by branches");
                    return fr;
                }

                // Freight by branch requires the AdditionalExpense result mode. LineItem and
                // SAPExternalTax are rejected when it is on.
                if (data.UseFreightByBranch && data.TaxResultToDocumentAs != TaxResultToDocumentAsEnum.AdditionalExpense)
                {
                    fr.SetFailed("Freight by branch can only be enabled if calculation mode is AdditionalExpense");
                    return fr;
                }

                // Discriminating taxes and freight by branch cannot both be enabled.
                if (data.UseFreightByBranch && data.DiscriminateTaxes)
                {
                    fr.SetFailed("Can't discriminate taxes when Use Freight by branch is enabled");
                    return fr;
                }

                // The SAPExternalTax mode is refused while VAT Europe is on. Other modes are
                // allowed with VAT Europe.
                if (data.TaxResultToDocumentAs == TaxResultToDocumentAsEnum.SAPExternalTax && data.VATEuropeEnabled)
                {
                    fr.SetFailed("Can't use Calculation Mode external when VAT Europe is enabled");
                    return fr;
                }

                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.avataxSettings);
                if (!fr.succeed) return fr;
                var col = (IMongoCollection<AvataxSettings>)fr.returnObject;
                // The filter names the Id field as a string, while the readers use a lambda. Both
                // must point to the same stored field for reads to find what Save writes.
                var filter = Builders<AvataxSettings>.Filter.Eq("Id", "1");
                // ReplaceOne swaps in the whole document, and IsUpsert creates it on the first
                // save. Any field left unset in data is stored as its default value.
                col.ReplaceOne(filter, data, new ReplaceOptions { IsUpsert = true });

                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }

        public static FunctionResult TestConnection()
        {
            FunctionResult fr = new FunctionResult();

            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.avataxSettings);
                if (!fr.succeed) return fr;
                var col = (IMongoCollection<AvataxSettings>)fr.returnObject;
                var filter = Builders<AvataxSettings>.Filter.Eq(x => x.Id, "1");
                // If no settings document exists yet, avataxSettings is null and that null is
                // passed on to build the client.
                var avataxSettings = col.Find(filter).FirstOrDefault();


                // The client is built from the stored settings, not from values that have not been
                // saved yet, so changes must be saved before they can be tested.
                fr = AvataxCommon.AvataxClientGet(avataxSettings);
                if (!fr.succeed) return fr;
                var client = fr.returnObject as AvaTaxClient;

                // Any exception from the ping, such as a network failure, goes to the catch below
                // and is returned as a failed result.
                var pingResult = client.Ping();

                // Success requires authenticated to be present and true. A value of false and a
                // missing value both give the same failure message.
                if (pingResult.authenticated.HasValue) if (Convert.ToBoolean(pingResult.authenticated)) fr.SetSucceed("Connection succeed"); else fr.SetFailed("Cannot authenticate, check your credentials");
                    else fr.SetFailed("Cannot authenticate, check your credentials");

                return fr;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }

        //GENERAL
        public FunctionResult SetAvataxLogicSettings()
        {
            // Copies this instance's values into static fields of the logic library. If an
            // exception occurs partway through, every assignment made before it stays in effect
            // and the method returns failure.
            FunctionResult fr = new FunctionResult();

            try
            {
                //  GENERAL

                AvataxLogicSettings.AllSeries = true;
                // These three values are reset to fixed defaults on every call and are not taken
                // from the stored settings.
                AvataxLogicSettings.EnabledSeries = new List<string>();
                AvataxLogicSettings.SkipTaxCalculation = false;
                AvataxLogicSettings.SapCompanyUsesBranches = SapCompanyUsesBranches;
                AvataxLogicSettings.AccountLicenseCode = LicenseKey;
                AvataxLogicSettings.AccountNumber = AccountId;
                AvataxLogicSettings.CompanyCode = CompanyCode;
                AvataxLogicSettings.AccountUserName = UserName;
                AvataxLogicSettings.AccountPss = Password;
                AvataxLogicSettings.UseCompanyCodeFromUDF = CompanyCodeFromUDF;

                AvataxLogicSettings.MustSaveLineInfo = MustSaveLineInfo;

                // For this switch and the enum switches below, a value with no matching case
                // leaves the previous static value in place.
                switch (Environment)
                {
                    case EnvironmentEnum.SandBox:
                        AvataxLogicSettings.AvataxEnvironment = AvaTaxEnvironment.Sandbox;
                        break;
                    case EnvironmentEnum.Production:
                        AvataxLogicSettings.AvataxEnvironment = AvaTaxEnvironment.Production;
                        break;
                }

                switch (SecurityType)
                {
                    case SecurityTypeEnum.ByAccountLicense:
                        AvataxLogicSettings.AvataxSecurityMode = AvataxLogicSettings.AvataxSecurityModeType.ByLicense;
                        break;
                    case SecurityTypeEnum.ByUserPassword:
                        AvataxLogicSettings.AvataxSecurityMode = AvataxLogicSettings.AvataxSecurityModeType.ByUserAndPass;
                        break;
                }

                switch (ExemptionMode)
                {
                    case ExemptionModeEnum.SAP:
                        AvataxLogicSettings.ExemptionMode = AvataxLogicSettings.ExemptionModeType.ExemptionModeSAP;
                        break;
                    case ExemptionModeEnum.Avatax:
                        AvataxLogicSettings.ExemptionMode = AvataxLogicSettings.ExemptionModeType.ExemptionModeAvatax;
                        break;
                    default:
                        break;
                }

                switch (TaxResultToDocumentAs)
                {
                    case TaxResultToDocumentAsEnum.LineItem:
                        AvataxLogicSettings.AvataxMode = AvataxLogicSettings.AvataxModeType.SaveOnLine;
                        break;
                    case TaxResultToDocumentAsEnum.AdditionalExpense:
                        AvataxLogicSettings.AvataxMode = AvataxLogicSettings.AvataxModeType.SaveAsFreight;
                        break;
                    case TaxResultToDocumentAsEnum.SAPExternalTax:
                        AvataxLogicSettings.AvataxMode = AvataxLogicSettings.AvataxModeType.FillExternalTaxFormCode;
                        break;
                    default:
                        break;
                }

                switch (PostDocumentsAs)
                {
                    case PostDocumentsAsEnum.Committed:
                        // Committed and uncommitted are passed on as the single-letter codes "C"
                        // and "U".
                        AvataxLogicSettings.PostAsCommittedOrUncommitted = "C";
                        break;
                    case PostDocumentsAsEnum.Uncommitted:
                        AvataxLogicSettings.PostAsCommittedOrUncommitted = "U";
                        break;
                }

                // The six freight codes of this instance are added to the exclusion list even when
                // they are null or unset.
                AvataxLogicSettings.FreighsToExclude = new List<AdditionalExpenseModel>();
                AvataxLogicSettings.FreighsToExclude.Add(new AdditionalExpenseModel { ExpnsCode = Freight });
                AvataxLogicSettings.FreighsToExclude.Add(new AdditionalExpenseModel { ExpnsCode = FreightCountry });
                AvataxLogicSettings.FreighsToExclude.Add(new AdditionalExpenseModel { ExpnsCode = FreightState });
                AvataxLogicSettings.FreighsToExclude.Add(new AdditionalExpenseModel { ExpnsCode = FreightCounty });
                AvataxLogicSettings.FreighsToExclude.Add(new AdditionalExpenseModel { ExpnsCode = FreightCity });
                AvataxLogicSettings.FreighsToExclude.Add(new AdditionalExpenseModel { ExpnsCode = FreightSpecial });

                // Both names now refer to one list, so the ShipEasy freight added on the next line
                // also appears in the display-sum list.
                AvataxLogicSettings.FreighsToDisplaySum = AvataxLogicSettings.FreighsToExclude;

                // The ShipEasy freight is excluded only when its expense is added and that expense
                // is not taxable.
                if (ShipEasyAddExpense && !ShipEasyExpenseTaxable) AvataxLogicSettings.FreighsToExclude.Add(new AdditionalExpenseModel { ExpnsCode = ShipEasyFreight });

                AvataxLogicSettings.FreightByBranch = new List<AvataxSettingsBranchesModel>();

                // A null FreightByBranch throws here, and the method returns failure through the
                // outer catch.
                foreach (var item in FreightByBranch)
                {
                    AvataxLogicSettings.FreightByBranch.Add(
                        new AvataxSettingsBranchesModel()
                        {
                            BranchId = item.BranchId,
                            BranchName = item.BranchName,
                            FreightCode = item.FreightCode,
                        }
                    );
                }

                //  TAX ENGINES  

                AvataxLogicSettings.AvataxLineItem = LineItem;
                AvataxLogicSettings.AvataxFreightCode = Freight;
                AvataxLogicSettings.DiscriminateTaxes = DiscriminateTaxes;
                AvataxLogicSettings.FreightCountry = FreightCountry;
                AvataxLogicSettings.FreightState = FreightState;
                AvataxLogicSettings.FreightCounty = FreightCounty;
                AvataxLogicSettings.FreightCity = FreightCity;
                AvataxLogicSettings.FreightSpecial = FreightSpecial;
                AvataxLogicSettings.JournalAccountCode = TaxGlAccount;
                AvataxLogicSettings.AvataxTaxCode = AvataxTaxCode;
                AvataxLogicSettings.AvataxExemptTaxCode = AvataxExemptTaxCode;
                AvataxLogicSettings.DefaultServiceCode = DefaultTaxCodeForServiceDocs;
                AvataxLogicSettings.SendFreight = SendFreightsAsLineItems;
                AvataxLogicSettings.UseFirstLineShiptoForFreights = UseFirstLineShiptoForFreights;
                AvataxLogicSettings.FreightDiscountLine = FreightDiscountLine;
                AvataxLogicSettings.AddressValidationOnCalculation = AvataxLogicSettings.ValidationModeType.ByDI; //  DI IS ALWAYS USED
                AvataxLogicSettings.UseFreightByBranch = UseFreightByBranch;
                AvataxLogicSettings.FreightByBranch = FreightByBranch;
                AvataxLogicSettings.ExternalTaxCode = ExternalTaxCode;
                // Each ExternalSTA property is dereferenced for its Code and Type, so a null one
                // throws and ends the method through the outer catch.
                AvataxLogicSettings.ExternalSTACity = ExternalSTACity.Code;
                AvataxLogicSettings.ExternalSTACityType = ExternalSTACity.Type;
                AvataxLogicSettings.ExternalSTAState = ExternalSTAState.Code;
                AvataxLogicSettings.ExternalSTAStateType = ExternalSTAState.Type;
                AvataxLogicSettings.ExternalSTACounty = ExternalSTACounty.Code;
                AvataxLogicSettings.ExternalSTACountyType = ExternalSTACounty.Type;
                AvataxLogicSettings.ExternalSTACountry = ExternalSTACountry.Code;
                AvataxLogicSettings.ExternalSTACountryType = ExternalSTACountry.Type;
                AvataxLogicSettings.ExternalSTASpecial = ExternalSTASpecial.Code;
                AvataxLogicSettings.ExternalSTASpecialType = ExternalSTASpecial.Type;

                AvataxLogicSettings.CustomerCodeField = CustomerCodeField;
                AvataxLogicSettings.ExemptDocumentUdf = ExemptDocumentUDF;
                AvataxLogicSettings.ItemCodeField = ItemCodeField;
                AvataxLogicSettings.BusinessPartnerIdNoField = BusinessPartnerIdNoField;
                AvataxLogicSettings.SendGeoCoordinatesInAllTrx = SendGeoCoordinatesInAllTrx;

                AvataxLogicSettings.SendDocReference = SendDocReference;
                AvataxLogicSettings.SendDocReferenceField = SendDocReferenceField;
                AvataxLogicSettings.SendCustomerCodeField = SendCustomerCodeField;
                AvataxLogicSettings.SendCustomerCodeFieldName = SendCustomerCodeFieldName;
                AvataxLogicSettings.SendItemCodeFromDocLineUdf = SendItemCodeFromDocLineUdf;
                AvataxLogicSettings.DocLineUdfForItemCode = DocLineUdfForItemCode;

                AvataxLogicSettings.UseShipFromWhseCodeFromUdf = UseShipFromWhseCodeFromUdf;
                AvataxLogicSettings.UseShipFromWhseCodeUdf = UseShipFromWhseCodeUdf;

                AvataxLogicSettings.DoNotCopyAddressIfDocHasShipTo = DoNotCopyAddressIfDocHasShipTo;
                AvataxLogicSettings.DoNotSendShipToIfLocationProvided = DoNotSendShipToIfLocationProvided;

                AvataxLogicSettings.UseAISadd = UseAISintegration;

                AvataxLogicSettings.SkipCommitPostableDocument = SkipCommitPostableDocument;
                AvataxLogicSettings.SkipCommitPostableDocumentCheckUDF = SkipCommitPostableDocumentCheckUDF;
                
                AvataxLogicSettings.AddTaxToUdfReconcile = AddTaxToUdfReconcile;
                // This writes to the same static that was set from TaxGlAccount above. This later
                // value, from JournalAccountCode, is the one that remains.
                AvataxLogicSettings.JournalAccountCode = JournalAccountCode;
                AvataxLogicSettings.JournalEntryAddOnReconcile = JournalEntryAddOnReconcile;
                AvataxLogicSettings.VATEuropeEnabled = VATEuropeEnabled;
                AvataxLogicSettings.GoodsPlaceOrServiceRenderedLineLevel = GoodsPlaceOrServiceRenderedLineLevel;
                AvataxLogicSettings.GoodsPlaceOrServiceRenderedUdfLine = GoodsPlaceOrServiceRenderedUdfLine;
                AvataxLogicSettings.GoodsPlaceOrServiceRenderedUdfCity = GoodsPlaceOrServiceRenderedUdfCity;
                AvataxLogicSettings.GoodsPlaceOrServiceRenderedUdfState = GoodsPlaceOrServiceRenderedUdfState;
                AvataxLogicSettings.GoodsPlaceOrServiceRenderedUdfCountry = GoodsPlaceOrServiceRenderedUdfCountry;
                AvataxLogicSettings.GoodsPlaceOrServiceRenderedUdfZip = GoodsPlaceOrServiceRenderedUdfZip;
                AvataxLogicSettings.ImportAddressLineLevel = ImportAddressLineLevel;
                AvataxLogicSettings.ImportAddressUdfLine = ImportAddressUdfLine;
                AvataxLogicSettings.ImportAddressUdfCity = ImportAddressUdfCity;
                AvataxLogicSettings.ImportAddressUdfState = ImportAddressUdfState;
                AvataxLogicSettings.ImportAddressUdfCountry = ImportAddressUdfCountry;
                AvataxLogicSettings.ImportAddressUdfZip = ImportAddressUdfZip;
                AvataxLogicSettings.UseInvoiceMessageFromAdvancedRules = UseInvoiceMessageFromAdvancedRules;

                AvataxLogicSettings.ShipEasyAddExpense = ShipEasyAddExpense;
                AvataxLogicSettings.ShipEasyFreight = ShipEasyFreight;
                AvataxLogicSettings.ShipEasyCost = ShipEasyCost;
                AvataxLogicSettings.ShipEasyExpenseTaxable = ShipEasyExpenseTaxable;
                AvataxLogicSettings.ShipEasyDimLocation = ShipEasyDimLocation;
                AvataxLogicSettings.ShipEasyDimLocationFromCRD1Field = ShipEasyDimLocationFromCRD1Field;
                AvataxLogicSettings.ShipEasyExcludeIfFree = ShipEasyExcludeIfFree;

                AvataxLogicSettings.ShipViaLbsiFreightEnabled = ShipViaLbsiFreightEnabled;

                AvataxLogicSettings.DropShipMarkupEnabled = DropShipMarkupEnabled;
                AvataxLogicSettings.DropShipMarkupState = DropShipMarkupState;
                AvataxLogicSettings.DropShipMarkupPercentage = DropShipMarkupPercentage;

                AvataxLogicSettings.RetailDeliveryFeeItem = RetailDeliveryFeeItem;
                AvataxLogicSettings.RetailDeliveryFeeUDF = RetailDeliveryFeeUDF;
                AvataxLogicSettings.RetailDeliveryFeeColoradoEnabled = RetailDeliveryFeeColoradoEnabled;
                AvataxLogicSettings.RetailDeliveryFeeMinnesotaEnabled = RetailDeliveryFeeMinnesotaEnabled;

                // Any exception while reading or assigning the retail delivery fee mode is caught
                // here, and the mode falls back to ItemLine instead of failing the whole method.
                try
                {
                    AvataxLogicSettings.RetailDeliveryFeeMode = RetailDeliveryFeeMode;
                }
                catch (Exception)
                {
                    AvataxLogicSettings.RetailDeliveryFeeMode = RetailDeliveryFeeModeType.ItemLine;
                }

                AvataxLogicSettings.SendGrossProfitBasePrice = SendGrossProfitBasePrice;
                AvataxLogicSettings.SendGrossProfitBasePriceUDF = SendGrossProfitBasePriceUDF;

                AvataxLogicSettings.ServiceLayerUpdateTwiceForDownPayment = ServiceLayerUpdateTwiceForDownPayment;
                AvataxLogicSettings.ServiceLayerUpdateTwiceForDownPaymentBalanceZero = ServiceLayerUpdateTwiceForDownPaymentBalanceZero;

                // Success means every assignment above completed. The static settings are now
                // ready for the logic library to use.
                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }
    }
}
