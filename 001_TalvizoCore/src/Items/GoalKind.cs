/*
 * Two goal kinds are stored as a byte, and Weekly at 0 is the default.
 */
using Talvizo.Core.Protocol;

namespace Talvizo.Core.Items;

public enum GoalKind : byte
{
    Weekly = 0,
    Milestone = 1,
}
