// A plain stand-in for the game server: the real one is not part of this repository. Reconnects, updates and client reports.
using Talvizo.Core.Protocol;

namespace Talvizo.StandIn.Server;

public partial class ServerBoot
{
    /// <summary>The update channel and report messages; false for any other message.</summary>
    private bool Link(Session s, uint sequence, IClientMessage message) => false;
}
