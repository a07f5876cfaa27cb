-- The database, in its plainest working form: tables, columns and keys that the code reads and writes.
-- Keys no_<table> are bigint ids made as (n << 14) | NUR.

-- User parameters of a profile (name, text value); LimitDate is the date before which nothing may be entered.
CREATE TABLE parametre (
    no_profil text NOT NULL,
    nom text NOT NULL,
    valeur text,
    PRIMARY KEY (no_profil, nom)
);

-- 002
-- What the Splio export (lansaVex.TacheSplio) reads and writes. Its queries join with USING(...), so each joined
-- column (no_pays, no_societe, no_magasin, no_membre, no_carte, no_entvte, ...) must occur only once among the
-- tables joined before it: entvte holds no_magasin for a sale, carte holds no_membre, adresses holds no_pays.

-- Checkpoints of the scheduled tasks (splio_datemagasin, splio_datemembre, splio_membre, splio_datevente, splio_ligvte).
CREATE TABLE internaldatas (
    data_name text PRIMARY KEY,
    data_value text
);

-- regextel1: the pattern a phone number of the country must match.
CREATE TABLE pays (
    no_pays bigint PRIMARY KEY,
    pays text,
    codeiso text,
    regextel1 text
);

CREATE TABLE societe (
    no_societe bigint PRIMARY KEY,
    siret text,
    code_ape text,
    t_lastmodif timestamp
);

-- jourouverture: opening days, one bit a day (1 Monday ... 64 Sunday).
CREATE TABLE magasin (
    no_magasin bigint PRIMARY KEY,
    code_magasin integer,
    nom text,
    ville text,
    adresse1 text,
    adresse2 text,
    adresse3 text,
    code_postal text,
    no_pays bigint,
    no_societe bigint,
    jourouverture integer,
    horaires text,
    t_lastmodif timestamp
);

-- A family of members; its head (membre.chef) names the family.
CREATE TABLE familleclient (
    no_familleclient bigint PRIMARY KEY,
    date_create date,
    t_lastmaj timestamp
);

CREATE TABLE adresses (
    no_adresses bigint PRIMARY KEY,
    adresse1 text,
    adresse2 text,
    adresse3 text,
    code_postal text,
    ville text,
    no_pays bigint,
    t_lastmaj timestamp
);

-- aa1, mm1, jj1: birth year, month, day (0: unknown); flag bit 1: no newsletter; ident: title; no_magasin: home shop.
CREATE TABLE membre (
    no_membre bigint PRIMARY KEY,
    mail text,
    tel1 text,
    tel2 text,
    nom text,
    prenom text,
    ident text,
    no_familleclient bigint,
    no_adresses bigint,
    no_magasin bigint,
    chef boolean,
    aa1 integer,
    mm1 integer,
    jj1 integer,
    flag integer,
    t_lastmaj timestamp,
    t_lastmodif timestamp
);

-- A member's loyalty card; vente: the card's loyalty total.
CREATE TABLE carte (
    no_carte bigint PRIMARY KEY,
    no_membre bigint,
    vente numeric
);

-- Keys under which a member is known to an outside service (prefix 'splio': its e-mail there).
CREATE TABLE cachemembre (
    no_membre bigint,
    prefix text,
    cle text
);

-- Vouchers (credit notes) of a member: open while date_retour is null.
CREATE TABLE bon (
    no_bon bigint PRIMARY KEY,
    no_membre bigint,
    montant numeric,
    date_retour date,
    date_validite date,
    quarantaine integer
);

-- A sales day of a till in a shop.
CREATE TABLE entvte (
    no_entvte bigint PRIMARY KEY,
    no_magasin bigint,
    date_vte date
);

-- A sale (ticket); pvtttc: its total with taxes.
CREATE TABLE ligvte (
    no_ligvte bigint PRIMARY KEY,
    no_entvte bigint,
    no_carte bigint,
    pvtttc numeric
);

-- A sold line: pv unit price, tva tax, pvt line total, remise discount.
CREATE TABLE detvte (
    no_detvte bigint PRIMARY KEY,
    no_ligvte bigint,
    no_article bigint,
    qt_vte integer,
    pv numeric,
    tva numeric,
    pvt numeric,
    remise numeric,
    pvtttc numeric,
    t_lastmodif timestamp
);

-- Payment types (type_reg); the export takes the 'ea' and 'ra' payments off the amount paid.
CREATE TABLE reglement (
    no_reglement bigint PRIMARY KEY,
    type_reg text
);

-- Payments of a sale.
CREATE TABLE modreg (
    no_modreg bigint PRIMARY KEY,
    no_ligvte bigint,
    no_reglement bigint,
    rg numeric
);

-- An article: a model colour (critmod) in a size (libtaille).
CREATE TABLE article (
    no_article bigint PRIMARY KEY,
    no_critmod bigint,
    no_libtaille bigint
);

-- Barcodes; type 1: the main one.
CREATE TABLE code (
    no_code bigint PRIMARY KEY,
    code text,
    type integer
);

CREATE TABLE critcode (
    no_code bigint,
    no_critmod bigint,
    no_libtaille bigint
);

-- Array of the values of a group ({} for none).
CREATE AGGREGATE array_accum (anycompatible) (
    sfunc = array_append,
    stype = anycompatiblearray,
    initcond = '{}'
);
