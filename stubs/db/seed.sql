-- Seed data of the database stand-in: a small client 1 to try every job: users and rights, customers and a supplier with addresses,
-- articles with variants and stock, price lists with tiers, document kinds, contracts, an offer.

INSERT INTO OLBenutzer VALUES ('demo', 'Demo Benutzer', 0), ('gast', 'Gast ohne Rechte', 0), ('extern', 'Externer Benutzer', 0), ('Vertrieb', 'Gruppe Vertrieb', -1);
INSERT INTO OLBenutzerGruppen VALUES ('demo', 'Vertrieb'), ('demo', 'Administratoren'), ('gast', 'Vertrieb');
INSERT INTO OLMandantenrechte VALUES (1, 'demo', 'Full'), (1, 'gast', 'ReadOnly'), (2, 'extern', 'Full');
INSERT INTO OLPrivilegien (Mandant, Benutzer, Schluessel, Lesen, Einfuegen, Aendern)
SELECT 1, 'demo', key, -1, -1, -1 FROM unnest(ARRAY['ediLagerplatzbuchungen.Sage.Wawi', 'ediKundenstamm.Sage.System', 'mdeArtikelKunden.Sage.Wawi',
  'ediAdressenstamm.Sage.System', 'ediVKBelegerfassung.Sage.Wawi', 'ediEKBelegerfassung.Sage.Wawi', 'frmAbfInfoVorgangsauskunft',
  'ediPreislistenstamm.Sage.Wawi']) AS key;

INSERT INTO KHKAdressen (Mandant, Adresse, Kategorie, Matchcode, Name1, Name2, PostStrasse, PostLand, PostPLZ, PostOrt, LieferStrasse, LieferLand, LieferPLZ, LieferOrt) VALUES
  (1, 1, 0, 'MUELLER', 'Müller GmbH', 'Einkauf', 'Postfach 12', 'DE', '10115', 'Berlin', 'Hauptstraße 1', 'DE', '10117', 'Berlin'),
  (1, 2, 0, 'SCHMIDT', 'Schmidt KG', NULL, '', NULL, NULL, NULL, 'Ringstraße 7', 'DE', '80331', 'München'),
  (1, 3, 0, 'WEBER', 'Weber AG', NULL, NULL, NULL, NULL, NULL, 'Am Markt 3', 'AT', '1010', 'Wien'),
  (1, 4, 41, 'MUELLER-LAGER', 'Müller GmbH', 'Lager Nord', NULL, NULL, NULL, NULL, 'Industriestraße 5', 'DE', '22113', 'Hamburg'),
  (1, 5, 41, 'SCHMIDT-WERK', 'Schmidt KG', 'Werk 2', NULL, NULL, NULL, NULL, 'Werkstraße 9', 'DE', '85221', 'Dachau'),
  (1, 6, 0, 'BAUER', 'Bauer OHG', NULL, NULL, NULL, NULL, NULL, 'Dorfweg 2', 'DE', '01067', 'Dresden'),
  (1, 7, 0, 'KLEIN', 'Klein GmbH', NULL, NULL, NULL, NULL, NULL, 'Gasse 4', 'DE', '04109', 'Leipzig'),
  (1, 10, 0, 'NORD', 'Lieferant Nord GmbH', NULL, 'Hafenstraße 1', 'DE', '20457', 'Hamburg', NULL, NULL, NULL, NULL),
  (2, 1, 0, 'ANDERER', 'Anderer Mandant GmbH', NULL, NULL, NULL, NULL, NULL, 'Weg 1', 'DE', '50667', 'Köln');
INSERT INTO KHKAdressenverweise VALUES (1, 4, 41, 'D10000.4', -1), (1, 5, 41, 'D10001.5', -1);
INSERT INTO KHKKontokorrent (Mandant, Kto, KtoArt, Matchcode, Adresse, Rechnungsempfaenger, Preisliste) VALUES
  (1, 'D10000', 'D', 'MUELLER', 1, NULL, 1), (1, 'D10001', 'D', 'SCHMIDT', 2, '', 0), (1, 'D10002', 'D', 'WEBER', 3, 'D10001', 0),
  (1, 'D10003', 'D', 'BAUER', 6, NULL, 0), (1, 'D10004', 'D', 'KLEIN', 7, 'D10001', 0), (1, 'K70000', 'K', 'NORD', 10, NULL, 0), (2, 'D10000', 'D', 'ANDERER', 1, NULL, 0);
INSERT INTO KHKAnsprechpartner VALUES (1, 1, 1, 'Herr', 'Max', 'Müller', '030 123', 'max@mueller.example'),
  (1, 2, 2, 'Frau', 'Erika', 'Schmidt', '089 456', 'erika@schmidt.example'), (1, 3, 10, 'Herr', 'Jan', 'Nord', '040 789', NULL);
INSERT INTO KHKProjekte VALUES (1, 'P100', 'Messe 2026'), (1, 'P200', 'Umbau');
INSERT INTO KHKZahlungskonditionen VALUES (1, '30 Tage netto'), (1, '14 Tage 2 %');
INSERT INTO KHKBenutzerfelder VALUES (1, 'KHKVKBelege', 'USER_Kampagne'), (1, 'KHKVKBelegePositionen', 'USER_Hinweis'),
  (1, 'KHKEKBelege', 'USER_Kampagne'), (1, 'KHKEKBelegePositionen', 'USER_Hinweis');

INSERT INTO KHKArtikel (Mandant, Artikelnummer, Bezeichnung1, Basismengeneinheit, Lagermengeneinheit, Handelmengeneinheit, VKVerpackungsmengeneinheit,
  UmrechnungsFaktorLME, UmrechnungsfaktorHandelME, UmrechnungsfaktorVKVerpackung, DezimalstellenLager, DezimalstellenBasis, Nachweispflicht, ChargenPflicht, Verkaufspreis, Einkaufspreis) VALUES
  (1, 'A1000', 'Schraube M6', 'Stk', 'Stk', 'Pak', 'Ktn', 1, 100, 1000, 2, 2, 0, 0, 1.00, 0.40),
  (1, 'A2000', 'T-Shirt', 'Stk', 'Stk', 'Pak', NULL, 1, 10, 0, 0, 0, 0, 0, 12.50, 5.00),
  (1, 'A3000', 'Kabel', 'm', 'Rol', NULL, NULL, 50, 0, 0, 2, 2, 0, 0, 2.00, 0.80),
  (1, 'A4000', 'Chargenware', 'kg', 'kg', NULL, NULL, 1, 0, 0, 2, 2, 0, 3, 9.00, 4.00);
INSERT INTO KHKArtikelVarianten VALUES (1, 'A1000', 0, NULL, 17, 11), (1, 'A2000', 0, NULL, 30, 30), (1, 'A2000', 1, 'Größe S', 12, 10),
  (1, 'A2000', 2, 'Größe M', 18, 18), (1, 'A3000', 0, NULL, 3, 3), (1, 'A4000', 0, NULL, 5, 5);
INSERT INTO KHKArtikelKunden VALUES (1, 'D10001', 'A2000', 1, 'SCH-TS-S', 'Shirt S', NULL, 11.00, 10);

INSERT INTO KHKPreislisten (Mandant, ID, Bezeichnung, WKz, Listentyp, Aktiv, Basisliste, Aktionsliste, IstAktion) VALUES
  (1, 1, 'Standard', 'EUR', 0, -1, 0, 0, 0), (1, 2, 'Aktion', 'EUR', 0, -1, 0, 0, -1), (1, 3, 'Grosshandel', 'EUR', 0, -1, 1, 2, 0),
  (1, 4, 'Online', 'EUR', 2, -1, 0, 0, 0);
INSERT INTO KHKPreislistenArtikel VALUES (1, 1, 'A1000', 1, 1.00), (1, 1, 'A1000', 10, 0.90), (1, 1, 'A1000', 50, 0.80),
  (1, 1, 'A2000', 1, 12.00), (1, 3, 'A1000', 1, 0.85);

INSERT INTO KHKLagerorte VALUES (1, 'HL', 'Hauptlager', -1, 0), (1, 'SP', 'Sperrlager', -1, -1);
INSERT INTO KHKLagerplaetze VALUES (1, 101, 'HL', 'Regal 1', 0, 0), (1, 102, 'HL', 'Regal 2', 0, 0), (1, 103, 'HL', 'Regal 3', -1, 0), (1, 201, 'SP', 'Sperrzone', 0, 0);
INSERT INTO KHKLagerplatzbestaende VALUES (1, 1, 101, 'A1000', 0, 4, 'Z1', 0.40, NULL, NULL, '2026-01-05'), (1, 2, 101, 'A1000', 0, 8, 'Z2', 0.42, 0, 0, '2026-02-05'),
  (1, 3, 102, 'A1000', 0, 5, 'Z3', 0.40, NULL, NULL, '2026-03-05'), (1, 4, 101, 'A3000', 0, 2.5, 'Z4', 0.80, NULL, NULL, '2026-01-10'),
  (1, 5, 101, 'A4000', 0, 5, 'Z5', 4.00, NULL, NULL, '2026-01-10');
INSERT INTO KHKLagerplatzbestaendeChargen VALUES (1, 5);

INSERT INTO KHKVKBelegarten (Kennzeichen, Bezeichnung, GGBestellt, GGBestelltWirkung, GGGeliefert, GGGeliefertWirkung, GGBerechnet, GGBerechnetWirkung) VALUES
  ('VPA', 'Angebot', 0, 0, 0, 0, 0, 0), ('VVA', 'Auftragsbestätigung', -1, 1, 0, 0, 0, 0), ('VSS', 'Sofortauftrag', -1, 1, 0, 0, 0, 0),
  ('VLL', 'Lieferschein', 0, 0, -1, 1, 0, 0), ('VFR', 'Rechnung', 0, 0, 0, 0, -1, 1), ('VFS', 'Stornorechnung', 0, 0, 0, 0, -1, -1),
  ('VLR', 'Rücklieferung', 0, 0, -1, -1, 0, 0);
INSERT INTO KHKEKBelegarten (Kennzeichen, Bezeichnung, GGBestellt, GGBestelltWirkung, GGGeliefert, GGGeliefertWirkung, GGBerechnet, GGBerechnetWirkung, GGRetour, GGRetourWirkung) VALUES
  ('EPA', 'Anfrage', 0, 0, 0, 0, 0, 0, 0, 0), ('EBB', 'Bestellung', -1, 1, 0, 0, 0, 0, 0, 0), ('ELL', 'Wareneingang', 0, 0, -1, 1, 0, 0, 0, 0),
  ('EER', 'Rechnungseingang', 0, 0, 0, 0, -1, 1, 0, 0), ('EGS', 'Rechnungsstorno', 0, 0, 0, 0, -1, -1, 0, 0), ('ERL', 'Rücklieferung', 0, 0, 0, 0, 0, 0, -1, 1);

INSERT INTO KHKRahmenvertrag (Mandant, Id, Typ, Kto, Artikelnummer, AuspraegungId, Vertragsbeginn, Vertragsende, Ueberbuchbar, Menge, Einzelpreis, Rabatt) VALUES
  (1, 1, 'VK', 'D10000', 'A2000', 1, '2026-01-01', '2027-12-31', 0, 30, 10.00, 5),
  (1, 2, 'VK', 'D10000', 'A1000', 0, NULL, NULL, -1, 10, 0.75, 0),
  (1, 3, 'EK', 'K70000', 'A1000', 0, NULL, NULL, 0, 1000, 0.35, 0);
INSERT INTO KHKRahmenvertragPositionen (Mandant, RahmenId, RavPosId, PosType, IstErledigt, Menge) VALUES (1, 1, 1, 0, 0, 8), (1, 3, 2, 0, 0, 500);

-- An offer without a case, ready to be turned into an order.
INSERT INTO KHKVKBelege (Mandant, BelID, Belegkennzeichen, Belegjahr, Belegnummer, Belegdatum, A0Konto, VorID, ReferenzBelID, SaveStatus, Liefertermin, Nettobetrag, Bruttobetrag, RowVersion) VALUES
  (1, 1, 'VPA', 2026, 1, '2026-12-01', 'D10000', 0, 0, 2, '2026-12-20', 47.50, 56.53, 1);
INSERT INTO KHKVKBelegePositionen (Mandant, BelPosID, BelID, Position, PosType, Artikelnummer, AuspraegungID, Mengeneinheit, Menge, MengeBasis, Einzelpreis, Gesamtpreis, Bezeichnung1) VALUES
  (1, 1, 1, 1, 1, 'A1000', 0, 'Stk', 20, 20, 0.90, 18.00, 'Schraube M6'), (1, 2, 1, 2, 1, 'A2000', 2, 'Stk', 2, 2, 14.75, 29.50, 'T-Shirt');
SELECT setval('belegrowversion', 1);

-- Open case positions: a purchase order of A1000 (ordered 10, delivered 7, returned 1) and a sales
-- order of A1000 (6 ordered), for the stock preview's expected and reserved quantities.
INSERT INTO KHKEKVorgaenge VALUES (1, 1, 0);
INSERT INTO KHKEKVorgaengePositionen VALUES (1, 1, 1, 'A1000', 0, 10, 7, 0, 1, 0);
INSERT INTO KHKVKVorgaenge VALUES (1, 1, 0);
INSERT INTO KHKVKVorgaengePositionen VALUES (1, 1, 1, 'A1000', 0, 6, 0, 0, 0, 0);
