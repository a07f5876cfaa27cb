using System;
using System.Collections.Generic;
using Npgsql;
using RepGestionBase;
using TemplateObjet;

namespace sydaZo.PrestaShop.LinkApi
{
    /// <summary>
    /// Ce que la synchronisation envoie en plus du stock (bits de PrestaShopSpecificConfiguration.Options).
    /// </summary>
    [Flags]
    public enum PrestaShopSyncOptions
    {
        /// <summary>Les promotions et soldes internet sont envoyés.</summary>
        SyncPromos = 1,
        /// <summary>Le prix d'achat HT est envoyé avec chaque article.</summary>
        SyncPrixAchat = 2,
        /// <summary>Les prix de vente restent ceux du site : ils ne sont pas envoyés.</summary>
        DontManagePrice = 4,
        /// <summary>Les quantités par entrepôt ne sont pas envoyées.</summary>
        NoStockSync = 8,
        /// <summary>Les codes EAN13 ne sont pas envoyés.</summary>
        NoEanAutoFromModeAndColor = 16
    }

    /// <summary>
    /// Quand un niveau (niveau1 à niveau4) est montré dans les déclinaisons d'un produit.
    /// </summary>
    public enum PrestaShopNiveauDetail
    {
        /// <summary>Dès qu'un article en a un (autre que « aucun »).</summary>
        Toujours,
        /// <summary>Quand les articles du produit n'ont pas tous le même.</summary>
        Automatique,
        /// <summary>Seulement quand, sans lui, deux articles du produit seraient pareils.</summary>
        SiNecessaire
    }

    /// <summary>
    /// Une sous-famille (sous_famille.no_sous_famille) où l'import range les lignes sans article.
    /// </summary>
    public class PrestaShopRFS
    {
        public long No;
    }

    /// <summary>
    /// Le mode de règlement (reglement.type_reg) d'un paiement du site ; Code est le nom du paiement sur le site, ou
    /// « remise_caisse » (remises et bons sans code) ou « voucher » (bons inconnus ici).
    /// </summary>
    public class PrestaShopReglement
    {
        public string Code;
        public string TypeReg;
    }

    /// <summary>
    /// Le groupe de règles de taxe du site (id_tax_rules_group) d'un groupe de taxe (groupe_taxe.no_groupe_taxe).
    /// </summary>
    public class PrestaShopGroupeTaxe
    {
        public long NoGroupeTaxe;
        public string IdTaxRulesGroup;
    }

    /// <summary>
    /// Ce qui est propre au module du site : son adresse, sa clé, et ce qui est envoyé.
    /// </summary>
    public class PrestaShopSpecificConfiguration
    {
        /// <summary>Adresse de la boutique (http://hôte/ ; un /api final est retiré).</summary>
        public string URL;
        /// <summary>Mot de passe de l'utilisateur « linkapi » du module.</summary>
        public string APIKey;
        public PrestaShopSyncOptions Options;
        /// <summary>Un réglage par niveau, niveau1 à niveau4.</summary>
        public PrestaShopNiveauDetail[] ParametrageNiveaux;
        /// <summary>Niveaux (1 à 4) qui font d'un modèle plusieurs produits ; vide : un produit par modèle.</summary>
        public int[] _ModeleDefinition;
        /// <summary>Date du membre envoyée comme anniversaire : 1, 2 ou 3 (colonnes jjN, mmN, aaN).</summary>
        public int CritAnniv = 1;
        public List<PrestaShopGroupeTaxe> GroupesTaxe = new List<PrestaShopGroupeTaxe>();

        /// <summary>
        /// Le groupe de règles de taxe du site pour ce groupe de taxe, null s'il n'est pas donné. Le second argument
        /// n'est pas lu.
        /// </summary>
        public string GetGroupeTaxeOnPrestaShop(long NoGroupeTaxe, bool Option)
        {
            foreach (PrestaShopGroupeTaxe groupe in GroupesTaxe)
            {
                if (groupe.NoGroupeTaxe == NoGroupeTaxe)
                {
                    return groupe.IdTaxRulesGroup;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Un site PrestaShop relié (ligne si_site n° NoSite), lu d'un fichier XML : le magasin et la caisse où ses commandes
    /// deviennent des ventes, les magasins dont le stock est envoyé, et les réglages du module.
    /// </summary>
    public class PrestaShopWebSiteConfiguration : SerializableXml<PrestaShopWebSiteConfiguration>
    {
        /// <summary>Mode de règlement pris à la place d'un paiement inconnu (« mode RG »).</summary>
        public const string TypeRegSubstitut = "rg";

        public long NoSite;
        /// <summary>Nom du site dans les libellés et les étiquettes des ventes importées.</summary>
        public string CodedNoSite;
        /// <summary>Magasin de référence : prix, articles publiés, ventes et nouveaux clients.</summary>
        public long NoMagasinRef;
        /// <summary>code_magasin du magasin de référence.</summary>
        public int CodeMagasinRef;
        /// <summary>no_pays du magasin de référence (taux de taxe, pays des nouveaux clients).</summary>
        public long NoPaysMagRef;
        /// <summary>Code ISO de ce pays (ex. FR).</summary>
        public string PaysMagRefISOCode;
        /// <summary>Caisse des ventes importées.</summary>
        public int CodeCaisse;
        /// <summary>Caissier des ventes importées (rev_user).</summary>
        public long NoVendeur;
        /// <summary>Type de carte des nouveaux clients.</summary>
        public long NoTypeCarte;
        /// <summary>Magasins dont le stock est envoyé (entrepôts du site).</summary>
        public List<long> NosMagasinStock = new List<long>();
        public PrestaShopRFS RFS_Divers;
        public PrestaShopRFS RFS_FraisDePort;
        public PrestaShopRFS RFS_Emballage;
        public List<PrestaShopReglement> Reglements = new List<PrestaShopReglement>();
        public PrestaShopSpecificConfiguration _SpecificConfig;

        /// <summary>
        /// Le mode de règlement (no_reglement) d'un paiement du site : celui du type_reg que Reglements lui donne ;
        /// sinon 0, ou avec ParDefaut le mode « rg ». Le lien passe Ecart à true pour la remise qui équilibre une
        /// commande : elle prend le même mode.
        /// </summary>
        public long GetNoReglementFor(ContexteMetier ctx, string Code, bool ParDefaut, bool Ecart = false)
        {
            long no = 0;
            foreach (PrestaShopReglement reglement in Reglements)
            {
                if (reglement.Code == Code)
                {
                    no = NoReglement(ctx, reglement.TypeReg);
                    break;
                }
            }
            if (no == 0 && ParDefaut)
            {
                no = NoReglement(ctx, TypeRegSubstitut);
            }
            return no;
        }

        private static long NoReglement(ContexteMetier ctx, string TypeReg)
        {
            using (NpgsqlCommand cmd = ctx.CreateCommand("SELECT no_reglement FROM reglement WHERE type_reg = @t"))
            {
                cmd.Parameters.AddWithValue("t", TypeReg ?? "");
                object no = cmd.ExecuteScalar();
                return no == null || no is DBNull ? 0 : Convert.ToInt64(no);
            }
        }
    }
}
