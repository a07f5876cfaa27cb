using System;
using System.Collections.Generic;
using RepCommon;
using RepGestionBase;
using RepGestionBase.Replication;
using RepMetier;
using TemplateObjet;
using TemplateObjet.ParamsControl.TypeParametre;
using ralrifen_Clients;

namespace ralrifen_GestionStock.Metier.Vente
{
    /// <summary>
    /// Bon (table bon) : avoir, bon d'achat, crédit, bon de fidélité ou chèque cadeau, d'un montant ou d'un pourcentage
    /// (une fraction dans bon.pourcentage), avec son code, pris en paiement ou émis par un règlement.
    /// <para>
    /// Chaque type de bon a son type de règlement : un règlement de ce type sans le bit Negative reprend un bon, sans le
    /// bit Positive en émet un ; les types « non comptables » donnent faux, les autres vrai.
    /// </para>
    /// </summary>
    public class MetierBon : CMetier
    {
        #region Types
        private static readonly Dictionary<TType_Bon, ComportementReglement> _TypesReglement = new Dictionary<TType_Bon, ComportementReglement>
        {
            { TType_Bon.AV, ComportementReglement.COMPORTEMENT_RETOUR_BON },
            { TType_Bon.BA, ComportementReglement.COMPORTEMENT_RETOUR_BON_NCOMPTABLE },
            { TType_Bon.CT, ComportementReglement.COMPORTEMENT_CREDIT_PRESENTATION_BON },
            { TType_Bon.CH, ComportementReglement.REMISE_CHEQ_CADEAU_R },
            { TType_Bon.FD, ComportementReglement.REMISE_CHEQ_CADEAU_NCOMPTABLE_R }
        };

        /// <summary>Type de règlement d'un bon en pourcentage.</summary>
        private const ComportementReglement ReglementPourcentage = ComportementReglement.REMISE_BR_P100;

        /// <summary>Vrai : type de règlement comptable d'un bon ; faux : non comptable ; null : pas un type de bon.</summary>
        private static bool? TypeBon(ComportementReglement ComportementReglement)
        {
            ComportementReglement type = ComportementReglement & ComportementReglement.MaskTypeComportementReglement;
            if (type == ReglementPourcentage)
                return true;
            if (type == ComportementReglement.REMISE_CHEQ_CADEAU_NCOMPTABLE_P100)
                return false;
            foreach (ComportementReglement t in _TypesReglement.Values)
                if (t == type)
                    return type != ComportementReglement.COMPORTEMENT_RETOUR_BON_NCOMPTABLE && type != ComportementReglement.REMISE_CHEQ_CADEAU_NCOMPTABLE_R;
            return null;
        }

        /// <summary>Non null si le règlement reprend un bon.</summary>
        public static bool? GetTypeBonRetour(ComportementReglement ComportementReglement)
        {
            return (ComportementReglement & ComportementReglement.Negative) == 0 ? TypeBon(ComportementReglement) : null;
        }

        /// <summary>Non null si le règlement émet un bon.</summary>
        public static bool? GetTypeBonEmission(ComportementReglement ComportementReglement)
        {
            return (ComportementReglement & ComportementReglement.Positive) == 0 ? TypeBon(ComportementReglement) : null;
        }
        #endregion

        #region Arbre
        /// <summary>Table bon (sous un alias) et son code.</summary>
        private class Ref_Bon : TRefTable
        {
            public Ref_Bon(string Alias, TypeRW TypeRW)
                : base("bon", Alias)
            {
                this.TypeRW = TypeRW;
                EvConstruction += (sender, e) =>
                {
                    new TClassTable(e.Parent, new Ref_Code(TypeRW.ReadWrite));
                    e.Parent.SetLecture("montant", 0m);
                    e.Parent.SetLecture("flag", 0);
                    e.Parent.SetLecture("n_retour", 0);
                    e.Parent.SetLecture("quarantaine", 0);
                };
            }
        }

        private TClassTable _Bon;

        /// <summary>Nouveau bon.</summary>
        public MetierBon()
        {
            EvAvantSauvegardeBlock += (sender, e) =>
            {
                if (IsCreation())
                    Ref_Code.Attribuer(e.ContexteMetier, _Bon);
            };
        }

        /// <summary>Bon sur une ligne bon déjà dans un autre arbre.</summary>
        private MetierBon(TClassTable Bon)
            : base(Bon)
        {
            _Bon = Bon;
        }

        protected override TClassTable[] NewClass(TClassTable Parent, ContexteCMetier ContexteCMetier)
        {
            _Bon = new TClassTable(Parent, new Ref_Bon("bon", TypeRW.ReadWrite), ContexteCMetier);
            return new TClassTable[] { _Bon };
        }

        public override List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            return new List<int>();
        }

        /// <summary>
        /// Déclare sous Parent la table mère bon de cet alias (clé no_bon de Parent). Elle part en Modification :
        /// un règlement qui émet un bon la remplace par un bon nouveau.
        /// </summary>
        public static void AddRefBon(TClassTable Parent, string Alias, TypeRW TypeRW)
        {
            new TClassTable(Parent, new Ref_Bon(Alias, TypeRW)).TypeRW = TypeRW.Modification;
        }

        public static MetierBon CreateBon(TClassTable Bon)
        {
            return new MetierBon(Bon);
        }

        /// <summary>Le bon de ce numéro (vide s'il n'existe pas).</summary>
        public static MetierBon LoadFromBon(ContexteMetier ContexteMetier, long No_Bon)
        {
            MetierBon bon = new MetierBon();
            bon.Load(ContexteMetier, new ChampWhere("bon", "bon.no_bon = " + No_Bon));
            return bon;
        }
        #endregion

        #region Lecture
        public long? GetBonNoBon() { return (long?)_Bon["no_bon"]; }
        public string GetBonCode() { return (string)_Bon.GetTable("code")["code"]; }
        public TType_Bon GetBonTypeBon() { return (TType_Bon)Convert.ToInt32(_Bon["type_bon"] ?? 0); }
        public int GetBonFlag() { return (int)_Bon["flag"]; }
        public DateTime GetBonDateEmis() { return (DateTime)_Bon["date_emis"]; }
        public DateTime? GetBonDateValidite() { return (DateTime?)_Bon["date_validite"]; }
        public long GetBonNoMonnaies() { return Convert.ToInt64(_Bon["no_monnaies"] ?? 0L); }
        public long? GetBonNoMembre() { return (long?)_Bon["no_membre"]; }
        public long? GetBonNoModReg() { return (long?)_Bon["no_modreg"]; }
        public long? GetBonNoSiEntCdeCli() { return (long?)_Bon["no_si_entcdecli"]; }
        public int GetBonNRetour() { return (int)_Bon["n_retour"]; }
        public TypeQuarantaine GetBonQuarantaine() { return (TypeQuarantaine)(int)_Bon["quarantaine"]; }
        public decimal GetBonMontant() { return (decimal)_Bon["montant"]; }

        /// <summary>Le bon vaut un pourcentage.</summary>
        public bool IsPourcentage()
        {
            return _Bon["pourcentage"] != null && (decimal)_Bon["pourcentage"] != 0m;
        }

        /// <summary>Pourcentage du bon, en pour cent (null pour un bon d'un montant).</summary>
        public decimal? GetBonP100()
        {
            return _Bon["pourcentage"] == null ? (decimal?)null : (decimal)_Bon["pourcentage"] * 100m;
        }

        /// <summary>Type de règlement qui reprend ce bon.</summary>
        public ComportementReglement GetTypeReglementBon()
        {
            ComportementReglement type;
            if (IsPourcentage())
                return ReglementPourcentage;
            return _TypesReglement.TryGetValue(GetBonTypeBon(), out type) ? type : ComportementReglement.COMPORTEMENT_RETOUR_BON;
        }

        /// <summary>Valeur du bon sur un total : son pourcentage du total, arrondi ; ou son montant.</summary>
        public decimal GetBonMontant(decimal Total, Arrondi Arrondi, int Decimales)
        {
            return IsPourcentage() ? Arrondi.Round(Total * (decimal)_Bon["pourcentage"], Decimales) : GetBonMontant();
        }

        /// <summary>
        /// Part de ce bon sur la vente : rien si le total à partager (TotalRestant) n'atteint pas SeuilRb ; sinon sa valeur
        /// sur TotalAvantCalcul, bornée, pour un bon sécable, à ce qui reste à partager (TotalDivisible), que la part diminue.
        /// </summary>
        public decimal GetMontant(decimal TotalAvantCalcul, ref decimal TotalDivisible, decimal TotalRestant, Arrondi Arrondi, int Decimales, bool NonSecable, decimal SeuilRb)
        {
            if (TotalRestant < SeuilRb)
                return 0m;
            decimal part = GetBonMontant(TotalAvantCalcul, Arrondi, Decimales);
            if (!NonSecable)
                part = Math.Min(part, Math.Max(TotalDivisible, 0m));
            TotalDivisible -= part;
            return part;
        }
        #endregion

        #region Écriture
        public void SetBonDateEmis(ContexteMetier ContexteMetier, DateTime Date) { _Bon["date_emis"] = Date.Date; }
        public void SetBonDateValidite(DateTime Date) { _Bon["date_validite"] = Date.Date; }
        public void SetBonNoMonnaies(long? No_Monnaies) { _Bon["no_monnaies"] = No_Monnaies; }
        public void SetBonMontant(decimal Montant) { _Bon["montant"] = Montant; }
        public void SetBonLibelle(string Libelle) { _Bon["libelle"] = Libelle; }
        public void SetBonFlag(int Flag) { _Bon["flag"] = Flag; }
        public void SetBonNoMembre(long? No_Membre) { _Bon["no_membre"] = No_Membre; }
        public void SetBonNoSiEntCdeCli(long? No_SiEntCdeCli) { _Bon["no_si_entcdecli"] = No_SiEntCdeCli; }

        /// <summary>Pourcentage en fraction (0,1 pour 10 %).</summary>
        public void SetBonPourcentage(decimal Pourcentage) { _Bon["pourcentage"] = Pourcentage; }

        /// <summary>Pourcentage en pour cent.</summary>
        public void SetBonP100(decimal P100) { SetBonPourcentage(P100 / 100m); }

        public void SetBonTypeBon(ContexteMetier ContexteMetier, TType_Bon Type) { _Bon["type_bon"] = (int)Type; }

        /// <summary>Type du bon qu'émet un règlement de ce type.</summary>
        public void SetBonTypeBon(ContexteMetier ContexteMetier, ComportementReglement ComportementReglement)
        {
            ComportementReglement type = ComportementReglement & ComportementReglement.MaskTypeComportementReglement;
            TType_Bon typeBon = type == ReglementPourcentage || type == ComportementReglement.REMISE_CHEQ_CADEAU_NCOMPTABLE_P100 ? TType_Bon.BA : TType_Bon.AV;
            foreach (KeyValuePair<TType_Bon, ComportementReglement> t in _TypesReglement)
                if (t.Value == type)
                    typeBon = t.Key;
            SetBonTypeBon(ContexteMetier, typeBon);
        }

        /// <summary>Ligne de vente du bon, donnée par son champ magique (lu une fois la vente écrite).</summary>
        public void SetBonNoLigVte(MagicField NoLigVte)
        {
            if (!NoLigVte.EstVide)
                _Bon["no_ligvte"] = Convert.ToInt64(NoLigVte.Value);
        }
        #endregion
    }
}
