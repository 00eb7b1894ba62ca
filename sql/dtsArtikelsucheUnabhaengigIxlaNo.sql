-- Data source of the article search: one row per article variant, variant 0 included.
CREATE VIEW dtsArtikelsucheUnabhaengigIxlaNo AS
SELECT A.Mandant AS "Mandant", A.Artikelnummer AS "Artikelnummer", V.AuspraegungID AS "AuspraegungID",
       A.Bezeichnung1 AS "Bezeichnung1", V.Bezeichnung AS "Auspraegung", A.Basismengeneinheit AS "Basismengeneinheit",
       A.Lagermengeneinheit AS "Lagermengeneinheit", V.LagerbestandVerfuegbar AS "VerfuegbarerBestand"
FROM KHKArtikel A
INNER JOIN KHKArtikelVarianten V ON V.Mandant = A.Mandant AND V.Artikelnummer = A.Artikelnummer;
