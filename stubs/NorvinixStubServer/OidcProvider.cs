// STAND-IN: this file plays the project's real sign-in service (an OpenID Connect identity
// provider), which cannot be had here. It approves every sign-in at once for one user ("user"),
// runs the authorization-code flow with PKCE, refreshes tokens, and signs id_tokens with RS256.
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NorvinixStubServer;

internal class OidcProvider
{
    public const string UserName = "user", Subject = "1";
    private readonly string issuer;
    private readonly int lifetime;
    private readonly RSA rsa = new RSACryptoServiceProvider(2048);
    private readonly string keyId = Guid.NewGuid().ToString("N").Substring(0, 16);
    private readonly ConcurrentDictionary<string, DateTime> accessTokens = new();
    private readonly ConcurrentDictionary<string, (string ClientId, string Scope)> refreshTokens = new();
    private readonly ConcurrentDictionary<string, NameValueCollection> codes = new();

    public OidcProvider(string issuer, int tokenLifetimeSeconds)
    {
        this.issuer = issuer;
        lifetime = tokenLifetimeSeconds;
    }

    private static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    private static string Random() { var b = new byte[32]; using var r = RandomNumberGenerator.Create(); r.GetBytes(b); return B64Url(b); }

    public string IssueAccessToken(int? lifetimeSeconds = null)
    {
        string t = Random();
        accessTokens[t] = DateTime.UtcNow.AddSeconds(lifetimeSeconds ?? lifetime);
        return t;
    }

    public bool IsValid(string accessToken) =>
        accessToken != null && accessTokens.TryGetValue(accessToken, out var exp) && exp > DateTime.UtcNow;

    public static string Bearer(HttpListenerRequest r)
    {
        string h = r.Headers["Authorization"];
        return h != null && h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h.Substring(7).Trim() : null;
    }

    private string IdToken(string clientId, string nonce)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var header = new JObject { ["alg"] = "RS256", ["typ"] = "JWT", ["kid"] = keyId };
        var claims = new JObject
        {
            ["iss"] = issuer, ["aud"] = clientId, ["sub"] = Subject, ["name"] = UserName, ["preferred_username"] = UserName,
            ["iat"] = now, ["nbf"] = now, ["exp"] = now + lifetime, ["auth_time"] = now,
        };
        if (nonce != null) claims["nonce"] = nonce;
        string signed = B64Url(Encoding.UTF8.GetBytes(header.ToString(Formatting.None))) + "." + B64Url(Encoding.UTF8.GetBytes(claims.ToString(Formatting.None)));
        return signed + "." + B64Url(rsa.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    private JObject Tokens(string clientId, string scope, string nonce)
    {
        var scopes = (scope ?? "").Split(' ');
        var o = new JObject { ["access_token"] = IssueAccessToken(), ["token_type"] = "Bearer", ["expires_in"] = lifetime, ["scope"] = scope };
        if (scopes.Contains("offline_access"))
        {
            string rt = Random();
            refreshTokens[rt] = (clientId, scope);
            o["refresh_token"] = rt;
        }
        if (scopes.Contains("openid")) o["id_token"] = IdToken(clientId, nonce);
        return o;
    }

    private static JObject Error(string error, string description) => new() { ["error"] = error, ["error_description"] = description };

    /// <summary>Answers a request under /oidc; path is what follows it. Returns (status, json), or null after a redirect.</summary>
    public (int, JToken)? Handle(HttpListenerContext ctx, string path)
    {
        var req = ctx.Request;
        switch (path)
        {
            case "/.well-known/openid-configuration":
                return (200, new JObject
                {
                    ["issuer"] = issuer,
                    ["authorization_endpoint"] = issuer + "/authorize",
                    ["token_endpoint"] = issuer + "/token",
                    ["userinfo_endpoint"] = issuer + "/userinfo",
                    ["jwks_uri"] = issuer + "/jwks",
                    ["response_types_supported"] = new JArray("code"),
                    ["response_modes_supported"] = new JArray("query"),
                    ["grant_types_supported"] = new JArray("authorization_code", "refresh_token"),
                    ["subject_types_supported"] = new JArray("public"),
                    ["id_token_signing_alg_values_supported"] = new JArray("RS256"),
                    ["scopes_supported"] = new JArray("openid", "profile", "offline_access"),
                    ["claims_supported"] = new JArray("sub", "name", "preferred_username"),
                    ["code_challenge_methods_supported"] = new JArray("S256", "plain"),
                    ["token_endpoint_auth_methods_supported"] = new JArray("none", "client_secret_post", "client_secret_basic"),
                });
            case "/jwks":
                var p = rsa.ExportParameters(false);
                return (200, new JObject { ["keys"] = new JArray(new JObject
                {
                    ["kty"] = "RSA", ["use"] = "sig", ["alg"] = "RS256", ["kid"] = keyId, ["n"] = B64Url(p.Modulus), ["e"] = B64Url(p.Exponent),
                }) });
            case "/authorize":
                var q = req.QueryString;
                string redirect = q["redirect_uri"];
                if (!Uri.TryCreate(redirect, UriKind.Absolute, out var ru) || !ru.IsLoopback)
                    return (400, Error("invalid_request", "redirect_uri must be a loopback address"));
                if (q["response_type"] != "code" || string.IsNullOrEmpty(q["client_id"]))
                    return (400, Error("unsupported_response_type", "only response_type=code with a client_id"));
                string code = Random();
                codes[code] = new NameValueCollection(q) { ["issued"] = DateTime.UtcNow.Ticks.ToString() };
                string sep = redirect.Contains("?") ? "&" : "?";
                ctx.Response.Redirect(redirect + sep + "code=" + Uri.EscapeDataString(code) + (q["state"] != null ? "&state=" + Uri.EscapeDataString(q["state"]) : ""));
                return null;
            case "/token":
                if (req.HttpMethod != "POST") return (405, Error("invalid_request", "POST only"));
                string body = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
                var f = HttpUtility.ParseQueryString(body);
                string clientId = f["client_id"];
                string basic = req.Headers["Authorization"];
                // Only the client_id part of the Basic header is read; the secret after the colon,
                // and any client_secret in the form, is never checked, although the discovery
                // document advertises client_secret_post and client_secret_basic. A provider that
                // authenticates confidential clients would reject a wrong secret.
                if (clientId == null && basic != null && basic.StartsWith("Basic "))
                    clientId = HttpUtility.UrlDecode(Encoding.UTF8.GetString(Convert.FromBase64String(basic.Substring(6))).Split(':')[0]);
                if (f["grant_type"] == "authorization_code")
                {
                    if (f["code"] == null || !codes.TryRemove(f["code"], out var c) || new DateTime(long.Parse(c["issued"])).AddMinutes(5) < DateTime.UtcNow)
                        return (400, Error("invalid_grant", "unknown, used or expired code"));
                    if (c["client_id"] != clientId || c["redirect_uri"] != f["redirect_uri"])
                        return (400, Error("invalid_grant", "client_id or redirect_uri differ from the authorize request"));
                    if (c["code_challenge"] != null)
                    {
                        string verifier = f["code_verifier"] ?? "";
                        string expect = c["code_challenge_method"] == "S256" ? B64Url(SHA256.Create().ComputeHash(Encoding.ASCII.GetBytes(verifier))) : verifier;
                        if (expect != c["code_challenge"]) return (400, Error("invalid_grant", "PKCE code_verifier does not match"));
                    }
                    return (200, Tokens(clientId, c["scope"], c["nonce"]));
                }
                // A scope sent with the refresh request is ignored; the new tokens always carry
                // the scope stored with the refresh token, whereas OAuth 2.0 lets a client ask for
                // a narrower scope here.
                if (f["grant_type"] == "refresh_token")
                {
                    // Refresh tokens are used once: each refresh hands out a new one.
                    if (f["refresh_token"] == null || !refreshTokens.TryRemove(f["refresh_token"], out var r) || r.ClientId != clientId)
                        return (400, Error("invalid_grant", "unknown or used refresh token"));
                    return (200, Tokens(clientId, r.Scope, null));
                }
                return (400, Error("unsupported_grant_type", "authorization_code or refresh_token"));
            case "/userinfo":
                if (!IsValid(Bearer(req))) return (401, Error("invalid_token", "missing, unknown or expired access token"));
                return (200, new JObject { ["sub"] = Subject, ["name"] = UserName, ["preferred_username"] = UserName });
        }
        return (404, Error("not_found", path));
    }
}
