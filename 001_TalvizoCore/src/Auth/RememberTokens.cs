using System.Security.Cryptography;
using System.Text;

namespace Talvizo.Core.Auth;

/// <summary>Remember-me tokens: 30 days, stored as hashes, at most <see cref="MaxPerAccount"/> per account.</summary>
public static class RememberTokens
{
    /// <summary>Most remember-me tokens per account.</summary>
    public const int MaxPerAccount = 5;

    /// <summary>How long a remember-me token stays valid.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromDays(30);

    /// <summary>A fresh unguessable token for the client to keep; the server stores only <see cref="Hash"/> of it.</summary>
    public static string NewToken() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Hex SHA-256 of a token, so the database never holds a usable token.</summary>
    public static string Hash(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    /// <summary>Cheap sanity check of a presented token's shape before database work (base64url of 32 bytes is 43 chars).</summary>
    public static bool LooksValid(string token) =>
        token.Length == 43 && token.All(static c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
}
