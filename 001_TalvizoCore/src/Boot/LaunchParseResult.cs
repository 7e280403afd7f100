namespace Talvizo.Core.Boot;

/// <summary>
/// The outcome of parsing the launch command line: the parsed configuration or a diagnostic.
/// <para>
/// <see cref="Options"/> being non-null is the success case the caller acts on; <see cref="Error"/> is a
/// diagnostic the caller reports.
/// </para>
/// </summary>
/// <param name="Options">The parsed configuration, or null when parsing failed.</param>
/// <param name="Error">A human-readable failure, or null on success.</param>
public readonly record struct LaunchParseResult(LaunchOptions? Options, string? Error)
{
    /// <summary>True when <see cref="Options"/> is present.</summary>
    public bool Ok => Options is not null;
}
