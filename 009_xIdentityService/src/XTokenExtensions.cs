/*
 * Moves the access token, refresh token and expiry (Unix seconds) between request headers, stored
 * authentication tokens, token-endpoint responses and the XLoginResponse model. When reading, the
 * HttpContext overload prefers the stored tokens and falls back to the request headers. When
 * writing, the header-dictionary overloads replace the token headers, and the request, message and
 * response overloads delegate to them. A revision checksum over both tokens, a secret and the
 * expiry is written only when a secret is supplied, and can later be recomputed and compared.
 * IsRefreshable reports a refresh once the token is within 600 seconds of expiry.
 */
using IdentityModel.Client;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using xCommons.Extensions;
using xExceptions.Constants;
using xExceptions.Models;
using xIdentityModels.Models;
using xIdentityService.Interfaces;

public static class XTokenExtensions
{
    /// <summary>
    /// Missing headers read as empty strings, and the expiry header is parsed through
    /// ConvertTo&lt;long&gt;.
    /// </summary>
    public static XLoginResponse RetrieveTokens(this HttpRequest source)
    {
        string accessToken = source.Headers["Authorization"].ToString();
        string refreshToken = source.Headers["refresh_token"].ToString();
        string expiresAtStr = source.Headers["expires_at"].ToString();
        long expiresAt = expiresAtStr.ConvertTo<long>();

        // The check compares ToNormalString forms, then Remove drops the first seven characters,
        // so "Bearer abc" becomes "abc".
        if (accessToken.ToNormalString().Contains("Bearer ".ToNormalString()))
        {
            accessToken = accessToken.Remove(0, "Bearer ".Length);
        }

        return new XLoginResponse
        {
            AccessToken = accessToken,
            RefreshToken = refreshToken,
            ExpiresAt = expiresAt
        };
    }

    /// <summary>
    /// Each stored token that is null falls back to the matching header value. An expiry of 0
    /// counts as missing and also falls back.
    /// </summary>
    public static async Task<XLoginResponse> RetrieveTokens(this HttpContext source)
    {
        string accessToken = await source.GetTokenAsync("access_token");

        if (accessToken.ToNormalString().Contains("Bearer ".ToNormalString()))
        {
            accessToken = accessToken.Remove(0, "Bearer ".Length);
        }
        
        string refreshToken = await source.GetTokenAsync("refresh_token");
        string expiresAtStr = await source.GetTokenAsync("expires_at");
        long expiresAt = xIdentityModels.Extensions.XTokenExtensions.ToExpiresAt(expiresAtStr);

        // The headers are always parsed, even when all three stored values are present.
        XLoginResponse headerRequestTokens = source.Request.RetrieveTokens();

        XLoginResponse result = new XLoginResponse
        {
            AccessToken = accessToken ?? headerRequestTokens.AccessToken,
            RefreshToken = refreshToken ?? headerRequestTokens.RefreshToken,
            ExpiresAt = (expiresAt != 0) ? expiresAt : headerRequestTokens.ExpiresAt
        };

        return result;
    }

    public static async Task<XLoginResponse> RetrieveTokens(this ActionExecutingContext source)
    {
        XLoginResponse result = await source.HttpContext.RetrieveTokens();
        return result;
    }

    /// <summary>
    /// The result is built as an XLoginResponse and handed back through the XTokenResponse return
    /// type.
    /// </summary>
    public static XTokenResponse RetrieveTokens(this XUserClaimsInfoDto source)
    {
        XLoginResponse result = new XLoginResponse()
        {
            AccessToken = source.AccessToken,
            RefreshToken = source.RefreshToken,
            ExpiresAt = source.ExpiresAt
        };
        return result;
    }

    /// <summary>
    /// Parses the same three headers as the HttpRequest overload, but works on a bare header
    /// dictionary.
    /// </summary>
    public static XLoginResponse RetrieveTokens(this IHeaderDictionary source)
    {
        string accessToken = source["Authorization"].ToString() ?? "";
        if (accessToken.ToNormalString().Contains("Bearer ".ToNormalString()))
        {
            accessToken = accessToken.Remove(0, "Bearer ".Length);
        }
        string refreshToken = source["refresh_token"].ToString() ?? "";
        string expiresAtStr = source["expires_at"].ToString() ?? "";
        long expiresAt = expiresAtStr.ConvertTo<long>();

        XLoginResponse result = new XLoginResponse
        {
            AccessToken = accessToken,
            RefreshToken = refreshToken,
            ExpiresAt = expiresAt
        };

        return result;
    }
    /// <summary>
    /// The service comes from the request's service provider, and GetService returns null when
    /// nothing is registered for IXIdentityProvider.
    /// </summary>
    public static IXIdentityProvider GetXApiIdentityProvider(this FilterContext source)
    {
        var serviceProvider = source.HttpContext.RequestServices;
        return (IXIdentityProvider)serviceProvider.GetService(typeof(IXIdentityProvider));
    }
    public static XLoginResponse CreateXLoginResponse(this TokenResponse source)
    {
        // A null or failed response throws not-authorized before any token field is read.
        if (source.IsNull() || source.IsError)
        {
            XException.NotAuthorized.Throw(null);
        }

        // ExpiresIn is relative seconds and is turned into absolute Unix seconds: at 1,000,000
        // with ExpiresIn 3600, ExpiresAt becomes 1,003,600.
        long unixOffset = new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds();

        XLoginResponse result = new XLoginResponse()
        {
            AccessToken = source.AccessToken,
            RefreshToken = source.RefreshToken,
            ExpiresAt = unixOffset + source.ExpiresIn
        };

        return result;
    }

    public static void SetXAuthenticationTokens(this IHeaderDictionary source, XLoginResponse model, string secret = null)
    {
        // Each header is removed before Add because Add on a header dictionary fails for an
        // existing key. The checksum header is removed even without a secret, so a stale checksum
        // never survives new tokens.
        source.Remove("Authorization");
        source.Remove("refresh_token");
        source.Remove("expires_at");
        source.Remove("revision_checksum");

        source.Add("Authorization", $"Bearer {model.AccessToken}");
        // A null refresh token is written as an empty header value.
        source.Add("refresh_token", model.RefreshToken ?? "");
        source.Add("expires_at", $"{model.ExpiresAt}");

        if (secret.IsNullOrEmpty() == false)
        {
            string checksum = model.GetRevisionChecksum(secret);
            source.Add("revision_checksum", checksum);
        }
    }

    /// <summary>
    /// Writes the same three headers for outgoing HttpClient requests, but never adds a checksum.
    /// </summary>
    public static void SetXAuthenticationTokens(this HttpRequestHeaders source, XLoginResponse model)
    {
        source.Remove("Authorization");
        source.Remove("refresh_token");
        source.Remove("expires_at");
        source.Remove("revision_checksum");

        source.Add("Authorization", $"Bearer {model.AccessToken}");
        source.Add("refresh_token", model.RefreshToken ?? "");
        source.Add("expires_at", $"{model.ExpiresAt}");
    }

    public static void SetXAuthenticationTokens(this HttpRequest source, XLoginResponse model)
    {
        source.Headers.SetXAuthenticationTokens(model);
    }

    public static void SetXAuthenticationTokens(this HttpRequestMessage source, XLoginResponse model)
    {
        source.Headers.SetXAuthenticationTokens(model);
    }

    public static void SetXAuthenticationTokens(this HttpResponse source, XLoginResponse model, string secret)
    {
        source.Headers.SetXAuthenticationTokens(model, secret: secret);
    }

    public static bool IsRefreshable(this XLoginResponse source)
    {
        // A null model, or a missing access or refresh token, is never refreshable.
        bool hasTokens = source.IsNull() == false && 
                            (source.AccessToken.IsNullOrEmpty() == false) && (source.RefreshToken.IsNullOrEmpty() == false);
        if (!hasTokens)
        {
            return false;
        }
        long unixOffset = new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds();
        // With ExpiresAt 1,003,600 this turns true once the current time passes 1,003,000, which
        // includes already expired tokens.
        bool result = unixOffset > (source.ExpiresAt - 600);
        return result;
    }

    public static string GetRevisionChecksum(this XLoginResponse source, string secret)
    {
        // The field order and the secret placement must match wherever a checksum is produced and
        // checked. Any change to a token or the expiry changes the MD5 digest.
        return (source.AccessToken + secret + source.RefreshToken + secret + source.ExpiresAt.ToString()).ToMd5String();
    }

    public static string GetRevisionChecksum(this XTokenResponse source, string secret)
    {
        return (source.AccessToken + secret + source.RefreshToken + secret + source.ExpiresAt.ToString()).ToMd5String();
    }

    public static bool ValidateRevisionChecksum(this XLoginResponse source, string checksum, string secret)
    {
        string sourceChecksum = source.GetRevisionChecksum(secret);
        // Plain ordinal string equality against the freshly recomputed digest.
        return checksum == sourceChecksum;
    }
    public static bool ValidateRevisionChecksum(this XTokenResponse source, string checksum, string secret)
    {
        string sourceChecksum = source.GetRevisionChecksum(secret);
        return checksum == sourceChecksum;
    }

    public static Exception GetException(this TokenResponse source)
    {
        // A null or successful response has no error to read, so a generic Unknown exception is
        // returned. Otherwise ErrorDescription is parsed as a JSON XError.
        if (source.IsNull() || source.IsError == false)
        {
            return XException.Unknown.ToException();
        }
        XError error = CommonExtensions.FromJSON<XError>(source.ErrorDescription);
        return error.ToException();
    }

    /// <summary>
    /// Only the refresh token and the expiry are included; the access token is left out.
    /// </summary>
    public static IDictionary<string, string> ToHeaderDictionary(this XTokenResponse source)
    {
        Dictionary<string, string> result = new Dictionary<string, string>
        {
            { "refresh_token", source.RefreshToken },
            { "expires_at", source.ExpiresAt.ToString() },
        };

        return result;
    }
}
