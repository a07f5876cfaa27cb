using System;
using System.Net;
using System.Net.Http;
using System.Text;
using RepGestionBase;
using TemplateObjet;
using TemplateObjet.ParamsControl;
using ralrifen_Systeme.Utilitaire.FidelisaApi;

namespace ralrifen_Clients
{
    /// <summary>
    /// Client du service de fidélité. Son adresse est le paramètre utilisateur FidelisaUrl (sans lui, IsFidelisa est faux
    /// et rien n'est appelé) ; le paramètre FidelisaCle, s'il est donné, part dans l'en-tête X-Api-Key.
    /// Échanges en JSON (UTF-8), le client étant désigné par son numéro de membre :
    /// <list type="bullet">
    /// <item>GET customers/{client}/card : la carte du client (Card), 404 s'il n'en a pas ;</item>
    /// <item>GET customers/{client}/gains : ses gains ({"gain": [Gain, ...]}) ;</item>
    /// <item>POST customers : le client (customer_id, lastname, firstname, email, expired_at) ;</item>
    /// <item>POST customers/{client}/gains/{uuid}/consume : le gain est consommé ;</item>
    /// <item>POST points : des points pour le client (customer_id, card, points, comment).</item>
    /// </list>
    /// La classe porte le nom de l'espace ralrifen_Systeme.Utilitaire.FidelisaApi (ses données) : elle ne peut donc pas
    /// y être, elle est ici, dans un espace que les fichiers de la vente importent.
    /// </summary>
    public class FidelisaApi
    {
        #region Variables
        private static readonly HttpClient _Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private readonly ContexteMetier _ContexteMetier;
        private readonly string _Url;
        private readonly string _Cle;
        /// <summary>Vrai : une réponse en erreur lève une exception ; faux : elle est journalisée et l'appel rend son défaut.</summary>
        private readonly bool _Exceptions;
        #endregion

        #region Échanges
        private class ClientFidelisa
        {
            public string customer_id;
            public string lastname;
            public string firstname;
            public string email;
            public DateTime? expired_at;
        }

        private class PointsFidelisa
        {
            public string customer_id;
            public string card;
            public int points;
            public string comment;
        }
        #endregion

        /// <summary>Le service de fidélité est paramétré pour cet utilisateur.</summary>
        public static bool IsFidelisa(IParamsValues UserParams)
        {
            return UserParams != null && UserParams.GetString("FidelisaUrl").Trim() != "";
        }

        public FidelisaApi(ContexteMetier ContexteMetier, bool Exceptions)
        {
            _ContexteMetier = ContexteMetier;
            _Url = ContexteMetier.UserParams.GetString("FidelisaUrl").Trim().TrimEnd('/') + "/";
            _Cle = ContexteMetier.UserParams.GetString("FidelisaCle").Trim();
            _Exceptions = Exceptions;
        }

        #region Appels
        /// <summary>Carte du client au service ; null s'il n'en a pas.</summary>
        public Card GetCard(long No_Membre)
        {
            return SerializableJSON<Card>.LoadFromJSON(Appel(HttpMethod.Get, string.Format("customers/{0}/card", No_Membre), null));
        }

        /// <summary>Gains du client ; null s'il n'en a pas.</summary>
        public Gains GetGains(string customer_id)
        {
            return SerializableJSON<Gains>.LoadFromJSON(Appel(HttpMethod.Get, string.Format("customers/{0}/gains", Uri.EscapeDataString(customer_id)), null));
        }

        /// <summary>Envoie le membre (nom, prénom, mail) et la date de fin de sa carte.</summary>
        public void PostClient(ContexteMetier ContexteMetier, long No_Membre, DateTime? expired_at)
        {
            ClientFidelisa client = new ClientFidelisa { customer_id = No_Membre.ToString(), expired_at = expired_at };
            using (var cmd = ContexteMetier.CreateCommand("SELECT nom, prenom, mail FROM membre WHERE no_membre = @m"))
            {
                cmd.Parameters.AddWithValue("m", No_Membre);
                using (var r = cmd.ExecuteReader())
                {
                    if (r.Read())
                    {
                        client.lastname = r.IsDBNull(0) ? "" : r.GetString(0);
                        client.firstname = r.IsDBNull(1) ? "" : r.GetString(1);
                        client.email = r.IsDBNull(2) ? "" : r.GetString(2);
                    }
                }
            }
            Appel(HttpMethod.Post, "customers", SerializableJSON<ClientFidelisa>.ToJSON(client));
        }

        public void ConsommationGain(string customer_id, string uuid)
        {
            Appel(HttpMethod.Post, string.Format("customers/{0}/gains/{1}/consume", Uri.EscapeDataString(customer_id), Uri.EscapeDataString(uuid)), "");
        }

        /// <summary>Envoie des points pour le membre de la carte ; vrai si le service les a pris.</summary>
        public bool PostPoint(ContexteMetier ContexteMetier, long No_Carte, int Points, string Commentaire)
        {
            object membre;
            using (var cmd = ContexteMetier.CreateCommand("SELECT no_membre FROM carte WHERE no_carte = @c"))
            {
                cmd.Parameters.AddWithValue("c", No_Carte);
                membre = cmd.ExecuteScalar();
            }
            PointsFidelisa points = new PointsFidelisa
            {
                customer_id = membre == null || membre is DBNull ? null : Convert.ToString(membre),
                card = No_Carte.ToString(),
                points = Points,
                comment = Commentaire
            };
            return Appel(HttpMethod.Post, "points", SerializableJSON<PointsFidelisa>.ToJSON(points)) != null;
        }

        /// <summary>
        /// Corps de la réponse ("" pour 404 : rien) ; null pour une erreur quand elle ne lève pas d'exception.
        /// </summary>
        private string Appel(HttpMethod Methode, string Chemin, string Corps)
        {
            try
            {
                using (HttpRequestMessage requete = new HttpRequestMessage(Methode, _Url + Chemin))
                {
                    if (_Cle != "")
                        requete.Headers.Add("X-Api-Key", _Cle);
                    if (Corps != null)
                        requete.Content = new StringContent(Corps, new UTF8Encoding(false), "application/json");
                    using (HttpResponseMessage reponse = _Http.Send(requete))
                    {
                        if (reponse.StatusCode == HttpStatusCode.NotFound && Methode == HttpMethod.Get)
                            return "";
                        string texte = reponse.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        if (!reponse.IsSuccessStatusCode)
                            throw new HttpRequestException(string.Format("Fidélisa {0} {1} : {2} {3}", Methode, Chemin, (int)reponse.StatusCode, texte), null, reponse.StatusCode);
                        return texte;
                    }
                }
            }
            catch (Exception e)
            {
                if (_Exceptions)
                    throw;
                _ContexteMetier.Logs.Warning(e, "Fidélisa {0} {1} : ", Methode, Chemin);
                return null;
            }
        }
        #endregion
    }
}
