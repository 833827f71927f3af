/*
 * Turns a collection enum value into a typed MongoDB collection, using the shared connection from
 * Mongo. It also drops collections and maps enum values to collection names. Each caller casts
 * returnObject to IMongoCollection of the type chosen in the switch, so each case's type and the
 * caller's cast must match. If the connection fails, the error text is passed back in a failed
 * FunctionResult.
 */
using System;
using Valrabex.Common;
using MongoDB.Driver;
using MongoDB.Bson;
using Valrabex.AvataxLogic.Models;

namespace Avatax.Biz
{
    // MongoDB Collections
    // Connect with MongoDB and returns a Collection
    public static class MongoCollections
    {
        
        //Get collections
        public static FunctionResult GetCollection(dbColEnum collection)
        {
            var fr = new FunctionResult();
            object dbCol=null;

            try
            {
                IMongoDatabase db;
                // The connection is opened on the first call and reused after that, and the
                // connection error text is returned as the failure message.
                if (!Mongo.GetConnection(out db, out string error))
                {
                    fr.SetFailed(error);
                    return fr;
                } 

                // Every value in the enum has a case here except hanaServiceLayerCompanies. That
                // value leaves dbCol null and ends in the failure below.
                switch (collection)
                {
                    case dbColEnum.addressValidationJob:
                        dbCol=db.GetCollection<AddressValidationJob>(GetName(collection));
                        break;

                    case dbColEnum.addressValidationItems:
                        dbCol = db.GetCollection<AddressValidationItem>(GetName(collection));
                        break;

                    case dbColEnum.avataxSettings:
                        dbCol = db.GetCollection<AvataxSettings>(GetName(collection));
                        break;

                    case dbColEnum.autoDocGenRun:
                        dbCol=db.GetCollection<AutoDocGenRun>(GetName(collection));
                        break;

                    case dbColEnum.docGenRun:
                        dbCol = db.GetCollection<DocGenRun>(GetName(collection));
                        break;

                    case dbColEnum.docGenRunDocuments:
                        dbCol = db.GetCollection<DocGenRunDoc>(GetName(collection));
                        break;

                    case dbColEnum.reconcileJob:
                        dbCol = db.GetCollection<ReconcileJob>(GetName(collection));
                        break;

                    case dbColEnum.reconcileDocument:
                        dbCol = db.GetCollection<ReconcileDocument>(GetName(collection));
                        break;

                    case dbColEnum.settings:
                        dbCol=db.GetCollection<Settings>(GetName(collection));
                        break;

                    case dbColEnum.tokens:
                        dbCol = db.GetCollection<Token>(GetName(collection));
                        break;

                    case dbColEnum.users:
                        dbCol=db.GetCollection<User>(GetName(collection));
                        break;

                }

                // A null here means no case matched, so callers get a failed result instead of a
                // null collection.
                if (dbCol != null)
                    fr.SetSucceed(dbCol);
                else
                    fr.SetFailed("Error getting MongoDB collection");

                return fr;
            } 
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }

        // Drop collection
        public static FunctionResult Drop(dbColEnum collection)
        {
            var fr = new FunctionResult();

            try
            {
                IMongoDatabase db;
                if (!Mongo.GetConnection(out db, out string error)) { fr.SetFailed(error); return fr; }

                // The name comes from GetName, so dropping uses the same collection name that
                // GetCollection reads.
                db.DropCollection(MongoCollections.GetName(collection));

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

        // Get collection name
        public static string GetName(dbColEnum collection)
        {
            // Each case returns the enum member's own name, the same as the default, so the
            // collection name in the database is always the enum member's name.
            switch (collection)
            {

                case MongoCollections.dbColEnum.avataxSettings:
                    return dbColEnum.avataxSettings.ToString();

                case MongoCollections.dbColEnum.addressValidationJob:
                    return dbColEnum.addressValidationJob.ToString();

                case MongoCollections.dbColEnum.addressValidationItems:
                    return dbColEnum.addressValidationItems.ToString();

                case MongoCollections.dbColEnum.autoDocGenRun:
                    return dbColEnum.autoDocGenRun.ToString();

                case MongoCollections.dbColEnum.docGenRun:
                    return dbColEnum.docGenRun.ToString();

                case MongoCollections.dbColEnum.docGenRunDocuments:
                    return dbColEnum.docGenRunDocuments.ToString();

                case MongoCollections.dbColEnum.reconcileJob:
                    return dbColEnum.reconcileJob.ToString();

                case MongoCollections.dbColEnum.reconcileDocument:
                    return dbColEnum.reconcileDocument.ToString();

                case MongoCollections.dbColEnum.settings:
                    return dbColEnum.settings.ToString();

                case MongoCollections.dbColEnum.tokens:
                    return dbColEnum.tokens.ToString();

                case MongoCollections.dbColEnum.users:
                    return dbColEnum.users.ToString();


                // Values without their own case, such as hanaServiceLayerCompanies, also resolve
                // to their enum name.
                default: return collection.ToString();
            }
        }


        //Collections
        public enum dbColEnum {
            /// <summary>
            /// Each member's name is also the stored collection name, so renaming a member points
            /// the code at a different collection.
            /// </summary>
            addressValidationJob,
            addressValidationItems,
            autoDocGenRun,
            avataxSettings,
            docGenRun,
            docGenRunDocuments,
            hanaServiceLayerCompanies,
            reconcileJob,
            reconcileDocument,
            settings,
            tokens,
            users
        }
 
    }
}
