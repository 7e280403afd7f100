/*
 * Sends messages through MessageCodec, which encodes a message and its sequence number into a byte
 * frame and decodes it from one direction, client or server. A decode result carries Ok and an
 * Envelope holding the message and its sequence. On failure it carries an Error and a Detail
 * instead. The tests cover a version mismatch, an unknown type, a bad tile id and a message sent
 * the wrong way.
 */
using Talvizo.Core.Protocol;
using Talvizo.Core.World;
using Xunit;

namespace Talvizo.Tests.Core;

public class ProtocolTests
{
    [Fact]
    public void A_client_and_a_server_message_cross_the_codec_whole()
    {
        var login = new LoginRequest("alice", "secret-1", Remember: true);
        var fromClient = MessageCodec.DecodeFromClient(MessageCodec.Encode(login, 7));
        // Detail is passed as the assert message, so a failed decode prints its reason.
        Assert.True(fromClient.Ok, fromClient.Detail);
        Assert.Equal(login, fromClient.Envelope!.Value.Message);
        Assert.Equal(7u, fromClient.Envelope!.Value.Sequence);

        var chat = new ChatMessage("bob", "hello there");
        var fromServer = MessageCodec.DecodeFromServer(MessageCodec.Encode(chat, 1));
        Assert.True(fromServer.Ok, fromServer.Detail);
        Assert.Equal(chat, fromServer.Envelope!.Value.Message);
    }

    [Fact]
    public void A_chunk_crosses_the_codec_with_its_sides_and_empty_cells()
    {
        // A 3 by 2 chunk holds six cells in each of the two lists, and null marks an empty cell;
        // the equality check below needs both lists back with their nulls in place.
        var data = new ChunkData(3, 2,
            ["block.stone", null, "block.stone", null, "block.dirt", null],
            ["bg.cave_dirt", "bg.cave_dirt", null, null, null, "bg.cave_dirt"]);
        var snapshot = new ChunkSnapshot(4, 1, 99, data);

        var decoded = MessageCodec.DecodeFromServer(MessageCodec.Encode(snapshot, 3));

        Assert.True(decoded.Ok, decoded.Detail);
        Assert.Equal(snapshot, decoded.Envelope!.Value.Message);
    }

    [Fact]
    public void A_chunk_with_a_bad_tile_id_is_a_malformed_body()
    {
        // Encoding accepts this id, so the tile id check happens only when the frame is decoded.
        var bad = new ChunkSnapshot(0, 0, 1, new ChunkData(1, 1, ["Not An Id"], [null]));

        var decoded = MessageCodec.DecodeFromServer(MessageCodec.Encode(bad, 1));

        Assert.Equal(DecodeError.MalformedBody, decoded.Error);
    }

    [Fact]
    public void A_frame_of_another_version_or_an_unknown_type_is_refused_with_its_reason()
    {
        // The version argument writes 7 into the frame, and PeerVersion reports the 7 the decoder
        // found there.
        var otherVersion = MessageCodec.Encode(new ClientHello("dev"), 1, version: 7);
        var result = MessageCodec.DecodeFromClient(otherVersion);
        Assert.Equal(DecodeError.VersionMismatch, result.Error);
        Assert.Equal(7, result.PeerVersion);

        var unknown = MessageCodec.Encode(new ClientHello("dev"), 1);
        // The test relies on bytes 2 and 3 holding the message type; setting both to 0xFF gives a
        // type that no message uses.
        unknown[2] = 0xFF; unknown[3] = 0xFF;
        Assert.Equal(DecodeError.UnknownType, MessageCodec.DecodeFromClient(unknown).Error);
    }

    [Fact]
    public void A_server_message_sent_by_a_client_is_the_wrong_direction()
    {
        var frame = MessageCodec.Encode(new ChatMessage("bob", "hi"), 1);

        // ChatMessage decodes from the server in the first test, so reading it as client input is
        // refused.
        Assert.Equal(DecodeError.WrongDirection, MessageCodec.DecodeFromClient(frame).Error);
    }
}
