// Stands in for the PrestaShop module that the web-shop link (sydaZo.PrestaShop.LinkApi) talks to: one URL of the
// shop, every call told apart by its `controller` query parameter only (the path and the module name are not read).
// Its JSON replies are LinkApi's own response classes, serialized as the link reads them.
//
//   api_version            GET, no credentials: the module's version, whether it takes gzip, its upload limit
//   api_info               GET: the resync flag, the tax rule groups, whether photos are taken; resync_ok=1 clears the flag
//   api_photoInfo          PUT "id, id, ...": the etag kept for each of these photos that it holds
//   api_storePhoto         PUT id=, etag= and the photo's bytes: kept when md5(bytes)-size is the etag, else an error reply
//   api_enqueueJob         PUT the whole export document; or parts (partial=1&id=&startAt=) then GET id=&startAt=<total>
//                          to close the job; a body starting 1F 8B is gunzipped; the root must be <import>
//   api_run                GET: answered; the jobs are taken in as they are enqueued
//   api_pullchanges        GET since=yyyy-MM-dd HH:mm:ss: one <changes> document holding the customers and orders of
//                          every *.xml <changes> document of the changes folder (put there by the tester) dated after
//                          since (its date attribute, else the file's time, UTC); its date is the latest of them
// With an API key, every call but api_version needs Basic credentials linkapi:<key> (401 and a challenge otherwise).
// Every reply carries a Date header. Error replies are {"error":N,"msg":"..."}. Nothing is canned: photos, jobs and
// import documents are what it was sent, changes what the folder holds.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using sydaZo.PrestaShop.LinkApi;
using TemplateObjet;

namespace Stubs
{
    public sealed class PrestaShopStandIn : StandIn
    {
        private const string FormatDate = "yyyy-MM-dd HH:mm:ss";

        // The photo number's field carries the module's name: it is taken from the class, not written here.
        private static readonly FieldInfo _NoPhoto = typeof(LinkApi.LinkApiPhotosResponse).GetFields().Single(f => f.FieldType == typeof(ulong));

        private readonly object _Lock = new object();
        private readonly Dictionary<string, MemoryStream> _Travaux = new Dictionary<string, MemoryStream>();
        private int _DernierTravail;

        /// <summary>Folder read by api_pullchanges.</summary>
        public string DossierChangements { get; private set; }
        /// <summary>Password of the user linkapi; null: no credentials asked.</summary>
        public string Cle { get; private set; }

        /// <summary>Each import document taken in is written whole to the Journal too (else a count of its elements).</summary>
        public bool JournalDocuments { get; set; }

        /// <summary>False: the shop has no such module, every call is answered 404.</summary>
        public bool ModuleInstalle { get; set; } = true;
        public string Version { get; set; } = "1.0.0";
        public bool SupportZip { get; set; } = true;
        public int MaxUpload { get; set; } = 4000000;
        public int AcceptPhotos { get; set; } = 1;
        /// <summary>Set: the shop asks for a full resync (api_info) until resync_ok=1.</summary>
        public int Resync { get; set; }
        public List<LinkApi.LinkApiInformation.TaxesInformations> Taxes { get; } = new List<LinkApi.LinkApiInformation.TaxesInformations>();

        /// <summary>Photos received: etag and bytes by photo number.</summary>
        public Dictionary<ulong, string> Etags { get; } = new Dictionary<ulong, string>();
        public Dictionary<ulong, byte[]> Photos { get; } = new Dictionary<ulong, byte[]>();
        /// <summary>The &lt;import&gt; document of each closed job, in the order received.</summary>
        public List<XDocument> Imports { get; } = new List<XDocument>();
        /// <summary>Every call received, as "METHOD controller status".</summary>
        public List<string> Appels { get; } = new List<string>();

        public PrestaShopStandIn(int Port, string DossierChangements, string Cle = null)
            : base(Port, "prestashop")
        {
            this.DossierChangements = DossierChangements;
            this.Cle = Cle;
            Directory.CreateDirectory(DossierChangements);
        }

        protected override void Traiter(HttpListenerContext Contexte)
        {
            HttpListenerRequest requete = Contexte.Request;
            byte[] corps;
            using (MemoryStream m = new MemoryStream())
            {
                requete.InputStream.CopyTo(m);
                corps = m.ToArray();
            }
            string controleur = requete.QueryString["controller"] ?? "";
            int statut = 200;
            string reponse;
            lock (_Lock)
            {
                if (!ModuleInstalle)
                {
                    statut = 404;
                    reponse = "<html><body>Not Found</body></html>";
                }
                else if (controleur != "api_version" && Cle != null && !Authentifie(requete.Headers["Authorization"]))
                {
                    statut = 401;
                    reponse = Erreur(401, "authentication required");
                    Contexte.Response.AddHeader("WWW-Authenticate", "Basic realm=\"linkapi\"");
                }
                else
                {
                    try
                    {
                        reponse = Repondre(controleur, requete.HttpMethod, requete.QueryString, corps);
                    }
                    catch (ErreurModule e)
                    {
                        reponse = Erreur(e.Code, e.Message);
                    }
                }
                string ligne = string.Format("{0} {1} {2}", requete.HttpMethod, controleur, statut);
                Appels.Add(ligne);
                Journal?.WriteLine(ligne + (statut == 200 && reponse.StartsWith("{\"error\":") && !reponse.StartsWith("{\"error\":0") ? " " + reponse : ""));
            }
            Contexte.Response.AddHeader("Date", DateTime.UtcNow.ToString("r", CultureInfo.InvariantCulture));
            Envoyer(Contexte, statut, reponse);
        }

        private bool Authentifie(string Entete)
        {
            if (Entete == null || !Entete.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                return false;
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(Entete.Substring(6).Trim())) == "linkapi:" + Cle;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        private class ErreurModule : Exception
        {
            public int Code { get; private set; }

            public ErreurModule(int Code, string Message)
                : base(Message)
            {
                this.Code = Code;
            }
        }

        private static string Erreur(int Code, string Message)
        {
            return SerializableJSON<LinkApi.LinkApiError>.ToJSON(new LinkApi.LinkApiError { error = Code, msg = Message });
        }

        private string Repondre(string Controleur, string Methode, System.Collections.Specialized.NameValueCollection Parametres, byte[] Corps)
        {
            switch (Controleur)
            {
                case "api_version":
                    return SerializableJSON<LinkApi.LinkApiVersion>.ToJSON(new LinkApi.LinkApiVersion
                    {
                        api_enabled = true,
                        support_zip = SupportZip,
                        version = Version,
                        max_upload = MaxUpload
                    });
                case "api_info":
                    if (Parametres["resync_ok"] == "1")
                        Resync = 0;
                    return SerializableJSON<LinkApi.LinkApiInformation>.ToJSON(new LinkApi.LinkApiInformation
                    {
                        resync = Resync,
                        Taxes = Taxes.ToArray(),
                        accept_photos = AcceptPhotos
                    });
                case "api_photoInfo":
                    {
                        List<LinkApi.LinkApiPhotosResponse> connues = new List<LinkApi.LinkApiPhotosResponse>();
                        foreach (string id in Texte(Corps).Split(',').Select(s => s.Trim()).Where(s => s != ""))
                        {
                            ulong no = ulong.Parse(id, CultureInfo.InvariantCulture);
                            if (Etags.ContainsKey(no))
                            {
                                LinkApi.LinkApiPhotosResponse connue = new LinkApi.LinkApiPhotosResponse { etag = Etags[no] };
                                _NoPhoto.SetValue(connue, no);
                                connues.Add(connue);
                            }
                        }
                        return SerializableJSON<LinkApi.LinkApiPhotosResponse[]>.ToJSON(connues.ToArray());
                    }
                case "api_storePhoto":
                    {
                        ulong no = ulong.Parse(Parametres["id"] ?? "0", CultureInfo.InvariantCulture);
                        string etag = string.Format("{0}-{1}", Convert.ToHexString(MD5.HashData(Corps)).ToLowerInvariant(), Corps.Length);
                        if (Parametres["etag"] != etag)
                            throw new ErreurModule(3, "photo " + no + " : etag " + Parametres["etag"] + " donné, " + etag + " reçu");
                        Etags[no] = etag;
                        Photos[no] = Corps;
                        return Erreur(0, "");
                    }
                case "api_enqueueJob":
                    return Travail(Methode, Parametres, Corps);
                case "api_run":
                    return Erreur(0, "");
                case "api_pullchanges":
                    return Changements(Parametres["since"]);
                default:
                    throw new ErreurModule(1, "contrôleur inconnu : " + Controleur);
            }
        }

        private static string Texte(byte[] Corps)
        {
            return Encoding.UTF8.GetString(Decompresse(Corps));
        }

        /// <summary>A body starting 1F 8B is gzip.</summary>
        private static byte[] Decompresse(byte[] Corps)
        {
            if (Corps.Length < 2 || Corps[0] != 0x1F || Corps[1] != 0x8B)
                return Corps;
            using (GZipStream gzip = new GZipStream(new MemoryStream(Corps), CompressionMode.Decompress))
            using (MemoryStream m = new MemoryStream())
            {
                gzip.CopyTo(m);
                return m.ToArray();
            }
        }

        private string Travail(string Methode, System.Collections.Specialized.NameValueCollection Parametres, byte[] Corps)
        {
            string id = Parametres["id"];
            if (Methode == "PUT" && Parametres["partial"] != "1")
            {
                id = (++_DernierTravail).ToString(CultureInfo.InvariantCulture);
                Prendre(Corps);
                return Enfile(id, Corps.Length);
            }

            long debut = long.Parse(Parametres["startAt"] ?? "0", CultureInfo.InvariantCulture);
            if (string.IsNullOrEmpty(id) && debut == 0 && Methode == "PUT")
            {
                id = (++_DernierTravail).ToString(CultureInfo.InvariantCulture);
                _Travaux[id] = new MemoryStream();
            }
            MemoryStream parties;
            if (id == null || !_Travaux.TryGetValue(id, out parties))
                throw new ErreurModule(4, "travail inconnu : " + id);
            if (parties.Length != debut)
                throw new ErreurModule(5, string.Format("travail {0} : {1} octets reçus, suite attendue à {2}", id, parties.Length, debut));
            if (Methode == "PUT")
            {
                parties.Write(Corps, 0, Corps.Length);
                return Enfile(id, parties.Length);
            }
            _Travaux.Remove(id);
            Prendre(parties.ToArray());
            return Enfile(id, parties.Length);
        }

        private static string Enfile(string Id, long Longueur)
        {
            return SerializableJSON<LinkApi.LinkAPIEnqueueResult>.ToJSON(new LinkApi.LinkAPIEnqueueResult { id = Id, len = (int)Longueur });
        }

        /// <summary>Takes in a job's document: it must be an &lt;import&gt; document.</summary>
        private void Prendre(byte[] Corps)
        {
            XDocument document;
            try
            {
                document = XDocument.Parse(Texte(Corps));
            }
            catch (Exception e) when (e is System.Xml.XmlException || e is InvalidDataException)
            {
                throw new ErreurModule(2, "document illisible : " + e.Message);
            }
            if (document.Root.Name != "import")
                throw new ErreurModule(2, "document illisible : racine <" + document.Root.Name + ">");
            Imports.Add(document);
            Journal?.WriteLine("  <import> : " + string.Join(", ", document.Root.Elements().GroupBy(e => e.Name.LocalName).Select(g => g.Count() + " " + g.Key)));
            if (JournalDocuments)
                Journal?.WriteLine(document);
        }

        private string Changements(string Depuis)
        {
            DateTime depuis;
            if (!DateTime.TryParseExact(Depuis, FormatDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out depuis))
                throw new ErreurModule(6, "since illisible : " + Depuis);
            DateTime date = depuis;
            XElement changements = new XElement("changes");
            foreach (string fichier in Directory.GetFiles(DossierChangements, "*.xml").OrderBy(f => f, StringComparer.Ordinal))
            {
                XElement racine = XDocument.Load(fichier).Root;
                if (racine.Name != "changes")
                    continue;
                string attribut = (string)racine.Attribute("date");
                DateTime quand = attribut != null
                    ? DateTime.ParseExact(attribut, FormatDate, CultureInfo.InvariantCulture)
                    : File.GetLastWriteTimeUtc(fichier);
                quand = quand.AddTicks(-(quand.Ticks % TimeSpan.TicksPerSecond));
                if (quand <= depuis)
                    continue;
                changements.Add(racine.Elements().Where(e => e.Name == "customer" || e.Name == "order"));
                if (quand > date)
                    date = quand;
            }
            changements.SetAttributeValue("date", date.ToString(FormatDate, CultureInfo.InvariantCulture));
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + changements.ToString();
        }
    }
}
