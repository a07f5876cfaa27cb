-- Rows for the float, the bank deposits, the drawer and the parked, cancelled, corrected and reprinted tickets
-- (J11, J18-J23), loaded after caisse.sql:
--   psql -h 127.0.0.1 -U ent ent -f Daemon/exemples/caisse.sql -f Daemon/exemples/journee.sql
-- A second cashier, 3276801 (code 8).
-- Two payment types that every ticket loaded back carries (a saved ticket is loaded to be cancelled or corrected):
--   re  the cash discount line: RegiendRemiseEspece (42 << 19) | CDEC 4096
--   rsb the discount on a voucher: RemiseSurBon (43 << 19) | CDEC 4096
-- esp and cb are typed in the blind bank deposit (reglement.remiseaveugle). The drawer counter of the till whose
-- MacHash is poste1 (daemon.xml).
INSERT INTO vendeur (no_vendeur, code_vendeur, nom, prenom, no_rev_user) VALUES (3276801, 8, 'Durand', 'Paul', 16385);
INSERT INTO rev_reglement (no_rev_reglement, no_reglement, type_reg, libelle, libellecourt, flag) VALUES
    (3276801, 3276801, 're', 'Remise espèces', 'RE', 22024192),
    (3293185, 3293185, 'rsb', 'Remise sur bon', 'RSB', 22548480);
INSERT INTO reglement (no_reglement, no_rev_reglement, type_reg, libelle, flag) VALUES
    (3276801, 3276801, 're', 'Remise espèces', 22024192),
    (3293185, 3293185, 'rsb', 'Remise sur bon', 22548480);
UPDATE reglement SET remiseaveugle = true WHERE type_reg IN ('esp', 'cb');
INSERT INTO caisses_log (machash, tiroir) VALUES ('poste1', 0);
