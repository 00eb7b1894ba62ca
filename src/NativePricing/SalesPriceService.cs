/*
 * Quotes a sales price for one article from a posted data container. Create validates the input
 * and, when a price list is named, reads that list's unit price for the quantity with a direct SQL
 * query. When a customer number is given, it also builds a temporary Sage document with one
 * article position, sets the requested unit through SetSalesUnit, and reads the position's
 * calculated unit price, discount and total. All of this uses the Mandant, ApplicationDate and
 * ApplicationYear inherited from the base service. The other data actions either return NotFound
 * or Forbidden, or throw.
 */
using System;
using System.Data;
using System.Globalization;
using Sagede.Core.Data;
using Sagede.OfficeLine.Data;
using Sagede.OfficeLine.Engine;
using Sagede.OfficeLine.Wawi.BelegEngine;
using Sagede.OfficeLine.Wawi.Tools;
using Sagede.Shared.RealTimeData.Common;

namespace IxlaNo.NativePricing
{
    public sealed class SalesPriceService : Sagede.OfficeLine.Shared.RealTimeData.DataServiceBase
    {
        public override DataActionResult<DataContainer> Create(DataActionRequest<DataContainer> request)
        {
            DataContainer data = request == null ? null : request.Data;
            if (data == null) return Invalid("Ein JSON-Auftrag ist erforderlich.");
            // Customer number and price list are trimmed and default to empty, while article and
            // unit stay untrimmed and default to null.
            var customerNumber = Value(data, "Kundennummer", string.Empty).Trim();
            var article = Value<string>(data, "Artikelnummer", null);
            var variant = Value<int>(data, "AuspraegungId", 0);
            var quantity = Value<decimal>(data, "Menge", 1m);
            var unit = Value<string>(data, "Mengeneinheit", null);
            var priceList = Value(data, "Preisliste", string.Empty).Trim();
            var hasCustomer = !string.IsNullOrEmpty(customerNumber);
            var hasPriceList = !string.IsNullOrEmpty(priceList);
            // At least one of customer or price list is required. The unit is only mandatory for a
            // customer price. For example, a price list with no unit and quantity 5 passes, but a
            // customer with no unit fails.
            if (!((hasCustomer || hasPriceList) && !string.IsNullOrWhiteSpace(article) && (!hasCustomer || !string.IsNullOrWhiteSpace(unit)) && variant >= 0 && quantity > 0m))
                return Invalid("Artikelnummer, eine positive Menge und Kundennummer oder Preisliste sind erforderlich. Für einen Kundenpreis ist die Mengeneinheit erforderlich.");
            var result = new DataContainer();
            result["Kundennummer"] = hasCustomer ? customerNumber : null;
            result["Artikelnummer"] = article;
            result["AuspraegungId"] = variant;
            result["Menge"] = quantity;
            result["Mengeneinheit"] = unit;
            result["Preisliste"] = hasPriceList ? priceList : null;
            // The price list lookup runs independently of the customer calculation, so both prices
            // can appear in one result.
            result["PreislistenEinzelpreis"] = hasPriceList ? ReadUnitPrice(priceList, article, quantity) : null;
            // Without a customer, the calculated fields are returned as explicit nulls rather than
            // left out.
            if (!hasCustomer)
            {
                result["Einzelpreis"] = null;
                result["Rabattbetrag"] = null;
                result["Rabattprozent"] = null;
                result["Gesamtpreis"] = null;
                return DataActionResult.Succeeded(result);
            }
            // The document is disposed when the using block ends, so nothing created here outlives
            // the request.
            using (var document = new Beleg(Mandant, Erfassungsart.Angebot, true) { SetHandles = false })
            {
                // The checked cast throws OverflowException instead of wrapping if ApplicationYear
                // exceeds the Int16 range.
                if (!document.Initialize("VLL", ApplicationDate, checked((Int16)ApplicationYear)) || !document.SetKonto(customerNumber, false)) return Invalid("Sage konnte den Preisbeleg oder Kunden nicht initialisieren.");
                var position = new BelegPosition(document);
                if (!position.Initialize(Positionstyp.Artikel) || !position.SetArtikel(article, variant)) return Invalid("Sage konnte Artikel oder Variante nicht laden.");
                // The unit and quantity are set first, then the base quantity and article price
                // are refreshed, and Calculate runs last on those values.
                if (!SetSalesUnit(position, article, unit)) return Invalid("Die angegebene Mengeneinheit ist für diesen Artikel nicht gültig.");
                position.Menge = quantity;
                position.RefreshBasismenge(true, 2);
                position.RefreshArtikelpreis();
                position.Calculate();
                // The unit is read back from the position, not echoed from the request.
                result["Mengeneinheit"] = position.Mengeneinheit;
                result["Einzelpreis"] = position.Einzelpreis;
                result["Rabattbetrag"] = position.RabattBetrag;
                result["Rabattprozent"] = position.Rabatt;
                result["Gesamtpreis"] = position.Gesamtpreis;
            }
            return DataActionResult.Succeeded(result);
        }
        /// <summary>
        /// Matches the requested unit case-insensitively against the position's base, sales
        /// packaging and trade packaging units, in that order. As a last resort it checks the stock
        /// unit from KHKArtikel. It returns false when none match or the article row is missing.
        /// </summary>
        private bool SetSalesUnit(BelegPosition position, string article, string unit)
        {
            if (string.Equals(position.BasisMengeneinheit, unit, StringComparison.OrdinalIgnoreCase))
                position.Mengenart = ArtikelMengenart.Basismenge;
            else if (string.Equals(position.VKVerpackungsMengeneinheit, unit, StringComparison.OrdinalIgnoreCase))
                position.Mengenart = ArtikelMengenart.VKVerpackung;
            else if (string.Equals(position.HandelMengeneinheit, unit, StringComparison.OrdinalIgnoreCase))
                position.Mengenart = ArtikelMengenart.Handelsverpackung;
            else
            {
                var connection = ((GenericDevice)Mandant.MainDevice).GenericConnection;
                var command = connection.CreateSqlStringCommand("SELECT Lagermengeneinheit FROM KHKArtikel WHERE Mandant=@Mandant AND Artikelnummer=@Artikel", false);
                command.AppendInParameter("Mandant", typeof(Int16), Mandant.Id);
                command.AppendInParameter("Artikel", typeof(String), article);
                using (var reader = command.ExecuteReader())
                    if (!reader.Read() || !string.Equals(reader.GetString("Lagermengeneinheit"), unit, StringComparison.OrdinalIgnoreCase)) return false;
                position.Mengenart = ArtikelMengenart.LagerMengeneinheit;
            }
            // Stores the unit exactly as the caller wrote it.
            position.Mengeneinheit = unit;
            return true;
        }
        /// <summary>
        /// Returns the price of the tier with the largest AbMenge not above the quantity. With
        /// tiers at 1 and 10, quantity 7 picks tier 1 and quantity 10 picks tier 10. It yields null
        /// if no tier qualifies or the stored price is NULL. The list is matched by its
        /// Bezeichnung.
        /// </summary>
        private decimal? ReadUnitPrice(string priceList, string article, decimal quantity)
        {
            var connection = ((GenericDevice)Mandant.MainDevice).GenericConnection;
            var sql = @"
SELECT TOP (1) A.Einzelpreis
FROM KHKPreislisten AS L
JOIN KHKPreislistenArtikel AS A ON A.Mandant = L.Mandant AND A.ListeID = L.ID
WHERE L.Mandant = @Mandant AND L.Bezeichnung = @Liste AND A.Artikelnummer = @Artikel
  AND A.AbMenge <= @Menge
ORDER BY A.AbMenge DESC";
            var command = connection.CreateSqlStringCommand(sql, false);
            command.AppendInParameter("Mandant", typeof(Int16), Mandant.Id);
            command.AppendInParameter("Liste", typeof(String), priceList);
            command.AppendInParameter("Artikel", typeof(String), article);
            command.AppendInParameter("Menge", typeof(Decimal), quantity);
            using (var reader = command.ExecuteReader()) return reader.Read() && reader["Einzelpreis"] != DBNull.Value ? Convert.ToDecimal(reader["Einzelpreis"], CultureInfo.InvariantCulture) : null;
        }

        /// <summary>
        /// A missing key, null or DBNull yields the fallback. Otherwise the value is converted by
        /// GetValue&lt;T&gt;.
        /// </summary>
        private static T Value<T>(DataContainer data, string name, T fallback) { object value; return data.TryGetValue(name, out value) && value != null && value != DBNull.Value ? data.GetValue<T>(name) : fallback; }
        /// <summary>
        /// Wraps the message in a ValidationFailed result with no further details.
        /// </summary>
        private static DataActionResult<DataContainer> Invalid(string message) { return DataActionResult.ValidationFailed<DataContainer>(message, null, null); }
        /// <summary>
        /// Only Create returns data. Item and list reads report NotFound.
        /// </summary>
        public override DataActionResult<DataContainer> GetItem(DataActionRequest request) { return DataActionResult.NotFound<DataContainer>(); }
        public override DataActionResult<DataContainerSet> GetList(DataActionRequest request) { return DataActionResult.NotFound<DataContainerSet>(); }
        public override DataActionResult<DataContainer> Update(DataActionRequest<DataContainer> request) { return DataActionResult.Forbidden<DataContainer>("Dieser Endpunkt akzeptiert POST."); }
        public override DataActionResult Delete(DataActionRequest request) { return DataActionResult.Forbidden("Dieser Endpunkt akzeptiert POST."); }
        public override DataServiceExecuteResponse Execute(DataServiceExecuteRequest request) { throw new NotSupportedException("Dieser Endpunkt akzeptiert POST."); }
    }

}
