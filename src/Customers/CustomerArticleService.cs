using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sagede.Core.Data;
using Sagede.OfficeLine.Engine;
using Sagede.OfficeLine.Security;
using Sagede.OfficeLine.Data;
using Sagede.Shared.RealTimeData.Common;
using Sagede.Shared.RealTimeData.Core;
using Sagede.OfficeLine.Shared.RealTimeData;

namespace IxlaNo.Customers {
    /// <summary>Fügt Artikelbezug und Ausprägung in Sages Kundenartikelstamm ein.</summary>
    public sealed class CustomerArticleService : DataServiceBase {
        public override DataActionResult<DataContainer> Create(DataActionRequest<DataContainer> request) {
            if (!Mandant.Security.ValidateUserPrivilegeUpdate("mdeArtikelKunden.Sage.Wawi", string.Empty, Mandant.Benutzer.Name, Mandant.Id))
                return DataActionResult.Forbidden<DataContainer>("Die Sage-Berechtigung zur Pflege von Kundenartikeln fehlt.");
            DataContainer data = request == null ? null : request.Data;
            if (data == null) return Invalid("Ein Kundenartikel ist erforderlich.");
            string customer = Field(data, "Kto", string.Empty), article = Field(data, "Artikelnummer", string.Empty);
            // A missing AuspraegungID means variant 0.
            int variant = Field(data, "AuspraegungID", 0);
            string reference = Field(data, "Referenznummer", string.Empty);
            string label1 = Field(data, "ReferenzBezeichnung1", string.Empty), label2 = Field(data, "ReferenzBezeichnung2", string.Empty);
            decimal price = Field(data, "Einzelpreis", 0m), discount = Field(data, "Rabattsatz", 0m);
            // Price must be zero or above, and the discount must lie between -100 and 100
            // inclusive.
            if (string.IsNullOrWhiteSpace(customer) || string.IsNullOrWhiteSpace(article) || string.IsNullOrWhiteSpace(reference) || variant < 0 || price < 0 || discount < -100 || discount > 100)
                return Invalid("Kto, Artikelnummer, Referenznummer und gültige Mengen- und Preisangaben sind erforderlich.");

            IGenericConnection db = Mandant.MainDevice.GenericConnection;
            db.BeginTransaction();
            bool committed = false;
            try {
                // One round trip checks the customer, the variant and any existing reference.
                // HOLDLOCK stops customer and variant from disappearing before the insert. UPDLOCK
                // with HOLDLOCK on KHKArtikelKunden blocks a concurrent insert of the same key
                // until commit.
                using (IGenericReader check = Command(@"SELECT
 CASE WHEN EXISTS(SELECT 1 FROM KHKKontokorrent WITH (HOLDLOCK)
   WHERE Mandant={Mandant} AND KtoArt='D' AND Kto={0}) THEN 1 ELSE 0 END AS KundeOK,
 CASE WHEN EXISTS(SELECT 1 FROM KHKArtikelVarianten WITH (HOLDLOCK)
   WHERE Mandant={Mandant} AND Artikelnummer={1} AND AuspraegungID={2}) THEN 1 ELSE 0 END AS ArtikelOK,
 CASE WHEN EXISTS(SELECT 1 FROM KHKArtikelKunden WITH (UPDLOCK,HOLDLOCK)
   WHERE Mandant={Mandant} AND Kunde={0} AND Artikelnummer={1} AND AuspraegungID={2}) THEN 1 ELSE 0 END AS Belegt", customer, article, variant).ExecuteReader()) {
                    // Missing customer or variant is a validation failure; only an existing
                    // reference gives Conflict.
                    if (!check.Read() || Convert.ToInt32(check["KundeOK"]) == 0 || Convert.ToInt32(check["ArtikelOK"]) == 0)
                        return Invalid("Sage-Kunde oder Artikelausprägung wurde nicht gefunden.");
                    if (Convert.ToInt32(check["Belegt"]) != 0)
                        return new DataActionResult<DataContainer> { Status = DataActionResultStatus.Conflict };
                }
                IGenericCommand command = Command(@"INSERT INTO KHKArtikelKunden
 (Mandant, Kunde, Artikelnummer, AuspraegungID, Referenznummer, Bezeichnung1, Bezeichnung2, Einzelpreis, Rabattsatz)
 VALUES ({Mandant},{0},{1},{2},{3},{4},{5},{6},{7})", customer, article, variant, reference, label1, label2, price, discount);
                command.ExecuteNonQuery();
                db.CommitTransaction();
                committed = true;
                // Echoes the validated input values; nothing is read back from the database.
                return DataActionResult.Succeeded(new DataContainer { ["Kto"] = customer, ["Artikelnummer"] = article, ["AuspraegungID"] = variant, ["Referenznummer"] = reference, ["ReferenzBezeichnung1"] = label1, ["ReferenzBezeichnung2"] = label2, ["Einzelpreis"] = price, ["Rabattsatz"] = discount });
            } finally { if (!committed) db.RollbackTransaction(); }
        }
        IGenericCommand Command(string sql, params object[] values) {
            IGenericConnection db = Mandant.MainDevice.GenericConnection;
            object[] placeholders = new object[values.Length];
            for (int index = 0; index < values.Length; index++) placeholders[index] = db.GetParameterPlaceholder("P" + index.ToString(CultureInfo.InvariantCulture));
            IGenericCommand command = db.CreateCommand(GenericCommandType.Text, string.Format(CultureInfo.InvariantCulture, sql.Replace("{Mandant}", db.GetParameterPlaceholder("Mandant")), placeholders), false);
            command.AppendInParameter("Mandant", typeof(short), Mandant.Id);
            // The parameter type comes from each value's runtime type, so every value must be
            // non-null.
            for (int index = 0; index < values.Length; index++) command.AppendInParameter("P" + index.ToString(CultureInfo.InvariantCulture), values[index].GetType(), values[index]);
            return command;
        }
        /// <summary>
        /// Missing, null and DBNull fields give the fallback; any other value is converted by
        /// GetValue&lt;T&gt;.
        /// </summary>
        static T Field<T>(DataContainer row, string name, T fallback) {
            object value;
            return row.TryGetValue(name, out value) && value != null && value != DBNull.Value ? row.GetValue<T>(name) : fallback;
        }
        static DataActionResult<DataContainer> Invalid(string message) { return DataActionResult.ValidationFailed<DataContainer>(message); }
        public override DataActionResult<DataContainer> GetItem(DataActionRequest request) { return DataActionResult.NotFound<DataContainer>(); }
        public override DataActionResult<DataContainerSet> GetList(DataActionRequest request) { return DataActionResult.NotFound<DataContainerSet>(); }
        public override DataActionResult<DataContainer> Update(DataActionRequest<DataContainer> request) { return DataActionResult.Forbidden<DataContainer>("Dieser Endpunkt akzeptiert POST."); }
        public override DataActionResult Delete(DataActionRequest request) { return DataActionResult.Forbidden("Dieser Endpunkt akzeptiert POST."); }
        public override DataServiceExecuteResponse Execute(DataServiceExecuteRequest request) { throw new NotSupportedException(); }
    }
}
