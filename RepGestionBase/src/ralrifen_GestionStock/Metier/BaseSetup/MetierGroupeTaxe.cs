using System;
using System.Collections.Generic;
using System.Linq;
using Npgsql;
using RepGestionBase;

namespace ralrifen_GestionStock.Metier.BaseSetup
{
    /// <summary>
    /// Un groupe de taxes et ses taux par pays (tables groupe_taxe, taxe, tauxtaxe). Les taux sont des
    /// fractions (0.20) ; ordre 1 : la TVA, ordre 10 : la seconde taxe (fédérale).
    /// </summary>
    public class MetierGroupeTaxe
    {
        private const int OrdreTVA = 1;
        private const int OrdreFederale = 10;

        private class Taux
        {
            public long No_Pays;
            public int Ordre;
            public decimal Valeur;
            public DateTime? Date;
            public DateTime? DateDebut;
            public DateTime? DateFin;
        }

        private readonly List<Taux> _Taux = new List<Taux>();
        private int _CodeTVA;

        private MetierGroupeTaxe()
        {
        }

        /// <summary>Le groupe et les taux de ses taxes dans le pays.</summary>
        public static MetierGroupeTaxe LoadFromGroupeTaxe(ContexteMetier ContexteMetier, long No_Groupe_Taxe, long No_Pays, DateTime Date)
        {
            MetierGroupeTaxe groupe = new MetierGroupeTaxe();
            using (NpgsqlCommand cmd = ContexteMetier.CreateCommand("SELECT COALESCE(code_tva, 0) FROM groupe_taxe WHERE no_groupe_taxe = @g"))
            {
                cmd.Parameters.AddWithValue("g", No_Groupe_Taxe);
                object code = cmd.ExecuteScalar();
                if (code != null && !(code is DBNull))
                    groupe._CodeTVA = Convert.ToInt32(code);
            }
            using (NpgsqlCommand cmd = ContexteMetier.CreateCommand(
                "SELECT t.no_pays, t.ordre, tt.taux, tt.date, tt.date_debut, tt.date_fin FROM taxe AS t JOIN tauxtaxe AS tt ON(tt.no_taxe = t.no_taxe)" +
                " WHERE t.no_groupe_taxe = @g AND t.no_pays = @p AND t.quarantaine = 0 AND tt.quarantaine = 0"))
            {
                cmd.Parameters.AddWithValue("g", No_Groupe_Taxe);
                cmd.Parameters.AddWithValue("p", No_Pays);
                using (NpgsqlDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                        groupe._Taux.Add(new Taux
                        {
                            No_Pays = r.GetInt64(0),
                            Ordre = r.GetInt32(1),
                            Valeur = r.IsDBNull(2) ? 0 : r.GetDecimal(2),
                            Date = r.IsDBNull(3) ? (DateTime?)null : r.GetDateTime(3),
                            DateDebut = r.IsDBNull(4) ? (DateTime?)null : r.GetDateTime(4),
                            DateFin = r.IsDBNull(5) ? (DateTime?)null : r.GetDateTime(5)
                        });
            }
            return groupe;
        }

        /// <summary>
        /// Taux d'une taxe en vigueur à la date : parmi ceux dont la période contient la date, le plus
        /// récemment fixé ; 0 sans taux.
        /// </summary>
        private decimal TauxEnVigueur(long No_Pays, DateTime Date, int Ordre)
        {
            Taux t = _Taux
                .Where(x => x.No_Pays == No_Pays && x.Ordre == Ordre
                    && (x.DateDebut == null || x.DateDebut.Value.Date <= Date.Date)
                    && (x.DateFin == null || x.DateFin.Value.Date >= Date.Date))
                .OrderByDescending(x => x.Date ?? x.DateDebut ?? DateTime.MinValue)
                .FirstOrDefault();
            return t == null ? 0 : t.Valeur;
        }

        /// <summary>Montant avec la TVA du pays à la date (1 donne le coefficient, 1.2000 pour 20 %).</summary>
        public decimal CalculTTC(long No_Pays, DateTime Date, int Montant, int Decimales)
        {
            return Math.Round(Montant * (1 + TauxEnVigueur(No_Pays, Date, OrdreTVA)), Decimales, MidpointRounding.AwayFromZero);
        }

        /// <summary>Montant avec la seconde taxe du pays à la date (1 donne son coefficient).</summary>
        public decimal CalculFederale(long No_Pays, DateTime Date, int Montant, int Decimales)
        {
            return Math.Round(Montant * (1 + TauxEnVigueur(No_Pays, Date, OrdreFederale)), Decimales, MidpointRounding.AwayFromZero);
        }

        /// <summary>Code TVA du groupe, imprimé sur les tickets.</summary>
        public int GetGroupeTaxeCodeTVA()
        {
            return _CodeTVA;
        }
    }
}
