/*
 * Moves a quantity of one article variant from one storage place to another as internal transfer
 * bookings, keyed by a caller's request id so that retries are idempotent. Create checks the input
 * and the privilege. Then, in one database transaction, it locks on a hash of the request id,
 * replays any booking already made under that reference, checks both places and the article,
 * reserves untracked stock rows oldest first, and saves one engine booking per reserved row. It
 * commits only when a re-read shows the exact movement, and any earlier exit rolls back in the
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Sagede.Core.Data;
using Sagede.OfficeLine.Data;
using Sagede.OfficeLine.Engine;
using Sagede.OfficeLine.Shared;
using Sagede.OfficeLine.Shared.RealTimeData;
using Sagede.OfficeLine.Wawi.LagerEngine;
using Sagede.Shared.RealTimeData.Common;
namespace IxlaNo.Stock
{
    /// <summary>
    /// Only Create does work; the read, update, delete and execute overrides at the end refuse
    /// every call.
    /// </summary>
    public sealed class WarehouseTransferService : DataServiceBase
    {
        /// <summary>
        /// Used for every reader and input conversion so that decimals parse the same whatever the
        /// server culture is.
        /// </summary>
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        /// <summary>
        /// Written to each booking; the SQL in ReadBooking repeats this literal as its filter.
        /// </summary>
        private const string TransferKind = "IU";
        /// <summary>
        /// Returns ValidationFailed, Forbidden, NotFound, Conflict with a message code, or
        /// Succeeded with the booking summary; in validation-only mode nothing is saved.
        /// </summary>
        public override DataActionResult<DataContainer> Create(DataActionRequest<DataContainer> request)
        {
            var input = request == null ? null : request.Data;
            if (input == null) return Invalid("Ein Umbuchungsobjekt ist erforderlich.");
            // Missing or null fields fall back to 0 or an empty string through Field, so a missing
            // place id fails the checks below rather than throwing.
            int sourceId = Field(input, "QuellPlatzID", 0),
                targetId = Field(input, "ZielPlatzID", 0),
                variant = Field(input, "AuspraegungID", 0);
            string article = (Field(input, "Artikelnummer", "") ?? "").Trim();
            decimal amount = Field(input, "Menge", 0m);
            string requestId = (Field(input, "AufrufId", "") ?? "").Trim();
            // After trimming, the article must be 1 to 31 characters and the request id 1 to 100
            // characters; the place ids must be positive and different, the variant may be 0, and
            // the amount must be above 0 and at most the stated bound.
            if (sourceId <= 0 || targetId <= 0 || sourceId == targetId || variant < 0
                || article.Length == 0 || article.Length > 31 || amount <= 0m
                || amount > 922337203685477m || requestId.Length == 0
                || requestId.Length > 100)
                return Invalid("Artikelnummer, positive Menge, zwei verschiedene Lagerplätze sowie eine AufrufId bis 100 Zeichen sind erforderlich.");
            var mandant = Mandant;
            // The privilege is checked before the transaction opens, so a refused user takes no
            // locks.
            if (!mandant.Security.ValidateUserPrivilegeInsert(
                    "ediLagerplatzbuchungen.Sage.Wawi", string.Empty, mandant.Benutzer.Name, mandant.Id))
                return DataActionResult.Forbidden<DataContainer>("Die Sage-Berechtigung zur Lagerbuchung fehlt.");
            // Digest yields 64 hex characters, so the reference is "WM-" plus 28 of them, 31
            // characters in all; the same request id always gives the same reference, which is how
            // repeats are found.
            string reference = "WM-" + Digest(requestId).Substring(0, 28);
            var connection = ((GenericDevice)mandant.MainDevice).GenericConnection;
            // Every return or exception inside the try leaves this false, so the finally block
            // rolls back the partial writes and releases the transaction-owned locks.
            bool committed = false;
            connection.BeginTransaction();
            try
            {
                // The lock comes before ReadBooking, so two concurrent calls with one request id
                // cannot both find no booking and both write.
                if (!LockRequest(reference))
                    return Conflict("TRANSFER_BUSY", "Die AufrufId wird gerade verarbeitet. Wiederhole den Aufruf mit derselben AufrufId.");
                var existing = ReadBooking(reference);
                if (existing != null)
                {
                    // A repeat must match every field, with the article compared
                    // case-insensitively; a match returns the stored booking with Wiederholung
                    // true and writes nothing.
                    if (existing.From != sourceId || existing.To != targetId || existing.Variant != variant
                        || existing.Amount != amount || !string.Equals(existing.Article, article, StringComparison.OrdinalIgnoreCase))
                        return Conflict("REQUEST_ID_ALREADY_USED", "Die AufrufId gehört zu einer anderen Umbuchung.");
                    return DataActionResult.Succeeded(Result(existing, requestId, true));
                }
                // Checking the lower id first means that transfers A to B and B to A lock the two
                // place rows in the same order.
                if (!UsablePlace(Math.Min(sourceId, targetId)) || !UsablePlace(Math.Max(sourceId, targetId)))
                    return Conflict("LOCATION_NOT_AVAILABLE", "Quell- und Ziellagerplatz müssen aktiv, frei und für Lagerbuchungen zugelassen sein.");
                const string itemSql = @"SELECT A.Lagermengeneinheit,A.DezimalstellenLager,A.DezimalstellenBasis,
                    A.UmrechnungsFaktorLME,A.Nachweispflicht,A.ChargenPflicht
                  FROM KHKArtikel A JOIN KHKArtikelVarianten V ON V.Mandant=A.Mandant AND V.Artikelnummer=A.Artikelnummer
                  WHERE A.Mandant={Mandant} AND A.Artikelnummer={Artikel} AND V.AuspraegungID={Variante}";
                int lmeDigits, baseDigits;
                decimal factor;
                string unit;
                // The join requires a variant row for the given AuspraegungID; without one the
                // result is NotFound.
                using (var item = Query(itemSql, Arg("Artikel", article), Arg("Variante", variant)))
                {
                    if (!item.Read()) return DataActionResult.NotFound<DataContainer>();
                    // A value of 3 in either column is refused before any stock is reserved.
                    if (Convert.ToInt32(item["Nachweispflicht"], Invariant) == 3
                        || Convert.ToInt32(item["ChargenPflicht"], Invariant) == 3)
                        return Conflict("TRACKING_REQUIRED", "Dieser Artikel erfordert Chargen- oder Seriennummernnachweise. Buche ihn in der Sage-Lagererfassung.");
                    lmeDigits = Convert.ToInt32(item["DezimalstellenLager"], Invariant);
                    baseDigits = Convert.ToInt32(item["DezimalstellenBasis"], Invariant);
                    factor = Convert.ToDecimal(item["UmrechnungsFaktorLME"], Invariant);
                    unit = Convert.ToString(item["Lagermengeneinheit"], Invariant);
                }
                // The storage digits are clamped to 0..4 and the amount may not carry more
                // decimals than that: with 2 digits, 1.255 rounds to 1.26 and is rejected, while
                // 1.25 passes. A factor at or below zero is refused because it feeds the
                // base-quantity conversion.
                if (factor <= 0m || decimal.Round(amount, Math.Min(4, Math.Max(0, lmeDigits))) != amount)
                    return Invalid("Die Menge muss zur Lagermengeneinheit und ihren Nachkommastellen passen.");
                // Both balances are summed over all of the place's rows and read under lock, so
                // that after saving the differences can be compared with the amount.
                decimal before = Balance(sourceId, article, variant), targetBefore = Balance(targetId, article, variant);
                // Vollständige FIFO-Reservierung vor dem Schreiben. Nicht reservierter
                // Bestand bleibt auch bei gleicher Artikelnummer und Auspraegung stehen.
                var sources = SourceRows(sourceId, article, variant, amount);
                if (sources == null)
                    return Conflict("INSUFFICIENT_STOCK", "Am Quelllagerplatz reicht der frei buchbare Bestand ohne Chargen- oder Seriennummernnachweis nicht aus.");
                // An application year outside the short range throws here, and the finally block
                // still rolls back.
                short year = checked((short)ApplicationYear);
                var source = new Lagerplatz(mandant, ApplicationDate) { PlatzHandle = sourceId };
                var target = new Lagerplatz(mandant, ApplicationDate) { PlatzHandle = targetId };
                var job = new LagerJob(mandant, ApplicationDate, year, false)
                { Erfassungsdatum = ApplicationDate, Benutzer = mandant.Benutzer.Name,
                  Standardtext = "IxlaNo Lagerumbuchung" };
                // Each allocation becomes its own booking that debits that exact stock row through
                // AbbuchBestand, with the row's receipt id and unit price; all of them share the
                // reference, so ReadBooking sees them together.
                foreach (var row in sources)
                {
                    var booking = new LagerplatzBuchung(mandant, ApplicationDate, year, false)
                    { Artikelnummer = article, AuspraegungsHandle = variant, MengeLager = row.Amount,
                      MengeBasis = ArtikelMengen.Transform(row.Amount, factor, true, checked((short)baseDigits), 0),
                      Bewegungsdatum = ApplicationDate, Zugangskennung = row.Receipt, Einzelpreis = row.UnitPrice,
                      Referenz = reference,
                      AbbuchBestand = new LagerEinzelbestand { BestandsHandle = row.Id, Abbuchmenge = row.Amount } };
                    booking.Lagerbewegungsart.Bewegungsart = TransferKind;
                    // The kind is checked once it is set on each booking; if
                    // IstUmbuchungManuellNichtschwebend is false, nothing further is saved.
                    if (!booking.Lagerbewegungsart.IstUmbuchungManuellNichtschwebend)
                        return Conflict("TRANSFER_KIND_UNAVAILABLE", "Die Sage-Bewegungsart IU ist für diese interne Umbuchung nicht verfügbar.");
                    // In validation-only mode Save is skipped, but the kind check still runs for
                    // each reserved row.
                    if (!request.IsOnlyValidation && !booking.Save(ref source, ref target, job, false, false, true, true, false))
                        return Conflict("SAGE_TRANSFER_REFUSED", EngineMessage(booking));
                }
                if (request.IsOnlyValidation)
                {
                    // The preview is built from the input, so Job, BuchungsID and AnzahlBuchungen
                    // stay 0; the finally block still rolls back because committed stays false.
                    var preview = new Booking { Article = article, Variant = variant, From = sourceId, To = targetId, Amount = amount };
                    return DataActionResult.Succeeded(Result(preview, requestId, false));
                }
                // The write is confirmed only if the job id is positive, the summed booked amount
                // equals the request, the source fell by the amount and the target rose by it:
                // with before 10, target 2 and amount 4, after must be 6 and targetAfter 6.
                var written = ReadBooking(reference);
                decimal after = Balance(sourceId, article, variant), targetAfter = Balance(targetId, article, variant);
                if (written == null || written.Job <= 0 || written.Amount != amount
                    || before - after != amount || targetAfter - targetBefore != amount)
                    return Conflict("TRANSFER_NOT_CONFIRMED", "Sage hat die erwartete Ab- und Zubuchung nicht bestätigt. Die Transaktion wurde zurückgenommen.");
                // committed is set straight after the commit so that the finally block does not
                // roll back a committed transaction.
                connection.CommitTransaction(); committed = true;
                var result = Result(written, requestId, false);
                // Replaces the unit that ReadBooking takes from a LEFT JOIN with the unit read
                // from the article row.
                result["Lagermengeneinheit"] = unit;
                result["QuellbestandVorher"] = before;
                result["QuellbestandNachher"] = after;
                result["ZielbestandVorher"] = targetBefore;
                result["ZielbestandNachher"] = targetAfter;
                return DataActionResult.Succeeded(result);
            }
            finally { if (!committed) connection.RollbackTransaction(); }
        }
        /// <summary>
        /// sp_getapplock with a Transaction owner holds the lock until commit or rollback and waits
        /// up to 10000 ms; a status of 0 or 1 means granted, and a negative status (timeout,
        /// deadlock, cancel, error) returns false. The client id in the resource name keeps equal
        /// request ids from different clients apart.
        /// </summary>
        private bool LockRequest(string reference)
        {
            const string sql = @"DECLARE @Status int;
                EXEC @Status = sys.sp_getapplock @Resource={Sperre}, @LockMode='Exclusive',
                     @LockOwner='Transaction', @LockTimeout=10000;
                SELECT @Status AS Status;";
            using (var reader = Query(sql, Arg("Sperre", "IxlaNo:Lager:" + Mandant.Id + ":" + reference))) return reader.Read() && Convert.ToInt32(reader["Status"], Invariant) >= 0;
        }
        /// <summary>
        /// True only if the place exists for this client, IstGesperrt and IstGesperrtInventur are
        /// 0, and its location is active with IstSperrlager 0; UPDLOCK,HOLDLOCK keeps the row
        /// locked until the transaction ends.
        /// </summary>
        private bool UsablePlace(int id)
        {
            const string sql = @"SELECT P.PlatzID FROM KHKLagerplaetze P WITH (UPDLOCK,HOLDLOCK)
                  JOIN KHKLagerorte L ON L.Mandant=P.Mandant AND L.Lagerkennung=P.Lagerkennung
                  WHERE P.Mandant={Mandant} AND P.PlatzID={Platz} AND P.IstGesperrt=0
                    AND P.IstGesperrtInventur=0 AND L.Aktiv<>0 AND L.IstSperrlager=0";
            using (var reader = Query(sql, Arg("Platz", id))) return reader.Read();
        }
        /// <summary>
        /// COALESCE turns "no rows" into 0, so the single Read always finds a row.
        /// </summary>
        private decimal Balance(int place, string article, int variant)
        {
            const string sql = @"SELECT COALESCE(SUM(Bestand),0) AS Bestand FROM KHKLagerplatzbestaende WITH (UPDLOCK,HOLDLOCK)
                  WHERE Mandant={Mandant} AND PlatzID={Platz} AND Artikelnummer={Artikel} AND AuspraegungID={Variante}";
            using (var reader = Query(sql, Arg("Platz", place), Arg("Artikel", article), Arg("Variante", variant)))
            { reader.Read(); return Convert.ToDecimal(reader["Bestand"], Invariant); }
        }
        /// <summary>
        /// One reserved slice of a stock row: the row id, the quantity taken from it, and the row's
        /// receipt id and unit price.
        /// </summary>
        private sealed class Allocation { public int Id; public decimal Amount; public string Receipt; public decimal UnitPrice; }
        /// <summary>
        /// Walks eligible rows by Eingangsdatum and then BestandsID, taking the smaller of the
        /// remaining amount and the row's stock: with amount 5 and rows of 3 and 4, it takes 3 and
        /// then 2 and stops reading. Rows with a pending booking, a pick position, or any batch or
        /// serial record are skipped, and the result is null if the rows run out before the amount
        /// reaches 0.
        /// </summary>
        private List<Allocation> SourceRows(int place, string article, int variant, decimal amount)
        {
            var rows = new List<Allocation>();
            const string sql = @"SELECT B.BestandsID,B.Bestand,B.Zugangskennung,B.Einzelpreis
                FROM KHKLagerplatzbestaende B WITH (UPDLOCK,HOLDLOCK)
                WHERE B.Mandant={Mandant} AND B.PlatzID={Platz} AND B.Artikelnummer={Artikel} AND B.AuspraegungID={Variante}
                  AND B.Bestand>0 AND COALESCE(B.IDSchwebendeBuchung,0)=0 AND COALESCE(B.PickPosID,0)=0
                  AND NOT EXISTS (SELECT 1 FROM KHKLagerplatzbestaendeChargen C WHERE C.Mandant=B.Mandant AND C.BestandsID=B.BestandsID)
                  AND NOT EXISTS (SELECT 1 FROM KHKLagerplatzbestaendeSerienNr S WHERE S.Mandant=B.Mandant AND S.BestandsID=B.BestandsID)
                ORDER BY B.Eingangsdatum,B.BestandsID";
            using (var reader = Query(sql, Arg("Platz", place), Arg("Artikel", article), Arg("Variante", variant)))
                while (amount > 0m && reader.Read())
                {
                    decimal take = Math.Min(amount, Convert.ToDecimal(reader["Bestand"], Invariant));
                    rows.Add(new Allocation { Id = Convert.ToInt32(reader["BestandsID"], Invariant),
                        Amount = take,
                        Receipt = Convert.ToString(reader["Zugangskennung"], Invariant),
                        UnitPrice = Convert.ToDecimal(reader["Einzelpreis"], Invariant) });
                    amount -= take;
                }
            return amount == 0m ? rows : null;
        }
        /// <summary>
        /// Holds either the grouped summary read from the database or the preview built from the
        /// input.
        /// </summary>
        private sealed class Booking
        {
            public string Article, Unit; public int Variant, From, To; public decimal Amount;
            public int Job, FirstId, Count;
        }
        /// <summary>
        /// Groups the reference's IU bookings by job, article, variant and both places, summing
        /// MengeLager, counting rows and taking the lowest BuchungsID; only the first group is
        /// read, and null means no booking exists yet.
        /// </summary>
        private Booking ReadBooking(string reference)
        {
            const string sql = @"SELECT B.Job,B.Artikelnummer,B.AuspraegungID,B.HerkunftsLPKennung,B.ZielLPKennung,
                       SUM(B.MengeLager) AS Menge,MIN(B.BuchungsID) AS BuchungsID,COUNT(*) AS Buchungen,
                       MAX(A.Lagermengeneinheit) AS Einheit
                  FROM KHKLagerplatzbuchungen B LEFT JOIN KHKArtikel A ON A.Mandant=B.Mandant AND A.Artikelnummer=B.Artikelnummer
                  WHERE B.Mandant={Mandant} AND B.Referenz={Referenz} AND B.Bewegungsart='IU'
                  GROUP BY B.Job,B.Artikelnummer,B.AuspraegungID,B.HerkunftsLPKennung,B.ZielLPKennung";
            using (var reader = Query(sql, Arg("Referenz", reference)))
            {
                if (!reader.Read()) return null;
                return new Booking { Job = Convert.ToInt32(reader["Job"], Invariant),
                    FirstId = Convert.ToInt32(reader["BuchungsID"], Invariant),
                    Count = Convert.ToInt32(reader["Buchungen"], Invariant),
                    Amount = Convert.ToDecimal(reader["Menge"], Invariant),
                    Article = Convert.ToString(reader["Artikelnummer"], Invariant),
                    Variant = Convert.ToInt32(reader["AuspraegungID"], Invariant),
                    From = Convert.ToInt32(reader["HerkunftsLPKennung"], Invariant),
                    To = Convert.ToInt32(reader["ZielLPKennung"], Invariant),
                    Unit = Convert.ToString(reader["Einheit"], Invariant) };
            }
        }
        private static DataContainer Result(Booking booking, string requestId, bool repeated)
        {
            // The container key is the job id, which is 0 for a preview.
            var result = new DataContainer { KeyValue = booking.Job.ToString(Invariant) };
            result["AufrufId"] = requestId;
            result["Artikelnummer"] = booking.Article;
            result["AuspraegungID"] = booking.Variant;
            result["QuellPlatzID"] = booking.From;
            result["ZielPlatzID"] = booking.To;
            result["Menge"] = booking.Amount;
            result["Lagermengeneinheit"] = booking.Unit;
            result["JobID"] = booking.Job;
            result["BuchungsID"] = booking.FirstId;
            result["AnzahlBuchungen"] = booking.Count;
            result["Wiederholung"] = repeated;
            return result;
        }
        /// <summary>
        /// Each {Name} token is replaced by the provider placeholder and bound in order; {Mandant}
        /// is bound automatically as a short from the client id. Argument values must be non-null
        /// because their runtime type becomes the parameter type, and callers must dispose of the
        /// reader.
        /// </summary>
        private IGenericReader Query(string sql, params KeyValuePair<string, object>[] arguments)
        {
            var connection = ((GenericDevice)Mandant.MainDevice).GenericConnection;
            foreach (var argument in arguments) sql = sql.Replace("{" + argument.Key + "}", connection.GetParameterPlaceholder(argument.Key));
            bool hasMandant = sql.Contains("{Mandant}"); if (hasMandant) sql = sql.Replace("{Mandant}", connection.GetParameterPlaceholder("Mandant"));
            var command = connection.CreateCommand(GenericCommandType.Text, sql, false);
            if (hasMandant) command.AppendInParameter("Mandant", typeof(short), Mandant.Id);
            foreach (var argument in arguments) command.AppendInParameter(argument.Key, argument.Value.GetType(), argument.Value);
            return command.ExecuteReader();
        }
        private static KeyValuePair<string, object> Arg(string name, object value) => new KeyValuePair<string, object>(name, value);
        /// <summary>
        /// Missing, null or DBNull yields the fallback; other values go through Convert.ChangeType
        /// with the invariant culture, so a value that cannot be converted throws out of Create
        /// before the transaction opens.
        /// </summary>
        private static T Field<T>(DataContainer input, string name, T fallback)
        {
            object value; return input.TryGetValue(name, out value) && value != null && value != DBNull.Value ? (T)Convert.ChangeType(value, typeof(T), Invariant) : fallback;
        }
        /// <summary>
        /// Returns the SHA-256 of the UTF-8 bytes as 64 uppercase hex characters without
        /// separators.
        /// </summary>
        private static string Digest(string value)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "");
        }
        private static string EngineMessage(LagerplatzBuchung booking)
        {
            string details = booking.Errors.GetDescriptionSummary();
            // Engine error details are cut to 500 characters; without details only the fixed
            // refusal text is returned.
            return string.IsNullOrWhiteSpace(details) ? "Sage hat die Umbuchung abgelehnt." : "Sage hat die Umbuchung abgelehnt. " + details.Substring(0, Math.Min(500, details.Length));
        }
        private static DataActionResult<DataContainer> Invalid(string message) => DataActionResult.ValidationFailed<DataContainer>(message, null, null);
        /// <summary>
        /// Builds a Conflict result carrying one critical message whose code the caller can match,
        /// such as TRANSFER_BUSY or INSUFFICIENT_STOCK.
        /// </summary>
        private static DataActionResult<DataContainer> Conflict(string code,string message)
        {
            var result = new DataActionResult<DataContainer> { Status = DataActionResultStatus.Conflict };
            result.Messages.Add(new DataActionResultMessage { MessageCode=code,Message=message,Severity=DataActionResultMessageSeverity.Critical });
            return result;
        }
        /// <summary>
        /// Reads answer NotFound; update and delete answer Forbidden, and Execute throws, so only
        /// Create's POST path books anything.
        /// </summary>
        public override DataActionResult<DataContainer> GetItem(DataActionRequest request) => DataActionResult.NotFound<DataContainer>();
        public override DataActionResult<DataContainerSet> GetList(DataActionRequest request) => DataActionResult.NotFound<DataContainerSet>();
        public override DataActionResult<DataContainer> Update(DataActionRequest<DataContainer> request) => DataActionResult.Forbidden<DataContainer>("Dieser Endpunkt akzeptiert POST.");
        public override DataActionResult Delete(DataActionRequest request) => DataActionResult.Forbidden("Dieser Endpunkt akzeptiert POST.");
        public override DataServiceExecuteResponse Execute(DataServiceExecuteRequest request) => throw new NotSupportedException("Dieser Endpunkt akzeptiert POST.");
    }
}
