/*
 * Checks the rules behind the staff tools: which role each command needs, which role outranks
 * which, how a role is shown to others, how StaffCommandParser reads a typed line, and whether a
 * sanction holds at a given time. Parse returns a pair. A well-formed command gives a request and
 * a null message. A known command typed wrong gives null and its usage text. A line that is not a
 * staff command gives two nulls.
 */
using Talvizo.Core.Auth;
using Talvizo.Core.Protocol;
using Xunit;

namespace Talvizo.Tests.Core;

/// <summary>The rules the staff tools rest on: who may use a command, on whom, how a typed one reads, when a
/// sanction holds.</summary>
public class StaffRulesTests
{
    [Theory]
    [InlineData(StaffCommand.Warn, StaffRole.Helper)]
    [InlineData(StaffCommand.Pull, StaffRole.Moderator)]
    [InlineData(StaffCommand.BanPc, StaffRole.Admin)]
    public void Each_command_needs_its_role(StaffCommand command, StaffRole role) =>
        Assert.Equal(role, StaffRules.Needs(command));

    [Fact]
    public void Only_a_higher_role_outranks_and_a_helper_is_shown_as_a_player()
    {
        // Outranks is strict, so an equal role does not outrank.
        Assert.True(StaffRules.Outranks(StaffRole.Admin, StaffRole.Moderator));
        Assert.False(StaffRules.Outranks(StaffRole.Moderator, StaffRole.Moderator));
        Assert.False(StaffRules.Outranks(StaffRole.Moderator, StaffRole.Admin));
        // Helper is shown as Player and Moderator as itself, and with hidden set even Admin is
        // shown as Player.
        Assert.Equal(StaffRole.Player, StaffRules.Shown(StaffRole.Helper));
        Assert.Equal(StaffRole.Moderator, StaffRules.Shown(StaffRole.Moderator));
        Assert.Equal(StaffRole.Player, StaffRules.Shown(StaffRole.Admin, hidden: true));
    }

    [Theory]
    [InlineData("/freeze pip 30", StaffCommand.Freeze, "pip", 30u, "")]
    [InlineData("/warn pip  stop   that", StaffCommand.Warn, "pip", 0u, "stop that")]
    [InlineData("/ban pip perm duping", StaffCommand.Ban, "pip", 0u, "duping")]
    [InlineData("/banpc pip 720", StaffCommand.BanPc, "pip", 720u, "")]
    [InlineData("/take pip red gem 5", StaffCommand.Take, "pip", 5u, "red gem")]
    [InlineData("/take pip gems", StaffCommand.Take, "pip", 1u, "gems")]
    [InlineData("/role pip Moderator", StaffCommand.Role, "pip", 2u, "")]
    [InlineData("/WarpTo pip", StaffCommand.WarpTo, "pip", 0u, "")]
    [InlineData("/closereport 14", StaffCommand.CloseReport, "", 14u, "")]
    [InlineData("/notice back in  5", StaffCommand.Notice, "", 0u, "back in 5")]
    [InlineData("/reports", StaffCommand.Reports, "", 0u, "")]
    public void A_typed_command_reads_as_its_request(string line, StaffCommand command, string target, uint number, string text) =>
        Assert.Equal((new StaffCommandRequest(command, target, number, text), (string?)null), StaffCommandParser.Parse(line));

    /// <summary>
    /// Each row breaks one rule: 0 minutes for mute, 0 hours for ban, a number where role wants a
    /// name, warn with no message, kick with no target, and history asking for more than 30.
    /// </summary>
    [Theory]
    [InlineData("/mute pip 0", "Use /mute <name> [minutes, up to 60]")]
    [InlineData("/ban pip 0 oops", "Use /ban <name> <hours|perm> [reason]")]
    [InlineData("/role pip 2", "Use /role <name> <player|helper|moderator>")]
    [InlineData("/warn pip", "Use /warn <name> <message>")]
    [InlineData("/kick", "Use /kick <name>")]
    [InlineData("/history pip 2001", "Use /history <name> [how many, up to 30]")]
    public void A_command_typed_wrong_gets_its_usage(string line, string usage) =>
        Assert.Equal((null, usage), StaffCommandParser.Parse(line));

    /// <summary>
    /// Text not starting with a slash, /report, and a lone slash each give neither a request nor a
    /// usage message.
    /// </summary>
    [Theory]
    [InlineData("hello /mute pip")]
    [InlineData("/report pip griefing")]
    [InlineData("/")]
    public void A_line_that_is_no_staff_command_is_left_alone(string line) =>
        Assert.Equal((null, null), StaffCommandParser.Parse(line));

    [Fact]
    public void A_sanction_holds_until_its_time_and_a_hush_quiets_as_a_mute_does()
    {
        var now = DateTimeOffset.UtcNow;
        // Expiry is exclusive: the mute holds until MutedUntil but not at that moment, so it is
        // over one minute later.
        var muted = Sanctions.None with { MutedUntil = now.AddMinutes(1) };
        Assert.True(muted.IsMuted(now));
        Assert.False(muted.IsMuted(now.AddMinutes(1)));
        Assert.True((Sanctions.None with { HushedUntil = now.AddMinutes(1) }).IsQuiet(now));
        Assert.False(Sanctions.None.IsQuiet(now));
        // A ban lasting until Sanctions.Forever holds now, while a jail ending at now no longer
        // holds.
        Assert.True(new Sanctions(BannedUntil: Sanctions.Forever).IsBanned(now));
        Assert.False(new Sanctions(JailedUntil: now).IsJailed(now));
    }
}
