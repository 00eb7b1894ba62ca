/*
 * Runs a POST-only data endpoint that checks, forwards, corrects or edits Sage sales or purchase
 * documents. A subclass picks the side through Sales, which sets the table prefix, the capture
 * direction and the privilege name. Create checks the input and the privilege, opens a
 * transaction, locks the source row and its case, and loads the source document. It then branches:
 * Pruefen only reports, Aendern edits an open order in place, and Uebernehmen or Korrigieren
 * build, verify and save a new target document. Create's finally block rolls back unless the
 * committed flag was set right after CommitTransaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Sagede.Core.Data;
using Sagede.Core.Tools;
using Sagede.OfficeLine.Data;
using Sagede.OfficeLine.Engine;
using Sagede.OfficeLine.Security;
using Sagede.OfficeLine.Shared.RealTimeData;
using Sagede.OfficeLine.Wawi.BelegEngine;
using Sagede.OfficeLine.Wawi.Basic;
using Sagede.OfficeLine.Wawi.LagerEngine;
using Sagede.OfficeLine.Wawi.Tools;
using Sagede.Shared.RealTimeData.Common;

namespace IxlaNo.Documents
{
    // Checks, forwards, corrects or edits Sage documents. Each mutating call
    // stays inside one Sage transaction.
    public abstract class DocumentWorkflowService : DataServiceBase
    {
        /// <summary>
        /// Used for every number conversion and formatting, so digests, SQL literals and parsed
        /// input do not depend on the server culture.
        /// </summary>
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        /// <summary>
        /// Supplied by the subclass. It decides the privilege name, Direction and Prefix, and
        /// whether the purchase-only fields and checks below apply.
        /// </summary>
        protected abstract bool Sales { get; }
        /// <summary>
        /// Passed to every Beleg constructor in this class, so loaded and created documents all
        /// belong to the same side.
        /// </summary>
        Erfassungsart Direction => Sales ? Erfassungsart.Verkauf : Erfassungsart.Einkauf;
        /// <summary>
        /// Prepended to every table name in the SQL below. For example, Sales true turns "Belege"
        /// into "KHKVKBelege".
        /// </summary>
        string Prefix => Sales ? "KHKVK" : "KHKEK";

        /// <summary>
        /// Reads are not served. All work goes through Create, so GetItem and GetList always answer
        /// NotFound.
        /// </summary>
        public override DataActionResult<DataContainer> GetItem(DataActionRequest request) =>
            DataActionResult.NotFound<DataContainer>();
        public override DataActionResult<DataContainerSet> GetList(DataActionRequest request) =>
            DataActionResult.NotFound<DataContainerSet>();
        /// <summary>
        /// Update and Delete are refused with a hint to use POST. Execute throws instead of
        /// returning a result.
        /// </summary>
        public override DataActionResult<DataContainer> Update(DataActionRequest<DataContainer> request) =>
            DataActionResult.Forbidden<DataContainer>("Dieser Endpunkt akzeptiert POST.");
        public override DataActionResult Delete(DataActionRequest request) =>
            DataActionResult.Forbidden("Dieser Endpunkt akzeptiert POST.");
        public override DataServiceExecuteResponse Execute(DataServiceExecuteRequest request) =>
            throw new NotSupportedException("Dieser Endpunkt akzeptiert POST.");

        // Transport POST; the explicit action decides whether this is validation,
        // a new forwarding hop, or a correction over an existing Sage case.
        public override DataActionResult<DataContainer> Create(DataActionRequest<DataContainer> request)
        {
            // A null request or null Data both count as missing input. This happens before any
            // transaction is opened.
            var input = request?.Data;
            if (input == null)
                return Invalid("BelID und Aktion sind erforderlich.");

            // Field returns the fallback when the key is absent, so a missing Aktion becomes ""
            // and a missing BelID becomes 0. Both then fail the check below.
            var action = Field(input, "Aktion", "");
            var sourceId = Field(input, "BelID", 0);
            // Only these four exact, case-sensitive action names pass. A BelID of zero or less is
            // rejected before any database access.
            if (sourceId <= 0 || !new[] { "Pruefen", "Uebernehmen", "Korrigieren", "Aendern" }.Contains(action))
                return Invalid("BelID und Aktion Pruefen, Uebernehmen, Korrigieren oder Aendern sind erforderlich.");

            string permission = Sales ? "ediVKBelegerfassung.Sage.Wawi" : "ediEKBelegerfassung.Sage.Wawi";
            OLSecurity security = Mandant.Security;
            string userName = Mandant.Benutzer.Name;
            // Pruefen needs read rights, Aendern needs update rights, and both booking actions
            // need insert rights on the side-specific privilege.
            bool allowed = action == "Pruefen"
                ? security.ValidateUserPrivilegeRead(permission, "", userName, Mandant.Id)
                : action == "Aendern"
                    ? security.ValidateUserPrivilegeUpdate(permission, "", userName, Mandant.Id)
                    : security.ValidateUserPrivilegeInsert(permission, "", userName, Mandant.Id);
            if (!allowed)
                return DataActionResult.Forbidden<DataContainer>("Die Sage-Berechtigung zur Belegkette fehlt.");

            // The same connection is used by Query and by the Beleg objects. The transaction
            // therefore spans the locking reads, the Sage save and the link checks.
            IGenericConnection connection = Mandant.MainDevice.GenericConnection;
            // Set only directly after CommitTransaction. Every early return, and every exception,
            // leaves it false so the finally block rolls back.
            bool committed = false;
            // Preserve the concurrency view of the case for the full mutation.
            connection.BeginTransaction();
            try
            {
                int caseId = 0;
                // UPDLOCK with HOLDLOCK keeps the source row locked until the transaction ends.
                // Concurrent calls for the same BelID therefore run one after another.
                using (var caseReader = Query("SELECT VorID FROM " + Prefix + "Belege WITH (UPDLOCK,HOLDLOCK) WHERE Mandant={Mandant} AND BelID={ID}", sourceId))
                {
                    if (!caseReader.Read())
                        return DataActionResult.NotFound<DataContainer>();
                    // A VorID of zero or less means the document has no Sage case yet. Further
                    // down, only VPA documents may continue without one.
                    caseId = Convert.ToInt32(caseReader["VorID"], Invariant);
                }
                bool caseClosed = false;
                // The case row is locked as well, and its GGErfuellt flag is later used to refuse
                // edits to a closed case.
                if (caseId > 0)
                {
                    using var caseReader = Query("SELECT GGErfuellt FROM " + Prefix + "Vorgaenge WITH (UPDLOCK,HOLDLOCK) WHERE Mandant={Mandant} AND VorID={ID}", caseId);
                    if (!caseReader.Read())
                        return Conflict("NO_SAGE_CASE", "Der Sage-Vorgang fehlt.");
                    caseClosed = Convert.ToBoolean(caseReader["GGErfuellt"], Invariant);
                }

                // Loaded after the locks are taken, so the document state matches the locked rows.
                using var sourceDocument = new Beleg(Mandant, Direction, true);
                if (!sourceDocument.Load(sourceId))
                    return DataActionResult.NotFound<DataContainer>();
                // VPA without VorID: Sage did not link this offer to an order yet.
                if (caseId <= 0 && sourceDocument.Kennzeichen != "VPA")
                    return Conflict("NO_SAGE_CASE", "Der Beleg hat keinen Sage-Vorgang. Prüfe den Beleg in Sage.");

                // Captured before any change as a "BelID:Kennzeichen" list. A document without a
                // case gets an empty list.
                var documentsBefore = caseId > 0 ? CaseDocuments(caseId) : "";
                // Both successor kinds are worked out up front. Pruefen reports them, and the
                // booking actions pick one of them as targetKind.
                var forward = ForwardKind(sourceDocument.Kennzeichen);
                var correction = CorrectionKind(sourceDocument.Kennzeichen);
                // Pruefen returns without committing, so the finally block rolls back and releases
                // the locks.
                if (action == "Pruefen")
                    return DataActionResult.Succeeded(Response(sourceDocument, sourceId, action, forward, correction, documentsBefore, false));

                if (action == "Aendern")
                {
                    // Only documents with kind VVA, VSS or EBB are accepted as orders for editing.
                    if (sourceDocument.Kennzeichen != "VVA" && sourceDocument.Kennzeichen != "VSS" && sourceDocument.Kennzeichen != "EBB")
                        return Conflict("NOT_AN_ORDER", "Für Änderungen einen Verkaufsauftrag oder eine Einkaufsbestellung angeben.");
                    // An order that already has successors is not edited here.
                    bool hasSuccessor = Sales ? sourceDocument.HatFolgebeleg || HasSuccessor(sourceId)
                                              : SagePurchaseOrderSuccessors.Exists(Mandant, sourceId);
                    // The guidance text is built with successor set to true, so it points the
                    // caller to the successor documents.
                    if (hasSuccessor)
                        return Conflict("ORDER_HAS_SUCCESSOR", Guidance(sourceDocument.Kennzeichen, forward, correction, true));
                    // The order is editable only when the case is not fulfilled and the document
                    // is fully saved (Gebucht).
                    if (caseClosed || sourceDocument.Speicherstatus != BelegSpeicherstatus.Gebucht)
                        return Conflict("ORDER_NOT_OPEN", "Nur vollständig gespeicherte offene Aufträge sind änderbar.");
                    // EditOrder returns null on success or a message. A message ends the call as a
                    // validation failure, and changes already made in memory are rolled back with
                    // the transaction.
                    var edited = EditOrder(sourceDocument, input);
                    if (edited != null) return Invalid(edited);
                    // In validation-only mode, Calculate and Validate still run but Save is
                    // skipped, and no commit follows.
                    if (!sourceDocument.Calculate(true) || !sourceDocument.Validate() ||
                        (!request.IsOnlyValidation && !sourceDocument.Save(true)))
                        return Conflict("SAGE_SAVE_REFUSED", SaveGuidance(sourceDocument));
                    if (!request.IsOnlyValidation) { connection.CommitTransaction(); committed = true; }
                    return DataActionResult.Succeeded(Response(sourceDocument, sourceId, action, forward, correction, documentsBefore, false));
                }

                // From here on only Uebernehmen and Korrigieren remain. Both need a caller-chosen
                // AufrufId so that a repeated call can be recognised.
                var requestId = Field(input, "AufrufId", "").Trim();
                if (requestId.Length == 0 || requestId.Length > 100)
                    return Invalid("Für eine Buchung ist eine stabile AufrufId mit maximal 100 Zeichen erforderlich.");
                // Korrigieren uses the reversal kind and Uebernehmen uses the forward kind. Either
                // can be null for a kind with no automatic transition.
                var targetKind = action == "Korrigieren" ? correction : forward;
                if (targetKind == null)
                    return Conflict("NO_AUTOMATIC_TRANSITION", Guidance(sourceDocument.Kennzeichen, forward, correction, false));
                var selection = ReadSelection(input);
                // ReadSelection returns null for any invalid row. A correction always reverses the
                // whole document, so any submitted position is rejected for Korrigieren.
                if (selection == null || (action == "Korrigieren" && selection.Count != 0))
                    return Invalid("Positionen brauchen eindeutige QuellBelPosID und positive Mengen. Eine Korrektur übernimmt den gesamten Beleg.");
                // The reference is "WMCP-" plus the first 28 hex characters of the AufrufId's
                // SHA-256, which makes 33 characters. The same AufrufId always gives the same
                // reference.
                var referenceValue = "WMCP-" + Digest(requestId).Substring(0, 28);
                var fingerprint = Digest(sourceId.ToString(Invariant) + ":" + action + ":" +
                    string.Join("|", selection.OrderBy(pair => pair.Key).Select(pair => pair.Key.ToString(Invariant) + ":" +
                    pair.Value.Quantity.ToString("G29", Invariant) + ":" + pair.Value.Location.ToString(Invariant) +
                    (pair.Value.ExpectedPrice.HasValue ? ":P=" + pair.Value.ExpectedPrice.Value.ToString("G29", Invariant) : ""))));
                // FindRequest returns 0 when no earlier document carries the reference, -1 when it
                // does but with another fingerprint, and otherwise that document's BelID.
                var existing = FindRequest(caseId, sourceId, referenceValue, fingerprint);
                if (existing == -1)
                    return Conflict("REQUEST_ID_ALREADY_USED", "Die AufrufId wurde für andere Buchungsdaten verwendet.");
                // A replay is answered before the status and successor checks. Otherwise the
                // replay could be refused by the result of its own earlier run, for example
                // OFFER_ALREADY_ACCEPTED.
                if (existing > 0)
                {
                    // The earlier result is reloaded and reported with Wiederholung set to true.
                    // Nothing new is booked, and the transaction is rolled back.
                    using var repeated = new Beleg(Mandant, Direction, true);
                    if (!repeated.Load(existing))
                        return Conflict("REQUEST_RESULT_UNAVAILABLE", "Die AufrufId ist vorhanden, der Ergebnisbeleg ließ sich nicht öffnen.");
                    return DataActionResult.Succeeded(Response(repeated, sourceId, action, ForwardKind(repeated.Kennzeichen), CorrectionKind(repeated.Kennzeichen), CaseDocuments(repeated.VorgangsHandle), true));
                }
                // Forwarding or reversing needs a fully saved source document.
                if (sourceDocument.Speicherstatus != BelegSpeicherstatus.Gebucht)
                    return Conflict("SOURCE_NOT_POSTED", "Speichere den Vorgänger vollständig in Sage.");
                // Any document that references the offer through ReferenzBelID counts as an
                // acceptance.
                if (sourceDocument.Kennzeichen == "VPA" && HasSuccessor(sourceId))
                    return Conflict("OFFER_ALREADY_ACCEPTED", "Für dieses Angebot existiert bereits ein Folgebeleg. Öffne den verknüpften Auftrag.");
                // For VLL and ELL, a correction is refused while any invoice booked from this
                // document still has base quantity that is not reversed.
                if (action == "Korrigieren" && (sourceDocument.Kennzeichen == "VLL" || sourceDocument.Kennzeichen == "ELL") && HasUnreversedInvoice(sourceId))
                    return Conflict("INVOICE_MUST_BE_REVERSED_FIRST", "Der Lagerbeleg wurde bereits berechnet. Prüfe zuerst die zugehörige Rechnung, erzeuge ihren zulässigen Gegenbeleg und korrigiere anschließend die Lagerbewegung.");
                // Forwarding is refused once any net quantity has been booked into this document's
                // reversal kind.
                if (action == "Uebernehmen" && correction != null && TransferredQuantities(sourceId, correction).Count > 0)
                    return Conflict("SOURCE_ALREADY_REVERSED", "Dieser Beleg wurde bereits korrigiert. Wähle einen gültigen Vorgänger.");

                using var target = new Beleg(Mandant, Direction, true);
                // The target uses the application date and year. The checked cast throws on a year
                // outside the short range, and the finally block then rolls back.
                if (!target.Initialize(targetKind, ApplicationDate, checked((short)ApplicationYear)) ||
                    !target.SetKonto(sourceDocument.A0Konto, false))
                    return Conflict("TARGET_INITIALIZATION_FAILED", "Sage konnte die Folgebelegart oder das Konto nicht initialisieren.");
                // For an unlinked offer no case is set here. The check after saving still requires
                // Sage to have given the target a positive VorID.
                if (caseId > 0) target.SetVorgangsHandle(caseId);
                // This link is read back after saving as ReferenzBelID and must equal sourceId.
                target.HandleReferenzbeleg = sourceId;
                // Let Sage prepare the conversion of an offer into an order.
                if (Sales && sourceDocument.Kennzeichen == "VPA" && action == "Uebernehmen" && !SageOfferConversion.Prepare(sourceDocument, target))
                    return Conflict("OFFER_ALREADY_ACCEPTED", "Das Angebot ist bereits übernommen oder passt nicht zum Sage-Vorgang.");
                // TransferPositions fills the target by reversal, by offer copy or by case
                // positions, depending on the action and whether a case exists.
                if (!TransferPositions(sourceDocument, target, caseId, action == "Korrigieren"))
                    return Conflict("TRANSFER_REFUSED", "Sage konnte die Positionen des Vorgängers nicht übernehmen. Prüfe Belegart und offene Mengen.");
                // Counts only earlier saved documents, because the target is not saved yet. For
                // Uebernehmen the result limits the quantity still available per case position.
                var transferred = TransferredQuantities(sourceId, targetKind);
                // A complete reversal may exist only once per source document.
                if (action == "Korrigieren" && transferred.Count > 0)
                    return Conflict("CORRECTION_ALREADY_EXISTS", "Für diesen Beleg ist bereits eine Gegenbuchung vorhanden.");
                // Trims quantities, drops unselected lines and sets stock locations. Any returned
                // message aborts the booking.
                var selectionError = ApplySelection(sourceDocument, target, selection, transferred, action == "Korrigieren");
                if (selectionError != null)
                    return Conflict("POSITION_TRANSFER_REFUSED", selectionError);

                // These two values let FindRequest recognise this booking when the same AufrufId
                // is sent again.
                target.Referenznummer = referenceValue;
                target.Referenzzeichen = fingerprint;
                // In validation-only mode the call stops after Validate and returns the unsaved
                // target, which is then rolled back.
                if (!target.Calculate(true) || !target.Validate() || (!request.IsOnlyValidation && !target.Save(true)))
                    return Conflict("SAGE_SAVE_REFUSED", SaveGuidance(target));
                if (!request.IsOnlyValidation)
                {
                    // Reads the saved row back inside the same transaction. A mismatch returns a
                    // Conflict while committed is still false, so Sage's save is rolled back.
                    using (var saved = Query("SELECT VorID,ReferenzBelID FROM " + Prefix + "Belege WHERE Mandant={Mandant} AND BelID={ID}", target.Handle))
                    {
                        // The link must point to the source, and the case must be positive and
                        // equal to the locked case when there was one.
                        if (!saved.Read() || Convert.ToInt32(saved["ReferenzBelID"], Invariant) != sourceId ||
                            Convert.ToInt32(saved["VorID"], Invariant) <= 0 ||
                            (caseId > 0 && Convert.ToInt32(saved["VorID"], Invariant) != caseId))
                            return Conflict("LINK_NOT_PERSISTED", "Sage hat die Vorgängerbeziehung nicht korrekt gespeichert. Die Buchung wurde zurückgenommen.");
                    }
                    // Verify that Sage linked the offer to the saved order.
                    if (Sales && !SageOfferConversion.IsPersisted(Mandant, target))
                        return Conflict("OFFER_LINK_NOT_PERSISTED", "Sage konnte das Angebot nicht mit dem Auftrag verknüpfen.");
                    // Committed only after every check has passed.
                    connection.CommitTransaction(); committed = true;
                }
                // The response describes the new target, with the next kinds derived from
                // targetKind and the case list read after saving.
                return DataActionResult.Succeeded(Response(target, sourceId, action, ForwardKind(targetKind), CorrectionKind(targetKind), CaseDocuments(target.VorgangsHandle), false));
            }
            finally { if (!committed) connection.RollbackTransaction(); }
        }

        /// <summary>
        /// One requested source line: a positive quantity, a location where 0 means none given, and
        /// an optional expected unit price. The values are fixed at construction.
        /// </summary>
        sealed class Selection
        {
            public decimal Quantity { get; private set; }
            public int Location { get; private set; }
            public decimal? ExpectedPrice { get; private set; }
            public Selection(decimal quantity, int location, decimal? expectedPrice)
            {
                Quantity = quantity;
                Location = location;
                ExpectedPrice = expectedPrice;
            }
        }

        /// <summary>
        /// Fills the target in one of three ways and returns false when nothing usable results.
        /// </summary>
        static bool TransferPositions(Beleg source, Beleg target, int caseId, bool correction)
        {
            bool result;
            if (correction)
            {
                // A correction asks Sage to add reversal positions for the whole source document.
                result = target.AddStornobelegPositionen(source.Handle, true);
            }
            else if (caseId <= 0)
            {
                // An offer that no order references yet has no Sage case.
                result = CopyOffer(source, target);
            }
            else
            {
                // Collects the distinct positive case-position IDs of the article lines. For
                // example, lines on case positions 31, 32 and 31 give "31,32".
                int[] sourcePositionIds = source.Positionen
                    .Where(p => p.Positionstyp == Positionstyp.Artikelposition)
                    .Select(p => p.VorgangspositionsHandle).Where(id => id > 0).Distinct().ToArray();
                // A source without linked article lines cannot be forwarded through its case.
                if (sourcePositionIds.Length == 0) result = false;
                else
                {
                    var positions = target.AddVorgangspositionenIntern(caseId, true,
                        string.Join(",", sourcePositionIds.Select(id => id.ToString(Invariant))), new Sagede.OfficeLine.Wawi.Basic.Message());
                    // A null or empty result from Sage makes the transfer fail.
                    if (positions == null || positions.Count == 0) result = false;
                    else
                    {
                        if (target.Positionen.Count == 0)
                        {
                            // The returned positions are added only when the
                            // target does not hold them yet.
                            foreach (var position in positions) target.Positionen.Add(position);
                        }
                        // Success means the target holds at least one position, whichever way it
                        // got them.
                        result = target.Positionen.Count > 0;
                    }
                }
            }
            return result;
        }

        // Copies delivery address, ZKD and all positions of an offer onto the target.
        static bool CopyOffer(Beleg source, Beleg target)
        {
            // The delivery address and ZKD are copied only when the offer has them. A refusal by
            // Sage aborts the whole copy.
            if (source.A1AdressNummer > 0 && !target.SetLieferadresse(source.A1AdressNummer)) return false;
            if (!string.IsNullOrEmpty(source.ZKDBezeichnung) && !target.SetZkd(source.ZKDBezeichnung)) return false;
            // Every position is copied in source order, including non-article lines.
            foreach (BelegPosition sourcePosition in source.Positionen)
            {
                var position = new BelegPosition(target);
                if (!position.Initialize(sourcePosition.Positionstyp)) return false;
                // Only article lines get the article, unit, quantity, price, discount, date and
                // cost fields. Other position types keep only their texts and memo.
                if (sourcePosition.Positionstyp == Positionstyp.Artikelposition)
                {
                    if (!position.SetArtikel(sourcePosition.Artikelnummer, sourcePosition.AuspraegungsHandle)) return false;
                    position.Mengeneinheit = sourcePosition.Mengeneinheit;
                    position.Menge = sourcePosition.Menge;
                    position.Einzelpreis = sourcePosition.Einzelpreis;
                    // The copied price is flagged as manual, so the offer's unit price is set
                    // explicitly on the new line.
                    position.IstEinzelpreisManuell = true;
                    position.Rabatt = sourcePosition.Rabatt;
                    position.Liefertermin = sourcePosition.Liefertermin;
                    position.Kostenstelle = sourcePosition.Kostenstelle;
                    position.Kostentraeger = sourcePosition.Kostentraeger;
                }
                position.Bezeichnung1 = sourcePosition.Bezeichnung1;
                position.Bezeichnung2 = sourcePosition.Bezeichnung2;
                position.Memo = sourcePosition.Memo;
                target.Positionen.Add(position);
            }
            // An offer with no positions yields false, and Create answers TRANSFER_REFUSED.
            return target.Positionen.Count > 0;
        }

        // Appends Sage's error summary, truncated to 600 characters.
        static string SaveGuidance(Beleg document)
        {
            // A blank summary gives a generic hint. Otherwise at most 600 characters are appended,
            // so a 900-character summary keeps only its first 600.
            string detail = document.Errors.GetDescriptionSummary();
            return string.IsNullOrWhiteSpace(detail)
                ? "Sage hat die Buchung abgelehnt. Prüfe Lagerplatz, offene Menge, Belegstatus und Buchungsperiode."
                : "Prüfe Lagerplatz, offene Menge, Belegstatus und Buchungsperiode. Sage: " + detail.Substring(0, Math.Min(600, detail.Length));
        }

        // Updates only header and line fields; no positions are added or removed.
        string EditOrder(Beleg order, DataContainer input)
        {
            // DateTime.MinValue is the "not submitted" value throughout this method.
            var delivery = Field(input, "Liefertermin", DateTime.MinValue);
            // A purchase order's supplier confirmation is part of the same Sage change.
            var purchaseOrderConfirmation = Sales ? null : Field<string>(input, "LieferantenBestaetigungsnummer", null);
            // For sales the value is always null, and it is still passed to the check.
            if (!SagePurchaseOrderConfirmation.IsValidNumber(purchaseOrderConfirmation))
                return "Die Lieferanten-Bestätigungsnummer benötigt 1 bis 35 Zeichen.";
            // The supplier confirmation number changes only when one was submitted.
            if (purchaseOrderConfirmation != null) SagePurchaseOrderConfirmation.SetNumber(order, purchaseOrderConfirmation);
            var lines = input.GetChild<DataContainerSet>("Positionen");
            // A header date sets the order date to its date part and derives the delivery week
            // from it by DIN 1355.
            if (delivery != DateTime.MinValue)
            {
                order.Liefertermin = delivery.Date;
                order.Lieferwoche = CalendarWeekDIN1355.FromDate(order.Liefertermin).ToInt32;
                // Purchase lines with a confirmed supplier date keep their date.
                var confirmedLines = new HashSet<int>();
                // Collects the source line IDs of submitted purchase lines that carry a confirmed
                // supplier date in this request.
                if (!Sales && lines != null)
                {
                    foreach (DataContainer submitted in lines)
                        if (Field(submitted, "LieferterminBestaetigt", DateTime.MinValue) != DateTime.MinValue)
                            confirmedLines.Add(Field(submitted, "QuellBelPosID", 0));
                }
                // Sales lines all take the header date. Purchase lines keep their date if they are
                // confirmed in this request or already have a confirmed date.
                foreach (var line in order.Positionen.Where(p => p.Positionstyp == Positionstyp.Artikelposition))
                    if (Sales || (!confirmedLines.Contains(line.Handle) && !SagePurchaseOrderConfirmation.ConfirmedDate(line).HasValue)) line.Liefertermin = delivery.Date;
            }
            // With no line changes, the call succeeds only when a header date or a confirmation
            // number was given.
            if (lines == null || lines.Count == 0)
                return delivery == DateTime.MinValue && purchaseOrderConfirmation == null
                    ? "Liefertermin oder Positionsänderungen sind erforderlich." : null;
            var changed = new HashSet<int>();
            // Every submitted line must match an article line of this order by Handle. Lines
            // cannot be added or removed here.
            foreach (DataContainer child in lines)
            {
                var submittedId = Field(child, "QuellBelPosID", 0);
                var line = order.Positionen.FirstOrDefault(p => p.Handle == submittedId && p.Positionstyp == Positionstyp.Artikelposition);
                var quantity = Field(child, "Menge", 0m);
                var lineDelivery = Field(child, "Liefertermin", DateTime.MinValue);
                // Only purchase orders read a confirmed supplier date. For sales it stays at the
                // "not submitted" value.
                var supplierDate = Sales ? DateTime.MinValue : Field(child, "LieferterminBestaetigt", DateTime.MinValue);
                if (supplierDate != DateTime.MinValue &&
                    !DateTimeHelper.IsValidDate(supplierDate))
                    return "LieferterminBestaetigt muss ein gültiges Datum sein.";
                if (submittedId <= 0 || !changed.Add(submittedId) || line == null || quantity < 0 ||
                    (quantity == 0 && lineDelivery == DateTime.MinValue && supplierDate == DateTime.MinValue))
                    return "Jede Änderung braucht eine vorhandene QuellBelPosID, eine positive Menge oder einen Liefertermin.";
                // A quantity of 0 leaves the line quantity as it is. A new quantity also refreshes
                // the base quantity.
                if (quantity > 0) { line.Menge = quantity; line.RefreshBasismenge(false, line.MengeBasisNks); }
                if (lineDelivery != DateTime.MinValue) line.Liefertermin = lineDelivery.Date;
                if (supplierDate != DateTime.MinValue) SagePurchaseOrderConfirmation.SetConfirmedDate(line, supplierDate);
            }
            return null;
        }

        /// <summary>
        /// True when any document on the same side has this ID as its ReferenzBelID.
        /// </summary>
        bool HasSuccessor(int id)
        {
            using var successorReader = Query("SELECT 1 FROM " + Prefix + "Belege WHERE Mandant={Mandant} AND ReferenzBelID={ID}", id);
            return successorReader.Read();
        }

        /// <summary>
        /// A fixed chain per kind, for example VVA or VSS to VLL. Only ELL looks up its successor
        /// kind in the document-type table. Unknown kinds get null.
        /// </summary>
        string ForwardKind(string kind)
        {
            switch (kind)
            {
                case "VPA": return "VVA";
                case "VVA": case "VSS": return "VLL";
                case "VLL": return "VFR";
                case "EPA": return "EBB";
                case "EBB": return "ELL";
                case "ELL": return FindKind("GGBerechnet", "GGBerechnetWirkung", 1, "GGGeliefert", "Rechnungseingang");
                default: return null;
            }
        }

        string CorrectionKind(string kind)
        {
            // Only VFR, VLL and ELL are mapped here. On the purchase side, the kind that
            // ForwardKind returns for ELL also gets a reversal kind.
            switch (kind)
            {
                case "VFR": return FindKind("GGBerechnet", "GGBerechnetWirkung", -1, "GGGeliefert", "Stornorechnung");
                case "VLL": return FindKind("GGGeliefert", "GGGeliefertWirkung", -1, "GGBerechnet", "Rücklieferung");
                case "ELL": return FindKind("GGRetour", "GGRetourWirkung", 1, "GGBerechnet", "Rücklieferung");
            }
            // A purchase invoice following a goods receipt is reversed by an invoice cancellation.
            return Sales == false && kind == ForwardKind("ELL") ? FindKind("GGBerechnet", "GGBerechnetWirkung", -1, "GGGeliefert", "Rechnungsstorno") : null;
        }

        // Picks the document type with the given effect, preferring the given
        // name; otherwise only a unique candidate is accepted.
        string FindKind(string effect, string sign, int direction, string excluded, string preferred)
        {
            // Collects every matching kind, in case none carries the preferred name.
            var candidates = new List<string>();
            // The column names come only from the constant arguments given by ForwardKind and
            // CorrectionKind. Collective documents are excluded.
            using var kindReader = Query("SELECT Kennzeichen,Bezeichnung FROM " + Prefix + "Belegarten WHERE " + effect + "<>0 AND " + sign + "=" + direction.ToString(Invariant) + " AND " + excluded + "=0 AND IstSammelbeleg=0 ORDER BY Kennzeichen");
            while (kindReader.Read())
            {
                var kind = Convert.ToString(kindReader["Kennzeichen"], Invariant);
                // A case-insensitive name match returns at once, even when other candidates were
                // read before it.
                if (string.Equals(Convert.ToString(kindReader["Bezeichnung"], Invariant), preferred, StringComparison.OrdinalIgnoreCase)) return kind;
                candidates.Add(kind);
            }
            // Without a name match, exactly one candidate is needed. Zero or several give null,
            // which Create treats as "no automatic transition".
            return candidates.Count == 1 ? candidates[0] : null;
        }

        DataContainer Response(Beleg document, int sourceId, string action, string forward, string correction, string caseDocuments, bool repeated)
        {
            // The key and BelID are the handle of the reported document. This is the new target
            // after a booking and the source for Pruefen and Aendern.
            var response = new DataContainer { KeyValue = document.Handle.ToString(Invariant) };
            response["BelID"] = document.Handle;
            response["QuellBelID"] = sourceId;
            response["VorID"] = document.VorgangsHandle;
            response["Kennzeichen"] = document.Kennzeichen;
            response["Belegnummer"] = document.BelegnummerFormatiert;
            response["Liefertermin"] = document.Liefertermin;
            // Only purchase responses carry the supplier confirmation number.
            if (!Sales) response["LieferantenBestaetigungsnummer"] = SagePurchaseOrderConfirmation.ReadNumber(document);
            response["Aktion"] = action;
            response["NaechstesKennzeichen"] = forward;
            response["KorrekturKennzeichen"] = correction;
            response["Vorgangsbelege"] = caseDocuments;
            response["Wiederholung"] = repeated;
            // For EBB the successor check goes through SagePurchaseOrderSuccessors. All other
            // kinds use the document's own HatFolgebeleg flag.
            var hasSuccessor = document.Kennzeichen == "EBB"
                ? SagePurchaseOrderSuccessors.Exists(Mandant, document.Handle)
                : document.HatFolgebeleg;
            var guidance = Guidance(document.Kennzeichen, forward, correction, hasSuccessor);
            // The default status only says whether a reversal kind exists. Pruefen then refines it
            // below.
            var status = correction == null ? "KeinGegenbeleg" : "Moeglich";
            // Pruefen reports an existing reversal first. Only when there is none does it check
            // whether an unreversed invoice blocks correcting a VLL or ELL.
            if (action == "Pruefen" && correction != null)
            {
                if (TransferredQuantities(document.Handle, correction).Count > 0)
                {
                    status = "BereitsKorrigiert";
                    guidance = "Für diesen Beleg ist bereits ein Gegenbeleg im Sage-Vorgang vorhanden.";
                }
                else if ((document.Kennzeichen == "VLL" || document.Kennzeichen == "ELL") && HasUnreversedInvoice(document.Handle))
                {
                    status = "RechnungZuerst";
                    guidance = "Korrigiere zuerst die zugehörige Rechnung. Prüfe danach den Lagerbeleg erneut.";
                }
            }
            // After a booked correction, the guidance always describes the result, whatever the
            // status.
            if (action == "Korrigieren")
                guidance = "Der Sage-Gegenbeleg ist erfasst. Der Originalbeleg bleibt im Vorgang. Prüfe Buchungsstatus, Restmenge und bei Lagerkorrekturen den Bestand.";
            response["KorrekturStatus"] = status;
            response["Guidance"] = guidance;
            var items = new DataContainerSet();
            // Balances are keyed by case-position ID. An offer without a case gets none, and its
            // items omit the balance fields.
            var balances = Balances(document.VorgangsHandle);
            foreach (var position in document.Positionen.Where(p => p.Positionstyp == Positionstyp.Artikelposition))
            {
                var item = new DataContainer();
                // The source line reference is returned as QuellBelPosID, so a caller can send it
                // back as a selection key.
                item["QuellBelPosID"] = position.HandleReferenz;
                item["BelPosID"] = position.Handle;
                item["VorPosID"] = position.VorgangspositionsHandle;
                item["Artikelnummer"] = position.Artikelnummer;
                item["Menge"] = position.Menge;
                if (!Sales)
                {
                    // Purchase documents also report their units and the confirmed supplier date.
                    item["Mengeneinheit"] = position.Mengeneinheit;
                    item["Basismengeneinheit"] = position.BasisMengeneinheit;
                    item["Preiseinheit"] = position.Preiseinheit;
                    item["LieferterminBestaetigt"] = SagePurchaseOrderConfirmation.ConfirmedDate(position);
                }
                item["Einzelpreis"] = position.Einzelpreis;
                item["Liefertermin"] = position.Liefertermin;
                if (balances.TryGetValue(position.VorgangspositionsHandle, out var balance))
                {
                    item["BestelltBasis"] = balance[0];
                    item["GeliefertBasis"] = balance[1];
                    item["RetourBasis"] = balance[2];
                    item["BerechnetBasis"] = balance[3];
                    // Open = ordered − delivered + returned, floored at 0. For example, 10, 7 and
                    // 1 give 4, while 5, 6 and 0 give 0. The invoiced quantity does not enter this
                    // value.
                    item["OffenBasis"] = Math.Max(0m, balance[0] - balance[1] + balance[2]);
                }
                items.Add(item);
            }
            response.SetChild("Positionen", items);
            return response;
        }

        /// <summary>
        /// Lists every document of the case as "BelID:Kennzeichen", ordered by BelID and joined
        /// with ", ", for example "101:VVA, 102:VLL". An empty case gives "".
        /// </summary>
        string CaseDocuments(int id)
        {
            var values = new List<string>();
            using var documents = Query("SELECT B.BelID,B.Belegkennzeichen FROM " + Prefix + "BelegeVorgaenge V JOIN " + Prefix + "Belege B ON B.Mandant=V.Mandant AND B.BelID=V.BelID WHERE V.Mandant={Mandant} AND V.VorID={ID} ORDER BY B.BelID", id);
            while (documents.Read()) values.Add(documents["BelID"] + ":" + documents["Belegkennzeichen"]);
            return string.Join(", ", values);
        }

        /// <summary>
        /// Returns, per case position, [ordered, delivered, returned, invoiced], with NULL columns
        /// read as 0. A case ID of 0 or less gives an empty map without a query.
        /// </summary>
        Dictionary<int, decimal[]> Balances(int id)
        {
            var values = new Dictionary<int, decimal[]>();
            if (id <= 0) return values;
            using var rows = Query("SELECT VorPosID,COALESCE(GGBestellt,0) AS Bestellt,COALESCE(GGGeliefert,0) AS Geliefert,COALESCE(GGRetour,0) AS Retour,COALESCE(GGBerechnet,0) AS Berechnet FROM " + Prefix + "VorgaengePositionen WHERE Mandant={Mandant} AND VorID={ID}", id);
            while (rows.Read()) values[Convert.ToInt32(rows["VorPosID"], Invariant)] = new[] { Convert.ToDecimal(rows["Bestellt"], Invariant), Convert.ToDecimal(rows["Geliefert"], Invariant), Convert.ToDecimal(rows["Retour"], Invariant), Convert.ToDecimal(rows["Berechnet"], Invariant) };
            return values;
        }

        int FindRequest(int caseId, int sourceId, string reference, string fingerprint)
        {
            // An unlinked offer has no case, so its earlier results are found by ReferenzBelID
            // instead of VorID.
            var scope = caseId > 0 ? "VorID={ID}" : "ReferenzBelID={ID}";
            // Purchase documents may also hold the reference packed into Referenzzeichen.
            var referenceColumn = Sales ? "Referenznummer={Ref}" : "(Referenznummer={Ref} OR Referenzzeichen LIKE {PackedPrefix})";
            var sql = "SELECT BelID,Referenzzeichen FROM " + Prefix + "Belege WHERE Mandant={Mandant} AND " + scope + " AND " + referenceColumn;
            // The ID is the case or the source. The reference binds to {Ref}, and purchase calls
            // also bind "reference:%" as the LIKE pattern for the packed form.
            using var existing = Query(sql, caseId > 0 ? caseId : sourceId, reference, null, Sales ? null : reference + ":%");
            // Only the first matching row is looked at. No row means the AufrufId is new.
            if (!existing.Read()) return 0;
            var value = Convert.ToString(existing["Referenzzeichen"], Invariant);
            // The stored fingerprint must match exactly, or on the purchase side its packed form
            // must. Any other value gives -1.
            return string.Equals(value, fingerprint, StringComparison.Ordinal) ||
                   (!Sales && string.Equals(value, SagePurchaseOrderConfirmation.PackedWorkflowReference(reference, fingerprint), StringComparison.Ordinal))
                ? Convert.ToInt32(existing["BelID"], Invariant) : -1;
        }

        // Quantity per case position already booked from the source into the
        // target document type, less what was reversed again.
        Dictionary<int, decimal> TransferredQuantities(int sourceId, string targetKind)
        {
            // Maps case-position ID to a net quantity that is greater than 0.
            var result = new Dictionary<int, decimal>();
            // When targetKind has no reversal kind, an empty string is still bound, because Query
            // adds Gegenart for any non-null value.
            var reversalKind = CorrectionKind(targetKind) ?? "";
            // Booked sums the absolute quantities of each saved document of the target kind that
            // references the source, per case position. R sums saved reversals of that document
            // for the same case position. Each document counts booked minus reversed, not below 0.
            // Example: two deliveries of 4 and 3, with the 4 fully reversed, give 0 + 3 = 3.
            string sql = "WITH Booked AS (SELECT B.BelID,P.VorPosID,SUM(ABS(P.Menge)) AS Menge FROM " +
                Prefix + "Belege B JOIN " + Prefix + "BelegePositionen P ON P.Mandant=B.Mandant AND P.BelID=B.BelID " +
                "WHERE B.Mandant={Mandant} AND B.ReferenzBelID={ID} AND B.Belegkennzeichen={Ref} " +
                "AND B.SaveStatus=2 AND P.PosType=1 GROUP BY B.BelID,P.VorPosID) " +
                "SELECT B.VorPosID,SUM(CASE WHEN B.Menge>COALESCE(R.Menge,0) THEN B.Menge-COALESCE(R.Menge,0) ELSE 0 END) AS Menge " +
                "FROM Booked B OUTER APPLY (SELECT SUM(ABS(RP.Menge)) AS Menge FROM " + Prefix + "Belege R JOIN " + Prefix + "BelegePositionen RP " +
                "ON RP.Mandant=R.Mandant AND RP.BelID=R.BelID WHERE R.Mandant={Mandant} AND R.ReferenzBelID=B.BelID " +
                "AND R.Belegkennzeichen={Gegenart} AND R.SaveStatus=2 AND RP.VorPosID=B.VorPosID AND RP.PosType=1) R " +
                "GROUP BY B.VorPosID";
            using var reader = Query(sql, sourceId, targetKind, reversalKind);
            while (reader.Read())
            {
                var quantity = Convert.ToDecimal(reader["Menge"], Invariant);
                // Positions that net to zero are left out, so Count > 0 means some quantity is
                // still booked.
                if (quantity > 0) result[Convert.ToInt32(reader["VorPosID"], Invariant)] = quantity;
            }
            return result;
        }

        /// <summary>
        /// True when any saved invoice-effect document referencing the source still has base
        /// quantity for a case position beyond its saved negative-effect reversals. Invoice 5 with
        /// credit 5 gives false; with credit 3 it gives true.
        /// </summary>
        bool HasUnreversedInvoice(int sourceId)
        {
            string sql = "WITH Invoice AS (SELECT B.BelID,P.VorPosID,SUM(ABS(P.MengeBasis)) AS Menge FROM " +
                Prefix + "Belege B JOIN " + Prefix + "Belegarten A ON A.Kennzeichen=B.Belegkennzeichen JOIN " + Prefix + "BelegePositionen P " +
                "ON P.Mandant=B.Mandant AND P.BelID=B.BelID WHERE B.Mandant={Mandant} AND B.ReferenzBelID={ID} " +
                "AND B.SaveStatus=2 AND P.PosType=1 AND A.GGBerechnet<>0 AND A.GGBerechnetWirkung=1 " +
                "GROUP BY B.BelID,P.VorPosID) SELECT 1 FROM Invoice B OUTER APPLY (SELECT SUM(ABS(RP.MengeBasis)) AS Menge " +
                "FROM " + Prefix + "Belege R JOIN " + Prefix + "Belegarten RA ON RA.Kennzeichen=R.Belegkennzeichen JOIN " + Prefix + "BelegePositionen RP " +
                "ON RP.Mandant=R.Mandant AND RP.BelID=R.BelID WHERE R.Mandant={Mandant} AND R.ReferenzBelID=B.BelID " +
                "AND R.SaveStatus=2 AND RP.PosType=1 AND RP.VorPosID=B.VorPosID AND RA.GGBerechnet<>0 AND RA.GGBerechnetWirkung=-1) R " +
                "WHERE B.Menge>COALESCE(R.Menge,0)";
            using var reader = Query(sql, sourceId);
            return reader.Read();
        }

        static string Guidance(string kind, string forward, string correction, bool successor)
        {
            // The check order matters. An order with successors always gets the successor text,
            // even when forward or correction kinds exist.
            if (successor && (kind == "VVA" || kind == "VSS" || kind == "EBB"))
                return "Folgebelege bestehen bereits. Für eine Bestands- oder Rechnungskorrektur den betroffenen Folgebeleg prüfen. Der ursprüngliche Auftrag bzw. die Bestellung bleibt erhalten.";
            // Kinds with both a forward and a correction path, such as VLL, get the combined text.
            if (forward != null && correction != null)
                return "Offene Mengen können mit Uebernehmen weitergeführt werden. Für eine Gegenbuchung den betroffenen Beleg mit Korrigieren verarbeiten.";
            if (correction != null)
                return "Für die vollständige Gegenbuchung Korrigieren auf diesen Beleg anwenden. Lagerbewegung und Belegkette danach prüfen.";
            if (forward != null)
                return "Uebernehmen legt den nächsten Beleg im selben Sage-Vorgang an. Für Teilmengen QuellBelPosID und Menge angeben.";
            return "Für diese Belegart ist keine automatische Folgeaktion verfügbar. Prüfe Vorgang, Belegart und mögliche Gegenbelege in Sage.";
        }

        static Dictionary<int, Selection> ReadSelection(DataContainer input)
        {
            // No Positionen child gives an empty map, which means "whole document". Any invalid
            // row makes the whole selection null.
            var values = new Dictionary<int, Selection>();
            var children = input.GetChild<DataContainerSet>("Positionen");
            if (children == null) return values;
            foreach (DataContainer child in children)
            {
                int id = Field(child, "QuellBelPosID", 0);
                decimal quantity = Field(child, "Menge", 0m);
                int location = Field(child, "PlatzID", 0);
                // -1 means no price was given. Other negative prices are rejected, while 0 is
                // accepted as an expected price.
                decimal expectedPrice = Field(child, "ErwarteterEinzelpreis", -1m);
                // Example: rows {12, 2, 0} and {12, 1, 0} fail on the repeated ID 12. A row with
                // quantity 0 also fails.
                if (id <= 0 || quantity <= 0 || location < 0 || (expectedPrice < 0 && expectedPrice != -1m) || values.ContainsKey(id)) return null;
                values.Add(id, new Selection(quantity, location, expectedPrice != -1m ? expectedPrice : null));
            }
            return values;
        }

        static string ApplySelection(Beleg source, Beleg target, Dictionary<int, Selection> selection, Dictionary<int, decimal> alreadyTransferred, bool correction)
        {
            // An empty target cannot take a selection, whatever was requested.
            if (target.Positionen.Count == 0) return "Es gibt keine übertragbaren Positionen.";
            var sourcePositions = source.Positionen.Where(p => p.Positionstyp == Positionstyp.Artikelposition).ToList();
            var targetPositions = target.Positionen.Where(p => p.Positionstyp == Positionstyp.Artikelposition).ToList();
            var matched = new HashSet<int>();
            // Walks backwards, so removing index i does not shift the positions still to be
            // visited.
            for (int i = target.Positionen.Count - 1; i >= 0; i--)
            {
                var position = target.Positionen[i];
                // Reversal lines are kept exactly as Sage built them. For a correction the
                // selection is empty, so the final count check still passes.
                if (position.Positionstyp != Positionstyp.Artikelposition || correction)
                    continue;
                // The normal match goes through the target line's reference to the source line
                // handle.
                var quelle = sourcePositions.FirstOrDefault(p => p.Handle == position.HandleReferenz);
                // The index fallback needs equal article-line counts, so the index found in
                // targetPositions is valid in sourcePositions.
                if (quelle == null && source.Kennzeichen == "VPA" && sourcePositions.Count == targetPositions.Count)
                {
                    // Offer successors may lack HandleReferenz. Match the line at the
                    // same index only when article and variant agree.
                    var candidate = sourcePositions[targetPositions.IndexOf(position)];
                    if (candidate.Artikelnummer == position.Artikelnummer && candidate.AuspraegungsHandle == position.AuspraegungsHandle)
                        quelle = candidate;
                }
                if (quelle == null && position.VorgangspositionsHandle > 0)
                {
                    // Fall back to the only source line of the same case position.
                    var items = sourcePositions.Where(p => p.VorgangspositionsHandle == position.VorgangspositionsHandle).ToList();
                    if (items.Count == 1) quelle = items[0];
                }
                if (quelle == null) return "Sage hat die übernommene Artikelposition keinem eindeutigen Vorgänger zugeordnet.";
                // A missing entry leaves previous at 0, so the whole source quantity counts as
                // available.
                alreadyTransferred.TryGetValue(quelle.VorgangspositionsHandle, out var previous);
                // Available is the smaller of what Sage put on the target line and what the source
                // still has left. For example, source 10 with 6 already transferred and target 10
                // gives 4.
                var available = Math.Min(Math.Abs(position.Menge), Math.Abs(quelle.Menge) - previous);
                // Selections are keyed by source line handle, not by case position.
                if (!selection.TryGetValue(quelle.Handle, out var requested))
                {
                    // With an explicit selection, unselected lines are dropped;
                    // without one, the whole available quantity is taken.
                    if (selection.Count > 0 || available <= 0)
                    {
                        target.Positionen.Remove(i);
                        continue;
                    }
                    requested = new Selection(available, 0, null);
                }
                else if (!matched.Add(quelle.Handle)) return "Sage hat die ausgewählte Quellposition mehr als einmal übernommen.";
                // Asking for more than is available aborts the booking, with no partial result.
                if (requested.Quantity > available)
                    return "Die ausgewählte Menge überschreitet die von Sage übernehmbare Menge.";
                // The expected price must equal Sage's unit price exactly, with no tolerance.
                if (requested.ExpectedPrice.HasValue && requested.ExpectedPrice.Value != position.Einzelpreis)
                    return "Der angegebene Einzelpreis weicht vom Sage-Preis ab. Prüfe die Rechnung und Preiseinheit vor der Buchung.";
                var previousQuantity = position.Menge;
                // The old quantity is kept to check the case-position references before they are
                // rewritten.
                bool quantityChanged = requested.Quantity != position.Menge;
                if (quantityChanged)
                {
                    position.Menge = requested.Quantity;
                    position.RefreshBasismenge(false, position.MengeBasisNks);
                    // One reference may be shared by aggregated source positions;
                    // such partial quantities need an explicit allocation in Sage.
                    var references = position.VorgangspositionsReferenzen;
                    // Example: a line built from references of 4 and 6 cannot be cut to 5
                    // automatically.
                    if (references.Count > 1 && references.Any(reference => reference.Menge != 0 && Math.Abs(reference.Menge) != Math.Abs(previousQuantity)))
                        return "Teilmengen aus aggregierten Vorgangspositionen sind in Sage zuzuordnen.";
                    foreach (BelegVorgangspositionsReferenz reference in references)
                        if (references.Count == 1 || reference.Menge != 0)
                        {
                            // Each reference keeps its sign. A reference of −5 with a new quantity
                            // of 3 becomes −3, and its base quantity follows the same sign.
                            decimal sign = reference.Menge < 0 ? -1 : 1;
                            reference.Menge = sign * position.Menge;
                            reference.MengeBasis = sign * position.MengeBasis;
                        }
                }
                // Without an explicit location, a changed quantity keeps the single existing location.
                int locationHandle = requested.Location;
                // Without a requested location, a single existing location is kept only when the
                // quantity changed. Otherwise Sage's booking stays as it is.
                if (locationHandle == 0 && quantityChanged && position.Lagerplatz.Count == 1) locationHandle = position.Lagerplatz.Cast<LagerPosition>().First().PlatzHandle;
                if (locationHandle > 0)
                {
                    position.Lagerplatz.Clear();
                    decimal storageFactor = position.UmrechnungsfaktorLagerME;
                    // The stock quantity is base quantity divided by the storage factor, for
                    // example 12 / 6 = 2. A factor of 0 or less falls back to the line quantity.
                    var warehouse = new LagerPosition { PlatzHandle = locationHandle, Menge = storageFactor > 0 ? position.MengeBasis / storageFactor : position.Menge, MengeBasis = position.MengeBasis, BestandBuchen = true };
                    position.Lagerplatz.Add(warehouse, locationHandle.ToString(CultureInfo.InvariantCulture));
                    // Mark the stock booking as changed so that it is saved.
                    position.SetIstDirtyLagerbuchung(true);
                }
            }
            // Every selected source line must have been matched once, and at least one article
            // line must remain on the target.
            return matched.Count == selection.Count && target.Positionen.Any(p => p.Positionstyp == Positionstyp.Artikelposition)
                ? null : "Mindestens eine ausgewählte Quellposition ist im Vorgänger nicht übernehmbar.";
        }


        /// <summary>
        /// Replaces the named placeholders with the provider's parameter markers. Mandant and ID
        /// are bound whenever their placeholder appears. Referenz, PackedPrefix and Gegenart are
        /// bound only when a non-null value is passed, so callers must pass one for each of those
        /// placeholders they use. Every caller disposes the reader with using.
        /// </summary>
        IGenericReader Query(string sql, int id = 0, string reference = null, string reversalKind = null, string packedPrefix = null)
        {
            var connection = Mandant.MainDevice.GenericConnection;
            var command = connection.CreateCommand(GenericCommandType.Text, sql
                .Replace("{Mandant}", connection.GetParameterPlaceholder("Mandant"))
                .Replace("{ID}", connection.GetParameterPlaceholder("ID"))
                .Replace("{Ref}", connection.GetParameterPlaceholder("Referenz"))
                .Replace("{PackedPrefix}", connection.GetParameterPlaceholder("PackedPrefix"))
                .Replace("{Gegenart}", connection.GetParameterPlaceholder("Gegenart")), false);
            // The tenant ID is always bound as a short, matching every query's Mandant filter.
            if (sql.Contains("{Mandant}")) command.AppendInParameter("Mandant", typeof(short), Mandant.Id);
            if (sql.Contains("{ID}")) command.AppendInParameter("ID", typeof(int), id);
            if (reference != null) command.AppendInParameter("Referenz", typeof(string), reference);
            if (packedPrefix != null) command.AppendInParameter("PackedPrefix", typeof(string), packedPrefix);
            if (reversalKind != null) command.AppendInParameter("Gegenart", typeof(string), reversalKind);
            return command.ExecuteReader();
        }

        static T Field<T>(DataContainer data, string name, T fallback)
        {
            // A missing key, null or DBNull gives the fallback. Any other value is converted with
            // the invariant culture, so "2.5" becomes 2.5m, and a value that cannot be converted
            // throws.
            return data.TryGetValue(name, out var value) && value != null && value != DBNull.Value
                ? (T)Convert.ChangeType(value, typeof(T), Invariant) : fallback;
        }

        static string Digest(string value)
        {
            using var sha = SHA256.Create();
            // Returns the SHA-256 of the UTF-8 bytes as 64 uppercase hex characters, with
            // BitConverter's dashes removed.
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "");
        }

        /// <summary>
        /// Used for malformed input. Data-state problems go through Conflict instead.
        /// </summary>
        static DataActionResult<DataContainer> Invalid(string message) =>
            DataActionResult.ValidationFailed<DataContainer>(message);

        /// <summary>
        /// Builds a Conflict result with a single error message whose code lets callers tell the
        /// cases apart.
        /// </summary>
        static DataActionResult<DataContainer> Conflict(string code, string guidance) => new DataActionResult<DataContainer>
        {
            Status = DataActionResultStatus.Conflict,
            Messages = { new DataActionResultMessage { MessageCode = code, Message = guidance, Severity = DataActionResultMessageSeverity.Error } }
        };
    }
}
