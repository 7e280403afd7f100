// A plain stand-in for the game server: the real one is not part of this repository. Accounts and
// their tokens live in memory, checked with the Core's own rules.
using System.Security.Cryptography;
using System.Text;
using Talvizo.Core.Auth;
using Talvizo.Core.Items;
using Talvizo.Core.Protocol;
using Talvizo.Core.World;

namespace Talvizo.StandIn.Server;

public sealed partial class Account
{
    public string Name;
    public byte[] Salt;
    public byte[] PasswordHash;
    public StaffRole Role = StaffRole.Player;
    /// <summary>What the player carries and wears, given at the first login.</summary>
    public Inventory Inventory;
    public uint InventoryRevision;
    public List<string> Worn;
}

public sealed partial class Accounts
{
    private readonly Dictionary<string, Account> _byName = new();
    private readonly Dictionary<string, Account> _remember = new();
    private readonly Dictionary<string, Account> _resume = new();

    public AuthStatus Register(string name, string password)
    {
        if (!AccountNames.IsValid(name)) return AuthStatus.InvalidUsername;
        if (NameFilter.IsOffensive(name)) return AuthStatus.NameNotAllowed;
        if (!PasswordRules.IsAcceptable(password, name)) return AuthStatus.InvalidPassword;
        var key = AccountNames.Normalize(name);
        if (_byName.ContainsKey(key)) return AuthStatus.NameTaken;
        var salt = RandomNumberGenerator.GetBytes(16);
        _byName[key] = new Account { Name = name, Salt = salt, PasswordHash = Hash(password, salt) };
        return AuthStatus.Ok;
    }

    public Account Check(string name, string password) =>
        _byName.TryGetValue(AccountNames.Normalize(name), out var a)
        && CryptographicOperations.FixedTimeEquals(a.PasswordHash, Hash(password, a.Salt)) ? a : null;

    public Account Find(string name) => _byName.GetValueOrDefault(AccountNames.Normalize(name));

    /// <summary>A remember-me token for the account; only its hash is kept.</summary>
    public string Remember(Account account)
    {
        var token = RememberTokens.NewToken();
        _remember[RememberTokens.Hash(token)] = account;
        return token;
    }

    /// <summary>The account a remember-me token stands for; the token is used up.</summary>
    public Account TakeRemembered(string token) =>
        RememberTokens.LooksValid(token) && _remember.Remove(RememberTokens.Hash(token), out var a) ? a : null;

    /// <summary>A single-use token to resume the session after a dropped connection.</summary>
    public string NewResumeToken(Account account)
    {
        var token = RememberTokens.NewToken();
        _resume[RememberTokens.Hash(token)] = account;
        return token;
    }

    public Account TakeResume(string token) => _resume.Remove(RememberTokens.Hash(token), out var a) ? a : null;

    private static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, 10_000, HashAlgorithmName.SHA256, 32);
}
