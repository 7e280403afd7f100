namespace Talvizo.Core.Auth;

/// <summary>Limits on the helper, moderator and admin powers.</summary>
public static class StaffRules
{
    /// <summary>Default mute length when none is given.</summary>
    public const int DefaultMuteMinutes = 10;

    /// <summary>Longest mute, in minutes (an hour). Helpers get a tighter cap: <see cref="HelperMaxMuteMinutes"/>.</summary>
    public const int MaxMuteMinutes = 60;

    /// <summary>The longest mute a helper may give.</summary>
    public const int HelperMaxMuteMinutes = 10;

    /// <summary>Longest freeze, in seconds.</summary>
    public const int MaxFreezeSeconds = 60;

    /// <summary>Default freeze when none is given.</summary>
    public const int DefaultFreezeSeconds = 10;

    /// <summary>Longest jail sentence (a day).</summary>
    public const int MaxJailMinutes = 1440;

    /// <summary>Longest ban (a year).</summary>
    public const int MaxBanHours = 8760;

    /// <summary>Longest reason a moderator/admin action may carry.</summary>
    public const int MaxReasonChars = 200;

    /// <summary>How many entries the sanction history keeps per account.</summary>
    public const int MaxHistory = 2000;

    /// <summary>Default `/chatlog` page size.</summary>
    public const int DefaultChatLog = 200;

    /// <summary>The most a `/chatlog` page returns.</summary>
    public const int MaxChatLog = 3000;

    /// <summary>Default number of most-recent sanction entries `/case` shows.</summary>
    public const int DefaultHistory = 300;

    /// <summary>Default number of newest bug reports `/bugs` shows (staff).</summary>
    public const int DefaultBugs = 10;

    /// <summary>Most bug reports one `/bugs` page shows.</summary>
    public const int MaxBugs = 30;

    /// <summary>Longest `/restart` countdown, in minutes.</summary>
    public const int MaxRestartMinutes = 30;

    /// <summary>The lowest staff role that may use <paramref name="command"/>.</summary>
    public static StaffRole Needs(StaffCommand command) => command switch
    {
        StaffCommand.Bypass or StaffCommand.Ban or StaffCommand.Unban or StaffCommand.Role or StaffCommand.Notice
            or StaffCommand.Event or StaffCommand.Give or StaffCommand.Grant or StaffCommand.Disguise or
            StaffCommand.Undisguise or StaffCommand.Lock or StaffCommand.Unlock or StaffCommand.Take or
            StaffCommand.Alts or StaffCommand.BanPc or StaffCommand.Rename or StaffCommand.UnlockWorld or
            StaffCommand.Restart or StaffCommand.Persona or StaffCommand.Personas or StaffCommand.Stats or
            StaffCommand.Suspects or StaffCommand.Watch or StaffCommand.Unwatch or StaffCommand.Case or
            StaffCommand.Helped or StaffCommand.WorldMode or StaffCommand.Creative or StaffCommand.Reveal or
            StaffCommand.Unreveal => StaffRole.Admin,
        StaffCommand.Mute or StaffCommand.Unmute or StaffCommand.Kick or StaffCommand.Freeze or StaffCommand.Warn
            or StaffCommand.Who or StaffCommand.WorldInfo or StaffCommand.ClearSign or StaffCommand.Reports
            or StaffCommand.CloseReport or StaffCommand.GoReport or StaffCommand.ChatLog => StaffRole.Helper,
        _ => StaffRole.Moderator,
    };

    /// <summary>The role others are shown: a helper is shown as a player.</summary>
    public static StaffRole Shown(StaffRole role) => role == StaffRole.Helper ? StaffRole.Player : role;

    /// <summary>A hidden user is shown as a player too.</summary>
    public static StaffRole Shown(StaffRole role, bool hidden) => hidden ? StaffRole.Player : Shown(role);

    /// <summary>False for commands that don't act on a player at all.</summary>
    public static bool HasTarget(StaffCommand command) => command switch
    {
        StaffCommand.Ghost or StaffCommand.Bypass or StaffCommand.Who or StaffCommand.Notice or StaffCommand.Event
            or StaffCommand.Fly or StaffCommand.PullAll or StaffCommand.KillAll or StaffCommand.Disguise or
            StaffCommand.Undisguise or StaffCommand.Lock or StaffCommand.Unlock or StaffCommand.WorldInfo or
            StaffCommand.UnlockWorld or StaffCommand.ClearSign or StaffCommand.Reports or StaffCommand.CloseReport
            or StaffCommand.Restart or StaffCommand.GoReport or StaffCommand.Persona or StaffCommand.Personas
            or StaffCommand.Stats or StaffCommand.Suspects or StaffCommand.Bugs or StaffCommand.Helped
            or StaffCommand.WorldMode or StaffCommand.Creative or StaffCommand.Reveal or StaffCommand.Unreveal
            or StaffCommand.HideStatus => false,
        _ => true,
    };

    /// <summary>True for the commands that get special handling when aimed at a world's owner.</summary>
    public static bool IsOwnerCommand(StaffCommand command) =>
        command is StaffCommand.Kick or StaffCommand.Pull or StaffCommand.Give or StaffCommand.Take;

    /// <summary>True if a staffer of rank <paramref name="actor"/> may act on an account of rank <paramref name="target"/> (strictly outranks).</summary>
    public static bool Outranks(StaffRole actor, StaffRole target) => actor > target;

    /// <summary>The lowercase command word, as typed (after /) in chat.</summary>
    public static string Word(StaffCommand command) => command == StaffCommand.WarpTo ? "warpto" : command.ToString().ToLowerInvariant();

    /// <summary>Parses a command word (without the /) back to its command, or null if it isn't one.</summary>
    public static StaffCommand? Parse(string word) =>
        Enum.GetValues<StaffCommand>().Select(static (StaffCommand c) => (StaffCommand?)c)
            .FirstOrDefault(c => Word(c!.Value) == word.ToLowerInvariant());

    /// <summary>How long after a helper's last chat a sender may still message them: two hours.</summary>
    public static readonly TimeSpan HelperChatWindow = TimeSpan.FromHours(2);

    /// <summary>How long a player's `/report` stays refreshable: one day.</summary>
    public static readonly TimeSpan HelperReportWindow = TimeSpan.FromDays(1);
}
