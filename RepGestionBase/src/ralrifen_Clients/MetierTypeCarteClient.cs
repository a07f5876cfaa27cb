using System;
using System.Collections.Generic;
using RepGestionBase;
using TemplateObjet;
using TemplateObjet.ParamsControl.TypeParametre;

namespace ralrifen_Clients
{
    #region Énumérations
    /// <summary>
    /// Action d'un type de carte. Plusieurs noms pour une même action : Fidelite garde en stock les points de ses cadeaux
    /// (STOCK) ; Point fait circuler des points, flottants compris (FLUX), vendables (FideliteActive) et dépensés en
    /// euros (Euro).
    /// </summary>
    public enum TypeCarte
    {
        NONE = 0,
        Fidelite = 1,
        STOCK = Fidelite,
        Point = 2,
        FLUX = Point,
        FideliteActive = Point,
        Euro = Point,
        Remise = 3,
        /// <summary>Carte dont les cadeaux se prennent sur le bon de la ligne de la carte.</summary>
        Suppression = 4
    }

    /// <summary>Renouvellement de la date de validité d'une carte.</summary>
    public enum Validite
    {
        Aucune = 0,
        /// <summary>Prolongée de NbJour à chaque vente.</summary>
        RenouvelableSurVente = 1,
        /// <summary>Date fixe.</summary>
        DateFix = 2,
        /// <summary>NbJour après l'émission.</summary>
        JourFix = 3
    }

    /// <summary>Compteur qui fait atteindre les paliers.</summary>
    public enum Declancheur
    {
        Aucun = 0,
        /// <summary>Articles de la carte et de la vente.</summary>
        Article = 1,
        /// <summary>Articles de la vente seule.</summary>
        Ninja = 2,
        /// <summary>Montant de la carte et de la vente.</summary>
        Vente = 3,
        /// <summary>Montant de la vente seule.</summary>
        VenteCompteurReset = 4,
        /// <summary>Passages.</summary>
        Passage = 5,
        Bon = 6
    }

    /// <summary>Avantage d'un palier de fidélité.</summary>
    public enum Avantage
    {
        Cadeaux = 0,
        Remise = 1,
        Bon = 2,
        BonIp = 3,
        Message = 4
    }
    #endregion

    #region Options d'un type de carte
    /// <summary>Options générales d'un type de carte.</summary>
    public class TOptionCarte
    {
        public TypeCarte ActionCarte;
        /// <summary>Les articles de la vente passent par le filtre DonneeFiltre (XML d'un FilterComponent).</summary>
        public bool Filtre;
        public string DonneeFiltre;
        /// <summary>Pas d'avantage quand la vente porte une remise de caisse.</summary>
        public bool SansRemise;
        /// <summary>Avec SansRemise : les remises "rb" ne comptent pas.</summary>
        public bool SansRB;
        /// <summary>Les articles inconnus comptent.</summary>
        public bool ArtErr;
        /// <summary>Les articles soldés ou en promotion ne comptent pas.</summary>
        public bool SansSolde;
        public Validite Validite;
        public int NbJour;
        public bool AutoModifValidite;
        public Arrondi Arrondi = new Arrondi();
    }

    /// <summary>Options des points d'un type de carte, vues de la sauvegarde d'une vente.</summary>
    public class TOptionPoint
    {
        /// <summary>Les points dépensés vident le solde de la carte.</summary>
        public bool ResetPoint;
        /// <summary>Les points gagnés sont flottants : ils expirent après NMoisPointFlottant mois.</summary>
        public bool PointFlottant;
        public int NMoisPointFlottant;
    }

    /// <summary>Options des points d'un type de carte.</summary>
    public class TPoint : TOptionPoint
    {
        /// <summary>Des articles peuvent être vendus en points.</summary>
        public bool VenteEnPoint;
        /// <summary>Points minimum d'une ligne vendue en points.</summary>
        public int CptMin;
        /// <summary>Points minimum de la carte pour vendre en points.</summary>
        public int PointMin;
        public Declancheur Declancheur;
        /// <summary>Paliers : [0] la valeur à atteindre, [1] les points donnés ; par valeur croissante.</summary>
        public List<decimal[]> Paliers = new List<decimal[]>();
        /// <summary>Au dernier palier, les points sont multipliés par le nombre de fois qu'il est atteint.</summary>
        public bool Repeat;
        /// <summary>La vente en cours ne compte pas pour atteindre un palier.</summary>
        public bool NoDebitEncours;
        /// <summary>Palier atteint : tous les compteurs de la carte repartent de zéro.</summary>
        public bool Reset;
        /// <summary>Le plus grand cadeau que les points permettent est posé sur la vente.</summary>
        public bool AffectationAuto;
        /// <summary>Ajouté au montant avant la recherche du palier.</summary>
        public decimal APoint;
        public Arrondi Arrondi = new Arrondi();

        public int NbPalier
        {
            get { return Paliers.Count; }
        }

        /// <summary>Indice du plus haut palier atteint par Valeur ; -1 si aucun.</summary>
        public int ReturnPalier(decimal Valeur)
        {
            return TFidelite.PalierAtteint(Paliers.ConvertAll(p => p[0]), Valeur);
        }
    }

    /// <summary>Options de fidélité (paliers et avantages) d'un type de carte.</summary>
    public class TFidelite
    {
        public Declancheur Declancheur;
        public Avantage Avantage;
        /// <summary>Valeurs à atteindre, par ordre croissant.</summary>
        public List<decimal> Paliers = new List<decimal>();
        /// <summary>Montant du cadeau de chaque palier (Avantage Cadeaux).</summary>
        public List<decimal> ListMontant = new List<decimal>();
        /// <summary>Pourcentage de chaque palier (Remise, Bon, BonIp).</summary>
        public List<decimal> ListPourcentage = new List<decimal>();
        /// <summary>Points de cadeaux de chaque palier (avec Cadeau).</summary>
        public List<decimal> PointCadeaux = new List<decimal>();
        public bool Repeat;
        public bool NoDebitEncours;
        /// <summary>Remise sur les seuls articles qui mènent au palier (Article).</summary>
        public bool CompteurStrict;
        /// <summary>Le palier donne des points de cadeaux.</summary>
        public bool Cadeau;
        public bool Reset;
        /// <summary>L'avantage est donné en bon en fin de vente.</summary>
        public bool Cheque;
        public string MessageTicket;
        public Arrondi Arrondi = new Arrondi();

        public int NbPalier
        {
            get { return Paliers.Count; }
        }

        /// <summary>Indice du plus haut palier atteint par Valeur ; -1 si aucun.</summary>
        public int ReturnPalier(decimal Valeur)
        {
            return PalierAtteint(Paliers, Valeur);
        }

        /// <summary>Indice du dernier seuil que Valeur atteint (seuils croissants) ; -1 si aucun.</summary>
        internal static int PalierAtteint(List<decimal> Seuils, decimal Valeur)
        {
            int retour = -1;
            for (int i = 0; i < Seuils.Count; i++)
                if (Valeur >= Seuils[i])
                    retour = i;
            return retour;
        }
    }

    /// <summary>Options de remise d'un type de carte (le pourcentage est celui de la carte).</summary>
    public class TRemise
    {
        public Arrondi Arrondi = new Arrondi();
    }

    /// <summary>
    /// Options d'un type de carte, enregistrées en XML dans typecarte.options, et les cadeaux que ses points donnent.
    /// </summary>
    public class OptionsTypeCarte : SerializableXml<OptionsTypeCarte>
    {
        public TOptionCarte OptionCarte = new TOptionCarte();
        public TFidelite OptionFidelite = new TFidelite();
        public TPoint OptionPoint = new TPoint();
        public TRemise OptionRemise = new TRemise();
        public List<MetierCarteClient.InfoCadeaux> Cadeaux = new List<MetierCarteClient.InfoCadeaux>();
    }
    #endregion

    /// <summary>
    /// Type de carte client (table typecarte) : ses options et les magasins où ses cartes valent (typecarte_magasin).
    /// </summary>
    public class MetierTypeCarteClient
    {
        private readonly OptionsTypeCarte _Options;
        private readonly HashSet<long> _Magasins = new HashSet<long>();

        private MetierTypeCarteClient(OptionsTypeCarte Options)
        {
            _Options = Options ?? new OptionsTypeCarte();
        }

        public static MetierTypeCarteClient LoadFromTypeCarteClient(ContexteMetier ContexteMetier, long No_TypeCarte)
        {
            string options = null;
            using (var cmd = ContexteMetier.CreateCommand("SELECT options FROM typecarte WHERE no_typecarte = @t"))
            {
                cmd.Parameters.AddWithValue("t", No_TypeCarte);
                object v = cmd.ExecuteScalar();
                options = v is string ? (string)v : null;
            }
            MetierTypeCarteClient type = new MetierTypeCarteClient(OptionsTypeCarte.LoadFromXML(options));
            using (var cmd = ContexteMetier.CreateCommand("SELECT no_magasin FROM typecarte_magasin WHERE no_typecarte = @t"))
            {
                cmd.Parameters.AddWithValue("t", No_TypeCarte);
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        type._Magasins.Add(r.GetInt64(0));
            }
            return type;
        }

        /// <summary>Les cartes de ce type valent dans ce magasin.</summary>
        public bool IsMagasin(long No_Magasin)
        {
            return _Magasins.Contains(No_Magasin);
        }

        public TOptionCarte GetOptionCarte()
        {
            return _Options.OptionCarte ?? (_Options.OptionCarte = new TOptionCarte());
        }

        public TFidelite GetOptionFidelite()
        {
            return _Options.OptionFidelite ?? (_Options.OptionFidelite = new TFidelite());
        }

        public TPoint GetOptionPoint()
        {
            return _Options.OptionPoint ?? (_Options.OptionPoint = new TPoint());
        }

        public TRemise GetOptionRemise()
        {
            return _Options.OptionRemise ?? (_Options.OptionRemise = new TRemise());
        }

        /// <summary>Cadeaux du type (des copies : l'appelant peut les changer).</summary>
        internal List<MetierCarteClient.InfoCadeaux> GetCadeaux()
        {
            List<MetierCarteClient.InfoCadeaux> l = new List<MetierCarteClient.InfoCadeaux>();
            if (_Options.Cadeaux != null)
                foreach (MetierCarteClient.InfoCadeaux c in _Options.Cadeaux)
                    l.Add(c.Copie());
            return l;
        }
    }
}
