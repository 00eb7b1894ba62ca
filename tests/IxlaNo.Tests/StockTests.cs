/*
 * Drives the warehouse transfer and stock preview services. It traces how a transfer of A1000
 * draws on storage rows and how a reverse transfer restores them, checks that repeating the same
 * AufrufId replays the first result, that a validate-only run books nothing, that each refusal
 * carries its status and message, and that the preview figures hold. Refusal cases reuse one base
 * request body and override single fields.
 */
using Sagede.Shared.RealTimeData.Common;
using Xunit;

namespace IxlaNo.Tests
{
    /// <summary>Transfers between storage places and the stock preview, on the stock engine stand-in.</summary>
    public class StockTests : HostTest
    {
        /// <summary>
        /// A transfer of 10 A1000 from place 101 to place 102. AufrufId is the key by which a
        /// repeated request is recognised.
        /// </summary>
        const string Transfer = "{\"QuellPlatzID\":101,\"ZielPlatzID\":102,\"Artikelnummer\":\"A1000\",\"Menge\":10,\"AufrufId\":\"T-1\"}";

        [Fact]
        public void TransferTakesTheOldestRowsFirstAndMovesTheBalances()
        {
            var result = Ok("WarehouseTransferService", "POST", body: Transfer);
            // Two bookings mean the 10 came from two source rows.
            Assert.Equal(2L, System.Convert.ToInt64(result["AnzahlBuchungen"]));
            // The source falls from 12 to 2 and the target rises from 5 to 15.
            Assert.Equal(new object[] { 12m, 2m, 5m, 15m }, new[] { result["QuellbestandVorher"], result["QuellbestandNachher"], result["ZielbestandVorher"], result["ZielbestandNachher"] });
            // The oldest source row held 4 and was emptied. Row 2 held 8, gave up 6 and keeps 2,
            // so 4 + 6 = 10.
            Assert.Equal(2m, Scalar("SELECT Bestand FROM KHKLagerplatzbestaende WHERE BestandsID=2"));
            // Moved back, each quantity returns to the row of its own receipt and price.
            Ok("WarehouseTransferService", "POST", body: "{\"QuellPlatzID\":102,\"ZielPlatzID\":101,\"Artikelnummer\":\"A1000\",\"Menge\":10,\"AufrufId\":\"T-2\"}");
            // After the move back, place 101 again holds 4 in Z1 and 8 in Z2, the original 12, and
            // 102 holds its original 5 in Z3. Rows are listed by place and then by receipt date.
            Assert.Equal("101 Z1 4, 101 Z2 8, 102 Z3 5", Scalar(@"SELECT string_agg(PlatzID || ' ' || Zugangskennung || ' ' || Bestand::int, ', ' ORDER BY PlatzID, Eingangsdatum)
                FROM KHKLagerplatzbestaende WHERE Artikelnummer='A1000' AND Bestand>0"));
        }

        [Fact]
        public void SameAufrufIdReplaysTheFirstResultAndBooksNothing()
        {
            var first = Ok("WarehouseTransferService", "POST", body: Transfer);
            var again = Ok("WarehouseTransferService", "POST", body: Transfer);
            Assert.Equal(true, again["Wiederholung"]);
            Assert.Equal(first["JobID"], again["JobID"]);
            // Only the first call's two bookings exist, so the replay wrote nothing.
            Assert.Equal(2L, Scalar("SELECT COUNT(*) FROM KHKLagerplatzbuchungen"));
            // The same AufrufId with a different quantity is refused rather than replayed.
            Status(Call("WarehouseTransferService", "POST", body: Transfer.Replace("\"Menge\":10", "\"Menge\":2")), DataActionResultStatus.Conflict, "REQUEST_ID_ALREADY_USED");
        }

        [Fact]
        public void DryRunBooksNothing()
        {
            // A validate-only run reports JobID 0, and no booking rows are written.
            Assert.Equal(0, Ok("WarehouseTransferService", "POST", body: Transfer, validate: true)["JobID"]);
            Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM KHKLagerplatzbuchungen"));
        }

        [Theory]
        [InlineData("\"Menge\":20,\"AufrufId\":\"a\"", "demo", DataActionResultStatus.Conflict, "INSUFFICIENT_STOCK")]
        [InlineData("\"ZielPlatzID\":103,\"AufrufId\":\"b\"", "demo", DataActionResultStatus.Conflict, "LOCATION_NOT_AVAILABLE")]
        [InlineData("\"Artikelnummer\":\"A4000\",\"Menge\":1,\"AufrufId\":\"d\"", "demo", DataActionResultStatus.Conflict, "TRACKING_REQUIRED")]
        [InlineData("\"Menge\":1.255,\"AufrufId\":\"e\"", "demo", DataActionResultStatus.ValidationFailed, "Nachkommastellen")]
        [InlineData("\"ZielPlatzID\":101,\"AufrufId\":\"f\"", "demo", DataActionResultStatus.ValidationFailed, "zwei verschiedene")]
        [InlineData("\"Artikelnummer\":\"X9\",\"AufrufId\":\"g\"", "demo", DataActionResultStatus.NotFound, null)]
        [InlineData("\"AufrufId\":\"h\"", "gast", DataActionResultStatus.Forbidden, "Lagerbuchung")]
        public void TransferIsRefused(string change, string user, DataActionResultStatus status, string message)
        {
            // Later fields of the same name win in the parsed body.
            Status(Call("WarehouseTransferService", "POST", body: Transfer.TrimEnd('}') + "," + change + "}", user: user), status, message);
        }

        [Fact]
        public void StockPreviewReportsStockUnitsExpectedAndReservedQuantities()
        {
            var preview = Ok("StockPreview", "POST", body: "{\"Artikelnummer\":\"A1000\"}");
            // Available stock of 11 is the total of 17 less the 6 reserved. The 4 expected units
            // do not enter it.
            Assert.Equal(new object[] { 17m, 11m, "Stk", "Stk", 4m, 6m }, new[] { preview["Bestand"], preview["VerfuegbarerBestand"],
                preview["Basismengeneinheit"], preview["Lagermengeneinheit"], preview["ErwarteteMenge"], preview["ReservierteMenge"] });
        }

        [Fact]
        public void StockPreviewRefusesUnknownAndMissingArticles()
        {
            Status(Call("StockPreview", "POST", body: "{\"Artikelnummer\":\"X9\"}"), DataActionResultStatus.NotFound);
            // A body with no Artikelnummer fails validation before any lookup.
            Status(Call("StockPreview", "POST", body: "{\"AuspraegungID\":0}"), DataActionResultStatus.ValidationFailed, "Artikelnummer und Ausprägung");
        }
    }
}
