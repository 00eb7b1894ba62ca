-- Data source of the invoice address search: customer accounts with their invoice recipient and its
-- address; postal fields fall back to the delivery fields.
CREATE VIEW dtsRechnungsadressenIxlaNo AS
SELECT K.Mandant AS "Mandant", K.Kto AS "Kto", R.Kto AS "Rechnungskonto", A.Adresse AS "Adresse", A.Name1 AS "Name1", A.Name2 AS "Name2",
       COALESCE(NULLIF(A.PostStrasse, ''), A.LieferStrasse) AS "Strasse", COALESCE(NULLIF(A.PostLand, ''), A.LieferLand) AS "Land",
       COALESCE(NULLIF(A.PostPLZ, ''), A.LieferPLZ) AS "PLZ", COALESCE(NULLIF(A.PostOrt, ''), A.LieferOrt) AS "Ort"
FROM KHKKontokorrent K
INNER JOIN KHKKontokorrent R ON R.Mandant = K.Mandant AND R.Kto = K.Rechnungsempfaenger AND R.KtoArt = 'D'
INNER JOIN KHKAdressen A ON A.Mandant = R.Mandant AND A.Adresse = R.Adresse
WHERE K.KtoArt = 'D';
