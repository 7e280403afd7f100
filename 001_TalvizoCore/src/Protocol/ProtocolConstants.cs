/*
 * Holds the protocol version, the frame size limits and the per-field length and count caps. It
 * also holds the decode-error and rejection codes, so these values stay in one place for both
 * sides.
 */
namespace Talvizo.Core.Protocol;

public static class ProtocolConstants
{
    /// <summary>
    /// Stored as a ushort, so the version can range from 0 to 65535.
    /// </summary>
    public const ushort Version = 8;
    public const int HeaderBytes = 8;
    /// <summary>
    /// Client frames are capped at 16 * 1024 = 16384 bytes, which is one sixteenth of the server
    /// cap of 256 * 1024 = 262144 bytes.
    /// </summary>
    public const int MaxClientFrameBytes = 16 * 1024;
    public const int MaxServerFrameBytes = 256 * 1024;
    /// <summary>
    /// The Max...Chars caps count characters, not bytes, so text in a multi-byte encoding can take
    /// more bytes than the cap.
    /// </summary>
    public const int MaxUsernameChars = 20;
    public const int MaxOfferIdChars = 32;
    public const int MaxResumeTokenChars = 64;
    public const int MaxStoreOffers = 64;
    public const int MaxLockTiles = 1000;
    public const int MaxLockAccess = 25;
    public const int MaxListedWorlds = 24;
    public const int MaxPasswordChars = 128;
    public const int MaxNoticeChars = 200;
    public const int MaxBuildChars = 64;
    public const int MaxWorldNameChars = 24;
    public const int MaxWorldNameInputChars = 32;
    /// <summary>
    /// Count caps: each message carries at most 8 inputs, and each snapshot lists at most 128
    /// players.
    /// </summary>
    public const int MaxInputsPerMessage = 8;
    public const int MaxPlayersPerSnapshot = 128;
    public const int MaxItemIdChars = 48;
    public const int MaxPathIdChars = 24;
    public const int MaxPaths = 16;
}

/// <summary>
/// No explicit values are given, so None is 0 and the default, and MalformedBody is 6. Reordering
/// the members would change every number after the change.
/// </summary>
public enum DecodeError
{
    None,
    TooLarge,
    TooShort,
    VersionMismatch,
    UnknownType,
    WrongDirection,
    MalformedBody,
}

/// <summary>
/// Rejection reasons run from 1 to 76 with no gaps, so 0 is never a named reason. The values are
/// explicit, so reordering the members does not renumber existing codes.
/// </summary>
public enum RejectReason : byte
{
    InvalidMessage = 1,
    NotAuthenticated = 2,
    RateLimited = 3,
    OutOfOrder = 4,
    OutOfRange = 5,
    OutOfReach = 6,
    Unbreakable = 7,
    TileOccupied = 8,
    NotPlaceable = 9,
    NoSuchItem = 10,
    TooFast = 11,
    NothingThere = 12,
    ServerError = 13,
    InvalidQuantity = 14,
    SlotConflict = 15,
    NotUsable = 16,
    TargetFull = 17,
    NotReady = 18,
    NoRecipe = 19,
    NeedsGround = 20,
    SupportsTree = 21,
    TreeLimit = 22,
    InventoryFull = 23,
    NoAccess = 24,
    AlreadyLocked = 25,
    LockLimit = 26,
    NotEnoughGems = 27,
    NoSuchOffer = 28,
    NoSuchPlayer = 29,
    AccessListFull = 30,
    NotYourLock = 31,
    ChatInvalid = 32,
    ChatTooFast = 33,
    NeedMegaphone = 34,
    NotWearable = 35,
    AlreadySpliced = 36,
    TreeGrown = 37,
    ErrandDone = 38,
    ErrandItemsMissing = 39,
    NotEnoughLaurels = 40,
    NotStaff = 41,
    TargetOutranks = 42,
    Muted = 43,
    InvalidCommand = 44,
    Bound = 45,
    EventBusy = 46,
    NotFriends = 47,
    FriendLimit = 48,
    CantConvert = 49,
    NotTradeable = 50,
    TradeBusy = 51,
    TradeChanged = 52,
    VendSoldOut = 53,
    VendPriceChanged = 54,
    NotEmpty = 55,
    NotEnoughLocks = 56,
    NotForSale = 57,
    VendOtherItem = 58,
    BadText = 59,
    DisplayFull = 60,
    NotWorldOwner = 61,
    TooManyDrops = 62,
    BackpackMaxed = 63,
    PriceChanged = 64,
    OneStackPerItem = 65,
    FriendOffline = 66,
    AlreadyOwned = 67,
    NotForHotbar = 68,
    TileFull = 69,
    QuestNotDone = 70,
    PathLocked = 71,
    NotPatron = 72,
    NotUnlocked = 73,
    TooCloseToWall = 74,
    LockedWorldLimit = 75,
    MegaphoneTooSoon = 76,
}
