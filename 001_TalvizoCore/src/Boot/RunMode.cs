/*
 * Enumerates the two run modes and the network test scenarios. The scenarios are numbered 0 to 18
 * with no gaps, and Quick is the default.
 */
namespace Talvizo.Core.Boot;

public enum NetTestScenario
{
    Quick = 0,
    Linger = 1,
    Hold = 2,
    Move = 3,
    Watch = 4,
    Edits = 5,
    EditsLossy = 6,
    Build = 7,
    Inventory = 8,
    Garden = 9,
    Resume = 10,
    Untrusted = 11,
    Locks = 12,
    PersistWrite = 13,
    PersistRead = 14,
    TradeA = 15,
    TradeB = 16,
    Crowd = 17,
    Perf = 18,
}

public enum RunMode
{
    Client = 0,
    Server = 1,
}
