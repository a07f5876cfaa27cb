-- The database, in its plainest working form: tables, columns and keys that the code reads and writes.
-- Keys no_<table> are bigint ids made as (n << 14) | NUR.
--
-- Conventions, from the code:
-- - a table with its own id has no_<table> bigint PRIMARY KEY; a link to another table is a no_<other> bigint column
--   (an N:1 link of the sales engine's row trees is named after the linked table, not the alias: detvte.no_rev_user
--   for the alias rev_vendeur). Link tables without an id of their own have no key.
-- - column types follow the casts of the code: numeric -> decimal, integer -> int, smallint -> short,
--   bigint -> long, boolean -> bool, date/timestamp -> DateTime, text -> string.
-- - many statements join with USING(no_x): such a column is then held by one table only among those joined before
--   it (e.g. no_magasin by entvte and not ligvte or detvte, no_membre by carte, no_pays by adresses); the comments
--   name the statements that fix a column's place.
-- - quarantaine is 0 (none), 1 (active) or 2 (kept); it defaults to 0 because most statements test "= 0".
-- - t_lastmodif is the UTC time of the last change; the exports compare it with UTC checkpoints. It defaults to the
--   insertion time, and an update that does not set it moves it (trigger t_lastmodif, at the end).

-- =====================================================================================================================
-- Framework and common
-- =====================================================================================================================

-- User parameters of a profile (name, text value); LimitDate is the date before which nothing may be entered.
CREATE TABLE parametre (
    no_profil text NOT NULL,
    nom text NOT NULL,
    valeur text,
    PRIMARY KEY (no_profil, nom)
);

-- =====================================================================================================================
-- 004: replication instructions and NF525 (signing, archive, stock integration, orders, shop quarantine)
-- =====================================================================================================================

-- A shop. code_magasin 0 is the web shop (not counted by the licence). t_nomsociete, t_symbole: copies of the
-- company name and currency symbol; code_depot: the shop number (no_magasin) of its stock depot;
-- no_double_monnaie: its second currency; jourouverture: opening days, one bit a day; exterieur: every sale of the
-- shop is an outside sale. MagasinQuarantaine counts a shop put in quarantaine less than a day ago (t_lastmodif).
CREATE TABLE magasin (
    no_magasin bigint PRIMARY KEY,
    code_magasin integer,
    nom text,
    adresse1 text,
    adresse2 text,
    adresse3 text,
    code_postal text,
    ville text,
    no_pays bigint,
    tel1 text,
    tel2 text,
    no_societe bigint,
    t_nomsociete text,
    no_monnaies bigint,
    t_symbole text,
    no_double_monnaie bigint,
    code_depot bigint,
    exterieur boolean DEFAULT false,
    no_rev_entite bigint,
    jourouverture integer,
    horaires text,
    quarantaine integer DEFAULT 0,
    t_lastmodif timestamp DEFAULT (now() AT TIME ZONE 'utc')
);

-- A version of the legal entity (company) as printed on the documents; a sale keeps the one in force.
-- code_entite is read as (Int32?).
CREATE TABLE rev_entite (
    no_rev_entite bigint PRIMARY KEY,
    code_entite integer,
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

-- A version of a user (cashier, seller or profile) as recorded on the documents. code_user is digits: the archive
-- reads it both as text and as a number.
CREATE TABLE rev_user (
    no_rev_user bigint PRIMARY KEY,
    code_user integer,
    nom text,
    prenom text
);

-- A version of a payment type as recorded on the payments (modreg.no_rev_reglement); no_reglement: the payment type.
-- flag holds the ComportementReglement bits (4096: left out of the archive); libelle and libellecourt are format
-- strings ({0}: the second currency); no_monnaies: the payment type's own currency.
CREATE TABLE rev_reglement (
    no_rev_reglement bigint PRIMARY KEY,
    no_reglement bigint,
    type_reg text,
    libelle text,
    libellecourt text,
    libelledevise text,
    flag integer DEFAULT 0,
    no_monnaies bigint
);

-- A sales day of a till (caisse) in a shop. The low 14 bits of no_entvte are the till's NUR. ouverture is set at the
-- first save; fermeture, heurecloture, controle (controlevente's text) and findejournee at the end of the day;
-- cloture once the day is closed and totalled. n_detail - n_maj: sold lines not yet integrated in stock.
CREATE TABLE entvte (
    no_entvte bigint PRIMARY KEY,
    no_magasin bigint,
    no_rev_entite bigint,
    date_vte date,
    caisse smallint,
    libelle text,
    ouverture timestamp,
    fermeture timestamp,
    heurecloture timestamp,
    cloture boolean DEFAULT false,
    findejournee boolean DEFAULT false,
    controle text,
    n_detail integer DEFAULT 0,
    n_maj integer DEFAULT 0,
    quarantaine integer DEFAULT 0,
    t_lastmodif timestamp DEFAULT (now() AT TIME ZONE 'utc')
);

-- A sale (ticket). n_debit: the ticket number, (n << 14) | NUR per day. no_rev_user: the cashier (alias
-- rev_caissier), no_rev_profil: the profile's user, no_vendeur: the seller. flag: 0x4 internet sale, 2 parked;
-- typevente: 0 sale, 1 cash-fee entry, 2 cancellation; annulation: this ticket was cancelled; no_ligvteann,
-- no_ligvtemodif: the ticket it cancels or corrects. ticket: print count. signature: "flag<TAB>previous<TAB>signature".
-- n_point ... tmpvente: loyalty counters of the ticket; fidelite: loyalty web calls done (+1 points, +1000 gains).
-- version: the program version packed in a bigint. maj, n_detail, n_maj: stock integration counters.
-- ligvte holds no no_magasin, no_membre, no_reglement, no_facture, date_vte or ouverture (USING joins of the archive,
-- the Splio export and the day closing).
CREATE TABLE ligvte (
    no_ligvte bigint PRIMARY KEY,
    no_entvte bigint,
    n_debit bigint,
    no_carte bigint,
    no_carte_compte bigint,
    no_rev_entite bigint,
    no_rev_user bigint,
    no_rev_profil bigint,
    no_vendeur bigint,
    no_ligvteann bigint,
    no_ligvtemodif bigint,
    libelle text,
    message text,
    tag text,
    code_postal text,
    heure timestamp,
    flag integer DEFAULT 0,
    typevente integer DEFAULT 0,
    exterieur boolean,
    annulation boolean DEFAULT false,
    ticket integer DEFAULT 0,
    n_ligne integer,
    pvtht numeric,
    pvtttc numeric,
    ecotaxeht numeric,
    ecotaxettc numeric,
    n_article integer,
    n_passage integer,
    n_point integer,
    pointflottant integer,
    soldepoint integer,
    montantcadeaux numeric,
    vente numeric,
    tmpn_article integer,
    tmpn_passage integer,
    tmpn_point integer,
    tmpmontantcadeaux numeric,
    tmpvente numeric,
    fidelite integer,
    version bigint,
    maj integer,
    n_detail integer,
    n_maj integer,
    signature text
);

-- A sold line. code: the scanned code (lower case, no leading zeros); code_ligne: line number in the ticket.
-- no_rev_user: the seller (alias rev_vendeur); no_sous_famille: the family sold without article (alias vterfs).
-- taxe1, taxe2: tax factors (1.20 for 20 %); code_tva: the tax group's VAT code. pvs_p, pvs_a: next and previous
-- markdown price. maj: stock integration (TypeMaj, 2 integrated); qteres: quantity served from a customer order;
-- flag 2: sold in points; infovte: XML (gift information). detvte holds no no_entvte, no_magasin, no_carte,
-- no_rev_entite or annulation (USING joins).
CREATE TABLE detvte (
    no_detvte bigint PRIMARY KEY,
    no_ligvte bigint,
    no_article bigint,
    no_critmod bigint,
    no_sous_famille bigint,
    no_rev_user bigint,
    no_libelleproduit bigint,
    no_collection bigint,
    code text,
    code_ligne integer,
    qt_vte integer,
    pv numeric,
    pvs numeric,
    pvuht numeric,
    pvt numeric,
    pvtht numeric,
    pvtttc numeric,
    tva numeric,
    taxe1 numeric,
    taxe2 numeric,
    code_tva integer,
    remise numeric,
    remiseht numeric,
    remiseartttc numeric,
    remiseartht numeric,
    ecotaxeht numeric,
    ecotaxettc numeric,
    pamp numeric,
    pvs_p numeric,
    pvs_a numeric,
    heure timestamp,
    maj integer DEFAULT 0,
    qteres integer DEFAULT 0,
    quarantaine integer DEFAULT 0,
    pointcadeaux integer,
    statutvte integer,
    flag integer,
    defectueux boolean,
    infovte text,
    t_lastmodif timestamp DEFAULT (now() AT TIME ZONE 'utc')
);

-- The counters of a sales day: n_detail its sold lines, n_maj those integrated in stock (maj 2).
CREATE FUNCTION detvte_compteurs() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
    IF TG_OP IN ('UPDATE', 'DELETE') THEN
        UPDATE entvte SET n_detail = COALESCE(n_detail, 0) - 1, n_maj = COALESCE(n_maj, 0) - (COALESCE(OLD.maj, 0) = 2)::int
        WHERE no_entvte = (SELECT no_entvte FROM ligvte WHERE no_ligvte = OLD.no_ligvte);
    END IF;
    IF TG_OP IN ('INSERT', 'UPDATE') THEN
        UPDATE entvte SET n_detail = COALESCE(n_detail, 0) + 1, n_maj = COALESCE(n_maj, 0) + (COALESCE(NEW.maj, 0) = 2)::int
        WHERE no_entvte = (SELECT no_entvte FROM ligvte WHERE no_ligvte = NEW.no_ligvte);
    END IF;
    RETURN NULL;
END $$;
CREATE TRIGGER detvte_compteurs AFTER INSERT OR DELETE OR UPDATE OF maj, no_ligvte ON detvte
    FOR EACH ROW EXECUTE FUNCTION detvte_compteurs();

-- VAT of a ticket, one row per tax factor (taxe1).
CREATE TABLE tvavte (
    no_tvavte bigint PRIMARY KEY,
    no_ligvte bigint,
    code_ligne integer,
    code_tva integer,
    taxe1 numeric,
    pvtht numeric,
    pvtttc numeric,
    tva numeric,
    remisettc numeric,
    remiseht numeric,
    remiseartttc numeric,
    remiseartht numeric,
    ecotaxeht numeric,
    ecotaxettc numeric
);

-- A payment (or ticket discount) of a sale: no_reglement the payment type, no_rev_reglement its version at the sale.
-- valeurdevise: the amount in the payment's currency, taux: its rate; no_bon: the voucher used or issued (alias
-- bonlie); no_cp_carte: the prepaid card; date_dif: deferred cheque date; infovte: XML (gift information).
CREATE TABLE modreg (
    no_modreg bigint PRIMARY KEY,
    no_ligvte bigint,
    no_reglement bigint,
    no_rev_reglement bigint,
    no_bon bigint,
    no_cp_carte bigint,
    rg numeric,
    valeurdevise numeric,
    taux numeric,
    date_dif date,
    transacid text,
    infovte text,
    quarantaine integer DEFAULT 0
);

-- Product label of a sold line. unite: SystemeMetrique; tailleenvente: quantity sold in that unit (an integer, it is
-- written unquoted in a statement and read with GetInt32).
CREATE TABLE libelleproduit (
    no_libelleproduit bigint PRIMARY KEY,
    libelle text,
    unite integer,
    tailleenvente integer
);

-- A reprint of a ticket (no_ligvte) or an invoice (no_facture); type_impression: TypeDocumment; ticket: the print
-- count at the reprint.
CREATE TABLE duplicata (
    no_duplicata bigint PRIMARY KEY,
    no_ligvte bigint,
    no_facture bigint,
    no_rev_user bigint,
    ticket integer,
    type_impression smallint,
    heure timestamp,
    signature text
);

-- An invoice of a sale. datecreation is a date: the archive selects "datecreation <= last day".
CREATE TABLE facture (
    no_facture bigint PRIMARY KEY,
    no_ligvte bigint,
    no_rev_entite bigint,
    n_ligne integer,
    annee text,
    codefacture bigint,
    datecreation date,
    annulation boolean DEFAULT false,
    quarantaine integer DEFAULT 0,
    signature text
);

-- The signed perpetual total at one ticket (gt: total, gtp: perpetual total; montantpartaux: "rate:amount|...").
CREATE TABLE grandticket (
    no_grandticket bigint PRIMARY KEY,
    no_ligvte bigint,
    montantpartaux text,
    heurecloture timestamp,
    gt numeric,
    gtp numeric,
    signature text
);

-- Daily grand total of a till. code_grandtotal = yyyyMMdd followed by the NUR. The code compares it unquoted with a
-- number (code_grandtotal = 202401151) and also as text through upper() (upper(code_grandtotal) >= '20240115'):
-- it is a bigint, and upper(bigint) below gives its text.
CREATE TABLE grandtotal (
    no_grandtotal bigint PRIMARY KEY,
    code_grandtotal bigint,
    gt numeric,
    gtp numeric,
    montantpartaux text,
    heurecloture timestamp,
    terminer boolean,
    signature text
);

-- Monthly grand total of a till. code_grandtotalperiode = yyyyMM followed by the NUR; a bigint for the same reason
-- as code_grandtotal (unquoted comparisons, and substring(upper(code_grandtotalperiode), 7) for the NUR).
CREATE TABLE grandtotalperiode (
    no_grandtotalperiode bigint PRIMARY KEY,
    code_grandtotalperiode bigint,
    gt numeric,
    gtp numeric,
    montantpartaux text,
    heurecloture timestamp,
    terminer boolean,
    signature text
);

-- The text of a code held as a number (code_grandtotal, code_grandtotalperiode), for the statements that read it
-- through upper().
CREATE FUNCTION upper(bigint) RETURNS text LANGUAGE sql IMMUTABLE AS 'SELECT $1::text';

-- The stock of a size (no_libtaille) of a model colour (no_critmod) in a shop. qvt: quantity sold, qvs: sold at a
-- markdown, qlv: delivered, qrev: reserved; pva: selling price with taxes; pa, pa_hc, paht: purchase prices;
-- pamp: weighted average purchase price. article holds no no_code, code or type (USING(no_code) and the unqualified
-- "code" and "type" of the code look-ups).
CREATE TABLE article (
    no_article bigint PRIMARY KEY,
    no_magasin bigint,
    no_critmod bigint,
    no_libtaille bigint,
    stock integer DEFAULT 0,
    qvt integer DEFAULT 0,
    qvs integer DEFAULT 0,
    qlv integer DEFAULT 0,
    qrev integer DEFAULT 0,
    std integer DEFAULT 0,
    pa numeric,
    pa_hc numeric,
    paht numeric,
    pamp numeric,
    pva numeric,
    quarantaine integer DEFAULT 0,
    t_lastmodif timestamp DEFAULT (now() AT TIME ZONE 'utc')
);

-- The stock follows the quantities: a sold line integrated (qvt) takes out, a delivery or a movement (qlv) brings in.
CREATE FUNCTION article_stock() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
    NEW.stock := COALESCE(OLD.stock, 0) + (COALESCE(NEW.qlv, 0) - COALESCE(OLD.qlv, 0)) - (COALESCE(NEW.qvt, 0) - COALESCE(OLD.qvt, 0));
    RETURN NEW;
END $$;
CREATE TRIGGER article_stock BEFORE UPDATE OF qvt, qlv ON article
    FOR EACH ROW WHEN (NEW.qvt IS DISTINCT FROM OLD.qvt OR NEW.qlv IS DISTINCT FROM OLD.qlv) EXECUTE FUNCTION article_stock();

-- A code (barcode or reference), lower case without leading zeros. type: 0 reference, 1 EAN13 (main), 2 other.
CREATE TABLE code (
    no_code bigint PRIMARY KEY,
    code text,
    type smallint DEFAULT 0
);

-- The size of a model colour a code stands for.
CREATE TABLE critcode (
    no_code bigint,
    no_critmod bigint,
    no_libtaille bigint
);

-- A size; libelle '.' or '' means no size.
CREATE TABLE libtaille (
    no_libtaille bigint PRIMARY KEY,
    libelle text,
    ordre integer,
    quarantaine integer DEFAULT 0,
    t_lastmodif timestamp DEFAULT (now() AT TIME ZONE 'utc')
);

-- A model colour: a model (no_modele) in one combination of the four levels (no_niveau1..4).
CREATE TABLE critmod (
    no_critmod bigint PRIMARY KEY,
    no_modele bigint,
    no_collection bigint,
    no_saison bigint,
    no_niveau1 bigint,
    no_niveau2 bigint,
    no_niveau3 bigint,
    no_niveau4 bigint,
    no_sequencephoto bigint,
    quarantaine integer DEFAULT 0,
    t_lastmodif timestamp DEFAULT (now() AT TIME ZONE 'utc')
);

-- A model. flag: low 4 bits ArticleType/TypeModeles; poids in grams; volume in mm {depth, width, height}
-- (read as int[]); ecotaxeht: eco-tax without taxes; no_sous_famille alias modrfs, no_marque alias modmarque.
CREATE TABLE modele (
    no_modele bigint PRIMARY KEY,
    code_modele text,
    libelle text,
    no_sous_famille bigint,
    no_groupe_taxe bigint,
    no_marque bigint,
    no_categorie1 bigint,
    no_categorie2 bigint,
    no_categorie3 bigint,
    no_categorie4 bigint,
    flag integer DEFAULT 0,
    poids integer,
    volume integer[],
    ecotaxeht numeric,
    quarantaine integer DEFAULT 0,
    t_lastmodif timestamp DEFAULT (now() AT TIME ZONE 'utc')
);

-- The four levels of a model colour (e.g. colour, material).
CREATE TABLE niveau1 (
    no_niveau1 bigint PRIMARY KEY,
    libelle text,
    quarantaine integer DEFAULT 0,
    t_lastmodif timestamp DEFAULT (now() AT TIME ZONE 'utc')
);

CREATE TABLE niveau2 (
    no_niveau2 bigint PRIMARY KEY,
    libelle text,
    quarantaine integer DEFAULT 0,
    t_lastmodif timestamp DEFAULT (now() AT TIME ZONE 'utc')
);

CREATE TABLE niveau3 (
    no_niveau3 bigint PRIMARY KEY,
    libelle text,
    quarantaine integer DEFAULT 0,
    t_lastmodif timestamp DEFAULT (now() AT TIME ZONE 'utc')
);

CREATE TABLE niveau4 (
    no_niveau4 bigint PRIMARY KEY,
    libelle text,
    quarantaine integer DEFAULT 0,
    t_lastmodif timestamp DEFAULT (now() AT TIME ZONE 'utc')
);

-- A customer order: etat 0 open, TypeEtat partial or complete, 50 cancelled.
CREATE TABLE si_entcdecli (
    no_si_entcdecli bigint PRIMARY KEY,
    etat integer DEFAULT 0,
    date_annulation timestamp
);

-- A model colour ordered.
CREATE TABLE si_ligcdecli (
    no_si_ligcdecli bigint PRIMARY KEY,
    no_si_entcdecli bigint,
    no_critmod bigint
);

-- A size ordered: quantities ordered, shipped (sold) and cancelled. Only this table has qte_cde and qte_exp
-- (read unqualified after a join with si_ligcdecli), and it has no no_si_entcdecli (USING(no_si_ligcdecli)).
CREATE TABLE si_detcdecli (
    no_si_detcdecli bigint PRIMARY KEY,
    no_si_ligcdecli bigint,
    no_article bigint,
    qte_cde integer DEFAULT 0,
    qte_exp integer DEFAULT 0,
    qte_annul integer DEFAULT 0
);

-- Sales that served a customer order (written by InstMajCdeCliMagic; a ticket saved again adds its link again, so
-- there is no key).
CREATE TABLE ligvtecdecli (
    no_si_entcdecli bigint,
    no_ligvte bigint
);

-- =====================================================================================================================
-- 002: Splio export
-- =====================================================================================================================

-- Checkpoints of the scheduled tasks (splio_datemagasin, splio_datemembre, splio_membre, splio_datevente,
-- splio_ligvte).
CREATE TABLE internaldatas (
    data_name text PRIMARY KEY,
    data_value text
);

-- A country; regextel1: the pattern a mobile phone number of the country matches.
CREATE TABLE pays (
    no_pays bigint PRIMARY KEY,
    pays text,
    codeiso text,
    regextel1 text
);

-- A company; ordrecheque: the payee printed on cheques.
CREATE TABLE societe (
    no_societe bigint PRIMARY KEY,
    siret text,
    code_ape text,
    ordrecheque text,
    t_lastmodif timestamp DEFAULT (now() AT TIME ZONE 'utc')
);

-- A family of members; no_magasin: its shop (SetFamilleClientNoMagasin). The member export joins membre,
-- familleclient, carte, adresses, pays and magasin with USING: no_magasin is here only, no_adresses on membre only,
-- no_pays on adresses only.
CREATE TABLE familleclient (
    no_familleclient bigint PRIMARY KEY,
    no_magasin bigint,
    date_create date,
    quarantaine integer DEFAULT 0,
    t_lastmaj timestamp DEFAULT (now() AT TIME ZONE 'utc'),
    t_lastmodif timestamp DEFAULT (now() AT TIME ZONE 'utc')
);

-- A postal address.
CREATE TABLE adresses (
    no_adresses bigint PRIMARY KEY,
    adresse1 text,
    adresse2 text,
    adresse3 text,
    code_postal text,
    ville text,
    province text,
    no_pays bigint,
    t_lastmaj timestamp DEFAULT (now() AT TIME ZONE 'utc')
);

-- A member (customer). ident: title; chef: head of the family; flag: TypeMailingMembre (bit 1: no newsletter);
-- jjN, mmN, aaN: day, month, year of a date (1: birth; the web shop picks one with CritAnniv), 0 when unknown;
-- sexe: the enum's value.
CREATE TABLE membre (
    no_membre bigint PRIMARY KEY,
    no_familleclient bigint,
    no_adresses bigint,
    mail text,
    ident text,
    nom text,
    prenom text,
    tel1 text,
    tel2 text,
    sexe integer,
    memo text,
    chef boolean DEFAULT false,
    flag integer DEFAULT 0,
    jj1 integer DEFAULT 0,
    mm1 integer DEFAULT 0,
    aa1 integer DEFAULT 0,
    jj2 integer DEFAULT 0,
    mm2 integer DEFAULT 0,
    aa2 integer DEFAULT 0,
    jj3 integer DEFAULT 0,
    mm3 integer DEFAULT 0,
    aa3 integer DEFAULT 0,
    quarantaine integer DEFAULT 0,
    t_lastmaj timestamp DEFAULT (now() AT TIME ZONE 'utc'),
    t_lastmodif timestamp DEFAULT (now() AT TIME ZONE 'utc')
);

-- A loyalty card of a member, of a card type. n_point, n_passage, n_article, vente, montant_cadeaux: its loyalty
-- counters; p_remise: its discount percentage; no_code: its code; total_article, total_passage, total_vente: what the
-- card bought in all; date_dernier_passage: its last sale.
CREATE TABLE carte (
    no_carte bigint PRIMARY KEY,
    no_membre bigint,
    no_typecarte bigint,
    no_code bigint,
    date_emis date,
    date_validite date,
    n_point integer DEFAULT 0,
    n_passage integer DEFAULT 0,
    n_article integer DEFAULT 0,
    vente numeric DEFAULT 0,
    montant_cadeaux numeric DEFAULT 0,
    p_remise numeric DEFAULT 0,
    quarantaine integer DEFAULT 0,
    total_article integer DEFAULT 0,
    total_passage integer DEFAULT 0,
    total_vente numeric DEFAULT 0,
    date_dernier_passage date
);

-- Keys under which a member is known to an outside service (prefix 'splio': the e-mail sent there).
CREATE TABLE cachemembre (
    no_membre bigint,
    prefix text,
    cle text
);

-- A voucher (credit note, gift voucher, ...). type_bon: TType_Bon; pourcentage: a fraction (0.10), else montant;
-- n_retour: times returned (used), date_retour: when; no_ligvte, no_modreg: the sale and payment that issued it;
-- no_code: its code (bon itself has no column named code: "bon LEFT JOIN code USING(no_code) WHERE code = ...").
CREATE TABLE bon (
    no_bon bigint PRIMARY KEY,
    no_code bigint,
    no_membre bigint,
    no_monnaies bigint,
    no_ligvte bigint,
    no_modreg bigint,
    no_si_entcdecli bigint,
    libelle text,
    montant numeric,
    pourcentage numeric,
    type_bon integer,
    flag integer DEFAULT 0,
    n_retour integer DEFAULT 0,
    date_emis date,
    date_validite date,
    date_retour date,
    quarantaine integer DEFAULT 0,
    t_lastmodif timestamp DEFAULT (now() AT TIME ZONE 'utc')
);

-- A payment type. type_reg: its code, unique, lower case ('ea', 'ra', 'rf', 'cpp', 'rpp', ...); flag: the
-- ComportementReglement bits; no_monnaies: its own currency (null: the shop's); remiseaveugle: counted in a blind
-- bank deposit; no_rev_reglement: its version in force (every payment type needs one: a payment links it).
CREATE TABLE reglement (
    no_reglement bigint PRIMARY KEY,
    no_rev_reglement bigint,
    type_reg text,
    libelle text,
    flag integer DEFAULT 0,
    no_monnaies bigint,
    remiseaveugle boolean DEFAULT false
);

-- Aggregate into an array; {} over no row (the member export reads the result as string[]).
CREATE AGGREGATE array_accum (anycompatible) (
    SFUNC = array_append,
    STYPE = anycompatiblearray,
    INITCOND = '{}'
);

-- =====================================================================================================================
-- 003: sales engine (evroBex)
-- =====================================================================================================================

-- A user profile: its shop, its user's version for the documents, its user name.
CREATE TABLE profil (
    no_profil bigint PRIMARY KEY,
    utilisateur text,
    no_magasin bigint,
    no_rev_user bigint
);

-- A seller or cashier (MetierDebit.Vendeur: code, nom, prenom, number, user version).
CREATE TABLE vendeur (
    no_vendeur bigint PRIMARY KEY,
    code_vendeur integer,
    nom text,
    prenom text,
    no_rev_user bigint,
    quarantaine integer DEFAULT 0
);

-- A currency (alias regmonnaies under a payment type's version).
CREATE TABLE monnaies (
    no_monnaies bigint PRIMARY KEY,
    nom text,
    symbole text,
    code_int text,
    quarantaine integer DEFAULT 0
);

-- The rate of a currency from date_parite on: units of this currency for one unit of the reference currency.
CREATE TABLE parite (
    no_parite bigint PRIMARY KEY,
    no_monnaies bigint,
    date_parite date,
    taux numeric,
    quarantaine integer DEFAULT 0
);

-- Settings of the voucher issued at the end of a ticket (TOptionChAuto as XML), for a shop (null: every shop) from
-- date_debut to date_fin.
CREATE TABLE paramchauto (
    no_paramchauto bigint PRIMARY KEY,
    no_magasin bigint,
    date_debut date,
    date_fin date,
    optionchauto text,
    quarantaine integer DEFAULT 0
);

-- Cash float (fondcaisse) and cash banked (remiseespece) of a sales day in one currency; detailfc, detailre: the
-- coin detail (XML); totalculcul, remisebanquetotalculcul: the computed totals.
CREATE TABLE gestioncaisse (
    no_gestioncaisse bigint PRIMARY KEY,
    no_entvte bigint,
    no_monnaies bigint,
    fondcaisse numeric DEFAULT 0,
    remiseespece numeric DEFAULT 0,
    detailfc text,
    detailre text,
    totalculcul numeric,
    remisebanquetotalculcul numeric
);

-- Amount typed for a payment type in a blind bank deposit of a sales day.
CREATE TABLE remiseaveugle (
    no_remiseaveugle bigint PRIMARY KEY,
    no_entvte bigint,
    no_reglement bigint,
    montant numeric
);

-- Cash drawer openings of a till (machash: the till's machine hash, written macHash in the code).
CREATE TABLE caisses_log (
    machash text PRIMARY KEY,
    tiroir integer DEFAULT 0,
    datetiroir date
);

-- A loyalty card type; options: its options and gifts (XML of ralrifen_Clients.OptionsTypeCarte).
CREATE TABLE typecarte (
    no_typecarte bigint PRIMARY KEY,
    libelle text,
    options text,
    quarantaine integer DEFAULT 0
);

-- Shops where the cards of a type are valid.
CREATE TABLE typecarte_magasin (
    no_typecarte bigint,
    no_magasin bigint
);

-- A prepaid card type; no_critmod: the model colour sold to issue such a card; options: XML of ralrifen_Clients.OptionCP.
CREATE TABLE cp_param (
    no_cp_param bigint PRIMARY KEY,
    no_critmod bigint,
    libelle text,
    options text,
    quarantaine integer DEFAULT 0
);

-- Shops where a prepaid card type is valid (only these two columns: it is joined USING(no_cp_param) with cp_carte).
CREATE TABLE cp_magasin (
    no_cp_param bigint,
    no_magasin bigint
);

-- A prepaid card: its value, validity, lock (single use) and sold flag.
CREATE TABLE cp_carte (
    no_cp_carte bigint PRIMARY KEY,
    no_cp_param bigint,
    no_membre bigint,
    no_code bigint,
    valeur numeric DEFAULT 0,
    date_emis date,
    date_depart date,
    date_validite date,
    verrou boolean DEFAULT false,
    vendue boolean DEFAULT false,
    quarantaine integer DEFAULT 0
);

-- A prepaid card's value moves with the payments that carry it (modreg.no_cp_carte): a card sold or recharged (rpp,
-- rg < 0) gains -rg, a payment with it (cpp, rg > 0) takes rg off; a cancelled ticket's negated payments give it back.
-- The sale never writes the value itself (MetierCPCarte.SauveMontantOFF); a new card's payment gets its card after
-- the card is saved (UPDATE of no_cp_carte).
CREATE FUNCTION cp_carte_valeur() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
    IF NEW.no_cp_carte IS NOT NULL AND (TG_OP = 'INSERT' OR OLD.no_cp_carte IS DISTINCT FROM NEW.no_cp_carte) THEN
        UPDATE cp_carte SET valeur = COALESCE(valeur, 0) - COALESCE(NEW.rg, 0) WHERE no_cp_carte = NEW.no_cp_carte;
    END IF;
    RETURN NEW;
END $$;
CREATE TRIGGER modreg_cp_carte AFTER INSERT OR UPDATE OF no_cp_carte ON modreg FOR EACH ROW EXECUTE FUNCTION cp_carte_valeur();

-- Loyalty points of a ticket not yet turned into a gift.
CREATE TABLE cartepointflottant (
    no_cartepointflottant bigint PRIMARY KEY,
    no_carte bigint,
    no_ligvte bigint,
    point integer,
    datecreation date,
    quarantaine integer DEFAULT 0
);

-- A service sold at the till: the model colour that sells it.
CREATE TABLE ts_service (
    no_ts_service bigint PRIMARY KEY,
    no_critmod bigint,
    libelle text,
    quarantaine integer DEFAULT 0
);

-- A service follow-up of a sold line (no no_ligvte: it is joined USING(no_detvte) with detvte).
CREATE TABLE ts_suivis (
    no_ts_suivis bigint PRIMARY KEY,
    no_detvte bigint,
    quarantaine integer DEFAULT 0
);

-- Customer orders served by a sale (rows of the sale's tree).
CREATE TABLE si_lienvte (
    no_si_lienvte bigint PRIMARY KEY,
    no_ligvte bigint,
    no_si_entcdecli bigint
);

-- A tax group; code_tva: its VAT code on the tickets.
CREATE TABLE groupe_taxe (
    no_groupe_taxe bigint PRIMARY KEY,
    libelle text,
    code_tva integer
);

-- A tax of a group in a country; ordre 1: VAT, 10: second (federal) tax.
CREATE TABLE taxe (
    no_taxe bigint PRIMARY KEY,
    no_groupe_taxe bigint,
    no_pays bigint,
    ordre integer,
    quarantaine integer DEFAULT 0
);

-- A rate of a tax, as a fraction (0.20), from date_debut to date_fin.
CREATE TABLE tauxtaxe (
    no_tauxtaxe bigint PRIMARY KEY,
    no_taxe bigint,
    taux numeric,
    date date,
    date_debut date,
    date_fin date,
    quarantaine integer DEFAULT 0
);

CREATE TABLE collection (
    no_collection bigint PRIMARY KEY,
    libelle text,
    quarantaine integer DEFAULT 0,
    t_lastmodif timestamp DEFAULT (now() AT TIME ZONE 'utc')
);

-- A sub-family (aliases vterfs, modrfs); no_groupe_taxe: the tax of a line sold by family.
CREATE TABLE sous_famille (
    no_sous_famille bigint PRIMARY KEY,
    no_famille bigint,
    no_groupe_taxe bigint,
    libelle text,
    quarantaine integer DEFAULT 0,
    t_lastmodif timestamp DEFAULT (now() AT TIME ZONE 'utc')
);

CREATE TABLE marque (
    no_marque bigint PRIMARY KEY,
    nom text,
    t_lastmodif timestamp DEFAULT (now() AT TIME ZONE 'utc')
);

-- The four categories of a model.
CREATE TABLE categorie1 (
    no_categorie1 bigint PRIMARY KEY,
    libelle text,
    quarantaine integer DEFAULT 0,
    t_lastmodif timestamp DEFAULT (now() AT TIME ZONE 'utc')
);

CREATE TABLE categorie2 (
    no_categorie2 bigint PRIMARY KEY,
    libelle text,
    quarantaine integer DEFAULT 0,
    t_lastmodif timestamp DEFAULT (now() AT TIME ZONE 'utc')
);

CREATE TABLE categorie3 (
    no_categorie3 bigint PRIMARY KEY,
    libelle text,
    quarantaine integer DEFAULT 0,
    t_lastmodif timestamp DEFAULT (now() AT TIME ZONE 'utc')
);

CREATE TABLE categorie4 (
    no_categorie4 bigint PRIMARY KEY,
    libelle text,
    quarantaine integer DEFAULT 0,
    t_lastmodif timestamp DEFAULT (now() AT TIME ZONE 'utc')
);

-- A stock movement (transfer or adjustment, flag_type 132): code_ent numbered per collection, entmulti the id of the
-- first header of a group; maj -1 while being written, 2 when done.
CREATE TABLE entmvt (
    no_entmvt bigint PRIMARY KEY,
    no_magasin bigint,
    no_collection bigint,
    date_ent date,
    coef_pa numeric,
    flag_type integer,
    libelle text,
    maj integer,
    code_ent bigint,
    entmulti bigint
);

-- A model colour of a movement; code_ligne numbered per movement.
CREATE TABLE ligmvt (
    no_ligmvt bigint PRIMARY KEY,
    no_entmvt bigint,
    no_critmod bigint,
    code_ligne bigint,
    ligmulti bigint
);

-- A size of a movement line: quantity delivered, prices, tax factors.
CREATE TABLE detmvt (
    no_detmvt bigint PRIMARY KEY,
    no_ligmvt bigint,
    no_article bigint,
    qt_liv integer,
    pa_hc numeric,
    pa numeric,
    pv numeric,
    taxe1 numeric,
    taxe2 numeric
);

-- A movement done (maj set to 2) brings its quantities (qt_liv) into the deliveries (qlv), hence the stock, of its
-- articles.
CREATE FUNCTION entmvt_integration() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
    UPDATE article AS a SET qlv = COALESCE(a.qlv, 0) + d.qt
    FROM (SELECT dm.no_article, sum(dm.qt_liv) AS qt FROM detmvt AS dm JOIN ligmvt AS lm ON (lm.no_ligmvt = dm.no_ligmvt)
          WHERE lm.no_entmvt = NEW.no_entmvt GROUP BY dm.no_article) AS d
    WHERE a.no_article = d.no_article;
    RETURN NULL;
END $$;
CREATE TRIGGER entmvt_integration AFTER UPDATE OF maj ON entmvt
    FOR EACH ROW WHEN (NEW.maj = 2 AND OLD.maj IS DISTINCT FROM 2) EXECUTE FUNCTION entmvt_integration();

-- A sale (promotion false) or a promotion (promotion true) in up to six markdowns (ndemarque); code: the code a
-- promotion asks for ('' none); internet: also on the web shop.
CREATE TABLE soldeentete (
    no_soldeentete bigint PRIMARY KEY,
    libelle text,
    promotion boolean DEFAULT false,
    ndemarque integer DEFAULT 1,
    internet boolean DEFAULT false,
    code text DEFAULT '',
    quarantaine integer DEFAULT 0,
    t_lastmodif timestamp DEFAULT (now() AT TIME ZONE 'utc')
);

-- A sale in a shop: markdown k starts on datek; the last one ends on date_fin (included).
CREATE TABLE soldemagasin (
    no_soldemagasin bigint PRIMARY KEY,
    no_soldeentete bigint,
    no_magasin bigint,
    date1 date,
    date2 date,
    date3 date,
    date4 date,
    date5 date,
    date6 date,
    date_fin date,
    quarantaine integer DEFAULT 0,
    t_lastmodif timestamp DEFAULT (now() AT TIME ZONE 'utc')
);

-- Prices of an article in a sale: markdown k as a fraction pk (0.30) and as a price with taxes pvsk.
CREATE TABLE soldeprix (
    no_soldemagasin bigint,
    no_article bigint,
    p1 numeric,
    pvs1 numeric,
    p2 numeric,
    pvs2 numeric,
    p3 numeric,
    pvs3 numeric,
    p4 numeric,
    pvs4 numeric,
    p5 numeric,
    pvs5 numeric,
    p6 numeric,
    pvs6 numeric,
    quarantaine integer DEFAULT 0,
    t_lastmodif timestamp DEFAULT (now() AT TIME ZONE 'utc')
);

-- Control of a sales day at its closing: the tickets whose lines (sum of pvt) are not matched by their payments
-- (sum of rg), one a line; '' when every ticket balances.
CREATE FUNCTION controlevente(p_no_entvte bigint) RETURNS text LANGUAGE sql STABLE AS $$
    SELECT COALESCE(string_agg(format('Débit %s-%s : ventes %s, règlements %s',
                                      l.n_debit & 16383, l.n_debit >> 14, d.total, r.total), E'\n' ORDER BY l.no_ligvte), '')
    FROM ligvte AS l
    CROSS JOIN LATERAL (SELECT COALESCE(sum(pvt), 0) AS total FROM detvte
                        WHERE no_ligvte = l.no_ligvte AND COALESCE(quarantaine, 0) = 0) AS d
    CROSS JOIN LATERAL (SELECT COALESCE(sum(rg), 0) AS total FROM modreg
                        WHERE no_ligvte = l.no_ligvte AND COALESCE(quarantaine, 0) = 0) AS r
    WHERE l.no_entvte = p_no_entvte AND d.total <> r.total
$$;

-- The markdowns of an article in the sales (p_solde) or promotions (p_promo) of its shop with code p_code: the price
-- pvs from debut to fin (excluded).
CREATE FUNCTION soldedemarques(p_no_article bigint, p_solde boolean, p_promo boolean, p_code text)
RETURNS TABLE (debut date, fin date, pvs numeric) LANGUAGE sql STABLE AS $$
    SELECT v.debut,
           CASE WHEN v.k < se.ndemarque AND v.suivante IS NOT NULL THEN v.suivante
                ELSE COALESCE(sm.date_fin + 1, 'infinity'::date) END,
           v.pvs
    FROM soldeprix AS sp
    JOIN article AS a ON a.no_article = sp.no_article
    JOIN soldemagasin AS sm ON sm.no_soldemagasin = sp.no_soldemagasin AND sm.no_magasin = a.no_magasin
    JOIN soldeentete AS se ON se.no_soldeentete = sm.no_soldeentete
    CROSS JOIN LATERAL (VALUES (1, sm.date1, sm.date2, sp.pvs1), (2, sm.date2, sm.date3, sp.pvs2),
                               (3, sm.date3, sm.date4, sp.pvs3), (4, sm.date4, sm.date5, sp.pvs4),
                               (5, sm.date5, sm.date6, sp.pvs5), (6, sm.date6, NULL::date, sp.pvs6))
        AS v(k, debut, suivante, pvs)
    WHERE sp.no_article = p_no_article AND v.k <= se.ndemarque AND v.debut IS NOT NULL AND v.pvs IS NOT NULL
      AND ((p_solde AND NOT se.promotion) OR (p_promo AND se.promotion))
      AND COALESCE(se.code, '') = COALESCE(p_code, '')
      AND se.quarantaine = 0 AND sm.quarantaine = 0 AND sp.quarantaine = 0
$$;

-- The markdown price of an article on a date (the lowest when several apply), 0 when none. p_lecture and p_caisse
-- (always false and true at the callers) do not change the result.
CREATE FUNCTION returnsolde(p_no_article bigint, p_date date, p_solde boolean, p_promo boolean,
                            p_lecture boolean, p_caisse boolean, p_code text)
RETURNS numeric LANGUAGE sql STABLE AS $$
    SELECT COALESCE(min(pvs), 0) FROM soldedemarques(p_no_article, p_solde, p_promo, p_code)
    WHERE debut <= p_date AND p_date < fin
$$;

-- The next markdown price of an article after a date (the first to start), 0 when none.
CREATE FUNCTION returnprochainsolde(p_no_article bigint, p_date date, p_solde boolean, p_promo boolean,
                                    p_lecture boolean, p_caisse boolean)
RETURNS numeric LANGUAGE sql STABLE AS $$
    SELECT COALESCE((SELECT pvs FROM soldedemarques(p_no_article, p_solde, p_promo, '')
                     WHERE debut > p_date ORDER BY debut, pvs LIMIT 1), 0)
$$;

-- The previous markdown price of an article before a date (the last one ended), 0 when none.
CREATE FUNCTION returnanciensolde(p_no_article bigint, p_date date, p_solde boolean, p_promo boolean,
                                  p_lecture boolean, p_caisse boolean)
RETURNS numeric LANGUAGE sql STABLE AS $$
    SELECT COALESCE((SELECT pvs FROM soldedemarques(p_no_article, p_solde, p_promo, '')
                     WHERE fin <= p_date ORDER BY fin DESC, pvs LIMIT 1), 0)
$$;

-- =====================================================================================================================
-- 001: web shop link
-- =====================================================================================================================

-- A web site; checkpoint: JSON [{"Elt": ..., "LM": ...}] of what was last sent.
CREATE TABLE si_site (
    no_si_site bigint PRIMARY KEY,
    checkpoint text
);

-- A photo: md5 and size make its etag; data in base64.
CREATE TABLE photo (
    no_photo bigint PRIMARY KEY,
    md5 text,
    size integer,
    data text
);

-- The photos of a sequence, in order (index).
CREATE TABLE listesequencephoto (
    no_sequencephoto bigint,
    no_photo bigint,
    index integer
);

CREATE TABLE rayon (
    no_rayon bigint PRIMARY KEY,
    libelle text,
    quarantaine integer DEFAULT 0,
    t_lastmodif timestamp DEFAULT (now() AT TIME ZONE 'utc')
);

CREATE TABLE famille (
    no_famille bigint PRIMARY KEY,
    no_rayon bigint,
    libelle text,
    quarantaine integer DEFAULT 0,
    t_lastmodif timestamp DEFAULT (now() AT TIME ZONE 'utc')
);

CREATE TABLE saison (
    no_saison bigint PRIMARY KEY,
    libelle text,
    quarantaine integer DEFAULT 0,
    t_lastmodif timestamp DEFAULT (now() AT TIME ZONE 'utc')
);

CREATE TABLE groupetheme (
    no_groupetheme bigint PRIMARY KEY,
    libelle text,
    quarantaine integer DEFAULT 0
);

CREATE TABLE theme (
    no_theme bigint PRIMARY KEY,
    no_groupetheme bigint,
    libelle text,
    quarantaine integer DEFAULT 0
);

-- Themes of a model.
CREATE TABLE thememodele (
    no_modele bigint,
    no_theme bigint
);

-- What a web site shows of an element (one row per element and site). published > 0: the model colour is on the site.
CREATE TABLE si_critmod (
    no_critmod bigint,
    no_si_site bigint,
    published integer DEFAULT 0,
    t_lastmodif timestamp DEFAULT (now() AT TIME ZONE 'utc')
);

CREATE TABLE si_modele (
    no_modele bigint,
    no_si_site bigint,
    libelle text,
    summary text,
    description text,
    t_lastmodif timestamp DEFAULT (now() AT TIME ZONE 'utc')
);

CREATE TABLE si_niveau1 (
    no_niveau1 bigint,
    no_si_site bigint,
    libelle text,
    generic_name text,
    code_couleur text,
    t_lastmodif timestamp DEFAULT (now() AT TIME ZONE 'utc')
);

CREATE TABLE si_niveau2 (
    no_niveau2 bigint,
    no_si_site bigint,
    libelle text,
    generic_name text,
    code_couleur text,
    t_lastmodif timestamp DEFAULT (now() AT TIME ZONE 'utc')
);

CREATE TABLE si_niveau3 (
    no_niveau3 bigint,
    no_si_site bigint,
    libelle text,
    generic_name text,
    code_couleur text,
    t_lastmodif timestamp DEFAULT (now() AT TIME ZONE 'utc')
);

CREATE TABLE si_niveau4 (
    no_niveau4 bigint,
    no_si_site bigint,
    libelle text,
    generic_name text,
    code_couleur text,
    t_lastmodif timestamp DEFAULT (now() AT TIME ZONE 'utc')
);

CREATE TABLE si_rayon (
    no_rayon bigint,
    no_si_site bigint,
    libelle text,
    description text,
    no_sequencephoto bigint,
    t_lastmodif timestamp DEFAULT (now() AT TIME ZONE 'utc')
);

CREATE TABLE si_famille (
    no_famille bigint,
    no_si_site bigint,
    libelle text,
    description text,
    no_sequencephoto bigint,
    t_lastmodif timestamp DEFAULT (now() AT TIME ZONE 'utc')
);

CREATE TABLE si_sous_famille (
    no_sous_famille bigint,
    no_si_site bigint,
    libelle text,
    description text,
    no_sequencephoto bigint,
    t_lastmodif timestamp DEFAULT (now() AT TIME ZONE 'utc')
);

CREATE TABLE si_categorie1 (
    no_categorie1 bigint,
    no_si_site bigint,
    libelle text,
    summary text,
    description text,
    no_sequencephoto bigint,
    t_lastmodif timestamp DEFAULT (now() AT TIME ZONE 'utc')
);

CREATE TABLE si_categorie2 (
    no_categorie2 bigint,
    no_si_site bigint,
    libelle text,
    summary text,
    description text,
    no_sequencephoto bigint,
    t_lastmodif timestamp DEFAULT (now() AT TIME ZONE 'utc')
);

CREATE TABLE si_categorie3 (
    no_categorie3 bigint,
    no_si_site bigint,
    libelle text,
    summary text,
    description text,
    no_sequencephoto bigint,
    t_lastmodif timestamp DEFAULT (now() AT TIME ZONE 'utc')
);

CREATE TABLE si_categorie4 (
    no_categorie4 bigint,
    no_si_site bigint,
    libelle text,
    summary text,
    description text,
    no_sequencephoto bigint,
    t_lastmodif timestamp DEFAULT (now() AT TIME ZONE 'utc')
);

CREATE TABLE si_marque (
    no_marque bigint,
    no_si_site bigint,
    libelle text,
    description text,
    no_sequencephoto bigint,
    t_lastmodif timestamp DEFAULT (now() AT TIME ZONE 'utc')
);

CREATE TABLE si_theme (
    no_theme bigint,
    no_si_site bigint,
    libelle text
);

-- =====================================================================================================================
-- t_lastmodif: an update that does not set it itself moves it to the UTC now, in every table that has it.
-- =====================================================================================================================

CREATE FUNCTION t_lastmodif() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
    IF NEW.t_lastmodif IS NOT DISTINCT FROM OLD.t_lastmodif THEN
        NEW.t_lastmodif := now() AT TIME ZONE 'utc';
    END IF;
    RETURN NEW;
END $$;

DO $$
DECLARE t text;
BEGIN
    FOR t IN SELECT c.relname FROM pg_attribute AS a JOIN pg_class AS c ON c.oid = a.attrelid
        WHERE a.attname = 't_lastmodif' AND c.relkind = 'r' AND c.relnamespace = current_schema()::regnamespace
    LOOP
        EXECUTE format('CREATE TRIGGER t_lastmodif BEFORE UPDATE ON %I FOR EACH ROW EXECUTE FUNCTION t_lastmodif()', t);
    END LOOP;
END $$;
