/*
 * Staff ranks and staff commands are both byte-backed enums, so each value fits in a single byte.
 */
namespace Talvizo.Core.Auth;

/// <summary>
/// Ranks rise with their number, from Player at 0 to Admin at 3, so comparing two roles numerically
/// orders them by rank.
/// </summary>
public enum StaffRole : byte
{
    Player = 0,
    Helper = 1,
    Moderator = 2,
    Admin = 3,
}

/// <summary>
/// Commands run from 1 to 58 with no gaps, and 0 is left unnamed, so default(StaffCommand) matches
/// no command.
/// </summary>
public enum StaffCommand : byte
{
    Mute = 1,
    Unmute = 2,
    Kick = 3,
    Freeze = 4,
    Pull = 5,
    Summon = 6,
    WarpTo = 7,
    Jail = 8,
    Unjail = 9,
    Ghost = 10,
    Bypass = 11,
    Warn = 12,
    Who = 13,
    Ban = 14,
    Unban = 15,
    Role = 16,
    Notice = 17,
    Event = 18,
    Give = 19,
    Grant = 20,
    Fly = 21,
    Kill = 22,
    PullAll = 23,
    KillAll = 24,
    Disguise = 25,
    Undisguise = 26,
    Lock = 27,
    Unlock = 28,
    Inv = 29,
    Take = 30,
    History = 31,
    Alts = 32,
    BanPc = 33,
    Rename = 34,
    WorldInfo = 35,
    UnlockWorld = 36,
    ClearSign = 37,
    Reports = 38,
    CloseReport = 39,
    Restart = 40,
    Worlds = 41,
    GoReport = 42,
    ChatLog = 43,
    Persona = 44,
    Personas = 45,
    Stats = 46,
    Suspects = 47,
    Watch = 48,
    Unwatch = 49,
    Case = 50,
    Bugs = 51,
    Helped = 52,
    WorldMode = 53,
    Creative = 54,
    Reveal = 55,
    Unreveal = 56,
    HideStatus = 57,
    Back = 58,
}
