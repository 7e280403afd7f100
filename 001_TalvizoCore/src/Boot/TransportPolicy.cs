using System.Net;

namespace Talvizo.Core.Boot;

/// <summary>Talvizo's transport rules: the client connects with plain ws:// only to loopback and wss://
/// everywhere else.</summary>
public static class TransportPolicy
{
    /// <summary>True if the client may connect to <paramref name="url"/>; <paramref name="reason"/> explains a refusal.</summary>
    public static bool IsAllowedClientUrl(string url, out string? reason)
    {
        // Relative or malformed text fails here before any scheme check.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            reason = "not a valid URL";
            return false;
        }

        // wss is allowed for any host; only plain ws is limited to loopback.
        if (uri.Scheme == "wss")
        {
            reason = null;
            return true;
        }

        if (uri.Scheme != "ws")
        {
            reason = "scheme must be ws:// or wss://";
            return false;
        }

        // Uri.Host keeps brackets around IPv6 literals, which IsLoopback trims before parsing.
        if (!IsLoopback(uri.Host))
        {
            reason = "plain ws:// is only allowed to localhost; use wss:// for other hosts";
            return false;
        }

        reason = null;
        return true;
    }

    /// <summary>True for localhost or a loopback IP literal (brackets allowed for IPv6 hosts).</summary>
    public static bool IsLoopback(string host) =>
        host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
        (IPAddress.TryParse(host.Trim('[', ']'), out var address) && IPAddress.IsLoopback(address));
}
