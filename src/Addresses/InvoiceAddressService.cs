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

namespace IxlaNo.Addresses {
    /// <summary>Liest und pflegt Sages Rechnungsempfänger-Verknüpfung.</summary>
    public sealed class InvoiceAddressService : DataServiceBase {
        public override DataActionResult<DataContainer> GetItem(DataActionRequest request) {
            if (!Allowed()) return Denied();
            string account = AccountKey(request);
            DataContainer item = Read(account);
            return item == null ? DataActionResult.NotFound<DataContainer>() : DataActionResult.Succeeded(item);
        }

        public override DataActionResult<DataContainer> Create(DataActionRequest<DataContainer> request) {
            DataContainer data = request == null ? null : request.Data;
            // The account comes from the body's Kto, and create mode fails with Conflict if a
            // recipient is already set.
            return Save(Text(data, "Kto"), Text(data, "Rechnungskonto"), true, false);
        }

        public override DataActionResult<DataContainer> Update(DataActionRequest<DataContainer> request) {
            DataContainer data = request == null ? null : request.Data;
            string account = AccountKey(request);
            string declared = Text(data, "Kto");
            // Kto in the body is optional, but when present it must match the URL key, ignoring
            // case.
            if (!string.IsNullOrEmpty(declared) && !string.Equals(declared, account, StringComparison.OrdinalIgnoreCase))
                return Invalid("Kto muss zum URL-Schlüssel passen.");
            return Save(account, Text(data, "Rechnungskonto"), false, false);
        }

        public override DataActionResult Delete(DataActionRequest request) {
            return Save(AccountKey(request), null, false, true);
        }

        DataActionResult<DataContainer> Save(string customer, string recipient, bool create, bool delete) {
            if (!Allowed()) return Denied();
            if (!ValidAccount(customer) || (!delete && (!ValidAccount(recipient) || string.Equals(customer, recipient, StringComparison.OrdinalIgnoreCase))))
                return Invalid("Ein gültiges Kundenkonto und ein abweichendes Rechnungskonto sind erforderlich.");

            IGenericConnection db = Mandant.MainDevice.GenericConnection;
            db.BeginTransaction();
            // Every early return, including NotFound, Conflict and validation results, leaves this
            // false, so the finally block rolls back.
            bool committed = false;
            try {
                string current;
                if (!ReadAssignment(customer, out current)) return DataActionResult.NotFound<DataContainer>();
                if (create && !string.IsNullOrWhiteSpace(current))
                    return new DataActionResult<DataContainer> { Status = DataActionResultStatus.Conflict };
                // Update and delete both require an existing assignment.
                if (!create && string.IsNullOrWhiteSpace(current)) return DataActionResult.NotFound<DataContainer>();
                string target = null;
                if (!delete) {
                    if (!ReadAssignment(recipient, out target)) return Invalid("Das Rechnungskonto muss ein Sage-Kundenkonto im selben Mandanten sein.");
                    // Keeps chains one level deep: the recipient must have no recipient of its
                    // own, and the customer must not already be anyone's recipient.
                    if (!string.IsNullOrWhiteSpace(target) || IsRecipient(customer)) return Invalid("Verkettete Rechnungsempfänger werden nicht unterstützt.");
                }
                // A delete passes null, which is stored as an empty string, since the command
                // needs the recipient parameter.
                IGenericCommand update = Command("UPDATE KHKKontokorrent SET Rechnungsempfaenger = {1} WHERE Mandant = {Mandant} AND KtoArt = 'D' AND Kto = {0}", customer, recipient ?? string.Empty);
                update.ExecuteNonQuery();
                // Read runs inside the transaction and uses inner joins, so it returns null when
                // the recipient has no address row; that returns early and the update is rolled
                // back.
                DataContainer item = delete ? null : Read(customer);
                if (!delete && item == null) return Invalid("Sage konnte die Rechnungsanschrift des Kontos nicht lesen.");
                db.CommitTransaction();
                committed = true;
                return delete ? DataActionResult.Succeeded((DataContainer)null) : DataActionResult.Succeeded(item);
            } finally {
                if (!committed) db.RollbackTransaction();
            }
        }

        bool ReadAssignment(string account, out string assigned) {
            assigned = null;
            // UPDLOCK with HOLDLOCK keeps the row locked until commit or rollback, so concurrent
            // saves for the same account run one after another.
            using (IGenericReader reader = Command("SELECT Rechnungsempfaenger FROM KHKKontokorrent WITH (UPDLOCK, HOLDLOCK) WHERE Mandant = {Mandant} AND KtoArt = 'D' AND Kto = {0}", account).ExecuteReader()) {
                if (!reader.Read()) return false;
                // A NULL column converts to an empty string, so "no recipient" looks the same
                // whether the column holds NULL or blanks.
                assigned = Convert.ToString(reader["Rechnungsempfaenger"]).Trim();
                return true;
            }
        }

        bool IsRecipient(string account) {
            // Range-locks every account pointing at this one, so no other save can make it a
            // recipient before this transaction ends.
            using (IGenericReader reader = Command("SELECT TOP(1) Kto FROM KHKKontokorrent WITH (UPDLOCK, HOLDLOCK) WHERE Mandant = {Mandant} AND KtoArt = 'D' AND Rechnungsempfaenger = {0}", account).ExecuteReader()) {
                return reader.Read();
            }
        }

        /// <summary>
        /// Returns null when the account has no recipient, because the join on Rechnungsempfaenger
        /// finds no row. Postal fields fall back to the delivery fields when they are NULL or
        /// empty.
        /// </summary>
        DataContainer Read(string account) {
            if (!ValidAccount(account)) return null;
            using (IGenericReader reader = Command(@"
SELECT K.Kto, R.Kto AS Rechnungskonto, A.Adresse, A.Name1, A.Name2,
       COALESCE(NULLIF(A.PostStrasse,''), A.LieferStrasse) AS Strasse,
       COALESCE(NULLIF(A.PostLand,''), A.LieferLand) AS Land,
       COALESCE(NULLIF(A.PostPLZ,''), A.LieferPLZ) AS PLZ,
       COALESCE(NULLIF(A.PostOrt,''), A.LieferOrt) AS Ort
FROM KHKKontokorrent K
INNER JOIN KHKKontokorrent R ON R.Mandant=K.Mandant AND R.Kto=K.Rechnungsempfaenger AND R.KtoArt='D'
INNER JOIN KHKAdressen A ON A.Mandant=R.Mandant AND A.Adresse=R.Adresse
WHERE K.Mandant={Mandant} AND K.KtoArt='D' AND K.Kto={0}", account).ExecuteReader()) {
                if (!reader.Read()) return null;
                // The key here is the raw account, not Base64; DecodeKey accepts both forms.
                DataContainer row = new DataContainer { KeyValue = Convert.ToString(reader["Kto"]) };
                foreach (string field in new[] { "Kto", "Rechnungskonto", "Adresse", "Name1", "Name2", "Strasse", "Land", "PLZ", "Ort" })
                    row[field] = reader[field];
                return row;
            }
        }

        IGenericCommand Command(string sql, string customer, string recipient = null) {
            IGenericConnection db = Mandant.MainDevice.GenericConnection;
            // {Mandant} is replaced before string.Format, so {0} maps to the account and {1} to
            // the recipient. SQL that uses {1} needs a non-null recipient, or its parameter is
            // never added.
            IGenericCommand command = db.CreateCommand(GenericCommandType.Text, string.Format(sql.Replace("{Mandant}", db.GetParameterPlaceholder("Mandant")), db.GetParameterPlaceholder("Konto"), db.GetParameterPlaceholder("Empfaenger")), false);
            command.AppendInParameter("Mandant", typeof(short), Mandant.Id);
            command.AppendInParameter("Konto", typeof(string), customer);
            if (recipient != null) command.AppendInParameter("Empfaenger", typeof(string), recipient);
            return command;
        }

        bool Allowed() { return Mandant.Security.ValidateUserPrivilegeUpdate("ediKundenstamm.Sage.System", string.Empty, Mandant.Benutzer.Name, Mandant.Id); }
        /// <summary>
        /// Accounts longer than 30 characters are rejected before any SQL runs.
        /// </summary>
        static bool ValidAccount(string value) { return !string.IsNullOrWhiteSpace(value) && value.Length <= 30; }
        static string AccountKey(DataActionRequest request) {
            if (request == null) return null;
            DataActionRequest<DataContainer> typed = request as DataActionRequest<DataContainer>;
            // The URL key wins; the body's KeyValue is used only when the URL key is missing or
            // does not decode.
            return DecodeKey(request.Key) ?? (typed != null && typed.Data != null ? DecodeKey(typed.Data.KeyValue) : null);
        }
        /// <summary>
        /// Encoded keys of accounts beginning with an uppercase "D" start with "R" in Base64 ("D"
        /// is 0x44, whose first six bits give 17), so they do not take the raw branch below.
        /// </summary>
        static string DecodeKey(string raw) {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            // Accepts the raw account or the exact base64 composite value
            // supplied by the search. The composite is single-segment UTF-8.
            string requested = raw.Trim().Trim('\'', '"').Split(';')[0];
            if (requested.StartsWith("D", StringComparison.OrdinalIgnoreCase) && !requested.Contains("=")) return requested;
            try {
                string decoded = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(requested));
                return decoded.StartsWith("D", StringComparison.OrdinalIgnoreCase) ? decoded : null;
            }
            catch (FormatException) { return null; }
        }
        static string Text(DataContainer row, string field) {
            object value;
            return row == null || !row.TryGetValue(field, out value) || value == DBNull.Value ? null : Convert.ToString(value).Trim();
        }
        static DataActionResult<DataContainer> Denied() { return DataActionResult.Forbidden<DataContainer>("Die Sage-Berechtigung zur Kundenpflege fehlt."); }
        static DataActionResult<DataContainer> Invalid(string message) { return DataActionResult.ValidationFailed<DataContainer>(message); }
        public override DataActionResult<DataContainerSet> GetList(DataActionRequest request) { return DataActionResult.NotFound<DataContainerSet>(); }
        public override DataServiceExecuteResponse Execute(DataServiceExecuteRequest request) { throw new NotSupportedException(); }
    }
}
