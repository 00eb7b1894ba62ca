/*
 * Exercises the LIST action of the keyed search service. It checks the keys each search returns,
 * how a where clause narrows the rows, that an extra account for one address leaves a contact
 * listed once, and how unknown search names and an account with an empty number are refused. Every
 * row-reading test goes through List, which stops the test unless the call succeeds and hands back
 * the result as a row set.
 */
using System;
using System.Linq;
using Sagede.Core.Data;
using Sagede.Shared.RealTimeData.Common;
using Xunit;

namespace IxlaNo.Tests
{
    /// <summary>The keyed searches over the plug-in's five data sources.</summary>
    public class SearchTests : HostTest
    {
        /// <summary>
        /// The where text is passed through unchanged, and null means no filter.
        /// </summary>
        DataContainerSet List(string resource, string where = null)
        {
            var result = Call("KeyedSearchService", "LIST", resource, where: where);
            // Asserting success before the cast makes a refused call fail the test on its status,
            // not on an invalid cast.
            Status(result, DataActionResultStatus.Success);
            return (DataContainerSet)result.Value;
        }

        [Theory]
        [InlineData("strArtikelsucheIxlaNo", "QTEwMDA=;MA==")]
        [InlineData("strAnsprechpartnersucheIxlaNo", "MQ==")]
        [InlineData("strLieferanschriftensucheIxlaNo", "NA==")]
        [InlineData("strPreislistensucheIxlaNo.Stamm", "Mg==")]
        [InlineData("strRechnungsadresssucheIxlaNo", "RDEwMDAy")]
        public void SearchListsItsRowsWithEncodedKeys(string resource, string key)
        {
            var rows = List(resource);
            // At least two rows shows that the search returns more than the one expected hit.
            Assert.True(rows.Count >= 2);
            Assert.Contains(rows, row => row.KeyValue == key);
        }

        [Fact]
        public void ContactIsListedOnceWithTheLowestAccountOfItsAddress()
        {
            // Adds a second account for address 1. Because Single must still find one row and its
            // account must stay D10000, the extra account neither duplicates the contact nor
            // displaces the account it already shows.
            Scalar("INSERT INTO KHKKontokorrent (Mandant, Kto, KtoArt, Adresse) VALUES (1, 'K70001', 'K', 1)");
            Assert.Equal("D10000", List("strAnsprechpartnersucheIxlaNo").Single(row => row.KeyValue == "MQ==")["Kto"]);
        }

        [Fact]
        public void InvoiceAddressHitIsReadByItsKey()
        {
            // The filter must leave exactly one hit. Its key goes unchanged to the invoice address
            // service, whose record must name D10001 as the billing account.
            var hit = List("strRechnungsadresssucheIxlaNo", "Kto = 'D10004'").Single();
            Assert.Equal("D10001", Ok("InvoiceAddressService", "GET", hit.KeyValue)["Rechnungskonto"]);
        }

        [Fact]
        public void WhereNarrowsTheList()
        {
            var rows = List("strArtikelsucheIxlaNo", "Artikelnummer = 'A2000' AND AuspraegungID > 0");
            // Ordinal sorting makes the check independent of the order in which the service
            // returns the rows.
            Assert.Equal(new[] { "QTIwMDA=;MQ==", "QTIwMDA=;Mg==" }, rows.Select(row => row.KeyValue).OrderBy(key => key, StringComparer.Ordinal));
        }

        [Fact]
        public void UnknownSearchIsNotFoundAndAnEmptyKeyFailsTheList()
        {
            Status(Call("KeyedSearchService", "LIST", "strKundensucheIxlaNo"), DataActionResultStatus.NotFound);
            // Search names are matched case-sensitively, so the lower-case spelling of a known
            // search is not found.
            Status(Call("KeyedSearchService", "LIST", "strartikelsucheixlano"), DataActionResultStatus.NotFound);
            // With an account whose number is empty, the whole list call throws instead of
            // returning a status.
            Scalar("INSERT INTO KHKKontokorrent (Mandant, Kto, KtoArt, Adresse, Rechnungsempfaenger) VALUES (1, '', 'D', 7, 'D10001')");
            Assert.Throws<InvalidOperationException>(() => Call("KeyedSearchService", "LIST", "strRechnungsadresssucheIxlaNo"));
        }
    }
}
