/*
 * Turns controller tokens into objects. Every parse path splits a token into three dot-separated
 * parts and base64url-decodes one of them, then maps the JSON with the shared web options. Claims
 * and entitlement tokens are read through ReadPayload without any signature check, and
 * ParseAuthorizationData applies both to a controller answer. ParseJwt verifies an RS256 signature
 * before reading, and CreateDeviceClaimsToken goes the other way and builds an unsigned token.
 * Failures surface as FormatException, CryptographicException or InvalidClaimsTokenException,
 * depending on the entry point.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Exceptions;

namespace Shared.Client.Tokens;

/// <summary>
/// Reads the controller's tokens. Claims and entitlement tokens are JWTs (header.payload.signature,
/// base64url); the client reads their payload and leaves the signature to the gateways.
/// </summary>
public static class TokenParser
{
    /// <summary>
    /// Web defaults: camelCase names, case-insensitive property matching and numbers accepted as
    /// JSON strings; also used for writing device claims.
    /// </summary>
    private static readonly JsonSerializerOptions Options = JsonSerializerOptions.Web;

    /// <exception cref="InvalidClaimsTokenException">If the token is missing or cannot be read.</exception>
    public static ClaimsToken ParseClaimsToken(string raw)
    {
        try
        {
            var info = ReadPayload(raw).Deserialize<ClaimsTokenInfo>(Options);
            // A missing or empty jti is refused even when the rest of the payload reads.
            if (info == null || string.IsNullOrEmpty(info.TokenId))
            {
                throw new InvalidClaimsTokenException("Claims token carries no token id.");
            }

            return new ClaimsToken(raw, info);
        }
        catch (Exception e) when (e is FormatException or JsonException or ArgumentException)
        {
            // Split and base64url errors (FormatException), JSON errors and argument errors all
            // become one exception type, keeping the inner one.
            throw new InvalidClaimsTokenException($"Claims token cannot be read. {e.Message}", e);
        }
    }

    /// <exception cref="FormatException">If an entitlement token cannot be read.</exception>
    /// <exception cref="InvalidClaimsTokenException">If a renewed claims token cannot be read.</exception>
    public static AuthorizationData ParseAuthorizationData(AuthorizationResponseContract contract)
    {
        // Entitlement tokens are parsed in order and a null list gives none; a null or empty
        // claims token leaves ClaimsToken null; one unreadable entitlement token fails the whole
        // call. The other fields are copied unchanged.
        return new AuthorizationData
        {
            Tokens = (contract.EntitlementTokens ?? new List<string>()).Select(ParseEntitlementToken).ToList(),
            ClaimsToken = string.IsNullOrEmpty(contract.ClaimsToken) ? null : ParseClaimsToken(contract.ClaimsToken),
            RingfenceRules = contract.RingfenceRules,
            ProxyAutoConfigUrl = contract.ProxyAutoConfigUrl,
            ProxyAutoConfigPersist = contract.ProxyAutoConfigPersist,
            TrustedNetworkCheckDnsSuffix = contract.TrustedNetworkCheckDnsSuffix,
            ClientSettings = contract.ClientSettings,
            ProfileSettings = contract.ProfileSettings,
            HelpUrl = contract.HelpUrl,
            MessageOfTheDay = contract.MessageOfTheDay,
            ClientUpdateUrl = contract.ClientUpdateUrl,
            ForceClientUpdate = contract.ForceClientUpdate
        };
    }

    /// <summary>
    /// Verifies an RS256 JWT against a PEM public key and returns its payload.
    /// </summary>
    /// <exception cref="CryptographicException">If the signature does not verify.</exception>
    /// <exception cref="FormatException">If the token is malformed.</exception>
    public static T ParseJwt<T>(string jwt, string publicKeyPem)
    {
        var parts = SplitJwt(jwt);
        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKeyPem);

        // The signature covers the exact ASCII text "header.payload" as received, so parts[0] and
        // parts[1] are used as they arrived, not re-encoded.
        var signedPart = Encoding.ASCII.GetBytes($"{parts[0]}.{parts[1]}");
        var signature = DecodeBase64Url(parts[2]);
        // RS256 is SHA-256 with PKCS#1 v1.5 padding; the payload is only read after this passes.
        if (!rsa.VerifyData(signedPart, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        {
            throw new CryptographicException("JWT signature is not valid.");
        }

        try
        {
            // A payload of JSON null deserializes to null and is reported as an empty payload.
            return JsonSerializer.Deserialize<T>(DecodeBase64Url(parts[1]), Options)
                   ?? throw new FormatException("JWT has an empty payload.");
        }
        catch (JsonException e)
        {
            throw new FormatException($"JWT payload is not valid JSON. {e.Message}", e);
        }
    }

    /// <summary>
    /// The device claims as an unsecured JWT ("alg": "none"): the gateway treats them as untrusted.
    /// </summary>
    public static string CreateDeviceClaimsToken(DeviceClaimsToken deviceClaimsToken)
    {
        var header = Base64Url.EncodeToString("{\"alg\":\"none\",\"typ\":\"JWT\"}"u8);
        var payload = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(deviceClaimsToken.Claims, Options));
        // The empty signature part after the trailing dot keeps three parts, so SplitJwt accepts
        // such a token.
        return $"{header}.{payload}.";
    }

    private static EntitlementToken ParseEntitlementToken(string raw)
    {
        try
        {
            var payload = ReadPayload(raw);
            var tokenInfo = payload.Deserialize<TokenInfo>(Options);
            // TokenInfo is read from the root, so jti and exp sit beside "site"; GetProperty
            // throws KeyNotFoundException when "site" is missing, turned into FormatException
            // below.
            var siteInfo = payload.GetProperty("site").Deserialize<SiteInfo>(Options);
            if (tokenInfo == null || siteInfo == null)
            {
                throw new FormatException("Entitlement token has no token or site information.");
            }

            // Entitlements are optional: absent or JSON null gives an empty list.
            var entitlements = payload.TryGetProperty("entitlements", out var element)
                ? element.Deserialize<List<Entitlement>>(Options) ?? new List<Entitlement>()
                : new List<Entitlement>();

            // The SiteEntitlements name is taken from the site, not read separately from the
            // token.
            return new EntitlementToken(raw, siteInfo, tokenInfo,
                new SiteEntitlements { SiteName = siteInfo.Name, Entitlements = entitlements });
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // A FormatException from ReadPayload is not caught by this filter and passes through
            // as it is.
            throw new FormatException($"Entitlement token cannot be read. {e.Message}", e);
        }
    }

    private static JsonElement ReadPayload(string raw)
    {
        var parts = SplitJwt(raw);
        // Only the payload part is decoded; the header and signature parts only have to exist.
        using var document = JsonDocument.Parse(DecodeBase64Url(parts[1]));
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new FormatException("Token payload is not a JSON object.");
        }

        // Clone copies the root out of the document, which the using disposes on return; the
        // element would be unusable otherwise.
        return document.RootElement.Clone();
    }

    private static string[] SplitJwt(string jwt)
    {
        // A null token counts as zero parts. For example "a.b" and "a.b.c.d" are refused, while
        // "a.b." passes with an empty signature.
        var parts = jwt?.Split('.') ?? Array.Empty<string>();
        if (parts.Length != 3)
        {
            throw new FormatException("Token is not a JWT.");
        }

        return parts;
    }

    /// <summary>
    /// Decodes the URL-safe base64 alphabet; invalid input throws FormatException.
    /// </summary>
    private static byte[] DecodeBase64Url(string value) => Base64Url.DecodeFromChars(value);
}
