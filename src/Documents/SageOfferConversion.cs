/*
 * Helpers for turning an existing sales offer into an order. Lock update-locks the offer's
 * KHKVKBelege row until the surrounding transaction ends. Prepare checks that the offer can still
 * be converted and binds the order to it. IsPersisted later confirms that the stored offer shares
 * the order's process and has status Gedruckt or Angenommen.
 */
using Sagede.OfficeLine.Data;
using Sagede.OfficeLine.Engine;
using Sagede.OfficeLine.Wawi.BelegEngine;
using Sagede.OfficeLine.Wawi.Tools;

namespace IxlaNo.Documents;

internal static class SageOfferConversion
{
    internal static bool Lock(Mandant mandant, int handle)
    {
        var connection = mandant.MainDevice.GenericConnection;
        var command = connection.CreateSqlStringCommand(
            "SELECT BelID FROM KHKVKBelege WITH (UPDLOCK,HOLDLOCK) WHERE Mandant=@Mandant AND BelID=@Beleg",
            false);
        command.AppendInParameter("Mandant", typeof(short), mandant.Id);
        command.AppendInParameter("Beleg", typeof(int), handle);
        using var reader = command.ExecuteReader();
        return reader.Read();
    }

    /// <summary>
    /// Refuses offers that are already Gedruckt or Angenommen, offers that have a successor, and
    /// offers not stored as existing records.
    /// </summary>
    internal static bool Prepare(Beleg offer, Beleg order)
    {
        if (offer.VKAngebotsstatus is Angebotsstatus.Gedruckt
            or Angebotsstatus.Angenommen
            || offer.HatFolgebeleg
            || offer.Speicherstatus != BelegSpeicherstatus.Bestehend)
            return false;
        if (offer.VorgangsHandle > 0)
        {
            order.SetVorgangsHandle(offer.VorgangsHandle);
            // The handle is read back. If the order did not take the offer's process, conversion
            // is refused.
            if (order.VorgangsHandle != offer.VorgangsHandle)
                return false;
        }
        order.VKBelegHandleVorverkaufsbeleg = offer.Handle;
        return true;
    }

    internal static bool IsPersisted(Mandant mandant, Beleg order)
    {
        // Orders without a source offer pass unchecked.
        if (order.VKBelegHandleVorverkaufsbeleg <= 0)
            return true;
        using var offer = new Beleg(mandant, Erfassungsart.Verkauf, true);
        return order.VorgangsHandle > 0 && offer.Load(order.VKBelegHandleVorverkaufsbeleg)
               && offer.VorgangsHandle == order.VorgangsHandle
               && offer.VKAngebotsstatus is Angebotsstatus.Gedruckt or Angebotsstatus.Angenommen;
    }
}
