// Stand-in for the ERP host's API: the document engine. A document (Beleg) and its lines are kept
// in memory and written by Save into the host tables KHKVK... (sales) or KHKEK... (purchase):
// header, lines, the case (Vorgang) with its positions and counters, and contract call-offs. The
// columns the project's SQL reads are real columns; every other property round-trips through the
// Daten column as JSON.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Sagede.OfficeLine.Data;
using Sagede.OfficeLine.Engine;
using Sagede.OfficeLine.Wawi.LagerEngine;
using Sagede.OfficeLine.Wawi.Tools;

namespace Sagede.OfficeLine.Wawi.Tools
{
    /// <summary>The direction: every sales name is 4000 (tables KHKVK...), purchase is KHKEK....</summary>
    public enum Erfassungsart { Verkauf = 4000, VKBelegerfassung = 4000, Angebot = 4000, Einkauf = 5000 }

    /// <summary>Why the engine refused something.</summary>
    public sealed class EngineErrors
    {
        readonly List<string> messages = new List<string>();
        internal void Add(string message) { messages.Add(message); }
        internal void Clear() { messages.Clear(); }
        public string GetDescriptionSummary() => string.Join(" ", messages);
    }
}

namespace Sagede.OfficeLine.Wawi.Basic
{
    public class Message { }
}

namespace Sagede.OfficeLine.Wawi.BelegBasic
{
    public enum BelegDruckstatus { Unprinted = 0 }

    public static class BelegVorgang
    {
        /// <summary>Marks the case fulfilled (GGErfuellt -1) or open again (0).</summary>
        public static bool SetErfuellt(Mandant mandant, Erfassungsart art, int vorgangsId, bool erfuellt) => mandant.Connection.Run(() =>
            mandant.Connection.Execute("UPDATE " + BelegEngine.Beleg.Prefix(art) + "Vorgaenge SET GGErfuellt=@p2 WHERE Mandant=@p0 AND VorID=@p1",
                mandant.Id, vorgangsId, (short)(erfuellt ? -1 : 0)) == 1);
    }
}

namespace Sagede.OfficeLine.Wawi.BelegEngine
{
    using Sagede.OfficeLine.Wawi.BelegBasic;

    /// <summary>The saved state is 2 under every name the callers use (SaveStatus 2).</summary>
    public enum BelegSpeicherstatus { Neu = 0, Aktiv = 1, Gebucht = 2, Saved = 2, Bestehend = 2, Abgeschlossen = 2, Fixiert = 3 }
    public enum Positionstyp { Artikel = 1, Artikelposition = 1, Text = 2, Gruppe = 3, Zwischensumme = 4 }
    public enum Angebotsstatus { Gedruckt = 1, Angenommen = 2 }
    public enum ArtikelMengenart { ME1 = 0, Basismenge = 0, ME2 = 1, Handelsverpackung = 1, VKVerpackung = 2, LagerMengeneinheit = 3 }

    public static class PeriodenWert
    {
        public static int ToJahr(int periode) => periode / 100;
    }

    public sealed class BelegartInfo { public string Bezeichnung { get; internal set; } }

    public sealed class UserDefinedField { public object Value { get; set; } }

    /// <summary>The user-defined fields KHKBenutzerfelder names for one table; an unknown name gives null.</summary>
    public sealed class UserDefinedFieldCollection
    {
        internal readonly Dictionary<string, UserDefinedField> Fields = new Dictionary<string, UserDefinedField>(StringComparer.OrdinalIgnoreCase);
        internal UserDefinedFieldCollection(Mandant mandant, string table)
        {
            using (var reader = mandant.Connection.Sql("SELECT Name FROM KHKBenutzerfelder WHERE Mandant=@p0 AND Tabelle=@p1", mandant.Id, table).ExecuteReader())
                while (reader.Read()) Fields[(string)reader["Name"]] = new UserDefinedField();
        }
        public UserDefinedField this[string name] { get { UserDefinedField field; return Fields.TryGetValue(name, out field) ? field : null; } }
    }

    public sealed class BelegPositionen : IEnumerable<BelegPosition>
    {
        readonly List<BelegPosition> items = new List<BelegPosition>();
        public int Count => items.Count;
        public BelegPosition this[int index] => items[index];
        public void Add(BelegPosition position) { items.Add(position); }
        public void Remove(int index) { items.RemoveAt(index); }
        public IEnumerator<BelegPosition> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public sealed class BelegVorgangspositionsReferenz
    {
        public decimal Menge { get; set; }
        public decimal MengeBasis { get; set; }
    }

    public sealed class Beleg : IDisposable
    {
        internal readonly Mandant mandant;
        internal readonly bool sales;

        public Beleg(Mandant mandant, Erfassungsart art, bool flag) { this.mandant = mandant; sales = art != Erfassungsart.Einkauf; }

        internal static string Prefix(Erfassungsart art) => art == Erfassungsart.Einkauf ? "KHKEK" : "KHKVK";
        internal string Tables => sales ? "KHKVK" : "KHKEK";
        GenericConnection Connection => mandant.Connection;

        public bool SetHandles { get; set; }
        public int Handle { get; private set; }
        public int VorgangsHandle { get; private set; }
        public int HandleReferenzbeleg { get; set; }
        public int VKBelegHandleVorverkaufsbeleg { get; set; }
        public string Kennzeichen { get; private set; }
        public int Belegnummer { get; private set; }
        public short Belegjahr { get; private set; }
        public DateTime Belegdatum { get; private set; }
        public string BelegnummerFormatiert => Belegnummer > 0 ? string.Format(CultureInfo.InvariantCulture, "{0}-{1}-{2:000000}", Kennzeichen, Belegjahr, Belegnummer) : null;
        public BelegartInfo Belegart { get; private set; }
        public string Bezeichnung { get; set; }
        public string A0Konto { get; private set; }
        public int A0AnsprechpartnerHandle { get; set; }
        public int RechnungAnsprechpartnerHandle { get; set; }
        public int EKRechnungVonAnsprechpartnerHandle { get; set; }
        public string VKRechnungsempfaenger { get; set; }
        public string EKRechnungsersteller { get; set; }
        public int A1AdressNummer { get; set; }
        public string ZKDBezeichnung { get; set; }
        public string VKProjektnummer { get; set; }
        public decimal Nettobetrag { get; private set; }
        public decimal Bruttobetrag { get; private set; }
        public DateTime Liefertermin { get; set; }
        public int Lieferwoche { get; set; }
        public BelegSpeicherstatus Speichermode { get; set; }
        public BelegSpeicherstatus Speicherstatus { get; private set; }
        public BelegDruckstatus Status { get; private set; }
        public Angebotsstatus VKAngebotsstatus { get; private set; }
        public long BelegRowVersion { get; private set; }
        public string Referenznummer { get; set; }
        public string Referenzzeichen { get; set; }
        public string Lieferbedingung { get; set; }
        public string Memo { get; set; }
        public string Matchcode { get; set; }
        public string Kostenstelle { get; set; }
        public string Kostentraeger { get; set; }
        public string A1Anrede { get; set; }
        public string A1Name1 { get; set; }
        public string A1Name2 { get; set; }
        public string A1Zusatz { get; set; }
        public string A1Strasse { get; set; }
        public string A1Land { get; set; }
        public string A1Postleitzahl { get; set; }
        public string A1Ort { get; set; }
        public string A2Anrede { get; set; }
        public string A2Name1 { get; set; }
        public string A2Name2 { get; set; }
        public string A2Zusatz { get; set; }
        public string A2Strasse { get; set; }
        public string A2Land { get; set; }
        public string A2Postleitzahl { get; set; }
        public string A2Ort { get; set; }
        public int A1AnsprechpartnerHandle { get; set; }
        public BelegPositionen Positionen { get; } = new BelegPositionen();
        public UserDefinedFieldCollection UserProperties { get; private set; }
        public EngineErrors Errors { get; } = new EngineErrors();
        /// <summary>The licence for framework contracts is not part of this stand-in: always false.</summary>
        public bool HatLicenseRahmenvertrag => false;
        public bool IstRavBelegartWirkungPositiv() => sales && (Kennzeichen == "VVA" || Kennzeichen == "VSS");
        public bool HatFolgebeleg => Handle > 0 && Connection.Scalar("SELECT 1 FROM " + Tables + "Belege WHERE Mandant=@p0 AND ReferenzBelID=@p1 AND BelID<>@p1", mandant.Id, Handle) != null;

        public void Dispose() { }

        public bool Initialize(string kennzeichen, DateTime datum, short jahr)
        {
            var name = Connection.Scalar("SELECT Bezeichnung FROM " + Tables + "Belegarten WHERE Kennzeichen=@p0", kennzeichen ?? "");
            if (name == null) return false;
            Kennzeichen = kennzeichen;
            Belegart = new BelegartInfo { Bezeichnung = name as string };
            Bezeichnung = name as string;
            Belegdatum = datum.Date;
            Belegjahr = jahr;
            Liefertermin = datum.Date;
            UserProperties = new UserDefinedFieldCollection(mandant, Tables + "Belege");
            return true;
        }

        internal bool AccountExists(string konto) => Connection.Scalar("SELECT Kto FROM KHKKontokorrent WHERE Mandant=@p0 AND KtoArt=@p1 AND Kto=@p2", mandant.Id, sales ? "D" : "K", konto ?? "") is string;

        public bool SetKonto(string konto, bool flag)
        {
            if (!AccountExists(konto)) return false;
            A0Konto = konto;
            return true;
        }
        public bool SetProjekt(string projekt, bool flag) => Set(Connection.Scalar("SELECT 1 FROM KHKProjekte WHERE Mandant=@p0 AND Projektnummer=@p1", mandant.Id, projekt) != null, () => VKProjektnummer = projekt);

        /// <summary>Only the account's main address or a category-41 address linked to it; loads its delivery data into A1.</summary>
        public bool SetLieferadresse(int adressNummer)
        {
            var address = Address(@"SELECT A.Name1, A.Name2, A.LieferStrasse, A.LieferLand, A.LieferPLZ, A.LieferOrt FROM KHKAdressen A
                JOIN KHKKontokorrent K ON K.Mandant=A.Mandant AND K.Kto=@p2 WHERE A.Mandant=@p0 AND A.Adresse=@p1 AND (K.Adresse=A.Adresse OR EXISTS (SELECT 1
                FROM KHKAdressenverweise V WHERE V.Mandant=A.Mandant AND V.Adresse=A.Adresse AND V.Kategorie=41 AND V.Verweis LIKE K.Kto || '.%'))", mandant.Id, adressNummer, A0Konto ?? "");
            if (address == null) return false;
            A1AdressNummer = adressNummer;
            (A1Name1, A1Name2, A1Strasse, A1Land, A1Postleitzahl, A1Ort) = (address[0], address[1], address[2], address[3], address[4], address[5]);
            return true;
        }

        /// <summary>Loads the payer's address into A2, its postal fields before its delivery fields.</summary>
        public bool SetAbweichendesRechnungsKonto(string konto, bool a, bool b)
        {
            var payer = Address(@"SELECT A.Name1, A.Name2, COALESCE(NULLIF(A.PostStrasse,''),A.LieferStrasse), COALESCE(NULLIF(A.PostLand,''),A.LieferLand),
                COALESCE(NULLIF(A.PostPLZ,''),A.LieferPLZ), COALESCE(NULLIF(A.PostOrt,''),A.LieferOrt) FROM KHKKontokorrent K
                JOIN KHKAdressen A ON A.Mandant=K.Mandant AND A.Adresse=K.Adresse WHERE K.Mandant=@p0 AND K.KtoArt=@p1 AND K.Kto=@p2", mandant.Id, sales ? "D" : "K", konto ?? "");
            if (payer == null) return false;
            if (sales) VKRechnungsempfaenger = konto; else EKRechnungsersteller = konto;
            (A2Name1, A2Name2, A2Strasse, A2Land, A2Postleitzahl, A2Ort) = (payer[0], payer[1], payer[2], payer[3], payer[4], payer[5]);
            return true;
        }

        string[] Address(string sql, params object[] values)
        {
            using (var reader = (GenericReader)Connection.Sql(sql, values).ExecuteReader())
                return reader.Read() ? Enumerable.Range(0, 6).Select(column => reader[column] as string).ToArray() : null;
        }
        public bool SetZkd(string zkdBezeichnung) => Set(Connection.Scalar("SELECT 1 FROM KHKZahlungskonditionen WHERE Mandant=@p0 AND Bezeichnung=@p1", mandant.Id, zkdBezeichnung) != null, () => ZKDBezeichnung = zkdBezeichnung);
        public void SetVorgangsHandle(int handle) { if (Connection.Scalar("SELECT 1 FROM " + Tables + "Vorgaenge WHERE Mandant=@p0 AND VorID=@p1", mandant.Id, handle) != null) VorgangsHandle = handle; }
        static bool Set(bool known, Action apply) { if (known) apply(); return known; }

        public bool Load(int handle)
        {
            var row = Connection.Rows("SELECT B.*, A.Bezeichnung AS Artname FROM " + Tables + "Belege B JOIN " + Tables + "Belegarten A ON A.Kennzeichen=B.Belegkennzeichen WHERE B.Mandant=@p0 AND B.BelID=@p1", mandant.Id, handle).FirstOrDefault();
            if (row == null) return false;
            UserProperties = new UserDefinedFieldCollection(mandant, Tables + "Belege");
            Daten.Read(row["Daten"] as string, this, UserProperties, null);
            Handle = handle;
            Kennzeichen = (string)row["Belegkennzeichen"];
            Belegart = new BelegartInfo { Bezeichnung = row["Artname"] as string };
            Belegnummer = (int)row["Belegnummer"];
            Belegjahr = (short)row["Belegjahr"];
            Belegdatum = (DateTime)row["Belegdatum"];
            A0Konto = (string)row["A0Konto"];
            VorgangsHandle = (int)row["VorID"];
            HandleReferenzbeleg = (int)row["ReferenzBelID"];
            Referenznummer = row["Referenznummer"] as string;
            Referenzzeichen = row["Referenzzeichen"] as string;
            Speicherstatus = (BelegSpeicherstatus)(short)row["SaveStatus"];
            Status = (BelegDruckstatus)(short)row["Druckstatus"];
            VKAngebotsstatus = (Angebotsstatus)(short)row["Angebotsstatus"];
            VKBelegHandleVorverkaufsbeleg = (int)row["Vorverkaufsbeleg"];
            Liefertermin = (DateTime)row["Liefertermin"];
            Nettobetrag = (decimal)row["Nettobetrag"];
            Bruttobetrag = (decimal)row["Bruttobetrag"];
            BelegRowVersion = (long)row["RowVersion"];
            foreach (var line in BelegPosition.LoadAll(this)) Positionen.Add(line);
            return true;
        }

        /// <summary>Copies of another document's lines, linked to them by HandleReferenz.</summary>
        public bool AddBelegPositionenReferenz(int handleReferenzbeleg, bool flag)
        {
            var source = new Beleg(mandant, sales ? Erfassungsart.Verkauf : Erfassungsart.Einkauf, true);
            if (!source.Load(handleReferenzbeleg) || source.Positionen.Count == 0) return false;
            foreach (var line in source.Positionen) Positionen.Add(line.CopyTo(this, false));
            return true;
        }

        /// <summary>Reversing copies of a document's article lines, in the same case positions.</summary>
        public bool AddStornobelegPositionen(int quellHandle, bool flag)
        {
            var source = new Beleg(mandant, sales ? Erfassungsart.Verkauf : Erfassungsart.Einkauf, true);
            if (!source.Load(quellHandle)) return false;
            var lines = source.Positionen.Where(line => line.Positionstyp == Positionstyp.Artikel).ToList();
            foreach (var line in lines) Positionen.Add(line.CopyTo(this, true));
            return lines.Count > 0;
        }

        /// <summary>New lines for the listed case positions, copied from the reference document's lines.</summary>
        public List<BelegPosition> AddVorgangspositionenIntern(int vorgangsId, bool flag, string vorPosIds, Basic.Message message)
        {
            var source = new Beleg(mandant, sales ? Erfassungsart.Verkauf : Erfassungsart.Einkauf, true);
            if (vorgangsId <= 0 || !source.Load(HandleReferenzbeleg) || source.VorgangsHandle != vorgangsId) return null;
            var wanted = vorPosIds.Split(',').Select(id => int.Parse(id, CultureInfo.InvariantCulture)).ToList();
            return source.Positionen.Where(line => line.Positionstyp == Positionstyp.Artikel && wanted.Contains(line.VorgangspositionsHandle))
                .Select(line => line.CopyTo(this, true)).ToList();
        }

        /// <summary>Line totals, subtotal discounts on their group, net and gross (19 % VAT).</summary>
        public bool Calculate(bool flag)
        {
            decimal net = 0m, group = 0m;
            foreach (var line in Positionen)
            {
                line.Calculate();
                if (line.Positionstyp == Positionstyp.Artikel) { net += line.Gesamtpreis; group += line.Gesamtpreis; }
                else if (line.Positionstyp == Positionstyp.Gruppe) group = 0m;
                else if (line.Positionstyp == Positionstyp.Zwischensumme)
                {
                    decimal discount = Math.Round(group * line.Rabatt / 100m, 2);
                    line.Gesamtpreis = group - discount;
                    net -= discount;
                    group = 0m;
                }
            }
            Nettobetrag = net;
            Bruttobetrag = Math.Round(net * 1.19m, 2);
            return true;
        }

        public bool Validate()
        {
            Errors.Clear();
            if (string.IsNullOrEmpty(Kennzeichen) || string.IsNullOrEmpty(A0Konto)) Errors.Add("Belegart und Konto fehlen.");
            if (!Positionen.Any(line => line.Positionstyp == Positionstyp.Artikel)) Errors.Add("Der Beleg hat keine Artikelposition.");
            if (Positionen.Any(line => line.Positionstyp == Positionstyp.Artikel && (string.IsNullOrEmpty(line.Artikelnummer) || line.Menge == 0m)))
                Errors.Add("Jede Artikelposition braucht Artikel und Menge.");
            return string.IsNullOrEmpty(Errors.GetDescriptionSummary());
        }

        public bool Save(bool flag) => Connection.Run(() => {
            var effects = Effects();
            bool isNew = Handle <= 0;
            if (isNew)
            {
                Handle = Next("BelID", "Belege", "");
                Belegnummer = Next("Belegnummer", "Belege", " AND Belegkennzeichen=@p1 AND Belegjahr=@p2", Kennzeichen, Belegjahr);
            }
            else
            {
                var old = new List<Tuple<int, decimal>>();
                using (var reader = Connection.Sql("SELECT VorPosID, MengeBasis FROM " + Tables + "BelegePositionen WHERE Mandant=@p0 AND BelID=@p1 AND PosType=1 AND VorPosID>0", mandant.Id, Handle).ExecuteReader())
                    while (reader.Read()) old.Add(Tuple.Create((int)reader["VorPosID"], (decimal)reader["MengeBasis"]));
                foreach (var line in old) Count(effects, line.Item1, -line.Item2);
                Connection.Execute("DELETE FROM " + Tables + "BelegePositionen WHERE Mandant=@p0 AND BelID=@p1", mandant.Id, Handle);
            }
            if (VorgangsHandle <= 0 && Kennzeichen != "VPA")
            {
                VorgangsHandle = Next("VorID", "Vorgaenge", "");
                Connection.Execute("INSERT INTO " + Tables + "Vorgaenge (Mandant, VorID, GGErfuellt) VALUES (@p0, @p1, 0)", mandant.Id, VorgangsHandle);
            }
            int number = 0;
            foreach (var line in Positionen) line.Save(effects, ++number);
            if (VorgangsHandle > 0) LinkCase(Handle);
            if (sales && VKBelegHandleVorverkaufsbeleg > 0)
            {
                Connection.Execute("UPDATE KHKVKBelege SET VorID=@p2, Angebotsstatus=@p3 WHERE Mandant=@p0 AND BelID=@p1", mandant.Id, VKBelegHandleVorverkaufsbeleg, VorgangsHandle, (short)Angebotsstatus.Angenommen);
                LinkCase(VKBelegHandleVorverkaufsbeleg);
            }
            Speicherstatus = Speichermode == BelegSpeicherstatus.Aktiv ? BelegSpeicherstatus.Aktiv : BelegSpeicherstatus.Gebucht;
            BelegRowVersion = Convert.ToInt64(Connection.Scalar("SELECT nextval('belegrowversion')"));
            if (isNew)
                Connection.Execute("INSERT INTO " + Tables + "Belege (Mandant, BelID, Belegkennzeichen, Belegjahr, Belegnummer, Belegdatum, A0Konto, Angebotsstatus) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)",
                    mandant.Id, Handle, Kennzeichen, Belegjahr, Belegnummer, Belegdatum, A0Konto, (short)VKAngebotsstatus);
            Connection.Execute("UPDATE " + Tables + "Belege SET VorID=@p2, ReferenzBelID=@p3, Referenznummer=@p4, Referenzzeichen=@p5, SaveStatus=@p6, Vorverkaufsbeleg=@p7, Liefertermin=@p8, Nettobetrag=@p9, Bruttobetrag=@p10, RowVersion=@p11, Daten=@p12 WHERE Mandant=@p0 AND BelID=@p1",
                mandant.Id, Handle, VorgangsHandle, HandleReferenzbeleg, Referenznummer, Referenzzeichen, (short)Speicherstatus, VKBelegHandleVorverkaufsbeleg,
                Liefertermin, Nettobetrag, Bruttobetrag, BelegRowVersion, Daten.Write(this, UserProperties, null));
            return true;
        });

        void LinkCase(int belId) => Connection.Execute("INSERT INTO " + Tables + "BelegeVorgaenge (Mandant, BelID, VorID) SELECT @p0, @p1, @p2 WHERE NOT EXISTS (SELECT 1 FROM " + Tables + "BelegeVorgaenge WHERE Mandant=@p0 AND BelID=@p1 AND VorID=@p2)", mandant.Id, belId, VorgangsHandle);

        internal int Next(string column, string table, string filter, params object[] values) =>
            Convert.ToInt32(Connection.Scalar("SELECT COALESCE(MAX(" + column + "),0)+1 FROM " + Tables + table + " WHERE Mandant=@p0" + filter, new object[] { mandant.Id }.Concat(values).ToArray()));

        /// <summary>The kind's effect per counter: GGx times GGxWirkung, for x of Bestellt, Geliefert, Berechnet, Retour.</summary>
        Dictionary<string, int> Effects()
        {
            var effects = new Dictionary<string, int>();
            using (var reader = Connection.Sql("SELECT * FROM " + Tables + "Belegarten WHERE Kennzeichen=@p0", Kennzeichen).ExecuteReader())
                if (reader.Read())
                    foreach (string counter in new[] { "GGBestellt", "GGGeliefert", "GGBerechnet", "GGRetour" })
                        if (Convert.ToInt32(reader[counter]) != 0) effects[counter] = Convert.ToInt32(reader[counter + "Wirkung"]);
            return effects;
        }

        internal void Count(Dictionary<string, int> effects, int vorPosId, decimal mengeBasis)
        {
            foreach (var effect in effects)
                Connection.Execute("UPDATE " + Tables + "VorgaengePositionen SET " + effect.Key + "=COALESCE(" + effect.Key + ",0)+@p2 WHERE Mandant=@p0 AND VorPosID=@p1", mandant.Id, vorPosId, effect.Value * mengeBasis);
        }
    }

    public sealed class BelegPosition
    {
        readonly Beleg beleg;
        public BelegPosition(Beleg beleg) { this.beleg = beleg; }

        GenericConnection Connection => beleg.mandant.Connection;
        public Positionstyp Positionstyp { get; set; }
        public int Handle { get; private set; }
        public int HandleReferenz { get; set; }
        public int VorgangspositionsHandle { get; private set; }
        public List<BelegVorgangspositionsReferenz> VorgangspositionsReferenzen { get; } = new List<BelegVorgangspositionsReferenz>();
        public string Artikelnummer { get; set; }
        public int AuspraegungsHandle { get; set; }
        public string Bezeichnung1 { get; set; }
        public string Bezeichnung2 { get; set; }
        public string Langtext { get; set; }
        public string Memo { get; set; }
        public string Kostenstelle { get; set; }
        public string Kostentraeger { get; set; }
        public decimal Menge { get; set; }
        public decimal MengeBasis { get; set; }
        public short MengeBasisNks { get; set; }
        public ArtikelMengenart Mengenart { get; set; }
        public string Mengeneinheit { get; set; }
        public string BasisMengeneinheit { get; set; }
        public string HandelMengeneinheit { get; set; }
        public string VKVerpackungsMengeneinheit { get; set; }
        public decimal UmrechnungsfaktorHandelME { get; set; }
        public decimal UmrechnungsfaktorVKVerpackung { get; set; }
        public decimal UmrechnungsfaktorLagerME { get; set; }
        public decimal Einzelpreis { get; set; }
        public bool IstEinzelpreisManuell { get; set; }
        public decimal Preiseinheit { get; set; }
        public decimal Rabatt { get; set; }
        public decimal RabattBetrag { get; set; }
        public decimal Gesamtpreis { get; set; }
        public DateTime Liefertermin { get; set; }
        public int Lieferwoche { get; set; }
        public DateTime EKAlterLiefertermin { get; set; }
        public DateTime EKBestaetigterTermin { get; set; }
        public bool EKHatLieferavis { get; set; }
        public int RahmenvertragsHandle { get; set; }
        public int RahmenvertragPositionsHandle { get; set; }
        public LagerplatzListe Lagerplatz { get; } = new LagerplatzListe();
        public UserDefinedFieldCollection UserProperties { get; private set; }

        public bool Initialize(Positionstyp typ)
        {
            Positionstyp = typ;
            Liefertermin = beleg.Liefertermin;
            UserProperties = new UserDefinedFieldCollection(beleg.mandant, beleg.Tables + "BelegePositionen");
            return true;
        }

        /// <summary>Loads the article and variant: units, factors, text and the price for the document's account.</summary>
        public bool SetArtikel(string artikelnummer, int auspraegung)
        {
            using (var reader = Connection.Sql(@"SELECT A.* FROM KHKArtikel A JOIN KHKArtikelVarianten V ON V.Mandant=A.Mandant AND V.Artikelnummer=A.Artikelnummer
                WHERE A.Mandant=@p0 AND A.Artikelnummer=@p1 AND V.AuspraegungID=@p2", beleg.mandant.Id, artikelnummer ?? "", auspraegung).ExecuteReader())
            {
                if (!reader.Read()) return false;
                Artikelnummer = (string)reader["Artikelnummer"];
                AuspraegungsHandle = auspraegung;
                Bezeichnung1 = reader["Bezeichnung1"] as string;
                BasisMengeneinheit = reader["Basismengeneinheit"] as string;
                HandelMengeneinheit = reader["Handelmengeneinheit"] as string;
                VKVerpackungsMengeneinheit = reader["VKVerpackungsmengeneinheit"] as string;
                UmrechnungsfaktorHandelME = (decimal)reader["UmrechnungsfaktorHandelME"];
                UmrechnungsfaktorVKVerpackung = (decimal)reader["UmrechnungsfaktorVKVerpackung"];
                UmrechnungsfaktorLagerME = (decimal)reader["UmrechnungsFaktorLME"];
                MengeBasisNks = (short)reader["DezimalstellenBasis"];
            }
            Mengenart = ArtikelMengenart.ME1;
            Mengeneinheit = BasisMengeneinheit;
            Preiseinheit = 1m;
            if (Menge == 0m) Menge = 1m;
            RefreshArtikelpreis();
            return true;
        }

        decimal Factor()
        {
            switch (Mengenart)
            {
                case ArtikelMengenart.ME2: return UmrechnungsfaktorHandelME;
                case ArtikelMengenart.VKVerpackung: return UmrechnungsfaktorVKVerpackung;
                case ArtikelMengenart.LagerMengeneinheit: return UmrechnungsfaktorLagerME;
                default: return 1m;
            }
        }

        public void RefreshBasismenge(bool flag, short nachkommastellen) { MengeBasis = Math.Round(Menge * Factor(), nachkommastellen, MidpointRounding.AwayFromZero); }

        /// <summary>
        /// Sales: the customer's article price, else the tier of the customer's price list for
        /// the base quantity, else the article's sales price; the discount from the customer's
        /// article row. Purchase: the article's purchase price. Prices are per base unit, scaled
        /// to the line's unit.
        /// </summary>
        public void RefreshArtikelpreis()
        {
            RefreshBasismenge(true, MengeBasisNks);
            object price = null;
            Rabatt = 0m;
            if (beleg.sales)
            {
                using (var reader = Connection.Sql("SELECT Einzelpreis, Rabattsatz FROM KHKArtikelKunden WHERE Mandant=@p0 AND Kunde=@p1 AND Artikelnummer=@p2 AND AuspraegungID=@p3", beleg.mandant.Id, beleg.A0Konto ?? "", Artikelnummer, AuspraegungsHandle).ExecuteReader())
                    if (reader.Read())
                    {
                        if ((decimal)reader["Einzelpreis"] > 0m) price = reader["Einzelpreis"];
                        Rabatt = (decimal)reader["Rabattsatz"];
                    }
                price = price ?? Connection.Scalar(@"SELECT P.Einzelpreis FROM KHKKontokorrent K JOIN KHKPreislistenArtikel P ON P.Mandant=K.Mandant AND P.ListeID=K.Preisliste
                    WHERE K.Mandant=@p0 AND K.Kto=@p1 AND P.Artikelnummer=@p2 AND P.AbMenge<=@p3 AND P.Einzelpreis IS NOT NULL ORDER BY P.AbMenge DESC LIMIT 1",
                    beleg.mandant.Id, beleg.A0Konto ?? "", Artikelnummer, MengeBasis);
            }
            price = price ?? Connection.Scalar("SELECT " + (beleg.sales ? "Verkaufspreis" : "Einkaufspreis") + " FROM KHKArtikel WHERE Mandant=@p0 AND Artikelnummer=@p1", beleg.mandant.Id, Artikelnummer);
            Einzelpreis = Math.Round(Convert.ToDecimal(price ?? 0m) * Factor(), 4);
        }

        public void Calculate()
        {
            if (Positionstyp != Positionstyp.Artikel) return;
            RefreshBasismenge(true, MengeBasisNks);
            decimal gross = Menge * Einzelpreis / (Preiseinheit > 0m ? Preiseinheit : 1m);
            RabattBetrag = Math.Round(gross * Rabatt / 100m, 2);
            Gesamtpreis = Math.Round(gross, 2) - RabattBetrag;
        }

        /// <summary>Document lines book no stock in this stand-in, so there is nothing to mark.</summary>
        public void SetIstDirtyLagerbuchung(bool value) { }

        /// <summary>Assigns a sales contract: its price and discount, and with a plan position that position's open quantity. (0, 0) releases it.</summary>
        public bool RahmenvertragZuordnungManuell(int vertrag, int planPosition)
        {
            if (vertrag == 0) { RahmenvertragsHandle = 0; RahmenvertragPositionsHandle = 0; return true; }
            using (var reader = Connection.Sql("SELECT Einzelpreis, Rabatt FROM KHKRahmenvertrag WHERE Mandant=@p0 AND Id=@p1", beleg.mandant.Id, vertrag).ExecuteReader())
            {
                if (!reader.Read()) return false;
                Einzelpreis = (decimal)reader["Einzelpreis"];
                Rabatt = (decimal)reader["Rabatt"];
                IstEinzelpreisManuell = true;
            }
            if (planPosition > 0)
            {
                var open = Connection.Scalar(@"SELECT P.Menge - COALESCE((SELECT SUM(V.Menge) FROM KHKRahmenvertragPosVorgaenge V WHERE V.Mandant=P.Mandant AND V.RavPosId=P.RavPosId),0)
                    FROM KHKRahmenvertragPositionen P WHERE P.Mandant=@p0 AND P.RahmenId=@p1 AND P.RavPosId=@p2", beleg.mandant.Id, vertrag, planPosition);
                if (open == null) return false;
                Menge = (decimal)open;
            }
            RahmenvertragsHandle = vertrag;
            RahmenvertragPositionsHandle = planPosition;
            return true;
        }

        /// <summary>The contract quantity less what saved call-offs took.</summary>
        public decimal GetRahmenvertragOffeneMenge(bool flag) => Convert.ToDecimal(Connection.Scalar(@"SELECT R.Menge - COALESCE((SELECT SUM(V.Menge) FROM KHKRahmenvertragPosVorgaenge V
            JOIN KHKRahmenvertragPositionen P ON P.Mandant=V.Mandant AND P.RavPosId=V.RavPosId WHERE P.Mandant=R.Mandant AND P.RahmenId=R.Id),0)
            FROM KHKRahmenvertrag R WHERE R.Mandant=@p0 AND R.Id=@p1", beleg.mandant.Id, RahmenvertragsHandle) ?? 0m);

        public void ChangeMengeRAV(decimal menge) { Menge = menge; }

        internal BelegPosition CopyTo(Beleg target, bool sameCase)
        {
            var copy = new BelegPosition(target);
            Daten.Read(Daten.Write(this, UserProperties, Lagerplatz), copy, copy.UserProperties = new UserDefinedFieldCollection(target.mandant, target.Tables + "BelegePositionen"), copy.Lagerplatz);
            copy.HandleReferenz = Handle;
            if (sameCase) copy.VorgangspositionsHandle = VorgangspositionsHandle;
            copy.VorgangspositionsReferenzen.Add(new BelegVorgangspositionsReferenz { Menge = Menge, MengeBasis = MengeBasis });
            return copy;
        }

        internal static IEnumerable<BelegPosition> LoadAll(Beleg beleg)
        {
            var lines = new List<BelegPosition>();
            foreach (var row in beleg.mandant.Connection.Rows("SELECT * FROM " + beleg.Tables + "BelegePositionen WHERE Mandant=@p0 AND BelID=@p1 ORDER BY Position", beleg.mandant.Id, beleg.Handle))
            {
                var line = new BelegPosition(beleg);
                line.UserProperties = new UserDefinedFieldCollection(beleg.mandant, beleg.Tables + "BelegePositionen");
                Daten.Read(row["Daten"] as string, line, line.UserProperties, line.Lagerplatz);
                line.Handle = (int)row["BelPosID"];
                line.VorgangspositionsHandle = (int)row["VorPosID"];
                line.Positionstyp = (Positionstyp)(short)row["PosType"];
                line.HandleReferenz = (int)row["HandleReferenz"];
                line.Artikelnummer = row["Artikelnummer"] as string;
                line.AuspraegungsHandle = (int)row["AuspraegungID"];
                line.Mengeneinheit = row["Mengeneinheit"] as string;
                line.Menge = (decimal)row["Menge"];
                line.MengeBasis = (decimal)row["MengeBasis"];
                line.Einzelpreis = (decimal)row["Einzelpreis"];
                line.Rabatt = (decimal)row["Rabatt"];
                line.Gesamtpreis = (decimal)row["Gesamtpreis"];
                line.Bezeichnung1 = row["Bezeichnung1"] as string;
                line.VorgangspositionsReferenzen.Add(new BelegVorgangspositionsReferenz { Menge = line.Menge, MengeBasis = line.MengeBasis });
                lines.Add(line);
            }
            return lines;
        }

        /// <summary>Writes the line; an article line in a case gets its case position and moves its counters.</summary>
        internal void Save(Dictionary<string, int> effects, int number)
        {
            if (Handle <= 0) Handle = beleg.Next("BelPosID", "BelegePositionen", "");
            bool article = Positionstyp == Positionstyp.Artikel;
            if (article && beleg.VorgangsHandle > 0 && VorgangspositionsHandle <= 0)
            {
                VorgangspositionsHandle = beleg.Next("VorPosID", "VorgaengePositionen", "");
                Connection.Execute("INSERT INTO " + beleg.Tables + "VorgaengePositionen (Mandant, VorPosID, VorID, Artikelnummer, AuspraegungID, GGBestellt, GGGeliefert, GGBerechnet, GGRetour, GGErfuellt) VALUES (@p0, @p1, @p2, @p3, @p4, 0, 0, 0, 0, 0)",
                    beleg.mandant.Id, VorgangspositionsHandle, beleg.VorgangsHandle, Artikelnummer, AuspraegungsHandle);
            }
            if (article && beleg.sales && RahmenvertragsHandle > 0 && VorgangspositionsHandle > 0)
                SaveCallOff();
            Connection.Execute(@"INSERT INTO " + beleg.Tables + @"BelegePositionen (Mandant, BelPosID, BelID, Position, PosType, VorPosID, HandleReferenz, Artikelnummer, AuspraegungID, Mengeneinheit, Menge, MengeBasis, Einzelpreis, Rabatt, Gesamtpreis, Bezeichnung1, Daten)
                VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, @p13, @p14, @p15, @p16)",
                beleg.mandant.Id, Handle, beleg.Handle, number, (short)Positionstyp, VorgangspositionsHandle, HandleReferenz, Artikelnummer, AuspraegungsHandle,
                Mengeneinheit, Menge, MengeBasis, Einzelpreis, Rabatt, Gesamtpreis, Bezeichnung1, Daten.Write(this, UserProperties, Lagerplatz));
            if (article && VorgangspositionsHandle > 0) beleg.Count(effects, VorgangspositionsHandle, MengeBasis);
        }

        /// <summary>Records the call-off; without a plan position it is booked on a new position of the contract, and the line keeps plan 0.</summary>
        void SaveCallOff()
        {
            if (Connection.Scalar("SELECT 1 FROM KHKRahmenvertragPosVorgaenge WHERE Mandant=@p0 AND Typ='VK' AND VorPosId=@p1", beleg.mandant.Id, VorgangspositionsHandle) != null) return;
            int position = RahmenvertragPositionsHandle;
            if (position <= 0)
            {
                position = Convert.ToInt32(Connection.Scalar("SELECT COALESCE(MAX(RavPosId),0)+1 FROM KHKRahmenvertragPositionen WHERE Mandant=@p0", beleg.mandant.Id));
                Connection.Execute("INSERT INTO KHKRahmenvertragPositionen (Mandant, RahmenId, RavPosId, PosType, IstErledigt, Menge) VALUES (@p0, @p1, @p2, 1, 0, 0)",
                    beleg.mandant.Id, RahmenvertragsHandle, position);
            }
            Connection.Execute("INSERT INTO KHKRahmenvertragPosVorgaenge (Mandant, Typ, VorPosId, RavPosId, Menge) VALUES (@p0, 'VK', @p1, @p2, @p3)",
                beleg.mandant.Id, VorgangspositionsHandle, position, Menge);
        }
    }

    /// <summary>The properties no column holds, as JSON: every public settable simple property, the user-defined fields and the stock places.</summary>
    static class Daten
    {
        static IEnumerable<PropertyInfo> Simple(Type type) => type.GetProperties().Where(property => property.GetIndexParameters().Length == 0
            && property.SetMethod != null && property.SetMethod.IsPublic && (property.PropertyType.IsPrimitive || property.PropertyType.IsEnum
            || property.PropertyType == typeof(string) || property.PropertyType == typeof(decimal) || property.PropertyType == typeof(DateTime)));

        internal static string Write(object owner, UserDefinedFieldCollection fields, LagerplatzListe places)
        {
            var values = Simple(owner.GetType()).ToDictionary(property => property.Name, property => property.GetValue(owner));
            if (fields != null) values["$Benutzerfelder"] = fields.Fields.Where(field => field.Value.Value != null).ToDictionary(field => field.Key, field => Convert.ToString(field.Value.Value, CultureInfo.InvariantCulture));
            if (places != null) values["$Lager"] = places.Cast<LagerPosition>().ToList();
            return JsonSerializer.Serialize(values);
        }

        internal static void Read(string json, object owner, UserDefinedFieldCollection fields, LagerplatzListe places)
        {
            if (string.IsNullOrEmpty(json)) return;
            using (var document = JsonDocument.Parse(json))
            {
                JsonElement element;
                foreach (var property in Simple(owner.GetType()))
                    if (document.RootElement.TryGetProperty(property.Name, out element)) property.SetValue(owner, element.Deserialize(property.PropertyType));
                if (fields != null && document.RootElement.TryGetProperty("$Benutzerfelder", out element))
                    foreach (var field in element.EnumerateObject()) if (fields[field.Name] != null) fields[field.Name].Value = field.Value.GetString();
                if (places != null && document.RootElement.TryGetProperty("$Lager", out element))
                    foreach (var place in element.Deserialize<List<LagerPosition>>()) places.Add(place, place.PlatzHandle.ToString(CultureInfo.InvariantCulture));
            }
        }
    }
}
