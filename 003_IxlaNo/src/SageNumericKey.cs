using System;
using System.Text;

namespace IxlaNo;
internal static class SageNumericKey
{
    /// <summary>
    /// Accepts a positive integer that may be quoted and followed by ";subkey", given plainly or as
    /// base64 of its UTF-8 digits. For example, "'42;x'" → 42 and "NDI=" → 42.
    /// </summary>
    public static bool TryRead(string? value, out int handle)
    {
        handle = 0;
        if (string.IsNullOrWhiteSpace(value)) return false;
        // Trim adapter quoting and subkey suffix before attempting base64.
        var raw = value.Trim().Trim('\'').Split(';')[0];
        if (TryPositiveInt(raw, out handle)) return true;
        try { return TryPositiveInt(Encoding.UTF8.GetString(Convert.FromBase64String(raw)), out handle); }
        catch (FormatException) { return false; }
    }

    /// <summary>
    /// NumberStyles.None rejects signs, spaces and separators, and 0 fails the handle &gt; 0 check.
    /// </summary>
    private static bool TryPositiveInt(string value, out int handle) =>
        int.TryParse(value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out handle)
        && handle > 0;
}
