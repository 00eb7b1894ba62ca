-- Data source of the price list search: the price list master.
CREATE VIEW dtsPreislistenstammUnabhaengigIxlaNo AS
SELECT L.Mandant AS "Mandant", L.ID AS "ID", L.Bezeichnung AS "Bezeichnung", L.WKz AS "WKz", L.Listentyp AS "Listentyp",
       L.Aktiv AS "Aktiv", L.IstAktion AS "IstAktion", L.Basisliste AS "Basisliste", L.GueltigVon AS "GueltigVon", L.GueltigBis AS "GueltigBis"
FROM KHKPreislisten L;
