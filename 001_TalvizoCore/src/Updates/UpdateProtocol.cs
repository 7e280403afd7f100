/*
 * Update platforms stored as a byte, and the interface that update messages implement with a
 * ushort type and a Write method.
 */
using Talvizo.Core.Protocol;

namespace Talvizo.Core.Updates;

public enum UpdatePlatform : byte
{
    Windows = 0,
    Linux = 1,
}

public interface IUpdateMessage
{
    ushort Type { get; }
    void Write(PacketWriter w);
}
