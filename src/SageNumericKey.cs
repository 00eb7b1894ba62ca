/*
 * Reads a document key given as digits or as Base64 of digits and accepts only positive int
 * values.
 */
using System;
using System.Globalization;
using System.Text;

namespace IxlaNo
{
    /// <summary>Akzeptiert eine lesbare positive Zahl oder deren Base64-kodierte Form.</summary>
    internal static class SageNumericKey
    {
        public static bool TryRead(string value, out int handle)
        {
            handle = 0;
            if (string.IsNullOrWhiteSpace(value)) return false;
            // Strips whitespace and single quotes and drops everything after the first ";", e.g.
            // "'42;x'" gives "42".
            string candidate = value.Trim().Trim('\'').Split(';')[0];
            if (TryPositiveInt(candidate, out handle)) return true;
            // Base64 "NDI=" decodes to "42".
            try { return TryPositiveInt(Encoding.UTF8.GetString(Convert.FromBase64String(candidate)), out handle); }
            catch (FormatException) { return false; }
        }

        static bool TryPositiveInt(string value, out int handle)
        {
            // NumberStyles.None rejects signs, spaces and separators, and zero fails.
            return int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out handle) && handle > 0;
        }
    }
}
