/*
 * Two client report kinds are numbered from 1, so 0 names neither kind.
 */
namespace Talvizo.Core.Protocol;

public enum ClientReportKind : byte
{
    Crash = 1,
    Performance = 2,
}
