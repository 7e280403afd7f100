/*
 * Authentication results fit in one byte. Ok is 0, and each failure reason takes its own value
 * from 1 to 13.
 */
namespace Talvizo.Core.Protocol;

public enum AuthStatus : byte
{
    Ok = 0,
    InvalidCredentials = 1,
    NameTaken = 2,
    InvalidUsername = 3,
    InvalidPassword = 4,
    RateLimited = 5,
    AlreadyAuthenticated = 6,
    Busy = 7,
    ServerError = 8,
    Banned = 9,
    UpdateRequired = 10,
    TooManyFromAddress = 11,
    NameNotAllowed = 12,
    TooManyAccounts = 13,
}
