using System.Collections.Generic;
using RepGestionBase;
using RepMetier;

namespace ralrifen_GestionStock.Metier.Vente
{
    /// <summary>
    /// Suivi d'un service vendu (table ts_suivis, rattaché à la ligne de vente par no_detvte).
    /// </summary>
    public class MetierSuiviService : CMetier
    {
        private TClassTable _Suivi;

        protected override TClassTable[] NewClass(TClassTable Parent, ContexteCMetier ContexteCMetier)
        {
            _Suivi = new TClassTable(Parent, new TRefTable("ts_suivis"), ContexteCMetier);
            return new TClassTable[] { _Suivi };
        }

        public override List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            return new List<int>();
        }

        /// <summary>Le suivi de ce numéro (vide s'il n'existe pas).</summary>
        public static MetierSuiviService LoadFromSuiviService(ContexteMetier ContexteMetier, long No_TS_Suivis)
        {
            MetierSuiviService suivi = new MetierSuiviService();
            suivi.Load(ContexteMetier, new ChampWhere("ts_suivis", "ts_suivis.no_ts_suivis = " + No_TS_Suivis));
            return suivi;
        }

        public long? GetTSSuivieNoTSSuivis()
        {
            return (long?)_Suivi["no_ts_suivis"];
        }
    }
}
