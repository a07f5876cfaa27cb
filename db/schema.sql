-- The database, in its plainest working form: tables, columns and keys that the code reads and writes.
-- Keys no_<table> are bigint ids made as (n << 14) | NUR.

-- User parameters of a profile (name, text value); LimitDate is the date before which nothing may be entered.
CREATE TABLE parametre (
    no_profil text NOT NULL,
    nom text NOT NULL,
    valeur text,
    PRIMARY KEY (no_profil, nom)
);

-- 004
-- Tables read and written by the replication instructions of part 004 (signing, archive, stock integration,
-- shop quarantine). Amounts numeric(16,4); signature holds "flag<TAB>previous signature<TAB>signature".

CREATE TABLE magasin (
    no_magasin bigint PRIMARY KEY,
    code_magasin integer NOT NULL DEFAULT 0,
    nom text,
    ville text,
    t_nomsociete text,
    quarantaine integer NOT NULL DEFAULT 0,
    t_lastmodif timestamp DEFAULT now()
);

CREATE TABLE rev_entite (
    no_rev_entite bigint PRIMARY KEY,
    code_entite text,
    raisonsociale text,
    adresse1 text,
    adresse2 text,
    adresse3 text,
    code_postal text,
    ville text,
    pays text,
    siret text,
    code_naf text,
    tva_intra text
);

CREATE TABLE rev_user (
    no_rev_user bigint PRIMARY KEY,
    code_user text,
    nom text,
    prenom text
);

CREATE TABLE rev_reglement (
    no_rev_reglement bigint PRIMARY KEY,
    type_reg text,
    libelle text,
    libelledevise text,
    flag integer NOT NULL DEFAULT 0
);

CREATE TABLE entvte (
    no_entvte bigint PRIMARY KEY,
    no_magasin bigint,
    date_vte date,
    caisse integer,
    ouverture timestamp
);

CREATE TABLE ligvte (
    no_ligvte bigint PRIMARY KEY,
    no_entvte bigint,
    no_rev_entite bigint,
    no_rev_user bigint,
    no_rev_profil bigint,
    version bigint NOT NULL DEFAULT 0,
    ticket integer NOT NULL DEFAULT 0,
    heure timestamp,
    typevente integer NOT NULL DEFAULT 0,
    annulation boolean NOT NULL DEFAULT false,
    n_ligne integer,
    n_debit bigint,
    pvtht numeric(16,4) NOT NULL DEFAULT 0,
    pvtttc numeric(16,4) NOT NULL DEFAULT 0,
    no_carte_compte bigint,
    soldepoint integer NOT NULL DEFAULT 0,
    exterieur boolean NOT NULL DEFAULT false,
    signature text
);

CREATE TABLE libelleproduit (
    no_libelleproduit bigint PRIMARY KEY,
    libelle text,
    tailleenvente integer NOT NULL DEFAULT 0,
    unite integer NOT NULL DEFAULT 0
);

CREATE TABLE detvte (
    no_detvte bigint PRIMARY KEY,
    no_ligvte bigint,
    code_ligne integer,
    code text,
    no_sous_famille bigint,
    qt_vte integer NOT NULL DEFAULT 0,
    qteres integer NOT NULL DEFAULT 0,
    code_tva text,
    taxe1 numeric(16,4) NOT NULL DEFAULT 0,
    pv numeric(16,4) NOT NULL DEFAULT 0,
    pvuht numeric(16,4) NOT NULL DEFAULT 0,
    pvt numeric(16,4) NOT NULL DEFAULT 0,
    pvtht numeric(16,4) NOT NULL DEFAULT 0,
    pvtttc numeric(16,4) NOT NULL DEFAULT 0,
    remise numeric(16,4) NOT NULL DEFAULT 0,
    remiseartttc numeric(16,4) NOT NULL DEFAULT 0,
    pamp numeric(16,4) NOT NULL DEFAULT 0,
    maj integer NOT NULL DEFAULT 0,
    no_article bigint,
    no_critmod bigint,
    no_libelleproduit bigint,
    no_rev_user bigint,
    heure timestamp
);

CREATE TABLE tvavte (
    no_tvavte bigint PRIMARY KEY,
    no_ligvte bigint,
    code_ligne integer,
    code_tva text,
    taxe1 numeric(16,4) NOT NULL DEFAULT 0,
    pvtht numeric(16,4) NOT NULL DEFAULT 0,
    tva numeric(16,4) NOT NULL DEFAULT 0,
    remisettc numeric(16,4) NOT NULL DEFAULT 0,
    remiseartttc numeric(16,4) NOT NULL DEFAULT 0,
    pvtttc numeric(16,4) NOT NULL DEFAULT 0
);

CREATE TABLE modreg (
    no_modreg bigint PRIMARY KEY,
    no_ligvte bigint,
    no_rev_reglement bigint,
    rg numeric(16,4) NOT NULL DEFAULT 0,
    taux numeric(16,6) NOT NULL DEFAULT 1,
    valeurdevise numeric(16,4)
);

CREATE TABLE facture (
    no_facture bigint PRIMARY KEY,
    no_rev_entite bigint,
    n_ligne integer,
    annee text,
    codefacture bigint,
    datecreation date,
    signature text
);

CREATE TABLE duplicata (
    no_duplicata bigint PRIMARY KEY,
    no_ligvte bigint,
    no_facture bigint,
    type_impression smallint NOT NULL DEFAULT 0,
    no_rev_user bigint,
    heure timestamp,
    signature text
);

CREATE TABLE grandticket (
    no_grandticket bigint PRIMARY KEY,
    no_ligvte bigint,
    montantpartaux text,
    heurecloture timestamp,
    gt numeric(16,4),
    gtp numeric(16,4),
    signature text
);

-- code_grandtotal = yyyyMMdd followed by the NUR: compared as a number and, through upper(), as text.
CREATE TABLE grandtotal (
    no_grandtotal bigint PRIMARY KEY,
    code_grandtotal bigint,
    gt numeric(16,4),
    gtp numeric(16,4),
    montantpartaux text,
    heurecloture timestamp,
    signature text,
    terminer boolean
);

CREATE FUNCTION upper(bigint) RETURNS text LANGUAGE sql IMMUTABLE AS 'SELECT $1::text';

CREATE TABLE modele (
    no_modele bigint PRIMARY KEY,
    code_modele text,
    flag integer NOT NULL DEFAULT 0
);

CREATE TABLE niveau1 (no_niveau1 bigint PRIMARY KEY, libelle text);
CREATE TABLE niveau2 (no_niveau2 bigint PRIMARY KEY, libelle text);
CREATE TABLE niveau3 (no_niveau3 bigint PRIMARY KEY, libelle text);
CREATE TABLE niveau4 (no_niveau4 bigint PRIMARY KEY, libelle text);

CREATE TABLE critmod (
    no_critmod bigint PRIMARY KEY,
    no_modele bigint,
    no_niveau1 bigint,
    no_niveau2 bigint,
    no_niveau3 bigint,
    no_niveau4 bigint
);

CREATE TABLE libtaille (
    no_libtaille bigint PRIMARY KEY,
    libelle text
);

-- type: 0 reference, 1 EAN, 2 other article code; other types are not article codes.
CREATE TABLE code (
    no_code bigint PRIMARY KEY,
    code text,
    type integer NOT NULL DEFAULT 0
);

CREATE TABLE critcode (
    no_code bigint PRIMARY KEY,
    no_critmod bigint,
    no_libtaille bigint
);

CREATE TABLE article (
    no_article bigint PRIMARY KEY,
    no_magasin bigint,
    no_critmod bigint,
    no_libtaille bigint,
    stock integer NOT NULL DEFAULT 0,
    qvt integer NOT NULL DEFAULT 0,
    qvs integer NOT NULL DEFAULT 0,
    qlv integer NOT NULL DEFAULT 0,
    pamp numeric(16,4) NOT NULL DEFAULT 0
);
