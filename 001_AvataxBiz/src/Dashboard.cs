/*
 * Collects dashboard figures in one DashboardModel: the SAP connection in use, counts of scheduled
 * and in-process document runs from MongoDB, and the AvaTax company and environment. The first
 * step that fails returns its own result, and the later figures are not gathered.
 */
using System;
using Valrabex.Common;
using Avatax.Biz.Models;
using MongoDB.Driver;

namespace Avatax.Biz
{
    public class Dashboard
    {
        public static FunctionResult GetStats()
        {
            var fr = new FunctionResult();


            var model = new DashboardModel();

            try
            {
                
                fr = Settings.Get();
                if (!fr.succeed) return fr;


                //Get SAP
                var s = fr.returnObject as Settings;
                // If the interface is neither of these two, the SAP fields stay unset and the
                // method carries on.
                switch(s.SapInterface)
                {
                    case Valrabex.AvataxLogic.Models.Enums.AppSapInterface.HanaServiceLayer:
                        model.SAPInterface = "Service Layer";
                        model.SAPCompanyDb = s.ServiceLayer.CompanyDB;
                        break;

                    case Valrabex.AvataxLogic.Models.Enums.AppSapInterface.DIServer:
                        model.SAPInterface = "DI Server";
                        // A DI Server session is opened only to read its database name, and it is
                        // closed straight after.
                        fr = DIServer.Auth.Login(); if (!fr.succeed) return fr;
                        var sess = fr.returnObject as DIServer.Session;
                        model.SAPCompanyDb = sess.DatabaseName;
                        DIServer.Auth.Logout(sess);
                        break;
                }

                //Get DocGenRun 
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.docGenRun); if (!fr.succeed) return fr;
                var colDocRun = (IMongoCollection<DocGenRun>)fr.returnObject;

                // Status is compared as text because the Mongo setup stores enums as strings.
                var filter = Builders<DocGenRun>.Filter.Eq("Status",DocGenRunModel.DocGenRunProcessStatus.Scheduled.ToString());
                model.RunScheduleCount = colDocRun.CountDocuments(filter);

                filter = Builders<DocGenRun>.Filter.Eq("Status", DocGenRunModel.DocGenRunProcessStatus.InProcess.ToString());
                model.RunInProcessCount = colDocRun.CountDocuments(filter);

                //Avatax data
                fr = AvataxSettings.GetBasicSettings(); if (!fr.succeed) return fr;
                var av= fr.returnObject as AvataxSettings;
                model.AvataxCompany = av.CompanyCode;
                model.AvataxEnvironment = av.Environment.ToString();


                fr.SetSucceed(model);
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
