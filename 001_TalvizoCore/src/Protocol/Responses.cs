/*
 * Defines the server-to-client reply records, plus ResumeSessionRequest, a client message that
 * carries a resume token. As with the requests, WriteBody and the internal Read go through the
 * same fields in the same order with matching length limits. Each record reports its MessageType.
 */
using System;

namespace Talvizo.Core.Protocol;

public sealed record RegisterResult(AuthStatus Status) : IServerMessage
{
    public MessageType Type => MessageType.RegisterResult;
    public void WriteBody(PacketWriter w) => w.Enum(Status);
    internal static RegisterResult Read(ref PacketReader r) => new(r.ReadEnum<AuthStatus>());
}

public sealed record LoginResult(
    AuthStatus Status,
    string DisplayName,
    Guid SessionId,
    string ResumeToken = "",
    string RememberToken = "") : IServerMessage
{
    public MessageType Type => MessageType.LoginResult;
    /// <summary>
    /// DisplayName is capped at 20 characters both here and in Read, while the two tokens share
    /// MaxResumeTokenChars.
    /// </summary>
    public void WriteBody(PacketWriter w) => w.Enum(Status).String(DisplayName, 20).Guid(SessionId)
        .String(ResumeToken, ProtocolConstants.MaxResumeTokenChars).String(RememberToken, ProtocolConstants.MaxResumeTokenChars);
    internal static LoginResult Read(ref PacketReader r) => new(
        r.ReadEnum<AuthStatus>(), r.ReadString(20), r.ReadGuid(), r.ReadString(ProtocolConstants.MaxResumeTokenChars), r.ReadString(ProtocolConstants.MaxResumeTokenChars));
    /// <summary>
    /// Leaves SessionId and both tokens out of the string form.
    /// </summary>
    public override string ToString() => $"LoginResult {{ Status = {Status}, DisplayName = {DisplayName} }}";
    /// <summary>
    /// Builds a failure reply with an empty display name, Guid.Empty as the session id and the
    /// default empty tokens, so the body still carries every field.
    /// </summary>
    public static LoginResult Failed(AuthStatus status) => new(status, "", Guid.Empty);
}

public sealed record ResumeSessionRequest(string Token) : IClientMessage
{
    public MessageType Type => MessageType.ResumeSessionRequest;
    public void WriteBody(PacketWriter w) => w.String(Token, ProtocolConstants.MaxResumeTokenChars);
    internal static ResumeSessionRequest Read(ref PacketReader r) => new(r.ReadString(ProtocolConstants.MaxResumeTokenChars));
    public override string ToString() => "ResumeSessionRequest";
}

public sealed record PingResponse(uint Nonce, long ServerTimeMs) : IServerMessage
{
    public MessageType Type => MessageType.PingResponse;
    /// <summary>
    /// Nonce is written as a U32 and then ServerTimeMs as an I64, and Read takes them back in that
    /// order.
    /// </summary>
    public void WriteBody(PacketWriter w) => w.U32(Nonce).I64(ServerTimeMs);
    internal static PingResponse Read(ref PacketReader r) => new(r.ReadU32(), r.ReadI64());
}

public sealed record ProtocolVersionMismatch(ushort ServerVersion) : IServerMessage
{
    public MessageType Type => MessageType.ProtocolVersionMismatch;
    public void WriteBody(PacketWriter w) => w.U16(ServerVersion);
    internal static ProtocolVersionMismatch Read(ref PacketReader r) => new(r.ReadU16());
}
