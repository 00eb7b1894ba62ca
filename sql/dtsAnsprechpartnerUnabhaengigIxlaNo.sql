-- Data source of the contact search: one row per contact person, with the lowest account of its address.
CREATE VIEW dtsAnsprechpartnerUnabhaengigIxlaNo AS
SELECT P.Mandant AS "Mandant", P.Nummer AS "Nummer", P.Adresse AS "Adresse",
       (SELECT MIN(K.Kto) FROM KHKKontokorrent K WHERE K.Mandant = P.Mandant AND K.Adresse = P.Adresse) AS "Kto", P.Anrede AS "Anrede",
       P.Vorname AS "Vorname", P.Nachname AS "Nachname", P.Telefon AS "Telefon", P.EMail AS "EMail"
FROM KHKAnsprechpartner P;
