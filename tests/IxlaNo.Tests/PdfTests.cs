/*
 * Creates a sales order from DocumentTests.SalesOrder, then renders and fetches its PDF through
 * the PDF service. It checks the status the service reports before, during and after rendering. It
 * also checks the refusals for documents that cannot be rendered and for a user without read
 * rights.
 */
using System;
using System.Text;
using Sagede.Core.Data;
using Sagede.Shared.RealTimeData.Common;
using Xunit;

namespace IxlaNo.Tests
{
    /// <summary>Sales PDFs through the renderer stand-in.</summary>
    public class PdfTests : HostTest
    {
        [Fact]
        public void SalesDocumentIsRenderedAndFetched()
        {
            var id = Ok("SalesDocumentService", "POST", body: DocumentTests.SalesOrder)["Handle"].ToString();
            var rendered = Ok("SalesPdfService", "POST", body: "{\"BelID\":" + id + "}");
            Assert.Equal("Bereit", rendered["Status"]);
            // The file name is built from the document's title, year and number.
            Assert.Equal("Auftragsbestätigung-2026-1.pdf", rendered["Dateiname"]);
            // Latin1 maps each byte to one character, so the decoded PDF text can be searched for
            // the document number and a line.
            var pdf = Encoding.Latin1.GetString(Convert.FromBase64String((string)Ok("SalesPdfService", "GET", id)["PdfBase64"]));
            Assert.StartsWith("%PDF-", pdf);
            Assert.Contains("VVA-2026-000001", pdf);
            Assert.Contains("A1000  Schraube M6  20 Stk", pdf);
        }

        [Fact]
        public void PdfIsRefusedOrOnlyReportedWhereNothingIsRendered()
        {
            var id = Ok("SalesDocumentService", "POST", body: DocumentTests.SalesOrder)["Handle"].ToString();
            Assert.Equal("NichtErzeugt", Ok("SalesPdfService", "GET", id)["Status"]);
            // BelID is also accepted as a string. Validation reports Validiert without rendering,
            // so the status stays NichtErzeugt.
            Assert.Equal("Validiert", Ok("SalesPdfService", "POST", body: "{\"BelID\":\"" + id + "\"}", validate: true)["Status"]);
            Assert.Equal("NichtErzeugt", Ok("SalesPdfService", "GET", id)["Status"]);
            // Adding Speicherstatus 1 stores the document in another save state. The PDF service
            // then reports NotFound for it, just as for the unknown BelID 999.
            var active = Ok("SalesDocumentService", "POST", body: DocumentTests.SalesOrder.Replace("\"Belegdatum\"", "\"Speicherstatus\":1,\"Belegdatum\""))["Handle"];
            Status(Call("SalesPdfService", "POST", body: "{\"BelID\":" + active + "}"), DataActionResultStatus.NotFound);
            Status(Call("SalesPdfService", "POST", body: "{\"BelID\":999}"), DataActionResultStatus.NotFound);
            // A BelID of 0 is refused as input, not as a missing document.
            Status(Call("SalesPdfService", "POST", body: "{\"BelID\":0}"), DataActionResultStatus.ValidationFailed, "positive BelID");
            Status(Call("SalesPdfService", "GET", id, user: "gast"), DataActionResultStatus.Forbidden, "Leseberechtigung");
        }
    }
}
