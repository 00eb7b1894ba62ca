/*
 * Reads and writes supplier confirmation data on purchase documents: a confirmed delivery date on
 * positions and a confirmation number held in Referenznummer of EBB documents. When a new number
 * replaces a legacy workflow reference, SetNumber first packs that reference and its fingerprint
 * into Referenzzeichen.
 */
using System;
using System.Globalization;
using System.Linq;
using Sagede.OfficeLine.Data;
using Sagede.OfficeLine.Wawi.BelegEngine;
using Sagede.OfficeLine.Wawi.Tools;

namespace IxlaNo.Documents
{
    internal static class SagePurchaseOrderConfirmation
    {
        internal static DateTime? ConfirmedDate(BelegPosition position)
        {
            // A date counts as confirmed only when an original delivery date is stored and the
            // current delivery date is valid.
            return Sagede.Core.Tools.DateTimeHelper.IsValidDate(position.EKAlterLiefertermin) && Sagede.Core.Tools.DateTimeHelper.IsValidDate(position.Liefertermin)
                ? position.Liefertermin.Date
                : null;
        }

        internal static void SetConfirmedDate(BelegPosition position, DateTime date)
        {
            // The first original date survives later confirmations; with no valid delivery date,
            // the new date itself is stored.
            if (!Sagede.Core.Tools.DateTimeHelper.IsValidDate(position.EKAlterLiefertermin))
                position.EKAlterLiefertermin = Sagede.Core.Tools.DateTimeHelper.IsValidDate(position.Liefertermin)
                    ? position.Liefertermin.Date
                    : date.Date;
            position.EKBestaetigterTermin = date.Date;
            position.Liefertermin = date.Date;
            position.Lieferwoche = Sagede.Core.Tools.CalendarWeekDIN1355.FromDate(date).ToInt32;
            position.EKHatLieferavis = true;
        }

        /// <summary>
        /// Null is accepted; otherwise the trimmed number must have 1 to 35 characters.
        /// </summary>
        internal static bool IsValidNumber(string number) => number == null || (number.Trim().Length > 0 && number.Trim().Length <= 35);

        /// <summary>
        /// Legacy workflow references are never reported as confirmation numbers.
        /// </summary>
        internal static string ReadNumber(Beleg document) => document.Kennzeichen == "EBB" && !IsLegacyWorkflowReference(document) ? document.Referenznummer : null;

        internal static void SetNumber(Beleg document, string number)
        {
            number = number.Trim();
            if (string.Equals(document.Referenznummer, number, StringComparison.Ordinal))
                return;
            // The old reference and its fingerprint are packed into Referenzzeichen before
            // Referenznummer is overwritten.
            if (IsLegacyWorkflowReference(document))
                document.Referenzzeichen = PackedWorkflowReference(document.Referenznummer, document.Referenzzeichen);
            document.Referenznummer = number;
        }

        internal static string PackedWorkflowReference(string reference, string fingerprint)
        {
            var digest = new byte[32];
            for (var i = 0; i < digest.Length; i++)
                digest[i] = byte.Parse(fingerprint.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return reference + ":" + Convert.ToBase64String(digest);
        }

        private static bool IsLegacyWorkflowReference(Beleg document)
        {
            string reference = document.Referenznummer, fingerprint = document.Referenzzeichen;
            // A 33-character WMCP- reference has 28 hex digits after the prefix, and the
            // fingerprint must be 64 hex digits.
            return document.Kennzeichen == "EBB" && document.HandleReferenzbeleg > 0
                && reference != null && reference.Length == 33 && reference.StartsWith("WMCP-", StringComparison.Ordinal) && reference.Skip(5).All(Uri.IsHexDigit)
                && fingerprint != null && fingerprint.Length == 64 && fingerprint.All(Uri.IsHexDigit);
        }
    }
}
