using System;

namespace ralrifen_GestionStock.QueVeuxTu
{
    /// <summary>
    /// Ce que le caissier demande en ajoutant une ligne ou en démarquant un article. Chaque action est un
    /// bit ; quelques actions composées reprennent les bits de leurs parties.
    /// </summary>
    [Flags]
    public enum TAction
    {
        /// <summary>Vente simple.</summary>
        None = 0,
        taVente = None,
        /// <summary>Prix de solde suivant ou précédent de l'article.</summary>
        LivraisonPaye = 0x1,
        /// <summary>Prix de promotion suivant ou précédent de l'article.</summary>
        PayePromo = 0x2,
        /// <summary>Retour à prix nul.</summary>
        RetourAbsolu = 0x4,
        /// <summary>Ligne négative.</summary>
        OptionNegatifNoir = 0x8,
        /// <summary>Ligne négative d'un article défectueux.</summary>
        NegatifRouge = 0x10,
        /// <summary>Retour d'un article défectueux.</summary>
        OptionNegatifRouge = 0x20,
        /// <summary>Retour en échange.</summary>
        Echange = 0x40,
        /// <summary>Échange réglé en points.</summary>
        EchangePaye = 0x80,
        /// <summary>Article offert.</summary>
        OptionGratuit = 0x100,
        /// <summary>Article payé en points.</summary>
        VenteEnPoint = 0x200,
        /// <summary>Vente d'une carte prépayée interne.</summary>
        DepotCarte = 0x400,
        /// <summary>Défectueux rendu au prix de solde automatique.</summary>
        PaiementSoldeAuto = NegatifRouge | LivraisonPaye,
        /// <summary>Défectueux rendu au prix de promotion automatique.</summary>
        PaiementPromoAuto = NegatifRouge | PayePromo,

        #region Démarques d'une ligne
        Solde = 0x800,
        Promo = 0x1000,
        Defectueux = 0x2000,
        Vol = 0x4000,
        PercePoint = 0x8000,
        DestockageRapide = 0x10000,
        PercePointDestockageRapide = PercePoint | DestockageRapide
        #endregion
    }
}
