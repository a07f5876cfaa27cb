using RepGestionBase;
using RepMetier;

namespace evroBex
{
    public partial class MetierDebit : CMetier
    {
        #region Données du membre

        /// <summary>
        /// Bons du membre valables à la date de la journée, dans la monnaie du magasin.
        /// </summary>
        private ListeBons LoadListeBons(ContexteMetier ContexteMetier, long No_Membre)
        {
            return ListeBons.LoadFromMembre(ContexteMetier, No_Membre, _MetierJourneeVente.GetEntVteDateVte(), _MetierJourneeVente.GetNoMonnaies().Value);
        }

        /// <summary>
        /// Comptes du membre (avoirs, crédits, acomptes, arrhes, chèques différés).
        /// </summary>
        private EnComptes LoadEnComptes(ContexteMetier ContexteMetier, long No_Membre)
        {
            return EnComptes.LoadFromMembre(ContexteMetier, No_Membre, _MetierJourneeVente.GetEntVteDateVte());
        }

        /// <summary>
        /// Bons du membre de la carte du ticket (le panneau des bons de la caisse).
        /// </summary>
        public ListeBons LBons
        {
            get { lock (this) { return this._ListeBons; } }
        }

        /// <summary>
        /// Comptes du membre de la carte du ticket (le panneau des comptes de la caisse).
        /// </summary>
        public EnComptes LComptes
        {
            get { lock (this) { return this._EnComptes; } }
        }

        #endregion
    }
}
