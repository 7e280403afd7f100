/*
 * Byte-backed enums for seasons, bug reports, case links, haunted runs, lock access edits, trade
 * endings, drop and tree removals, and leave reasons. It also covers system messages, join
 * results, notices, world events and board operations.
 */
namespace Talvizo.Core.Protocol;

public enum SeasonKind : byte
{
    None = 0,
    Winter = 1,
}

public enum BugKind : byte
{
    Crash = 1,
    Graphics = 2,
    Gameplay = 3,
    ItemsOrTrading = 4,
    WorldsOrLocks = 5,
    ChatOrPlayers = 6,
    Other = 7,
}

public enum CaseLinkKind : byte
{
    HomeInternet = 0,
    Computer = 1,
    HandOff = 2,
}

public enum HauntedRunStatus : byte
{
    None = 0,
    Running = 1,
    Won = 2,
    TimedOut = 3,
}

/// <summary>
/// Operations start at 1, so default(LockAccessOp) names no operation.
/// </summary>
public enum LockAccessOp : byte
{
    Add = 1,
    Remove = 2,
    Leave = 3,
}

/// <summary>
/// Completed is 0, so a default TradeEndReason reads as a completed trade rather than a
/// cancellation.
/// </summary>
public enum TradeEndReason : byte
{
    Completed = 0,
    Cancelled = 1,
    TheyCancelled = 2,
    Left = 3,
    TimedOut = 4,
}

/// <summary>
/// Like the tree removal and leave reasons below, this starts at 1 and leaves 0 unnamed.
/// </summary>
public enum DropRemovedReason : byte
{
    PickedUp = 1,
    Expired = 2,
    Merged = 3,
}

public enum TreeRemovedReason : byte
{
    Harvested = 1,
    Cut = 2,
}

public enum LeftWorldReason : byte
{
    Requested = 1,
    Kicked = 2,
    Moved = 3,
    ThroughDoor = 4,
}

public enum SystemMessageKind : byte
{
    Info = 0,
    Warning = 1,
    Notice = 2,
    StaffReply = 3,
    Achievement = 4,
    WorldEvent = 5,
    StaffNotice = 6,
}

/// <summary>
/// Ok is 0, and the ten failure statuses follow from 1 to 10.
/// </summary>
public enum JoinStatus : byte
{
    Ok = 0,
    InvalidName = 1,
    WorldLimitReached = 2,
    WorldFull = 3,
    AlreadyInWorld = 4,
    NotLoggedIn = 5,
    RateLimited = 6,
    ServerError = 7,
    Busy = 8,
    NoEntry = 9,
    KickedOut = 10,
}

public enum NoticeCode : byte
{
    ShuttingDown = 1,
    SessionReplaced = 2,
    Kicked = 3,
    HandshakeTimeout = 4,
    ServerFull = 5,
    UpdateRequired = 6,
}

/// <summary>
/// None at 0 is the default, and the six events are numbered 1 to 6.
/// </summary>
public enum WorldEventKind : byte
{
    None = 0,
    EmberFlood = 1,
    GemShower = 2,
    SeedHunt = 3,
    Haunting = 4,
    ToxicWaste = 5,
    PresentDrop = 6,
}

/// <summary>
/// Board operations start at 1, leaving 0 unnamed.
/// </summary>
public enum BoardOp : byte
{
    Remove = 1,
    Clear = 2,
    Close = 3,
    Open = 4,
}
