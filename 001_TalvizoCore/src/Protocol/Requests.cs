/*
 * Defines the client-to-server request records. Each one reports its MessageType, writes its
 * fields into a PacketWriter with WriteBody, and rebuilds itself from a PacketReader with Read.
 * Read takes the fields in the same order and with the same character limits as WriteBody. The
 * reader is passed by ref, so each field read moves the shared position forward for the next one.
 */
namespace Talvizo.Core.Protocol;

public sealed record RegisterRequest(string Username, string Password) : IClientMessage
{
    public MessageType Type => MessageType.RegisterRequest;
    /// <summary>
    /// Username is written before Password, and Read below must take them in that order, or the two
    /// strings would swap on decode.
    /// </summary>
    public void WriteBody(PacketWriter w) => w.String(Username, ProtocolConstants.MaxUsernameChars).String(Password, ProtocolConstants.MaxPasswordChars);
    internal static RegisterRequest Read(ref PacketReader r) => new(r.ReadString(ProtocolConstants.MaxUsernameChars), r.ReadString(ProtocolConstants.MaxPasswordChars));
    /// <summary>
    /// Shows only Username so the password stays out of the string form, because a record's
    /// generated ToString would print every property.
    /// </summary>
    public override string ToString() => "RegisterRequest { Username = " + Username + " }";
}

public sealed record LoginRequest(string Username, string Password, bool Remember = false) : IClientMessage
{
    public MessageType Type => MessageType.LoginRequest;
    /// <summary>
    /// Remember is written last as a Bool after the two strings, and it is false unless the caller
    /// sets it.
    /// </summary>
    public void WriteBody(PacketWriter w) => w.String(Username, ProtocolConstants.MaxUsernameChars).String(Password, ProtocolConstants.MaxPasswordChars).Bool(Remember);
    internal static LoginRequest Read(ref PacketReader r) => new(r.ReadString(ProtocolConstants.MaxUsernameChars), r.ReadString(ProtocolConstants.MaxPasswordChars), r.ReadBool());
    public override string ToString() => $"LoginRequest {{ Username = {Username}, Remember = {Remember} }}";
}

public sealed record TokenLoginRequest(string Token) : IClientMessage
{
    public MessageType Type => MessageType.TokenLoginRequest;
    public void WriteBody(PacketWriter w) => w.String(Token, ProtocolConstants.MaxResumeTokenChars);
    internal static TokenLoginRequest Read(ref PacketReader r) => new(r.ReadString(ProtocolConstants.MaxResumeTokenChars));
    public override string ToString() => "TokenLoginRequest";
}

public sealed record PingRequest(uint Nonce) : IClientMessage
{
    public MessageType Type => MessageType.PingRequest;
    public void WriteBody(PacketWriter w) => w.U32(Nonce);
    internal static PingRequest Read(ref PacketReader r) => new(r.ReadU32());
}
