/*
 * Builds the business-partner pick list of code and name pairs from the connected back end.
 * ChooseFromList reads the configured interface mode and forwards to the DI Server path. That path
 * logs in, runs a stored query and turns the XML rows it returns into model objects. A failure at
 * any step comes back as a failed FunctionResult rather than as an exception.
 */
using Valrabex.AvataxLogic.Models.Enums;
using Valrabex.Common;
using System;
using System.Collections.Generic;
using System.Xml;
using static Avatax.Biz.MongoCollections;

namespace Avatax.Biz
{
    public class BusinessPartners
    {
        public BusinessPartners()
        {
        }
        public static FunctionResult ChooseFromList()
        {
            FunctionResult r = new FunctionResult();
            try
            {
                r = Settings.SapInterfaceModeGet();
                if (!r.succeed)
                    return r;
                AppSapInterface sapInterfaceMode = (AppSapInterface)r.returnObject;
                // Only DIServer mode has an implementation; ServiceLayer shares the default
                // branch, so it and any unknown mode get "Not available".
                switch (sapInterfaceMode)
                {
                    case AppSapInterface.DIServer:
                        return ChooseFromListDIServer();
                    case AppSapInterface.ServiceLayer:
                    default:
                        r.SetFailed("Not available");
                        return r;
                }
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                r.SetFailed(ex);
                return r;
            }
        }
        static FunctionResult ChooseFromListDIServer()
        {
            FunctionResult r = new FunctionResult();
            List<Models.BusinessPartnerCflModel> bpLst = new List<Models.BusinessPartnerCflModel>();
            try
            {
                r = DIServer.Auth.Login();
                if (!r.succeed)
                    return r;
                DIServer.Session s = (DIServer.Session)r.returnObject;

                // The query text is looked up by the name "BusinessPartnerCfl" together with the
                // session's database type, so the SQL may differ for each database type.
                r = DIServer.Methods.Query(s, DbQueries.Get(s.DataBaseType, "BusinessPartnerCfl"));
                if (!r.succeed)
                    return r;

                XmlDocument doc = (XmlDocument)r.returnObject;
                // local-name() matches row elements whatever XML namespace the reply uses. No rows
                // gives an empty list, which is still reported as success. A row without CardCode
                // or CardName makes SelectSingleNode return null, and the exception that follows
                // becomes a failed result.
                XmlNodeList rows = doc.SelectNodes("//*[local-name()='row']");
                foreach (XmlNode row in rows)
                    bpLst.Add(new Models.BusinessPartnerCflModel { CardCode = row.SelectSingleNode(".//*[local-name()='CardCode']").InnerText, CardName = row.SelectSingleNode(".//*[local-name()='CardName']").InnerText });

                r.SetSucceed(bpLst);
                return r;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                r.SetFailed(ex);
                return r;
            }
        }
    }
}
