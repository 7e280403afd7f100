/*
 * Builds the /help text, a fixed list of player commands followed by one line naming the staff
 * commands the given role may use, each by its usage string.
 */
using Talvizo.Core.Auth;

namespace Talvizo.Core.Protocol;

/// <summary>The player-command help: the lines /help prints, plus the staff tools the
/// role may use.</summary>
public static class ChatHelp
{
    public static IReadOnlyList<string> Lines(StaffRole role)
    {
        var lines = new List<string>
        {
            "Commands:",
            "/warp <world> — go straight to a world",
            "/msg <name> <message> — a private message to anyone online; /r <message> answers the last one",
            "/trade <name> — ask someone in this world to trade",
            "/dance, /handsup, /sleep — until you move; /wave, /shrug, /fp — once",
            "/report <name> <what they did> — tell the moderators about someone breaking the rules",
            "/sb <message> — shout to every world (uses a Megaphone)",
            "/go — go to the world the last Megaphone message came from",
            "/news — what's new in the game",
            "/help — this list",
            "In your own world: /kick <name> (out for an hour), /kill <name>, /pull <name>, /pullall, /killall",
        };
        // A command counts only when the role is at least Helper and at least what
        // StaffRules.Needs asks, both compared by StaffRole's enum order.
        var tools = Enum.GetValues<StaffCommand>()
            .Where(c => role >= StaffRole.Helper && role >= StaffRules.Needs(c))
            .Select(StaffCommandParser.Usage).ToList();
        // Below Helper nothing passes, so no staff line appears.
        if (tools.Count > 0) lines.Add($"{role} tools: {string.Join(", ", tools)}");
        return lines;
    }
}
