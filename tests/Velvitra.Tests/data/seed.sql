-- Test data: one case of clerk AB with two participants, three staff, rights, contacts.
INSERT INTO MITARBEITER (NR, NAME, KUERZEL, PASSWORD, PASSIV, SB, EINGANGSPOST, EINGANGSPOSTEIGENE) VALUES
  (1, 'Anna Berger', 'AB', 'geheim', 0, 1, 1, 0), (2, 'Carl Dorn', 'CD', 'pw2', 0, 0, 0, 1), (3, 'Eva Frank', 'EF', NULL, NULL, 0, 0, 0), (4, 'Gerd Hahn', 'GH', NULL, 1, 0, 0, 0);
INSERT INTO MITARBEITERGRUPPEN (GRUPPENNAME, MITARBEITERNAME) VALUES ('Sekretariat', 'Carl Dorn'), ('Administratoren', 'Eva Frank'), ('Sekretariat', 'Gerd Hahn');
INSERT INTO RECHTEVERWALTUNG (GRUPPE, RECHT) VALUES ('Sekretariat', 'Aufgaben_d'), ('Sekretariat', 'Eingangspost');
INSERT INTO AKTEN (NR, AZ, RUBRUM, SB, REFERAT, ABLAGE, WEGEN) VALUES (2024000123, '123/24', 'Müller ./. Schmidt', 'AB', 'Zivil', 1, 'Forderung');
INSERT INTO BETEILIGTE (BETNR, NAME, VORNAME, TITEL, BANREDE) VALUES (10, 'Müller', 'Hans', 'Dr.', 'Sehr geehrter Herr Dr. Müller,'), (11, 'Schmidt', 'Petra', NULL, NULL), (12, 'Klein', 'Otto', NULL, NULL);
INSERT INTO ADRESSE (BETNR, ADNR, STRASSE, PLZ, ORT) VALUES (10, 1, 'Hauptstr. 1', '10115', 'Berlin'), (11, 1, 'Ring 2', '80331', 'München'), (12, 1, 'Weg 3', '10117', 'Berlin');
INSERT INTO BETAKT (NR, BETNR, ART, STELLUNG, NAME, EBENE, LFD, MASTER) VALUES (2024000123, 10, 'Mandant', 'Kläger', 'Hans Müller', 1, 1, 0), (2024000123, 11, 'Gegner', 'Beklagte', 'Petra Schmidt', 1, 2, 0);
INSERT INTO BETINS (KZ, TEXT, KATEGORIE) VALUES ('M', 'Mandant', 'Mandanten');
INSERT INTO KATEGORIEN (KATNR, KATEGORIE) VALUES (5, 'Mandanten');
INSERT INTO KOMMUNIKATION (BETNR, ID, TLF, KOMM_KZ, KOMM_OA, KOMM_LFD) VALUES (10, 1, '030 123', 1, 0, 1), (10, 2, 'hans@example.org', 8, 1, 2), (11, 3, 'petra@example.org', 4, 0, 1);
INSERT INTO VERBINDUNGSART (KZ, VERBINDUNGSART) VALUES (1, 'Telefon'), (8, 'E-Mail');
INSERT INTO F_MITARBEITER (BETNR, MITNR, ABTEILUNG, POSITION, KOMMENTAR) VALUES (10, 12, 'Einkauf', 'Leiter', 'Ansprechpartner');
INSERT INTO SYSTEM (ART, TEXT1, TEXT3) VALUES ('OnlineAkte', 'an', 'drei');
