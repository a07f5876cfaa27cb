using System;
using System.Collections.Generic;

namespace evroBex
{
    /// <summary>
    /// Magasins, caisses et dates d'une mise à jour des ventes, et ce qu'elle fait de plus (dans les
    /// paramètres XML de la tâche).
    /// </summary>
    public class ParameCaisse
    {
        /// <summary>Ce qui corrige le stock resté négatif après la mise à jour.</summary>
        public enum TOptionAuto
        {
            Aucune,
            /// <summary>Des transferts depuis les magasins de ListMagasinTra qui ont du stock.</summary>
            Transfert,
            /// <summary>Un ajustement qui ramène le stock négatif à zéro.</summary>
            Ajustement,
            Les_Deux
        }

        /// <summary>Magasins mis à jour (no_magasin).</summary>
        public List<string> ListMagasin = new List<string>();
        /// <summary>Magasins qui peuvent donner du stock par transfert (code_magasin), par ordre de préférence.</summary>
        public List<int> ListMagasinTra = new List<int>();
        /// <summary>Toutes les caisses, sinon de CaisseDeb à CaisseFin.</summary>
        public bool AllCaisse = true;
        public string CaisseDeb = "0";
        public string CaisseFin = "0";
        public DateTime DateDeb = DateTime.Today;
        public DateTime DateFin = DateTime.Today;
        public TOptionAuto OptionAuto = TOptionAuto.Aucune;
        /// <summary>Sous-famille où passent les lignes dont le code est inconnu (vide : aucune).</summary>
        public string No_SousFamille = "";
        /// <summary>Clôture des journées ouvertes une fois mises à jour.</summary>
        public bool Cloture;
    }
}
