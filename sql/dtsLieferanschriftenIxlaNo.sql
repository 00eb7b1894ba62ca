-- Data source of the delivery address search: category-41 addresses with the account that owns them
-- (the link's Verweis is "<Kto>.<Adresse>").
CREATE VIEW dtsLieferanschriftenIxlaNo AS
SELECT A.Mandant AS "Mandant", A.Adresse AS "Adresse", K.Kto AS "Kto", A.Matchcode AS "Matchcode", A.Name1 AS "Name1",
       A.Name2 AS "Name2", A.LieferStrasse AS "Strasse", A.LieferLand AS "Land", A.LieferPLZ AS "PLZ", A.LieferOrt AS "Ort"
FROM KHKAdressen A
INNER JOIN KHKAdressenverweise V ON V.Mandant = A.Mandant AND V.Adresse = A.Adresse AND V.Kategorie = 41
INNER JOIN KHKKontokorrent K ON K.Mandant = V.Mandant AND V.Verweis LIKE CONCAT(K.Kto, '.%')
WHERE A.Kategorie = 41;
