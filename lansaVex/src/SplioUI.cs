/*
 * Talks to the Splio REST API for stores, contacts, products and orders. Each public method builds
 * a path from a resource name and a key escaped by Cle, turns objects into JSON with
 * SerializableJSON, and goes through Appel. Appel adds the base address and HTTP Basic credentials
 * taken from the CronArgsSplio given to the constructor. Contacts carry the address they were read
 * under, which lets SetContact choose between an update (PUT) and a creation (POST). All instances
 * share one static HttpClient.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using TemplateObjet;

namespace lansaVex
{
    /// <summary>
    /// Client de l'API Splio : magasins, contacts, produits et commandes, en JSON, authentifié en HTTP Basic
    /// (univers, clé). Une lecture d'un objet absent (404) rend null ; toute autre erreur HTTP lève une WebException.
    /// </summary>
    public class SplioUI
    {
        #region Objets échangés
        /// <summary>Champ libre d'un objet : nom et valeur.</summary>
        public class fields
        {
            public string name;
            public string value;
        }

        /// <summary>Liste de diffusion d'un contact.</summary>
        public class lists
        {
            public string id;

            public lists(string id)
            {
                this.id = id;
            }
        }

        public class Store
        {
            public string extid;
            public string name;
            public fields[] fields;
        }

        public class Contact
        {
            public string email;
            public string cellphone;
            public string firstname;
            public string lastname;
            public string lang;
            public string date;
            public fields[] fields;
            public lists[] lists;

            /// <summary>Adresse sous laquelle le contact a été lu : SetContact met à jour celui-là, même si email a changé.</summary>
            internal string _EmailLu;
        }

        public class Product
        {
            public string extid;
        }

        /// <summary>Ligne d'une commande.</summary>
        public class products
        {
            public string extid;
            public int quantity;
            public decimal unit_price;
            public decimal tax_amount;
            public decimal total_line_amount;
            public decimal discount_amount;
            public string currency;
        }

        public class Order
        {
            public string extid;
            public string customer;
            public string id_store;
            public decimal tax_amount;
            public decimal total_price;
            public decimal shipping_amount;
            public decimal discount_amount;
            public string currency;
            public string order_completed;
            public string date_order;
            public fields[] fields;
            public products[] products;
        }
        #endregion

        /// <summary>
        /// Shared by every instance, whatever its credentials. For that reason the Authorization
        /// header is set on each request message and never on the client's default headers.
        /// </summary>
        private static readonly HttpClient _Client = new HttpClient();
        private readonly CronArgsSplio _Args;

        public SplioUI(CronArgsSplio Args)
        {
            _Args = Args;
        }

        #region Magasins
        public Store GetStore(string extid)
        {
            // Cle keeps the key as a single path segment. For example, "A/1" becomes "store/A%2F1"
            // rather than two segments.
            return SerializableJSON<Store>.LoadFromJSON(Appel(HttpMethod.Get, "store/" + Cle(extid), null));
        }

        /// <summary>Crée le magasin.</summary>
        public void SetStore(Store s)
        {
            Appel(HttpMethod.Post, "store", SerializableJSON<Store>.ToJSON(s));
        }

        /// <summary>Met à jour le magasin extid.</summary>
        public void SetStore(Store s, string extid)
        {
            // The address is built from the extid argument, not from s.extid, so the call updates
            // the store named by the argument.
            Appel(HttpMethod.Put, "store/" + Cle(extid), SerializableJSON<Store>.ToJSON(s));
        }
        #endregion

        #region Contacts
        public Contact GetContact(string email)
        {
            Contact c = SerializableJSON<Contact>.LoadFromJSON(Appel(HttpMethod.Get, "contact/" + Cle(email), null));
            if (c != null)
            {
                // Remembered only for a contact that was found. SetContact relies on it to send a
                // PUT to this address.
                c._EmailLu = email;
            }
            return c;
        }

        /// <summary>Met à jour le contact lu par GetContact, ou crée un nouveau contact ; rend le contact enregistré.</summary>
        public Contact SetContact(Contact c)
        {
            // A contact that did not come from GetContact or SetContact has _EmailLu null, so it
            // is posted as a new contact.
            string reponse = c._EmailLu == null
                ? Appel(HttpMethod.Post, "contact", SerializableJSON<Contact>.ToJSON(c))
                : Appel(HttpMethod.Put, "contact/" + Cle(c._EmailLu), SerializableJSON<Contact>.ToJSON(c));
            Contact enregistre = SerializableJSON<Contact>.LoadFromJSON(reponse);
            if (enregistre != null)
            {
                // Takes the address the service returned. A later SetContact on this object then
                // updates it with a PUT, even after a POST created it.
                enregistre._EmailLu = enregistre.email;
            }
            return enregistre;
        }
        #endregion

        #region Produits
        public Product GetProduct(string extid)
        {
            return SerializableJSON<Product>.LoadFromJSON(Appel(HttpMethod.Get, "product/" + Cle(extid), null));
        }

        /// <summary>Crée le produit.</summary>
        public void SetProduct(Product p)
        {
            Appel(HttpMethod.Post, "product", SerializableJSON<Product>.ToJSON(p));
        }
        #endregion

        #region Commandes
        public Order GetOrder(string extid)
        {
            return SerializableJSON<Order>.LoadFromJSON(Appel(HttpMethod.Get, "order/" + Cle(extid), null));
        }

        /// <summary>Crée la commande (id null) ou met à jour la commande id.</summary>
        public void SetOrder(Order o, string id)
        {
            // With id null the order is created by a POST; otherwise the PUT goes to the id given,
            // not to o.extid.
            if (id == null)
            {
                Appel(HttpMethod.Post, "order", SerializableJSON<Order>.ToJSON(o));
            }
            else
            {
                Appel(HttpMethod.Put, "order/" + Cle(id), SerializableJSON<Order>.ToJSON(o));
            }
        }
        #endregion

        private static string Cle(string Valeur)
        {
            // A null key becomes an empty segment, so the path ends with the bare "store/",
            // "contact/" and so on.
            return Uri.EscapeDataString(Valeur ?? "");
        }

        /// <summary>
        /// Envoie une requête et rend le corps de la réponse ; null pour un GET d'un objet absent (404).
        /// </summary>
        private string Appel(HttpMethod Methode, string Chemin, string Json)
        {
            string url = _Args.UrlAPI.TrimEnd('/') + "/" + Chemin;
            using (HttpRequestMessage requete = new HttpRequestMessage(Methode, url))
            {
                // The credentials are rebuilt for each request from _Args as "Univers:CleAPI",
                // encoded in UTF-8, then in Base64.
                requete.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(_Args.Univers + ":" + _Args.CleAPI)));
                if (Json != null)
                {
                    requete.Content = new StringContent(Json, Encoding.UTF8, "application/json");
                }
                HttpResponseMessage reponse;
                try
                {
                    // A synchronous send. An HttpRequestException, such as a refused connection,
                    // is rethrown as a WebException with ConnectFailure, keeping the original as
                    // the inner exception.
                    reponse = _Client.Send(requete);
                }
                catch (HttpRequestException e)
                {
                    throw new WebException(string.Format("Splio {0} {1} : {2}", Methode, url, e.Message), e, WebExceptionStatus.ConnectFailure, null);
                }
                using (reponse)
                {
                    string corps;
                    // The body is read before the status is checked, so an error message can quote
                    // the service's reply.
                    using (StreamReader lecteur = new StreamReader(reponse.Content.ReadAsStream(), Encoding.UTF8))
                    {
                        corps = lecteur.ReadToEnd();
                    }
                    // Only a GET gives null on 404. A 404 from a POST or PUT falls through to the
                    // exception below.
                    if (Methode == HttpMethod.Get && reponse.StatusCode == HttpStatusCode.NotFound)
                    {
                        return null;
                    }
                    if (!reponse.IsSuccessStatusCode)
                    {
                        // Any other non-2xx status throws a ProtocolError carrying the numeric
                        // status and the reply body. For example, "Splio PUT …/contact/x : (400)
                        // …".
                        throw new WebException(string.Format("Splio {0} {1} : ({2}) {3}", Methode, url, (int)reponse.StatusCode, corps), WebExceptionStatus.ProtocolError);
                    }
                    return corps;
                }
            }
        }
    }
}
