using System;
using System.Collections.Generic;
using System.Globalization;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Compteurs d'une carte de fidélité après une vente (ou son annulation) : les compteurs de fidélité reçoivent
    /// ce que le ticket leur ajoute (négatif pour repartir de zéro ou pour annuler), les cumuls de la carte la
    /// vente, et la date de validité est recalculée quand le type de carte le demande.
    /// </summary>
    public class InstMajCarte : Instruction
    {
        public string No_Carte;

        #region Cumuls de la carte
        public int TotalArticle;
        public int TotalPassage;
        public decimal TotalVente;
        public DateTime Date_Vte;
        #endregion

        #region Compteurs de fidélité ajoutés par le ticket
        public int N_Point;
        public int N_Passage;
        public int N_Article;
        public decimal Vente;
        public decimal MontantCadeaux;
        #endregion

        #region Points flottants (ils expirent à la lecture, après NMoisPointFlottant mois)
        public bool PointFlottant;
        public int NMoisPointFlottant;
        #endregion

        #region Validité
        /// <summary>La date de validité change.</summary>
        public bool ModifDateValidite;
        /// <summary>Validité à date fixe : DateFix reportée d'année en année jusqu'après la vente ; sinon la vente plus NBJour jours.</summary>
        public bool IsDateFix;
        public int NBJour;
        public DateTime DateFix;
        /// <summary>La carte repart pour un nouveau cycle.</summary>
        public bool Reset;
        #endregion

        public InstMajCarte()
        {
            Table = "carte";
            TypeInstruction = TypeInstruction.Modifier;
        }

        public InstMajCarte(string No_Carte)
            : this()
        {
            this.No_Carte = No_Carte;
        }

        /// <summary>Nouvelle date de validité, ou null quand elle ne change pas.</summary>
        public DateTime? NouvelleDateValidite()
        {
            if (!ModifDateValidite)
                return null;
            if (!IsDateFix)
                return Date_Vte.Date.AddDays(NBJour);
            DateTime date = DateFix.Date.AddYears(1);
            while (date < Date_Vte.Date)
                date = date.AddYears(1);
            return date;
        }

        protected internal override string _SqlQuery()
        {
            List<string> sets = new List<string>
            {
                string.Format("n_point = COALESCE(n_point, 0) + {0}", Parametre(N_Point)),
                string.Format("n_passage = COALESCE(n_passage, 0) + {0}", Parametre(N_Passage)),
                string.Format("n_article = COALESCE(n_article, 0) + {0}", Parametre(N_Article)),
                string.Format("vente = COALESCE(vente, 0) + {0}", Parametre(Vente)),
                string.Format("montant_cadeaux = COALESCE(montant_cadeaux, 0) + {0}", Parametre(MontantCadeaux)),
                string.Format("total_article = COALESCE(total_article, 0) + {0}", Parametre(TotalArticle)),
                string.Format("total_passage = COALESCE(total_passage, 0) + {0}", Parametre(TotalPassage)),
                string.Format("total_vente = COALESCE(total_vente, 0) + {0}", Parametre(TotalVente))
            };
            if (TotalPassage > 0)
                sets.Add(string.Format("date_dernier_passage = {0}", Parametre(Date_Vte.Date)));
            DateTime? validite = NouvelleDateValidite();
            if (validite.HasValue)
                sets.Add(string.Format("date_validite = {0}", Parametre(validite.Value)));
            return string.Format("UPDATE carte SET {0} WHERE no_carte = {1}", string.Join(", ", sets),
                Parametre(Convert.ToInt64(No_Carte, CultureInfo.InvariantCulture)));
        }
    }
}
