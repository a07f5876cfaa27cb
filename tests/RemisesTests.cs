using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Stubs;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Discounts and rights (J13), vouchers (J15), loyalty cards (J16) and prepaid cards (J17) through the Daemon's
    /// commands, on the rows of Daemon/exemples/caisse.sql and remises.sql.
    /// </summary>
    public class RemisesTests
    {
        /// <summary>
        /// Applies the till rows from Caisse.Lignes first and the rows of remises.sql after them.
        /// remises.sql is read from AppContext.BaseDirectory, so the file has to be in the test
        /// output directory.
        /// </summary>
        private static BaseDeTest Base()
        {
            BaseDeTest b = new BaseDeTest();
            Caisse.Lignes(b);
            b.Sql(File.ReadAllText(Path.Combine(System.AppContext.BaseDirectory, "remises.sql")));
            return b;
        }

        /// <summary>
        /// Every call opens the day and starts a ticket for Caisse.Caissier before running the
        /// lines. Both outputs are concatenated, so assertions can match text from either part.
        /// Later tickets in the same test start with "ticket nouveau 16385" directly and do not
        /// reopen the day.
        /// </summary>
        private static string Ticket(BaseDeTest b, params string[] Lignes)
        {
            return Caisse.Commandes(b, "journee ouvrir", "ticket nouveau " + Caisse.Caissier) + Caisse.Commandes(b, Lignes);
        }

        [Fact]
        public void J13_RemisesEtDroits()
        {
            using (BaseDeTest b = Base())
            {
                // Switches on the shop's percentage limit for discounts, set to 10. This is why
                // the later 15% ticket discount is reported by "ticket droits" as beyond the
                // limit.
                b.Session.Reglages.LocalComportement.OptionVente.BP100Remise = true;
                b.Session.Reglages.LocalComportement.OptionVente.P100Remise = 10;
                // Worked numbers: 2 x 25.00 with a 10% line discount gives 22.50 each, 45.00 in
                // all, plus 12.50 for 2001, so the lines total 57.50. The 5.00 ticket discount is
                // spread in proportion: 5 x 45/57.50 = 3.91 and 5 x 12.50/57.50 = 1.09. That
                // leaves 41.09 and 11.41, and 52.50 to pay.
                string s = Ticket(b, "article 1001 2", "article 2001", "remise ligne 1 10", "remise ticket 5");
                Assert.Contains("1001              2 x    25.00 ->    22.50 =     45.00  Promo  remise ticket    3.91  réel     41.09", s);
                Assert.Contains("2001              1 x    12.50 ->    12.50 =     12.50  Sans   remise ticket    1.09  réel     11.41", s);
                Assert.Contains("Total lignes 57.50 ; remises 5.00 ; à payer 52.50", s);
                // The 5.00 ticket discount is an amount, so the rights list holds the amount right
                // and no percentage-limit line yet.
                s = Caisse.Commandes(b, "ticket droits");
                Assert.Contains("ChantierPromoOuSolde / TravauxEnVenteMagasin", s);
                Assert.Contains("Remise_montant_sur_vente / Remise_montant_sur_vente_questions", s);
                Assert.Contains("DEBIT_LIBELLEVIDE", s);
                Assert.DoesNotContain("pourcentage", s);
                // 15% of the 57.50 line total is 8.625, printed as 8.62. Taken from the 52.50
                // still due, it leaves the 43.88 checked below.
                s = Caisse.Commandes(b, "remise ticket 15%", "ticket droits", "reglement esp", "ticket valider");
                Assert.Contains("Remise RP 8.62", s);
                Assert.Contains("Remise_pourcent_sur_vente / Remise_pourcent_sur_vente_questions", s);
                Assert.Contains("pourcentage au-delà de la limite du magasin : solde -1, remise 14.99", s);
                Assert.Contains("total 43.88", s);
                // The stored discounts add up to 5.00 + 8.62 = 13.62, and tvavte's tax-inclusive
                // total matches the printed total.
                Assert.Equal(13.62m, b.Sql("SELECT sum(remise) FROM detvte"));
                Assert.Equal(43.88m, b.Sql("SELECT sum(pvtttc) FROM tvavte"));
            }
        }

        [Fact]
        public void J15_Bons()
        {
            using (BaseDeTest b = Base())
            {
                // Voucher AV15 is worth 15.00 against one 25.00 article, so 10.00 remains to pay
                // in cash.
                string s = Ticket(b, "article 1001", "bon AV15", "reglement esp", "ticket valider");
                Assert.Contains("Bon AV15 en AVR 15.00 ; reste 10.00", s);
                // A voucher taken on a validated ticket gets n_retour 1.
                Assert.Equal(1, b.Sql("SELECT n_retour FROM bon WHERE no_bon = 1654785"));
                // Three tickets in a row: a return of one 1001 (-25.00) settled with the "ave"
                // payment, then sales of 3 (75.00) and 4 (100.00).
                s = Caisse.Commandes(b, "ticket nouveau 16385", "article 1001 -1", "reglement ave", "ticket valider",
                    "ticket nouveau 16385", "article 1001 3", "reglement esp", "ticket valider",
                    "ticket nouveau 16385", "article 1001 4", "reglement esp", "ticket valider", "bon liste");
                Assert.Contains("Règlement AVE -25.00", s);
                // Settling the return with "ave" creates a type_bon 1 voucher of 25 with an
                // automatic-creation label.
                Assert.Equal(25m, b.Sql("SELECT montant FROM bon WHERE type_bon = 1 AND libelle LIKE 'Création Automatique%'"));
                // The end-of-ticket voucher: the ticket of 100 reaches the threshold, the one of 75 does not.
                Assert.Equal(1L, b.Sql("SELECT count(*) FROM bon WHERE type_bon = 5"));
                // The single end-of-ticket voucher, worth 5, is tied to the 100.00 ticket.
                Assert.Equal(100m, b.Sql("SELECT l.pvtttc FROM bon JOIN ligvte AS l USING(no_ligvte) WHERE type_bon = 5 AND montant = 5"));
                // Reading card FID1 on a new ticket prints the member's vouchers and account
                // lines.
                s = Caisse.Commandes(b, "ticket nouveau 16385", "carte FID1");
                // Replace drops carriage returns so the multi-line match holds whatever line
                // ending the output uses.
                Assert.Contains("bons du membre : 1\n    AV20       AV     20.00", s.Replace("\r", ""));
                Assert.Contains("comptes du membre : 1 ligne(s) ; avoirs 0 (0.00), crédits 1 (30.00)", s);
            }
        }

        [Fact]
        public void J16_CarteDeFidelite()
        {
            using (BaseDeTest b = Base())
            {
                TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
                libre.Start();
                int port = ((IPEndPoint)libre.LocalEndpoint).Port;
                libre.Stop();
                using (FideliteStandIn fidelite = new FideliteStandIn(port))
                {
                    // Sets up the remote customer record with two pending gains: g-1, a price of
                    // 5, and g-2, an article code 2001.
                    fidelite.Clients["1654785"] = new FideliteStandIn.Client { Fiche = new JsonObject { ["customer_id"] = "1654785" } };
                    fidelite.Clients["1654785"].Gains.Add(new JsonObject { ["customer_id"] = "1654785", ["uuid"] = "g-1", ["price"] = "5" });
                    fidelite.Clients["1654785"].Gains.Add(new JsonObject { ["customer_id"] = "1654785", ["uuid"] = "g-2", ["code"] = "2001" });
                    // This ticket runs before the FidelisaUrl parameter row exists for the
                    // profile.
                    string s = Ticket(b, "article 1001", "carte FID1", "reglement esp", "ticket valider");
                    Assert.Contains("membre 1638401 Paul Durand, type Fidelite", s);
                    Assert.Contains("remise rf 5.25", s);
                    Assert.Equal(1638401L, b.Sql("SELECT no_carte FROM ligvte WHERE no_ligvte = 1654785"));
                    // The card's sales reach 100: 5 % of 105, and the counters start again from what is above 100.
                    Assert.Equal("5.00 0 0 1 25.00", b.Sql("SELECT vente || ' ' || n_passage || ' ' || n_article || ' ' || total_passage || ' ' || total_vente FROM carte WHERE no_carte = 1638401"));

                    b.Sql("INSERT INTO parametre (no_profil, nom, valeur) VALUES ('16385', 'FidelisaUrl', '" + fidelite.Adresse + "')");
                    // Two articles on card FID2, then the gift list, then gift 1 taken before
                    // paying.
                    s = Caisse.Commandes(b, "ticket nouveau 16385", "article 1001 2", "carte FID2", "carte cadeaux", "carte cadeau 1", "reglement esp", "ticket valider");
                    Assert.Contains("points 25 (utilisés 0), message «  », remise rf 5.00", s);
                    Assert.Contains("1. article 2001 pour 10 point(s)", s);
                    Assert.Contains("Points disponibles 25, utilisés 10", s);
                    // 5 points earned, 10 spent: the card keeps -5 of its own beside its 20 floating points.
                    Assert.Equal(-5, b.Sql("SELECT n_point FROM carte WHERE no_carte = 1654785"));
                    Assert.Equal(1001, b.Sql("SELECT fidelite FROM ligvte WHERE no_ligvte = 1671169"));
                    Assert.Contains("POST /customers/1654785/gains/g-1/consume 200", fidelite.Appels);
                    Assert.Contains("POST /points 200", fidelite.Appels);
                    Assert.Equal(-5, fidelite.Clients["1654785"].Points);

                    // The next gain is an article offered: the till adds it at 0, and the sale sends the customer.
                    b.Sql("INSERT INTO parametre (no_profil, nom, valeur) VALUES ('16385', 'FidelisaCodeCadeauxActif', 'true'), ('16385', 'FidelisaCodeCadeaux', '2001')");
                    // Same card with the gift parameters now set. The article 2001 line at 0.00 is
                    // the gift added by the till.
                    s = Caisse.Commandes(b, "ticket nouveau 16385", "article 1001", "carte FID2", "ticket total", "reglement esp", "ticket valider");
                    Assert.Contains("  2001              1 x     0.00 =      0.00", s);
                    Assert.Equal("julie.petit@exemple.fr", (string)fidelite.Clients["1654785"].Fiche["email"]);
                }
            }
        }

        [Fact]
        public void J17_CartesPrepayees()
        {
            using (BaseDeTest b = Base())
            {
                // Three tickets: prepaid card 1638401 sold for 40, CPA recharged by 30, then 4 x
                // 1001 (100.00) paid partly with CPA.
                string s = Ticket(b, "cartecp vendre 1638401 40", "reglement esp", "ticket valider",
                    "ticket nouveau 16385", "cartecp recharger CPA 30", "reglement esp", "ticket valider",
                    "ticket nouveau 16385", "article 1001 4", "cartecp payer CPA", "reglement esp", "ticket valider");
                Assert.Contains("Carte prépayée de 40.00 : RPP -40.00 ; reste 40.00", s);
                // CPA covers 80.00 of the 100.00 ticket, leaving 20.00 for cash.
                Assert.Contains("Paiement CPP par la carte CPA (valeur 80.00) : 80.00 ; reste 20.00", s);
                // The payment row of -40 links to the card that was sold, which now carries value
                // 40 and vendue true.
                Assert.Equal("40 true", b.Sql("SELECT valeur || ' ' || vendue FROM cp_carte JOIN modreg USING(no_cp_carte) WHERE rg = -40"));
                // Card 1638401 is emptied by the payment.
                Assert.Equal(0m, b.Sql("SELECT valeur FROM cp_carte WHERE no_cp_carte = 1638401"));
            }
        }

        [Fact]
        public void J17_RefusDesCartesPrepayees()
        {
            using (BaseDeTest b = Base())
            {
                // Paying with "rpp" when no prepaid card has been chosen to recharge makes
                // validation refuse the ticket with code 6.
                Assert.Contains("Ticket refusé : 6 : La carte prépayée à recharger n'existe pas", Ticket(b, "reglement rpp 20", "ticket valider"));
                // Six recharges on one ticket; the refusals it prints must include codes 7 to 11.
                // Which recharge gives which code is not checked.
                string s = Caisse.Commandes(b, "ticket nouveau 16385", "cartecp recharger CPE 10", "cartecp recharger CPB 10", "cartecp recharger CPD 10",
                    "cartecp recharger CPC 10", "cartecp recharger CPA 10", "cartecp recharger CPA 5", "reglement esp", "ticket valider");
                foreach (string code in new[] { "7 : ", "8 : ", "9 : ", "10 : ", "11 : " })
                    Assert.Contains(code, s);
                // The refused tickets leave no ligvte row outside entvte 1638401.
                Assert.Equal(0L, b.Sql("SELECT count(*) FROM ligvte WHERE no_entvte <> 1638401"));
            }
        }

        [Fact]
        public void RechargeBorneeAuMaximumDeLaCarte()
        {
            using (BaseDeTest b = Base())
            {
                // Starts card 1638401 at 280 and card 1671169 at 320, just under and above the
                // amounts the recharges can reach.
                b.Sql("UPDATE cp_carte SET valeur = 280 WHERE no_cp_carte = 1638401; UPDATE cp_carte SET valeur = 320 WHERE no_cp_carte = 1671169");
                string s = Ticket(b, "cartecp recharger CPA 30", "cartecp recharger CPC 30");
                // A 30 recharge on a card at 280 is cut to 20, and one on a card at 320 to 0. Both
                // results fit a ceiling of 300.
                Assert.Contains("Recharge RPP de la carte CPA (valeur 280.00) : -20.00", s);
                Assert.Contains("Recharge RPP de la carte CPC (valeur 320.00) : 0.00", s);
            }
        }

        [Fact]
        public void BonDejaRenduEtRemiseSousLaLimite()
        {
            using (BaseDeTest b = Base())
            {
                // Marks voucher AV15 as already returned before it is used again.
                b.Sql("UPDATE bon SET n_retour = 1 WHERE no_bon = 1654785");
                // Turns on the sale percentage limit at 20. A line discount above it is reported
                // under "solde".
                b.Session.Reglages.LocalComportement.OptionVente.BP100Solde = true;
                b.Session.Reglages.LocalComportement.OptionVente.P100Solde = 20;
                // A 30% line discount is above the limit of 20, so the rights list reports solde
                // 30.
                string s = Ticket(b, "article 1001 2", "bon AV15", "remise ligne 1 30", "ticket droits");
                Assert.Contains("BonAchatVente / RetourBonEliminer", s);
                Assert.Contains("pourcentage au-delà de la limite du magasin : solde 30, remise -1", s);
                // 20% equals the limit, so it is not reported as beyond it.
                s = Caisse.Commandes(b, "remise ligne 1 20", "ticket droits");
                Assert.DoesNotContain("solde 20", s);
            }
        }

        /// <summary>A save that fails, then is tried again: the card, the voucher taken and the end-of-ticket voucher count once.</summary>
        [Fact]
        public void SauvegardeEchoueePuisReprise()
        {
            using (BaseDeTest b = Base())
            {
                // A PL/pgSQL trigger that raises on every ligvte insert makes the save fail. RAISE
                // EXCEPTION without a code gives SQLSTATE P0001.
                b.Sql("CREATE FUNCTION panne() RETURNS trigger AS $$ BEGIN RAISE EXCEPTION 'panne'; END $$ LANGUAGE plpgsql;" +
                    " CREATE TRIGGER panne BEFORE INSERT ON ligvte FOR EACH ROW EXECUTE FUNCTION panne()");
                Assert.Contains("ERREUR : P0001: panne", Ticket(b, "article 1001 4", "carte FID1", "bon AV15", "reglement esp", "ticket valider"));
                // With the trigger dropped, the same ticket, still open in the session, is
                // validated again.
                b.Sql("DROP TRIGGER panne ON ligvte");
                Assert.Contains("Ticket validé", b.Session.Executer("ticket valider"));
                // The card counters show one visit, 4 articles and 100.00, as after a single save.
                Assert.Equal("1 4 100.00", b.Sql("SELECT total_passage || ' ' || total_article || ' ' || total_vente FROM carte WHERE no_carte = 1638401"));
                Assert.Equal(1, b.Sql("SELECT n_retour FROM bon WHERE no_bon = 1654785"));
                Assert.Equal(1L, b.Sql("SELECT count(*) FROM bon WHERE type_bon = 5"));
            }
        }
    }
}
