/*
 * Takes sales offers over into orders and books call-offs against sales framework contracts, all
 * through the sales document service. CallOff builds a one-line order body for a given article,
 * variant, quantity and contract. The tests check the stored contract bookings and offer status,
 * and the theory lists the call-offs that must be refused.
 */
using Sagede.Core.Data;
using Sagede.Shared.RealTimeData.Common;
using Xunit;

namespace IxlaNo.Tests
{
    /// <summary>Offer conversion and sales framework contract call-offs in DocumentService.</summary>
    public class OfferAndContractTests : HostTest
    {
        /// <summary>
        /// extra is put straight after the contract handle, so it must start with a comma. kind is
        /// the Kennzeichen, VVA unless given.
        /// </summary>
        static string CallOff(string article, int variant, decimal quantity, int contract, string extra = "", string kind = "VVA") =>
            "{\"Kennzeichen\":\"" + kind + "\",\"A0Konto\":\"D10000\",\"Belegdatum\":\"2026-12-10\",\"Positionen\":[{\"Artikelnummer\":\"" + article + "\",\"AuspraegungsHandle\":" + variant +
            ",\"Menge\":" + quantity + ",\"RahmenvertragsHandle\":" + contract + extra + "}]}";

        [Fact]
        public void OfferIsConvertedIntoAnOrderOnce()
        {
            // Offer 1 is taken over with its two lines. The offer's status becomes 2, and the
            // order joins the offer's VorID.
            var order = Ok("SalesDocumentService", "POST", body: "{\"Kennzeichen\":\"VVA\",\"A0Konto\":\"D10000\",\"ReferenzBelegHandle\":1}");
            Assert.Equal(2, ((DataContainerSet)order["Positionen"]).Count);
            Assert.Equal((short)2, Scalar("SELECT Angebotsstatus FROM KHKVKBelege WHERE BelID=1"));
            Assert.Equal(Scalar("SELECT VorID FROM KHKVKBelege WHERE BelID=$1", order["Handle"]), Scalar("SELECT VorID FROM KHKVKBelege WHERE BelID=1"));
            // A second takeover of the same offer is refused, even with another Kennzeichen.
            Status(Call("SalesDocumentService", "POST", body: "{\"Kennzeichen\":\"VSS\",\"A0Konto\":\"D10000\",\"ReferenzBelegHandle\":1}"),
                DataActionResultStatus.ValidationFailed, "bereits übernommen");
        }

        [Fact]
        public void CallOffOnAPlanPositionTakesTheContractPriceAndIsLinked()
        {
            // Plan position 1 of contract 1 supplies a price of 10.00 and a discount of 5. The
            // call-off of 5 is then booked to that position.
            var line = ((DataContainerSet)Ok("SalesDocumentService", "POST", body: CallOff("A2000", 1, 5, 1, ",\"RahmenvertragPositionsHandle\":1"))["Positionen"])[0];
            Assert.Equal(new object[] { 5m, 10.00m, 5m, 1 }, new[] { line["Menge"], line["Einzelpreis"], line["Rabatt"], line["RahmenvertragPositionsHandle"] });
            Assert.Equal(5m, Scalar("SELECT Menge FROM KHKRahmenvertragPosVorgaenge WHERE RavPosId=1"));
        }

        [Fact]
        public void CallOffWithoutAPlanPositionIsBookedOnANewContractPosition()
        {
            // Without a plan position the line reports handle 0, and one new PosType 1 position of
            // contract 1 gets the booking of 5.
            var line = ((DataContainerSet)Ok("SalesDocumentService", "POST", body: CallOff("A2000", 1, 5, 1))["Positionen"])[0];
            Assert.Equal(0, line["RahmenvertragPositionsHandle"]);
            Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM KHKRahmenvertragPositionen P JOIN KHKRahmenvertragPosVorgaenge V ON V.RavPosId=P.RavPosId WHERE P.RahmenId=1 AND P.PosType=1 AND V.Menge=5"));
        }

        [Fact]
        public void CallOffMayExceedAnExceedableContract()
        {
            // 50 pieces on contract 2 pass without error, which makes contract 2 one that may be
            // exceeded.
            Ok("SalesDocumentService", "POST", body: CallOff("A1000", 0, 50, 2));
        }

        [Theory]
        [InlineData("A2000", 1, 9, 1, ",\"RahmenvertragPositionsHandle\":1", "VVA", "überschreitet die offene Menge")]
        [InlineData("A2000", 1, 31, 1, "", "VVA", "überschreitet die offene Menge")]
        [InlineData("A2000", 1, 2, 1, ",\"Einzelpreis\":9.5", "VVA", "Der angegebene Einzelpreis weicht vom")]
        [InlineData("A2000", 1, 2, 99, "", "VVA", "im aktuellen Mandanten nicht gefunden")]
        [InlineData("A2000", 1, 0, 1, "", "VVA", "positive Menge erforderlich")]
        [InlineData("A2000", 1, 2, 1, "", "VPA", "einen Verkaufsauftrag und die")]
        [InlineData("A1000", 0, 2, 1, "", "VVA", "müssen zu Kunde, Artikel, Variante")]
        public void CallOffIsRefused(string article, int variant, int quantity, int contract, string extra, string kind, string message)
        {
            Status(Call("SalesDocumentService", "POST", body: CallOff(article, variant, quantity, contract, extra, kind)), DataActionResultStatus.ValidationFailed, message);
        }
    }
}
