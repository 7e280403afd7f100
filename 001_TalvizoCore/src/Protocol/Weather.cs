using Talvizo.Core.Items;

namespace Talvizo.Core.Protocol;

/// <summary>
/// Client -> server: toggle the weather, sent with the tile coordinates (X,Y) it was fired at.
/// </summary>
public sealed record WeatherToggle(ushort X, ushort Y) : IClientMessage {
    public MessageType Type => MessageType.WeatherToggle;

    /// <summary>
    /// X then Y, each two bytes; the read takes them in that order.
    /// </summary>
    public void WriteBody(PacketWriter w) => w.U16(X).U16(Y);

    internal static WeatherToggle Read(ref PacketReader r) => new(r.ReadU16(), r.ReadU16());
}

/// <summary>
/// Server -> client: the current weather, as one of <see cref="Weathers"/>' ids rather than a
/// localized label. A reader rejects any id that isn't a known weather.
/// </summary>
public sealed record WorldWeather(string Weather) : IServerMessage {
    public MessageType Type => MessageType.WorldWeather;

    public void WriteBody(PacketWriter w) => w.String(Weather, 16);

    internal static WorldWeather Read(ref PacketReader r) {
        // The 16 here must match the width used when writing.
        string text = r.ReadString(16);
        // Only known weather ids are accepted, so an unrecognised value fails the whole message.
        if (!Weathers.IsValid(text)) throw new ProtocolException($"Unknown weather '{text}'.");
        return new WorldWeather(text);
    }
}
