/*
 * Runs the delivery address service through HostTest's Call and Ok helpers, on a database that is
 * new for each test, so the create, update and delete tests never see one another's changes. Each
 * test checks the service reply and, through Scalar, the rows left in KHKAdressenverweise. The
 * closing theory pairs a verb, key, body and user with the status and message fragment the service
 * must return.
 */
using Sagede.Shared.RealTimeData.Common;
using Xunit;

namespace IxlaNo.Tests
{
    /// <summary>Delivery addresses through the host's address manager.</summary>
    public class AddressTests : HostTest
    {
        [Fact]
        public void DeliveryAddressIsCreatedForAnAccountsMainAddress()
        {
            // Hauptadresse 1 is the main address the new one is attached to. The reply's Kto of
            // D10000 is not in the body, so the account comes from that main address.
            var created = Ok("DeliveryAddressService", "POST", body: "{\"Hauptadresse\":1,\"Kategorie\":41,\"Name1\":\"Müller GmbH\",\"Matchcode\":\"MUELLER-SUED\",\"Ort\":\"Augsburg\"}");
            Assert.Equal(41, System.Convert.ToInt32(created["Kategorie"]));
            Assert.Equal("D10000", created["Kto"]);
            Assert.Equal("Augsburg", created["Ort"]);
            // The reference row joins the account and the new Adresse handle with a dot, so a new
            // handle n must give D10000.n.
            Assert.Equal("D10000." + created["Adresse"], Scalar("SELECT Verweis FROM KHKAdressenverweise WHERE Adresse=$1", created["Adresse"]));
        }

        [Fact]
        public void DeliveryAddressIsReadByPlainOrBase64Handle()
        {
            Assert.Equal("Lager Nord", Ok("DeliveryAddressService", "GET", "4")["Name2"]);
            // The second call gives the handle in Base64 form and must still reach the delivery
            // address of account D10000.
            Assert.Equal("D10000", Ok("DeliveryAddressService", "GET", "NA==")["Kto"]);
        }

        [Fact]
        public void MainAddressIsReadAsCategoryZero()
        {
            // Handle 2 is a main address. The same service reads it but reports category 0 and its
            // own account, D10001.
            var main = Ok("DeliveryAddressService", "GET", "2");
            Assert.Equal(0, System.Convert.ToInt32(main["Kategorie"]));
            Assert.Equal("D10001", main["Kto"]);
        }

        [Fact]
        public void DeliveryAddressIsUpdated()
        {
            Ok("DeliveryAddressService", "PUT", "4", "{\"Ort\":\"Bremen\",\"PLZ\":\"28195\"}");
            Assert.Equal("Bremen", Ok("DeliveryAddressService", "GET", "4")["Ort"]);
        }

        [Fact]
        public void DeliveryAddressIsDeleted()
        {
            Assert.Equal(DataActionResultStatus.Success, Call("DeliveryAddressService", "DELETE", "4").Status);
            Status(Call("DeliveryAddressService", "GET", "4"), DataActionResultStatus.NotFound);
            // The delete must also remove the address's reference row. The count checks this
            // directly, because a NotFound reply alone would not show it.
            Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM KHKAdressenverweise WHERE Adresse=4"));
        }

        [Theory]
        [InlineData("POST", null, "{\"Hauptadresse\":1,\"Matchcode\":\"M\"}", "demo", DataActionResultStatus.ValidationFailed, "Name1, Matchcode")]
        [InlineData("POST", null, "{\"Hauptadresse\":1,\"Name1\":\"N\",\"Matchcode\":\"M\",\"Kategorie\":0}", "demo", DataActionResultStatus.ValidationFailed, "Adresskategorie 41")]
        [InlineData("POST", null, "{\"Hauptadresse\":4,\"Name1\":\"N\",\"Matchcode\":\"M\"}", "demo", DataActionResultStatus.ValidationFailed, "Die Hauptadresse gehört zu keinem")]
        [InlineData("PUT", "4", "{\"Kategorie\":0}", "demo", DataActionResultStatus.ValidationFailed, "Adresskategorie 41")]
        [InlineData("PUT", "1", "{\"Name2\":\"x\"}", "demo", DataActionResultStatus.Forbidden, "können geändert werden")]
        [InlineData("DELETE", "1", null, "demo", DataActionResultStatus.Forbidden, "können gelöscht werden")]
        [InlineData("GET", "4", null, "gast", DataActionResultStatus.Forbidden, "Adresspflege")]
        [InlineData("DELETE", "4", null, "gast", DataActionResultStatus.Forbidden, "Berechtigung oder der Adressschlüssel")]
        public void DeliveryAddressRefusesInvalidInputMainAddressesAndUsersWithoutTheRight(string verb, string key, string body, string user, DataActionResultStatus status, string message)
        {
            // Status first checks the status, then looks for a message whose code equals the
            // fragment or whose text contains it. The cases cover a missing Name1, a category
            // other than 41, handle 4 (a delivery address) offered as main address, changes and
            // deletes aimed at main address 1, and user gast, who lacks the address right.
            Status(Call("DeliveryAddressService", verb, key, body, user: user), status, message);
        }
    }
}
