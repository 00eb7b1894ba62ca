-- Stand-in for the ERP host's SQL Server database: the host tables the IxlaNo services and the
-- stand-in engines touch (only the columns they use), the stand-in's own security tables, and the
-- PostgreSQL objects that let the project's T-SQL run unchanged (schemas tsql and sys).
-- Flags are smallint with the -1/0 convention, never boolean.

CREATE SCHEMA tsql;
CREATE SCHEMA sys;

CREATE FUNCTION tsql.isnull(anycompatible, anycompatible) RETURNS anycompatible LANGUAGE sql IMMUTABLE AS 'SELECT coalesce($1, $2)';
CREATE FUNCTION tsql.len(text) RETURNS integer LANGUAGE sql IMMUTABLE AS $$SELECT length(rtrim($1, ' '))$$;
CREATE OPERATOR tsql.+ (LEFTARG = text, RIGHTARG = text, FUNCTION = pg_catalog.textcat);
CREATE FUNCTION tsql.db_name() RETURNS text LANGUAGE sql STABLE AS 'SELECT current_database()::text';
CREATE FUNCTION tsql.serverproperty(name text) RETURNS text LANGUAGE sql STABLE AS $$
  SELECT CASE lower(name)
    WHEN 'servername' THEN coalesce(host(inet_server_addr()) || ':' || inet_server_port(), 'localhost') END $$;

-- rowversion: 8 bytes, database-wide, new on every write.
CREATE SEQUENCE tsql.rowversion_seq;
CREATE FUNCTION tsql.next_rowversion() RETURNS bytea LANGUAGE sql AS $$SELECT int8send(nextval('tsql.rowversion_seq'))$$;
CREATE FUNCTION tsql.touch_rowversion() RETURNS trigger LANGUAGE plpgsql AS $$BEGIN NEW."timestamp" := tsql.next_rowversion(); RETURN NEW; END$$;

-- sp_getapplock on transaction-scoped advisory locks: 0 granted at once, 1 after waiting, -1 timeout,
-- -3 deadlock, -999 bad arguments. Timeout in ms; 0 tries once; NULL or below 0 waits for ever.
CREATE FUNCTION sys.sp_getapplock(resource text, lockmode text, lockowner text DEFAULT 'Transaction',
    locktimeout integer DEFAULT NULL) RETURNS integer LANGUAGE plpgsql AS $$
DECLARE
  key bigint;
BEGIN
  IF resource IS NULL OR lockmode IS NULL THEN RETURN -999; END IF;
  key := hashtextextended(resource, 0);
  IF pg_try_advisory_xact_lock(key) THEN RETURN 0; END IF;
  IF locktimeout = 0 THEN RETURN -1; END IF;
  BEGIN
    PERFORM set_config('lock_timeout', CASE WHEN locktimeout IS NULL OR locktimeout < 0 THEN '0' ELSE locktimeout || 'ms' END, true);
    PERFORM pg_advisory_xact_lock(key);
    PERFORM set_config('lock_timeout', '0', true);
    RETURN 1;
  EXCEPTION
    WHEN lock_not_available THEN RETURN -1;
    WHEN deadlock_detected THEN RETURN -3;
  END;
END $$;

CREATE SEQUENCE belegrowversion;

-- Security of the stand-in host: users and groups, the GUI right per client, privileges per user.
CREATE TABLE OLBenutzer (Benutzer varchar(64) PRIMARY KEY, Anzeigename varchar(100), IstNTGruppe smallint NOT NULL DEFAULT 0);
CREATE TABLE OLBenutzerGruppen (Benutzer varchar(64) NOT NULL, Gruppe varchar(64) NOT NULL, PRIMARY KEY (Benutzer, Gruppe));
CREATE TABLE OLMandantenrechte (Mandant smallint NOT NULL, Benutzer varchar(64) NOT NULL, Recht varchar(20) NOT NULL, PRIMARY KEY (Mandant, Benutzer));
CREATE TABLE OLPrivilegien (Mandant smallint NOT NULL, Benutzer varchar(64) NOT NULL, Schluessel varchar(100) NOT NULL,
  Lesen smallint NOT NULL DEFAULT 0, Einfuegen smallint NOT NULL DEFAULT 0, Aendern smallint NOT NULL DEFAULT 0, PRIMARY KEY (Mandant, Benutzer, Schluessel));

CREATE TABLE KHKAdressen (Mandant smallint NOT NULL, Adresse integer NOT NULL, Kategorie smallint NOT NULL DEFAULT 0, Matchcode varchar(50),
  Name1 varchar(50), Name2 varchar(50), PostStrasse varchar(50), PostLand varchar(6), PostPLZ varchar(10), PostOrt varchar(50),
  LieferStrasse varchar(50), LieferLand varchar(6), LieferPLZ varchar(10), LieferOrt varchar(50), PRIMARY KEY (Mandant, Adresse));
CREATE TABLE KHKAdressenverweise (Mandant smallint NOT NULL, Adresse integer NOT NULL, Kategorie smallint NOT NULL, Verweis varchar(50) NOT NULL, Eigentuemer smallint NOT NULL DEFAULT 0);
CREATE TABLE KHKKontokorrent (Mandant smallint NOT NULL, Kto varchar(30) NOT NULL, KtoArt varchar(1) NOT NULL, Matchcode varchar(50),
  Adresse integer NOT NULL, Rechnungsempfaenger varchar(30), Preisliste integer NOT NULL DEFAULT 0, PRIMARY KEY (Mandant, Kto));
CREATE TABLE KHKAnsprechpartner (Mandant smallint NOT NULL, Nummer integer NOT NULL, Adresse integer NOT NULL, Anrede varchar(20),
  Vorname varchar(50), Nachname varchar(50), Telefon varchar(30), EMail varchar(100), PRIMARY KEY (Mandant, Nummer));
CREATE TABLE KHKProjekte (Mandant smallint NOT NULL, Projektnummer varchar(20) NOT NULL, Bezeichnung varchar(50), PRIMARY KEY (Mandant, Projektnummer));
CREATE TABLE KHKZahlungskonditionen (Mandant smallint NOT NULL, Bezeichnung varchar(50) NOT NULL, PRIMARY KEY (Mandant, Bezeichnung));
CREATE TABLE KHKBenutzerfelder (Mandant smallint NOT NULL, Tabelle varchar(50) NOT NULL, Name varchar(50) NOT NULL, PRIMARY KEY (Mandant, Tabelle, Name));

CREATE TABLE KHKArtikel (Mandant smallint NOT NULL, Artikelnummer varchar(31) NOT NULL, Bezeichnung1 varchar(50),
  Basismengeneinheit varchar(10) NOT NULL, Lagermengeneinheit varchar(10) NOT NULL, Handelmengeneinheit varchar(10), VKVerpackungsmengeneinheit varchar(10),
  UmrechnungsFaktorLME numeric NOT NULL DEFAULT 1, UmrechnungsfaktorHandelME numeric NOT NULL DEFAULT 0, UmrechnungsfaktorVKVerpackung numeric NOT NULL DEFAULT 0,
  DezimalstellenLager smallint NOT NULL DEFAULT 0, DezimalstellenBasis smallint NOT NULL DEFAULT 0,
  Nachweispflicht smallint NOT NULL DEFAULT 0, ChargenPflicht smallint NOT NULL DEFAULT 0,
  Verkaufspreis numeric NOT NULL DEFAULT 0, Einkaufspreis numeric NOT NULL DEFAULT 0, PRIMARY KEY (Mandant, Artikelnummer));
CREATE TABLE KHKArtikelVarianten (Mandant smallint NOT NULL, Artikelnummer varchar(31) NOT NULL, AuspraegungID integer NOT NULL, Bezeichnung varchar(50),
  Lagerbestand numeric NOT NULL DEFAULT 0, LagerbestandVerfuegbar numeric NOT NULL DEFAULT 0, PRIMARY KEY (Mandant, Artikelnummer, AuspraegungID));
CREATE TABLE KHKArtikelKunden (Mandant smallint NOT NULL, Kunde varchar(30) NOT NULL, Artikelnummer varchar(31) NOT NULL, AuspraegungID integer NOT NULL,
  Referenznummer varchar(50), Bezeichnung1 varchar(50), Bezeichnung2 varchar(50), Einzelpreis numeric NOT NULL DEFAULT 0, Rabattsatz numeric NOT NULL DEFAULT 0,
  PRIMARY KEY (Mandant, Kunde, Artikelnummer, AuspraegungID));

CREATE TABLE KHKPreislisten (Mandant smallint NOT NULL, ID integer NOT NULL, Bezeichnung varchar(20) NOT NULL, WKz varchar(3) NOT NULL,
  Listentyp smallint NOT NULL DEFAULT 0, Aktiv smallint NOT NULL DEFAULT -1, Basisliste integer NOT NULL DEFAULT 0, Aktionsliste integer NOT NULL DEFAULT 0,
  IstAktion smallint NOT NULL DEFAULT 0, IstBruttopreis smallint NOT NULL DEFAULT 0, IstRabattfaehig smallint NOT NULL DEFAULT -1,
  DezimalstellenPreis smallint NOT NULL DEFAULT 255, GueltigVon timestamp(3), GueltigBis timestamp(3), Memo text,
  WSAktiv smallint NOT NULL DEFAULT 0, "timestamp" bytea NOT NULL DEFAULT tsql.next_rowversion(), PRIMARY KEY (Mandant, ID));
CREATE TRIGGER KHKPreislisten_rowversion BEFORE UPDATE ON KHKPreislisten FOR EACH ROW EXECUTE FUNCTION tsql.touch_rowversion();
CREATE TABLE KHKPreislistenArtikel (Mandant smallint NOT NULL, ListeID integer NOT NULL, Artikelnummer varchar(31) NOT NULL, AbMenge numeric NOT NULL, Einzelpreis numeric);

CREATE TABLE KHKLagerorte (Mandant smallint NOT NULL, Lagerkennung varchar(20) NOT NULL, Bezeichnung varchar(50), Aktiv smallint NOT NULL DEFAULT -1,
  IstSperrlager smallint NOT NULL DEFAULT 0, PRIMARY KEY (Mandant, Lagerkennung));
CREATE TABLE KHKLagerplaetze (Mandant smallint NOT NULL, PlatzID integer NOT NULL, Lagerkennung varchar(20) NOT NULL, Bezeichnung varchar(50),
  IstGesperrt smallint NOT NULL DEFAULT 0, IstGesperrtInventur smallint NOT NULL DEFAULT 0, PRIMARY KEY (Mandant, PlatzID));
CREATE TABLE KHKLagerplatzbestaende (Mandant smallint NOT NULL, BestandsID integer NOT NULL, PlatzID integer NOT NULL, Artikelnummer varchar(31) NOT NULL,
  AuspraegungID integer NOT NULL DEFAULT 0, Bestand numeric NOT NULL DEFAULT 0, Zugangskennung varchar(20), Einzelpreis numeric NOT NULL DEFAULT 0,
  IDSchwebendeBuchung integer, PickPosID integer, Eingangsdatum timestamp(3), PRIMARY KEY (Mandant, BestandsID));
CREATE TABLE KHKLagerplatzbestaendeChargen (Mandant smallint NOT NULL, BestandsID integer NOT NULL);
CREATE TABLE KHKLagerplatzbestaendeSerienNr (Mandant smallint NOT NULL, BestandsID integer NOT NULL);
CREATE TABLE KHKLagerplatzbuchungen (Mandant smallint NOT NULL, BuchungsID integer NOT NULL, Job integer NOT NULL, Artikelnummer varchar(31) NOT NULL,
  AuspraegungID integer NOT NULL, HerkunftsLPKennung integer NOT NULL, ZielLPKennung integer NOT NULL, MengeLager numeric NOT NULL, MengeBasis numeric,
  Referenz varchar(31), Bewegungsart varchar(2) NOT NULL, Bewegungsdatum timestamp(3), Einzelpreis numeric, PRIMARY KEY (Mandant, BuchungsID));

CREATE TABLE KHKRahmenvertrag (Mandant smallint NOT NULL, Id integer NOT NULL, Typ varchar(2) NOT NULL, Kto varchar(30) NOT NULL,
  Artikelnummer varchar(31) NOT NULL, AuspraegungId integer NOT NULL DEFAULT 0, Aktiv smallint NOT NULL DEFAULT -1, IstBeendet smallint NOT NULL DEFAULT 0,
  Vertragsbeginn timestamp(3), Vertragsende timestamp(3), Ueberbuchbar smallint NOT NULL DEFAULT 0,
  Menge numeric NOT NULL DEFAULT 0, Einzelpreis numeric NOT NULL DEFAULT 0, Rabatt numeric NOT NULL DEFAULT 0, PRIMARY KEY (Mandant, Id));
CREATE TABLE KHKRahmenvertragPositionen (Mandant smallint NOT NULL, RahmenId integer NOT NULL, RavPosId integer NOT NULL, PosType smallint NOT NULL DEFAULT 0,
  IstErledigt smallint NOT NULL DEFAULT 0, Menge numeric NOT NULL DEFAULT 0, PRIMARY KEY (Mandant, RavPosId));
CREATE TABLE KHKRahmenvertragPosVorgaenge (Mandant smallint NOT NULL, Typ varchar(2) NOT NULL, VorPosId integer NOT NULL, RavPosId integer NOT NULL, Menge numeric NOT NULL DEFAULT 0);

-- Documents, lines and cases, once for sales (KHKVK...) and once for purchase (KHKEK...).
CREATE TABLE KHKVKBelegarten (Kennzeichen varchar(3) PRIMARY KEY, Bezeichnung varchar(50) NOT NULL,
  GGBestellt smallint NOT NULL DEFAULT 0, GGBestelltWirkung smallint NOT NULL DEFAULT 0, GGGeliefert smallint NOT NULL DEFAULT 0, GGGeliefertWirkung smallint NOT NULL DEFAULT 0,
  GGBerechnet smallint NOT NULL DEFAULT 0, GGBerechnetWirkung smallint NOT NULL DEFAULT 0, GGRetour smallint NOT NULL DEFAULT 0, GGRetourWirkung smallint NOT NULL DEFAULT 0,
  IstSammelbeleg smallint NOT NULL DEFAULT 0);
CREATE TABLE KHKVKBelege (Mandant smallint NOT NULL, BelID integer NOT NULL, Belegkennzeichen varchar(3) NOT NULL, Belegjahr smallint NOT NULL, Belegnummer integer NOT NULL,
  Belegdatum timestamp(3) NOT NULL, A0Konto varchar(30) NOT NULL, VorID integer NOT NULL DEFAULT 0, ReferenzBelID integer NOT NULL DEFAULT 0,
  Referenznummer varchar(35), Referenzzeichen varchar(80), SaveStatus smallint NOT NULL DEFAULT 0, Druckstatus smallint NOT NULL DEFAULT 0,
  Angebotsstatus smallint NOT NULL DEFAULT 0, Vorverkaufsbeleg integer NOT NULL DEFAULT 0, Liefertermin timestamp(3),
  Nettobetrag numeric NOT NULL DEFAULT 0, Bruttobetrag numeric NOT NULL DEFAULT 0, RowVersion bigint NOT NULL DEFAULT 0, Daten text, PRIMARY KEY (Mandant, BelID));
CREATE TABLE KHKVKBelegePositionen (Mandant smallint NOT NULL, BelPosID integer NOT NULL, BelID integer NOT NULL, Position integer NOT NULL, PosType smallint NOT NULL,
  VorPosID integer NOT NULL DEFAULT 0, HandleReferenz integer NOT NULL DEFAULT 0, Artikelnummer varchar(31), AuspraegungID integer NOT NULL DEFAULT 0,
  Mengeneinheit varchar(10), Menge numeric NOT NULL DEFAULT 0, MengeBasis numeric NOT NULL DEFAULT 0, Einzelpreis numeric NOT NULL DEFAULT 0,
  Rabatt numeric NOT NULL DEFAULT 0, Gesamtpreis numeric NOT NULL DEFAULT 0, Bezeichnung1 varchar(100), Daten text, PRIMARY KEY (Mandant, BelPosID));
CREATE TABLE KHKVKVorgaenge (Mandant smallint NOT NULL, VorID integer NOT NULL, GGErfuellt smallint NOT NULL DEFAULT 0, PRIMARY KEY (Mandant, VorID));
CREATE TABLE KHKVKVorgaengePositionen (Mandant smallint NOT NULL, VorPosID integer NOT NULL, VorID integer NOT NULL, Artikelnummer varchar(31), AuspraegungID integer NOT NULL DEFAULT 0,
  GGBestellt numeric NOT NULL DEFAULT 0, GGGeliefert numeric NOT NULL DEFAULT 0, GGBerechnet numeric NOT NULL DEFAULT 0, GGRetour numeric NOT NULL DEFAULT 0,
  GGErfuellt smallint NOT NULL DEFAULT 0, PRIMARY KEY (Mandant, VorPosID));
CREATE TABLE KHKVKBelegeVorgaenge (Mandant smallint NOT NULL, BelID integer NOT NULL, VorID integer NOT NULL);

CREATE TABLE KHKEKBelegarten (LIKE KHKVKBelegarten INCLUDING ALL);
CREATE TABLE KHKEKBelege (LIKE KHKVKBelege INCLUDING ALL);
CREATE TABLE KHKEKBelegePositionen (LIKE KHKVKBelegePositionen INCLUDING ALL);
CREATE TABLE KHKEKVorgaenge (LIKE KHKVKVorgaenge INCLUDING ALL);
CREATE TABLE KHKEKVorgaengePositionen (LIKE KHKVKVorgaengePositionen INCLUDING ALL);
CREATE TABLE KHKEKBelegeVorgaenge (LIKE KHKVKBelegeVorgaenge INCLUDING ALL);
