/*
 * Runs the same document-chain tests for sales and for purchase, choosing the service by a flag.
 * Each test creates a fresh order of 20 A1000 and 3 A2000, then sends actions to the workflow
 * service: Pruefen to inspect, Uebernehmen to forward, Korrigieren to reverse and Aendern to edit.
 * It checks the successor kinds, the open balances per line, replays by AufrufId and the conflicts
 * that block a step. Step returns the raw result for refusal checks, while Done asserts success
 * and returns the reply container.
 */
using System;
using Sagede.Core.Data;
using Sagede.Shared.RealTimeData.Common;
using Xunit;

namespace IxlaNo.Tests
{
    /// <summary>Checking, forwarding, reversing and editing documents in their case, for sales and for purchase.</summary>
    public class WorkflowTests : HostTest
    {
        /// <summary>
        /// True selects the sales workflow and false the purchase workflow, and every helper below
        /// follows the same flag.
        /// </summary>
        static string Service(bool sales) => sales ? "SalesWorkflowService" : "PurchaseWorkflowService";

        /// <summary>An order (VVA or EBB) of 20 A1000 and 3 A2000; gives its BelID and first line.</summary>
        int[] Order(bool sales)
        {
            // A sales order goes to customer D10000 as VVA, a purchase order to supplier K70000 as
            // EBB. The A2000 line also carries variant handle 2.
            var order = Ok(sales ? "SalesDocumentService" : "PurchaseDocumentService", "POST", body: "{\"Kennzeichen\":\"" + (sales ? "VVA\",\"A0Konto\":\"D10000" : "EBB\",\"A0Konto\":\"K70000")
                + "\",\"Positionen\":[{\"Artikelnummer\":\"A1000\",\"Menge\":20},{\"Artikelnummer\":\"A2000\",\"AuspraegungsHandle\":2,\"Menge\":3}]}");
            // Index 0 is the document's BelID and index 1 is the handle of its A1000 line, which
            // tests use as QuellBelPosID.
            return new[] { (int)order["Handle"], (int)((DataContainerSet)order["Positionen"])[0]["Handle"] };
        }

        /// <summary>
        /// Any extra text is spliced in before the closing brace, so it must begin with a comma.
        /// </summary>
        DataActionResult Step(bool sales, int id, string action, string extra = "") =>
            Call(Service(sales), "POST", body: "{\"BelID\":" + id + ",\"Aktion\":\"" + action + "\"" + extra + "}");

        DataContainer Done(bool sales, int id, string action, string extra = "")
        {
            var result = Step(sales, id, action, extra);
            Status(result, DataActionResultStatus.Success);
            return (DataContainer)result.Value;
        }

        /// <summary>
        /// Returns one line of the reply's Positionen, by default the first, which is the A1000
        /// line.
        /// </summary>
        static DataContainer Line(DataContainer reply, int index = 0) => ((DataContainerSet)reply["Positionen"])[index];

        [Theory, InlineData(true), InlineData(false)]
        public void CheckReportsKindsCaseDocumentsAndBalances(bool sales)
        {
            var order = Order(sales);
            var check = Done(sales, order[0], "Pruefen");
            Assert.Equal(sales ? "VLL" : "ELL", check["NaechstesKennzeichen"]);
            // A fresh order has nothing to reverse, so no correction kind is offered.
            Assert.Null(check["KorrekturKennzeichen"]);
            Assert.Equal(order[0] + (sales ? ":VVA" : ":EBB"), check["Vorgangsbelege"]);
            // Nothing has been delivered yet, so all 20 ordered are still open.
            Assert.Equal(new object[] { 20m, 0m, 20m }, new[] { Line(check)["BestelltBasis"], Line(check)["GeliefertBasis"], Line(check)["OffenBasis"] });
        }

        [Theory, InlineData(true), InlineData(false)]
        public void ForwardTakesAPartialQuantityToADeliveryAndReplays(bool sales)
        {
            var order = Order(sales);
            // Forwards only 8 of the 20 from the A1000 line, taken from place 101.
            string selection = ",\"AufrufId\":\"L-1\",\"Positionen\":[{\"QuellBelPosID\":" + order[1] + ",\"Menge\":8,\"PlatzID\":101}]";
            var delivery = Done(sales, order[0], "Uebernehmen", selection);
            Assert.Equal(sales ? "VLL" : "ELL", delivery["Kennzeichen"]);
            // The delivery line points back to its source line, and the open quantity is 20 - 8 =
            // 12.
            Assert.Equal(new object[] { order[1], 8m, 8m, 12m }, new[] { Line(delivery)["QuellBelPosID"], Line(delivery)["Menge"], Line(delivery)["GeliefertBasis"], Line(delivery)["OffenBasis"] });
            var again = Done(sales, order[0], "Uebernehmen", selection);
            Assert.Equal(true, again["Wiederholung"]);
            Assert.Equal(delivery["BelID"], again["BelID"]);
            // Reusing L-1 with a quantity of 7 instead of 8 is a conflict, not a replay.
            Status(Step(sales, order[0], "Uebernehmen", selection.Replace("\"Menge\":8", "\"Menge\":7")), DataActionResultStatus.Conflict, "REQUEST_ID_ALREADY_USED");
        }

        [Fact]
        public void OfferWithoutCaseIsForwardedToAnOrder()
        {
            // BelID 1 is an existing offer outside any case. Forwarding it creates an order whose
            // case lists the offer and then the order.
            var order = Done(true, 1, "Uebernehmen", ",\"AufrufId\":\"A-1\"");
            Assert.Equal("VVA", order["Kennzeichen"]);
            Assert.Equal("1:VPA, " + order["BelID"] + ":VVA", order["Vorgangsbelege"]);
            // Forwarding also sets the offer's Angebotsstatus to 2.
            Assert.Equal((short)2, Scalar("SELECT Angebotsstatus FROM KHKVKBelege WHERE BelID=1"));
        }

        [Theory, InlineData(true), InlineData(false)]
        public void CorrectionReversesADeliveryOnce(bool sales)
        {
            // With no Positionen given, the whole order is forwarded.
            var delivery = (int)Done(sales, Order(sales)[0], "Uebernehmen", ",\"AufrufId\":\"L-1\"")["BelID"];
            var reversal = Done(sales, delivery, "Korrigieren", ",\"AufrufId\":\"K-1\"");
            Assert.Equal(sales ? "VLR" : "ERL", reversal["Kennzeichen"]);
            // The reversal restores the full 20 as open on the order line.
            Assert.Equal(20m, Line(reversal)["OffenBasis"]);
            // A second correction under a new AufrufId is refused because one already exists.
            Status(Step(sales, delivery, "Korrigieren", ",\"AufrufId\":\"K-2\""), DataActionResultStatus.Conflict, "CORRECTION_ALREADY_EXISTS");
        }

        [Theory, InlineData(true), InlineData(false)]
        public void DeliveryWithAnUnreversedInvoiceIsNotReversed(bool sales)
        {
            var delivery = (int)Done(sales, Order(sales)[0], "Uebernehmen", ",\"AufrufId\":\"L-1\"")["BelID"];
            var invoice = (int)Done(sales, delivery, "Uebernehmen", ",\"AufrufId\":\"R-1\"")["BelID"];
            // The invoice built on the delivery blocks reversing the delivery. The invoice must be
            // reversed first, after which the delivery can be reversed.
            Status(Step(sales, delivery, "Korrigieren", ",\"AufrufId\":\"K-1\""), DataActionResultStatus.Conflict, "INVOICE_MUST_BE_REVERSED_FIRST");
            Assert.Equal(sales ? "VFS" : "EGS", Done(sales, invoice, "Korrigieren", ",\"AufrufId\":\"K-2\"")["Kennzeichen"]);
            Done(sales, delivery, "Korrigieren", ",\"AufrufId\":\"K-3\"");
        }

        [Theory, InlineData(true), InlineData(false)]
        public void EditMovesTheDeliveryDateAndALineQuantityUntilASuccessorExists(bool sales)
        {
            var order = Order(sales);
            // A purchase edit also sends a supplier confirmation number, which is stored as the
            // order's Referenznummer.
            var edited = Done(sales, order[0], "Aendern", ",\"Liefertermin\":\"2027-01-10\"" + (sales ? "" : ",\"LieferantenBestaetigungsnummer\":\"AB-1\"")
                + ",\"Positionen\":[{\"QuellBelPosID\":" + order[1] + ",\"Menge\":6}]");
            // Lowering the line to 6 leaves 6 open, since nothing was delivered.
            Assert.Equal(new object[] { new DateTime(2027, 1, 10), 6m, 6m }, new[] { edited["Liefertermin"], Line(edited)["Menge"], Line(edited)["OffenBasis"] });
            if (!sales) Assert.Equal("AB-1", Scalar("SELECT Referenznummer FROM KHKEKBelege WHERE BelID=$1", order[0]));
            Done(sales, order[0], "Uebernehmen", ",\"AufrufId\":\"L-1\"");
            // Once a delivery follows the order, further edits are refused.
            Status(Step(sales, order[0], "Aendern", ",\"Liefertermin\":\"2027-01-11\""), DataActionResultStatus.Conflict, "ORDER_HAS_SUCCESSOR");
        }

        [Fact]
        public void WorkflowRefusesWhatDoesNotFit()
        {
            var order = Order(true);
            // Action names are case-sensitive, and the refusal message lists the accepted actions.
            Status(Step(true, order[0], "pruefen"), DataActionResultStatus.ValidationFailed, "Aktion Pruefen, Uebernehmen");
            // Forwarding without an AufrufId is refused.
            Status(Step(true, order[0], "Uebernehmen"), DataActionResultStatus.ValidationFailed, "stabile AufrufId");
            // An order has no automatic reversal.
            Status(Step(true, order[0], "Korrigieren", ",\"AufrufId\":\"K-1\""), DataActionResultStatus.Conflict, "NO_AUTOMATIC_TRANSITION");
            // Forwarding 21 from a line of 20 is refused.
            Status(Step(true, order[0], "Uebernehmen", ",\"AufrufId\":\"L-1\",\"Positionen\":[{\"QuellBelPosID\":" + order[1] + ",\"Menge\":21}]"),
                DataActionResultStatus.Conflict, "POSITION_TRANSFER_REFUSED");
            Status(Step(true, 999, "Pruefen"), DataActionResultStatus.NotFound);
            // User gast lacks the document-chain right even for Pruefen.
            Status(Call("SalesWorkflowService", "POST", body: "{\"BelID\":" + order[0] + ",\"Aktion\":\"Pruefen\"}", user: "gast"), DataActionResultStatus.Forbidden, "Belegkette");
            var delivery = (int)Done(true, order[0], "Uebernehmen", ",\"AufrufId\":\"L-2\",\"Positionen\":[{\"QuellBelPosID\":" + order[1] + ",\"Menge\":1}]")["BelID"];
            // Aendern applies only to orders, so a delivery is refused.
            Status(Step(true, delivery, "Aendern", ",\"Liefertermin\":\"2027-01-11\""), DataActionResultStatus.Conflict, "NOT_AN_ORDER");
        }

        [Fact]
        public void ClosedOrderIsNotEdited()
        {
            var order = Order(true);
            // Cancelling through the order service closes it, and the workflow then refuses edits.
            Ok("SalesOrderService", "POST", body: "{\"BelID\":" + order[0] + ",\"Aktion\":\"Stornieren\"}");
            Status(Step(true, order[0], "Aendern", ",\"Liefertermin\":\"2027-01-11\""), DataActionResultStatus.Conflict, "ORDER_NOT_OPEN");
        }
    }
}
