using System;
using Godot;

namespace Talvizo.Shared.Networking;

/// <summary>
/// RPC bridge carrying framed byte messages between the clients and the
/// server over the multiplayer peer, on one reliable channel.
/// </summary>
[ScriptPath("res://scripts/shared/networking/NetChannel.cs")]
public partial class NetChannel : Node
{
    public const string NodeName = "Net";

    public event Action<long, byte[]> FrameReceived;

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void ClientToServer(byte[] frame)
    {
        // Any peer may invoke this RPC, so only the server acts on it; a client receiving it drops
        // the frame.
        if (!Multiplayer.IsServer()) return;
        // The sender id comes from the multiplayer layer, not from the frame.
        FrameReceived?.Invoke(Multiplayer.GetRemoteSenderId(), frame);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void ServerToClient(byte[] frame)
    {
        // Only the authority may call this RPC; the guard keeps the server from handling its own
        // frames.
        if (Multiplayer.IsServer()) return;
        // Peer 1 is always the server in Godot's multiplayer ids.
        FrameReceived?.Invoke(1, frame);
    }

    public void SendToServer(byte[] frame) => RpcId(1, MethodName.ClientToServer, frame);

    public Error SendToClient(long peerId, byte[] frame) => RpcId(peerId, MethodName.ServerToClient, frame);
}
