/*
 * Sends JSON bodies to the sales and purchase document services, the sales order action service
 * and the price service. The replies' amounts, line kinds, addresses and units are compared with
 * values fixed by the test database. SalesOrder and PurchaseOrder are shared request bodies, and
 * PdfTests reuses SalesOrder. Several tests chain calls, feeding the Handle or BelID of a POST
 * reply into a later PUT, POST or SQL check, so the order of steps inside a test matters. The two
 * theories list input the services must refuse and calls user gast may not make.
 */
using System.Linq;
using Sagede.Core.Data;
using Sagede.Shared.RealTimeData.Common;
using Xunit;

namespace IxlaNo.Tests
{
    /// <summary>Sales and purchase documents, sales order changes and the price lookup, on the document engine stand-in.</summary>
    public class DocumentTests : HostTest
    {
        /// <summary>
        /// SalesOrder mixes every line kind. It has a group header, an article booked to stock
        /// place 101, an article variant with its own unit price, a subtotal with a discount of 10,
        /// and a free text. A1AdressNummer 4 selects a delivery address while A1Name2 overrides one
        /// of its fields, and A2Konto names a second account.
        /// </summary>
        internal const string SalesOrder = @"{""Kennzeichen"":""VVA"",""A0Konto"":""D10000"",""Belegdatum"":""2026-12-10"",""Projektnummer"":""P100"",""ZKDBezeichnung"":""30 Tage netto"",
            ""A1AdressNummer"":4,""A1Name2"":""Tor 3"",""A2Konto"":""D10001"",""Referenznummer"":""K-4711"",""CustomFields"":[{""Name"":""USER_Kampagne"",""Value"":""Winter""}],""Positionen"":[
            {""Typ"":""Gruppe"",""Bezeichnung"":""Kleinteile""},{""Artikelnummer"":""A1000"",""Menge"":20,""Lager"":[{""PlatzId"":101,""Menge"":20}]},
            {""Artikelnummer"":""A2000"",""AuspraegungsHandle"":2,""Menge"":3,""Einzelpreis"":12},{""Typ"":""Zwischensumme"",""Bezeichnung"":""Summe"",""Rabatt"":10},
            {""Typ"":""Text"",""Bezeichnung"":""Lieferung frei Haus""}]}";
        /// <summary>
        /// Only the A1000 line gives a unit (Pak), so only that line exercises unit conversion.
        /// </summary>
        internal const string PurchaseOrder = @"{""Kennzeichen"":""EBB"",""A0Konto"":""K70000"",""Positionen"":[{""Artikelnummer"":""A1000"",""Mengeneinheit"":""Pak"",""Menge"":3},{""Artikelnummer"":""A2000"",""Menge"":5}]}";

        /// <summary>
        /// Casts the document's Positionen entry; it throws if a reply carries no line set there.
        /// </summary>
        static DataContainerSet Lines(DataContainer document) => (DataContainerSet)document["Positionen"];

        [Fact]
        public void SalesOrderIsCreatedWithGroupsTextsCustomFieldsAndStockPlaces()
        {
            var order = Ok("SalesDocumentService", "POST", body: SalesOrder);
            // The net amount depends on A2000's given price (3 × 12 = 36) and on the subtotal's
            // discount, so changing either in SalesOrder changes this value.
            Assert.Equal(50.40m, order["Nettobetrag"]);
            // Lines sent without a Typ come back as Artikel, and the five lines keep the order
            // they were sent in.
            Assert.Equal(new object[] { "Gruppe", "Artikel", "Artikel", "Zwischensumme", "Text" }, Lines(order).Select(line => line["Typ"]));
            // Index 1 is the first article line, because index 0 is the group header.
            Assert.Equal(101, ((DataContainerSet)Lines(order)[1]["Lager"])[0]["PlatzId"]);
            Assert.Equal("P100", order["Projektnummer"]);
            // A1Name1, A1Strasse and A1Postleitzahl are filled from delivery address 4. A1Name2
            // keeps the body's Tor 3, and A2Strasse comes from account D10001.
            Assert.Equal(new object[] { "Müller GmbH", "Tor 3", "Industriestraße 5", "22113", "Ringstraße 7" }, new[] { order["A1Name1"], order["A1Name2"], order["A1Strasse"], order["A1Postleitzahl"], order["A2Strasse"] });
            // The custom field value is looked for in the stored row's Daten text, on a row that
            // must have SaveStatus 2.
            Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM KHKVKBelege WHERE BelID=$1 AND SaveStatus=2 AND Daten LIKE '%Winter%'", order["Handle"]));
        }

        [Fact]
        public void DryRunSavesNothing()
        {
            // With validate set, the reply carries Handle 0 and the table still holds only the one
            // document already in the test database.
            Assert.Equal(0, Ok("SalesDocumentService", "POST", body: SalesOrder, validate: true)["Handle"]);
            Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM KHKVKBelege"));
        }

        [Fact]
        public void PurchaseOrderLineTakesTheTradeUnit()
        {
            var line = Lines(Ok("PurchaseDocumentService", "POST", body: PurchaseOrder))[0];
            // The line keeps the ordered unit Pak, with Stk as its base unit and a price of 40.00
            // per Pak.
            Assert.Equal(new object[] { "Pak", "Stk", 40.00m }, new[] { line["Mengeneinheit"], line["Basismengeneinheit"], line["Einzelpreis"] });
            // The stored value is 300 for the 3 Pak ordered, so it is counted in the base unit at
            // 100 per Pak.
            Assert.Equal(300m, Scalar("SELECT GGBestellt FROM KHKEKVorgaengePositionen WHERE Artikelnummer='A1000' AND VorID>1"));
        }

        [Fact]
        public void DocumentTakesOverTheLinesOfItsReferenceDocument()
        {
            var source = Ok("SalesDocumentService", "POST", body: SalesOrder);
            // The copy names only the account and the reference handle, so all its lines must come
            // from the source document.
            var copy = Ok("SalesDocumentService", "POST", body: "{\"Kennzeichen\":\"VVA\",\"A0Konto\":\"D10000\",\"ReferenzBelegHandle\":" + source["Handle"] + "}");
            Assert.Equal(source["Handle"], copy["ReferenzBelegHandle"]);
            Assert.Equal(Lines(source).Select(line => line["Artikelnummer"]), Lines(copy).Select(line => line["Artikelnummer"]));
        }

        [Fact]
        public void PurchaseOrderIsConfirmed()
        {
            var order = Ok("PurchaseDocumentService", "POST", body: PurchaseOrder);
            // The PUT needs the document's BelID as key, and it matches a line by its BelPosID.
            string key = order["BelID"].ToString(), line = Lines(order)[0]["BelPosID"].ToString();
            Ok("PurchaseDocumentService", "PUT", key, "{\"LieferantenBestaetigungsnummer\":\"AB-99\",\"Positionen\":[{\"BelPosID\":" + line + ",\"Menge\":4,\"Preis\":38.5,\"LieferterminBestaetigt\":\"2027-01-15\"}]}");
            // This second PUT changes only Liefertermin. Its reply shows that the earlier
            // confirmation number, quantity, price and date were stored and were not overwritten.
            var reloaded = Ok("PurchaseDocumentService", "PUT", key, "{\"Liefertermin\":\"2027-01-20\"}");
            Assert.Equal("AB-99", reloaded["LieferantenBestaetigungsnummer"]);
            Assert.Equal(new object[] { 4m, 38.5m, new System.DateTime(2027, 1, 15) }, new[] { Lines(reloaded)[0]["Menge"], Lines(reloaded)[0]["Preis"], Lines(reloaded)[0]["LieferterminBestaetigt"] });
        }

        [Fact]
        public void SalesOrderReferencesAreChangedAndItsCaseClosedOnce()
        {
            var id = Ok("SalesDocumentService", "POST", body: SalesOrder)["Handle"];
            // Aendern changes only the reference fields. The SQL check after the cancel shows the
            // new reference was kept.
            Assert.Equal("NEU-1", Ok("SalesOrderService", "POST", body: "{\"BelID\":" + id + ",\"Aktion\":\"Aendern\",\"Referenznummer\":\"NEU-1\"}")["Referenznummer"]);
            Assert.Equal(true, Ok("SalesOrderService", "POST", body: "{\"BelID\":" + id + ",\"Aktion\":\"Stornieren\"}")["Erfuellt"]);
            Assert.Equal("NEU-1", Scalar("SELECT Referenznummer FROM KHKVKBelege WHERE BelID=$1", id));
            // Once Stornieren has closed the order, a second Stornieren must fail with Conflict
            // and code ORDER_CLOSED.
            Status(Call("SalesOrderService", "POST", body: "{\"BelID\":" + id + ",\"Aktion\":\"Stornieren\"}"), DataActionResultStatus.Conflict, "ORDER_CLOSED");
        }

        [Fact]
        public void PriceIsLookedUpByListTierAndByCustomer()
        {
            // 12 pieces on list Standard select the list's tier price of 0.90.
            Assert.Equal(0.90m, Ok("SalesPriceService", "POST", body: "{\"Artikelnummer\":\"A1000\",\"Menge\":12,\"Preisliste\":\"Standard\"}")["PreislistenEinzelpreis"]);
            var price = Ok("SalesPriceService", "POST", body: "{\"Kundennummer\":\"D10001\",\"Artikelnummer\":\"A2000\",\"AuspraegungId\":1,\"Menge\":4,\"Mengeneinheit\":\"Stk\"}");
            // 4 × 11.00 = 44.00, a 10 percent discount of 4.40, and 44.00 − 4.40 = 39.60 as the
            // total.
            Assert.Equal(new object[] { 11.00m, 10m, 4.40m, 39.60m }, new[] { price["Einzelpreis"], price["Rabattprozent"], price["Rabattbetrag"], price["Gesamtpreis"] });
            Status(Call("SalesPriceService", "POST", body: "{\"Kundennummer\":\"D10000\",\"Artikelnummer\":\"A1000\",\"Mengeneinheit\":\"XYZ\"}"), DataActionResultStatus.ValidationFailed, "Mengeneinheit ist für diesen Artikel nicht gültig");
        }

        /// <summary>
        /// Each body breaks one rule. The cases are: purchase code EBB sent to the sales service,
        /// unknown account D99999, unknown article X9, delivery address 10 that fits no account, a
        /// subtotal discount of 101, unknown custom field USER_Fehlt, a purchase line with contract
        /// handles that are not valid, and Aendern with no reference field.
        /// </summary>
        [Theory]
        [InlineData("SalesDocumentService", "{\"Kennzeichen\":\"EBB\",\"A0Konto\":\"D10000\"}", "Kennzeichen und A0Konto")]
        [InlineData("SalesDocumentService", "{\"Kennzeichen\":\"VVA\",\"A0Konto\":\"D99999\",\"Positionen\":[{\"Artikelnummer\":\"A1000\"}]}", "Belegart oder das Konto")]
        [InlineData("SalesDocumentService", "{\"Kennzeichen\":\"VVA\",\"A0Konto\":\"D10000\",\"Positionen\":[{\"Artikelnummer\":\"X9\"}]}", "Artikel oder die Ausprägung")]
        [InlineData("SalesDocumentService", "{\"Kennzeichen\":\"VVA\",\"A0Konto\":\"D10000\",\"A1AdressNummer\":10,\"Positionen\":[{\"Artikelnummer\":\"A1000\"}]}", "Lieferanschrift nicht zuordnen")]
        [InlineData("SalesDocumentService", "{\"Kennzeichen\":\"VVA\",\"A0Konto\":\"D10000\",\"Positionen\":[{\"Artikelnummer\":\"A1000\"},{\"Typ\":\"Zwischensumme\",\"Bezeichnung\":\"S\",\"Rabatt\":101}]}", "Rabatt ist nur auf Zwischensummen")]
        [InlineData("SalesDocumentService", "{\"Kennzeichen\":\"VVA\",\"A0Konto\":\"D10000\",\"CustomFields\":[{\"Name\":\"USER_Fehlt\",\"Value\":1}],\"Positionen\":[{\"Artikelnummer\":\"A1000\"}]}", "kennt das benutzerdefinierte Feld")]
        [InlineData("PurchaseDocumentService", "{\"Kennzeichen\":\"EBB\",\"A0Konto\":\"K70000\",\"Positionen\":[{\"Artikelnummer\":\"A1000\",\"RahmenvertragsHandle\":3,\"RahmenvertragPositionsHandle\":2}]}", "benötigt zwei gültige Handles")]
        [InlineData("SalesOrderService", "{\"BelID\":1,\"Aktion\":\"Aendern\"}", "mindestens ein Referenzfeld")]
        public void DocumentInputIsRefused(string service, string body, string message)
        {
            Status(Call(service, "POST", body: body), DataActionResultStatus.ValidationFailed, message);
        }

        [Theory]
        [InlineData("SalesDocumentService", "POST", null, SalesOrder)]
        [InlineData("PurchaseDocumentService", "PUT", "1", "{\"Liefertermin\":\"2027-01-20\"}")]
        [InlineData("SalesOrderService", "POST", null, "{\"BelID\":1,\"Aktion\":\"Aendern\",\"Referenznummer\":\"X\"}")]
        public void UserWithoutTheDocumentRightIsForbidden(string service, string verb, string key, string body)
        {
            // Each case is otherwise valid input, so the Forbidden reply can come only from gast's
            // missing document right.
            Status(Call(service, verb, key, body, user: "gast"), DataActionResultStatus.Forbidden);
        }
    }
}
