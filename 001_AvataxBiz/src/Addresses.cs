/*
 * Finds business partner addresses in SAP, checks them against the AvaTax address resolution
 * service, and writes the corrected values back. Every method reports through a FunctionResult,
 * checking succeed and reading returnObject after each step before moving on. BPAddressFind picks
 * the DI Server or Service Layer path from the configured interface mode. The update methods are
 * called directly, and the caller picks the one that matches its session type.
 * AvataxResolveAddress and both update methods record the outcome on the AddressValidationItem
 * itself, so callers read item.Status and item.Result rather than relying only on the returned
 * flag.
 */
using Valrabex.AvataxLogic.Models;
using Valrabex.AvataxLogic.Models.ServiceLayer;
using Valrabex.Common;
using Avatax.Biz.DIServer;
using Avatax.Biz.Models;
using Avatax.Biz.ServiceLayer;
using Avalara.AvaTax.RestClient;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;

namespace Avatax.Biz
{
    public class Addresses
    {
        /// <summary>
        /// Dispatches on the interface mode returned by Settings.SapInterfaceModeGet. Only the
        /// DIServer value takes the DI Server path; any other mode falls through to the Service
        /// Layer.
        /// </summary>
        public static async Task<FunctionResult> BPAddressFind(AddressFiltersModel filters)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                fr = Settings.SapInterfaceModeGet();
                if (!fr.succeed) return fr;

                // The cast assumes a successful mode lookup always carries an AppSapInterface
                // value; any other payload throws here and is caught below.
                var mode = (Valrabex.AvataxLogic.Models.Enums.AppSapInterface)fr.returnObject;
                switch (mode)
                {
                    case Valrabex.AvataxLogic.Models.Enums.AppSapInterface.DIServer:
                        return BPAddressFindDIS(filters);
                    default:
                        return await BPAddressFindServiceLayer(filters);
                }
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }
        /// <summary>
        /// Logs in, reads the SAP company info, and passes both to the address query. The session
        /// is owned by this method and released in the finally block.
        /// </summary>
        private static FunctionResult BPAddressFindDIS(AddressFiltersModel filters)
        {
            FunctionResult fr = new FunctionResult();
            Session sess = null;
            try
            {
                fr = Auth.Login();
                if (!fr.succeed) return fr;

                sess = fr.returnObject as Session;

                fr = DataDIServer.SapCompanyInfoGetDIServer();
                if (!fr.succeed) return fr;

                var sapCompanyInfo = fr.returnObject as SapCompanyInfoModel;
                return DataDIServer.BusinessPartnerAddressesGet(sess, sapCompanyInfo, filters);
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
            finally
            {
                // Logout runs on success, failure and exception alike, but only if the login
                // produced a session. Reassigning fr here does not change what the method returns,
                // because the return value was already evaluated.
                if (sess != null) fr = Auth.Logout(sess);
            }
        }
        /// <summary>
        /// Needs a live Service Layer session before querying. The business partner groups are
        /// loaded first because AddressesFind takes them as an input.
        /// </summary>
        private static async Task<FunctionResult> BPAddressFindServiceLayer(AddressFiltersModel filters)
        {
            FunctionResult fr = new FunctionResult();
            var ret = new List<AddressValidationItem>();
            try
            {
                fr = await DataServiceLayer.GetSession();
                if (!fr.succeed) return fr;

                fr = await DataServiceLayer.BusinessPartnerGroupsGet();
                if (!fr.succeed) return fr;
                var bpGroups = fr.returnObject as List<BpGroupModel>;

                fr = await DataServiceLayer.AddressesFind(filters, bpGroups);
                if (!fr.succeed) return fr;
                // Copies the found items into a fresh list, which is then returned as the payload.
                ret.AddRange(fr.returnObject as List<AddressValidationItem>);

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
        /// Optional settings and client let a caller validating many items load them once and pass
        /// them in. When either is null, it is fetched here per call.
        /// </summary>
        public static async Task<FunctionResult> AvataxResolveAddress(AddressValidationItem item, AvataxSettings avataxSettings = null, AvaTaxClient client = null)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                // The country check runs before any settings or client work, so a non-US item
                // costs no remote call. It is returned as a successful FunctionResult with an
                // Error status on the item.
                if (item.Country != "US")
                {
                    item.Status = AddressValidationItemModel.ValidationStatus.Error;
                    item.Result = "Not US address. Validation is available only for US addresses.";
                    fr.SetSucceed(item);
                    return fr;
                }

                if (avataxSettings == null)
                {
                    fr = await AvataxSettings.Get();
                    if (!fr.succeed) return fr;
                    // AvataxSettings.Get returns an ExpandoObject, and the settings are read from
                    // its Settings member.
                    dynamic res = fr.returnObject as ExpandoObject;
                    avataxSettings = res.Settings as AvataxSettings;
                }

                if (client == null)
                {
                    fr = AvataxCommon.AvataxClientGet(avataxSettings);
                    if (!fr.succeed) return fr;
                    client = fr.returnObject as AvaTaxClient;
                }

                AddressResolutionModel avataxResponse;
                try
                {
                    // Only Street is sent as line1; line2 and line3 are always empty. The request
                    // uses a fixed text-case value.
                    avataxResponse = client.ResolveAddress(line1: item.Street, line2: "", line3: "", city: item.City, region: item.State, postalCode: item.ZipCode, country: item.Country, textCase: (TextCase)2);
                }
                catch (AvaTaxError avataxError)
                {
                    item.JsonReq = $"Street: {item.Street} - City: {item.City} - State {item.State} - ZipCode {item.ZipCode} - Country {item.Country}";
                    item.JsonResp = avataxError.error.ToString();
                    item.Status = AddressValidationItemModel.ValidationStatus.Error;
                    item.Result = avataxError.error.error.message;
                    fr.SetSucceed(item);
                    return fr;
                }

                item.JsonReq = avataxResponse.address.ToString();
                // Any message at all marks the item as Error, even one whose severity is not
                // "error". Only messages whose severity, trimmed and lowercased, equals "error"
                // add their summary to Result. For example, severities "Error " and "Warning"
                // append one summary but still mark the item as Error.
                if (avataxResponse.messages != null && avataxResponse.messages.Count > 0)
                {
                    List<AvaTaxMessage> errors = avataxResponse.messages.Where(x => x.severity.Trim().ToLower() == "error").ToList();
                    if (errors.Count > 0)
                        errors.ForEach(x => item.Result = item.Result + $" {x.summary}");
                    item.Status = AddressValidationItemModel.ValidationStatus.Error;
                    fr.SetSucceed(item);
                    return fr;
                }

                if (avataxResponse.validatedAddresses.Count() == 0)
                {
                    item.Status = AddressValidationItemModel.ValidationStatus.Error;
                    item.Result = "No valid address returned from Avalara";
                    fr.SetSucceed(item);
                    return fr;
                }
                ValidatedAddressInfo validAddress = avataxResponse.validatedAddresses.FirstOrDefault();
                // Coordinates are rounded to six decimals with Decimal.Round's default banker's
                // rounding. For example, 40.7127753 becomes 40.712775.
                if (validAddress.latitude != null) validAddress.latitude = Decimal.Round(Convert.ToDecimal(validAddress.latitude), 6);
                if (validAddress.longitude != null) validAddress.longitude = Decimal.Round(Convert.ToDecimal(validAddress.longitude), 6);

                item.ValidCity = validAddress.city;
                item.ValidCountry = validAddress.country;
                item.ValidState = validAddress.region;
                item.ValidStreet = validAddress.line1;
                item.ValidZipCode = validAddress.postalCode;
                // The county is taken from the input item, not from the resolved address.
                item.ValidCounty = item.County;
                item.ValidLatitude = validAddress.latitude.ToString();
                item.ValidLongitude = validAddress.longitude.ToString();
                item.Status = AddressValidationItemModel.ValidationStatus.Succeed;
                item.Result = "Address validated";
                item.JsonResp = validAddress.ToString();

                fr.SetSucceed(item);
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
        /// Sends a PATCH to the Service Layer containing only the one address, keyed by RowNum and
        /// AddressName, with the validated values. The address is stamped with today's date as the
        /// validation date.
        /// </summary>
        public static async Task<FunctionResult> BpAddressUpdateServiceLayer(AvataxSettings avataxSettings, AddressValidationItem item, Boolean setTaxCode, Boolean setEntityUseCode, string entityUseCode)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                fr = await DataServiceLayer.GetSession();
                if (!fr.succeed) return fr;

                BusinessPartner bp = new BusinessPartner()
                {
                    CardCode = item.BPCode,
                    BPAddresses = new List<BusinessPartnerAddress>()
                    {
                        new BusinessPartnerAddress()
                        {
                            AddressName = item.AddressName,
                            AddressType = item.AddressType == "S" || item.AddressType == "bo_ShipTo" ? "bo_ShipTo" : "bo_BillTo" ,
                            BPCode = item.BPCode,
                            City = item.ValidCity,
                            Country = item.ValidCountry,
                            County = item.ValidCounty,
                            RowNum = item.RowNum,
                            State = item.ValidState,
                            Street = item.ValidStreet,
                            ZipCode = item.ValidZipCode,
                            U_VALRABEX_LAT = item.ValidLatitude,
                            U_VALRABEX_LON = item.ValidLongitude,
                            U_VALRABEX_VALDATE = DateTime.Now.ToString("yyyy-MM-dd")
                        }
                    }
                };
                // TaxCode and the entity use code are written only when their flags ask for it, so
                // existing values stay untouched otherwise.
                if (setTaxCode)
                    bp.BPAddresses[0].TaxCode =  avataxSettings.AvataxTaxCode;
                if (setEntityUseCode)
                    bp.BPAddresses[0].U_VALRABEX_ENTITYCODE = entityUseCode;

                // Single quotes in the card code are doubled so it fits the OData key literal. For
                // example, O'Neil becomes BusinessPartners('O''Neil').
                fr = await Valrabex.ServiceLayer.Methods.Patch(Globals.settings.ServiceLayer, Globals.serviceLayerSession, $"BusinessPartners('{item.BPCode?.Replace("'", "''")}')", Newtonsoft.Json.JsonConvert.SerializeObject(bp));
                if (!fr.succeed)
                {
                    item.Result = fr.error;
                    item.Status = AddressValidationItemModel.ValidationStatus.Error;
                }
                else
                {
                    item.Result = "Validated and updated";
                    item.Status = AddressValidationItemModel.ValidationStatus.Succeed;
                }
                // The PATCH outcome is reported only on the item. The method itself returns
                // success whether or not the update was applied.
                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                // Exceptions are also turned into an Error status on the item, and the result is
                // still marked as succeeded.
                item.Result = ex.Message;
                item.Status = AddressValidationItemModel.ValidationStatus.Error;
                Common.Log.Error(ex);
                fr.SetSucceed(ex);
                return fr;
            }
        }
        /// <summary>
        /// Fetches the business partner as XML through an existing DI Server session owned by the
        /// caller. It edits the matching address node and sends the whole BusinessPartner element
        /// back through the BusinessPartnersService update.
        /// </summary>
        public static FunctionResult BpAddressUpdateDIS(Session disSession, AvataxSettings avataxSettings, AddressValidationItem item, Boolean setTaxCode, Boolean setEntityUseCode, string entityUseCode)
        {
            FunctionResult fr = new FunctionResult();
            System.Xml.XmlNode bpAddressesNode;
            System.Xml.XmlNode bpAddressNode = null;
            var bpXmlDocNew = new System.Xml.XmlDocument();
            try
            {
                fr = DataDIServer.BusinessPartnerServiceGetXml(disSession, item.BPCode);
                if (!fr.succeed) return fr;
                var bpXmlDoc = fr.returnObject as System.Xml.XmlDocument;

                // Copies just the BusinessPartner element into a new document, so the update
                // payload holds that element as its root. The XPath uses local-name() so XML
                // namespaces do not affect the match.
                bpXmlDocNew.LoadXml(bpXmlDoc.SelectSingleNode(".//*[local-name()='BusinessPartner']").OuterXml);

                bpAddressesNode = bpXmlDocNew.SelectSingleNode(".//*[local-name()='BPAddresses']");
                System.Xml.XmlNodeList bpAddressesList = bpAddressesNode.SelectNodes(".//*[local-name()='BPAddress']");
                for (int i = 0; i < bpAddressesList.Count; i++)
                {
                    // Here only "S" maps to bo_ShipTo, and any other value, including "bo_ShipTo"
                    // itself, is compared as bo_BillTo. The first address matching both name and
                    // type is used.
                    string addressType = item.AddressType == "S" ? "bo_ShipTo" : "bo_BillTo";
                    if (DataDIServer.GetNodeValue(bpAddressesList[i], "AddressName") == item.AddressName && DataDIServer.GetNodeValue(bpAddressesList[i], "AddressType") == addressType)
                    {
                        bpAddressNode = bpAddressesList[i];
                        break;
                    }
                }
                if (bpAddressNode != null)
                {
                    // Each validated field is written onto the matched node through
                    // AppendDirectChildNode. The validation date is today's date in yyyy-MM-dd
                    // format.
                    DataDIServer.AppendDirectChildNode(bpXmlDocNew, bpAddressNode, "City", item.ValidCity);
                    DataDIServer.AppendDirectChildNode(bpXmlDocNew, bpAddressNode, "Country", item.ValidCountry);
                    DataDIServer.AppendDirectChildNode(bpXmlDocNew, bpAddressNode, "State", item.ValidState);
                    DataDIServer.AppendDirectChildNode(bpXmlDocNew, bpAddressNode, "Street", item.ValidStreet);
                    DataDIServer.AppendDirectChildNode(bpXmlDocNew, bpAddressNode, "ZipCode", item.ValidZipCode);
                    DataDIServer.AppendDirectChildNode(bpXmlDocNew, bpAddressNode, "U_VALRABEX_LAT", item.ValidLatitude);
                    DataDIServer.AppendDirectChildNode(bpXmlDocNew, bpAddressNode, "U_VALRABEX_LON", item.ValidLongitude);
                    DataDIServer.AppendDirectChildNode(bpXmlDocNew, bpAddressNode, "U_VALRABEX_VALDATE", DateTime.Now.ToString("yyyy-MM-dd"));
                    if (setTaxCode)
                        DataDIServer.AppendDirectChildNode(bpXmlDocNew, bpAddressNode, "TaxCode", avataxSettings.AvataxTaxCode);
                    if (setEntityUseCode)
                        DataDIServer.AppendDirectChildNode(bpXmlDocNew, bpAddressNode, "U_VALRABEX_ENTITYCODE", entityUseCode);
                    // Unlike the Service Layer path, the update's own result is returned. A failed
                    // update therefore comes back as a failed FunctionResult and also marks the
                    // item as Error.
                    fr = Methods.ServiceUpdate(disSession, Methods.DiService.BusinessPartnersService, bpXmlDocNew);
                    if (!fr.succeed)
                    {
                        item.Result = fr.error;
                        item.Status = AddressValidationItemModel.ValidationStatus.Error;
                    }
                    else
                    {
                        item.Result = "Validated and updated";
                        item.Status = AddressValidationItemModel.ValidationStatus.Succeed;
                    }
                    return fr;
                }
                // When no address matches, the item's Status and Result are left as they were. The
                // failure appears only in the returned message.
                fr.SetFailed($"BP '{item.BPCode}' Address name '{item.AddressName}' type '{item.AddressType}' not found");
                return fr;
            }
            catch (Exception ex)
            {
                // As in the Service Layer update, an exception is recorded on the item and
                // returned as a succeeded result.
                item.Result = ex.Message;
                item.Status = AddressValidationItemModel.ValidationStatus.Error;
                Common.Log.Error(ex);
                fr.SetSucceed(ex);
                return fr;
            }
        }
    }
}
