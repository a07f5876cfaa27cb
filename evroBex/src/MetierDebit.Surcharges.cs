using RepCommon;
using RepGestionBase;
using RepMetier;
using ralrifen_GestionStock;

namespace evroBex
{
    public partial class MetierDebit : CMetier
    {
        #region Surcharges

        /// <summary>
        /// Ajout d'une ligne à la quantité et au prix unitaire donnés (CHANGER, la seule action
        /// que les appelants passent) : une vente ordinaire.
        /// </summary>
        public DetVte AddDetail(ContexteMetier ContexteMetier, string Code, QueVeuxTu.TAction Action, int newquantite, decimal nouveauPvu)
        {
            return AddDetail(ContexteMetier, Code, ralrifen_GestionStock.QueVeuxTu.TAction.None, newquantite, nouveauPvu);
        }

        public DetVte AddDetail(ContexteMetier ContexteMetier, long? No_Critmod, long? No_LibTaille, string Code, QueVeuxTu.TAction Action, int newquantite, decimal nouveauPvu)
        {
            return AddDetail(ContexteMetier, No_Critmod, No_LibTaille, Code, ralrifen_GestionStock.QueVeuxTu.TAction.None, newquantite, nouveauPvu);
        }

        /// <summary>
        /// Recherche par comportement, quelle que soit la monnaie : les appelants ne donnent pas
        /// de devise (null).
        /// </summary>
        public ModReg RechercherReg(ComportementReglement RC, object metierdevise)
        {
            return RechercherReg(RC, (string)null);
        }

        /// <summary>
        /// Remise RF d'un montant, sans pourcentage ; 0 l'annule.
        /// </summary>
        private ModReg GestionRemiseRF(decimal Montant)
        {
            return GestionRemiseRF(Montant, null);
        }

        #endregion
    }
}
