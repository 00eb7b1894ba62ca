using System;
using System.Globalization;
using System.Linq;
using Sagede.OfficeLine.Data;
using Sagede.OfficeLine.Wawi.BelegEngine;
using Sagede.OfficeLine.Wawi.Tools;

namespace IxlaNo.Documents
{
    internal static class SageOfferConversion
    {
        /// <summary>
        /// UPDLOCK with HOLDLOCK keeps the offer row locked until the caller's transaction ends, so
        /// concurrent conversions of one offer queue up. Returns false if the offer does not exist
        /// for this client.
        /// </summary>
        internal static bool Lock(Sagede.OfficeLine.Engine.Mandant mandant, int handle)
        {
            IGenericConnection connection = mandant.MainDevice.GenericConnection;
            IGenericCommand command = connection.CreateSqlStringCommand("SELECT BelID FROM KHKVKBelege WITH (UPDLOCK,HOLDLOCK) WHERE Mandant=@Mandant AND BelID=@Beleg", false);
            command.AppendInParameter("Mandant", typeof(short), mandant.Id);
            command.AppendInParameter("Beleg", typeof(int), handle);
            using IGenericReader reader = command.ExecuteReader();
            return reader.Read();
        }

        internal static bool Prepare(Beleg offer, Beleg order)
        {
            // Only a saved offer that is neither confirmed nor ordered and has no successor may be
            // converted.
            if (offer.VKAngebotsstatus == Angebotsstatus.Confirmed || offer.VKAngebotsstatus == Angebotsstatus.Ordered || offer.HatFolgebeleg || offer.Speicherstatus != BelegSpeicherstatus.Saved) return false;
            // The order joins the offer's process. If the handle does not take, the conversion is
            // refused.
            if (offer.VorgangsHandle > 0) { order.SetVorgangsHandle(offer.VorgangsHandle); if (order.VorgangsHandle != offer.VorgangsHandle) return false; }
            order.VKBelegHandleVorverkaufsbeleg = offer.Handle;
            return true;
        }

        internal static bool IsPersisted(Sagede.OfficeLine.Engine.Mandant mandant, Beleg order)
        {
            // Orders not created from an offer always count as persisted. Otherwise the offer must
            // load, share the order's process and show Confirmed or Ordered.
            if (order.VKBelegHandleVorverkaufsbeleg <= 0) return true;
            using Beleg source = new(mandant, Erfassungsart.VKAngebot, true);
            return order.VorgangsHandle > 0 && source.Load(order.VKBelegHandleVorverkaufsbeleg) && source.VorgangsHandle == order.VorgangsHandle && (source.VKAngebotsstatus == Angebotsstatus.Confirmed || source.VKAngebotsstatus == Angebotsstatus.Ordered);
        }
    }

    internal static class SagePurchaseOrderSuccessors
    {
        /// <summary>
        /// True if another purchase document (not of kind EPA) references this order. Also true if
        /// another document shares a predecessor item position and its kind counts as delivered,
        /// billed or returned.
        /// </summary>
        internal static bool Exists(Sagede.OfficeLine.Engine.Mandant mandant, int orderId)
        {
            IGenericConnection connection = mandant.MainDevice.GenericConnection;
            string mandantParameter = connection.GetParameterPlaceholder("Mandant");
            string beleg = connection.GetParameterPlaceholder("BelID");
            IGenericCommand command = connection.CreateCommand(GenericCommandType.Sql, $@"
SELECT 1
FROM KHKEKBelege AS B
WHERE B.Mandant = {mandantParameter} AND B.ReferenzBelID = {beleg}
    AND B.BelID <> {beleg} AND B.Belegkennzeichen <> 'EPA'
UNION ALL
SELECT 1
FROM KHKEKBelegePositionen AS P
JOIN KHKEKBelegePositionen AS F ON F.Mandant = P.Mandant AND F.VorPosID = P.VorPosID AND F.BelID <> P.BelID
JOIN KHKEKBelege AS B ON B.Mandant = F.Mandant AND B.BelID = F.BelID
JOIN KHKEKBelegarten AS A ON A.Kennzeichen = B.Belegkennzeichen
WHERE P.Mandant = {mandantParameter} AND P.BelID = {beleg}
    AND P.VorPosID > 0 AND P.PosType = 1 AND F.PosType = 1
    AND (A.GGGeliefert <> 0 OR A.GGBerechnet <> 0 OR A.GGRetour <> 0)",
                false);
            command.AppendInParameter("Mandant", typeof(short), mandant.Id);
            command.AppendInParameter("BelID", typeof(int), orderId);
            using IGenericReader reader = command.ExecuteReader();
            return reader.Read();
        }
    }

    internal static class SagePurchaseOrderConfirmation
    {
        internal static DateTime? ConfirmedDate(BelegPosition position)
        {
            // A date is reported only once an original delivery date was kept, which
            // SetConfirmedDate does first.
            return Sagede.Core.Tools.DateTimeHelper.IsValidDate(position.EKAlterLiefertermin) && Sagede.Core.Tools.DateTimeHelper.IsValidDate(position.Liefertermin)
                ? position.Liefertermin.Date
                : null;
        }

        internal static void SetConfirmedDate(BelegPosition position, DateTime date)
        {
            // The first confirmation saves the previous delivery date, or the confirmed date if
            // there was none, as the old date. Later confirmations leave it unchanged.
            if (!Sagede.Core.Tools.DateTimeHelper.IsValidDate(position.EKAlterLiefertermin))
                position.EKAlterLiefertermin = Sagede.Core.Tools.DateTimeHelper.IsValidDate(position.Liefertermin)
                    ? position.Liefertermin.Date
                    : date.Date;
            position.EKBestaetigterTermin = date.Date;
            position.Liefertermin = date.Date;
            // The delivery week is recomputed by DIN 1355 so it matches the new date.
            position.Lieferwoche = Sagede.Core.Tools.CalendarWeekDIN1355.FromDate(date).ToInt32;
            position.EKHatLieferavis = true;
        }

        /// <summary>
        /// Null means no number. Otherwise 1 to 35 characters after trimming.
        /// </summary>
        internal static bool IsValidNumber(string number) => number == null || (number.Trim().Length > 0 && number.Trim().Length <= 35);

        internal static string ReadNumber(Beleg document) => document.Kennzeichen == "EBB" && !IsLegacyWorkflowReference(document) ? document.Referenznummer : null;

        internal static void SetNumber(Beleg document, string number)
        {
            // number must not be null here.
            number = number.Trim();
            if (string.Equals(document.Referenznummer, number, StringComparison.Ordinal))
                return;
            // The legacy reference is packed into Referenzzeichen before it is overwritten. 64 hex
            // characters give 32 bytes, which is 44 Base64 characters, so the result is 33 + 1 +
            // 44 = 78 characters.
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
            // "WMCP-" plus 28 hex digits, on an EBB with a reference document and a 64-hex-digit
            // fingerprint.
            return document.Kennzeichen == "EBB" && document.HandleReferenzbeleg > 0
                && reference != null && reference.Length == 33 && reference.StartsWith("WMCP-", StringComparison.Ordinal) && reference.Skip(5).All(Uri.IsHexDigit)
                && fingerprint != null && fingerprint.Length == 64 && fingerprint.All(Uri.IsHexDigit);
        }
    }
}
