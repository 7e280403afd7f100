using System;
using System.IO;
using System.Security.Cryptography;
using Godot;

namespace Talvizo.Client.Networking;

/// <summary>Persisted identifier for this device. It is chosen by the client, so on the wire it bounds
/// rather than confirms what one device holds. 128 bits from the OS rather than a counter, because the
/// value must stay unguessable.</summary>
public static class DeviceIdentity
{
    private const string Path = "user://device.cfg";
    private static string _id;

    public static string Get()
    {
        if (_id is not null) return _id;

        var cfg = new ConfigFile();
        if (cfg.Load(Path) == Error.Ok)
        {
            // A missing key reads as an empty string, which fails the length check and leads to a
            // new id.
            var stored = (string)cfg.GetValue("device", "id", "");
            // The 32-character check matches what is written below: 16 bytes come out as 32 hex
            // characters.
            if (stored is { Length: 32 } && new Talvizo.Core.Protocol.ClientDevice(stored).IsWellFormed)
                return _id = stored;
        }

        var bytes = new byte[16];
        // The bytes come from a cryptographic generator so the id cannot be guessed from other
        // ids.
        System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);
        _id = Convert.ToHexString(bytes).ToLowerInvariant();
        cfg.SetValue("device", "id", _id);
        // The save result is ignored. If the save fails, this run still uses the new id, and the
        // next launch generates another one.
        cfg.Save(Path);
        return _id;
    }
}
