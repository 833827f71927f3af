/*
 * Fetches reference data from SAP through whichever interface the settings select:
 * business-partner groups, company information, additional expenses and marketing-document user
 * fields. Each public method reads the interface mode first. The DIServer mode goes to a DI Server
 * path that logs in, queries and logs out, and any other mode goes to the Service Layer, most of
 * them after opening a session with GetSession. Results and errors travel in FunctionResult
 * objects, and exceptions are logged and returned as failures instead of being thrown.
 */
using Valrabex.Common;
using Avatax.Biz.DIServer;
using Avatax.Biz.Models;
using Avatax.Biz.ServiceLayer;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml;

namespace Avatax.Biz
{
    public class Data
    {
        /// <summary>
        /// Returns business-partner groups from the interface the settings select, and returns a
        /// failed mode lookup unchanged.
        /// </summary>
        public static async Task<FunctionResult> BpGroupsGet()
        {
            var fr = new FunctionResult();

            try
            {
                fr = Settings.SapInterfaceModeGet();
                if (!fr.succeed) return fr;
                var mode = (Valrabex.AvataxLogic.Models.Enums.AppSapInterface)fr.returnObject;
                // Only DIServer is handled inside the switch, and every other mode falls through
                // to the Service Layer code after it.
                switch (mode)
                {
                    case Valrabex.AvataxLogic.Models.Enums.AppSapInterface.DIServer:
                        return BpGroupsGetDIServer();

                    default:
                        break;
                }

                //SERVICE-LAYER-DATA
                fr = await DataServiceLayer.GetSession();
                // The session has to be opened before the group query, and its failure result is
                // returned as it is.
                if (!fr.succeed) return fr;

                fr = await DataServiceLayer.BusinessPartnerGroupsGet();
                return fr;
                //SERVICE-LAYER-DATA
            }
            catch (Exception e)
            {
                Common.Log.Error(e);
                fr.SetFailed(e);
                return fr;
            }
        }

        /// <summary>
        /// Reads groups through a DI Server query whose text DbQueries supplies for the session's
        /// database type and the name BpGroupsGet. Each result row then becomes one GroupCode and
        /// GroupName pair.
        /// </summary>
        private static FunctionResult BpGroupsGetDIServer()
        {
            var fr = new FunctionResult();
            var groups = new List<BpGroupModel>();
            Session session = null;
            try
            {
                // The session from this login is logged out in the finally block.
                fr = Auth.Login();
                if (!fr.succeed) return fr;

                session = fr.returnObject as Session;
                string xml = DbQueries.Get(session.DataBaseType, "BpGroupsGet");

                fr = Methods.Query(session, xml);
                if (!fr.succeed) return fr;

                var xr = fr.returnObject as XmlDocument;
                // Rows are matched by local name at any depth, so namespaced responses still
                // match. The lookups inside use .// so that each one reads only its own row.
                var nodeList = xr.SelectNodes("//*[local-name()='row']");

                foreach (XmlNode node in nodeList)
                {
                    groups.Add(new BpGroupModel()
                    {
                        GroupCode = node.SelectSingleNode(".//*[local-name()='GroupCode']").InnerText,
                        GroupName = node.SelectSingleNode(".//*[local-name()='GroupName']").InnerText
                    });
                }

                // An empty result set gives an empty list with success, not a failure.
                fr.SetSucceed(groups);
                return fr;
            }
            catch (Exception e)
            {
                Common.Log.Error(e);
                fr.SetFailed(e);
                return fr;
            }
            finally
            {
                // This runs on every exit, including the early returns and the catch path, and
                // session is still null if the login failed or threw.
                Auth.Logout(session);
            }
        }

        /// <summary>
        /// Unlike the other Service Layer branches here, CompanyInfoGet is called without calling
        /// GetSession first.
        /// </summary>
        public static async Task<FunctionResult> SapCompanyInfoGet()
        {
            var fr = new FunctionResult();

            try
            {
                fr = Settings.SapInterfaceModeGet();
                if (!fr.succeed) return fr;
                var mode = (Valrabex.AvataxLogic.Models.Enums.AppSapInterface)fr.returnObject;

                switch (mode)
                {
                    case Valrabex.AvataxLogic.Models.Enums.AppSapInterface.DIServer:
                        return DataDIServer.SapCompanyInfoGetDIServer();

                    default:
                        break;
                }

                //SERVICE-LAYER-DATA
                return await DataServiceLayer.CompanyInfoGet();
                //SERVICE-LAYER-DATA
            }
            catch (Exception e)
            {
                Common.Log.Error(e);
                fr.SetFailed(e);
                return fr;
            }
        }

        /// <summary>
        /// Both branches leave the expense list in freightList, which is then stored as the
        /// returnObject of the last successful result.
        /// </summary>
        public static async Task<FunctionResult> AdditionalExpensesGet()
        {
            FunctionResult fr = new FunctionResult();

            try
            {
                fr = Settings.SapInterfaceModeGet();
                if (!fr.succeed) return fr;
                var mode = (Valrabex.AvataxLogic.Models.Enums.AppSapInterface)fr.returnObject;
                List<Valrabex.AvataxLogic.Models.AdditionalExpenseModel> freightList;
                switch (mode)
                {
                    case Valrabex.AvataxLogic.Models.Enums.AppSapInterface.DIServer:
                        fr = AdditionalExpensesGetDiServer();
                        if (!fr.succeed) return fr;

                        freightList = fr.returnObject as List<Valrabex.AvataxLogic.Models.AdditionalExpenseModel>;
                        break;

                    default:
                        //SERVICE-LAYER-DATA
                        fr = await DataServiceLayer.GetSession(); if (!fr.succeed) return fr;

                        fr = await DataServiceLayer.AdditionalExpensesGetAll();
                        if (!fr.succeed) return fr;

                        freightList = fr.returnObject as List<Valrabex.AvataxLogic.Models.AdditionalExpenseModel>;
                        break;
                        //SERVICE-LAYER-DATA
                }

                fr.SetSucceed(freightList);
                return fr;
            }
            catch (Exception e)
            {
                Common.Log.Error(e);
                fr.SetFailed(e);
                return fr;
            }
        }

        /// <summary>
        /// Logs in, reads all additional expenses with that session, and logs out once the read
        /// returns. It then hands back the read's own result, whether success or failure.
        /// </summary>
        public static FunctionResult AdditionalExpensesGetDiServer()
        {
            var fr = new FunctionResult();

            try
            {
                fr = Auth.Login();
                if (!fr.succeed) return fr;

                var session = fr.returnObject as Session;
                fr = DataDIServer.AdditionalExpensesGetAll(session);
                Auth.Logout(session);
                return fr;
            }
            catch (Exception e)
            {
                Common.Log.Error(e);
                fr.SetFailed(e);
                return fr;
            }
        }

        /// <summary>
        /// filterType is passed unchanged to either path, and the Service Layer path reads the user
        /// fields of table ORDR.
        /// </summary>
        public static async Task<FunctionResult> MarketingUDFsGet(string filterType)
        {
            var fr = new FunctionResult();

            try
            {
                fr = Settings.SapInterfaceModeGet();
                if (!fr.succeed) return fr;
                var mode = (Valrabex.AvataxLogic.Models.Enums.AppSapInterface)fr.returnObject;

                switch (mode)
                {
                    case Valrabex.AvataxLogic.Models.Enums.AppSapInterface.DIServer:
                        return DataDIServer.MarketingUDFsGetDIServer(filterType);

                    default:
                        break;
                }

                //SERVICE-LAYER-DATA
                fr = await DataServiceLayer.GetSession();
                if (!fr.succeed) return fr;

                return await DataServiceLayer.UDFFromTableGet("ORDR", filterType);
                //SERVICE-LAYER-DATA
            }
            catch (Exception e)
            {
                Common.Log.Error(e);
                fr.SetFailed(e);
                return fr;
            }
        }
    }
}
