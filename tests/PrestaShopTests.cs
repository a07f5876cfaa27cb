/*
 * Tests the web-shop link through the session's "prestashop" commands. Each test builds a Site,
 * which loads the sample rows into a fresh test database, starts the module server on a free
 * loopback port and writes a site.xml pointing at it. Assertions read what the server received
 * (import documents, call log, etags, resync flag) and the checkpoint JSON stored in si_site. The
 * import tests first drop a changes file into the server's folder. Disposing the Site stops the
 * server before the database.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using RepCommon;
using Stubs;
using Xunit;

namespace Tests
{
    /// <summary>
    /// J6-J8, the web-shop link: `prestashop sync|import|resync site.xml` through the Daemon session, on the rows, site and
    /// changes document of Daemon/exemples/prestashop*, against the module stand-in started here on a free 127.0.0.1 port.
    /// </summary>
    public class PrestaShopTests
    {
        /// <summary>
        /// Owns one database and one module server for a single test, and Dispose releases both,
        /// server first.
        /// </summary>
        private sealed class Site : IDisposable
        {
            public readonly BaseDeTest B = new BaseDeTest();
            public readonly PrestaShopStandIn Module;
            private readonly string _Xml;

            public Site()
            {
                B.Sql(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "prestashop.sql")));
                // Binding to port 0 lets the system pick a free port, which is read back and
                // released for the module server.
                TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
                libre.Start();
                int port = ((IPEndPoint)libre.LocalEndpoint).Port;
                libre.Stop();
                Module = new PrestaShopStandIn(port, Path.Combine(B.ZonePath, "changes"), "cle-demo");
                _Xml = Path.Combine(B.ZonePath, "site.xml");
                // The template's fixed address is swapped for this server's, so the commands reach
                // the server of this test.
                File.WriteAllText(_Xml, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "prestashop.xml")).Replace("http://127.0.0.1:8091/", Module.Adresse));
            }

            public string Prestashop(string Commande)
            {
                // The path is quoted so that a folder name with spaces stays one argument.
                return B.Session.Executer("prestashop " + Commande + " \"" + _Xml + "\"");
            }

            public string Point(string Elt)
            {
                // checkpoint holds a JSON array of objects, and this returns the LM text of the
                // one whose Elt matches.
                return (string)B.Sql("SELECT p->>'LM' FROM si_site, json_array_elements(checkpoint::json) AS p WHERE p->>'Elt' = '" + Elt + "'");
            }

            public void Dispose()
            {
                Module.Dispose();
                B.Dispose();
            }
        }

        private static string[] Noms(XDocument Import, string Element, string Attribut)
        {
            // Only direct children of the root are read, and an element without the attribute
            // gives null in the array.
            return Import.Root.Elements(Element).Select(e => (string)e.Attribute(Attribut)).ToArray();
        }

        [Fact]
        public void J6_ToutEnvoyePuisRienDeNeuf()
        {
            using (Site s = new Site())
            {
                string sortie = s.Prestashop("sync");

                // The first sync sends everything in one import document: two models, stock by sku
                // and warehouse, a 30% discount, the brand, the category tree, a customer, a
                // voucher and the photo reference.
                Assert.Contains("INFO 2 modèles préparés", sortie);
                XDocument import = Assert.Single(s.Module.Imports);
                Assert.Equal(new[] { "16385", "32769" }, Noms(import, "product", "group"));
                Assert.Equal("Rouge|Rouge|Bleu", string.Join("|", import.Root.Element("product").Descendants("lvl1").Select(e => e.Value)));
                Assert.Equal(new[] { "TS01-R-S", "TS01-R-M", "TS01-B-M", "PU02-B-M" }, Noms(import, "stock", "sku"));
                Assert.Equal("1:4 2:7", string.Join(" ", import.Root.Element("stock").Elements("warehouse").Select(e => e.Attribute("code").Value + ":" + e.Value)));
                Assert.Equal("30.00", import.Root.Element("productdiscounts").Descendants("discount").First().Value);
                Assert.Equal(new[] { "16385" }, Noms(import, "manufacturer", "ref"));
                // The family's parent is the rayon, under its own name.
                XElement famille = import.Root.Elements("category").Single(c => (string)c.Attribute("type") == "family");
                Assert.Equal("Vêtements", famille.Element("category").Element("name").Value);
                XElement cliente = import.Root.Element("customer");
                Assert.Equal("alice@exemple.fr", (string)cliente.Attribute("mail"));
                Assert.Equal("1985-05-12", cliente.Element("birthdate").Value);
                Assert.Equal("10.00", import.Root.Element("voucher").Element("amount").Value);
                Assert.Equal("16385", import.Root.Element("product").Descendants("photos").First().Value);
                // After the upload, the server holds an etag for photo 16385.
                Assert.Equal("4217e5c21b3d3ebd331ecd19888de1a4-27", s.Module.Etags[16385]);
                // The products checkpoint has moved off its starting value, and a vouchers
                // checkpoint now exists.
                Assert.NotEqual("2000-01-01 00:00:00", s.Point("produits"));
                Assert.NotNull(s.Point("bons"));

                // Earlier calls are skipped, so the checks only see the second sync: it runs the
                // job but sends no new document and no photo again.
                int appels = s.Module.Appels.Count;
                Assert.DoesNotContain("ERREUR", s.Prestashop("sync"));
                Assert.Single(s.Module.Imports);
                Assert.Contains("GET api_run 200", s.Module.Appels.Skip(appels));
                Assert.DoesNotContain(s.Module.Appels.Skip(appels), a => a.StartsWith("PUT api_storePhoto"));

                // A till sale moves the article's t_lastmodif: the next sync sends that model colour's new stock only.
                Assert.Contains("Ticket validé", Caisse.Commandes(s.B, "journee ouvrir", "ticket nouveau 16385", "article TS01-R-S", "reglement cb", "ticket valider"));
                // Stock of TS01-R-S falls from 4 to 3 in warehouse 1. The other red sku is sent
                // too, while the blue ones and the products are not.
                s.Prestashop("sync");
                import = s.Module.Imports.Last();
                Assert.Equal(new[] { "TS01-R-S", "TS01-R-M" }, Noms(import, "stock", "sku"));
                Assert.Equal("1:3 2:7", string.Join(" ", import.Root.Element("stock").Elements("warehouse").Select(e => e.Attribute("code").Value + ":" + e.Value)));
                Assert.Empty(import.Root.Elements("product"));

                // A changed collection sends again the models whose colours are in it.
                s.B.Sql("UPDATE collection SET libelle = 'Printemps 2026 bis'");
                s.Prestashop("sync");
                Assert.Equal(new[] { "16385", "32769" }, Noms(s.Module.Imports.Last(), "product", "group"));
            }
        }

        [Fact]
        public void J6_PromotionEnDeuxDemarques()
        {
            using (Site s = new Site())
            {
                // Each markdown period carries the article at its own step's percentage only.
                s.B.Sql("UPDATE soldeentete SET ndemarque = 2; UPDATE soldemagasin SET date2 = '2026-06-15'; UPDATE soldeprix SET p2 = 0.5, pvs2 = 12.5");
                s.Prestashop("sync");
                XElement promos = s.Module.Imports.Single().Root.Element("productdiscounts");
                Assert.Equal("30.00|50.00", string.Join("|", promos.Elements("discounts").Select(d => string.Join(" ", d.Elements("discount").Select(e => e.Value)))));
            }
        }

        [Fact]
        public void J6_ConnexionCoupeeReessayee()
        {
            using (Site s = new Site())
            {
                // A relay before the module cuts its second connection (the link's first call after the version) within the reply: the call is tried again.
                TcpListener relais = new TcpListener(IPAddress.Loopback, 0);
                relais.Start();
                int connexions = 0;
                // The relay loop keeps accepting until relais.Stop makes the pending accept fail,
                // which ends the task.
                Task.Run(async () =>
                {
                    while (true)
                    {
                        TcpClient entrant = await relais.AcceptTcpClientAsync();
                        // The second connection gets a reply announcing 100 bytes of body but
                        // holding only one before the socket closes.
                        if (++connexions == 2)
                        {
                            await entrant.GetStream().ReadAsync(new byte[4096]);
                            await entrant.GetStream().WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 100\r\n\r\n{"));
                            entrant.Close();
                            continue;
                        }
                        // Every other connection is piped both ways to the module server.
                        TcpClient sortant = new TcpClient("127.0.0.1", new Uri(s.Module.Adresse).Port);
                        _ = entrant.GetStream().CopyToAsync(sortant.GetStream());
                        _ = sortant.GetStream().CopyToAsync(entrant.GetStream());
                    }
                });
                string xml = Path.Combine(s.B.ZonePath, "site.xml");
                // site.xml now points at the relay instead of the server.
                File.WriteAllText(xml, File.ReadAllText(xml).Replace(s.Module.Adresse, "http://127.0.0.1:" + ((IPEndPoint)relais.LocalEndpoint).Port + "/"));

                string sortie = s.Prestashop("sync");
                relais.Stop();
                Assert.DoesNotContain("ERREUR", sortie);
                // A single import despite the cut reply shows that the call was retried without
                // the document being sent twice.
                Assert.Single(s.Module.Imports);
            }
        }

        [Fact]
        public void J7_ClientEtCommandeImportes()
        {
            using (Site s = new Site())
            {
                // The copied file becomes the batch of changes the server hands to the next
                // import.
                File.Copy(Path.Combine(AppContext.BaseDirectory, "prestashop-changes.xml"), Path.Combine(s.Module.DossierChangements, "1.xml"));

                string sortie = s.Prestashop("import");

                // The order yields one sale of three lines, 49.90 with tax, split between the cb
                // and bw payment types.
                Assert.Contains("« Commande PrestaShop boutique #XKBKNABJK », 3 ligne(s), 49.90 TTC, règlements cb 44.90, bw 5.00, signée", sortie);
                Assert.Equal("Lefort Zoé 0 1990", s.B.Sql("SELECT nom || ' ' || prenom || ' ' || flag || ' ' || aa1 FROM membre WHERE mail = 'zoe@web.fr'"));
                // Alice's note changed; without <optin> she stays subscribed.
                Assert.Equal("0 adresse changée sur le site", s.B.Sql("SELECT flag || ' ' || memo FROM membre WHERE mail = 'alice@exemple.fr'"));
                // The sale is reached from the new customer through carte and membre, and carries
                // the order's day, shop, till, flag and tag.
                Assert.Equal("2026-06-02 16385 1 4 prestashop:boutique/42", s.B.Sql(@"SELECT e.date_vte || ' ' || e.no_magasin || ' ' || e.caisse || ' ' || l.flag || ' ' || l.tag
                    FROM ligvte AS l JOIN entvte AS e USING (no_entvte) JOIN carte AS c USING (no_carte) JOIN membre AS m USING (no_membre) WHERE m.mail = 'zoe@web.fr'"));
                // The detail lines hold the sku, the barcode, and one line without a code at 4.90.
                Assert.Equal("TS01-R-M 1 25.00|3760000000035 2 20.00| 1 4.90", s.B.Sql("SELECT string_agg(COALESCE(code, '') || ' ' || qt_vte || ' ' || pvt, '|' ORDER BY no_detvte) FROM detvte"));
                string[] signature = ((string)s.B.Sql("SELECT signature FROM ligvte")).Split('\t');
                Assert.True(Crypte.Verifier(RepGestionBase.Signature.GetChaineVenteASigner(s.B.Session.Contexte, 16385), signature[2]));
                Assert.Equal("2026-06-02 09:30:00", s.Point("changes"));

                // A second import finds the order already taken in and adds no sale.
                Assert.DoesNotContain("Vente", s.Prestashop("import"));
                Assert.Equal(1L, s.B.Sql("SELECT count(*) FROM ligvte"));
            }
        }

        [Fact]
        public void J7_CommandeEnErreurRedemandee()
        {
            using (Site s = new Site())
            {
                // An article of the order has no code here: the order fails, and is taken in once the code is back.
                File.Copy(Path.Combine(AppContext.BaseDirectory, "prestashop-changes.xml"), Path.Combine(s.Module.DossierChangements, "1.xml"));
                // Changing the barcode makes one line of the order unknown.
                s.B.Sql("UPDATE code SET code = 'X' WHERE code = '3760000000035'");
                Assert.Contains("Erreur lors de l'importation de la commande #XKBKNABJK", s.Prestashop("import"));

                s.B.Sql("UPDATE code SET code = '3760000000035' WHERE code = 'X'");
                Assert.Contains("« Commande PrestaShop boutique #XKBKNABJK », 3 ligne(s)", s.Prestashop("import"));
            }
        }

        [Fact]
        public void J8_ResyncPuisToutRenvoye()
        {
            using (Site s = new Site())
            {
                s.Prestashop("sync");

                // resync sets every checkpoint back to the starting value, so the next sync sends
                // everything.
                Assert.DoesNotContain("ERREUR", s.Prestashop("resync"));
                foreach (string elt in new[] { "produits", "stocks", "warehouses", "promos", "marques", "categorie1", "collections", "saisons", "rfs", "clients", "bons" })
                    Assert.Equal("2000-01-01 00:00:00", s.Point(elt));

                // Sent again, in parts of 400 bytes at most.
                s.Module.MaxUpload = 400;
                s.Prestashop("sync");
                Assert.Equal(2, s.Module.Imports.Count);
                // The chunked second import equals the whole first one, so the parts are put back
                // together unchanged. Several PUT calls show that the split happened.
                Assert.Equal(s.Module.Imports[0].ToString(), s.Module.Imports[1].ToString());
                Assert.Contains("GET api_enqueueJob 200", s.Module.Appels);
                Assert.True(s.Module.Appels.Count(a => a == "PUT api_enqueueJob 200") > 1);

                // The site asks for it: all sent again, and the request acknowledged.
                s.Module.Resync = 1;
                s.Prestashop("sync");
                Assert.Equal(3, s.Module.Imports.Count);
                Assert.Equal(0, s.Module.Resync);
            }
        }

        [Fact]
        public void ModuleAbsentOuErreurDuModule()
        {
            using (Site s = new Site())
            {
                // When the server reports the module absent, sync stops with the not-found
                // message.
                s.Module.ModuleInstalle = false;
                Assert.Contains("n'a pas été trouvé sur votre distribution de Prestashop", s.Prestashop("sync"));

                // A photo whose md5 is not that of its bytes: the module refuses it and the run stops before the job.
                s.Module.ModuleInstalle = true;
                s.B.Sql("UPDATE photo SET md5 = '00000000000000000000000000000000'");
                Assert.Contains("ERREUR : Le serveur a renvoyé une erreur : 3 - photo 16385", s.Prestashop("sync"));
                // Nothing is imported and no checkpoint is written, so the next run still sends
                // everything.
                Assert.Empty(s.Module.Imports);
                Assert.Null(s.B.Sql("SELECT checkpoint FROM si_site"));
            }
        }
    }
}
