// Stands in for the Splio data API (the marketing platform that lansaVex.TacheSplio exports to through
// lansaVex.SplioUI): stores, contacts, products and orders, JSON over HTTP with Basic authentication.
// Everything it is sent is kept in memory and answered from there; nothing is canned.
//
// Routes (written from SplioUI's calls):
//   GET /store/{extid}      POST /store      PUT /store/{extid}
//   GET /contact/{email}    POST /contact    PUT /contact/{email}   (the body's email may change the key)
//   GET /product/{extid}    POST /product
//   GET /order/{extid}      POST /order      PUT /order/{extid}
// A GET of an unknown object answers 404; a POST of an existing one 409; a PUT of an unknown one 404; a request
// without Basic credentials 401. An order whose customer (an e-mail) has no contact is refused:
// 400 {"error":"customer unknown"}.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace Stubs
{
    public sealed class SplioStandIn : StandIn
    {
        private readonly object _Lock = new object();

        public Dictionary<string, JsonObject> Magasins { get; } = new Dictionary<string, JsonObject>();
        public Dictionary<string, JsonObject> Contacts { get; } = new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, JsonObject> Produits { get; } = new Dictionary<string, JsonObject>();
        public Dictionary<string, JsonObject> Commandes { get; } = new Dictionary<string, JsonObject>();
        /// <summary>Every call received, as "METHOD /path status".</summary>
        public List<string> Appels { get; } = new List<string>();

        public SplioStandIn(int Port)
            : base(Port, "splio")
        {
        }

        protected override void Traiter(HttpListenerContext Contexte)
        {
            string methode = Contexte.Request.HttpMethod;
            string chemin = Contexte.Request.Url.AbsolutePath;
            string corps;
            using (StreamReader r = new StreamReader(Contexte.Request.InputStream, Encoding.UTF8))
                corps = r.ReadToEnd();
            int statut;
            string reponse;
            lock (_Lock)
            {
                if (!Authentifie(Contexte.Request.Headers["Authorization"]))
                {
                    statut = 401;
                    reponse = "{\"error\":\"authentication required\"}";
                }
                else
                {
                    Repondre(methode, chemin, corps, out statut, out reponse);
                }
                string ligne = string.Format("{0} {1} {2}", methode, chemin, statut);
                Appels.Add(ligne);
                Journal?.WriteLine(ligne + (statut >= 400 ? " " + reponse : ""));
            }
            Envoyer(Contexte, statut, reponse);
        }

        /// <summary>Basic credentials with a universe and a key.</summary>
        private static bool Authentifie(string Entete)
        {
            if (Entete == null || !Entete.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                return false;
            try
            {
                string[] parts = Encoding.UTF8.GetString(Convert.FromBase64String(Entete.Substring(6).Trim())).Split(':', 2);
                return parts.Length == 2 && parts[0] != "" && parts[1] != "";
            }
            catch (FormatException)
            {
                return false;
            }
        }

        private void Repondre(string Methode, string Chemin, string Corps, out int Statut, out string Reponse)
        {
            string[] segments = Chemin.Trim('/').Split('/', 2);
            string collection = segments[0];
            string cle = segments.Length > 1 ? Uri.UnescapeDataString(segments[1]) : null;
            Dictionary<string, JsonObject> objets;
            string champCle;
            switch (collection)
            {
                case "store": objets = Magasins; champCle = "extid"; break;
                case "contact": objets = Contacts; champCle = "email"; break;
                case "product": objets = Produits; champCle = "extid"; break;
                case "order": objets = Commandes; champCle = "extid"; break;
                default:
                    Statut = 404;
                    Reponse = "{\"error\":\"unknown route\"}";
                    return;
            }

            JsonObject objet;
            if (Methode == "GET" && cle != null)
            {
                Statut = objets.TryGetValue(cle, out objet) ? 200 : 404;
                Reponse = objet != null ? objet.ToJsonString() : "{\"error\":\"not found\"}";
                return;
            }
            if ((Methode == "POST" && cle == null) || (Methode == "PUT" && cle != null && collection != "product"))
            {
                try
                {
                    objet = JsonNode.Parse(Corps) as JsonObject;
                }
                catch (System.Text.Json.JsonException)
                {
                    objet = null;
                }
                string nouvelleCle = objet?[champCle]?.GetValue<string>();
                if (string.IsNullOrEmpty(nouvelleCle))
                {
                    Statut = 400;
                    Reponse = "{\"error\":\"" + champCle + " missing\"}";
                    return;
                }
                if (collection == "order")
                {
                    string client = objet["customer"]?.GetValue<string>();
                    if (client == null || !Contacts.ContainsKey(client))
                    {
                        Statut = 400;
                        Reponse = "{\"error\":\"customer unknown\"}";
                        return;
                    }
                }
                if (Methode == "POST")
                {
                    if (objets.ContainsKey(nouvelleCle))
                    {
                        Statut = 409;
                        Reponse = "{\"error\":\"already exists\"}";
                        return;
                    }
                }
                else
                {
                    if (!objets.ContainsKey(cle))
                    {
                        Statut = 404;
                        Reponse = "{\"error\":\"not found\"}";
                        return;
                    }
                    objets.Remove(cle);
                }
                objets[nouvelleCle] = objet;
                Statut = 200;
                Reponse = objet.ToJsonString();
                return;
            }
            Statut = 405;
            Reponse = "{\"error\":\"method not allowed\"}";
        }
    }
}
