// A plain stand-in for the game server: the real one is not part of this repository. Staff tools.
using Talvizo.Core.Protocol;

namespace Talvizo.StandIn.Server;

public partial class ServerBoot
{
    /// <summary>The staff messages; false for any other message.</summary>
    private bool Staff(Session s, uint sequence, IClientMessage message) => false;
}
