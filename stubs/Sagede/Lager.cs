// Stand-in for the ERP host's API: the stock engine. A booking moves stock between two storage
// places in KHKLagerplatzbestaende and records itself in KHKLagerplatzbuchungen, inside the
// caller's transaction.
using System;
using System.Collections;
using System.Collections.Generic;
using Sagede.OfficeLine.Data;
using Sagede.OfficeLine.Engine;
using Sagede.OfficeLine.Wawi.Tools;

namespace Sagede.OfficeLine.Wawi.LagerEngine
{
    /// <summary>
    /// Stands in for the stock engine: LagerplatzBuchung.Save runs its steps through the
    /// connection's Run, refuses the booking when the source stock row holds less than Abbuchmenge,
    /// gives an unset job the highest booked job number plus one, inserts the booking row, lowers
    /// the source row and raises the target's row of equal receipt and price or inserts one, while
    /// GetReservierteMengen reads the open quantities of unfulfilled sales order positions.
    /// </summary>
    public sealed class LagerPosition
    {
        public int PlatzHandle { get; set; }
        public decimal Menge { get; set; }
        public decimal MengeBasis { get; set; }
        public bool BestandBuchen { get; set; }
    }

    /// <summary>The storage places of a document line, keyed by place.</summary>
    public sealed class LagerplatzListe : IEnumerable<LagerPosition>
    {
        readonly List<LagerPosition> items = new List<LagerPosition>();
        public int Count => items.Count;
        public void Clear() { items.Clear(); }
        public void Add(LagerPosition item, string key) { items.Add(item); }
        public IEnumerator<LagerPosition> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public sealed class Lagerplatz
    {
        public Lagerplatz(Mandant mandant, DateTime datum) { }
        public int PlatzHandle { get; set; }
    }

    public sealed class LagerJob
    {
        public LagerJob(Mandant mandant, DateTime datum, short jahr, bool flag) { }
        public DateTime Erfassungsdatum { get; set; }
        public string Benutzer { get; set; }
        public string Standardtext { get; set; }
        /// <summary>Assigned by the first booking saved with this job.</summary>
        internal int Id { get; set; }
    }

    public sealed class LagerEinzelbestand
    {
        public int BestandsHandle { get; set; }
        public decimal Abbuchmenge { get; set; }
    }

    public sealed class LagerbewegungsartInfo
    {
        public string Bewegungsart { get; set; }
        /// <summary>Only the manual, immediate transfer "IU".</summary>
        public bool IstUmbuchungManuellNichtschwebend => Bewegungsart == "IU";
    }

    public sealed class LagerplatzBuchung
    {
        readonly Mandant mandant;
        public LagerplatzBuchung(Mandant mandant, DateTime datum, short jahr, bool flag = false) { this.mandant = mandant; }

        public string Artikelnummer { get; set; }
        public int AuspraegungsHandle { get; set; }
        public decimal MengeLager { get; set; }
        public decimal MengeBasis { get; set; }
        public DateTime Bewegungsdatum { get; set; }
        public string Zugangskennung { get; set; }
        public decimal Einzelpreis { get; set; }
        public string Referenz { get; set; }
        public LagerEinzelbestand AbbuchBestand { get; set; }
        public LagerbewegungsartInfo Lagerbewegungsart { get; } = new LagerbewegungsartInfo();
        public EngineErrors Errors { get; } = new EngineErrors();

        /// <summary>
        /// Books MengeLager from the stock row AbbuchBestand at von to the same article at nach:
        /// one booking row under the job's id, the stock row lowered, and the target's row of the same
        /// receipt and price raised, else a new row with them and the source row's receipt date.
        /// </summary>
        public bool Save(ref Lagerplatz von, ref Lagerplatz nach, LagerJob job, bool a, bool b, bool c, bool d, bool e)
        {
            var connection = mandant.Connection;
            int source = von.PlatzHandle, target = nach.PlatzHandle;
            return connection.Run(() => {
                var stock = connection.Scalar("SELECT Bestand FROM KHKLagerplatzbestaende WHERE Mandant=@p0 AND BestandsID=@p1 AND PlatzID=@p2 AND Artikelnummer=@p3 AND AuspraegungID=@p4",
                    mandant.Id, AbbuchBestand.BestandsHandle, source, Artikelnummer, AuspraegungsHandle);
                if (stock == null || (decimal)stock < AbbuchBestand.Abbuchmenge)
                {
                    Errors.Add("Der Bestand am Quelllagerplatz reicht nicht aus.");
                    return false;
                }
                if (job.Id <= 0) job.Id = Convert.ToInt32(connection.Scalar("SELECT COALESCE(MAX(Job),0)+1 FROM KHKLagerplatzbuchungen WHERE Mandant=@p0", mandant.Id));
                connection.Execute(@"INSERT INTO KHKLagerplatzbuchungen (Mandant, BuchungsID, Job, Artikelnummer, AuspraegungID, HerkunftsLPKennung, ZielLPKennung, MengeLager, MengeBasis, Referenz, Bewegungsart, Bewegungsdatum, Einzelpreis)
                    SELECT @p0, COALESCE(MAX(BuchungsID),0)+1, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11 FROM KHKLagerplatzbuchungen WHERE Mandant=@p0",
                    mandant.Id, job.Id, Artikelnummer, AuspraegungsHandle, source, target, MengeLager, MengeBasis, Referenz, Lagerbewegungsart.Bewegungsart, Bewegungsdatum, Einzelpreis);
                connection.Execute("UPDATE KHKLagerplatzbestaende SET Bestand=Bestand-@p2 WHERE Mandant=@p0 AND BestandsID=@p1", mandant.Id, AbbuchBestand.BestandsHandle, AbbuchBestand.Abbuchmenge);
                if (connection.Execute(@"UPDATE KHKLagerplatzbestaende SET Bestand=Bestand+@p4 WHERE Mandant=@p0 AND BestandsID=(SELECT MIN(BestandsID) FROM KHKLagerplatzbestaende
                        WHERE Mandant=@p0 AND PlatzID=@p1 AND Artikelnummer=@p2 AND AuspraegungID=@p3 AND Zugangskennung IS NOT DISTINCT FROM @p5 AND Einzelpreis=@p6
                          AND COALESCE(IDSchwebendeBuchung,0)=0 AND COALESCE(PickPosID,0)=0)",
                        mandant.Id, target, Artikelnummer, AuspraegungsHandle, MengeLager, Zugangskennung, Einzelpreis) == 0)
                    connection.Execute(@"INSERT INTO KHKLagerplatzbestaende (Mandant, BestandsID, PlatzID, Artikelnummer, AuspraegungID, Bestand, Zugangskennung, Einzelpreis, Eingangsdatum)
                        SELECT @p0, COALESCE(MAX(BestandsID),0)+1, @p1, @p2, @p3, @p4, @p5, @p6, (SELECT Eingangsdatum FROM KHKLagerplatzbestaende WHERE Mandant=@p0 AND BestandsID=@p7)
                        FROM KHKLagerplatzbestaende WHERE Mandant=@p0",
                        mandant.Id, target, Artikelnummer, AuspraegungsHandle, MengeLager, Zugangskennung, Einzelpreis, AbbuchBestand.BestandsHandle);
                return true;
            });
        }

        /// <summary>The open quantities of unfulfilled sales order case positions; null when there are none.</summary>
        public void GetReservierteMengen(string artikel, int auspraegung, ref IGenericRecordset result)
        {
            var rows = new GenericRecordset((GenericReader)mandant.Connection.Sql(@"SELECT P.GGBestellt-P.GGGeliefert+P.GGRetour AS reservierteMenge
                FROM KHKVKVorgaengePositionen P JOIN KHKVKVorgaenge V ON V.Mandant=P.Mandant AND V.VorID=P.VorID
                WHERE P.Mandant=@p0 AND P.Artikelnummer=@p1 AND P.AuspraegungID=@p2 AND V.GGErfuellt=0 AND P.GGErfuellt=0
                  AND P.GGBestellt-P.GGGeliefert+P.GGRetour>0", mandant.Id, artikel, auspraegung).ExecuteReader());
            result = rows.Count > 0 ? rows : null;
        }
    }
}
