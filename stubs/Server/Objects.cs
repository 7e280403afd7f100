// A plain stand-in for the game server: the real one is not part of this repository. World objects, gardening, fishing, surgery, snowballs and events.
using Talvizo.Core.Protocol;

namespace Talvizo.StandIn.Server;

public partial class ServerBoot
{
    /// <summary>The messages of the things placed in a world; false for any other message.</summary>
    private bool Objects(Session s, uint sequence, IClientMessage message) => false;
}
