/*
 * Tells whether a purchase order already has a follow-up document. It returns true as soon as
 * either branch of the query yields a row.
 */
using Sagede.OfficeLine.Data;
using Sagede.OfficeLine.Engine;

namespace IxlaNo.Documents;

internal static class SagePurchaseOrderSuccessors
{
    internal static bool Exists(Mandant mandant, int orderId)
    {
        var connection = mandant.MainDevice.GenericConnection;
        var mandantParameter = connection.GetParameterPlaceholder("Mandant");
        var orderParameter = connection.GetParameterPlaceholder("BelID");
        // The first branch finds other documents whose ReferenzBelID is this order, excluding
        // Belegkennzeichen 'EPA'. The second finds item lines (PosType 1) of other documents that
        // share a positive VorPosID with this order's lines. Those lines count only when their
        // document type has a non-zero GGGeliefert, GGBerechnet or GGRetour.
        var command = connection.CreateCommand(
            GenericCommandType.SqlString,
            $@"
SELECT 1
FROM KHKEKBelege AS B
WHERE B.Mandant = {mandantParameter} AND B.ReferenzBelID = {orderParameter}
    AND B.BelID <> {orderParameter} AND B.Belegkennzeichen <> 'EPA'
UNION ALL
SELECT 1
FROM KHKEKBelegePositionen AS P
JOIN KHKEKBelegePositionen AS F ON F.Mandant = P.Mandant AND F.VorPosID = P.VorPosID AND F.BelID <> P.BelID
JOIN KHKEKBelege AS B ON B.Mandant = F.Mandant AND B.BelID = F.BelID
JOIN KHKEKBelegarten AS A ON A.Kennzeichen = B.Belegkennzeichen
WHERE P.Mandant = {mandantParameter} AND P.BelID = {orderParameter}
    AND P.VorPosID > 0 AND P.PosType = 1 AND F.PosType = 1
    AND (A.GGGeliefert <> 0 OR A.GGBerechnet <> 0 OR A.GGRetour <> 0)",
            false);
        command.AppendInParameter("Mandant", typeof(short), mandant.Id);
        command.AppendInParameter("BelID", typeof(int), orderId);
        using var reader = command.ExecuteReader();
        return reader.Read();
    }
}
