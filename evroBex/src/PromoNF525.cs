using System;
using System.Collections.Generic;
using Npgsql;
using RepCommon;
using RepGestionBase;
using RepMetier;

namespace evroBex
{
    /// <summary>
    /// Promotions à code de la journée (soldeentete.code non vide) : le code est celui d'un mode de règlement
    /// (type_reg). Tant que le ticket en cours porte un règlement valide de ce type, les articles de la promotion
    /// prennent son prix quand il est plus bas que celui de la ligne ; sans ce règlement, la ligne reprend son
    /// prix et son statut d'avant. Les soldes et promotions sans code sont déjà appliqués à l'ajout des lignes.
    /// </summary>
    public class PromoNF525
    {
        private readonly MetierJourneeVente _MetierJourneeVente;
        private MetierDebit _MetierDebit;
        /// <summary>Code (type de règlement) : prix de chaque article.</summary>
        private readonly Dictionary<string, Dictionary<long, decimal>> _Prix = new Dictionary<string, Dictionary<long, decimal>>(StringComparer.OrdinalIgnoreCase);
        private bool _EnCours;

        public PromoNF525(MetierJourneeVente MetierJourneeVente)
        {
            _MetierJourneeVente = MetierJourneeVente;
        }

        /// <summary>Lit les prix des promotions à code du magasin de la journée, à sa date.</summary>
        public void Load(ContexteMetier ContexteMetier)
        {
            _Prix.Clear();
            using (NpgsqlCommand cmd = ContexteMetier.CreateCommand(
                "SELECT se.code, sp.no_article, returnsolde(sp.no_article, @d::date, NOT se.promotion, se.promotion, false, true, se.code)" +
                " FROM soldeprix AS sp JOIN soldemagasin AS sm ON(sm.no_soldemagasin = sp.no_soldemagasin) JOIN soldeentete AS se ON(se.no_soldeentete = sm.no_soldeentete)" +
                " WHERE se.code <> '' AND sm.no_magasin = @m AND se.quarantaine = 0 AND sm.quarantaine = 0 AND sp.quarantaine = 0"))
            {
                cmd.Parameters.AddWithValue("d", _MetierJourneeVente.GetEntVteDateVte().Date);
                cmd.Parameters.AddWithValue("m", _MetierJourneeVente.GetEntVteNoMagasin());
                using (NpgsqlDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        decimal prix = r.IsDBNull(2) ? 0 : r.GetDecimal(2);
                        if (prix <= 0)
                            continue;
                        string code = r.GetString(0).Trim();
                        Dictionary<long, decimal> articles;
                        if (!_Prix.TryGetValue(code, out articles))
                            _Prix.Add(code, articles = new Dictionary<long, decimal>());
                        long article = r.GetInt64(1);
                        decimal actuel;
                        if (!articles.TryGetValue(article, out actuel) || prix < actuel)
                            articles[article] = prix;
                    }
            }
        }

        /// <summary>Le ticket en cours de saisie (null quand aucun).</summary>
        public void SetDebit(MetierDebit MetierDebit)
        {
            _MetierDebit = MetierDebit;
        }

        /// <summary>Applique ou retire les prix des promotions à code selon les règlements du ticket.</summary>
        public void ValidePromo(bool modReg)
        {
            if (_MetierDebit == null || _Prix.Count == 0 || _EnCours)
                return;
            _EnCours = true;
            try
            {
                HashSet<string> codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (MetierDebit.ModReg reg in _MetierDebit.GetModRegs(true))
                    codes.Add(reg.Type_Reg);

                foreach (MetierDebit.DetVte detail in _MetierDebit.GetDetVtes())
                {
                    TClassTable ligne = detail._DetVte;
                    object article = ligne.GetTable("article")["no_article"];
                    decimal? prix = null;
                    if (article != null)
                        foreach (string code in codes)
                        {
                            Dictionary<long, decimal> articles;
                            decimal p;
                            if (_Prix.TryGetValue(code, out articles) && articles.TryGetValue((long)article, out p) && (prix == null || p < prix))
                                prix = p;
                        }

                    bool appliquee = ligne["promocode"] != null;
                    if (prix.HasValue)
                    {
                        if (!appliquee)
                        {
                            ligne["promoavant"] = detail.PVS;
                            ligne["promostatut"] = detail.Statut;
                        }
                        if (prix.Value < (decimal)ligne["promoavant"])
                        {
                            ligne["promocode"] = true;
                            if (detail.PVS != prix.Value)
                                detail.PVS = prix.Value;
                            detail.Statut = StatutVte.Promo;
                        }
                    }
                    else if (appliquee)
                    {
                        ligne["promocode"] = null;
                        detail.PVS = (decimal)ligne["promoavant"];
                        detail.Statut = (StatutVte)ligne["promostatut"];
                    }
                }
            }
            finally
            {
                _EnCours = false;
            }
        }
    }
}
