-- Rows for discounts, vouchers, loyalty cards and prepaid cards (J13, J15, J16, J17), loaded after caisse.sql:
--   psql -h 127.0.0.1 -U ent ent -f Daemon/exemples/caisse.sql -f Daemon/exemples/remises.sql
-- Payment type flags are ComportementReglement bits (the type is code << 19):
--   rm  ticket discount, an amount: REMISE_R (6) | CDEC 4096 | Remise 32768 | RemiseManuel 65536
--   rp  ticket discount, a percentage: REMISE_P100 (12) | the same bits
--   rf  loyalty discount: RemFid (40) | CDEC | CDECISION 16384 (decided by the till: no right asked)
--   avr credit note taken as payment: COMPORTEMENT_RETOUR_BON (4) | Positive 1; ave credit note issued: (4) | Negative 2
--   chr gift voucher (the end-of-ticket voucher, type CH) taken as payment: REMISE_CHEQ_CADEAU_R (16) | Positive 1
--   cr  customer credit: Credit (8); rpp prepaid card sold or recharged: PriseCPCarteMoins (34);
--   cpp paid with a prepaid card: PriseCPCartePlus (33)
INSERT INTO rev_reglement (no_rev_reglement, no_reglement, type_reg, libelle, libellecourt, flag) VALUES
    (1638401, 1638401, 'rm', 'Remise', 'Rem', 3248128),
    (1654785, 1654785, 'rp', 'Remise %', 'Rem%', 6393856),
    (1671169, 1671169, 'rf', 'Remise fidélité', 'Fid', 20992000),
    (1687553, 1687553, 'avr', 'Avoir repris', 'Avoir', 2097153),
    (1703937, 1703937, 'ave', 'Avoir émis', 'Avoir', 2097154),
    (1720321, 1720321, 'chr', 'Chèque cadeau', 'ChC', 8388609),
    (1736705, 1736705, 'cr', 'Crédit client', 'Crédit', 4194304),
    (1753089, 1753089, 'rpp', 'Carte prépayée vendue', 'CP-', 17825792),
    (1769473, 1769473, 'cpp', 'Carte prépayée', 'CP', 17301504);
INSERT INTO reglement (no_reglement, no_rev_reglement, type_reg, libelle, flag) VALUES
    (1638401, 1638401, 'rm', 'Remise', 3248128),
    (1654785, 1654785, 'rp', 'Remise %', 6393856),
    (1671169, 1671169, 'rf', 'Remise fidélité', 20992000),
    (1687553, 1687553, 'avr', 'Avoir repris', 2097153),
    (1703937, 1703937, 'ave', 'Avoir émis', 2097154),
    (1720321, 1720321, 'chr', 'Chèque cadeau', 8388609),
    (1736705, 1736705, 'cr', 'Crédit client', 4194304),
    (1753089, 1753089, 'rpp', 'Carte prépayée vendue', 17825792),
    (1769473, 1769473, 'cpp', 'Carte prépayée', 17301504);

-- Members: 1638401 Paul Durand (card FID1), 1654785 Julie Petit (card FID2).
INSERT INTO adresses (no_adresses, adresse1, code_postal, ville, no_pays) VALUES
    (1638401, '3 rue Neuve', '69002', 'Lyon', 16385), (1654785, '8 quai Sud', '69007', 'Lyon', 16385);
INSERT INTO membre (no_membre, no_adresses, mail, ident, nom, prenom, sexe) VALUES
    (1638401, 1638401, 'paul.durand@exemple.fr', 'M.', 'Durand', 'Paul', 1),
    (1654785, 1654785, 'julie.petit@exemple.fr', 'Mme', 'Petit', 'Julie', 2);

-- Card types (options: XML of ralrifen_Clients.OptionsTypeCarte), valid in shop 16385:
--   1638401 "Fidélité remise": a 5 % discount of the card's sales and this sale once they reach 100 (Fidelite, Vente);
--   1654785 "Points": one floating point per 10 of sales (Point, Vente, repeated), gifts: book 2001 for 10 points,
--   T-shirt 1001 for 50 points.
INSERT INTO typecarte (no_typecarte, libelle, options) VALUES
    (1638401, 'Fidélité remise', '<OptionsTypeCarte><OptionCarte><ActionCarte>Fidelite</ActionCarte></OptionCarte><OptionFidelite><Declancheur>Vente</Declancheur><Avantage>Remise</Avantage><Paliers><decimal>100</decimal></Paliers><ListPourcentage><decimal>5</decimal></ListPourcentage></OptionFidelite></OptionsTypeCarte>'),
    (1654785, 'Points', '<OptionsTypeCarte><OptionCarte><ActionCarte>Point</ActionCarte></OptionCarte><OptionPoint><PointFlottant>true</PointFlottant><NMoisPointFlottant>12</NMoisPointFlottant><Declancheur>Vente</Declancheur><Paliers><ArrayOfDecimal><decimal>10</decimal><decimal>1</decimal></ArrayOfDecimal></Paliers><Repeat>true</Repeat></OptionPoint><Cadeaux><InfoCadeaux><Point>10</Point><code_barre>2001</code_barre></InfoCadeaux><InfoCadeaux><Point>50</Point><code_barre>1001</code_barre></InfoCadeaux></Cadeaux></OptionsTypeCarte>');
INSERT INTO typecarte_magasin (no_typecarte, no_magasin) VALUES (1638401, 16385), (1654785, 16385);
-- Cards: FID1 (80 of sales already), FID2 (20 floating points from last month).
INSERT INTO code (no_code, code, type) VALUES (1638401, 'FID1', 0), (1654785, 'FID2', 0);
INSERT INTO carte (no_carte, no_membre, no_typecarte, no_code, date_emis, vente, n_passage, n_article) VALUES
    (1638401, 1638401, 1638401, 1638401, CURRENT_DATE - 200, 80, 3, 4),
    (1654785, 1654785, 1654785, 1654785, CURRENT_DATE - 200, 0, 0, 0);
INSERT INTO cartepointflottant (no_cartepointflottant, no_carte, point, datecreation) VALUES (1638401, 1654785, 20, CURRENT_DATE - 30);

-- Vouchers (type_bon: TType_Bon, AV 1 = credit note): AV20 of Paul Durand, AV15 of no one; in euros (16385).
INSERT INTO code (no_code, code, type) VALUES (1671169, 'AV20', 0), (1687553, 'AV15', 0);
INSERT INTO bon (no_bon, no_code, no_membre, no_monnaies, libelle, montant, type_bon, date_emis, date_validite) VALUES
    (1638401, 1671169, 1638401, 16385, 'Avoir', 20, 1, CURRENT_DATE - 10, CURRENT_DATE + 80),
    (1654785, 1687553, NULL, 16385, 'Avoir', 15, 1, CURRENT_DATE - 10, NULL);
-- Paul Durand's account: a sale of an earlier, closed day (till 9) paid 30 on credit.
INSERT INTO entvte (no_entvte, no_magasin, date_vte, caisse, ouverture, cloture, findejournee) VALUES
    (1638401, 16385, CURRENT_DATE - 20, 9, CURRENT_DATE - 20, true, true);
INSERT INTO ligvte (no_ligvte, no_entvte, n_debit, no_carte, typevente) VALUES (1638401, 1638401, 16393, 1638401, 0);
INSERT INTO modreg (no_modreg, no_ligvte, no_reglement, no_rev_reglement, rg) VALUES (1638401, 1638401, 1736705, 1736705, 30);

-- End-of-ticket voucher (TOptionChAuto): a gift voucher (CH) of 5 from 100 of sales, valid 90 days.
INSERT INTO paramchauto (no_paramchauto, no_magasin, optionchauto) VALUES
    (1638401, 16385, '<TOptionChAuto><TypeChAuto>SeuilType</TypeChAuto><Paliers><Palier><Seuil>100</Seuil><Remise>5</Remise></Palier></Paliers><DFNJour>90</DFNJour></TOptionChAuto>');

-- Prepaid cards (options: XML of ralrifen_Clients.OptionCP), sold through the model colour 1638401 (article code CP,
-- VAT 20 %, no price of its own): 1638401 "Carte cadeau" rechargeable up to 300, valid 12 months; 1654785
-- "Carte unique", not rechargeable.
INSERT INTO modele (no_modele, code_modele, libelle, no_sous_famille, no_groupe_taxe) VALUES (1638401, 'CP', 'Carte cadeau', 16385, 16385);
INSERT INTO critmod (no_critmod, no_modele, no_collection) VALUES (1638401, 1638401, 16385);
INSERT INTO article (no_article, no_magasin, no_critmod, no_libtaille, stock, pva) VALUES (1638401, 16385, 1638401, 32769, 0, 0);
INSERT INTO code (no_code, code, type) VALUES (1703937, 'cp', 0);
INSERT INTO critcode (no_code, no_critmod, no_libtaille) VALUES (1703937, 1638401, 32769);
INSERT INTO cp_param (no_cp_param, no_critmod, libelle, options) VALUES
    (1638401, 1638401, 'Carte cadeau', '<OptionCP><Rechargeable>true</Rechargeable><NbMoisValidite>12</NbMoisValidite><ValeurMax>true</ValeurMax><MaxValue>300</MaxValue></OptionCP>'),
    (1654785, 1638401, 'Carte unique', '<OptionCP><Rechargeable>false</Rechargeable></OptionCP>');
INSERT INTO cp_magasin (no_cp_param, no_magasin) VALUES (1638401, 16385), (1654785, 16385);
-- Cards already made: CPA sold (50), CPB never sold, CPC expired, CPD valid only from next month, CPE not rechargeable.
INSERT INTO code (no_code, code, type) VALUES (1720321, 'CPA', 0), (1736705, 'CPB', 0), (1753089, 'CPC', 0), (1769473, 'CPD', 0), (1785857, 'CPE', 0);
INSERT INTO cp_carte (no_cp_carte, no_cp_param, no_code, valeur, date_emis, date_depart, date_validite, vendue) VALUES
    (1638401, 1638401, 1720321, 50, CURRENT_DATE - 60, CURRENT_DATE - 60, CURRENT_DATE + 300, true),
    (1654785, 1638401, 1736705, 0, CURRENT_DATE - 60, CURRENT_DATE - 60, CURRENT_DATE + 300, false),
    (1671169, 1638401, 1753089, 10, CURRENT_DATE - 400, CURRENT_DATE - 400, CURRENT_DATE - 35, true),
    (1687553, 1638401, 1769473, 0, CURRENT_DATE, CURRENT_DATE + 30, CURRENT_DATE + 395, true),
    (1703937, 1654785, 1785857, 40, CURRENT_DATE - 60, CURRENT_DATE - 60, NULL, true);
