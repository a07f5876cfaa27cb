using System;
using RepGestionBase;
using RepMetier;
using TemplateObjet;

namespace ralrifen_Clients
{
    /// <summary>
    /// Options d'un paramètre de cartes prépayées, enregistrées en XML dans cp_param.options.
    /// </summary>
    public class OptionCP : SerializableXml<OptionCP>
    {
        /// <summary>La carte se recharge.</summary>
        public bool Rechargeable;
        /// <summary>Une carte périmée reprend une validité à son utilisation.</summary>
        public bool RecalculValidite;
        /// <summary>Validité d'une carte, en mois depuis son départ ; 0 : sans fin.</summary>
        public int NbMoisValidite;
        /// <summary>Une recharge ne fait pas dépasser MaxValue.</summary>
        public bool ValeurMax;
        public decimal MaxValue;
        /// <summary>Une carte rechargeable périmée est vidée à son utilisation.</summary>
        public bool ResetMontantSiRechercheDatePerime;
        /// <summary>Une recharge ajoute P100 % de bonus, entre DateDebut (si ADateDebut) et DateFin (si ADateFin).</summary>
        public bool ActiverBonus;
        public decimal P100;
        public bool ADateDebut;
        public DateTime DateDebut;
        public bool ADateFin;
        public DateTime DateFin;
        /// <summary>La carte cadeau est verrouillée après sa première utilisation.</summary>
        public bool UtilisableUneFois;
        /// <summary>Les codes de ces cartes se reconnaissent à leur début, CodeDeReconnaissance.</summary>
        public bool CodePre;
        public string CodeDeReconnaissance;
    }

    /// <summary>
    /// Carte prépayée choisie à la caisse : son paramètre, sa valeur et son numéro si elle existe déjà.
    /// </summary>
    public class RetourCarteInterne
    {
        public long No_CP_Param;
        public decimal Valeur;
        public long? No_CP_Carte;
    }

    /// <summary>
    /// Paramètre de cartes prépayées (table cp_param) : le modèle d'article qui les vend, leurs options et les magasins
    /// où elles valent (cp_magasin).
    /// </summary>
    public class MetierCPParam
    {
        /// <summary>Table cp_param et ses magasins.</summary>
        internal class Ref_CP_Param : TRefTable
        {
            public Ref_CP_Param()
                : base("cp_param", TypeRW.Lecture)
            {
                EvConstruction += (sender, e) => new TClassTables(e.Parent, new TRefTable("cp_magasin", TypeRW.Lecture));
            }
        }

        private readonly TClassTable _CPParam;
        private OptionCP _OptionCP;

        /// <summary>Paramètre sur une ligne cp_param déjà lue.</summary>
        internal MetierCPParam(TClassTable CPParam)
        {
            _CPParam = CPParam;
        }

        public static MetierCPParam LoadFromCPParam(ContexteMetier ContexteMetier, long No_CP_Param)
        {
            TClassTable ligne = new TClassTable(null, new Ref_CP_Param(), new CMetier.ContexteCMetier());
            ligne.Read(ContexteMetier, new ChampWhere("cp_param", "cp_param.no_cp_param = " + No_CP_Param));
            return new MetierCPParam(ligne);
        }

        public long GetCPParamNoCPParam()
        {
            return (long)_CPParam["no_cp_param"];
        }

        public long GetCPParamNoCritMod()
        {
            return (long)_CPParam["no_critmod"];
        }

        public OptionCP OptionCP
        {
            get { return _OptionCP ?? (_OptionCP = OptionCP.LoadFromXML((string)_CPParam["options"]) ?? new OptionCP()); }
        }

        /// <summary>Les cartes de ce paramètre valent dans ce magasin.</summary>
        public bool IsMagasin(long No_Magasin)
        {
            foreach (TClassTable m in _CPParam.GetTables("cp_magasin"))
                if (Convert.ToInt64(m["no_magasin"]) == No_Magasin)
                    return true;
            return false;
        }
    }
}
