using System;

namespace RepCommon
{
    /// <summary>
    /// Comportement d'un mode de règlement, tel que rangé dans reglement.flag.
    /// <para>
    /// Bits 19 à 26 (masque 0x07F80000) : le type du règlement, un code n &lt;&lt; 19 (0 à 255).
    /// Les autres bits sont des options qui s'ajoutent au type sur la ligne de reglement.
    /// </para>
    /// <para>
    /// Un membre de type vaut le code, plus COMPORTEMENT_CDEC pour les remises de caisse
    /// (RechercherRemise ne cherche que celles-là) : c'est la valeur qu'on range dans reglement.flag,
    /// avec au besoin des bits d'option. Plusieurs noms pour un même type sont des alias.
    /// </para>
    /// </summary>
    [Flags]
    public enum ComportementReglement : int
    {
        Aucun = 0,

        #region Options (hors du masque des types)
        /// <summary>Règlement positif (bit ajouté à un type de bon pour le reprendre en paiement).</summary>
        Positive = 0x1,
        /// <summary>Règlement négatif (émission).</summary>
        Negative = 0x2,
        /// <summary>Pas de conversion en devise.</summary>
        DeviseRien = 0x4,
        /// <summary>Montant en devise mémorisé tel que saisi.</summary>
        DeviseMemorise = 0x8,
        /// <summary>Remise portée par un article.</summary>
        REMISE_ARTICLE = 0x10,
        COMPORTEMENT_MASKIMPORTANT = 0x20,
        /// <summary>Chèque différé (valeur fixée par les requêtes des comptes clients).</summary>
        ChequeDif = 0x40,
        /// <summary>Règlement venant d'un logiciel extérieur.</summary>
        COMPORTEMENT_EXTERNES = 0x80,
        /// <summary>Remboursement (détaxe rendue).</summary>
        COMPORTEMENT_REMBOURSEMENT = 0x200,
        /// <summary>Plusieurs lignes de ce règlement possibles sur un ticket.</summary>
        COMPORTEMENT_MULTIREGLEMENT = 0x400,
        /// <summary>Exclu de la remise en banque.</summary>
        SansRemiseBanque = 0x800,
        /// <summary>
        /// Remise de caisse : diminue la vente, n'est pas un paiement (hors des paiements de l'archive fiscale,
        /// jamais compté en espèces).
        /// </summary>
        COMPORTEMENT_CDEC = 0x1000,
        /// <summary>Règlement en devise (montant dans valeurdevise).</summary>
        Devise = 0x2000,
        TypeDevise = Devise,
        /// <summary>Remise décidée par la caisse (automatique) : aucun droit demandé.</summary>
        COMPORTEMENT_CDECISION = 0x4000,
        ReglerAuto = COMPORTEMENT_CDECISION,
        /// <summary>Ligne de remise.</summary>
        COMPORTEMENT_REMISE = 0x8000,
        Remise = COMPORTEMENT_REMISE,
        /// <summary>Remise saisie à la main.</summary>
        RemiseManuel = 0x10000,
        #endregion

        #region Masques
        /// <summary>Les bits du type.</summary>
        MaskTypeComportementReglement = 0x07F80000,
        COMPORTEMENT_MASKCOMPORTEMENT = MaskTypeComportementReglement,
        /// <summary>Types des comptes clients (avoir, crédit, acompte, arrhes).</summary>
        RegEnCompte = MaskTypeComportementReglement,
        /// <summary>Type et bits Positive / Negative.</summary>
        MaskPreRémiseBanque = MaskTypeComportementReglement | Positive | Negative,
        /// <summary>Type et bit Positive.</summary>
        MaskPreTicketRestaurantNominatif = MaskTypeComportementReglement | Positive,
        #endregion

        #region Types (code << 19)
        /// <summary>Remise en pourcentage par chèque cadeau : la ligne des cadeaux de la carte client.</summary>
        REMISE_CHEQ_CADEAU_P100 = COMPORTEMENT_CDEC | (0 << 19),
        InfoCadeaux = REMISE_CHEQ_CADEAU_P100,
        Cadeaux = REMISE_CHEQ_CADEAU_P100,
        FullCarteclient = REMISE_CHEQ_CADEAU_P100,

        COMPORTEMENT_REGLEMENT = 1 << 19,
        COMPORTEMENT_DEBIT_DOIT = 2 << 19,
        Debit = COMPORTEMENT_DEBIT_DOIT,
        /// <summary>Rendu monnaie : la ligne de rendu de chaque ticket.</summary>
        COMPORTEMENT_RENDU_MONNAIE = 3 << 19,
        RetourMonnaie = COMPORTEMENT_RENDU_MONNAIE,
        TypeRendu = COMPORTEMENT_RENDU_MONNAIE,
        RENDU = COMPORTEMENT_RENDU_MONNAIE,
        COMPORTEMENT_RETOUR_BON = 4 << 19,
        COMPORTEMENT_AVOIR_POINT = 5 << 19,
        REMISE_R = 6 << 19,
        /// <summary>Comptes clients : les quatre valeurs sont celles des requêtes des comptes.</summary>
        Avoir = 7 << 19,
        Credit = 8 << 19,
        Arrhes = 9 << 19,
        Acompte = 10 << 19,
        COMPORTEMENT_DETAXE = 11 << 19,
        REMISE_P100 = 12 << 19,
        RENDU_MONNAIE_P100 = 13 << 19,
        COMPORTEMENT_REGLEMENT_CLUB = 14 << 19,
        COMPORTEMENT_REMBOURSEMENT_CLUB = 15 << 19,
        REMISE_CHEQ_CADEAU_R = 16 << 19,
        REMISE_CHEQ_CADEAU_NCOMPTABLE_R = 17 << 19,
        COMPORTEMENT_RETOUR_BON_NCOMPTABLE = 18 << 19,
        COMPORTEMENT_CREDIT_PRESENTATION_BON = 19 << 19,
        REMISE_BR_P100 = 20 << 19,
        REMISE_CHEQ_CADEAU_NCOMPTABLE_P100 = 21 << 19,
        /// <summary>Espèces.</summary>
        ESPECE = 22 << 19,
        TypeEspece = ESPECE,
        RENDUBOURSE = 23 << 19,
        /// <summary>Ligne d'écart de chaque ticket.</summary>
        TypeEcart = 24 << 19,
        /// <summary>Frais de caisse : un ticket qui en porte est un ticket de frais (typevente 1).</summary>
        TypeFraisDeCaisse = 25 << 19,
        ModeRegTrappe = TypeFraisDeCaisse,
        Cheque = 26 << 19,
        Comptoir = 29 << 19,
        BonCadeau = 30 << 19,
        CPFidelite = 31 << 19,
        ArticleGratuit = 32 << 19,
        /// <summary>Paiement par carte prépayée (cpp) ; à la sauvegarde, une carte utilisable une fois se verrouille.</summary>
        PriseCPCartePlus = 33 << 19,
        CP_Recupere = PriseCPCartePlus,
        ChequeCadeau = PriseCPCartePlus,
        /// <summary>Vente ou recharge de carte prépayée (rpp) ; à la sauvegarde, la carte vendue est enregistrée.</summary>
        PriseCPCarteMoins = 34 << 19,
        CP_Vendue = PriseCPCarteMoins,
        MoyenDePaiementCarte = PriseCPCarteMoins,
        RemboursementTPE = 35 << 19,
        PreTicketRestaurantNominatif = 36 << 19,
        PreRémiseBanque = 37 << 19,
        /// <summary>Bon : Bon | CarteCadeaux | InfoCadeaux couvre le masque des types et COMPORTEMENT_CDEC.</summary>
        Bon = 127 << 19,
        CarteCadeaux = 128 << 19,
        /// <summary>Remise fidélité (ligne "rf").</summary>
        RemFid = COMPORTEMENT_CDEC | (40 << 19),
        remfid_util = RemFid,
        Fidelite = RemFid,
        /// <summary>Remise "ru".</summary>
        RemRu = COMPORTEMENT_CDEC | (41 << 19),
        RegiendRemiseEspece = COMPORTEMENT_CDEC | (42 << 19),
        RemiseSurBon = COMPORTEMENT_CDEC | (43 << 19),
        #endregion
    }
}
