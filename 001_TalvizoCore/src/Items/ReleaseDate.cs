using System.Text.RegularExpressions;

namespace Talvizo.Core.Items;

/// <summary>
/// A release name carries a date, and that date is how anyone reading it tells
/// one cut apart from the last. A date the client can't place is refused.
/// </summary>
public static partial class ReleaseDate
{
    // RFC 3339 profile, deliberately not every RFC 3339 string: a name another writer
    // could spell two ways would let two clients read two different cuts out of one
    // name. A point that doesn't match this format is refused rather than rounded, and
    // the instant parse uses the invariant culture for the same reason.
    [GeneratedRegex(@"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}(:\d{2})?(Z|[+-]\d{2}:\d{2})$")]
    private static partial Regex Shape();

    public static bool TryParse(string? text, out DateTimeOffset at)
    {
        // The out value is default on every failure path.
        at = default;
        // The shape check runs first, so the lenient parser only ever sees the one accepted form.
        // Seconds are optional, and the offset must be Z or ±hh:mm.
        return text is not null && Shape().IsMatch(text)
            && DateTimeOffset.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out at);
    }
}
