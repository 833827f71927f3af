using System.Collections.Generic;

namespace Avatax.Biz.Models
{
    /// <summary>
    /// Lowercase property names match the claim names in the token payload as they are serialized.
    /// </summary>
    public class TokenModel
    {
        public string       id      { get; set; }           //unique across server
        public string       sub     { get; set; }           //the user id
        /// <summary>
        /// Roles is left null when the payload has no roles claim.
        /// </summary>
        public List<string> roles   { get; set; }
        /// <summary>
        /// Compare against the current Unix time in seconds, not milliseconds; a value of zero is
        /// already expired.
        /// </summary>
        public long         exp     { get; set; }           //seconds from unix epoch
        public string       ip      { get; set; }           //of requester
        public string       lng     { get; set; }           //default language
        public string       bkv     { get; set; }           //base knowledge version to compare for client cache
        public string       src     { get; set; }           //pk or lt
    }
}
