using System;

namespace RepCommon
{
    /// <summary>
    /// Statut d'une ligne de vente (detvte.statutvte). Sans et Normal : vendue au prix, sans démarque.
    /// </summary>
    public enum StatutVte
    {
        Sans = 0,
        Normal = Sans,
        Solde = 1,
        Promo = 2,
        Retour = 3,
        EnPoint = 4,
        BonDeRemise = 5
    }

    /// <summary>
    /// Bits de ligvte.flag.
    /// </summary>
    [Flags]
    public enum DebitFlags
    {
        /// <summary>Débit en attente.</summary>
        EnAttente = 0x1
    }

    /// <summary>
    /// Opération portée par detvte.maj, vue de la vente.
    /// </summary>
    public enum OpMaj
    {
        Aucune = 0,
        /// <summary>Ligne supprimée : elle ne compte plus dans les quantités de l'article.</summary>
        Supprime = 4
    }
}

namespace RepCommon
{
    /// <summary>
    /// Type d'un modèle : les 4 bits bas de modele.flag.
    /// </summary>
    [Flags]
    public enum TypeModeles
    {
        Aucun = 0,
        /// <summary>Prestation de service (pas de stock) ; la valeur 1 est ArticleType.Serie.</summary>
        Service = 0x2
    }
}
