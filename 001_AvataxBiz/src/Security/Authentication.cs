/*
 * Handles sign-in and session checks against the users and tokens collections. Login lowercases
 * the credentials, loads the user, rejects inactive or blocked accounts and checks the salted SHA1
 * hash. It records the failed-attempt count through LoginFieldsUpdate. Only a correct password
 * resets the count and issues a new Token, whose Add removes any earlier tokens for that email.
 * TokenValidate looks up a token by id, removes that subject's other tokens and moves its expiry
 * forward.
 */
using Valrabex.Common;
using MongoDB.Driver;
using System;

namespace Avatax.Biz.Security
{
    public class Authentication
    {
        public static FunctionResult Login(Token token, string email, string password)
        {
            FunctionResult r = new FunctionResult();
            try
            {
                email = email.ToLower();
                password = password.ToLower();
                r = User.GetForLogin(token, email);
                if (!r.succeed)
                    return r;
                User user = (User)r.returnObject;
                if (!user.Active)
                {
                    r.SetFailed("The user is inactive");
                    return r;
                }
                if (user.Blocked)
                {
                    r.SetFailed("The user is blocked");
                    return r;
                }
                // GetForLogin returns the stored hash untouched, and this comparison needs it.
                // Example: a user at 9 failures who mistypes again reaches 10 and gets Blocked
                // set. Later attempts then stop at the blocked check above, even with the right
                // password.
                if (!Crypt.CheckHash(password, user.Password, Crypt.HashType.SHA1, true))
                {
                    string returnMessage = "Invalid User Password combination";
                    int actualFailed = user.FailedLoginCount;
                    actualFailed++;
                    bool blocked = false;
                    if (actualFailed >= 10)
                    {
                        returnMessage = "Invalid User Password combination. User is now blocked";
                        blocked = true;
                    }
                    r = LoginFieldsUpdate(token, user.Id, actualFailed, blocked);
                    if (!r.succeed)
                        return r;
                    // SetFailed is applied to the result of the successful update, so the counter
                    // change is saved while the caller still sees a failed login.
                    r.SetFailed(returnMessage);
                    return r;
                }
                r = LoginFieldsUpdate(token, user.Id, 0, false);
                if (!r.succeed)
                    return r;
                // The new token takes the email as its subject and keeps the language of the
                // incoming token.
                token = new Token(email, token.lng);
                r = token.Add();
                return r;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                r.SetFailed(ex);
                return r;
            }
        }

        public static FunctionResult TokenValidate(string id)
        {
            FunctionResult r = new FunctionResult();
            try
            {
                r = Token.GetAndDeleteOthers(id);
                if (!r.succeed)
                    return r;
                Token token = (Token)r.returnObject;
                // Expiry is moved to 60 days from now on the returned object only; nothing here
                // writes it back to the tokens collection.
                token.SetActualExp();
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

        public static FunctionResult LoginFieldsUpdate(Token token, string userId, int failedLoginCount, bool blocked)
        {
            FunctionResult r = new FunctionResult();
            try
            {
                // Loading the user first makes an unknown id fail with the translated not-found
                // message before anything is written.
                r = User.Get(token, userId);
                if (!r.succeed)
                    return r;
                var usr = (User)r.returnObject;
                usr.Blocked = blocked;
                usr.FailedLoginCount = failedLoginCount;
                r = MongoCollections.GetCollection(MongoCollections.dbColEnum.users);
                if (!r.succeed)
                    return r;
                IMongoCollection<User> col = (IMongoCollection<User>)r.returnObject;
                var filter = Builders<User>.Filter.Eq("_id", userId);
                UpdateDefinition<User> update = Builders<User>.Update.Set("FailedLoginCount", failedLoginCount).Set("Blocked", blocked);
                col.UpdateOne(filter, update);
                r.SetSucceed(usr);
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
