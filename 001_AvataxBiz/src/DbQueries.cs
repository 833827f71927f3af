/*
 * Loads SQL text from embedded resource files, choosing the HANA set or the SQL Server set by
 * database type; a separate set holds Service Layer endpoints.
 */
using System;
using System.Resources;
using SAPbobsCOM;


namespace Avatax.Biz
{
    // DB Queries Class
    // Retrieves queries from embedded text files, by type of DB (HANA or SQL)

    public static class DbQueries
    {
        //Get DB query (SQL or HANA)
        public static string Get(BoDataServerTypes dbType, string queryCode)
        {
            try
            {
                ResourceManager rm;
                switch (dbType)
                {
                    // Only HANA uses its own set; every other server type falls back to the SQL
                    // Server queries.
                    case BoDataServerTypes.dst_HANADB:
                        rm = new ResourceManager("Avatax.Biz.Resources.dbQueries.HANA", typeof(Globals).Assembly);
                        break;

                    default:
                        rm = new ResourceManager("Avatax.Biz.Resources.dbQueries.SQLServer", typeof(Globals).Assembly);
                        break;
                }

                // An unknown query code gives null rather than an exception, so callers must
                // handle a null query.
                return rm.GetString(queryCode);
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                // Errors are logged here and rethrown, so callers still see the exception.
                throw ex;
            }
        }


        //Get service layer query (REST endpoint)
        public static string GetServiceLayer(string queryCode)
        {
            try
            {
                ResourceManager rm;
                rm = new ResourceManager("Avatax.Biz.Resources.dbQueries.ServiceLayer", typeof(Globals).Assembly);
                return rm.GetString(queryCode);
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                throw ex;
            }
        }

    }
}
