/*
 * Maps each article model (no_critmod) to the service that sells it in ts_service, skipping
 * quarantined rows, and builds each service's business object only when first asked for.
 * GestionVente.Load must run first: it stores the context and fills the model-to-service map,
 * which IsService and GetMetierTicketService then read. GetMetierTicketService caches the objects
 * it loads, and one lock on _Services guards both dictionaries.
 */
using System.Collections.Generic;
using RepGestionBase;
using RepMetier;

namespace ralrifen_GestionStock.Metier.Vente
{
    /// <summary>
    /// Service vendu en caisse (table ts_service) : le modèle d'article qui le vend.
    /// </summary>
    public class MetierTicketService : CMetier
    {
        /// <summary>
        /// Services d'une journée de vente, par modèle d'article (hors quarantaine).
        /// </summary>
        public class GestionVente
        {
            private readonly Dictionary<long, long> _Services = new Dictionary<long, long>();
            /// <summary>
            /// Cache of loaded services keyed by model, filled only by GetMetierTicketService.
            /// </summary>
            private readonly Dictionary<long, MetierTicketService> _Metiers = new Dictionary<long, MetierTicketService>();
            private ContexteMetier _ContexteMetier;

            public void Load(ContexteMetier ContexteMetier)
            {
                _ContexteMetier = ContexteMetier;
                lock (_Services)
                {
                    // Both maps are emptied so a cached object cannot outlive a reload that
                    // changed the model's service.
                    _Services.Clear();
                    _Metiers.Clear();
                    ContexteMetier.SQLReader("SELECT no_critmod, no_ts_service FROM ts_service WHERE COALESCE(quarantaine, 0) = 0 ORDER BY no_ts_service", data =>
                    {
                        long critmod = data.DataReader.GetInt64(0);
                        // Rows come by ascending no_ts_service and later duplicates are skipped,
                        // so a model with services 12 and 9 keeps 9.
                        if (!_Services.ContainsKey(critmod))
                            _Services.Add(critmod, data.DataReader.GetInt64(1));
                    });
                }
            }

            public bool IsService(long No_CritMod)
            {
                lock (_Services)
                    return _Services.ContainsKey(No_CritMod);
            }

            /// <summary>Le service du modèle, lu à la première demande ; null si le modèle n'en vend pas.</summary>
            public MetierTicketService GetMetierTicketService(long No_CritMod)
            {
                lock (_Services)
                {
                    long no_service;
                    // Models absent from the map, including those with only quarantined services,
                    // give null.
                    if (!_Services.TryGetValue(No_CritMod, out no_service))
                        return null;
                    MetierTicketService metier;
                    if (!_Metiers.TryGetValue(No_CritMod, out metier))
                    {
                        metier = new MetierTicketService();
                        // Uses the context saved by the latest Load.
                        metier.Load(_ContexteMetier, new ChampWhere("ts_service", "ts_service.no_ts_service = " + no_service));
                        _Metiers.Add(No_CritMod, metier);
                    }
                    return metier;
                }
            }
        }

        protected override TClassTable[] NewClass(TClassTable Parent, ContexteCMetier ContexteCMetier)
        {
            return new TClassTable[] { new TClassTable(Parent, new TRefTable("ts_service"), ContexteCMetier) };
        }

        public override List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            return new List<int>();
        }
    }
}
