/*
 * Formats with the invariant culture, so output ignores the machine's locale.
 */
using System.Globalization;

namespace GallaTor.Extensions;

public static class StringExtensions {
    public static string ToFormat(this string format, params object[] args) => string.Format(CultureInfo.InvariantCulture, format, args);
}
