using Talvizo.Core.Auth;

namespace Talvizo.Core.Protocol;

/// <summary>
/// Rules both sides apply. The server enforces them; the client predicts with them so the
/// player never sees a swing that then fails to happen.
/// </summary>
public static class SharedRules
{
    /// <summary>How far a swing reaches from the player's feet.</summary>
    public const float ReachPixels = 112f;

    /// <summary>How far a snowball reaches.</summary>
    public const float SnowballRange = 16f * 14f;

    /// <summary>Most drops a world holds.</summary>
    public const int MaxDrops = 10_000;

    /// <summary>Half a drop's pixel size, so a drop counts as inside reach when it touches the circle.</summary>
    public const float DropHalfSize = 8f;

    /// <summary>Worlds one account may lock.</summary>
    public const int MaxLockedWorlds = 5;

    /// <summary>Accounts one identity may have made before the next are refused.</summary>
    public const int MaxAccountsPerIdentity = 3;

    /// <summary>The tank's fish cap.</summary>
    public const int TankMaxFish = 25;

    /// <summary>The tank's weight cap.</summary>
    public const int TankMaxWeight = 50_000;

    /// <summary>The development crowd world.</summary>
    public const string DevCrowdWorld = "CROWD";

    /// <summary>Trees placed across it.</summary>
    public const int DevCrowdTrees = 900;

    /// <summary>And drops placed in it.</summary>
    public const int DevCrowdDrops = 10_000;

    /// <summary>How fast the same NPC may be struck — a swing landing on several frames counts once.</summary>
    public static readonly TimeSpan HitCooldown = TimeSpan.FromMilliseconds(180);

    /// <summary>How quickly an NPC's accumulated damage fades away.</summary>
    public static readonly TimeSpan DamageDecay = TimeSpan.FromSeconds(6);

    /// <summary>How long a snowball's slow lasts.</summary>
    public static readonly TimeSpan SnowballSlow = TimeSpan.FromSeconds(3);
}
