using System;
using System.Globalization;

namespace RepCommon
{
    /// <summary>
    /// Type d'un ticket (ligvte.typevente).
    /// </summary>
    public enum TypeDebit
    {
        Vente = 0,
        /// <summary>Ticket d'opération de caisse (frais de caisse, rendu de monnaie), sans article.</summary>
        TypeFlash = 1,
        /// <summary>Ticket d'annulation d'un autre ticket.</summary>
        TypeAnnulation = 2
    }

    /// <summary>
    /// État d'intégration d'une ligne vendue dans le stock (detvte.maj) ; 0 : pas encore intégrée.
    /// </summary>
    public static class TypeMaj
    {
        /// <summary>Vente sans article (sans code) : pas de sortie de stock.</summary>
        public const int RFS = 1;
        /// <summary>Intégrée dans le stock de l'article.</summary>
        public const int Integree = 2;
        /// <summary>Code inconnu sur un ticket annulé : laissée au bon à préparer.</summary>
        public const int BonAPrepare = 3;
    }

    /// <summary>
    /// Type d'article : les 4 bits bas de modele.flag.
    /// </summary>
    public enum ArticleType
    {
        /// <summary>Article suivi en série : une vente au-delà du stock passe le manque en qlv.</summary>
        Serie = 1
    }

    /// <summary>
    /// État d'une commande ou réservation client (si_entcdecli.etat).
    /// </summary>
    public enum TypeEtat
    {
        Partiel = 1,
        Complet = 2
    }

    /// <summary>
    /// Système de mesure d'un produit vendu à la mesure (libelleproduit.unite).
    /// </summary>
    public enum SystemeMetrique
    {
        Aucun = 0,
        Unite = 1
    }

    /// <summary>
    /// Document réimprimé (duplicata.type_impression) ; son nom est écrit dans l'archive AR-7121.
    /// </summary>
    public enum TypeDocumment
    {
        Ticket = 0,
        Facture = 1
    }

    /// <summary>
    /// Quantités exprimées dans le système de mesure du produit.
    /// </summary>
    public static class ConvertionMetrique
    {
        /// <summary>Quantité vendue multipliée par la taille de vente (contenance d'une unité vendue).</summary>
        public static string Qte(SystemeMetrique Systeme, decimal Qte, int TailleEnVente)
        {
            return (Qte * TailleEnVente).ToString(CultureInfo.InvariantCulture);
        }

        public static string SymboleMetrique(SystemeMetrique Systeme)
        {
            switch (Systeme)
            {
                case SystemeMetrique.Unite:
                    return "u";
                default:
                    return "";
            }
        }
    }

    /// <summary>
    /// Conditions SQL sur la table code.
    /// </summary>
    public static class ConditionCode
    {
        /// <summary>Les codes d'articles : types 0 (référence), 1 (EAN) et 2.</summary>
        public static string RetourWhereArticle(string Alias)
        {
            return string.Format("{0}.type IN (0, 1, 2)", Alias);
        }
    }
}
