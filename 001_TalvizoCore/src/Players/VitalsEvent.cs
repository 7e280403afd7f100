/*
 * Three vitals events, with None at 0 as the default value.
 */
namespace Talvizo.Core.Players;

public enum VitalsEvent
{
    None = 0,
    Damaged = 1,
    Died = 2,
}
