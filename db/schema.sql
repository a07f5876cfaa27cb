-- The database, in its plainest working form: tables, columns and keys that the code reads and writes.
-- Keys no_<table> are bigint ids made as (n << 14) | NUR.

-- User parameters of a profile (name, text value); LimitDate is the date before which nothing may be entered.
CREATE TABLE parametre (
    no_profil text NOT NULL,
    nom text NOT NULL,
    valeur text,
    PRIMARY KEY (no_profil, nom)
);
