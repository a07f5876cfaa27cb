using System;
using System.Collections.Generic;
using Npgsql;
using RepGestionBase;
using RepMetier;

namespace ralrifen_Clients
{
    /// <summary>
    /// Carte prépayée interne (table cp_carte) : son code, son paramètre (cp_param), sa valeur, ses dates, vendue ou non.
    /// </summary>
    public class MetierCPCarte : CMetier
    {
        /// <summary>Table cp_carte, son code et son paramètre (lu seulement).</summary>
        public class Ref_CP_Carte : TRefTable
        {
            public Ref_CP_Carte(TypeRW TypeRW)
                : base("cp_carte", TypeRW)
            {
                EvConstruction += (sender, e) =>
                {
                    new TClassTable(e.Parent, new Ref_Code(TypeRW.ReadWrite));
                    new TClassTable(e.Parent, new MetierCPParam.Ref_CP_Param());
                    e.Parent.SetLecture("valeur", 0m);
                    e.Parent.SetLecture("vendue", false);
                    e.Parent.SetLecture("quarantaine", 0);
                };
            }
        }

        /// <summary>La ligne cp_carte.</summary>
        public TClassTable _CPCarte;
        private MetierCPParam _MetierCPParam;

        /// <summary>Nouvelle carte.</summary>
        public MetierCPCarte()
        {
            EvAvantSauvegardeBlock += (sender, e) =>
            {
                if (IsCreation())
                    Ref_Code.Attribuer(e.ContexteMetier, _CPCarte);
            };
        }

        /// <summary>Carte sur une ligne cp_carte déjà lue (celle d'un règlement).</summary>
        private MetierCPCarte(TClassTable CPCarte)
            : base(CPCarte)
        {
            _CPCarte = CPCarte;
        }

        protected override TClassTable[] NewClass(TClassTable Parent, ContexteCMetier ContexteCMetier)
        {
            _CPCarte = new TClassTable(Parent, new Ref_CP_Carte(TypeRW.ReadWrite), ContexteCMetier);
            return new TClassTable[] { _CPCarte };
        }

        public override List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            return new List<int>();
        }

        #region Lecture
        public static MetierCPCarte CreateCPCarte(TClassTable CPCarte)
        {
            return new MetierCPCarte(CPCarte);
        }

        /// <summary>La carte de ce numéro (vide si elle n'existe pas).</summary>
        public static MetierCPCarte LoadFromCPCarte(ContexteMetier ContexteMetier, long No_CP_Carte)
        {
            MetierCPCarte carte = new MetierCPCarte();
            carte.Load(ContexteMetier, new ChampWhere("cp_carte", "cp_carte.no_cp_carte = " + No_CP_Carte));
            return carte;
        }

        /// <summary>La carte de ce code (espaces et zéros de tête ignorés), vide si aucune.</summary>
        public static MetierCPCarte LoadFromCPCarte(ContexteMetier ContexteMetier, string Code)
        {
            List<long> numeros = Requetes.Identifiants(ContexteMetier,
                "SELECT cp.no_cp_carte FROM cp_carte AS cp JOIN code AS co ON (co.no_code = cp.no_code) WHERE ltrim(trim(co.code), '0') = @c ORDER BY cp.no_cp_carte LIMIT 1",
                new NpgsqlParameter("c", (Code ?? "").Trim().TrimStart('0')));
            return numeros.Count > 0 ? LoadFromCPCarte(ContexteMetier, numeros[0]) : new MetierCPCarte();
        }
        #endregion

        #region Carte
        public long? GetCPCarteNoCPCarte()
        {
            return (long?)_CPCarte["no_cp_carte"];
        }

        public string GetCodeCode()
        {
            return (string)_CPCarte.GetTable("code")["code"];
        }

        public long? GetCPCarteNoMembre()
        {
            return (long?)_CPCarte["no_membre"];
        }

        public void SetCPCarteNoMembre(long? No_Membre)
        {
            _CPCarte["no_membre"] = No_Membre;
        }

        public MetierCPParam MetierCPParam
        {
            get { return _MetierCPParam ?? (_MetierCPParam = new MetierCPParam(_CPCarte.GetTable("cp_param"))); }
        }

        public void SetMetierCPParam(MetierCPParam MetierCPParam)
        {
            _MetierCPParam = MetierCPParam;
            _CPCarte["no_cp_param"] = MetierCPParam.GetCPParamNoCPParam();
        }

        public decimal GetCPCarteValeur()
        {
            return (decimal)_CPCarte["valeur"];
        }

        public void SetCPCarteValeur(decimal Valeur)
        {
            _CPCarte["valeur"] = Valeur;
        }

        /// <summary>Valeur de la carte remise à ce montant (pas un ajout).</summary>
        public void SetCPCarteValeurAbsolue(decimal Valeur)
        {
            SetCPCarteValeur(Valeur);
        }

        /// <summary>
        /// La valeur n'est pas écrite par la sauvegarde : celle d'une carte vendue vient des règlements qui la portent.
        /// </summary>
        public void SauveMontantOFF()
        {
            _CPCarte.Comportement.Force(TypeRW.Read, "valeur");
        }

        public bool GetCPCarteVendue()
        {
            return (bool)_CPCarte["vendue"];
        }

        public void SetCPCarteVendue(bool Vendue)
        {
            _CPCarte["vendue"] = Vendue;
        }

        public void SetCPCarteDateEmit(DateTime Date)
        {
            _CPCarte["date_emis"] = Date.Date;
        }

        public DateTime GetCPCarteDateDepart()
        {
            return (DateTime)_CPCarte["date_depart"];
        }

        /// <summary>Départ de la carte ; sa validité en découle (options de son paramètre).</summary>
        public void SetCPCarteDateDepart(DateTime Date)
        {
            _CPCarte["date_depart"] = Date.Date;
            _CPCarte["date_validite"] = GetCalculDateValidite(Date);
        }

        public DateTime? GetCPCarteDateValidite()
        {
            return (DateTime?)_CPCarte["date_validite"];
        }

        /// <summary>Fin de validité d'une carte partant à cette date : NbMoisValidite mois plus tard ; null sans fin.</summary>
        public DateTime? GetCalculDateValidite(DateTime Date)
        {
            int mois = MetierCPParam.OptionCP.NbMoisValidite;
            return mois > 0 ? Date.Date.AddMonths(mois) : (DateTime?)null;
        }
        #endregion
    }
}
