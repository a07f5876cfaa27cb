-- The rows of the web-shop jobs (J6-J8), to load into a new database after "base creer" (not with caisse.sql: the
-- same keys):  psql -h 127.0.0.1 -U ent ent -f Daemon/exemples/prestashop.sql
-- Site 16385 ("boutique" in Daemon/exemples/prestashop.xml), its reference shop 16385 (code 1, till 1) and a second
-- shop 32769 (code 2) whose stock is sent too. Catalogue: models TS01 (red S and M, blue M; a photo on the red) and
-- PU02 (blue M), published on the site, brand, rayon > famille > sous-famille, category c1, collection and season;
-- each article has a reference code (type 0) and an EAN13 (type 1). A web promotion of 30 % on TS01 red S, a member
-- born in '85 (two-digit year) with a 10.00 purchase voucher. Rows 16384 ("none") stand for unused levels and categories.
-- For the imported orders (J7): cashier 16385, card type 16385, the payment types of the site's mapping (cb, rm, bw),
-- the substitute rg, and the change and gap lines (rendu, ecart) every ticket carries.
INSERT INTO pays (no_pays, pays, codeiso) VALUES (16385, 'France', 'FR');
INSERT INTO monnaies (no_monnaies, nom, symbole, code_int) VALUES (16385, 'Euro', '€', 'EUR');
INSERT INTO societe (no_societe, siret, ordrecheque) VALUES (16385, '12345678900011', 'Mode SA');
INSERT INTO rev_entite (no_rev_entite, code_entite, raisonsociale, ville, pays, siret) VALUES (16385, 1, 'Mode SA', 'Lyon', 'France', '12345678900011');
INSERT INTO magasin (no_magasin, code_magasin, nom, adresse1, adresse2, code_postal, ville, no_pays, tel1, tel2, no_societe, t_nomsociete, no_monnaies, t_symbole, no_rev_entite) VALUES
 (16385, 1, 'Centre', '1 rue Neuve', '', '69001', 'Lyon', 16385, '0478000001', '', 16385, 'Mode SA', 16385, '€', 16385),
 (32769, 2, 'Gare', '2 place Verte', '', '75010', 'Paris', 16385, '0140000002', '', 16385, 'Mode SA', 16385, '€', 16385);
INSERT INTO groupe_taxe (no_groupe_taxe, libelle) VALUES (16385, 'TVA 20 %');
INSERT INTO taxe (no_taxe, no_groupe_taxe, no_pays, ordre) VALUES (16385, 16385, 16385, 1);
INSERT INTO tauxtaxe (no_tauxtaxe, no_taxe, taux, date_debut, date_fin) VALUES (16385, 16385, 0.2, '2000-01-01', '2100-01-01');
INSERT INTO rayon (no_rayon, libelle) VALUES (16385, 'Vêtements');
INSERT INTO famille (no_famille, no_rayon, libelle) VALUES (16385, 16385, 'Hauts');
INSERT INTO sous_famille (no_sous_famille, no_famille, no_groupe_taxe, libelle) VALUES (16385, 16385, 16385, 'T-shirts'),
 (32769, 16385, 16385, 'Divers'), (49153, 16385, 16385, 'Frais de port'), (65537, 16385, 16385, 'Emballage');
INSERT INTO categorie1 (no_categorie1, libelle) VALUES (16384, ''), (16385, 'Été');
INSERT INTO categorie2 (no_categorie2, libelle) VALUES (16384, '');
INSERT INTO categorie3 (no_categorie3, libelle) VALUES (16384, '');
INSERT INTO categorie4 (no_categorie4, libelle) VALUES (16384, '');
INSERT INTO collection (no_collection, libelle) VALUES (16385, 'Printemps 2026');
INSERT INTO saison (no_saison, libelle) VALUES (16385, 'Été 2026');
INSERT INTO niveau1 (no_niveau1, libelle) VALUES (16384, ''), (16385, 'rouge'), (32769, 'bleu');
INSERT INTO niveau2 (no_niveau2, libelle) VALUES (16384, '');
INSERT INTO niveau3 (no_niveau3, libelle) VALUES (16384, '');
INSERT INTO niveau4 (no_niveau4, libelle) VALUES (16384, '');
INSERT INTO marque (no_marque, nom) VALUES (16385, 'Marinière & Co');
INSERT INTO libtaille (no_libtaille, libelle, ordre) VALUES (16385, 'S', 1), (32769, 'M', 2);
INSERT INTO modele (no_modele, code_modele, libelle, no_sous_famille, no_groupe_taxe, no_marque, no_categorie1, no_categorie2, no_categorie3, no_categorie4, poids, volume, ecotaxeht) VALUES
 (16385, 'ts01', 'T-shirt rayé', 16385, 16385, 16385, 16385, 16384, 16384, 16384, 180, '{300,250,20}', 0.1),
 (32769, 'pu02', 'Pull', 16385, 16385, 16385, 16385, 16384, 16384, 16384, 0, NULL, 0);
INSERT INTO critmod (no_critmod, no_modele, no_collection, no_saison, no_niveau1, no_niveau2, no_niveau3, no_niveau4, no_sequencephoto) VALUES
 (16385, 16385, 16385, 16385, 16385, 16384, 16384, 16384, 16385),
 (32769, 16385, 16385, 16385, 32769, 16384, 16384, 16384, NULL),
 (49153, 32769, 16385, 16385, 32769, 16384, 16384, 16384, NULL);
INSERT INTO si_site (no_si_site, checkpoint) VALUES (16385, NULL);
INSERT INTO si_critmod (no_critmod, no_si_site, published) VALUES (16385, 16385, 1), (32769, 16385, 1), (49153, 16385, 1);
INSERT INTO si_modele (no_modele, no_si_site, libelle, summary, description) VALUES (16385, 16385, 'T-shirt marinière', 'Coton bio', 'Le t-shirt rayé de l''été');
INSERT INTO article (no_article, no_magasin, no_critmod, no_libtaille, stock, qrev, pva, paht) VALUES
 (16385, 16385, 16385, 16385, 5, 1, 25, 8), (32769, 16385, 16385, 32769, 3, 0, 25, 8),
 (49153, 16385, 32769, 32769, 2, 0, 25, 8), (65537, 16385, 49153, 32769, 4, 0, 60, 20),
 (81921, 32769, 16385, 16385, 7, 0, 25, 8), (98305, 32769, 16385, 32769, 0, 0, 25, 8),
 (114689, 32769, 32769, 32769, 1, 0, 25, 8), (131073, 32769, 49153, 32769, 2, 0, 60, 20);
INSERT INTO code (no_code, code, type) VALUES
 (16385, 'TS01-R-S', 0), (32769, '3760000000011', 1), (49153, 'TS01-R-M', 0), (65537, '3760000000028', 1),
 (81921, 'TS01-B-M', 0), (98305, '3760000000035', 1), (114689, 'PU02-B-M', 0), (131073, '3760000000042', 1),
 (147457, 'BA000123', 2);
INSERT INTO critcode (no_code, no_critmod, no_libtaille) VALUES
 (16385, 16385, 16385), (32769, 16385, 16385), (49153, 16385, 32769), (65537, 16385, 32769),
 (81921, 32769, 32769), (98305, 32769, 32769), (114689, 49153, 32769), (131073, 49153, 32769);
INSERT INTO soldeentete (no_soldeentete, libelle, promotion, ndemarque, internet, code) VALUES (16385, 'Promo web', true, 1, true, '');
INSERT INTO soldemagasin (no_soldemagasin, no_soldeentete, no_magasin, date1, date_fin) VALUES (16385, 16385, 16385, '2026-06-01', '2026-06-30');
INSERT INTO soldeprix (no_soldemagasin, no_article, p1, pvs1) VALUES (16385, 16385, 0.3, 17.5);
INSERT INTO familleclient (no_familleclient, no_magasin, date_create) VALUES (16385, 16385, '2020-03-01');
INSERT INTO membre (no_membre, no_familleclient, mail, ident, nom, prenom, tel1, tel2, memo, chef, flag, jj1, mm1, aa1) VALUES
 (16385, 16385, 'alice@exemple.fr', 'Mme', 'Martin', 'alice', '0612345678', '', 'cliente fidèle', true, 0, 12, 5, 85);
INSERT INTO bon (no_bon, no_code, no_membre, no_monnaies, libelle, montant, pourcentage, type_bon, n_retour, date_emis, date_validite) VALUES
 (16385, 147457, 16385, 16385, 'Bon d''achat', 10, NULL, 2, 0, '2026-01-15', '2026-12-31');
INSERT INTO photo (no_photo, md5, size, data) VALUES (16385, '4217e5c21b3d3ebd331ecd19888de1a4', 27, 'iVBORw0KGgpwaG90by10LXNoaXJ0LXJvdWdl');
INSERT INTO listesequencephoto (no_sequencephoto, no_photo, index) VALUES (16385, 16385, 1);
INSERT INTO rev_user (no_rev_user, code_user, nom, prenom) VALUES (16385, 9, 'Web', 'Boutique');
INSERT INTO profil (no_profil, utilisateur, no_magasin, no_rev_user) VALUES (16385, 'web', 16385, 16385);
INSERT INTO vendeur (no_vendeur, code_vendeur, nom, prenom, no_rev_user) VALUES (16385, 9, 'Web', 'Boutique', 16385);
INSERT INTO typecarte (no_typecarte, libelle) VALUES (16385, 'Carte web');
INSERT INTO rev_reglement (no_rev_reglement, no_reglement, type_reg, libelle, libellecourt, flag) VALUES
    (16385, 16385, 'cb', 'Carte bancaire', 'CB', 524288),
    (32769, 32769, 'rendu', 'Rendu monnaie', 'Rendu', 1572866),
    (49153, 49153, 'ecart', 'Écart', 'Ecart', 12582912),
    (65537, 65537, 'rm', 'Remise', 'Remise', 3149824),
    (81921, 81921, 'bw', 'Bon web', 'Bon web', 15728640),
    (98305, 98305, 'rg', 'Règlement', 'RG', 524288);
INSERT INTO reglement (no_reglement, no_rev_reglement, type_reg, libelle, flag) VALUES
    (16385, 16385, 'cb', 'Carte bancaire', 524288),
    (32769, 32769, 'rendu', 'Rendu monnaie', 1572866),
    (49153, 49153, 'ecart', 'Écart', 12582912),
    (65537, 65537, 'rm', 'Remise', 3149824),
    (81921, 81921, 'bw', 'Bon web', 15728640),
    (98305, 98305, 'rg', 'Règlement', 524288);
