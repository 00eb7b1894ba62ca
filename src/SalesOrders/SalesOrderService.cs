/*
 * Changes the reference fields of one sales document, or marks its case fulfilled, from a POST
 * body, and turns away every other verb. Create checks the input and the user's privilege. It then
 * opens a transaction on the tenant's main connection and locks the document row, its case row,
 * and the other documents and lines of that case. Once the successor checks pass, it loads the
 * document through Beleg and applies the change. The transaction commits only after that succeeds,
 * and the finally block rolls back on every earlier return or exception.
 */
using Sagede.Core.Data;
using Sagede.OfficeLine.Data;
using Sagede.OfficeLine.Engine;
using Sagede.OfficeLine.Shared.RealTimeData;
using Sagede.OfficeLine.Wawi.BelegBasic;
using Sagede.OfficeLine.Wawi.BelegEngine;
using Sagede.OfficeLine.Wawi.Tools;
using Sagede.Shared.RealTimeData.Common;
using System;
using System.Data;
using System.Globalization;

namespace IxlaNo.SalesOrders
{
    public sealed class SalesOrderService : DataServiceBase
    {
        /// <summary>
        /// Reads return NotFound, and Update, Delete and Execute refuse or throw, so Create is the
        /// only operation that changes anything.
        /// </summary>
        public override DataActionResult<DataContainer> GetItem(DataActionRequest request)
        {
            return DataActionResult.NotFound<DataContainer>();
        }

        public override DataActionResult<DataContainerSet> GetList(DataActionRequest request)
        {
            return DataActionResult.NotFound<DataContainerSet>();
        }

        public override DataActionResult<DataContainer> Update(DataActionRequest<DataContainer> request)
        {
            return DataActionResult.Forbidden<DataContainer>("Dieser Endpunkt akzeptiert POST.");
        }

        public override DataActionResult Delete(DataActionRequest request)
        {
            return DataActionResult.Forbidden("Dieser Endpunkt akzeptiert POST.");
        }

        public override DataServiceExecuteResponse Execute(DataServiceExecuteRequest request)
        {
            throw new NotSupportedException("Dieser Endpunkt akzeptiert POST.");
        }

        public override DataActionResult<DataContainer> Create(DataActionRequest<DataContainer> request)
        {
            if (request == null || request.Data == null) return Invalid("Ein JSON-Auftrag ist erforderlich.");
            var input = request.Data;
            // A missing BelID becomes 0, which then fails the positive-id check.
            var id = input.ContainsField("BelID") ? input.GetValue<int>("BelID") : 0;
            var action = ReadText(input, "Aktion");
            // The comparison is case-sensitive, so complete is true only for exactly "Stornieren",
            // and any value other than these two is rejected.
            var complete = action == "Stornieren";
            if (id <= 0 || (!complete && action != "Aendern")) return Invalid("BelID und Aktion (Aendern oder Stornieren) sind erforderlich.");
            var number = ReadText(input, "Referenznummer");
            var reference = ReadText(input, "Referenzzeichen");
            // Stornieren must carry no reference field and Aendern at least one. For example,
            // Aendern with only Referenznummer passes, while Stornieren with Referenzzeichen
            // fails.
            if (complete ? number != null || reference != null : number == null && reference == null) return Invalid("Bei Aendern mindestens ein Referenzfeld angeben. Bei Stornieren keine Referenzfelder angeben.");
            // An empty string passes the length limits and still counts as a given field.
            if ((number != null && number.Length > 35) || (reference != null && reference.Length > 80)) return Invalid("Referenznummer maximal 35 Zeichen, Referenzzeichen maximal 80 Zeichen.");

            var mandant = Mandant;
            var user = mandant.Benutzer.Name;
            // Closing the case and editing the document are checked against different privilege
            // keys.
            var permission = complete ? "frmAbfInfoVorgangsauskunft" : "ediVKBelegerfassung.Sage.Wawi";
            if (!mandant.Security.ValidateUserPrivilegeUpdate(permission, string.Empty, user, mandant.Id))
                return DataActionResult.Forbidden<DataContainer>("Die Sage-Berechtigung zum Bearbeiten fehlt.");

            var connection = mandant.MainDevice.GenericConnection;
            // The transaction starts before the locking reads so their locks last until commit or
            // rollback; committed tells the finally block whether to roll back.
            connection.BeginTransaction();
            var committed = false;
            try
            {
                var scope = mandant.Id.ToString(CultureInfo.InvariantCulture);
                var idText = id.ToString(CultureInfo.InvariantCulture);

                int vorgangsId;
                // UPDLOCK with HOLDLOCK keeps the row locked for the whole transaction, so a
                // concurrent request on the same document waits. Only rows with the two listed
                // codes qualify; any other BelID yields NotFound.
                using (var orderReader = connection.ExecuteReader(@"
SELECT B.VorID
FROM KHKVKBelege AS B WITH (UPDLOCK, HOLDLOCK)
WHERE B.Mandant = " + scope + " AND B.BelID = " + idText + " AND B.Belegkennzeichen IN ('VVA','VSS')"))
                {
                    if (!orderReader.Read()) return DataActionResult.NotFound<DataContainer>();
                    vorgangsId = Convert.ToInt32(orderReader["VorID"], CultureInfo.InvariantCulture);
                }
                if (vorgangsId <= 0) return Conflict("ORDER_HAS_NO_CASE", "Der Auftrag hat keinen gültigen Sage-Vorgang.");
                var caseKey = vorgangsId.ToString(CultureInfo.InvariantCulture);
                bool fulfilled;
                using (var caseReader = connection.ExecuteReader(@"
SELECT V.GGErfuellt
FROM KHKVKVorgaenge AS V WITH (UPDLOCK, HOLDLOCK)
WHERE V.Mandant = " + scope + " AND V.VorID = " + caseKey))
                {
                    if (!caseReader.Read()) return Conflict("ORDER_HAS_NO_CASE", "Der Sage-Vorgang fehlt.");
                    // GGErfuellt is read here but tested only after the successor checks, so a
                    // successor conflict is reported in preference to ORDER_CLOSED.
                    fulfilled = Convert.ToBoolean(caseReader["GGErfuellt"], CultureInfo.InvariantCulture);
                }

                var successorProblem = CheckSuccessors(connection, scope, caseKey, idText);
                if (successorProblem != null) return successorProblem;
                if (fulfilled) return Conflict("ORDER_CLOSED", "Der Verkaufsauftrag ist bereits abgeschlossen.");

                var document = new Beleg(mandant, Erfassungsart.Verkauf, true);
                // The engine's checks follow the database ones; only a saved, unprinted document
                // without a successor may change.
                if (!document.Load(id)) return Conflict("ORDER_LOAD_FAILED", "Sage konnte den Auftrag nicht zur Bearbeitung laden.");
                if (document.HatFolgebeleg) return Conflict("ORDER_HAS_SUCCESSOR", "Sage meldet bereits einen Folgebeleg.");
                if (document.Speicherstatus != BelegSpeicherstatus.Saved || document.Status != BelegDruckstatus.Unprinted)
                    return Conflict("ORDER_NOT_EDITABLE", "Nur gespeicherte Verkaufsaufträge im Bearbeitungsstatus sind freigegeben.");

                // Stornieren sets only the case flag and does not save the document, so the
                // response echoes the reference values as loaded.
                if (complete)
                {
                    if (!BelegVorgang.SetErfuellt(mandant, Erfassungsart.Verkauf, vorgangsId, true))
                        return Conflict("ORDER_CLOSE_FAILED", "Sage konnte den Vorgang nicht abschließen.");
                }
                else
                {
                    // Only the fields that were sent are overwritten. Validate runs before Save,
                    // and a false from either aborts with a rollback.
                    if (number != null) document.Referenznummer = number;
                    if (reference != null) document.Referenzzeichen = reference;
                    if (!document.Validate() || !document.Save(true))
                        return Conflict("ORDER_SAVE_FAILED", "Sage hat die Änderung beim Speichern abgelehnt.");
                }
                connection.CommitTransaction();
                // This is set only after the commit returns, so an exception thrown by
                // CommitTransaction still leads to a rollback attempt.
                committed = true;

                // The reference values come from the document rather than the input, so a field
                // that was not sent shows its stored value.
                return DataActionResult.Succeeded(new DataContainer {
                    ["BelID"] = id, ["VorID"] = vorgangsId, ["Aktion"] = action,
                    ["Referenznummer"] = document.Referenznummer,
                    ["Referenzzeichen"] = document.Referenzzeichen, ["Erfuellt"] = complete
                });
            }
            finally
            {
                // Every early return inside the try arrives here uncommitted, which undoes the
                // work and releases the locks.
                if (!committed) connection.RollbackTransaction();
            }
        }

        /// <summary>
        /// Returns a Conflict if another document of the case, or any line of it, shows delivery,
        /// invoicing or a second order, and null otherwise. The documents are read first, and the
        /// first matching rule decides.
        /// </summary>
        private static DataActionResult<DataContainer> CheckSuccessors(IGenericConnection connection, string scope, string caseKey, string id)
        {
            using (var documents = connection.ExecuteReader(@"
SELECT B.Belegkennzeichen, A.GGBestellt, A.GGBestelltWirkung, A.GGGeliefert, A.GGBerechnet
FROM KHKVKBelegeVorgaenge AS BV WITH (UPDLOCK, HOLDLOCK)
JOIN KHKVKBelege AS B WITH (UPDLOCK, HOLDLOCK) ON B.Mandant = BV.Mandant AND B.BelID = BV.BelID
LEFT JOIN KHKVKBelegarten AS A WITH (HOLDLOCK) ON A.Kennzeichen = B.Belegkennzeichen
WHERE BV.Mandant = " + scope + " AND BV.VorID = " + caseKey + " AND B.BelID <> " + id))
            {
                while (documents.Read())
                {
                    var type = Convert.ToString(documents["Belegkennzeichen"], CultureInfo.InvariantCulture);
                    // A document counts as delivered if its code is VLL or its type's GGGeliefert
                    // flag is set.
                    if (type == "VLL" || (documents["GGGeliefert"] != DBNull.Value && Flag(documents["GGGeliefert"])))
                        return Conflict("ORDER_ALREADY_DELIVERED", "Zum Vorgang existiert bereits ein Lieferbeleg.");
                    // A code with no matching type row comes back with GGBerechnet null through
                    // the LEFT JOIN, and it blocks just like an invoicing type.
                    if (documents["GGBerechnet"] == DBNull.Value || Flag(documents["GGBerechnet"]))
                        return Conflict("ORDER_HAS_SUCCESSOR", "Zum Vorgang existiert ein Rechnungsbeleg oder eine unbekannte Belegart.");
                    // A type with both GGBestellt and GGBestelltWirkung set counts as a second
                    // order in the same case.
                    if (Flag(documents["GGBestellt"]) && Flag(documents["GGBestelltWirkung"]))
                        return Conflict("ORDER_CASE_HAS_MULTIPLE_ORDERS", "Der Vorgang enthält mehrere Aufträge.");
                }
            }

            // Any case line with a nonzero delivered or invoiced quantity blocks the change, with
            // NULL read as zero; TOP (1) is used because one such row is enough.
            using (var lines = connection.ExecuteReader(@"
SELECT TOP (1) P.VorPosID
FROM KHKVKVorgaengePositionen AS P WITH (UPDLOCK, HOLDLOCK)
WHERE P.Mandant = " + scope + " AND P.VorID = " + caseKey + @"
AND (ISNULL(P.GGGeliefert, 0) <> 0 OR ISNULL(P.GGBerechnet, 0) <> 0)"))
                return lines.Read() ? Conflict("ORDER_ALREADY_DELIVERED", "Der Vorgang hat gelieferte oder berechnete Mengen.") : null;
        }

        private static bool Flag(object value)
        {
            // Non-null values that convert to a nonzero integer give true: 1 or true give true,
            // while 0 or DBNull give false.
            return value != null && value != DBNull.Value && Convert.ToInt32(value, CultureInfo.InvariantCulture) != 0;
        }

        private static string ReadText(DataContainer input, string field)
        {
            // An absent field yields null, so the callers treat it as not given.
            return input.ContainsField(field) ? input.GetValue<string>(field) : null;
        }

        private static DataActionResult<DataContainer> Invalid(string message)
        {
            // The message is returned as a ValidationFailed result with both extra arguments null.
            return DataActionResult.ValidationFailed<DataContainer>(message, null, null);
        }

        private static DataActionResult<DataContainer> Conflict(string code, string message)
        {
            // The result carries Conflict status and a single error message whose MessageCode
            // holds the machine-readable code.
            var result = new DataActionResult<DataContainer>();
            result.Status = DataActionResultStatus.Conflict;
            result.Messages.Add(new DataActionResultMessage { MessageCode = code, Message = message, Severity = DataActionResultMessageSeverity.Error });
            return result;
        }
    }
}
