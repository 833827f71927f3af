/*
 * Stores the application settings as a single MongoDB document with Id "1" in the settings
 * collection, and provides reads, writes and a connection test over it. DIServerSettingsGet,
 * SapInterfaceModeGet and DIServerSettingsSave insert a document when none matches. Get only reads
 * and fills in defaults when nothing is stored. Save replaces the whole document with an upsert
 * and refreshes the process-wide Globals. SetAvataxLogicGlobalSettings and TestSapConnection both
 * read through Get, so they still run before anything has been saved.
 */
using System;
using System.Dynamic;
using System.Threading.Tasks;
using Valrabex.AvataxLogic;
using Valrabex.AvataxLogic.Models;
using Valrabex.AvataxLogic.Models.Enums;
using Valrabex.Common;
using Valrabex.ServiceLayer;
using Valrabex.ServiceLayer.Models;
using Avatax.Biz.Models;
using MongoDB.Driver;
using Newtonsoft.Json;


namespace Avatax.Biz
{
    public class Settings: SettingsModel
    {
        /// <summary>
        /// Returns only the DIServerSettings part of the stored document, and adds a document first
        /// when the filter finds none.
        /// </summary>
        public static FunctionResult DIServerSettingsGet()
        {
            var fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.settings);
                if (!fr.succeed) return fr;
                var collection = (IMongoCollection<Settings>)fr.returnObject;

                var filter = Builders<Settings>.Filter.Eq(x => x.Id, "1");
                if (collection.CountDocuments(filter) < 1)
                {
                    collection.InsertOne(new Settings());
                }
                
                var res = collection.Find(filter).FirstOrDefault();

                
                fr.SetSucceed(res.DIServerSettings);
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
        /// Changes only the DIServerSettings field through a $set, so the interface mode and
        /// Service Layer settings already stored are kept. UpdateOne does not upsert, which is why
        /// a document with Id "1" is inserted first when missing.
        /// </summary>
        public static FunctionResult DIServerSettingsSave(Token token, DIServerSettingsModel obj)
        {
            var fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.settings);
                if (!fr.succeed) return fr;
                var collection = (IMongoCollection<Settings>)fr.returnObject;

                var filter = Builders<Settings>.Filter.Eq(x => x.Id, "1");
                if (collection.CountDocuments(filter) < 1)
                {
                    var settNew = new Settings
                    {
                        Id = "1"
                    };
                    collection.InsertOne(settNew);
                }
                
                // The field is named by a string, so it must match the stored name of the
                // DIServerSettings property, or the value is written under another key.
                var update = Builders<Settings>.Update.Set("DIServerSettings", obj);
                collection.UpdateOne(filter, update);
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

        /// <summary>
        /// Tests whichever interface is currently saved and reports which one connected. The DI
        /// Server branch uses its own login, and every other mode logs in to the Service Layer.
        /// </summary>
        public static async Task<FunctionResult> TestSapConnection()
        {
            var fr = new FunctionResult();
            try
            {
                fr = Get();
                if(!fr.succeed) return fr;

                var sett = fr.returnObject as Settings;

                switch (sett.SapInterface)
                {
                    case AppSapInterface.DIServer:

                        //test connection to DI Server
                        fr = DIServer.Auth.Login();
                        // A failed login is returned as it is, with the login's own message and
                        // not the connection text below.
                        if (!fr.succeed) return fr;
                    
                        fr.SetSucceed("Connected to DI Server");
                        return fr;
                    default:
                        // Credentials come from the stored ServiceLayer settings. Before anything
                        // is saved, Get supplies an empty ServiceLayerSettingsModel, so these
                        // fields hold that model's defaults.
                        var loginReq = new LoginReq
                        {
                            CompanyDB = sett.ServiceLayer.CompanyDB,
                            Password = sett.ServiceLayer.Password,
                            UserName = sett.ServiceLayer.UserName
                        };
                        // Globals.serviceLayerSession is the shared session that Save clears, so a
                        // test made after a save does not reuse the old session.
                        fr = await Valrabex.ServiceLayer.Methods.GetConnection(sett.ServiceLayer, Globals.serviceLayerSession, loginReq);
                        if (!fr.succeed) return fr;
                    
                        fr.SetSucceed("Connected to Service Layer");
                        return fr;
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
        /// Returns only the SapInterface value, with the same insert-when-missing step as
        /// DIServerSettingsGet. CalculateTax depends on this to choose its path.
        /// </summary>
        public static FunctionResult SapInterfaceModeGet()
        {
            var fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.settings);
                if (!fr.succeed) return fr;
                var collection = (IMongoCollection<Settings>)fr.returnObject;

                var filter = Builders<Settings>.Filter.Eq(x => x.Id, "1");
                if (collection.CountDocuments(filter) < 1)
                {
                    collection.InsertOne(new Settings());
                }
                
                var sett = collection.Find(filter).FirstOrDefault();
                
                fr.SetSucceed(sett.SapInterface);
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
        /// Unlike the other readers, this never inserts a document; if none exists, the defaults
        /// are returned.
        /// </summary>
        public static FunctionResult Get()
        {
            var fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.settings);
                if (!fr.succeed) return fr;
                var collection = (IMongoCollection<Settings>)fr.returnObject;

                var filter = Builders<Settings>.Filter.Eq(x => x.Id, "1");
                // When no document exists, a fresh Settings is returned without being written.
                // Calling Get repeatedly therefore never changes the collection.
                var res = collection.Find(filter).FirstOrDefault() ?? new Settings();

                // Both sub-models are filled in, so callers such as SetAvataxLogicGlobalSettings
                // and TestSapConnection can read their fields without checking for null.
                if (res.DIServerSettings == null)
                    res.DIServerSettings = new DIServerSettingsModel();

                if (res.ServiceLayer == null)
                    res.ServiceLayer = new ServiceLayerSettingsModel();
                
                fr.SetSucceed(res);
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
        /// Copies the stored Service Layer settings into the static settings of the
        /// Valrabex.AvataxLogic library, which later tax calls read.
        /// </summary>
        public static FunctionResult SetAvataxLogicGlobalSettings()
        {
            var fr = new FunctionResult();
            try
            {
                fr = Get();
                if (!fr.succeed) return fr;
                var sett = fr.returnObject as Settings;
                
                Valrabex.AvataxLogic.Globals.SAPCompanyDB = sett.ServiceLayer.CompanyDB;
                // A new model is assigned on each call, so values left over from an earlier call
                // do not survive. The connection fields and both header key and value pairs are
                // then copied one by one.
                Valrabex.AvataxLogic.AvataxSettings.ServiceLayerSett = new ServiceLayerSettingsModel();
                Valrabex.AvataxLogic.AvataxSettings.ServiceLayerSett.URI = sett.ServiceLayer.URI;
                Valrabex.AvataxLogic.AvataxSettings.ServiceLayerSett.UserName = sett.ServiceLayer.UserName;
                Valrabex.AvataxLogic.AvataxSettings.ServiceLayerSett.Password = sett.ServiceLayer.Password;
                Valrabex.AvataxLogic.AvataxSettings.ServiceLayerSett.HeaderKey1 = sett.ServiceLayer.HeaderKey1;
                Valrabex.AvataxLogic.AvataxSettings.ServiceLayerSett.HeaderValue1 = sett.ServiceLayer.HeaderValue1;
                Valrabex.AvataxLogic.AvataxSettings.ServiceLayerSett.HeaderKey2 = sett.ServiceLayer.HeaderKey2;
                Valrabex.AvataxLogic.AvataxSettings.ServiceLayerSett.HeaderValue2 = sett.ServiceLayer.HeaderValue2;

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

        /// <summary>
        /// Replaces the entire stored document with data, so any field left unset in data is stored
        /// as unset rather than kept from before. The upsert creates the document when it is
        /// missing.
        /// </summary>
        public static FunctionResult Save(Token token, Settings data)
        {
            var fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.settings);
                if (!fr.succeed) return fr;
                var collection = (IMongoCollection<Settings>)fr.returnObject;

                var filter = Builders<Settings>.Filter.Eq("Id", "1");
                var update = Builders<Settings>.Update.Set("SapInterface", data.SapInterface);

                var opts = new ReplaceOptions {IsUpsert = true};
                collection.ReplaceOne(filter, data,opts);

                // The shared Service Layer session was opened with the previous settings, so it is
                // dropped. The saved object is then cached in Globals.settings.
                Globals.serviceLayerSession = null;
                Globals.settings = data;
                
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
