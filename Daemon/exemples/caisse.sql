-- The rows a till needs (shop 16385 of daemon.xml, till 1, profile 16385), to load after "base creer":
--   psql -h 127.0.0.1 -U ent ent -f Daemon/exemples/caisse.sql
-- Cashier 16385 (code 7). Articles: code 1001 (T-shirt M, 25.00, VAT 20 %) and 2001 (book, 12.50, VAT 5.5 %).
-- Payment types: esp (cash), cb (card), and the change (rendu) and gap (ecart) lines every ticket carries.
-- Payment type flags are ComportementReglement: the type is code << 19 (esp 22, cb 1, rendu 3, ecart 24), rendu
-- also has the Negative bit (2).
INSERT INTO pays (no_pays, pays, codeiso) VALUES (16385, 'France', 'FR');
INSERT INTO monnaies (no_monnaies, nom, symbole, code_int) VALUES (16385, 'Euro', '€', 'EUR');
INSERT INTO societe (no_societe, siret, ordrecheque) VALUES (16385, '12345678900011', 'Mode SA');
INSERT INTO rev_entite (no_rev_entite, code_entite, raisonsociale, ville, pays, siret) VALUES (16385, 1, 'Mode SA', 'Lyon', 'France', '12345678900011');
INSERT INTO magasin (no_magasin, code_magasin, nom, ville, no_pays, no_societe, t_nomsociete, no_monnaies, t_symbole, no_rev_entite)
    VALUES (16385, 1, 'Centre', 'Lyon', 16385, 16385, 'Mode SA', 16385, '€', 16385);
INSERT INTO rev_user (no_rev_user, code_user, nom, prenom) VALUES (16385, 7, 'Martin', 'Anne');
INSERT INTO profil (no_profil, utilisateur, no_magasin, no_rev_user) VALUES (16385, 'anne', 16385, 16385);
INSERT INTO vendeur (no_vendeur, code_vendeur, nom, prenom, no_rev_user) VALUES (16385, 7, 'Martin', 'Anne', 16385);

INSERT INTO rev_reglement (no_rev_reglement, no_reglement, type_reg, libelle, libellecourt, flag) VALUES
    (16385, 16385, 'esp', 'Espèces', 'Esp', 11534336),
    (32769, 32769, 'cb', 'Carte bancaire', 'CB', 524288),
    (49153, 49153, 'rendu', 'Rendu monnaie', 'Rendu', 1572866),
    (65537, 65537, 'ecart', 'Écart', 'Ecart', 12582912);
INSERT INTO reglement (no_reglement, no_rev_reglement, type_reg, libelle, flag) VALUES
    (16385, 16385, 'esp', 'Espèces', 11534336),
    (32769, 32769, 'cb', 'Carte bancaire', 524288),
    (49153, 49153, 'rendu', 'Rendu monnaie', 1572866),
    (65537, 65537, 'ecart', 'Écart', 12582912);

INSERT INTO groupe_taxe (no_groupe_taxe, libelle, code_tva) VALUES (16385, 'TVA 20 %', 1), (32769, 'TVA 5,5 %', 2);
INSERT INTO taxe (no_taxe, no_groupe_taxe, no_pays, ordre) VALUES (16385, 16385, 16385, 1), (32769, 32769, 16385, 1);
INSERT INTO tauxtaxe (no_tauxtaxe, no_taxe, taux, date, date_debut, date_fin) VALUES
    (16385, 16385, 0.20, '2014-01-01', '2014-01-01', '2099-12-31'), (32769, 32769, 0.055, '2014-01-01', '2014-01-01', '2099-12-31');

INSERT INTO collection (no_collection, libelle) VALUES (16385, 'Permanent');
INSERT INTO sous_famille (no_sous_famille, no_groupe_taxe, libelle) VALUES (16385, 16385, 'Hauts'), (32769, 32769, 'Livres');
INSERT INTO modele (no_modele, code_modele, libelle, no_sous_famille, no_groupe_taxe) VALUES
    (16385, 'TS', 'T-shirt', 16385, 16385), (32769, 'LIV', 'Livre', 32769, 32769);
INSERT INTO critmod (no_critmod, no_modele, no_collection) VALUES (16385, 16385, 16385), (32769, 32769, 16385);
INSERT INTO libtaille (no_libtaille, libelle, ordre) VALUES (16385, 'M', 1), (32769, '.', 1);
INSERT INTO article (no_article, no_magasin, no_critmod, no_libtaille, stock, pva) VALUES
    (16385, 16385, 16385, 16385, 10, 25.00), (32769, 16385, 32769, 32769, 10, 12.50);
INSERT INTO code (no_code, code, type) VALUES (16385, '1001', 1), (32769, '2001', 1);
INSERT INTO critcode (no_code, no_critmod, no_libtaille) VALUES (16385, 16385, 16385), (32769, 32769, 32769);
