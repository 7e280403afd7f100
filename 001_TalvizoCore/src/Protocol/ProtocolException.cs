namespace Talvizo.Core.Protocol;

/// <summary>
/// Thrown when a peer sends bytes that do not follow the protocol.
/// </summary>
public sealed class ProtocolException : Exception
{
    /// <summary>
    /// Decoders throw this for malformed input, so a caller can reject that peer's data without
    /// guessing the cause.
    /// </summary>
    public ProtocolException(string message) : base(message) { }
}
