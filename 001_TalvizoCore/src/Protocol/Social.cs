using Talvizo.Core.Auth;

namespace Talvizo.Core.Protocol;

/// <summary>
/// Someone else's profile, for the profile screen. Name, role, join date and play time are
/// public, which is also why the Email is not here.
/// </summary>
public sealed record ProfileInfo(string Name, StaffRole Role, string JoinedOn, uint MinutesPlayed, ushort Level) : IServerMessage
{
  public MessageType Type => MessageType.ProfileInfo;
  /// <summary>
  /// Field order and string bounds must match Read exactly. The packet carries no field tags, so a
  /// swap or a changed length shifts every later field.
  /// </summary>
  public void WriteBody(PacketWriter w) => w.String(Name, 20).U8((byte)Role).String(JoinedOn, 10).U32(MinutesPlayed).U16(Level);

  internal static ProfileInfo Read(ref PacketReader r)
  {
    var name = r.ReadString(20);
    var role = WireRole.Read(ref r);
    var joined = r.ReadString(10);
    // The name and date are rejected before the numbers are read, so a malformed profile throws
    // instead of reaching the profile screen. The parsed date is discarded; JoinedOn keeps the
    // wire string.
    if (!AccountNames.IsValid(name) || !DateOnly.TryParseExact(joined, "yyyy-MM-dd", out _))
      throw new ProtocolException("Invalid profile.");
    // C# evaluates arguments left to right, so the minutes are read before the level, as written.
    return new ProfileInfo(name, role, joined, r.ReadU32(), r.ReadU16());
  }
}

/// <summary>Pay to grow the main backpack one row.</summary>
public sealed record BackpackUpgradeRequest(uint Price) : IClientMessage
{
  public MessageType Type => MessageType.BackpackUpgradeRequest;
  public void WriteBody(PacketWriter w) => w.U32(Price);
  internal static BackpackUpgradeRequest Read(ref PacketReader r) => new(r.ReadU32());
}

/// <summary>
/// Which device connected. <see cref="Length"/> hex characters.
/// </summary>
public sealed record ClientDevice(string DeviceId) : IClientMessage
{
  public MessageType Type => MessageType.ClientDevice;
  public void WriteBody(PacketWriter w) => w.String(DeviceId, Length);
  internal static ClientDevice Read(ref PacketReader r) => new(r.ReadString(Length));

  /// <summary>
  /// Read accepts any string up to Length, so callers check this themselves.
  /// </summary>
  public bool IsWellFormed => DeviceId.Length == Length && DeviceId.All(Uri.IsHexDigit);
  public const int Length = 32;
}
