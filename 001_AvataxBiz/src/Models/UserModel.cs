/*
 * Holds one user's data for the front end. The constructor gives every property a non-null
 * starting value: empty strings, an active and unblocked account, zero failed logins and no roles.
 */
using System.Collections.Generic;

namespace Avatax.Biz.Models
{
    /// <summary>
    /// Front End Model to send all User Data to Front End
    /// </summary>
    public class UserModel
    {
        public string       Id          { get; set; }
        public string       DisplayName { get; set; }
        public string       Password    { get; set; }
        public List<string> Roles       { get; set; }
        public bool         Active      { get; set; }
        public bool         Blocked     { get; set; }
        public int          FailedLoginCount { get; set; }

        public UserModel()
        {
            Initialize();
        }

        private void Initialize()
        {
            Id              = "";
            DisplayName     = "";
            Password        = "";
            Active          = true;
            Blocked         = false;
            FailedLoginCount = 0;
            // A new empty list lets callers add roles straight away without a null check.
            Roles           = new List<string>();
        }
    }
}
