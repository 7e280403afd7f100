// A plain stand-in for the game server: the real one is not part of this repository. Friends, player panels, trade, the store and progress.
using Talvizo.Core.Protocol;

namespace Talvizo.StandIn.Server;

public partial class ServerBoot
{
    /// <summary>The friends, profile, trade, store and progress messages; false for any other message.</summary>
    private bool Social(Session s, uint sequence, IClientMessage message) => false;
}
