namespace Talvizo.Core.Auth;

/// <summary>A player's current sanctions — mute, hush, jail and ban: expiry times or nothing.</summary>
public sealed record Sanctions(
    DateTimeOffset? MutedUntil = null,
    DateTimeOffset? JailedUntil = null,
    DateTimeOffset? BannedUntil = null,
    string? BanReason = null,
    DateTimeOffset? HushedUntil = null)
{
    /// <summary>No sanctions at all.</summary>
    public static readonly Sanctions None = new((DateTimeOffset?)null);

    /// <summary>A sanction date far enough out to mean "never expires".</summary>
    public static readonly DateTimeOffset Forever = new(9999, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>True while the account is muted as of <paramref name="now"/>.</summary>
    public bool IsMuted(DateTimeOffset now) => MutedUntil is { } mutedUntil && mutedUntil > now;

    /// <summary>True while the account is hushed as of <paramref name="now"/>.</summary>
    public bool IsHushed(DateTimeOffset now) => HushedUntil is { } hushedUntil && hushedUntil > now;

    /// <summary>True while the account is either muted or hushed.</summary>
    public bool IsQuiet(DateTimeOffset now) => IsMuted(now) || IsHushed(now);

    /// <summary>True while the account is jailed as of <paramref name="now"/>.</summary>
    public bool IsJailed(DateTimeOffset now) => JailedUntil is { } jailedUntil && jailedUntil > now;

    /// <summary>True while the account is banned from logging in as of <paramref name="now"/>.</summary>
    public bool IsBanned(DateTimeOffset now) => BannedUntil is { } bannedUntil && bannedUntil > now;
}
