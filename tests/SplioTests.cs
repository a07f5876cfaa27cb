using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Stubs;
using Xunit;

namespace Tests
{
    /// <summary>
    /// J1, the Splio export: `cron lansaVex.TacheSplio args.xml` through the Daemon session, against the Splio
    /// stand-in started here on a free 127.0.0.1 port.
    /// </summary>
    public class SplioTests
    {
        // 2 shops, 3 members (the third without an e-mail) changed in the same second, and 2 sales of the first
        // two members whose lines changed in the same second.
        private const string Donnees = @"
INSERT INTO pays (no_pays, pays, codeiso, regextel1) VALUES (16385, 'France', 'FR', '^0[1-9][0-9]{8}$');
INSERT INTO societe (no_societe, siret, code_ape, t_lastmodif) VALUES (16385, '12345678900017', '4771Z', '2026-01-01 09:00:00');
INSERT INTO magasin (no_magasin, code_magasin, nom, ville, adresse1, adresse2, adresse3, code_postal, no_pays, no_societe, jourouverture, horaires, t_lastmodif) VALUES
 (16385, 1, 'Centre', 'Lyon', '1 rue Neuve', '', '', '69001', 16385, 16385, 63, '9h-19h', '2026-01-01 09:00:00'),
 (32769, 2, 'Gare', 'Paris', '2 place Verte', '', '', '75010', 16385, 16385, 126, '10h-20h', '2026-01-01 09:00:00');
INSERT INTO familleclient (no_familleclient, date_create, t_lastmaj, no_magasin) VALUES (16385, '2020-03-01', NULL, 16385), (32769, '2021-04-02', NULL, 32769), (49153, '2022-05-03', NULL, 16385);
INSERT INTO adresses (no_adresses, adresse1, adresse2, adresse3, code_postal, ville, no_pays, t_lastmaj) VALUES (16385, '3 rue Haute', '', '', '69002', 'Lyon', 16385, NULL);
INSERT INTO membre (no_membre, mail, tel1, tel2, nom, prenom, ident, no_familleclient, no_adresses, chef, aa1, mm1, jj1, flag, t_lastmaj, t_lastmodif) VALUES
 (16385, 'alice@exemple.fr', '0612345678', '', 'Martin', 'Alice', 'Mme', 16385, 16385, true, 1980, 5, 12, 0, NULL, '2026-01-01 10:00:00'),
 (32769, 'bruno@exemple.fr', '', '0698765432', 'Durand', 'Bruno', 'M.', 32769, NULL, true, 0, 0, 0, 1, NULL, '2026-01-01 10:00:00'),
 (49153, '', '', '', 'Petit', 'Chloé', 'Mme', 49153, NULL, true, 0, 0, 0, 0, NULL, '2026-01-01 10:00:00');
INSERT INTO carte (no_carte, no_membre, vente) VALUES (16385, 16385, 120.5), (32769, 32769, 0), (49153, 49153, 0);
INSERT INTO article (no_article, no_critmod, no_libtaille) VALUES (16385, 16385, 16385), (32769, 16385, 32769);
INSERT INTO code (no_code, code, type) VALUES (16385, '3760000000011', 1), (32769, '3760000000028', 1);
INSERT INTO critcode (no_code, no_critmod, no_libtaille) VALUES (16385, 16385, 16385), (32769, 16385, 32769);
INSERT INTO entvte (no_entvte, no_magasin, date_vte) VALUES (16385, 16385, '2026-01-02');
INSERT INTO ligvte (no_ligvte, no_entvte, no_carte, pvtttc) VALUES (16385, 16385, 16385, 30), (32769, 16385, 32769, 45);
INSERT INTO detvte (no_detvte, no_ligvte, no_article, qt_vte, pv, tva, pvt, remise, pvtttc, t_lastmodif) VALUES
 (16385, 16385, 16385, 2, 15, 5, 30, 0, 30, '2026-01-02 11:00:00'),
 (32769, 32769, 32769, 1, 50, 7.5, 45, 5, 45, '2026-01-02 11:00:00');";

        private static SplioStandIn Demarrer()
        {
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            int port = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            return new SplioStandIn(port);
        }

        private static string Parametres(SplioStandIn splio)
        {
            return "<CronArgsSplio><Univers>demo</Univers><CleAPI>cle</CleAPI><ListMagasin><string>16385</string><string>32769</string></ListMagasin>"
                + "<UrlAPI>" + splio.Adresse + "</UrlAPI></CronArgsSplio>";
        }

        private static string Cron(BaseDeTest b, SplioStandIn splio)
        {
            string xml = Path.Combine(b.ZonePath, "splio.xml");
            File.WriteAllText(xml, Parametres(splio));
            // The path is quoted so that a zone path with spaces stays one argument.
            return b.Session.Executer("cron lansaVex.TacheSplio \"" + xml + "\"");
        }

        /// <summary>The stand-in's journal: on the call given, the task's run is made to have begun eleven minutes ago.</summary>
        private sealed class Minuteur : StringWriter
        {
            public lansaVex.TacheSplio Tache;
            public string Appel;

            /// <summary>
            /// Lines not matching Appel are dropped, since base.WriteLine is never called. The
            /// reflection depends on the private field name _Datedeb; if it is renamed, GetField
            /// returns null and SetValue throws.
            /// </summary>
            public override void WriteLine(string Ligne)
            {
                if (Ligne.StartsWith(Appel))
                    typeof(lansaVex.TacheSplio).GetField("_Datedeb", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Tache, DateTime.UtcNow.AddMinutes(-11));
            }
        }

        private static string Point(BaseDeTest b, string Nom)
        {
            // Returns the stored checkpoint text for one data_name of internaldatas.
            return (string)b.Sql("SELECT data_value FROM internaldatas WHERE data_name = '" + Nom + "'");
        }

        [Fact]
        public void J1_ExportPuisRienDeNeuf()
        {
            using (BaseDeTest b = new BaseDeTest())
            using (SplioStandIn splio = Demarrer())
            {
                b.Sql(Donnees);
                string sortie = Cron(b, splio);

                Assert.Contains("IsError : False", sortie);
                // Shops are keyed by their code_magasin.
                Assert.Equal(new[] { "1", "2" }, splio.Magasins.Keys.OrderBy(k => k));
                Assert.Equal("1 Centre Lyon", (string)splio.Magasins["1"]["name"]);
                Assert.Contains("Lundi, Mardi, Mercredi, Jeudi, Vendredi, Samedi", splio.Magasins["1"]["fields"].ToJsonString());
                // The member with an empty mail is not sent as a contact.
                Assert.Equal(new[] { "alice@exemple.fr", "bruno@exemple.fr" }, splio.Contacts.Keys.OrderBy(k => k));
                Assert.Equal("Alice", (string)splio.Contacts["alice@exemple.fr"]["firstname"]);
                Assert.Equal("Martin", (string)splio.Contacts["alice@exemple.fr"]["lastname"]);
                // The cellphone comes from tel2, since that member's tel1 is empty.
                Assert.Equal("0698765432", (string)splio.Contacts["bruno@exemple.fr"]["cellphone"]);
                Assert.Equal(new[] { "16385", "32769" }, splio.Commandes.Keys.OrderBy(k => k));
                // Orders are keyed by the ligvte number, and their customer is the member's mail.
                Assert.Equal("bruno@exemple.fr", (string)splio.Commandes["32769"]["customer"]);
                Assert.Equal("3760000000028", (string)splio.Commandes["32769"]["products"][0]["extid"]);
                Assert.Equal(new[] { "3760000000011", "3760000000028" }, splio.Produits.Keys.OrderBy(k => k));

                // After a full run, the member and sale checkpoints hold the last row's change
                // time, and the row number is back to 0.
                Assert.NotEqual("1900-01-01", Point(b, "splio_datemagasin"));
                Assert.Equal("2026-01-01 10:00:00", Point(b, "splio_datemembre"));
                Assert.Equal("0", Point(b, "splio_membre"));
                Assert.Equal("2026-01-02 11:00:00", Point(b, "splio_datevente"));
                Assert.Equal("0", Point(b, "splio_ligvte"));
                // One cachemembre row per exported contact.
                Assert.Equal(2L, b.Sql("SELECT count(*) FROM cachemembre WHERE prefix = 'splio'"));
                Assert.True(File.Exists(Path.Combine(b.ZonePath, "cron", "lansaVex.TacheSplio.last")));

                // The second run reads the members and sales of the last checkpoint second again: the contacts are
                // updated as they were, the orders found and skipped; nothing is created.
                int avant = splio.Appels.Count;
                Assert.Contains("IsError : False", Cron(b, splio));
                // The second run makes no POST call, only updates and lookups.
                Assert.DoesNotContain(splio.Appels.Skip(avant), a => a.StartsWith("POST"));
                Assert.Equal(2, splio.Contacts.Count);
                Assert.Equal(2, splio.Commandes.Count);
                Assert.Equal(2L, b.Sql("SELECT count(*) FROM cachemembre"));

                // A task name that cron does not know gives an ERREUR answer.
                Assert.StartsWith("ERREUR", b.Session.Executer("cron lansaVex.Inconnue"));
            }
        }

        [Fact]
        public void J1_ReprendAuPointDeReprise()
        {
            using (BaseDeTest b = new BaseDeTest())
            using (SplioStandIn splio = Demarrer())
            {
                b.Sql(Donnees);
                // As a timeout leaves them when the second has not moved: the member and sale line reached are kept.
                b.Sql(@"INSERT INTO internaldatas (data_name, data_value) VALUES ('splio_datemagasin', '2026-01-01 09:30:00'),
 ('splio_datemembre', '2026-01-01 10:00:00'), ('splio_membre', '32769'),
 ('splio_datevente', '2026-01-02 11:00:00'), ('splio_ligvte', '32769')");

                Assert.Contains("IsError : False", Cron(b, splio));

                // No shop has changed since its checkpoint, so none is sent.
                Assert.Empty(splio.Magasins);
                Assert.Equal(new[] { "bruno@exemple.fr" }, splio.Contacts.Keys);
                Assert.Equal(new[] { "32769" }, splio.Commandes.Keys);
                // Once each stage finishes, its row number is set back to 0.
                Assert.Equal("0", Point(b, "splio_membre"));
                Assert.Equal("0", Point(b, "splio_ligvte"));
            }
        }

        [Fact]
        public void J1_ClientInconnuRefuseEtSautePourLaSuite()
        {
            using (BaseDeTest b = new BaseDeTest())
            using (SplioStandIn splio = Demarrer())
            {
                b.Sql(Donnees);
                // Members already exported (not sent again), but none is known remotely; a third sale of Alice.
                b.Sql(@"INSERT INTO internaldatas (data_name, data_value) VALUES ('splio_datemembre', '2100-01-01 00:00:00');
INSERT INTO ligvte (no_ligvte, no_entvte, no_carte, pvtttc) VALUES (49153, 16385, 16385, 15);
INSERT INTO detvte (no_detvte, no_ligvte, no_article, qt_vte, pv, tva, pvt, remise, pvtttc, t_lastmodif) VALUES (49153, 49153, 16385, 1, 15, 2.5, 15, 0, 15, '2026-01-02 11:00:00');");

                Assert.Contains("IsError : False", Cron(b, splio));

                Assert.Empty(splio.Commandes);
                // One refused POST per customer. The third sale, made by the same customer as the
                // first, is not even looked up.
                Assert.Equal(2, splio.Appels.Count(a => a == "POST /order 400"));
                Assert.DoesNotContain("GET /order/49153 404", splio.Appels);
            }
        }

        [Fact]
        public void J1_FinDeTempsGardeLaCommandeEnAttente()
        {
            using (BaseDeTest b = new BaseDeTest())
            using (SplioStandIn splio = Demarrer())
            {
                b.Sql(Donnees);
                // Alice's sale changed a second before Bruno's; time is up on Bruno's row while Alice's order waits.
                b.Sql("UPDATE detvte SET t_lastmodif = '2026-01-02 10:59:59' WHERE no_detvte = 16385");
                lansaVex.TacheSplio tache = new lansaVex.TacheSplio();
                // As soon as order 16385 is looked up and not found, the task's start is moved
                // back eleven minutes, so its time runs out during that run.
                splio.Journal = new Minuteur { Tache = tache, Appel = "GET /order/16385 404" };
                // Execute is given the 1900-01-01 date and the XML text, not a file path.
                Assert.False(tache.Execute(b.Session.Contexte, Parametres(splio), new DateTime(1900, 1, 1)).IsError);
                Assert.Empty(splio.Commandes);

                // Without the Minuteur, a cron run sends both orders, so the order that was
                // waiting was not lost.
                splio.Journal = null;
                Assert.Contains("IsError : False", Cron(b, splio));
                Assert.Equal(new[] { "16385", "32769" }, splio.Commandes.Keys.OrderBy(k => k));
            }
        }

        [Fact]
        public void J1_ErreurWebJournaliseeEtSignalee()
        {
            using (BaseDeTest b = new BaseDeTest())
            using (SplioStandIn splio = Demarrer())
            {
                splio.Dispose();
                b.Sql(Donnees);
                // Stores and members already sent, Bruno's sale left: the API does not answer, the sale's error is logged.
                b.Sql(@"INSERT INTO internaldatas (data_name, data_value) VALUES ('splio_datemagasin', '2100-01-01 00:00:00'),
 ('splio_datemembre', '2100-01-01 00:00:00'), ('splio_datevente', '2026-01-02 11:00:00'), ('splio_ligvte', '32769')");
                // The failed sale is logged, and the run still ends without IsError.
                Assert.Contains("IsError : False", Cron(b, splio));
                // Single requires exactly one Splio-*.log file in the zone's logs folder.
                string journal = File.ReadAllText(Directory.GetFiles(Path.Combine(b.ZonePath, "logs"), "Splio-*.log").Single());
                Assert.Contains("Exportation vente splio", journal);

                // The stores are read again: their stage fails and stops the run, which says so.
                b.Sql("UPDATE internaldatas SET data_value = '1900-01-01' WHERE data_name = 'splio_datemagasin'");
                Assert.Contains("IsError : True", Cron(b, splio));
            }
        }
    }
}
