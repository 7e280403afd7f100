namespace Talvizo.Core.Protocol;

/// <summary>
/// The client's numbers at the moment it left, so a server monitor has them without anybody
/// describing their hardware. <see cref="MemoryMb"/> is working set.
/// </summary>
public sealed record ClientReport(ClientReportKind Kind, ushort Fps, ushort FrameP95Ms, ushort MemoryMb, string Text) : IClientMessage
{
  public MessageType Type => MessageType.ClientReport;
  /// <summary>
  /// Kind goes first as one byte because Read checks it before reading anything else.
  /// </summary>
  public void WriteBody(PacketWriter w) => w.U8((byte)Kind).U16(Fps).U16(FrameP95Ms).U16(MemoryMb).String(Text, MaxText);
  internal static ClientReport Read(ref PacketReader r)
  {
    var kind = r.ReadU8();
    // The byte is checked before the cast, because casting an undefined value would still give a
    // ClientReportKind, just one with no name.
    if (!Enum.IsDefined(typeof(ClientReportKind), kind)) throw new ProtocolException($"Unknown report kind {kind}.");
    // Arguments are evaluated left to right, so the three U16 reads keep the wire order Fps,
    // FrameP95Ms, MemoryMb.
    return new ClientReport((ClientReportKind)kind, r.ReadU16(), r.ReadU16(), r.ReadU16(), r.ReadString(MaxText));
  }

  public const int MaxText = 2000;
}

/// <summary>
/// The connection's numbers for the session: ping and position corrections.
/// </summary>
public sealed record NetReport(ushort PingAvgMs, ushort PingMaxMs, ushort Pings,
                               ushort Corrections, ushort LargestCorrectionPx) : IClientMessage
{
  public MessageType Type => MessageType.NetReport;
  public void WriteBody(PacketWriter w) => w.U16(PingAvgMs).U16(PingMaxMs).U16(Pings).U16(Corrections).U16(LargestCorrectionPx);
  /// <summary>
  /// The five U16 fields rely on left-to-right argument order to match WriteBody.
  /// </summary>
  internal static NetReport Read(ref PacketReader r) => new(r.ReadU16(), r.ReadU16(), r.ReadU16(), r.ReadU16(), r.ReadU16());
}

/// <summary>
/// A bug report from the player: what went wrong, how to get there, and when.
/// </summary>
public sealed record BugReportRequest(BugKind Kind, string What, string Steps, string When) : IClientMessage
{
  public MessageType Type => MessageType.BugReportRequest;
  /// <summary>
  /// What and Steps share one bound, and When has its own smaller one. Read uses the same bounds in
  /// the same order.
  /// </summary>
  public void WriteBody(PacketWriter w) => w.U8((byte)Kind).String(What, MaxText).String(Steps, MaxText).String(When, MaxWhen);
  internal static BugReportRequest Read(ref PacketReader r)
  {
    var kind = r.ReadU8();
    if (!Enum.IsDefined(typeof(BugKind), kind)) throw new ProtocolException("Unknown bug kind.");
    return new BugReportRequest((BugKind)kind, r.ReadString(MaxText), r.ReadString(MaxText), r.ReadString(MaxWhen));
  }

  // Generous, but still a bound — the server does not trust the client's.
  public const int MaxText = 600;
  public const int MaxWhen = 80;
}
