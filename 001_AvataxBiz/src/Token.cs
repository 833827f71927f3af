/*
 * Represents a login session stored in the tokens collection, identified by a random GUID and tied
 * to a subject, which is the user's email when Login creates it. Its expiry is in Unix seconds, 60
 * days ahead, set at construction and again by SetActualExp. Add and GetAndDeleteOthers both
 * remove the subject's other tokens, so through these paths each subject keeps at most one stored
 * session. Get reads a token without deleting anything.
 */
using Valrabex.Common;
using MongoDB.Driver;
using System;
using System.Collections.Generic;

namespace Avatax.Biz
{
    public class Token : Models.TokenModel
    {
        /// <summary>
        /// Session length in days, used both at construction and at renewal; 60 days adds 5,184,000
        /// seconds to exp.
        /// </summary>
        const int sessionDays = 60;

        public Token(string subject, string lng)
        {
            id = Guid.NewGuid().ToString();
            sub = subject;
            // Seconds from the Unix epoch to now plus 60 days; if now is N Unix seconds, exp
            // becomes N + 5,184,000.
            TimeSpan t = (DateTime.UtcNow + new TimeSpan(Token.sessionDays, 0, 0, 0)) - new DateTime(1970, 1, 1);
            // Convert.ToInt64 rounds the fractional seconds to the nearest whole second.
            exp = Convert.ToInt64(t.TotalSeconds);
            roles = new List<string> { };
            foreach (string rol in roles)
                roles.Add(rol.ToString());
            this.lng = lng;
        }
        public Dictionary<string, object> GetAsDictionary()
        {
            Dictionary<string, object> tokenAsDicc = new Dictionary<string, object>();

            // Roles go under the key "rol", not "roles"; every other key matches its field name.
            tokenAsDicc.Add("id", id);
            tokenAsDicc.Add("sub", sub);
            tokenAsDicc.Add("exp", exp);
            tokenAsDicc.Add("lng", lng);
            tokenAsDicc.Add("ip", ip);
            tokenAsDicc.Add("bkv", bkv);
            tokenAsDicc.Add("src", src);
            tokenAsDicc.Add("rol", roles);

            return tokenAsDicc;
        }
        public void SetActualExp()
        {
            TimeSpan t = (DateTime.UtcNow + new TimeSpan(Token.sessionDays, 0, 0, 0, 0)) - new DateTime(1970, 1, 1);
            exp = Convert.ToInt64(t.TotalSeconds);
        }
        public FunctionResult Add()
        {
            FunctionResult r = new FunctionResult();
            try
            {
                r = MongoCollections.GetCollection(MongoCollections.dbColEnum.tokens);
                if (!r.succeed)
                    return r;
                IMongoCollection<Token> col = (IMongoCollection<Token>)r.returnObject;
                var filter = Builders<Token>.Filter.Eq("sub", this.sub);
                // The delete must come first, because the sub filter would also match this token
                // if it had already been inserted.
                DeleteResult xxx = col.DeleteMany(filter);
                col.InsertOneAsync(this).Wait();
                r.SetSucceed(this);
                return r;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                r.SetFailed(ex);
                return r;
            }
        }
        public FunctionResult Delete()
        {
            FunctionResult r = new FunctionResult();
            try
            {
                r = MongoCollections.GetCollection(MongoCollections.dbColEnum.tokens);
                if (!r.succeed)
                    return r;
                IMongoCollection<Token> col = (IMongoCollection<Token>)r.returnObject;
                FilterDefinition<Token> filterDefinition = Builders<Token>.Filter.Eq("_id", this.id);
                // Removes only the stored document whose _id equals this token's id, and reports
                // success whether or not one existed.
                col.DeleteOneAsync(filterDefinition).Wait();
                r.SetSucceed();
                return r;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                r.SetFailed(ex);
                return r;
            }
        }
        public static FunctionResult GetAndDeleteOthers(string id)
        {
            FunctionResult r = new FunctionResult();
            try
            {
                r = MongoCollections.GetCollection(MongoCollections.dbColEnum.tokens);
                if (!r.succeed)
                    return r;
                IMongoCollection<Token> col = (IMongoCollection<Token>)r.returnObject;
                var filter = Builders<Token>.Filter.Eq("_id", id);
                var found = col.Find(filter);
                // An unknown id fails with "Session not found" and deletes nothing.
                if (found.CountDocuments() < 1)
                {
                    r.SetFailed("Session not found");
                    return r;
                }

                Token token = found.First();

                // Keeps the found token and deletes every other token with the same subject, so
                // validating one session ends that subject's other sessions.
                filter = Builders<Token>.Filter.Eq("sub", token.sub) & Builders<Token>.Filter.Ne("_id", token.id);
                DeleteResult xxx = col.DeleteMany(filter);

                r.SetSucceed(token);
                return r;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                r.SetFailed(ex);
                return r;
            }
        }
        public static FunctionResult Get(string id)
        {
            FunctionResult r = new FunctionResult();
            try
            {
                r = MongoCollections.GetCollection(MongoCollections.dbColEnum.tokens);
                if (!r.succeed)
                    return r;
                IMongoCollection<Token> col = (IMongoCollection<Token>)r.returnObject;
                var filter = Builders<Token>.Filter.Eq("_id", id);
                var found = col.Find(filter);
                if (found.CountDocuments() < 1)
                {
                    r.SetFailed("Session not found");
                    return r;
                }
                // Same lookup as GetAndDeleteOthers, but other sessions are left in place.
                Token token = found.FirstOrDefault();
                r.SetSucceed(token);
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
