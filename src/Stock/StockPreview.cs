/*
 * Answers a POST with a stock snapshot for one article variant. Stock and available stock come
 * from KHKArtikelVarianten and the units from KHKArtikel. The query also computes an expected
 * inbound quantity, and the LagerplatzBuchung engine supplies the summed reservations. Create does
 * all the work; the other actions refuse or return NotFound.
 */
using System;
using Sagede.Core.Data;
using Sagede.OfficeLine.Data;
using Sagede.OfficeLine.Engine;
using Sagede.OfficeLine.Wawi.LagerEngine;
using Sagede.OfficeLine.Shared.RealTimeData;
using Sagede.Shared.RealTimeData.Common;
using System.Globalization;

namespace IxlaNo.Stock;

public sealed class StockPreview : DataServiceBase
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// Requires a non-blank Artikelnummer. AuspraegungID defaults to 0 when absent and must not be
    /// negative. The result is NotFound when no variant row exists in this mandant.
    /// </summary>
    public override DataActionResult<DataContainer> Create(DataActionRequest<DataContainer> request)
    {
        var data = request?.Data;
        var article = data?.GetValue<string>("Artikelnummer");
        var variant = data != null && data.ContainsField("AuspraegungID") ? data.GetValue<int>("AuspraegungID") : 0;
        if (string.IsNullOrWhiteSpace(article) || variant < 0)
            return DataActionResult.ValidationFailed<DataContainer>("Artikelnummer und Ausprägung sind erforderlich.");

        var connection = Mandant.MainDevice.GenericConnection;
        // Erwartet sums ordered minus delivered plus returned over open purchase process lines of
        // the same article and variant. Only lines where neither the process nor the line has
        // GGErfuellt set count, and only when the sum is positive: 10 ordered, 7 delivered and 2
        // returned give 5. COALESCE gives 0 when there are no such lines. The placeholders are
        // parameter markers, so values are not spliced in as text.
        var sql = string.Format(Invariant, @"
SELECT V.Lagerbestand, V.LagerbestandVerfuegbar, A.Basismengeneinheit, A.Lagermengeneinheit,
       COALESCE((SELECT SUM(ISNULL(P.GGBestellt,0)-ISNULL(P.GGGeliefert,0)+ISNULL(P.GGRetour,0))
                 FROM KHKEKVorgaengePositionen P
                 INNER JOIN KHKEKVorgaenge K ON K.Mandant=P.Mandant AND K.VorID=P.VorID
                 WHERE P.Mandant=V.Mandant AND P.Artikelnummer=V.Artikelnummer AND P.AuspraegungID=V.AuspraegungID
                   AND ISNULL(K.GGErfuellt,0)=0 AND ISNULL(P.GGErfuellt,0)=0
                   AND ISNULL(P.GGBestellt,0)-ISNULL(P.GGGeliefert,0)+ISNULL(P.GGRetour,0)>0),0) AS Erwartet
FROM KHKArtikelVarianten V
INNER JOIN KHKArtikel A ON A.Mandant=V.Mandant AND A.Artikelnummer=V.Artikelnummer
WHERE V.Mandant={2} AND V.Artikelnummer={0} AND V.AuspraegungID={1}",
            connection.GetParameterPlaceholder("Artikel"),
            connection.GetParameterPlaceholder("Variante"),
            connection.GetParameterPlaceholder("Mandant"));
        var command = connection.CreateCommand(GenericCommandType.SqlString, sql, false);
        command.AppendInParameter("Mandant", typeof(short), Mandant.Id);
        command.AppendInParameter("Artikel", typeof(string), article);
        command.AppendInParameter("Variante", typeof(int), variant);

        var result = new DataContainer();
        using (var reader = command.ExecuteReader())
        {
            if (!reader.Read())
                return DataActionResult.NotFound<DataContainer>();
            result["Artikelnummer"] = article;
            result["AuspraegungID"] = variant;
            result["Bestand"] = reader["Lagerbestand"];
            result["VerfuegbarerBestand"] = reader["LagerbestandVerfuegbar"];
            result["Basismengeneinheit"] = reader["Basismengeneinheit"];
            result["Lagermengeneinheit"] = reader["Lagermengeneinheit"];
            result["ErwarteteMenge"] = reader["Erwartet"];
        }

        // The checked cast throws OverflowException instead of wrapping when ApplicationYear does
        // not fit in a short.
        var booking = new LagerplatzBuchung(Mandant, ApplicationDate, checked((short)ApplicationYear));
        // Declared outside the try so finally can close the recordset on every path.
        IGenericRecordset? reservations = null;
        try
        {
            // The engine fills the recordset through ref. If it stays null, the reserved amount is
            // 0.
            booking.GetReservierteMengen(article, variant, ref reservations);
            decimal reserved = 0m;
            if (reservations != null)
                while (!reservations.EOF)
                {
                    // Each row adds its reservierteMenge: rows of 3 and 1.5 give 4.5.
                    reserved += Convert.ToDecimal(reservations["reservierteMenge"], Invariant);
                    reservations.MoveNext();
                }
            result["ReservierteMenge"] = reserved;
            return DataActionResult.Succeeded(result);
        }
        finally { reservations?.Close(); }
    }

    public override DataActionResult<DataContainer> GetItem(DataActionRequest request) => DataActionResult.NotFound<DataContainer>();
    public override DataActionResult<DataContainerSet> GetList(DataActionRequest request) => DataActionResult.NotFound<DataContainerSet>();
    /// <summary>
    /// Update and Delete refuse and point the caller to POST, the only action that computes a
    /// result.
    /// </summary>
    public override DataActionResult<DataContainer> Update(DataActionRequest<DataContainer> request) => DataActionResult.Forbidden<DataContainer>("Dieser Endpunkt akzeptiert POST.");
    public override DataActionResult Delete(DataActionRequest request) => DataActionResult.Forbidden("Dieser Endpunkt akzeptiert POST.");
    public override DataServiceExecuteResponse Execute(DataServiceExecuteRequest request) => throw new NotSupportedException();
}
