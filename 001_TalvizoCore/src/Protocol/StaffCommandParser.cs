/*
 * Turns a trimmed chat line that starts with a slash into a StaffCommandRequest (command, target
 * name, one number, one text) or a usage message built from Usage. Parse splits on spaces and
 * looks up the first word through StaffRules.Parse; a line with no slash or with an unknown word
 * yields neither a request nor an error. Commands without a target are settled by a chain of
 * checks. Every other command needs a valid account name as its second word, then a switch fills
 * the number and text for that command. One shared numeric field carries minutes, hours, counts,
 * report ids, mode codes or a role, depending on the command.
 */
using Talvizo.Core.Auth;

namespace Talvizo.Core.Protocol;

/// <summary>
/// Staff commands typed into chat, written <c>/mute name</c>. They ride the chat packet rather
/// than inventing a new one: a line starting with a slash is only ever a command, so ordinary
/// chat is never caught by it.
/// </summary>
public static class StaffCommandParser
{
    /// <summary>
    /// The explicit arms come first; the two guarded arms catch every other command, adding "
    /// &lt;name&gt;" only when StaffRules.HasTarget says it takes one.
    /// </summary>
    public static string Usage(StaffCommand command) => command switch
    {
        StaffCommand.Mute => "/mute <name> [minutes, up to 60]",
        StaffCommand.Freeze => "/freeze <name> [seconds, up to 60]",
        StaffCommand.Jail => "/jail <name> <minutes>",
        StaffCommand.Warn => "/warn <name> <message>",
        StaffCommand.Ban => "/ban <name> <hours|perm> [reason]",
        StaffCommand.Role => "/role <name> <player|helper|moderator>",
        StaffCommand.Notice => "/notice <message>",
        StaffCommand.Event => "/event <" + string.Join("|", WorldEvents.All.Select(e => e.Name)) + ">",
        StaffCommand.Give => "/give <name> <item id> [how many]",
        StaffCommand.Grant => "/grant <name> <achievement id>",
        StaffCommand.Disguise => "/disguise <persona> (play as it; /disguise alone with just one)",
        StaffCommand.Persona => "/persona <new persona name>",
        StaffCommand.Take => "/take <name> <item id, item name or gems> [how many]",
        StaffCommand.History => "/history <name> [how many, up to 30]",
        StaffCommand.BanPc => "/banpc <name> <hours|perm> [reason]",
        StaffCommand.Rename => "/rename <name> <new name>",
        StaffCommand.CloseReport => "/closereport <report number>",
        StaffCommand.GoReport => "/goreport <report number>",
        StaffCommand.Restart => "/restart <minutes, up to 30> (0 cancels)",
        StaffCommand.Bugs => "/bugs [how many, up to 30]",
        StaffCommand.Helped => "/helped <bug report number>",
        StaffCommand.WorldMode => "/worldmode <normal|protect|nolocks>",
        var c when !StaffRules.HasTarget(c) => "/" + StaffRules.Word(c),
        var c => "/" + StaffRules.Word(c) + " <name>",
    };

    /// <summary>
    /// A typed command, or why it is not one — with no explanation when the line simply is
    /// not a command at all.
    /// </summary>
    public static (StaffCommandRequest? Request, string? Error) Parse(string line)
    {
        line = line.Trim();
        if (!line.StartsWith('/'))
        {
            // Both values null means "not a command", which is distinct from a command with an
            // error.
            return (null, null);
        }
        // RemoveEmptyEntries collapses runs of spaces, so "/mute   bob" gives ["mute", "bob"], and
        // a bare "/" gives no parts.
        var parts = line[1..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0 || StaffRules.Parse(parts[0]) is not { } command)
        {
            // An unrecognised word is treated like a line with no slash: no error is shown.
            return (null, null);
        }

        if (!StaffRules.HasTarget(command))
        {
            if (command == StaffCommand.Notice)
            {
                // Rest(1) rejoins the words with single spaces, so the notice loses any extra
                // spacing the staff member typed.
                return parts.Length < 2
                    ? (null, UsageHint())
                    : (new StaffCommandRequest(command, "", 0, Rest(1)), null);
            }
            if (command == StaffCommand.Event)
            {
                // The event name is stored lowercased and must be known to WorldEvents.Parse.
                return parts.Length == 2 && WorldEvents.Parse(parts[1]) is not null
                    ? (new StaffCommandRequest(command, "", 0, parts[1].ToLowerInvariant()), null)
                    : (null, UsageHint());
            }
            if (command == StaffCommand.Bugs)
            {
                // Without a count it lists what is open.
                if (parts.Length == 1)
                {
                    return (new StaffCommandRequest(command, "", 0, ""), null);
                }
                // A count must be in 1..MaxBugs, so "/bugs 0" is refused.
                return parts.Length == 2 && uint.TryParse(parts[1], out var howMany) && howMany is > 0 and <= StaffRules.MaxBugs
                    ? (new StaffCommandRequest(command, "", howMany, ""), null)
                    : (null, UsageHint());
            }
            if (command is StaffCommand.CloseReport or StaffCommand.GoReport or StaffCommand.Helped)
            {
                return parts.Length == 2 && uint.TryParse(parts[1], out var reportId) && reportId > 0
                    ? (new StaffCommandRequest(command, "", reportId, ""), null)
                    : (null, UsageHint());
            }
            if (command == StaffCommand.Restart)
            {
                // Zero is allowed here, unlike most counts; Usage describes it as cancelling.
                return parts.Length == 2 && uint.TryParse(parts[1], out var mins) && mins <= StaffRules.MaxRestartMinutes
                    ? (new StaffCommandRequest(command, "", mins, ""), null)
                    : (null, UsageHint());
            }
            if (command == StaffCommand.WorldMode)
            {
                // Modes map to 0, 1 and 2, and "protected" is accepted as an alias for "protect".
                if (parts.Length != 2 ||
                    parts[1].ToLowerInvariant() switch { "normal" => 0u, "protect" or "protected" => 1u, "nolocks" => 2u, _ => (uint?)null } is not { } code)
                {
                    return (null, UsageHint());
                }
                return (new StaffCommandRequest(command, "", code, ""), null);
            }
            if (command == StaffCommand.Persona)
            {
                return parts.Length == 2 && AccountNames.IsValid(parts[1])
                    ? (new StaffCommandRequest(command, "", 0, parts[1]), null)
                    : (null, UsageHint());
            }
            if (command == StaffCommand.Disguise)
            {
                if (parts.Length == 1)
                {
                    return (new StaffCommandRequest(command, "", 0, ""), null);
                }
                return parts.Length == 2 && AccountNames.IsValid(parts[1])
                    ? (new StaffCommandRequest(command, "", 0, parts[1]), null)
                    : (null, UsageHint());
            }
            // Every remaining target-less command takes no argument at all.
            return parts.Length == 1
                ? (new StaffCommandRequest(command, "", 0, ""), null)
                : (null, UsageHint());
        }

        // A missing or invalid name fails before any command-specific check.
        if (parts.Length < 2 || !AccountNames.IsValid(parts[1]))
        {
            return (null, UsageHint());
        }
        var target = parts[1];
        // Stays 0 when a command supplies no number.
        uint minutes = 0;
        var detail = "";

        switch (command)
        {
            case StaffCommand.Mute:
            case StaffCommand.Freeze:
                // The duration is optional; if given it must be a positive integer, and any fourth
                // word is refused.
                if (parts.Length > 3 || (parts.Length == 3 && (!uint.TryParse(parts[2], out minutes) || minutes == 0)))
                {
                    return (null, UsageHint());
                }
                break;

            case StaffCommand.Jail:
                if (parts.Length != 3 || !uint.TryParse(parts[2], out minutes) || minutes == 0)
                {
                    return (null, UsageHint());
                }
                break;

            case StaffCommand.Warn:
                if (parts.Length < 3)
                {
                    return (null, UsageHint());
                }
                detail = Rest(2);
                break;

            case StaffCommand.Ban:
            case StaffCommand.BanPc:
                if (parts.Length < 3)
                {
                    return (null, UsageHint());
                }
                // Hours are explicit rather than defaulted: a ban is the one command that must
                // never happen by accident.
                if (parts[2].Equals("perm", StringComparison.OrdinalIgnoreCase))
                {
                    // A permanent ban is encoded as 0; numeric 0 is refused below, so 0 can only
                    // mean "perm".
                    minutes = 0;
                }
                else if (!uint.TryParse(parts[2], out minutes) || minutes == 0)
                {
                    return (null, UsageHint());
                }
                // The reason is optional; Rest(3) is empty when none was typed.
                detail = Rest(3);
                break;

            case StaffCommand.Give:
                if (parts.Length is < 3 or > 4 ||
                    (parts.Length == 4 && (!uint.TryParse(parts[3], out minutes) || minutes == 0)))
                {
                    return (null, UsageHint());
                }
                // The item id is one word; a missing count becomes 1.
                detail = parts[2];
                if (minutes == 0)
                {
                    minutes = 1;
                }
                break;

            case StaffCommand.Take:
                if (parts.Length < 3)
                {
                    return (null, UsageHint());
                }
                var withCount = parts.Length;
                // A trailing number counts as an amount only when at least two words follow the
                // name: "/take bob gold sword 5" gives "gold sword" and 5, while "/take bob 12"
                // takes 12 as the id with amount 1.
                if (parts.Length > 3 && uint.TryParse(parts[^1], out minutes))
                {
                    // A number on the end is an amount, not part of the id.
                    if (minutes == 0)
                    {
                        return (null, UsageHint());
                    }
                    withCount--;
                }
                detail = string.Join(' ', parts[2..withCount]);
                if (minutes == 0)
                {
                    minutes = 1;
                }
                break;

            case StaffCommand.History:
                if (parts.Length > 3 ||
                    (parts.Length == 3 && (!uint.TryParse(parts[2], out minutes) || minutes == 0 || minutes > StaffRules.MaxHistory)))
                {
                    return (null, UsageHint());
                }
                break;

            case StaffCommand.ChatLog:
                if (parts.Length > 3 ||
                    (parts.Length == 3 && (!uint.TryParse(parts[2], out minutes) || minutes == 0 || minutes > StaffRules.MaxChatLog)))
                {
                    return (null, UsageHint());
                }
                break;

            case StaffCommand.Rename:
                if (parts.Length != 3 || !AccountNames.IsValid(parts[2]))
                {
                    return (null, UsageHint());
                }
                detail = parts[2];
                break;

            case StaffCommand.Grant:
                if (parts.Length != 3)
                {
                    return (null, UsageHint());
                }
                detail = parts[2].ToLowerInvariant();
                break;

            case StaffCommand.Role:
                // Enum.TryParse would also accept a number such as "2" or an undefined value, so
                // numeric input is refused and the role must be defined.
                if (parts.Length != 3 || !Enum.TryParse<StaffRole>(parts[2], ignoreCase: true, out var role) ||
                    !Enum.IsDefined(role) || uint.TryParse(parts[2], out _))
                {
                    return (null, UsageHint());
                }
                // The role travels as its byte value in the numeric field.
                minutes = (byte)role;
                break;

            default:
                // Any other command with a target takes exactly the name.
                if (parts.Length != 2)
                {
                    return (null, UsageHint());
                }
                break;
        }

        // Text that is too long is cut to MaxTextChars rather than refused.
        if (detail.Length > StaffCommandRequest.MaxTextChars)
        {
            detail = detail[..StaffCommandRequest.MaxTextChars];
        }
        return (new StaffCommandRequest(command, target, minutes, detail), null);

        // Local functions capture parts and command, so their results match what this call parsed.
        string Rest(int from) => string.Join(' ', parts.Skip(from));

        string UsageHint() => "Use " + Usage(command);
    }
}
