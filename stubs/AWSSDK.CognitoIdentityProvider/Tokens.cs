// Part of the stand-in for the Cognito user pool (AWSSDK.CognitoIdentityProvider): JWT-shaped tokens,
// base64url(header).base64url(payload). with no signature, whose payload names the user
// (sub, cognito:username, email, token_use, exp, iat); stubs/Server reads the user from them.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Amazon.CognitoIdentityProvider.Model;

namespace Amazon.CognitoIdentityProvider;

internal static class Tokens
{
    public const int LifetimeSeconds = 3600;
    static readonly TimeSpan RefreshLifetime = TimeSpan.FromDays(30);

    public static AuthenticationResultType Issue(StoredUser user, bool withRefreshToken)
    {
        var now = DateTimeOffset.UtcNow;
        var result = new AuthenticationResultType
        {
            IdToken = Jwt(user, "id", now),
            AccessToken = Jwt(user, "access", now),
            ExpiresIn = LifetimeSeconds,
            TokenType = "Bearer",
        };
        if (withRefreshToken)
        {
            foreach (var expired in user.RefreshTokens.Where(t => t.Value <= now.UtcDateTime).Select(t => t.Key).ToList())
                user.RefreshTokens.Remove(expired);
            result.RefreshToken = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
            user.RefreshTokens[result.RefreshToken] = now.UtcDateTime + RefreshLifetime;
        }
        return result;
    }

    /// <summary>
    /// The payload of a token of this shape, or null if it has none.
    /// </summary>
    public static JsonElement? Payload(string token)
    {
        var parts = token?.Split('.');
        if (parts == null || parts.Length != 3)
            return null;
        try
        {
            return JsonDocument.Parse(Base64Url.DecodeFromChars(parts[1])).RootElement;
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return null;
        }
    }

    static string Jwt(StoredUser user, string use, DateTimeOffset now)
    {
        user.Attributes.TryGetValue("email", out var email);
        // Cognito's real tokens carry an RS256 header with a key ID and a signature; these declare
        // alg none, so nothing can verify them.
        var header = JsonSerializer.Serialize(new Dictionary<string, object> { ["alg"] = "none", ["typ"] = "JWT" });
        var payload = JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["sub"] = user.Sub,
            ["cognito:username"] = user.Username,
            ["email"] = email,
            ["token_use"] = use,
            ["exp"] = now.ToUnixTimeSeconds() + LifetimeSeconds,
            ["iat"] = now.ToUnixTimeSeconds(),
        });
        return Base64Url.EncodeToString(Encoding.UTF8.GetBytes(header)) + "." + Base64Url.EncodeToString(Encoding.UTF8.GetBytes(payload)) + ".";
    }
}
