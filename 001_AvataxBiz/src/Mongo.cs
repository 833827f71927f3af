using System;
using System.Collections;
using Valrabex.Common;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Conventions;
using MongoDB.Driver;
using System.Configuration;
using MongoDB.Bson;

namespace Avatax.Biz
{
    // MongoDB Connection
    // Connect with MongoDB and returns the database
    public static class Mongo
    {

        // Var used to share connection
        static IMongoDatabase DB = null;

        // Get connection
        public static bool GetConnection(out IMongoDatabase db, out string error)
        {
            error = "";
            // The shared handle is reused, so the database is connected only once per process.
            db = DB;

            try {
                // Connect if needed
                if (db != null) return true;
                // On failure, the error from Connect is passed back through the out parameter.
                if (!Connect(out error)) return false;
                db = DB;
                return true;
            } 
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                // The exception is only logged here; the error out parameter stays empty.
                return false;
            }
        }

        // Connect
        public static bool Connect(out string error)
        {
            error = "";

            try {

                // Check connections status
                if (DB != null) return true;

                // Load connection string and DB name
                var settings = new Hashtable();
                // A missing app setting adds a null value, which the private Connect reports as
                // missing settings.
                settings.Add("connectionstring", ConfigurationManager.AppSettings["mongoDbConnString"]);
                settings.Add("database", ConfigurationManager.AppSettings["mongoDbName"]);

                // Class maps and conventions are registered before the shared handle is set, so no
                // caller that finds the handle uses the database without them.
                Initialize();

                //Connect
                var fr = Connect(settings);
                if (!fr.succeed) { error = fr.error;return false; }

                return true;
            

            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                error = ex.Message;
                return false;
            }
        }

        // Create client and connecto to a Mongo database
        private static FunctionResult Connect(Hashtable settings)
        {
            var fr=new FunctionResult();
            try
            {
                if (settings["connectionstring"] == null || settings["database"] == null) { fr.SetFailed("MongoDB connection settings missing"); return fr; }

                //Connect
                MongoClient client = new MongoClient(settings["connectionstring"].ToString());
                // The shared handle is set here, so later calls skip connecting.
                DB = client.GetDatabase(settings["database"].ToString());

                fr.SetSucceed("Connected to database");
                return fr;

            }
            catch (Exception ex){throw ex;}
        }


        //Register Mongo Class     
        private static void RegisterMongoClass<TClass>()  
        {
            // BsonClassMap throws when a type is registered twice; TryRegisterClassMap makes repeat
            // calls harmless, also when the first jobs connect at the same time.
                BsonClassMap.TryRegisterClassMap<TClass>(cm =>
                {
                    cm.AutoMap();
                    // Extra fields stored in the database but missing from the class are ignored
                    // instead of failing deserialization.
                    cm.SetIgnoreExtraElements(true);
                });
        }


        //Initializate global settings
        private static void Initialize()
        {

            try 
            {
                // Store enums as strings
                var conventionPack = new ConventionPack { new EnumRepresentationConvention(MongoDB.Bson.BsonType.String) };
                // The convention applies to every type, so all enums are stored as names; queries
                // must compare against strings, as Dashboard does.
                ConventionRegistry.Register("EnumStringConvention", conventionPack, t => true);


                RegisterMongoClass<AutoDocGenRun>();
                RegisterMongoClass<DocGenRun>();
                RegisterMongoClass<DocGenRunDoc>();
                RegisterMongoClass<Models.DocGenRunDocModel>();
                RegisterMongoClass<Models.DocGenRunParamsModel>();
                RegisterMongoClass<Models.AvataxSettingsModel>();
                RegisterMongoClass<AvataxSettings>();
                RegisterMongoClass<Settings>();
                RegisterMongoClass<ReconcileJob>();
                RegisterMongoClass<ReconcileDocument>();

                // Ignore items in DB not mapped
                conventionPack.Add(new IgnoreExtraElementsConvention(true));
                


            }
            catch (Exception ex){Common.Log.Error(ex);}    

        }

 

        // Check if connection is established
        public static FunctionResult CheckConnection()
        {
            return CheckConnectionStatus(DB);
        }
        public static FunctionResult CheckConnection(IMongoDatabase db)
        {
            return CheckConnectionStatus(db);
        }
        private static FunctionResult CheckConnectionStatus(IMongoDatabase db)
        {
            var fr = new FunctionResult();
            // This checks only that a database handle exists; it does not contact the server.
            if (db == null){fr.SetFailed("Connection is not instanciated");return fr;}
            fr.SetSucceed();
            return fr;
        }


    }
}
