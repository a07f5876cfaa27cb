using System.Collections.Generic;
using Npgsql;
using RepGestionBase;
using RepMetier;

namespace ralrifen_Clients
{
    /// <summary>
    /// Facture d'une vente (table facture, rattachée à la ligne de vente par no_ligvte).
    /// </summary>
    public class MetierFacture : CMetier
    {
        private TClassTable _Facture;

        protected override TClassTable[] NewClass(TClassTable Parent, ContexteCMetier ContexteCMetier)
        {
            _Facture = new TClassTable(Parent, new TRefTable("facture"), ContexteCMetier);
            return new TClassTable[] { _Facture };
        }

        public override List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            return new List<int>();
        }

        /// <summary>La dernière facture non annulée de la ligne de vente (vide s'il n'y en a pas), pour la modifier.</summary>
        public static MetierFacture ModifyFromNoLigVte(ContexteMetier ContexteMetier, string No_LigVte)
        {
            MetierFacture facture = new MetierFacture();
            List<long> numeros = Requetes.Identifiants(ContexteMetier,
                "SELECT no_facture FROM facture WHERE no_ligvte = @l::bigint AND NOT COALESCE(annulation, false) ORDER BY no_facture DESC LIMIT 1",
                new NpgsqlParameter("l", No_LigVte));
            if (numeros.Count > 0)
                facture.Load(ContexteMetier, new ChampWhere("facture", "facture.no_facture = " + numeros[0]));
            return facture;
        }

        /// <summary>Numéro de la facture trouvée ; null s'il n'y en a pas.</summary>
        public long? GetFactureNoLastFacture()
        {
            return (long?)_Facture["no_facture"];
        }

        /// <summary>Marque la facture annulée et la sauvegarde.</summary>
        public void AnnulationFacture(ContexteMetier ContexteMetier, bool Reload)
        {
            _Facture["annulation"] = true;
            Sauvegarde(ContexteMetier, Reload);
        }
    }
}
