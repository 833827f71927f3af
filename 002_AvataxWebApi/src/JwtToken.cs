/*
 * Signs and verifies HMAC JWTs with the jwtSecret app setting. Create encodes a payload
 * dictionary, Validate decodes a token back to its JSON payload string after checking signature
 * and expiry, and the request overload takes the token from the Authorization header. Both choose
 * the algorithm from jwtHashAlgorithm, so tokens issued by Create validate only while that setting
 * is unchanged.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Http;
using System.Web;
using Avatax.Biz;
using JWT;
using JWT.Algorithms;
using JWT.Builder;
using JWT.Serializers;
using JWT.Exceptions;

namespace Avatax.WebApi
{
  public class JwtToken
  {
    /// <summary>
    /// Read once when the class is first used, so a changed secret takes effect only after a
    /// restart.
    /// </summary>
    static string _secret = ConfigurationManager.AppSettings["jwtSecret"];

    public static string Create(Dictionary<string, object> payload)
    {
      IJwtAlgorithm algo;
      switch (ConfigurationManager.AppSettings["jwtHashAlgorithm"])
      {
        case "HS256":
          algo = new HMACSHA256Algorithm();
          break;
        case "HS384":
          algo = new HMACSHA384Algorithm();
          break;
        case "HS512":
          algo = new HMACSHA512Algorithm();
          break;
        // Any other value, including a missing setting, falls back to HS256; e.g. "RS256" still
        // signs with HS256.
        default:
          algo = new HMACSHA256Algorithm();
          break;
      }
      IJsonSerializer serializer = new JsonNetSerializer();
      var base64 = new JwtBase64UrlEncoder();
      var encoder = new JwtEncoder(algo, serializer, base64);

      return encoder.Encode(payload, _secret);
    }

    public static bool Validate(HttpRequestMessage request, out string payload, out string error)
    {
      error = "";
      if (request.Headers.Authorization == null)
      {
        error = "No authorization header";
        payload = "";
        return false;
      }
      else
      {
        // Only the parameter is passed on and the scheme is not checked, so "Bearer abc" validates
        // "abc".
        return Validate(request.Headers.Authorization.Parameter, out payload, out error);
      }
    }

    // Verify token and return user data
    public static bool Validate(string token, out string payload, out string error)
    {
      error = "";
      try
      {
        IJwtAlgorithm algo;
        switch (ConfigurationManager.AppSettings["jwtHashAlgorithm"])
        {
          case "HS256":
            algo = new HMACSHA256Algorithm();
            break;
          case "HS384":
            algo = new HMACSHA384Algorithm();
            break;
          case "HS512":
            algo = new HMACSHA512Algorithm();
            break;
          default:
            algo = new HMACSHA256Algorithm();
            break;
        }
        IJsonSerializer serializer = new JsonNetSerializer();
        var base64 = new JwtBase64UrlEncoder();

        var utcDateTimeProvider = new JWT.UtcDateTimeProvider();
        var validator = new JwtValidator(serializer, utcDateTimeProvider);
        var decoder = new JwtDecoder(serializer, validator, base64, algo);

        // verify true checks the signature and, through the validator with the UTC clock, the exp
        // claim; the result is the payload as JSON text.
        payload = decoder.Decode(token, _secret, verify: true);
        return true;
      }
      catch (TokenExpiredException)
      {
        error = "Session token expired";
        payload = "";
        return false;
      }
      catch (SignatureVerificationException)
      {
        error = "Session token invalid signature";
        payload = "";
        return false;
      }
      catch (Exception exp)
      {
        // Any failure other than expiry or a bad signature, such as malformed text, reports the
        // library's message after this prefix.
        error = "Invalid token: " + exp.Message;
        payload = "";
        return false;
      }
    }
  }
}
