/*
 * Produces lowercase hexadecimal digests of UTF-8 text with MD5, SHA1, SHA256 or SHA512,
 * optionally appending a fixed salt string before hashing. GetHash picks the algorithm, and the
 * private helpers hash the text and format the result. CheckHash hashes a plain value again and
 * compares it with a stored digest. Exceptions are rethrown to the caller.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Avatax.Biz.Security
{
    public class Crypt
    {
        /// <summary>
        /// Salting appends this string to the text rather than prepending it. Changing it alters
        /// every salted digest, so stored password hashes would no longer match.
        /// </summary>
        const string constSalt = "SALT_PLACEHOLDER";
        public enum HashType
        {
            MD5,
            SHA1,
            SHA256,
            SHA512
        }
        public static string GetHash(string text, HashType hashType, bool salt = false)
        {
            try
            {
                // Example: GetHash("abc", SHA1, true) hashes "abc" followed by constSalt, not
                // "abc" alone.
                if (salt)
                    text += constSalt;
                switch (hashType)
                {
                    case HashType.MD5:
                        return GetMD5(text);
                    case HashType.SHA1:
                        return GetSHA1(text);
                    case HashType.SHA256:
                        return GetSHA256(text);
                    case HashType.SHA512:
                        return GetSHA512(text);
                    default:
                        // Reached only for a HashType value outside the four named members; it
                        // returns this text instead of throwing.
                        return "Invalid Hash Type";
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public static bool CheckHash(string original, string hashString, HashType hashType, bool salt = false)
        {
            try
            {
                string originalHash = GetHash(original, hashType, salt);
                // Both sides are lowercased, so an uppercase hex digest still matches. A null
                // hashString throws NullReferenceException from ToLower.
                return originalHash.ToLower() == hashString.ToLower();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        private static string GetMD5(string text)
        {
            try
            {
                UTF8Encoding md5Enc = new UTF8Encoding();
                byte[] md5Bytes = md5Enc.GetBytes(text);
                MD5 hasher = new MD5CryptoServiceProvider();
                string md5String = "";
                byte[] fHashBytes = hasher.ComputeHash(md5Bytes);
                // Each byte becomes two lowercase hex digits, so 0x0A gives "0a" and the 16-byte
                // MD5 digest yields a 32-character string.
                foreach (byte b in fHashBytes)
                {
                    md5String += String.Format("{0:x2}", b);
                }
                return md5String;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private static string GetSHA1(string text)
        {
            try
            {
                UTF8Encoding sha1Enc = new UTF8Encoding();
                byte[] sha1Bytes = sha1Enc.GetBytes(text);
                SHA1Managed hasher = new SHA1Managed();
                string sha1String = "";
                // SHA1 gives 20 bytes, so the result is 40 hex characters; User stores passwords
                // in this form.
                byte[] fHashBytes = hasher.ComputeHash(sha1Bytes);
                foreach (byte b in fHashBytes)
                {
                    sha1String += String.Format("{0:x2}", b);
                }
                return sha1String;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns the raw 20-byte digest instead of hex text, and applies no salt.
        /// </summary>
        public static byte[] GetSHA1Bytes(string str)
        {
            try
            {
                UTF8Encoding sha1Enc = new UTF8Encoding();
                byte[] sha1Bytes = sha1Enc.GetBytes(str);
                SHA1Managed hasher = new SHA1Managed();
                return hasher.ComputeHash(sha1Bytes);
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        private static string GetSHA256(string text)
        {
            try
            {
                UTF8Encoding sha256Enc = new UTF8Encoding();
                byte[] sha256Bytes = sha256Enc.GetBytes(text);
                SHA256Managed hasher = new SHA256Managed();
                string sha256String = "";
                // SHA256 gives 32 digest bytes, written as 64 hex characters.
                byte[] fHashBytes = hasher.ComputeHash(sha256Bytes);
                foreach (byte b in fHashBytes)
                {
                    sha256String += String.Format("{0:x2}", b);
                }
                return sha256String;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private static string GetSHA512(string text)
        {
            try
            {
                UTF8Encoding sha512Enc = new UTF8Encoding();
                byte[] sha512Bytes = sha512Enc.GetBytes(text);
                SHA512Managed hasher = new SHA512Managed();
                string sha512String = "";
                // SHA512 gives 64 digest bytes, written as 128 hex characters.
                byte[] fHashBytes = hasher.ComputeHash(sha512Bytes);
                foreach (byte b in fHashBytes)
                {
                    sha512String += String.Format("{0:x2}", b);
                }
                return sha512String;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
