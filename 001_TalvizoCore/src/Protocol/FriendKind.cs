/*
 * Three friend kinds are stored as a byte, with Friend at 0 as the default.
 */
namespace Talvizo.Core.Protocol;

public enum FriendKind : byte
{
    Friend = 0,
    Incoming = 1,
    Outgoing = 2,
}
