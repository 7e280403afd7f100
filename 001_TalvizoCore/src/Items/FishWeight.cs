using System.Globalization;

namespace Talvizo.Core.Items;

// Weight is hundredths of a pound; this turns it into the text a player reads.
// Below ten pounds it keeps a second decimal when there is one, above that one decimal.
public static class FishWeight
{
    public static string Format(int hundredths)
    {
        var lb = hundredths / 100.0;
        // E.g. 250 gives "2.5 lb", 255 "2.55 lb", 1255 "12.6 lb".
        return lb.ToString(hundredths < 1000 ? "0.0#" : "0.0"
             , CultureInfo.InvariantCulture) + " lb";
    }
}
