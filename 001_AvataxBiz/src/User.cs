/*
 * Manages user accounts in the users collection, keyed by the lowercase email stored as _id. Add
 * and Update lowercase the id and password, validate them, then store a salted SHA1 hash of the
 * password. PasswordChange hashes the same way for the signed-in user named by the token's
 * subject. Reads return the user with Password blanked, except GetForLogin, which keeps the hash
 * for Authentication.Login. Find pages through non-admin users with an optional substring filter
 * on the id.
 */
using Valrabex.Common;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;

namespace Avatax.Biz
{
    public class User : Models.UserModel
    {
        public User()
        {
        }
        /// <summary>
        /// Checks format only: Id must pass IsValidEmail and Password must pass IsValidPassword,
        /// with null failing first. It reads nothing from the database.
        /// </summary>
        public FunctionResult Validate(Token token)
        {
            FunctionResult r = new FunctionResult();
            try
            {
                if (Id == null || !Validators.IsValidEmail(Id))
                {
                    r.SetFailed("User id must be a valid email");
                    return r;
                }
                if (Password == null || !Validators.IsValidPassword(Password))
                {
                    r.SetFailed("Password is invalid");
                    return r;
                }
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

        public FunctionResult Add(Token token)
        {
            FunctionResult r = new FunctionResult();
            try
            {
                // Lowercasing comes before validation and hashing, so the stored hash is of the
                // lowercase password, which lets Authentication.Login match it since it lowercases
                // too. A null Id or Password throws here and comes back as a failed result.
                Id = Id.ToLower();
                Password = Password.ToLower();
                r = MongoCollections.GetCollection(MongoCollections.dbColEnum.users);
                if (!r.succeed)
                    return r;
                IMongoCollection<User> col = (IMongoCollection<User>)r.returnObject;
                r = Validate(token);
                if (!r.succeed)
                    return r;
                var filter = Builders<User>.Filter.Eq("_id", Id);
                // An existing _id fails with the translated userAlreadyExists message, formatted
                // with the lowercased id.
                if (col.Find(filter).CountDocuments() > 0)
                {
                    r.SetFailed(string.Format(Lang.Translate("userAlreadyExists", token.lng), this.Id));
                    return r;
                }
                // Hashing comes after Validate, so the password rules apply to the plain text, not
                // to the 40-character digest.
                base.Password = Security.Crypt.GetHash(Password, Security.Crypt.HashType.SHA1, true);
                col.InsertOneAsync(this).Wait();
                // Cleared only after the insert has finished, so the stored document keeps the
                // hash while the returned object carries none.
                this.Password = "";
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

        public FunctionResult Update(Token token)
        {
            FunctionResult r = new FunctionResult();
            try
            {
                Id = Id.ToLower();
                Password = Password.ToLower();
                r = MongoCollections.GetCollection(MongoCollections.dbColEnum.users);
                if (!r.succeed)
                    return r;
                IMongoCollection<User> col = (IMongoCollection<User>)r.returnObject;
                r = Validate(token);
                if (!r.succeed)
                    return r;
                // Unlike Add, there is no existence check: an id with no document updates nothing,
                // and the method still reports success.
                var filter = Builders<User>.Filter.Eq("_id", Id);
                base.Password = Security.Crypt.GetHash(Password, Security.Crypt.HashType.SHA1, true);
                // Only Password, DisplayName, Active and Blocked are written. Password here
                // already holds the hash set just above, and other fields such as FailedLoginCount
                // keep their stored values.
                UpdateDefinition<User> update = Builders<User>.Update.Set("Password", Password)
                                                                     .Set("DisplayName", DisplayName)
                                                                     .Set("Active", Active)
                                                                     .Set("Blocked", Blocked);
                col.UpdateOne(filter, update);
                this.Password = "";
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

        public static FunctionResult Get(Token token)
        {
            // Looks up the token's own subject.
            return Get(token, token.sub);
        }
        public static FunctionResult Get(Token token, string id)
        {
            FunctionResult r = new FunctionResult();
            try
            {
                r = MongoCollections.GetCollection(MongoCollections.dbColEnum.users);
                if (!r.succeed)
                    return r;
                IMongoCollection<User> col = (IMongoCollection<User>)r.returnObject;
                // The id is matched exactly, without lowercasing, unlike GetProfile and
                // GetForLogin.
                var filter = Builders<User>.Filter.Eq("_id", id);
                var found = col.Find(filter);
                if (found.CountDocuments() < 1)
                {
                    r.SetFailed(string.Format(Lang.Translate("userNotFound", token.lng), id));
                    return r;
                }
                User user = found.FirstOrDefault();
                // Blanks the hash on the returned object; nothing is written back.
                user.Password = "";
                r.SetSucceed(user);
                return r;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                r.SetFailed(ex);
                return r;
            }
        }
        public static FunctionResult GetProfile(Token token, string id)
        {
            FunctionResult r = new FunctionResult();
            try
            {
                r = MongoCollections.GetCollection(MongoCollections.dbColEnum.users);
                if (!r.succeed)
                    return r;
                IMongoCollection<User> col = (IMongoCollection<User>)r.returnObject;
                var filter = Builders<User>.Filter.Eq("_id", id.ToLower());
                var found = col.Find(filter);
                if (found.CountDocuments() < 1)
                {
                    // The message shows the id as passed, while the lookup used its lowercase
                    // form.
                    r.SetFailed(string.Format(Lang.Translate("userNotFound", token.lng), id));
                    return r;
                }
                User user = found.FirstOrDefault();
                user.Password = "";
                r.SetSucceed(user);
                return r;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                r.SetFailed(ex);
                return r;
            }
        }
        public static FunctionResult GetForLogin(Token token, string id)
        {
            FunctionResult r = new FunctionResult();
            try
            {
                r = MongoCollections.GetCollection(MongoCollections.dbColEnum.users);
                if (!r.succeed)
                    return r;
                IMongoCollection<User> col = (IMongoCollection<User>)r.returnObject;
                var filter = Builders<User>.Filter.Eq("_id", id.ToLower());
                var found = col.Find(filter);
                if (found.CountDocuments() < 1)
                {
                    // This text is the same as Login's message for a wrong password.
                    r.SetFailed("Invalid User Password combination");
                    return r;
                }
                // Password is left as the stored hash because Login compares against it.
                User user = found.FirstOrDefault();
                r.SetSucceed(user);
                return r;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                r.SetFailed(ex);
                return r;
            }
        }

        public static FunctionResult PasswordChange(Token token, string password, string newPassword)
        {
            FunctionResult r = new FunctionResult();
            try
            {
                r = MongoCollections.GetCollection(MongoCollections.dbColEnum.users);
                if (!r.succeed)
                    return r;
                IMongoCollection<User> col = (IMongoCollection<User>)r.returnObject;
                var filter = Builders<User>.Filter.Eq("_id", token.sub);
                var found = col.Find(filter);
                if (found.CountDocuments() < 1)
                {
                    r.SetFailed(string.Format(Lang.Translate("userNotFound", token.lng), token.sub));
                    return r;
                }
                var user = found.FirstOrDefault();
                // Plain string equality works here because GetHash produces lowercase hex for
                // SHA1, the same form Add and Update store. Both passwords are lowercased before
                // hashing, which matches how accounts are created.
                if (user.Password != Security.Crypt.GetHash(password.ToLower(), Security.Crypt.HashType.SHA1, true))
                {
                    r.SetFailed(Lang.Translate("wrongActualPassword", token.lng));
                    return r;
                }
                user.Password = Security.Crypt.GetHash(newPassword.ToLower(), Security.Crypt.HashType.SHA1, true);
                filter = Builders<User>.Filter.Eq("_id", user.Id);
                // Only the Password field changes; the failed-login count and the blocked flag
                // stay as they are.
                var update = Builders<User>.Update.Set("Password", user.Password);
                col.UpdateOne(filter, update);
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
        public static FunctionResult Delete(Token token, string id)
        {
            FunctionResult r = new FunctionResult();
            try
            {
                r = MongoCollections.GetCollection(MongoCollections.dbColEnum.users);
                if (!r.succeed)
                    return r;
                IMongoCollection<User> col = (IMongoCollection<User>)r.returnObject;
                // Deletes at most one document whose field named "Id" equals id, and reports
                // success even when nothing matched.
                FilterDefinition<User> filterDefinition = Builders<User>.Filter.Eq("Id", id);
                col.DeleteOne(filterDefinition);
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
        public static FunctionResult Find(string id, int skip = 0, int limit = 0)
        {
            FunctionResult r = new FunctionResult();
            try
            {
                r = MongoCollections.GetCollection(MongoCollections.dbColEnum.users);
                if (!r.succeed)
                    return r;
                IMongoCollection<User> col = (IMongoCollection<User>)r.returnObject;
                // Exists on _id matches every document and serves as the base that further
                // conditions are ANDed onto.
                var filter = Builders<User>.Filter.Exists("_id", true);
                // A non-empty id becomes an escaped substring regex: "a.b" turns into a\.b, which
                // matches "xa.b@y" but not "axb@y". A null id passes this check and, through ??
                // "", becomes an empty pattern that matches every _id.
                if (id != "")
                    filter = filter & Builders<User>.Filter.Regex("_id", new BsonRegularExpression("/" + System.Text.RegularExpressions.Regex.Escape(id ?? "") + "/"));
                // Ne on the Roles array keeps only users none of whose roles is "admin", so
                // administrators never appear in the list.
                filter = filter & Builders<User>.Filter.Ne("Roles", "admin");
                var found = col.Find(filter);
                Console.WriteLine(found);
                SortDefinition<User> sortDescending = Builders<User>.Sort.Descending("_id");
                var query = col.Find(filter)
                                     .Sort(sortDescending);
                // Zero or negative skip and limit apply nothing, so the defaults return all
                // matches in descending _id order.
                if (skip > 0)
                    query = query.Skip(skip);
                if (limit > 0)
                    query = query.Limit(limit);
                // The projection drops Password and Roles, so the listed users carry neither.
                ProjectionDefinition<User> projection = Builders<User>.Projection.Exclude("Password").Exclude("Roles");
                List<User> users = query.Project<User>(projection).ToList();
                r.SetSucceed(users);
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
