/*
 * Emote values are explicit and not contiguous (1, 2, 4, 6, 7, 10), so a byte cast to Emote may
 * hold an unnamed value.
 */
namespace Talvizo.Core.Protocol;

public enum Emote : byte
{
    Dance = 1,
    Wave = 2,
    HandsUp = 4,
    Shrug = 6,
    Facepalm = 7,
    Sleep = 10,
}
