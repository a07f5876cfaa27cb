using System;
using System.Collections.Generic;
using Npgsql;
using RepGestionBase;
using RepMetier;
using ralrifen_Systeme.Utilitaire.FidelisaApi;

namespace ralrifen_Clients
{
    /// <summary>
    /// Carte client (table carte) : son membre, son type, ses compteurs (points, passages, articles, ventes, cadeaux),
    /// son code, et, quand le service de fidélité est paramétré, sa carte et ses gains à ce service.
    /// </summary>
    public class MetierCarteClient : CMetier
    {
        #region Classes
        /// <summary>
        /// Cadeau d'une carte : un article (code_barre, ou modèle et taille), un montant ou un pourcentage (fraction),
        /// donné contre des points ou en bon (cheque).
        /// </summary>
        public class InfoCadeaux
        {
            public int Point;
            public string code_barre;
            public long? No_CritMod;
            public long? No_LibTaille;
            public decimal? Montant;
            public decimal? Pourcentage;
            public bool cheque;

            internal InfoCadeaux Copie()
            {
                return (InfoCadeaux)MemberwiseClone();
            }
        }

        /// <summary>Code d'une carte.</summary>
        public class CodeCarte
        {
            public string Code;
        }

        /// <summary>Table carte, son membre (lu seulement) et son code.</summary>
        private class Ref_Carte : TRefTable
        {
            public Ref_Carte(TypeRW TypeRW)
                : base("carte", TypeRW)
            {
                EvConstruction += (sender, e) =>
                {
                    new TClassTable(e.Parent, new Ref_Membre(TypeRW.Lecture));
                    new TClassTable(e.Parent, new Ref_Code(TypeRW.ReadWrite));
                    e.Parent.SetLecture("n_point", 0);
                    e.Parent.SetLecture("n_passage", 0);
                    e.Parent.SetLecture("n_article", 0);
                    e.Parent.SetLecture("vente", 0m);
                    e.Parent.SetLecture("montant_cadeaux", 0m);
                    e.Parent.SetLecture("p_remise", 0m);
                    e.Parent.SetLecture("quarantaine", 0);
                };
            }
        }
        #endregion

        #region Variables
        private TClassTable _Carte;
        private MetierTypeCarteClient _MetierTypeCarteClient;
        /// <summary>Points flottants de la carte hors quarantaine : (date de création, points).</summary>
        private readonly List<KeyValuePair<DateTime, int>> _PointsFlottants = new List<KeyValuePair<DateTime, int>>();
        #endregion

        #region Constructeurs
        /// <summary>Nouvelle carte.</summary>
        public MetierCarteClient()
        {
            EvAvantSauvegardeBlock += (sender, e) =>
            {
                if (IsCreation())
                {
                    Ref_Code.Attribuer(e.ContexteMetier, _Carte);
                    DateValiditeInitiale();
                }
            };
        }

        /// <summary>Carte sur une ligne carte déjà lue (celle d'une vente).</summary>
        public MetierCarteClient(ContexteMetier ContexteMetier, TClassTable CarteClient)
            : base(CarteClient)
        {
            _Carte = CarteClient;
            Completer(ContexteMetier, null);
        }

        protected override TClassTable[] NewClass(TClassTable Parent, ContexteCMetier ContexteCMetier)
        {
            _Carte = new TClassTable(Parent, new Ref_Carte(TypeRW.ReadWrite), ContexteCMetier);
            return new TClassTable[] { _Carte };
        }

        /// <summary>Référence de la table carte, avec son membre et son code, pour l'arbre d'un autre métier.</summary>
        public static TRefTable GetRefCarte(TypeRW TypeRW)
        {
            return new Ref_Carte(TypeRW);
        }

        public override List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            return new List<int>();
        }
        #endregion

        #region Lecture
        /// <summary>
        /// Cartes qui répondent à tous les critères donnés : famille du membre, membre, numéro, code (espaces et zéros de
        /// tête ignorés) ou mail du membre (sans la casse). Sans critère, aucune.
        /// </summary>
        public static List<MetierCarteClient> LoadFromCarteClient(ContexteMetier ContexteMetier, long? No_FamilleClient = null, long? No_Membre = null,
            long? No_Carte = null, string Code = null, string Mail = null)
        {
            List<string> conditions = new List<string>();
            List<NpgsqlParameter> parametres = new List<NpgsqlParameter>();
            if (No_FamilleClient != null)
            {
                conditions.Add("m.no_familleclient = @f");
                parametres.Add(new NpgsqlParameter("f", No_FamilleClient.Value));
            }
            if (No_Membre != null)
            {
                conditions.Add("c.no_membre = @m");
                parametres.Add(new NpgsqlParameter("m", No_Membre.Value));
            }
            if (No_Carte != null)
            {
                conditions.Add("c.no_carte = @n");
                parametres.Add(new NpgsqlParameter("n", No_Carte.Value));
            }
            if (Code != null)
            {
                conditions.Add("ltrim(trim(co.code), '0') = @c");
                parametres.Add(new NpgsqlParameter("c", Code.Trim().TrimStart('0')));
            }
            if (Mail != null)
            {
                conditions.Add("lower(m.mail) = lower(@mail)");
                parametres.Add(new NpgsqlParameter("mail", Mail.Trim()));
            }
            List<MetierCarteClient> cartes = new List<MetierCarteClient>();
            if (conditions.Count == 0)
                return cartes;
            List<long> numeros = Requetes.Identifiants(ContexteMetier,
                "SELECT DISTINCT c.no_carte FROM carte AS c LEFT JOIN membre AS m ON (m.no_membre = c.no_membre) LEFT JOIN code AS co ON (co.no_code = c.no_code) WHERE "
                + string.Join(" AND ", conditions) + " ORDER BY c.no_carte", parametres.ToArray());
            foreach (long numero in numeros)
                cartes.Add(LoadFromCarteClient(ContexteMetier, numero));
            return cartes;
        }

        /// <summary>La carte de ce numéro (vide si elle n'existe pas) ; son type peut être donné déjà lu.</summary>
        public static MetierCarteClient LoadFromCarteClient(ContexteMetier ContexteMetier, long No_Carte, MetierTypeCarteClient MetierTypeCarteClient = null)
        {
            MetierCarteClient carte = new MetierCarteClient();
            carte.Load(ContexteMetier, new ChampWhere("carte", "carte.no_carte = " + No_Carte));
            if (carte._Carte.IsPrimaryKey)
                carte.Completer(ContexteMetier, MetierTypeCarteClient);
            return carte;
        }

        /// <summary>Type de la carte, ses points flottants, puis sa carte et ses gains au service de fidélité.</summary>
        private void Completer(ContexteMetier ContexteMetier, MetierTypeCarteClient TypeCarte)
        {
            _MetierTypeCarteClient = TypeCarte;
            if (_MetierTypeCarteClient == null && _Carte["no_typecarte"] != null)
                _MetierTypeCarteClient = MetierTypeCarteClient.LoadFromTypeCarteClient(ContexteMetier, Convert.ToInt64(_Carte["no_typecarte"]));
            if (GetCarteClientNoCarte() != null)
            {
                using (NpgsqlCommand cmd = ContexteMetier.CreateCommand("SELECT datecreation, point FROM cartepointflottant WHERE no_carte = @c AND COALESCE(quarantaine, 0) = 0"))
                {
                    cmd.Parameters.AddWithValue("c", GetCarteClientNoCarte().Value);
                    using (NpgsqlDataReader r = cmd.ExecuteReader())
                        while (r.Read())
                            _PointsFlottants.Add(new KeyValuePair<DateTime, int>(r.GetDateTime(0), r.GetInt32(1)));
                }
            }
            if (IsMembre() && FidelisaApi.IsFidelisa(ContexteMetier.UserParams))
            {
                FidelisaApi api = new FidelisaApi(ContexteMetier, false);
                Card = api.GetCard(GetCarteClientNoMembre().Value);
                Gains = api.GetGains(Card != null && !string.IsNullOrEmpty(Card.customer_id) ? Card.customer_id : GetCarteClientNoMembre().Value.ToString());
            }
        }
        #endregion

        #region Carte
        public MetierTypeCarteClient MetierTypeCarteClient
        {
            get { return _MetierTypeCarteClient; }
        }

        /// <summary>Carte du client au service de fidélité (null sans ce service).</summary>
        public Card Card { get; private set; }

        /// <summary>Gains du client au service de fidélité (null sans ce service).</summary>
        public Gains Gains { get; private set; }

        /// <summary>La période de validité de la carte est finie et se renouvelle à cette vente (MiseAJourDate).</summary>
        public bool Reset { get; private set; }

        public long GetCarteNoCarte()
        {
            return GetCarteClientNoCarte() ?? 0;
        }

        public long? GetCarteClientNoCarte()
        {
            return (long?)_Carte["no_carte"];
        }

        public long? GetCarteClientNoMembre()
        {
            return (long?)_Carte["no_membre"];
        }

        public bool IsMembre()
        {
            return _Carte["no_membre"] != null;
        }

        public DateTime? GetCarteClientDateValidite()
        {
            return (DateTime?)_Carte["date_validite"];
        }

        public TypeQuarantaine GetCarteQuarantaine()
        {
            return (TypeQuarantaine)Convert.ToInt32(_Carte["quarantaine"]);
        }

        public List<CodeCarte> GetCodes()
        {
            List<CodeCarte> codes = new List<CodeCarte>();
            string code = (string)_Carte.GetTable("code")["code"];
            if (code != null)
                codes.Add(new CodeCarte { Code = code });
            return codes;
        }

        public int GetCarteClientNPoint()
        {
            return (int)_Carte["n_point"];
        }

        public int GetCarteClientNPassage()
        {
            return (int)_Carte["n_passage"];
        }

        public int GetCarteClientNArticle()
        {
            return (int)_Carte["n_article"];
        }

        public decimal GetCarteClientVente()
        {
            return (decimal)_Carte["vente"];
        }

        public decimal GetCarteClientMontantCadeaux()
        {
            return (decimal)_Carte["montant_cadeaux"];
        }

        /// <summary>Pourcentage de remise de la carte (en pour cent).</summary>
        public decimal GetCarteClientPRemise()
        {
            return (decimal)_Carte["p_remise"];
        }

        /// <summary>
        /// Points de la carte encore valables à la date : ses points (n_point, où une vente porte aussi les points qu'elle
        /// dépense) et ses points flottants des NMoisPointFlottant derniers mois (tous si 0), hors quarantaine.
        /// </summary>
        public int GetPointFlottantRestant(DateTime Date)
        {
            int mois = _MetierTypeCarteClient == null ? 0 : _MetierTypeCarteClient.GetOptionPoint().NMoisPointFlottant;
            int points = GetCarteClientNPoint();
            foreach (KeyValuePair<DateTime, int> p in _PointsFlottants)
                if (p.Key.Date <= Date.Date && (mois == 0 || p.Key.Date > Date.Date.AddMonths(-mois)))
                    points += p.Value;
            return points;
        }

        /// <summary>Cadeaux que le type de la carte propose.</summary>
        public List<InfoCadeaux> GetCadeaux()
        {
            return _MetierTypeCarteClient == null ? new List<InfoCadeaux>() : _MetierTypeCarteClient.GetCadeaux();
        }

        /// <summary>La carte vaut dans ce magasin à cette date : type du magasin, pas en quarantaine, pas périmée.</summary>
        public bool IsCarteValide(long No_Magasin, DateTime Date)
        {
            return _MetierTypeCarteClient != null && _MetierTypeCarteClient.IsMagasin(No_Magasin)
                && GetCarteQuarantaine() != TypeQuarantaine.Active
                && (GetCarteClientDateValidite() == null || GetCarteClientDateValidite().Value.Date >= Date.Date);
        }

        /// <summary>
        /// Met la carte à la date de la vente : vrai si elle sert dans ce magasin. Une carte périmée dont le type renouvelle
        /// la validité sert encore, avec Reset ; sinon elle ne sert pas.
        /// </summary>
        public bool MiseAJourDate(long No_Magasin, DateTime Date)
        {
            Reset = false;
            if (IsCarteValide(No_Magasin, Date))
                return true;
            if (_MetierTypeCarteClient == null || !_MetierTypeCarteClient.IsMagasin(No_Magasin) || GetCarteQuarantaine() == TypeQuarantaine.Active)
                return false;
            TOptionCarte option = _MetierTypeCarteClient.GetOptionCarte();
            Reset = option.Validite == Validite.RenouvelableSurVente || option.AutoModifValidite;
            return Reset;
        }
        #endregion

        #region Création
        public void SetCarteClientDateEmit(DateTime Date)
        {
            _Carte["date_emis"] = Date.Date;
        }

        public void SetCarteClientNoTypeCarte(ContexteMetier ContexteMetier, long No_TypeCarte)
        {
            _Carte["no_typecarte"] = No_TypeCarte;
            _MetierTypeCarteClient = MetierTypeCarteClient.LoadFromTypeCarteClient(ContexteMetier, No_TypeCarte);
        }

        public void SetCarteClientNoMembre(long? No_Membre)
        {
            _Carte["no_membre"] = No_Membre;
        }

        /// <summary>Une nouvelle carte d'un type à validité en jours vaut NbJour jours après son émission.</summary>
        private void DateValiditeInitiale()
        {
            if (_MetierTypeCarteClient == null || _Carte["date_validite"] != null || _Carte["date_emis"] == null)
                return;
            TOptionCarte option = _MetierTypeCarteClient.GetOptionCarte();
            if ((option.Validite == Validite.JourFix || option.Validite == Validite.RenouvelableSurVente) && option.NbJour > 0)
                _Carte["date_validite"] = ((DateTime)_Carte["date_emis"]).AddDays(option.NbJour);
        }
        #endregion

        #region Membre
        private TClassTable Membre
        {
            get { return _Carte.GetTable("membre"); }
        }

        private TClassTable Adresses
        {
            get { return Membre.GetTable("adresses"); }
        }

        public string GetMembreIdent() { return (string)Membre["ident"]; }
        public string GetMembreNom() { return (string)Membre["nom"]; }
        public string GetMembrePrenom() { return (string)Membre["prenom"]; }
        public string GetMembreTel1() { return (string)Membre["tel1"]; }
        public string GetMembreTel2() { return (string)Membre["tel2"]; }
        public string GetMembreMail1() { return (string)Membre["mail"]; }
        public string GetMembreAdresse1() { return (string)Adresses["adresse1"]; }
        public string GetMembreAdresse2() { return (string)Adresses["adresse2"]; }
        public string GetMembreAdresse3() { return (string)Adresses["adresse3"]; }
        public string GetMembreCodePostal() { return (string)Adresses["code_postal"]; }
        public string GetMembreVille() { return (string)Adresses["ville"]; }
        public string GetMembreProvince() { return (string)Adresses["province"]; }
        public string GetMembrePays() { return (string)Adresses.GetTable("pays")["pays"]; }

        public TypeSexe GetMembreSexe()
        {
            return (TypeSexe)Convert.ToInt32(Membre["sexe"] ?? 0);
        }

        /// <summary>Le membre a un mail.</summary>
        public bool IsMail
        {
            get { return !string.IsNullOrWhiteSpace(GetMembreMail1()); }
        }

        /// <summary>Le membre accepte les mails (null sans membre).</summary>
        public bool? GetMembreOkMail()
        {
            if (!IsMembre())
                return null;
            return (TypeMailingMembre)Convert.ToInt32(Membre["flag"]) == TypeMailingMembre.MailingClientUnique;
        }
        #endregion
    }
}
