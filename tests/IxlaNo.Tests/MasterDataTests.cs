/*
 * Covers invoice addresses, customer articles, the user directory and price lists through their
 * services, each test on its own database copy. Replies are checked field by field, and stored
 * rows are checked through Scalar. The theories group the calls that gast may not make, the fields
 * each service must refuse with its own message, and keys that must give NotFound.
 */
using System;
using Sagede.Core.Data;
using Sagede.Shared.RealTimeData.Common;
using Xunit;

namespace IxlaNo.Tests
{
    /// <summary>Invoice addresses, customer articles, the user directory and price lists.</summary>
    public class MasterDataTests : HostTest
    {
        [Fact]
        public void InvoiceAddressIsReadByRawOrBase64Key()
        {
            // Account D10002 is read by its plain key, and its invoice account is D10001.
            var raw = Ok("InvoiceAddressService", "GET", "D10002");
            Assert.Equal("D10001", raw["Rechnungskonto"]);
            Assert.Equal("Ringstraße 7", raw["Strasse"]);
            // The same account key, as Base64 of its UTF-8 bytes, must resolve to the same record.
            Assert.Equal("D10002", Ok("InvoiceAddressService", "GET", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("D10002")))["Kto"]);
        }

        [Fact]
        public void InvoiceAddressIsAssigned()
        {
            var item = Ok("InvoiceAddressService", "POST", body: "{\"Kto\":\"D10000\",\"Rechnungskonto\":\"D10003\"}");
            Assert.Equal("Bauer OHG", item["Name1"]);
            // The assignment is stored in the Rechnungsempfaenger column of account D10000 in
            // Mandant 1.
            Assert.Equal("D10003", Scalar("SELECT Rechnungsempfaenger FROM KHKKontokorrent WHERE Mandant=1 AND Kto='D10000'"));
        }

        [Fact]
        public void InvoiceAddressIsChanged()
        {
            // The body's Kto in lower case (d10002) is accepted against the key D10002. A body
            // naming another account is refused in the URL-key case below.
            Assert.Equal("D10003", Ok("InvoiceAddressService", "PUT", "D10002", "{\"Kto\":\"d10002\",\"Rechnungskonto\":\"D10003\"}")["Rechnungskonto"]);
        }

        [Fact]
        public void InvoiceAddressIsRemoved()
        {
            Ok("InvoiceAddressService", "DELETE", "D10002");
            // After removal, D10002 reports NotFound, as D10000, which has no invoice account,
            // does in UnknownKeysAreNotFound.
            Status(Call("InvoiceAddressService", "GET", "D10002"), DataActionResultStatus.NotFound);
        }

        [Fact]
        public void CustomerArticleIsCreatedOnce()
        {
            // Einzelpreis is sent as the string 9.5 and must come back as the decimal 9.5.
            const string body = "{\"Kto\":\"D10000\",\"Artikelnummer\":\"A2000\",\"AuspraegungID\":2,\"Referenznummer\":\"M-TS-M\",\"Einzelpreis\":\"9.5\",\"Rabattsatz\":3}";
            Assert.Equal(9.5m, Ok("CustomerArticleService", "POST", body: body)["Einzelpreis"]);
            Assert.Equal("M-TS-M", Scalar("SELECT Referenznummer FROM KHKArtikelKunden WHERE Kunde='D10000' AND AuspraegungID=2"));
            // Posting the same customer and variant again must give Conflict instead of a second
            // row.
            Status(Call("CustomerArticleService", "POST", body: body), DataActionResultStatus.Conflict);
        }

        [Fact]
        public void UserDirectoryListsUsersWithAGuiRight()
        {
            var directory = Ok("UserDirectoryService", "GET", "Verzeichnis");
            var users = (DataContainerSet)directory["Benutzer"];
            // Anzahl counts the listed users. demo comes before gast, and a user's groups are
            // joined with a comma and a space.
            Assert.Equal(2, directory["Anzahl"]);
            Assert.Equal(new[] { "demo", "gast" }, new[] { users[0]["Benutzername"], users[1]["Benutzername"] });
            Assert.Equal("Administratoren, Vertrieb", users[0]["Berechtigungsgruppen"]);
            Assert.Equal("ReadOnly", users[1]["Mandantenrecht"]);
        }

        [Fact]
        public void PriceListIsCreatedWithAndWithoutIdAndRead()
        {
            // The service assigns ID 5 when none is given, and accepts the currency in lower case.
            Assert.Equal(5, Ok("PriceListService", "POST", body: "{\"Bezeichnung\":\"Herbst\",\"WKz\":\"eur\"}")["ID"]);
            Assert.Equal(42, Ok("PriceListService", "POST", body: "{\"ID\":42,\"Bezeichnung\":\"Winter\",\"WKz\":\"CHF\",\"GueltigVon\":\"2026-12-01\"}")["ID"]);
            // An explicit ID of 42 is kept. The Base64 key must reach that list, which the CHF
            // currency and the start date confirm.
            var read = Ok("PriceListService", "GET", "NDI=");
            Assert.Equal("CHF", read["WKz"]);
            Assert.Equal(new DateTime(2026, 12, 1), read["GueltigVon"]);
        }

        [Fact]
        public void PriceListIsUpdatedWithItsVersionStamp()
        {
            var stamp = Ok("PriceListService", "GET", "1").VersionStamp;
            // The stamp from the GET goes in as version. The first PUT succeeds and changes the
            // stamp, so the second PUT with the old stamp must fail with Concurrency.
            var updated = Call("PriceListService", "PUT", "1", "{\"Memo\":\"geändert\"}", version: stamp);
            Assert.Equal("geändert", ((DataContainer)updated.Value)["Memo"]);
            Status(Call("PriceListService", "PUT", "1", "{\"Memo\":\"alt\"}", version: stamp), DataActionResultStatus.Concurrency);
        }

        [Fact]
        public void PriceListIsDeleted()
        {
            // List 7 is created inside the test so that nothing else refers to it; deleting list 1
            // gives Conflict instead.
            Ok("PriceListService", "POST", body: "{\"ID\":7,\"Bezeichnung\":\"Kurz\",\"WKz\":\"EUR\"}");
            Ok("PriceListService", "DELETE", "7");
            Status(Call("PriceListService", "GET", "7"), DataActionResultStatus.NotFound);
        }

        [Theory]
        [InlineData("{\"ID\":9,\"Bezeichnung\":\"Standard\",\"WKz\":\"EUR\"}", DataActionResultStatus.Conflict, null)]
        [InlineData("{\"ID\":9,\"Bezeichnung\":\"Neu\",\"WKz\":\"EUR\",\"Basisliste\":9}", DataActionResultStatus.ValidationFailed, "zyklische")]
        [InlineData("{\"ID\":9,\"Bezeichnung\":\"Neu\",\"WKz\":\"EUR\",\"Basisliste\":2}", DataActionResultStatus.ValidationFailed, "zyklische")]
        public void PriceListRefusesDuplicateNamesAndBadLinks(string body, DataActionResultStatus status, string message)
        {
            Status(Call("PriceListService", "POST", body: body), status, message);
        }

        [Fact]
        public void PriceListRefusesABaseListCycle()
        {
            // Setting list 3 as base of list 1 must be refused as a cycle, and deleting list 1
            // must give Conflict.
            Status(Call("PriceListService", "PUT", "1", "{\"Basisliste\":3}"), DataActionResultStatus.ValidationFailed, "zyklische");
            Status(Call("PriceListService", "DELETE", "1"), DataActionResultStatus.Conflict);
        }

        [Theory]
        [InlineData("InvoiceAddressService", "GET", "D10002", null)]
        [InlineData("InvoiceAddressService", "POST", null, "{\"Kto\":\"D10000\",\"Rechnungskonto\":\"D10003\"}")]
        [InlineData("CustomerArticleService", "POST", null, "{}")]
        [InlineData("PriceListService", "POST", null, "{\"Bezeichnung\":\"X\",\"WKz\":\"EUR\"}")]
        public void UserWithoutThePrivilegeIsForbidden(string service, string verb, string key, string body)
        {
            Status(Call(service, verb, key, body, user: "gast"), DataActionResultStatus.Forbidden);
        }

        [Theory]
        [InlineData("InvoiceAddressService", "POST", null, "{\"Kto\":\"D10000\",\"Rechnungskonto\":\"D10000\"}", "abweichendes Rechnungskonto")]
        [InlineData("InvoiceAddressService", "POST", null, "{\"Kto\":\"D10000\",\"Rechnungskonto\":\"D99999\"}", "im selben Mandanten")]
        [InlineData("InvoiceAddressService", "POST", null, "{\"Kto\":\"D10000\",\"Rechnungskonto\":\"D10002\"}", "Verkettete")]
        [InlineData("InvoiceAddressService", "PUT", "D10002", "{\"Kto\":\"D10000\",\"Rechnungskonto\":\"D10003\"}", "URL-Schlüssel")]
        [InlineData("CustomerArticleService", "POST", null, "{\"Kto\":\"D10000\",\"Artikelnummer\":\"A2000\",\"Referenznummer\":\"R\",\"Rabattsatz\":150}", "Referenznummer und gültige")]
        [InlineData("CustomerArticleService", "POST", null, "{\"Kto\":\"D10000\",\"Artikelnummer\":\"A2000\",\"AuspraegungID\":7,\"Referenznummer\":\"R\"}", "nicht gefunden")]
        [InlineData("PriceListService", "POST", null, "{\"Bezeichnung\":\"X\",\"WKz\":\"EU\"}", "Währungscode")]
        [InlineData("PriceListService", "POST", null, "{\"Bezeichnung\":\"X\",\"WKz\":\"EUR\",\"Aktiv\":1}", "Ungültiger Wert für Aktiv")]
        [InlineData("PriceListService", "POST", null, "{\"ID\":-1,\"Bezeichnung\":\"X\",\"WKz\":\"EUR\"}", "positive Ganzzahl")]
        public void InvalidFieldsAreRefusedWithTheServiceMessage(string service, string verb, string key, string body, string message)
        {
            Status(Call(service, verb, key, body), DataActionResultStatus.ValidationFailed, message);
        }

        [Theory]
        [InlineData("InvoiceAddressService", "GET", "D10000", null)]
        [InlineData("InvoiceAddressService", "DELETE", "D10000", null)]
        [InlineData("InvoiceAddressService", "POST", null, "{\"Kto\":\"D99999\",\"Rechnungskonto\":\"D10003\"}")]
        [InlineData("PriceListService", "GET", "99", null)]
        [InlineData("PriceListService", "PUT", "99", "{\"Memo\":\"x\"}")]
        [InlineData("UserDirectoryService", "GET", "x", null)]
        public void UnknownKeysAreNotFound(string service, string verb, string key, string body)
        {
            Status(Call(service, verb, key, body), DataActionResultStatus.NotFound);
        }
    }
}
