// Stands in for the loyalty web service that the till calls through ralrifen_Clients.FidelisaApi (its base URL is the
// user parameter FidelisaUrl, its key, if any, FidelisaCle sent as X-Api-Key). JSON over HTTP; customers, their
// points and their gains are kept in memory and answered from there; nothing is canned.
//
// Routes (written from FidelisaApi's calls; {client} is the customer_id, the member's number):
//   POST /customers                              the customer (customer_id, lastname, firstname, email, expired_at),
//                                                created or updated; its card ends at expired_at
//   GET  /customers/{client}                     the customer with its points and what was posted for them
//   GET  /customers/{client}/card                its card {customer_id, expired_at}; 404 for an unknown customer
//   GET  /customers/{client}/gains               {"gain": [...]}, the gains not yet consumed (empty for an unknown one)
//   POST /customers/{client}/gains               a gain for the customer (uuid, code, price, discount; a uuid is
//                                                made when none is given): how a tester gives a customer a gain
//   POST /customers/{client}/gains/{uuid}/consume  the gain is consumed; 404 if the customer has no such gain
//   POST /points                                 points for a customer (customer_id, card, points, comment), added
//                                                to its total; 404 {"error":"customer unknown"} for an unknown one
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace Stubs
{
    public sealed class FideliteStandIn : StandIn
    {
        /// <summary>A customer of the service: what was posted for it, its points, its gains.</summary>
        public class Client
        {
            public JsonObject Fiche;
            public int Points;
            public List<JsonObject> Mouvements = new List<JsonObject>();
            public List<JsonObject> Gains = new List<JsonObject>();
            public List<JsonObject> GainsConsommes = new List<JsonObject>();
        }

        private readonly object _Lock = new object();

        public Dictionary<string, Client> Clients { get; } = new Dictionary<string, Client>();
        /// <summary>Every call received, as "METHOD /path status".</summary>
        public List<string> Appels { get; } = new List<string>();

        public FideliteStandIn(int Port)
            : base(Port, "fidelite")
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
                Repondre(methode, chemin, corps, out statut, out reponse);
                string ligne = string.Format("{0} {1} {2}", methode, chemin, statut);
                Appels.Add(ligne);
                Journal?.WriteLine(ligne + (corps != "" ? " " + corps : "") + (statut >= 400 ? " -> " + reponse : ""));
            }
            Envoyer(Contexte, statut, reponse);
        }

        private static JsonObject Lire(string Corps)
        {
            try
            {
                return JsonNode.Parse(Corps) as JsonObject;
            }
            catch (System.Text.Json.JsonException)
            {
                return null;
            }
        }

        private static string Texte(JsonObject Objet, string Nom)
        {
            JsonNode n = Objet?[Nom];
            return n == null ? null : n.ToString();
        }

        private void Repondre(string Methode, string Chemin, string Corps, out int Statut, out string Reponse)
        {
            string[] s = Chemin.Trim('/').Split('/');
            for (int i = 0; i < s.Length; i++)
                s[i] = Uri.UnescapeDataString(s[i]);
            Statut = 200;
            Client client = null;
            if (s[0] == "customers" && s.Length > 1)
                Clients.TryGetValue(s[1], out client);

            if (Methode == "POST" && s.Length == 1 && (s[0] == "customers" || s[0] == "points"))
            {
                JsonObject objet = Lire(Corps);
                string id = Texte(objet, "customer_id");
                if (string.IsNullOrEmpty(id))
                {
                    Statut = 400;
                    Reponse = "{\"error\":\"customer_id missing\"}";
                    return;
                }
                if (s[0] == "customers")
                {
                    if (!Clients.TryGetValue(id, out client))
                        Clients[id] = client = new Client();
                    client.Fiche = objet;
                    Reponse = objet.ToJsonString();
                    return;
                }
                if (!Clients.TryGetValue(id, out client))
                {
                    Statut = 404;
                    Reponse = "{\"error\":\"customer unknown\"}";
                    return;
                }
                int points;
                int.TryParse(Texte(objet, "points"), out points);
                client.Points += points;
                client.Mouvements.Add(objet);
                Reponse = new JsonObject { ["customer_id"] = id, ["points"] = client.Points }.ToJsonString();
                return;
            }
            if (s[0] == "customers" && s.Length >= 2)
            {
                if (Methode == "GET" && s.Length == 2 && client != null)
                {
                    JsonObject r = (JsonObject)client.Fiche.DeepClone();
                    r["points"] = client.Points;
                    JsonArray mouvements = new JsonArray();
                    foreach (JsonObject m in client.Mouvements)
                        mouvements.Add(m.DeepClone());
                    r["history"] = mouvements;
                    JsonArray consommes = new JsonArray();
                    foreach (JsonObject g in client.GainsConsommes)
                        consommes.Add(g.DeepClone());
                    r["consumed"] = consommes;
                    Reponse = r.ToJsonString();
                    return;
                }
                if (Methode == "GET" && s.Length == 3 && s[2] == "card" && client != null)
                {
                    Reponse = new JsonObject { ["customer_id"] = s[1], ["expired_at"] = client.Fiche["expired_at"]?.DeepClone() }.ToJsonString();
                    return;
                }
                if (Methode == "GET" && s.Length == 3 && s[2] == "gains")
                {
                    JsonArray gains = new JsonArray();
                    if (client != null)
                        foreach (JsonObject g in client.Gains)
                            gains.Add(g.DeepClone());
                    Reponse = new JsonObject { ["gain"] = gains }.ToJsonString();
                    return;
                }
                if (Methode == "POST" && s.Length == 3 && s[2] == "gains" && client != null)
                {
                    JsonObject gain = Lire(Corps) ?? new JsonObject();
                    gain["customer_id"] = s[1];
                    if (string.IsNullOrEmpty(Texte(gain, "uuid")))
                        gain["uuid"] = Guid.NewGuid().ToString();
                    client.Gains.Add(gain);
                    Reponse = gain.ToJsonString();
                    return;
                }
                if (Methode == "POST" && s.Length == 5 && s[2] == "gains" && s[4] == "consume" && client != null)
                {
                    JsonObject gain = client.Gains.Find(g => Texte(g, "uuid") == s[3]);
                    if (gain != null)
                    {
                        client.Gains.Remove(gain);
                        client.GainsConsommes.Add(gain);
                        Reponse = gain.ToJsonString();
                        return;
                    }
                }
                if (client == null)
                {
                    Statut = 404;
                    Reponse = "{\"error\":\"customer unknown\"}";
                    return;
                }
            }
            Statut = 404;
            Reponse = "{\"error\":\"not found\"}";
        }
    }
}
