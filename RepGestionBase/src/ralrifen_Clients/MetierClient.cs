using System;
using System.Collections.Generic;
using Npgsql;
using RepGestionBase;
using RepMetier;

namespace ralrifen_Clients
{
    /// <summary>Accord du membre pour les mails (membre.flag, bit 1 : pas de mail).</summary>
    public enum TypeMailingMembre
    {
        MailingClientUnique = 0,
        MailingAucun = 1
    }

    /// <summary>Sexe d'un membre (membre.sexe).</summary>
    public enum TypeSexe
    {
        Inconnu = 0,
        Homme = 1,
        Femme = 2
    }

    /// <summary>
    /// Membre (table membre) avec sa famille (familleclient) et son adresse (adresses) : créé ou mis à jour.
    /// Un membre à qui un type de carte est donné reçoit une carte de ce type à sa sauvegarde.
    /// </summary>
    public class MetierClient : CMetier
    {
        private TClassTable _Membre;
        private long? _No_TypeCarte;

        public MetierClient()
        {
            EvMiseAjourVariable += (sender, e) =>
            {
                if (IsChanged())
                    _Membre["t_lastmodif"] = DateTime.UtcNow;
                if (IsCreation())
                    Famille["date_create"] = DateTime.Today;
            };
            EvApresSauvegardeAvantCommit += (sender, e) =>
            {
                if (_No_TypeCarte == null)
                    return;
                MetierCarteClient carte = new MetierCarteClient();
                carte.SetCarteClientDateEmit(DateTime.Today);
                carte.SetCarteClientNoTypeCarte(e.ContexteMetier, _No_TypeCarte.Value);
                carte.SetCarteClientNoMembre(GetMembreNoMembre());
                carte.Sauvegarde(e.ContexteMetier);
                _No_TypeCarte = null;
            };
        }

        protected override TClassTable[] NewClass(TClassTable Parent, ContexteCMetier ContexteCMetier)
        {
            _Membre = new TClassTable(Parent, new Ref_Membre(TypeRW.ReadWrite), ContexteCMetier);
            return new TClassTable[] { _Membre };
        }

        public override List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            return new List<int>();
        }

        /// <summary>
        /// Le membre de ce mail (sans la casse ; le premier créé s'il y en a plusieurs), d'une famille de ce magasin si
        /// un magasin est donné ; un membre nouveau s'il n'y en a pas.
        /// </summary>
        public static MetierClient LoadMail(ContexteMetier ContexteMetier, string Mail, long? No_Magasin = null)
        {
            MetierClient client = new MetierClient();
            List<long> membres = Requetes.Identifiants(ContexteMetier,
                "SELECT m.no_membre FROM membre AS m LEFT JOIN familleclient AS f ON (f.no_familleclient = m.no_familleclient) " +
                "WHERE lower(m.mail) = lower(@mail) AND (@magasin::bigint IS NULL OR f.no_magasin = @magasin) ORDER BY m.no_membre LIMIT 1",
                new NpgsqlParameter("mail", (Mail ?? "").Trim()),
                new NpgsqlParameter("magasin", NpgsqlTypes.NpgsqlDbType.Bigint) { Value = (object)No_Magasin ?? DBNull.Value });
            if (membres.Count > 0)
                client.Load(ContexteMetier, new ChampWhere("membre", "membre.no_membre = " + membres[0]));
            return client;
        }

        private TClassTable Famille
        {
            get { return _Membre.GetTable("familleclient"); }
        }

        private TClassTable Adresses
        {
            get { return _Membre.GetTable("adresses"); }
        }

        public long? GetMembreNoMembre()
        {
            return (long?)_Membre["no_membre"];
        }

        public void SetMembreIdent(string Ident) { _Membre["ident"] = Ident; }
        public void SetMembreNom(string Nom) { _Membre["nom"] = Nom; }
        public void SetMembrePrenom(string Prenom) { _Membre["prenom"] = Prenom; }
        public void SetMembreMail(string Mail) { _Membre["mail"] = Mail; }
        public void SetMembreMemo(string Memo) { _Membre["memo"] = Memo; }

        /// <summary>Le membre est le chef de sa famille.</summary>
        public void SetMembreChef(bool Chef) { _Membre["chef"] = Chef; }

        public void SetMembreTypeMailingMembre(TypeMailingMembre Type) { _Membre["flag"] = (int)Type; }

        /// <summary>Date de naissance en jour, mois et année (jj1, mm1, aa1).</summary>
        public void SetMembreDateDeNaissance(DateTime? Date)
        {
            _Membre["jj1"] = Date?.Day;
            _Membre["mm1"] = Date?.Month;
            _Membre["aa1"] = Date?.Year;
        }

        public void SetFamilleClientNoMagasin(long No_Magasin) { Famille["no_magasin"] = No_Magasin; }
        public void SetAdressesNoPays(long No_Pays) { Adresses["no_pays"] = No_Pays; }

        /// <summary>Type de la carte que le membre recevra à sa sauvegarde.</summary>
        public void SetNoTypeCarte(long No_TypeCarte) { _No_TypeCarte = No_TypeCarte; }
    }
}
