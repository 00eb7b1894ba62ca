/*
 * Exposes ERP sales or purchase documents as a data service that creates documents from a posted
 * container and, on the purchase side, edits existing purchase orders. Create checks the request
 * and may open a transaction that locks a referenced document and any sales framework contracts.
 * It then builds a Beleg from header fields, balanced group and subtotal rows, and article or text
 * positions, and calculates, validates and saves it unless only validation is requested. Sales
 * rows that name a framework contract become contract calls; these are checked against open
 * quantities and confirmed after saving, before commit. Update locks one purchase order, applies
 * header and per-line changes, and saves in its own transaction. Reading, listing and deleting are
 * refused, and both write paths answer with ReadDocument, which reflects over the same field lists
 * used for input.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Sagede.Core.Data;
using Sagede.Core.Tools;
using Sagede.OfficeLine.Engine;
using Sagede.OfficeLine.Data;
using Sagede.OfficeLine.Shared;
using Sagede.OfficeLine.Shared.RealTimeData;
using Sagede.OfficeLine.Wawi.BelegEngine;
using Sagede.OfficeLine.Wawi.LagerEngine;
using Sagede.OfficeLine.Wawi.Tools;
using Sagede.Shared.RealTimeData.Common;

namespace IxlaNo.Documents
{
    /// <summary>
    /// Subclasses supply only Direction. Every other member reads Direction or the inherited
    /// Mandant context, so one subclass per document side reuses the whole flow.
    /// </summary>
    public abstract class DocumentService : DataServiceBase
    {
        /// <summary>
        /// Header names copied from the input onto the Beleg, and back into the result, by
        /// reflection. Each entry must be both a container key and the exact name of a public Beleg
        /// property.
        /// </summary>
        static readonly string[] HeaderFields = {
            "Referenznummer",
            "Referenzzeichen",
            "Lieferbedingung",
            "Memo",
            "Matchcode",
            "Kostenstelle",
            "Kostentraeger",
            "A1Anrede",
            "A1Name1",
            "A1Name2",
            "A1Zusatz",
            "A1Strasse",
            "A1Land",
            "A1Postleitzahl",
            "A1Ort",
            "A2Anrede",
            "A2Name1",
            "A2Name2",
            "A2Zusatz",
            "A2Strasse",
            "A2Land",
            "A2Postleitzahl",
            "A2Ort",
            "A1AnsprechpartnerHandle" };

        /// <summary>
        /// Position names handled the same way against BelegPosition. Rabatt is skipped for sales
        /// framework call lines, whose discount comes from the contract and is only compared.
        /// </summary>
        static readonly string[] PositionFields = {
            "Menge",
            "Rabatt",
            "Liefertermin",
            "Memo",
            "Kostenstelle",
            "Kostentraeger" };

        /// <summary>
        /// Every string-to-value conversion here uses the invariant culture, so a decimal must
        /// arrive as "12.5", not "12,5".
        /// </summary>
        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        /// <summary>
        /// Selects the sales or purchase side. This decides the expected Kennzeichen prefix, the
        /// privilege, the document-type table and contract type, and which branches of Create and
        /// Update run.
        /// </summary>
        protected abstract Erfassungsart Direction { get; }

        public override DataActionResult<DataContainer> Create( DataActionRequest<DataContainer> request )
        {
            // Every rejected input yields a validation failure rather than an exception. The cheap
            // shape checks here run before any ERP object is created.
            var input = request == null ? null : request.Data;
            if ( input == null ) return Invalid( "Ein JSON-Beleg ist erforderlich." );

            // Kennzeichen must have three characters, start with V on the sales side or E on the
            // purchase side, and exist in that side's document-type table. For example, VVA passes
            // only on the sales side, and only if that table has the row.
            bool sales = Direction == Erfassungsart.Verkauf;
            if ( !CanEdit( sales ) ) return DataActionResult.Forbidden<DataContainer>( "Die Sage-Berechtigung zur Belegerfassung fehlt." );

            var kind = Value<string>( input, "Kennzeichen", null );
            var customer = Value<string>( input, "A0Konto", null );
            if ( string.IsNullOrWhiteSpace( kind ) || string.IsNullOrWhiteSpace( customer ) ||
                kind.Length != 3 || kind[0] != ( sales ? 'V' : 'E' ) || !DocumentKindExists( kind, sales ) )
                return Invalid( "Kennzeichen und A0Konto müssen zum ERP-Belegtyp passen." );

            // A transaction is opened only when locks are needed. Together, transaction and
            // completed tell the finally block whether a rollback is owed.
            var connection = Mandant.MainDevice.GenericConnection;
            bool transaction = false;
            bool completed = false;
            var contractLines = new List<BelegPosition>();
            using ( var document = new Beleg( Mandant, Direction, true ) ) {
                try {
                    int sourceHandle = Value<int>( input, "ReferenzBelegHandle", 0 );
                    // The offer path is assumed when a sales VVA or VSS names a positive reference
                    // handle. The source document's own Kennzeichen is checked later, in
                    // ApplyHeader.
                    bool offer = sales && sourceHandle > 0 && ( kind == "VVA" || kind == "VSS" );
                    var positions = input.GetChild<DataContainerSet>( "Positionen" );
                    // Holds distinct positive contract handles from the rows. Being sorted, they
                    // are locked in ascending id order on every request.
                    var contracts = new SortedSet<int>();
                    if ( sales && positions != null ) {
                        foreach ( DataContainer row in positions ) {
                            int value = Value<int>( row, "RahmenvertragsHandle", 0 );
                            if ( value > 0 ) contracts.Add( value );
                        }
                    }
                    // Locks are taken before the document is built and are held until commit or
                    // rollback. A validation-only request still takes them, and the finally block
                    // then rolls back because completed stays false.
                    if ( offer || contracts.Count > 0 ) {
                        connection.BeginTransaction();
                        transaction = true;
                        if ( offer && !SageOfferConversion.Lock( Mandant, sourceHandle ) )
                            return Invalid( "Der Referenzbeleg wurde nicht gefunden." );
                        foreach ( int contract in contracts )
                            if ( !LockSalesFramework( contract ) )
                                return Invalid( "Der Verkaufsrahmenvertrag wurde im aktuellen Mandanten nicht gefunden." );
                    }
                    // Belegdatum is read first, with lowercase belegdatum as a fallback. Without
                    // either, the application date and year are used; with one, the year comes
                    // from the period that contains that date.
                    DateTime? documentDate = Value<DateTime?>( input, "Belegdatum", null ) ?? Value<DateTime?>( input, "belegdatum", null );
                    DateTime date = documentDate.HasValue ? documentDate.Value.Date : ApplicationDate;
                    short year = documentDate.HasValue ? (short) PeriodenWert.ToJahr( Mandant.PeriodenManager.Perioden.Date2Periode( date ).Value ) : (short) ApplicationYear;
                    // Initialize and SetKonto must succeed before ApplyHeader, because its
                    // reference check compares the source against the A0Konto set here.
                    if ( !document.Initialize( kind, date, year ) || !document.SetKonto( customer, false ) )
                        return Invalid( "Sage konnte die Belegart oder das Konto nicht initialisieren." );

                    string error = ApplyHeader( document, input, sales );
                    if ( error != null ) return Invalid( error );
                    // Rows pass through BalanceGroups first, so every group reaching AddPosition
                    // has a matching subtotal. contractLines collects sales call lines for the
                    // check after saving.
                    if ( positions != null )
                        foreach ( DataContainer row in BalanceGroups( positions ) ) {
                            error = AddPosition( document, row, contractLines );
                            if ( error != null ) return Invalid( error );
                        }
                    // When no rows produced positions but a reference document is set, that
                    // document's positions are copied instead. Only after this is an empty
                    // document rejected.
                    if ( document.Positionen.Count == 0 && document.HandleReferenzbeleg > 0 &&
                        !document.AddBelegPositionenReferenz( document.HandleReferenzbeleg, true ) )
                        return Invalid( "Sage konnte die Positionen des Referenzbelegs nicht übernehmen." );
                    if ( document.Positionen.Count == 0 ) return Invalid( "Mindestens eine Belegposition ist erforderlich." );

                    // Save is skipped for validation-only requests. These still run Calculate and
                    // Validate and return the calculated, unsaved document.
                    if ( !document.Calculate( true ) || !document.Validate() ||
                        ( !request.IsOnlyValidation && !document.Save( true ) ) )
                        return Invalid( "Sage hat den Beleg beim Berechnen, Prüfen oder Speichern abgelehnt." );
                    // After saving, the reference link and each contract call record are checked
                    // before commit. If any is missing, an error is returned and the finally block
                    // rolls back the transaction.
                    if ( transaction && !request.IsOnlyValidation ) {
                        if ( offer && !SageOfferConversion.IsPersisted( Mandant, document ) )
                            return Invalid( "Sage konnte das Angebot nicht mit dem Auftrag verknüpfen." );
                        foreach ( BelegPosition line in contractLines )
                            if ( !SalesFrameworkLinkExists( line ) )
                                return Invalid( "Sage konnte den Rahmenvertragsabruf nicht im Vorgang speichern." );
                        connection.CommitTransaction();
                        completed = true;
                    }
                    return DataActionResult.Succeeded( ReadDocument( document, sales ) );
                }
                catch ( System.ArgumentException exception ) { return Invalid( exception.Message ); }
                catch ( System.FormatException ) { return Invalid( "Mindestens ein Belegfeld hat ein ungültiges Format." ); }
                catch ( System.OverflowException ) { return Invalid( "Mindestens ein Belegfeld überschreitet den zulässigen Wertebereich." ); }
                finally { if ( transaction && !completed ) connection.RollbackTransaction(); }
            }
        }

        /// <summary>
        /// Returns null on success, or a message that Create wraps in a validation failure. The
        /// lookups that resolve keys through the ERP run before the raw field copy.
        /// </summary>
        string ApplyHeader( Beleg document, DataContainer input, bool sales )
        {
            string project = Value<string>( input, "Projektnummer", null );
            if ( !string.IsNullOrEmpty( project ) && !document.SetProjekt( project, false ) )
                return "Sage konnte das Projekt nicht zuordnen.";

            int addressNumber = Value<int>( input, "A1AdressNummer", 0 );
            if ( addressNumber > 0 && !document.SetLieferadresse( addressNumber ) )
                return "Sage konnte die Lieferanschrift nicht zuordnen.";

            string payer = Value<string>( input, "A2Konto", null );
            if ( !string.IsNullOrEmpty( payer ) && !document.SetAbweichendesRechnungsKonto( payer, true, true ) )
                return "Sage konnte das abweichende Rechnungskonto nicht zuordnen.";

            string paymentTerm = Value<string>( input, "ZKDBezeichnung", null );
            if ( !string.IsNullOrEmpty( paymentTerm ) && !document.SetZkd( paymentTerm ) )
                return "Sage konnte die Zahlungskondition nicht zuordnen.";

            // Because the raw copy runs after the lookups, an input value such as A1Name1
            // overwrites any value the lookups set for the same property.
            CopyFields( input, document, HeaderFields );
            // Lowercase liefertermin is a fallback key. The delivery week is recomputed from the
            // date using DIN 1355 week numbering, so both fields stay consistent.
            DateTime? delivery = Value<DateTime?>( input, "Liefertermin", null ) ?? Value<DateTime?>( input, "liefertermin", null );
            if ( delivery.HasValue ) {
                document.Liefertermin = delivery.Value.Date;
                document.Lieferwoche = CalendarWeekDIN1355.FromDate( document.Liefertermin ).ToInt32;
            }
            // The main contact handle arrives under AnsprechpartnerHandle. The second contact maps
            // to a different property on each side.
            CopyField( input, document, "AnsprechpartnerHandle", "A0AnsprechpartnerHandle" );
            CopyField( input, document, "A2AnsprechpartnerHandle", sales ? "RechnungAnsprechpartnerHandle" : "EKRechnungVonAnsprechpartnerHandle" );

            // Any value from 0 through Fixiert is accepted, but only Aktiv changes Speichermode.
            // It is set before the reference block, because an Aktiv document skips Prepare there.
            int status = Value<int>( input, "Speicherstatus", 0 );
            if ( status < 0 || status > (int) BelegSpeicherstatus.Fixiert ) return "Der angegebene Speicherstatus ist ungültig.";
            if ( status == (int) BelegSpeicherstatus.Aktiv ) document.Speichermode = BelegSpeicherstatus.Aktiv;

            // A nonzero reference must load and have the same account, compared
            // case-insensitively; a negative handle always fails. Only a VPA source becoming a VVA
            // or VSS that is not saved as Aktiv goes through SageOfferConversion.Prepare, and
            // Create later confirms that with IsPersisted.
            int reference = Value<int>( input, "ReferenzBelegHandle", 0 );
            if ( reference != 0 ) {
                using ( var source = new Beleg( Mandant, Direction, true ) ) {
                    if ( reference < 0 || !source.Load( reference ) || !string.Equals( source.A0Konto, document.A0Konto, System.StringComparison.OrdinalIgnoreCase ) )
                        return "Der Referenzbeleg gehört nicht zum angegebenen Konto.";
                    document.HandleReferenzbeleg = reference;
                    if (
                        sales && source.Kennzeichen == "VPA" &&
                        ( document.Kennzeichen == "VVA" || document.Kennzeichen == "VSS" ) &&
                        document.Speichermode != BelegSpeicherstatus.Aktiv &&
                        !SageOfferConversion.Prepare( source, document ) )
                        return "Das Angebot ist bereits übernommen oder passt nicht zum Sage-Vorgang.";
                }
            }

            // Custom fields go last. They throw ArgumentException on a missing or unknown name,
            // which Create returns as a validation message.
            ApplyCustomFields( input, document.UserProperties );
            return null;
        }

        /// <summary>
        /// A sales row with either contract handle is treated as a call (rav). On the purchase side
        /// the same handles only tag the line, after VerifyFramework. Returns null or an error
        /// message.
        /// </summary>
        string AddPosition( Beleg document, DataContainer row, List<BelegPosition> contractLines )
        {
            string kind = Value<string>( row, "Typ", "Artikel" );
            int contractId = Value<int>( row, "RahmenvertragsHandle", 0 );
            var contractPlan = Value<int>( row, "RahmenvertragPositionsHandle", 0 );
            bool rav = Direction == Erfassungsart.Verkauf && ( contractId != 0 || contractPlan != 0 );
            if ( kind != "Artikel" ) {
                if ( rav ) return "Rahmenvertragsabrufe sind nur für Artikelpositionen möglich.";
                return AddTextPosition( document, row, kind );
            }
            // Checked before the article loads, because a call with zero or negative quantity is
            // never accepted.
            if ( rav && Value<decimal>( row, "Menge", 0m ) <= 0 )
                return "Für den Rahmenvertragsabruf ist eine positive Menge erforderlich.";

            string article = Value<string>( row, "Artikelnummer", null );
            int variant = Value<int>( row, "AuspraegungsHandle", 0 );
            var line = new BelegPosition( document );
            if ( string.IsNullOrWhiteSpace( article ) || variant < 0 ||
                !line.Initialize( Positionstyp.Artikel ) || !line.SetArtikel( article, variant ) )
                return "Sage konnte den Artikel oder die Ausprägung der Position nicht laden.";

            // Quantity starts at 1 so the unit switch below has a defined basis. The row's Menge
            // is applied later, either in the unit branch or through the PositionFields copy.
            line.Menge = 1;
            // Only purchase rows may pick a unit, and only when it differs case-insensitively from
            // the article's default. Sales rows keep the default.
            string unit = Direction == Erfassungsart.Einkauf ? Value<string>( row, "Mengeneinheit", null ) : null;
            bool selectsUnit = !string.IsNullOrWhiteSpace( unit ) && !string.Equals( unit.Trim(), line.Mengeneinheit, System.StringComparison.OrdinalIgnoreCase );
            if ( selectsUnit && !SetPurchaseUnit( line, unit.Trim() ) )
                return "Die Mengeneinheit muss der Basis- oder Lieferanteneinheit des Artikels entsprechen.";
            // Reached only on the purchase side, since sales rows with handles set rav. Here both
            // handles must be positive, unlike sales calls, where plan 0 means no plan.
            if ( !rav && ( contractId != 0 || contractPlan != 0 ) ) {
                if ( contractId <= 0 || contractPlan <= 0 || !document.HatLicenseRahmenvertrag )
                    return "Die Rahmenvertragsposition benötigt zwei gültige Handles und eine Sage-Rahmenvertragslizenz.";
                if ( !VerifyFramework( document, article, variant, contractId, contractPlan ) )
                    return "Der aktive Rahmenvertrag muss zu Konto, Artikel, Variante und Belegseite passen.";
                line.RahmenvertragsHandle = contractId;
                line.RahmenvertragPositionsHandle = contractPlan;
            }
            // After a unit switch, the quantity is set in the new unit, and then the base quantity
            // and article price are refreshed for it.
            if ( selectsUnit ) {
                line.Menge = Value<decimal>( row, "Menge", 1m );
                line.RefreshBasismenge( true, line.MengeBasisNks );
                line.RefreshArtikelpreis();
            }
            // Call lines skip Rabatt, so the contract's discount stays and a requested discount is
            // only compared further down.
            foreach ( var key in PositionFields )
                if ( !rav || key != "Rabatt" ) CopyField( row, line, key, key );
            CopyField( row, line, "Bezeichnung", "Bezeichnung1" );
            object priceValue;
            // Einzelpreis counts as provided only when present and neither null nor DBNull. A
            // price of 0 still counts.
            bool priceProvided = row.TryGetValue( "Einzelpreis", out priceValue ) && priceValue != null && priceValue != System.DBNull.Value;
            // Call lines join the document before ApplySalesFramework runs and are not added again
            // at the end. A given price or discount must equal what the contract assigned; for
            // example, 9.90 given against a contract price of 9.50 is rejected.
            if ( rav ) {
                document.Positionen.Add( line );
                string frameworkError = ApplySalesFramework( document, line, contractId, contractPlan );
                if ( frameworkError != null ) return frameworkError;
                if ( priceProvided && line.Einzelpreis != Convert.ToDecimal( priceValue, Invariant ) )
                    return "Der angegebene Einzelpreis weicht vom Sage-Rahmenvertragspreis ab.";
                decimal? requestedDiscount = Value<decimal?>( row, "Rabatt", null );
                if ( requestedDiscount.HasValue && line.Rabatt != requestedDiscount.Value )
                    return "Der angegebene Rabatt weicht vom Sage-Rahmenvertragsrabatt ab.";
                contractLines.Add( line );
            }
            else if ( priceProvided ) {
                line.Einzelpreis = Convert.ToDecimal( priceValue, Invariant );
                line.IstEinzelpreisManuell = true;
            }

            // A non-empty Lager list replaces any storage assignment the line already holds. Each
            // PlatzId must be positive and unique, and each Menge nonzero (negative is allowed).
            // Entries are keyed by the id as invariant text.
            var locations = row.GetChild<DataContainerSet>( "Lager" );
            if ( locations != null && locations.Count > 0 ) {
                var placeIds = new HashSet<int>();
                line.Lagerplatz.Clear();
                foreach ( DataContainer location in locations ) {
                    int placeId = Value<int>( location, "PlatzId", 0 );
                    decimal menge = Value<decimal>( location, "Menge", 0m );
                    if ( placeId <= 0 || menge == 0 || !placeIds.Add( placeId ) )
                        return "Jede Lagerzuordnung benötigt einen eindeutigen Lagerplatz und eine Menge.";
                    line.Lagerplatz.Add( new LagerPosition { PlatzHandle = placeId, Menge = menge, BestandBuchen = true }, placeId.ToString( Invariant ) );
                }
            }
            ApplyCustomFields( row, line.UserProperties );
            if ( !rav ) document.Positionen.Add( line );
            return null;
        }

        /// <summary>
        /// Accepts only the base unit (ME1) or, when a positive conversion factor exists, the trade
        /// unit (ME2). Matching is case-insensitive and the stored spelling is written back. Any
        /// other unit returns false and leaves the position unchanged.
        /// </summary>
        static bool SetPurchaseUnit( BelegPosition position, string unit )
        {
            if ( string.Equals( unit, position.BasisMengeneinheit, System.StringComparison.OrdinalIgnoreCase ) )
            {
                position.Mengenart = ArtikelMengenart.ME1;
                position.Mengeneinheit = position.BasisMengeneinheit;
                return true;
            }
            if ( position.UmrechnungsfaktorHandelME > 0 && string.Equals( unit, position.HandelMengeneinheit, System.StringComparison.OrdinalIgnoreCase ) )
            {
                position.Mengenart = ArtikelMengenart.ME2;
                position.Mengeneinheit = position.HandelMengeneinheit;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Pairs every Gruppe with a Zwischensumme by inserting synthetic rows. An open group is
        /// closed before the next group and at the end, and a subtotal with no open group gets a
        /// group inserted at open. For Artikel A, Zwischensumme, Gruppe, Artikel B, the output is
        /// Gruppe, A, Zwischensumme, Gruppe, B, Zwischensumme, so groups never nest.
        /// </summary>
        static IEnumerable<DataContainer> BalanceGroups( DataContainerSet input )
        {
            var output = new List<DataContainer>();
            int open = 0;
            bool subtotal = false;
            foreach ( DataContainer row in input ) {
                string kind = Value<string>( row, "Typ", "Artikel" );
                if ( kind == "Gruppe" ) {
                    if ( subtotal ) output.Add( StructureLine( "Zwischensumme" ) );
                    subtotal = true;
                } else if ( kind == "Zwischensumme" ) {
                    if ( !subtotal ) output.Insert( open, StructureLine( "Gruppe" ) );
                    subtotal = false;
                    // output.Count + 1 is the index just past this subtotal, which is appended on
                    // the next line. The next inserted group therefore lands after it.
                    open = output.Count + 1;
                }
                output.Add( row );
            }
            if ( subtotal ) output.Add( StructureLine( "Zwischensumme" ) );
            return output;
        }

        /// <summary>
        /// Synthetic rows carry their kind as Bezeichnung, so they pass AddTextPosition's
        /// required-text check.
        /// </summary>
        static DataContainer StructureLine( string kind )
        {
            var row = new DataContainer(); row["Typ"] = kind; row["Bezeichnung"] = kind; return row;
        }

        /// <summary>
        /// Any Typ outside the three structure kinds is rejected. Only subtotals may carry a
        /// discount, from 0 to 100, and text lines also copy their text into Langtext.
        /// </summary>
        static string AddTextPosition( Beleg document, DataContainer row, string kind )
        {
            Positionstyp type;
            switch ( kind ) {
                case "Text": type = Positionstyp.Text; break;
                case "Gruppe": type = Positionstyp.Gruppe; break;
                case "Zwischensumme": type = Positionstyp.Zwischensumme; break;
                default: return "Typ muss Artikel, Text, Gruppe oder Zwischensumme sein.";
            }
            string text = Value<string>( row, "Bezeichnung", null );
            if ( string.IsNullOrWhiteSpace( text ) ) return "Text, Gruppe und Zwischensumme benötigen eine Bezeichnung.";
            decimal discount = Value<decimal>( row, "Rabatt", 0m );
            if ( discount < 0 || discount > 100 || ( discount != 0 && type != Positionstyp.Zwischensumme ) )
                return "Rabatt ist nur auf Zwischensummen mit 0 bis 100 Prozent zulässig.";
            var line = new BelegPosition( document );
            if ( !line.Initialize( type ) ) return "Sage konnte die Text- oder Gliederungsposition nicht initialisieren.";
            line.Bezeichnung1 = text;
            if ( type == Positionstyp.Text ) line.Langtext = text;
            if ( type == Positionstyp.Zwischensumme ) line.Rabatt = discount;
            document.Positionen.Add( line );
            return null;
        }

        /// <summary>
        /// Builds the response from the in-memory Beleg, so after a validation-only request the
        /// handles and numbers are whatever the unsaved document holds. Purchase results repeat
        /// Handle as BelID and BelPosID and the price as Preis, which are the keys Update reads.
        /// </summary>
        static DataContainer ReadDocument( Beleg document, bool sales )
        {
            var result = new DataContainer();
            ReadFields( document, result, HeaderFields );
            result["Handle"] = document.Handle;
            if ( !sales ) {
                result["BelID"] = document.Handle;
                result["LieferantenBestaetigungsnummer"] = SagePurchaseOrderConfirmation.ReadNumber( document );
            }
            result["Belegnummer"] = document.Belegnummer;
            result["Belegdatum"] = document.Belegdatum;
            result["Belegjahr"] = document.Belegjahr;
            result["Belegart"] = document.Belegart.Bezeichnung;
            result["Kennzeichen"] = document.Kennzeichen;
            result["Nettobetrag"] = document.Nettobetrag;
            result["Bruttobetrag"] = document.Bruttobetrag;
            result["Liefertermin"] = document.Liefertermin;
            result["A0Konto"] = document.A0Konto;
            result["A1AdressNummer"] = document.A1AdressNummer;
            result["A2Konto"] = sales ? document.VKRechnungsempfaenger : document.EKRechnungsersteller;
            result["AnsprechpartnerHandle"] = document.A0AnsprechpartnerHandle;
            result["A2AnsprechpartnerHandle"] = sales ? document.RechnungAnsprechpartnerHandle : document.EKRechnungVonAnsprechpartnerHandle;
            result["ZKDBezeichnung"] = document.ZKDBezeichnung;
            if ( sales ) result["Projektnummer"] = document.VKProjektnummer;
            result["ReferenzBelegHandle"] = document.HandleReferenzbeleg;
            result["Speicherstatus"] = (int) document.Speicherstatus;

            var output = new DataContainerSet();
            foreach ( BelegPosition line in document.Positionen ) {
                var row = new DataContainer();
                ReadFields( line, row, PositionFields );
                row["Handle"] = line.Handle;
                if ( !sales ) row["BelPosID"] = line.Handle;
                row["Artikelnummer"] = line.Artikelnummer;
                // The variant handle is returned as invariant text, unlike the other numeric
                // fields.
                row["AuspraegungsHandle"] = line.AuspraegungsHandle.ToString( Invariant );
                row["Bezeichnung"] = line.Bezeichnung1;
                // Any position type other than group, text or subtotal is reported as Artikel.
                switch ( line.Positionstyp ) {
                    case Positionstyp.Gruppe: row["Typ"] = "Gruppe"; break;
                    case Positionstyp.Text: row["Typ"] = "Text"; break;
                    case Positionstyp.Zwischensumme: row["Typ"] = "Zwischensumme"; break;
                    default: row["Typ"] = "Artikel"; break;
                }
                row["RahmenvertragsHandle"] = line.RahmenvertragsHandle;
                row["RahmenvertragPositionsHandle"] = line.RahmenvertragPositionsHandle;
                // Sales rows always report a unit. Purchase rows report one only for articles,
                // together with the base unit, price unit and confirmed date.
                if ( sales || line.Positionstyp == Positionstyp.Artikel ) row["Mengeneinheit"] = line.Mengeneinheit;
                if ( !sales && line.Positionstyp == Positionstyp.Artikel ) {
                    row["Basismengeneinheit"] = line.BasisMengeneinheit; row["Preiseinheit"] = line.Preiseinheit;
                    row["LieferterminBestaetigt"] = SagePurchaseOrderConfirmation.ConfirmedDate( line );
                }
                row["Einzelpreis"] = line.Einzelpreis;
                if ( !sales ) row["Preis"] = line.Einzelpreis;
                row["Gesamtpreis"] = line.Gesamtpreis;

                var locations = new DataContainerSet();
                foreach ( LagerPosition location in line.Lagerplatz ) {
                    var item = new DataContainer();
                    item["PlatzId"] = location.PlatzHandle;
                    item["Menge"] = location.Menge;
                    locations.Add( item );
                }
                // Lager is set on every row, and is empty when the line has no storage
                // assignments.
                row.SetChild( "Lager", locations );
                output.Add( row );
            }
            result.SetChild( "Positionen", output );
            return result;
        }

        /// <summary>
        /// A missing CustomFields list is ignored. An empty name, a null lookup result or a
        /// KeyNotFoundException from the indexer all end as ArgumentException with a readable
        /// message. Values are assigned as given, without conversion.
        /// </summary>
        static void ApplyCustomFields( DataContainer input, UserDefinedFieldCollection properties )
        {
            var fields = input.GetChild<DataContainerSet>( "CustomFields" );
            if ( fields == null ) return;
            foreach ( DataContainer field in fields ) {
                string name = Value<string>( field, "Name", null );
                if ( string.IsNullOrEmpty( name ) ) throw new System.ArgumentException( "Ein benutzerdefiniertes Feld hat keinen Namen." );
                try {
                    UserDefinedField property = properties[name];
                    if ( property == null ) throw new System.ArgumentException( "Sage kennt das benutzerdefinierte Feld '" + name + "' nicht." );
                    property.Value = field["Value"];
                }
                catch ( KeyNotFoundException ) { throw new System.ArgumentException( "Sage kennt das benutzerdefinierte Feld '" + name + "' nicht." ); }
            }
        }

        static void CopyFields( DataContainer input, object target, IEnumerable<string> keys )
        {
            foreach ( string key in keys ) CopyField( input, target, key, key );
        }

        /// <summary>
        /// Missing, null or DBNull input leaves the target untouched. Otherwise the value is
        /// converted to the property's declared type with the invariant culture, so "3" becomes 3
        /// for an int property.
        /// </summary>
        static void CopyField( DataContainer input, object target, string key, string property )
        {
            object raw;
            if ( !input.TryGetValue( key, out raw ) || raw == null || raw == System.DBNull.Value ) return;
            var info = target.GetType().GetProperty( property );
            info.SetValue( target, System.Convert.ChangeType( raw, info.PropertyType, Invariant ), null );
        }

        /// <summary>
        /// Reads each listed property by its name into the output, under the same key.
        /// </summary>
        static void ReadFields( object source, DataContainer output, IEnumerable<string> keys )
        {
            foreach ( string key in keys ) output[key] = source.GetType().GetProperty( key ).GetValue( source, null );
        }

        /// <summary>
        /// Returns fallback when the key is missing, null or DBNull. Convert.ChangeType can't
        /// target Nullable&lt;T&gt;, so int? converts to int and the boxed result unboxes into
        /// int?; for example, "42" read as int? yields 42. Non-numeric text throws FormatException,
        /// and out-of-range numbers throw OverflowException.
        /// </summary>
        static T Value<T>( DataContainer data, string name, T fallback )
        {
            object raw;
            return data.TryGetValue( name, out raw ) && raw != null && raw != System.DBNull.Value
                ? (T) System.Convert.ChangeType( raw, System.Nullable.GetUnderlyingType( typeof( T ) ) ?? typeof( T ), Invariant )
                : fallback;
        }

        static DataActionResult<DataContainer> Invalid( string message )
        {
            return DataActionResult.ValidationFailed<DataContainer>( message );
        }

        /// <summary>
        /// Reading single documents and lists is not offered: both always answer NotFound.
        /// </summary>
        public override DataActionResult<DataContainer> GetItem( DataActionRequest request )
        {
            return DataActionResult.NotFound<DataContainer>();
        }

        public override DataActionResult<DataContainerSet> GetList( DataActionRequest request )
        {
            return DataActionResult.NotFound<DataContainerSet>();
        }

        public override DataActionResult<DataContainer> Update( DataActionRequest<DataContainer> request )
        {
            // Works only on the purchase side. The key comes from the URL key or the container
            // key, and a BelID in the body must equal it; a body without BelID passes, because the
            // key is the fallback.
            if ( Direction != Erfassungsart.Einkauf || request == null ) return DataActionResult.Forbidden<DataContainer>( "Dieser Endpunkt akzeptiert POST." );
            if ( !CanEdit( false ) ) return DataActionResult.Forbidden<DataContainer>( "Die Sage-Berechtigung zur Belegerfassung fehlt." );
            DataContainer input = request.Data;
            int belID;
            if ( input == null || ( !SageNumericKey.TryRead( request.Key, out belID ) && !SageNumericKey.TryRead( input.KeyValue, out belID ) ) ||
                Value<int>( input, "BelID", belID ) != belID )
                return Invalid( "BelID muss zum Schlüssel im URL-Pfad passen." );
            var connection = Mandant.MainDevice.GenericConnection;
            bool persisted = false;
            // The transaction opens before any check, so every early return, including NotFound
            // and validation failures, is rolled back in finally. persisted is set only after
            // commit.
            connection.BeginTransaction();
            try {
                // UPDLOCK with HOLDLOCK keeps the order row locked until the transaction ends, so
                // two updates of the same BelID run one after the other.
                var locked = connection.CreateSqlStringCommand(
                    "SELECT BelID FROM KHKEKBelege WITH (UPDLOCK, HOLDLOCK) WHERE Mandant = @Mandant AND BelID = @BelID", false );
                locked.AppendInParameter( "Mandant", typeof( short ), Mandant.Id );
                locked.AppendInParameter( "BelID", typeof( int ), belID );
                using ( var reader = locked.ExecuteReader() ) if ( !reader.Read() ) return DataActionResult.NotFound<DataContainer>();
                using ( var document = new Beleg( Mandant, Direction, true ) ) {
                    if ( !document.Load( belID ) ) return DataActionResult.NotFound<DataContainer>();
                    // Only EBB documents without successor documents may change.
                    if ( document.Kennzeichen != "EBB" || SagePurchaseOrderSuccessors.Exists( Mandant, belID ) )
                        return Invalid( "Nur Bestellungen ohne Folgebeleg können geändert werden." );
                    string confirmationNumber = Value<string>( input, "LieferantenBestaetigungsnummer", null );
                    if ( !SagePurchaseOrderConfirmation.IsValidNumber( confirmationNumber ) )
                        return Invalid( "Die Lieferanten-Bestätigungsnummer benötigt 1 bis 35 Zeichen." );
                    if ( confirmationNumber != null ) SagePurchaseOrderConfirmation.SetNumber( document, confirmationNumber );
                    DateTime? delivery = Value<DateTime?>( input, "Liefertermin", null );
                    if ( delivery.HasValue ) {
                        document.Liefertermin = delivery.Value.Date;
                        document.Lieferwoche = CalendarWeekDIN1355.FromDate( document.Liefertermin ).ToInt32;
                    }
                    var positions = input.GetChild<DataContainerSet>( "Positionen" );
                    // changed records whether any header or line edit was requested; a request
                    // with nothing to change is rejected.
                    bool changed = delivery.HasValue || confirmationNumber != null;
                    if ( positions != null ) {
                        var handles = new HashSet<int>();
                        // Each row addresses one existing article line by BelPosID, at most once
                        // per request. Preis wins over Einzelpreis. Quantity must be positive and
                        // price zero or more, and at least one of quantity, price or confirmed
                        // date must be present; for example, Menge 0 with a price is rejected,
                        // while Menge 2 alone is accepted.
                        foreach ( DataContainer row in positions ) {
                            int lineID = Value<int>( row, "BelPosID", 0 );
                            if ( lineID <= 0 || !handles.Add( lineID ) )
                                return Invalid( "Jede Änderungsposition benötigt eine eindeutige BelPosID." );
                            BelegPosition target = null;
                            foreach ( BelegPosition line in document.Positionen ) if ( line.Handle == lineID ) target = line;
                            if ( target == null || target.Positionstyp != Positionstyp.Artikel )
                                return Invalid( "Die Artikelposition gehört nicht zur angegebenen Bestellung." );
                            // Units can't change here: a given unit must equal the stored one,
                            // compared case-insensitively.
                            string unit = Value<string>( row, "Mengeneinheit", null );
                            if ( !string.IsNullOrWhiteSpace( unit ) && !string.Equals( unit.Trim(), target.Mengeneinheit, System.StringComparison.OrdinalIgnoreCase ) )
                                return Invalid( "Die Mengeneinheit muss der gespeicherten Einheit der Bestellposition entsprechen." );
                            decimal? quantity = Value<decimal?>( row, "Menge", null );
                            decimal? price = Value<decimal?>( row, "Preis", null ) ?? Value<decimal?>( row, "Einzelpreis", null );
                            DateTime? confirmedDate = Value<DateTime?>( row, "LieferterminBestaetigt", null );
                            if ( confirmedDate.HasValue && !Sagede.Core.Tools.DateTimeHelper.IsValidDate( confirmedDate.Value ) )
                                return Invalid( "LieferterminBestaetigt muss ein gültiges Datum sein." );
                            if ( ( quantity.HasValue && quantity.Value <= 0 ) || ( price.HasValue && price.Value < 0 ) ||
                                ( !quantity.HasValue && !price.HasValue && !confirmedDate.HasValue ) )
                                return Invalid( "Eine Position benötigt eine positive Menge, einen Preis ab null oder einen bestätigten Liefertermin." );
                            if ( quantity.HasValue ) target.Menge = quantity.Value;
                            if ( price.HasValue ) { target.Einzelpreis = price.Value; target.IstEinzelpreisManuell = true; }
                            if ( confirmedDate.HasValue ) SagePurchaseOrderConfirmation.SetConfirmedDate( target, confirmedDate.Value );
                            changed = true;
                        }
                    }
                    if ( !changed ) return Invalid( "Liefertermin, Lieferanten-Bestätigungsnummer oder Positionsänderungen sind erforderlich." );
                    if ( !document.Calculate( true ) || !document.Validate() || ( !request.IsOnlyValidation && !document.Save( true ) ) )
                        return Invalid( "Sage hat die Bestelländerung abgelehnt." );
                    // The result is read before commit, from the document just saved in this
                    // transaction.
                    var result = ReadDocument( document, false );
                    if ( !request.IsOnlyValidation ) { connection.CommitTransaction(); persisted = true; }
                    return DataActionResult.Succeeded( result );
                }
            }
            finally { if ( !persisted ) connection.RollbackTransaction(); }
        }

        bool CanEdit( bool sales )
        {
            // Checks update rights on the side's document-entry privilege for the current user in
            // the current Mandant.
            string privilege = sales ? "ediVKBelegerfassung.Sage.Wawi" : "ediEKBelegerfassung.Sage.Wawi";
            return Mandant.Security.ValidateUserPrivilegeUpdate( privilege, string.Empty, Mandant.Benutzer.Name, Mandant.Id );
        }

        bool DocumentKindExists( string kind, bool sales )
        {
            var connection = Mandant.MainDevice.GenericConnection;
            // The table name is one of two fixed names, and the kind is passed as a parameter. The
            // method returns true when any row matches.
            string table = sales ? "KHKVKBelegarten" : "KHKEKBelegarten";
            string sql = "SELECT 1 FROM " + table + " WHERE Kennzeichen = " +
                connection.GetParameterPlaceholder( "Art" );
            var command = connection.CreateCommand( GenericCommandType.SqlStringStatement, sql, false );
            command.AppendInParameter( "Art", typeof( string ), kind );
            using ( var reader = command.ExecuteReader() ) return reader.Read();
        }

        string ApplySalesFramework( Beleg document, BelegPosition line, int contract, int plan )
        {
            // Turns a line already in the document into a call on a sales contract. It requires a
            // positive quantity, a VVA or VSS document with positive framework effect, and a
            // contract row that is VK, active, not ended, for this account, article and variant,
            // and valid on the document date. When plan is nonzero, the contract also needs an
            // open plan position of type 0.
            if ( contract <= 0 || plan < 0 || line.Menge <= 0 || ( document.Kennzeichen != "VVA" && document.Kennzeichen != "VSS" ) || !document.IstRavBelegartWirkungPositiv() )
                return "Der Abruf benötigt eine positive Menge, einen Verkaufsauftrag und die Sage-Rahmenvertragslizenz.";
            var connection = Mandant.MainDevice.GenericConnection;
            var contractInfo = connection.CreateSqlStringCommand( @"
SELECT R.Ueberbuchbar FROM KHKRahmenvertrag AS R
WHERE R.Mandant=@Mandant AND R.Id=@Vertrag AND R.Typ='VK'
  AND R.Kto=@Konto AND R.Artikelnummer=@Artikel AND R.AuspraegungId=@Variante
  AND R.Aktiv<>0 AND R.IstBeendet=0
  AND (R.Vertragsbeginn IS NULL OR R.Vertragsbeginn<=@Belegdatum)
  AND (R.Vertragsende IS NULL OR R.Vertragsende>=@Belegdatum)
  AND (@Planzahl=0 OR EXISTS (
    SELECT 1 FROM KHKRahmenvertragPositionen AS P
    WHERE P.Mandant=R.Mandant AND P.RahmenId=R.Id AND P.RavPosId=@Planzahl
      AND P.PosType=0 AND P.IstErledigt=0))", false );
            contractInfo.AppendInParameter( "Mandant", typeof( short ), Mandant.Id );
            contractInfo.AppendInParameter( "Vertrag", typeof( int ), contract );
            contractInfo.AppendInParameter( "Konto", typeof( string ), document.A0Konto );
            contractInfo.AppendInParameter( "Artikel", typeof( string ), line.Artikelnummer );
            contractInfo.AppendInParameter( "Variante", typeof( int ), line.AuspraegungsHandle );
            contractInfo.AppendInParameter( "Belegdatum", typeof( DateTime ), document.Belegdatum.Date );
            contractInfo.AppendInParameter( "Planzahl", typeof( int ), plan );
            // Ueberbuchbar decides whether the open-quantity limit further down applies.
            bool exceedable;
            using ( var reader = contractInfo.ExecuteReader() ) {
                if ( !reader.Read() ) return "Der offene Verkaufsrahmenvertrag und die optionale Planzahl müssen zu Kunde, Artikel, Variante und Belegdatum passen.";
                exceedable = Convert.ToBoolean( reader["Ueberbuchbar"], Invariant );
            }
            // Any contract already assigned to the line is released first. The requested quantity
            // is then restored, and the chosen contract and plan are assigned by hand and read
            // back to confirm they took.
            decimal requested = line.Menge;
            if ( line.RahmenvertragsHandle > 0 && !line.RahmenvertragZuordnungManuell( 0, 0 ) )
                return "Sage konnte die automatische Rahmenvertragszuordnung nicht lösen.";
            line.Menge = requested;
            if ( !line.RahmenvertragZuordnungManuell( contract, plan ) ||
                line.RahmenvertragsHandle != contract || line.RahmenvertragPositionsHandle != plan )
                return "Sage konnte die Vertragskonditionen oder die gewählte Planzahl nicht übernehmen.";

            // Adds up this line and every other line on the same contract, and separately on the
            // same plan. Example: requested 4, another line with 6 on the contract, open quantity
            // 8 and not overbookable gives 10 > 8, so the call is rejected.
            decimal contractQuantity = requested;
            decimal planQuantity = requested;
            foreach ( BelegPosition other in document.Positionen ) {
                if ( ReferenceEquals( line, other ) || other.RahmenvertragsHandle != contract ) continue;
                contractQuantity += other.Menge;
                if ( other.RahmenvertragPositionsHandle == plan ) planQuantity += other.Menge;
            }
            if (
                ( !exceedable && contractQuantity > line.GetRahmenvertragOffeneMenge( false ) ) ||
                ( plan > 0 && planQuantity > line.Menge ) )
                return "Die Abrufmenge überschreitet die offene Menge des Rahmenvertrags oder der Planzahl.";

            // ChangeMengeRAV must leave exactly the requested quantity, or the call is refused.
            // The line is then recalculated.
            line.ChangeMengeRAV( requested );
            if ( line.Menge != requested ) return "Sage hat die angeforderte Abrufmenge abgelehnt.";
            line.Calculate();
            return null;
        }

        bool LockSalesFramework( int id )
        {
            // Locks the sales contract row until the transaction Create opened ends. Returns false
            // when no VK contract with that id exists in the current Mandant.
            var command = Mandant.MainDevice.GenericConnection.CreateSqlStringCommand(
                "SELECT Id FROM KHKRahmenvertrag WITH (UPDLOCK,HOLDLOCK) WHERE Mandant=@Mandant AND Typ='VK' AND Id=@Id", false );
            command.AppendInParameter( "Mandant", typeof( short ), Mandant.Id );
            command.AppendInParameter( "Id", typeof( int ), id );
            using ( var reader = command.ExecuteReader() ) return reader.Read();
        }

        /// <summary>
        /// Returns false when the line has no Vorgang position. Otherwise it checks that the saved
        /// link points at this contract, and at its plan when the line has one.
        /// </summary>
        bool SalesFrameworkLinkExists( BelegPosition line )
        {
            if ( line.VorgangspositionsHandle <= 0 ) return false;
            // Create calls this only after a successful save and before commit, so false leads to
            // a validation error and a rollback. A plan handle of 0 accepts a call record on any
            // plan of the contract.
            var command = Mandant.MainDevice.GenericConnection.CreateSqlStringCommand( @"
SELECT 1 FROM KHKRahmenvertragPosVorgaenge AS V
INNER JOIN KHKRahmenvertragPositionen AS P ON P.Mandant=V.Mandant AND P.RavPosId=V.RavPosId
WHERE V.Mandant=@Mandant AND V.Typ='VK' AND V.VorPosId=@VorPos
  AND (@RavPos=0 OR V.RavPosId=@RavPos) AND P.RahmenId=@Vertrag", false );
            command.AppendInParameter( "Mandant", typeof( short ), Mandant.Id );
            command.AppendInParameter( "VorPos", typeof( int ), line.VorgangspositionsHandle );
            command.AppendInParameter( "RavPos", typeof( int ), line.RahmenvertragPositionsHandle );
            command.AppendInParameter( "Vertrag", typeof( int ), line.RahmenvertragsHandle );
            using ( var reader = command.ExecuteReader() ) return reader.Read();
        }

        bool VerifyFramework( Beleg document, string article, int variant, int contract, int position )
        {
            // Reached only from purchase rows, since sales rows with handles take the call path,
            // so Typ is EK there. Unlike the sales query, it needs a specific open plan position.
            // Placeholders use the connection's own syntax, with index 7 holding the Mandant.
            var connection = Mandant.MainDevice.GenericConnection;
            string sql = string.Format( Invariant, @"
SELECT 1 FROM KHKRahmenvertrag AS R
INNER JOIN KHKRahmenvertragPositionen AS P ON P.Mandant = R.Mandant AND P.RahmenId = R.Id
WHERE R.Mandant = {7} AND R.Id = {0} AND P.RavPosId = {1}
  AND R.Typ = {2} AND R.Kto = {3} AND R.Artikelnummer = {4} AND R.AuspraegungId = {5}
  AND R.Aktiv <> 0 AND R.IstBeendet = 0 AND P.IstErledigt = 0
  AND (R.Vertragsbeginn IS NULL OR R.Vertragsbeginn <= {6})
  AND (R.Vertragsende IS NULL OR R.Vertragsende >= {6})",
                connection.GetParameterPlaceholder( "Vertrag" ), connection.GetParameterPlaceholder( "Position" ),
                connection.GetParameterPlaceholder( "Typ" ), connection.GetParameterPlaceholder( "Konto" ),
                connection.GetParameterPlaceholder( "Artikel" ), connection.GetParameterPlaceholder( "Variante" ),
                connection.GetParameterPlaceholder( "Belegdatum" ), connection.GetParameterPlaceholder( "Mandant" ) );
            var command = connection.CreateCommand( GenericCommandType.SqlStringStatement, sql, false );
            command.AppendInParameter( "Mandant", typeof( short ), Mandant.Id );
            command.AppendInParameter( "Vertrag", typeof( int ), contract );
            command.AppendInParameter( "Position", typeof( int ), position );
            command.AppendInParameter( "Typ", typeof( string ), Direction == Erfassungsart.Verkauf ? "VK" : "EK" );
            command.AppendInParameter( "Konto", typeof( string ), document.A0Konto );
            command.AppendInParameter( "Artikel", typeof( string ), article );
            command.AppendInParameter( "Variante", typeof( int ), variant );
            command.AppendInParameter( "Belegdatum", typeof( DateTime ), document.Belegdatum.Date );
            using ( var reader = command.ExecuteReader() ) return reader.Read();
        }

        public override DataActionResult Delete( DataActionRequest request )
        {
            // Deletion is refused, and Execute throws instead of returning a response. Only Create
            // and purchase-side Update change data.
            return DataActionResult.Forbidden( "Dieser Endpunkt akzeptiert POST." );
        }

        public override DataServiceExecuteResponse Execute( DataServiceExecuteRequest request )
        {
            throw new System.NotSupportedException( "Dieser Endpunkt akzeptiert POST." );
        }
    }
}
