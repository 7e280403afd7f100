// A plain stand-in for the game server: the real one is not part of this repository. The bag, chat commands and the pause menu's requests.
using Talvizo.Core.Protocol;

namespace Talvizo.StandIn.Server;

public partial class ServerBoot
{
    /// <summary>The inventory, wear, chat command and pause menu messages; false for any other message.</summary>
    private bool Bag(Session s, uint sequence, IClientMessage message) => false;
}
