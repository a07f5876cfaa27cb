using System;
using Npgsql;
using RepGestionBase;

namespace ralrifen_GestionStock.Metier.BaseSetup
{
    /// <summary>
    /// Une monnaie et sa parité à une date (table parite : taux = unités de cette monnaie pour une unité
    /// de la monnaie de référence ; sans parité connue, 1).
    /// </summary>
    public class MetierMonnaiesParites
    {
        private readonly long _No_Monnaies;
        private readonly decimal _Taux;

        private MetierMonnaiesParites(long No_Monnaies, decimal Taux)
        {
            _No_Monnaies = No_Monnaies;
            _Taux = Taux;
        }

        /// <summary>La monnaie et sa dernière parité fixée au plus tard à la date.</summary>
        public static MetierMonnaiesParites LoadFromParite(ContexteMetier ContexteMetier, long No_Monnaies, DateTime Date)
        {
            using (NpgsqlCommand cmd = ContexteMetier.CreateCommand(
                "SELECT taux FROM parite WHERE no_monnaies = @m AND date_parite <= @d AND quarantaine = 0 AND taux > 0 ORDER BY date_parite DESC LIMIT 1"))
            {
                cmd.Parameters.AddWithValue("m", No_Monnaies);
                cmd.Parameters.AddWithValue("d", Date.Date);
                object taux = cmd.ExecuteScalar();
                return new MetierMonnaiesParites(No_Monnaies, taux == null || taux is DBNull ? 1m : Convert.ToDecimal(taux));
            }
        }

        public long GetPariteNoMonnaies()
        {
            return _No_Monnaies;
        }

        /// <summary>Montant exprimé dans la monnaie Depuis, converti dans cette monnaie et arrondi.</summary>
        public decimal ToConvert(decimal Montant, MetierMonnaiesParites Depuis, int Decimales)
        {
            return Math.Round(Montant * _Taux / Depuis._Taux, Decimales, MidpointRounding.AwayFromZero);
        }
    }
}
