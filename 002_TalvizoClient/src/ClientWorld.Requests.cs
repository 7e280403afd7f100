using System.Collections.Generic;
using Godot;
using Talvizo.Client.Networking;
using Talvizo.Client.Presentation;
using Talvizo.Client.Ui;
using Talvizo.Core.Items;
using Talvizo.Core.Protocol;
using Talvizo.Core.World;

namespace Talvizo.Client;

/// <summary>
/// The visible world: a TileMapLayer for background blocks and a second one for foreground
/// blocks drawn in front of players. A ClientWorldMirror higher up holds the received state.
/// </summary>
public partial class ClientWorld : Node2D
{
    /// <summary>Report a player by name, giving a reason.</summary>
    private void Report(string who, string why)
        => Net!.Send(new PlayerReportRequest(who, why));

    /// <summary>Show an emote over your own player.</summary>
    private void SendEmote(Emote emote)
        => Net!.Send(new EmoteRequest(emote));

    /// <summary>Ask for a world-naming item to be used.</summary>
    private void UseWorldItem(WorldNameItemUse use) => Net!.Send(use);

    /// <summary>
    /// The typing flag goes to the server and is also shown on your own avatar right away.
    /// </summary>
    private void SendTyping(bool typing)
    {
        Net!.Send(new ChatTyping(typing));
        // show it on your own avatar too
        LocalAvatar!.ShowTyping(typing);
    }

    private void SendGlobalChat(string text) => Net!.Send(new GlobalChatRequest(text));

    /// <summary>
    /// Tile coordinates are narrowed to ushort, so a negative or over-65535 value wraps instead of
    /// failing.
    /// </summary>
    private void SendLockUpdate(int x, int y, LockAccessOp op, string name)
        => Net!.Send(new LockAccessRequest((ushort)x, (ushort)y, op, name));

    /// <summary>Ask who owns the lock at this tile, so the game can show their name.</summary>
    private void AskLockInfo(int x, int y) => RequestLockInfo(new TileCoord(x, y));

    /// <summary>
    /// The client sends the price it expects, not only the wish to buy.
    /// </summary>
    private void SendBackpackUpgrade(uint price)
        => Net!.Send(new BackpackUpgradeRequest(price));

    /// <summary>
    /// As with the backpack upgrade, the expected price travels with the request.
    /// </summary>
    private void SendPatronBuy(uint price)
        => Net!.Send(new PatronBuyRequest(price));

    /// <summary>
    /// Coordinates are narrowed to ushort here as in the lock update.
    /// </summary>
    private void SetPublicLock(int x, int y, bool on)
        => Net!.Send(new LockPublicRequest((ushort)x, (ushort)y, on));

    private void SetOnlyBlocks(int x, int y, bool on)
        => Net!.Send(new LockOnlyBlocksRequest((ushort)x, (ushort)y, on));

    /// <summary>
    /// True when the item is unknown or has no BuyMany flag; only an item that says BuyMany true
    /// buys singly.
    /// </summary>
    private bool BuysPack(string id) => Items?.Get(id)?.BuyMany != true;


    /// <summary>The item's name, or its id if the item is unknown.</summary>
    private string ItemName(string id) => Items?.Get(id)?.Name ?? id;

    /// <summary>Offer a surgical tool to the case being worked on.</summary>
    private void UseSurgeryTool(SurgeryTool tool) => Net!.Send(new SurgeryUseTool(tool));

    /// <summary>Stop and take the loss.</summary>
    private void GiveUpSurgery() => Net!.Send(new SurgeryGiveUp());

    /// <summary>
    /// Can you stand here, once a showcase block is taken into account? The tile itself is asked
    /// whether it is a showcase.
    /// </summary>
    private bool StandingSpotFree(Vector2 at)
        => !(Mirror?.Grid.IsSolidForMovement(
            Mathf.FloorToInt(at.X / 32f),
            Mathf.FloorToInt(at.Y / 32f)) ?? false)
        || Items?.Get(Mirror?.Grid.Get(new TileCoord(
            Mathf.FloorToInt(at.X / 32f),
            Mathf.FloorToInt(at.Y / 32f))))?.Showcase == true;
    /// <summary>
    /// One prediction: a client guess about what the server will answer to a block action, kept
    /// aside until the answers for it arrive.
    /// </summary>
    private sealed class Guess
    {
        /// <summary>
        /// Fields of a pending guess, held until its answers arrive.
        /// </summary>
        public TileLayer Layer;
        public string Id = "";
        /// <summary>
        /// Hits counts the strikes so far; Needed is how many break the block.
        /// </summary>
        public int Hits, Needed;
        /// <summary>
        /// Ids of actions still waiting for an answer from the server.
        /// </summary>
        public readonly List<uint> Unanswered = new();
        public ulong BrokenMs;
        /// <summary>
        /// Broken is set with BrokenMs when the guess sees the block gone.
        /// </summary>
        public bool Broken;
        public ulong LastMs;
    }
}
