/*
 * Drives the till's sales-day commands end to end: each test builds a fresh test database,
 * sometimes seeds a closed previous day, sends text commands through the session and checks the
 * replies, the rows left in the base and the text of the NF525 audit and daily log files. Base
 * comes first in every test, since every later step reads the session and folders it creates.
 * Every ticket, float and banking command is sent after "journee ouvrir", except in the drawer
 * test, which opens no day. Ids and amounts asserted in one step come from the commands run before
 * it in the same test, so the order of commands matters.
 */
using System;
using System.IO;
using System.Linq;
using RepCommon;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The float, parked, cancelled, corrected and reprinted tickets, the bank deposits and the drawer through the
    /// Daemon's commands (J11, J18-J23), on the rows of Daemon/exemples/caisse.sql and journee.sql.
    /// </summary>
    public class JourneeTests
    {
        /// <summary>
        /// Computed once when the class loads, as yyyy-MM-dd, so it can be pasted both into SQL
        /// date literals and into the "journee ouvrir" command.
        /// </summary>
        private static readonly string Hier = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd");

        /// <summary>
        /// Loads the till rows through Caisse.Lignes, then journee.sql on top. The SQL files insert
        /// under shop 16385, so another shop number is applied afterwards by renumbering the
        /// magasin, article and profil rows. The caller disposes the returned base.
        /// </summary>
        private static BaseDeTest Base(string NoMagasin = "16385")
        {
            BaseDeTest b = new BaseDeTest(NoMagasin);
            Caisse.Lignes(b);
            b.Sql(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "journee.sql")));
            if (NoMagasin != "16385")
                b.Sql($"UPDATE magasin SET no_magasin = {NoMagasin}; UPDATE article SET no_magasin = {NoMagasin}; UPDATE profil SET no_magasin = {NoMagasin}");
            return b;
        }

        private static string Audit(BaseDeTest b)
        {
            string dossier = Path.Combine(b.ZonePath, "audit-nf525");
            // Reads every .log file under the audit folder and its subfolders into one string. The
            // file order is not fixed, so callers only test for contained text.
            return string.Concat(Directory.GetFiles(dossier, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText));
        }

        private static string Journal(BaseDeTest b, string Nom)
        {
            // The daily log name is the given prefix, a dash and today's date as yyyyMMdd, which
            // matches a file written during the same test.
            return File.ReadAllText(Path.Combine(b.ZonePath, "logs", Nom + "-" + DateTime.Now.ToString("yyyyMMdd") + ".log"));
        }

        /// <summary>Yesterday, closed: a ticket paid 60 in cash, a float of 150 and 100 banked.</summary>
        private static void Veille(BaseDeTest b)
        {
            // The day row is flagged both closed and end-of-day, so opening today starts a new
            // day. The ticket, payment and cash-management rows hang off it through no_entvte and
            // no_ligvte 16385.
            b.Sql($"INSERT INTO entvte (no_entvte, no_magasin, no_rev_entite, date_vte, caisse, ouverture, cloture, findejournee) VALUES (16385, 16385, 16385, '{Hier}', 1, '{Hier} 08:00', true, true);" +
                $"INSERT INTO ligvte (no_ligvte, no_entvte, n_debit, heure, pvtttc) VALUES (16385, 16385, 16385, '{Hier} 10:00', 60);" +
                "INSERT INTO modreg (no_modreg, no_ligvte, no_reglement, no_rev_reglement, rg) VALUES (16385, 16385, 16385, 16385, 60);" +
                "INSERT INTO gestioncaisse (no_gestioncaisse, no_entvte, no_monnaies, fondcaisse, remiseespece) VALUES (16385, 16385, 16385, 150, 100)");
        }

        [Fact]
        public void J11_FondProposeDeLaVeillePuisSaisiEnPieces()
        {
            using (BaseDeTest b = Base())
            {
                Veille(b);
                b.Session.Parametres.LocalComportement.OptionVente.GestionFondCaisse = true;
                // The proposed row is reported under 32769, the id later queried as today's
                // no_entvte.
                string s = Caisse.Commandes(b, "journee ouvrir", "journee fondcaisse");
                // 60 of cash taken + 150 of float - 100 banked.
                Assert.Contains("gestioncaisse 32769 (€) : fondcaisse 110 (calculé 110)", s);
                // Typing the float as pieces replaces the proposed 110 with the counted total, and
                // the reply keeps the computed 110 beside it.
                s = b.Session.Executer("journee fondcaisse B050=3 P002=5 PC50=4");
                Assert.Contains("Changement du fond de caisse de 110,00 € vers 162,00 €", s);
                Assert.Contains("fondcaisse 162.00 (calculé 110) détail [B050=3 P002=5 PC50=4]", s);
                // detailfc keeps the pieces as XML elements named after each code.
                Assert.Contains("<B050>3</B050>", (string)b.Sql("SELECT detailfc FROM gestioncaisse WHERE no_entvte = 32769"));
                // The audit entry is tab-separated under code 170 and gives both the new and the
                // old float.
                Assert.Contains("170\tTraitement du fond de caisse\tFonds de caisse est de 162,00 €, ancien fond de caisse était de 110,00 €", Audit(b));
            }
        }

        [Fact]
        public void J11_SansGestionDuFondOuAvecLeFondIdentique()
        {
            using (BaseDeTest b = Base())
            {
                Veille(b);
                // Without a float option nothing is proposed; a float typed then is a new row, logged as set.
                string s = Caisse.Commandes(b, "journee ouvrir", "journee fondcaisse", "journee fondcaisse 50");
                Assert.Contains("Aucune ligne gestioncaisse", s);
                Assert.Contains("fond de caisse défini à : 50,00 €", s);
                Assert.Contains("Fonds de caisse est de 50,00 €", Audit(b));
                // IdentFondCaisse: yesterday's float again.
                b.Sql("DELETE FROM gestioncaisse WHERE no_entvte = 32769; DELETE FROM entvte WHERE no_entvte = 32769");
                b.Session.Parametres.LocalComportement.OptionVente.IdentFondCaisse = true;
                // With IdentFondCaisse, the proposal is yesterday's float of 150 as it stood, not
                // the 110 that cash taken and banking would give.
                Assert.Contains("fondcaisse 150 (calculé 150)", Caisse.Commandes(b, "journee ouvrir", "journee fondcaisse"));
            }
        }

        [Fact]
        public void J11_FondEnDeviseDeLaVeille()
        {
            using (BaseDeTest b = Base())
            {
                Veille(b);
                // The shop's second currency: yesterday, a float of 20 dollars and 40 taken in a foreign-currency payment type.
                b.Sql("INSERT INTO monnaies (no_monnaies, nom, symbole, code_int) VALUES (32769, 'Dollar', '$', 'USD');" +
                    "INSERT INTO parite (no_parite, no_monnaies, date_parite, taux) VALUES (32769, 32769, '2000-01-01', 1.1); UPDATE magasin SET no_double_monnaie = 32769;" +
                    "INSERT INTO reglement (no_reglement, no_rev_reglement, type_reg, libelle, flag) VALUES (3309569, 3309569, 'usd', 'Dollars', 8192);" +
                    "INSERT INTO modreg (no_modreg, no_ligvte, no_reglement, no_rev_reglement, rg, valeurdevise) VALUES (32769, 16385, 3309569, 3309569, 36, 40);" +
                    "INSERT INTO gestioncaisse (no_gestioncaisse, no_entvte, no_monnaies, fondcaisse, remiseespece) VALUES (32769, 16385, 32769, 20, 0)");
                b.Session.Parametres.LocalComportement.OptionVente.GestionFondCaisse = true;
                // Worked: 20 dollars of float plus the 40 taken in dollars (valeurdevise) gives 60
                // under the $ symbol. The rg of 36 is not part of that sum.
                Assert.Contains("($) : fondcaisse 60 (calculé 60)", Caisse.Commandes(b, "journee ouvrir", "journee fondcaisse"));
            }
        }

        [Fact]
        public void J14_TypeDuReglement()
        {
            using (BaseDeTest b = Base())
            {
                Caisse.Commandes(b, "journee ouvrir");
                // After opening, the day's payment types are read back: "cb" must not carry the
                // cash behaviour, and "esp" must.
                Assert.False(b.Session.Journee.GetReglement("cb").IsComportementReglement(ComportementReglement.TypeEspece));
                Assert.True(b.Session.Journee.GetReglement("esp").IsComportementReglement(ComportementReglement.TypeEspece));
            }
        }

        [Fact]
        public void J18_TicketEnAttenteRepris()
        {
            using (BaseDeTest b = Base())
            {
                try
                {
                    // Ticket 16385's T-shirt is parked while cashier 3276801 rings up and pays a
                    // book. The parked ticket is then taken back and totalled at 25.00.
                    string s = Caisse.Commandes(b, "journee ouvrir", "ticket nouveau 16385", "article 1001", "ticket attente",
                        "ticket nouveau 3276801", "article 2001", "reglement esp", "ticket valider", "ticket reprise 16385", "ticket total");
                    // Parking reports one waiting ticket, and taking it back reports none left.
                    Assert.Contains(") : caissier 7 ; 1 ticket(s) en attente", s);
                    Assert.Contains(") : caissier 7, total 25.00 ; 0 ticket(s) encore en attente", s);
                    // Both tickets end up signed. The resumed one is validated as n_debit 32769
                    // and keeps cashier 16385 and its 25.00 total.
                    Assert.Contains("Ticket validé : n_debit 32769", Caisse.Commandes(b, "reglement cb", "ticket valider"));
                    Assert.Equal(2L, b.Sql("SELECT count(*) FROM ligvte WHERE signature IS NOT NULL"));
                    Assert.Equal(25.00m, b.Sql("SELECT pvtttc FROM ligvte WHERE n_debit = 32769 AND no_vendeur = 16385"));
                    string audit = Audit(b);
                    // Audit codes 50 and 60 log the waiting count on parking and on taking back.
                    // The double space in the first message is part of the expected text.
                    Assert.Contains("Audit50_TempsDeTravailConcernéParLaVente\tTotal du nombre de débits en attente  sur la caisse : 1", audit);
                    Assert.Contains("Audit60_TempsDeTravailConcernéParLaVente\tTotal du nombre de débits en attente sur la caisse : 0", audit);

                    // Two tickets parked by one cashier: GetMetierDebit gives none back.
                    s = Caisse.Commandes(b, "ticket nouveau 3276801", "article 1001", "ticket attente", "ticket nouveau 3276801", "article 2001",
                        "ticket attente", "ticket reprise 3276801", "ticket reprise");
                    Assert.Contains("Caissier 3276801 : 2 ticket(s) en attente, aucun repris", s);
                    Assert.Contains("caissier 3276801 (8), total 12.50", s);
                }
                finally
                {
                    // Parked tickets are held per sales day in static dictionaries: the next test's day has the same id.
                    b.Session.Journee?.ClearPauseDebit();
                }
            }
        }

        [Fact]
        public void J19_TicketAnnuleEtTicketCorrige()
        {
            using (BaseDeTest b = Base())
            {
                // Two T-shirts at 25 make ticket 16385 worth 50, paid in cash.
                Caisse.Commandes(b, "journee ouvrir", "ticket nouveau 16385", "article 1001 2", "reglement esp", "ticket valider");
                // Cancelling writes a twin ticket 32769 of typevente 2 that points at 16385. Its
                // total, payments and quantities are negated, to -50.00 and -2.
                string s = b.Session.Executer("ticket annuler 16385 erreur");
                Assert.Contains("ligvte 16385 : n_debit 16385, entvte 16385, typevente 0, annulation True", s);
                Assert.Contains("ligvte 32769 : n_debit 32769, entvte 16385, typevente 2, annulation True, annule 16385, corrige , total -50.00, libellé erreur, signé oui", s);
                Assert.Equal(-50.00m, b.Sql("SELECT sum(rg) FROM modreg WHERE no_ligvte = 32769"));
                Assert.Equal(-2L, b.Sql("SELECT sum(qt_vte) FROM detvte WHERE no_ligvte = 32769"));
                // The signature column is tab-separated. Field 2 is checked against the chain
                // rebuilt for ligvte 32769, so the twin is signed like any sale.
                Assert.True(Crypte.Verifier(RepGestionBase.Signature.GetChaineVenteASigner(b.Session.Contexte, 32769),
                    ((string)b.Sql("SELECT signature FROM ligvte WHERE no_ligvte = 32769")).Split('\t')[2]));
                // Code 190 marks the accounting cancellation in the audit.
                Assert.Contains("190\tAnnulation comptable de ticket", Audit(b));

                // Corrected: one T-shirt taken back and a book added; the new ticket and the cancelling twin are saved together.
                Caisse.Commandes(b, "ticket nouveau 16385", "article 1001", "reglement cb", "ticket valider");
                // Ticket 49153 (one T-shirt at 25) is corrected, and the corrected ticket comes
                // out as n_debit 81921.
                s = Caisse.Commandes(b, "ticket corriger 49153 taille", "article 1001 -1", "article 2001", "reglement cb", "ticket valider");
                Assert.Contains("Ticket validé : n_debit 81921", s);
                Assert.Equal(true, b.Sql("SELECT annulation FROM ligvte WHERE no_ligvte = 49153"));
                // The cancelling twin of 49153 carries -25.00 with typevente 2. The corrected
                // ticket, linked by no_ligvtemodif, is 12.50: the book alone, once the T-shirt is
                // taken back.
                Assert.Equal("2 -25.00", b.Sql("SELECT typevente || ' ' || pvtttc FROM ligvte WHERE no_ligvteann = 49153 AND signature IS NOT NULL"));
                Assert.Equal(12.50m, b.Sql("SELECT pvtttc FROM ligvte WHERE no_ligvtemodif = 49153 AND typevente = 0 AND signature IS NOT NULL"));
            }
        }

        [Fact]
        public void J19_AnnulationRefuseeDeuxFoisEtJourneeClose()
        {
            using (BaseDeTest b = Base("32769"))
            {
                // Opening with yesterday's date puts the sale on a past day, in shop 32769.
                Caisse.Commandes(b, "journee ouvrir " + Hier, "ticket nouveau 16385", "article 2001", "reglement esp", "ticket valider");
                // Both cancels' replies come back in one output. Line index 2 is expected to hold
                // the second cancel's refusal, because 16385 is already cancelled.
                Assert.StartsWith("ERREUR : 0x10000B4", Caisse.Commandes(b, "ticket annuler 16385 erreur", "ticket annuler 16385 autre").Split('\n')[2]);
                // The refusal leaves the original's label as it was, with no audit line.
                Assert.Equal("erreur", b.Sql("SELECT libelle FROM ligvte WHERE no_ligvte = 16385"));
                Assert.DoesNotContain("[autre]", Audit(b));
                // A second ticket, 49153, is sold, and the day is closed before that ticket is
                // cancelled.
                Caisse.Commandes(b, "ticket nouveau 16385", "article 1001", "reglement esp", "ticket valider", "journee cloturer");
                // The day is closed: the cancelling ticket goes to a day of till 101 on the same date, in this shop above 32767.
                Assert.Contains("typevente 2, annulation True, annule 49153", b.Session.Executer("ticket annuler 49153"));
                Assert.Equal(32769L, b.Sql("SELECT e.no_magasin FROM ligvte JOIN entvte AS e USING(no_entvte) WHERE no_ligvteann = 49153"));
                // Convert accepts whichever integer type the caisse column is returned as.
                Assert.Equal(101, Convert.ToInt32(b.Sql("SELECT e.caisse FROM ligvte JOIN entvte AS e USING(no_entvte) WHERE no_ligvteann = 49153")));
            }
        }

        [Fact]
        public void J24_ClotureVerifieLesTicketsAnnulesSansFauxDefaut()
        {
            using (BaseDeTest b = Base())
            {
                Caisse.Commandes(b, "journee ouvrir", "ticket nouveau 16385", "article 1001", "reglement esp", "ticket valider",
                    "ticket nouveau 16385", "article 2001", "reglement esp", "ticket valider", "ticket annuler 16385");
                // The original, flagged after its signature, and the cancelling ticket pass; a total changed in the base does not.
                b.Sql("UPDATE ligvte SET pvtttc = 99 WHERE no_ligvte = 32769");
                // Closing rechecks the signed tickets, and only the total edited in the base may
                // be reported.
                Assert.Contains("clôturée", b.Session.Executer("journee cloturer"));
                // Audit lines are tab-separated with the message in field 3. Joining the matches
                // with "|" makes the next equality fail on any extra fault line.
                string defauts = string.Join("|", Audit(b).Split('\n').Where(l => l.Contains("\t90\tDéfaut d'intégrité\tSur le ticket")).Select(l => l.Split('\t')[3]));
                Assert.Equal("Sur le ticket 32769", defauts);
            }
        }

        [Fact]
        public void J24_GrandTotalChaineMalgreUneAutreCaisse()
        {
            using (BaseDeTest b = Base())
            {
                // Yesterday's grand total of this till (NUR 1), then a newer row written by till NUR 2.
                b.Sql($"INSERT INTO grandtotal (no_grandtotal, code_grandtotal, gtp, terminer) VALUES (16385, {DateTime.Today.AddDays(-1):yyyyMMdd}1, 100, true)," +
                    $" (32770, {DateTime.Today:yyyyMMdd}2, 500, true)");
                // Worked: this till's last total of 100 plus today's 25 sale gives gtp 125.
                // Starting from till 2's newer 500 would give 525 instead.
                string s = Caisse.Commandes(b, "journee ouvrir", "ticket nouveau 16385", "article 1001", "reglement esp", "ticket valider", "journee cloturer");
                Assert.Contains("gt 25.00, gtp 125.00", s);
            }
        }

        [Fact]
        public void J20_ImpressionsCompteesPuisDuplicataSigne()
        {
            using (BaseDeTest b = Base())
            {
                Caisse.Commandes(b, "journee ouvrir", "ticket nouveau 16385", "article 1001", "reglement esp", "ticket valider");
                // The first print counts as the original and adds no duplicate row.
                Assert.Equal("Ticket ligvte 16385 : imprimé 1 fois", b.Session.Executer("ticket imprimer 16385"));
                string s = Caisse.Commandes(b, "ticket imprimer 16385", "ticket imprimer 16385");
                Assert.Contains("imprimé 3 fois", s);
                // Each later print adds a duplicate row for user 16385, so prints 2 and 3 give
                // duplicata tickets 1 and 2.
                Assert.Equal(2L, b.Sql("SELECT count(*) FROM duplicata WHERE no_ligvte = 16385 AND no_rev_user = 16385"));
                string[] signature = ((string)b.Sql("SELECT signature FROM duplicata WHERE ticket = 2")).Split('\t');
                // Field 1 of the second duplicate's signature must equal field 2 of the first,
                // which chains the duplicates. Field 2 is then verified against the chain built
                // for id 32769.
                Assert.Equal(((string)b.Sql("SELECT signature FROM duplicata WHERE ticket = 1")).Split('\t')[2], signature[1]);
                Assert.True(Crypte.Verifier(RepGestionBase.Signature.GetChaineDuplicataASigner(b.Session.Contexte, 32769), signature[2]));
                // The cancelling ticket, a clone of the printed one, has never been printed.
                Caisse.Commandes(b, "ticket annuler 16385");
                // Its first print is therefore the original again, so no duplicate row exists for
                // it.
                Assert.Equal("Ticket ligvte 32769 : imprimé 1 fois", b.Session.Executer("ticket imprimer 32769"));
                Assert.Equal(0L, b.Sql("SELECT count(*) FROM duplicata WHERE no_ligvte = 32769"));
            }
        }

        [Fact]
        public void J21_EspecesAttenduesEtRemiseEnBanque()
        {
            using (BaseDeTest b = Base())
            {
                // 30 handed for 25: the change given back is not in the drawer.
                string s = Caisse.Commandes(b, "journee ouvrir", "journee fondcaisse 100", "ticket nouveau 16385", "article 1001", "reglement esp 30",
                    "ticket valider", "ticket nouveau 16385", "article 2001", "reglement cb", "ticket valider", "journee remisebanque");
                // Worked: a float of 100 plus 25 of cash sales makes 125 in the drawer, and the 25
                // of cash is the computed amount to bank. The card sale adds nothing.
                Assert.Contains("Monnaie Euro : fond 100.00, espèces 25.00, frais de caisse 0.00, en caisse 125.00, à remettre (calculé) 25.00", s);
                // Banking a counted 104 leaves a new float of 125 - 104 = 21. The row keeps the
                // computed 25 beside the typed amount.
                s = b.Session.Executer("journee remisebanque B020=5 P002=2");
                Assert.Contains("Remise en banque définie à : 104,00 €", s);
                Assert.Contains("Nouveau fond après la remise : 21.00", s);
                Assert.Contains("remiseespece 104.00 (calculé 25.00) détail [B020=5 P002=2]", s);
                // The same line is written to the Vte daily log, and to the audit together with
                // the old amount of 0.
                Assert.Contains("Remise en banque définie à : 104,00 €", Journal(b, "Vte"));
                Assert.Contains("La remise espèces est de 104,00 €, ancienne remise espèces était de 0,00 €", Audit(b));
                // Till fees of 60 taken from the cash: nothing left to bank.
                b.Sql("INSERT INTO modreg (no_modreg, no_ligvte, no_reglement, no_rev_reglement, rg) VALUES (3276801, 16385, 3309569, 3309569, 60);" +
                    "INSERT INTO reglement (no_reglement, no_rev_reglement, type_reg, libelle, flag) VALUES (3309569, 3309569, 'fc', 'Frais', 13107200)");
                // The drawer drops to 125 - 60 = 65, and the computed amount to bank shows 0.00
                // rather than 25 - 60.
                Assert.Contains("frais de caisse 60.00, en caisse 65.00, à remettre (calculé) 0.00", b.Session.Executer("journee remisebanque"));
            }
        }

        [Fact]
        public void J22_RemiseEnAveugleEssaisComptes()
        {
            using (BaseDeTest b = Base())
            {
                // Three blind entries are allowed before the wrong amounts are kept.
                b.Session.Parametres.LocalComportement.OptionVente.ErreurAveugle = 3;
                // A cash ticket of 25 (T-shirt) and a card ticket for the book set the expected
                // totals, which the blind entry never shows.
                string s = Caisse.Commandes(b, "journee ouvrir", "ticket nouveau 16385", "article 1001", "reglement esp", "ticket valider",
                    "ticket nouveau 16385", "article 2001", "reglement cb", "ticket valider", "journee aveugle");
                // The expected totals are not shown.
                Assert.Contains("1 : Espèces (€) saisi 0.00\n2 : Carte bancaire (€) saisi 0.00", s.Replace("\r", ""));
                // "25 10" misses the card total and "20 12.5" misses the cash one, leaving 2 and
                // then 1 tries. Nothing is saved while tries remain.
                s = Caisse.Commandes(b, "journee aveugle 25 10", "journee aveugle 20 12.5");
                Assert.Contains("refusée : 1 : Tous les montant ne sont pas correctement saisie ; essais restants 2", s);
                Assert.Contains("essais restants 1", s);
                Assert.Equal(0L, b.Sql("SELECT count(*) FROM remiseaveugle"));
                // Past the allowed count, the wrong amounts are saved with the number of errors.
                s = b.Session.Executer("journee aveugle 20 10");
                Assert.Contains("Nombre d'erreur de saisie de remise en banque : 2", s);
                Assert.Contains("Essais restants 0", s);
                // Entries are saved in entry order as payment type and amount. The cash entry also
                // becomes the day's remiseespece of 20.
                Assert.Equal("esp 20 cb 10", b.Sql("SELECT string_agg(r.type_reg || ' ' || a.montant, ' ' ORDER BY a.no_remiseaveugle) FROM remiseaveugle AS a JOIN reglement AS r USING(no_reglement)"));
                Assert.Equal(20m, b.Sql("SELECT remiseespece FROM gestioncaisse WHERE no_entvte = 16385"));
            }
        }

        [Fact]
        public void J22_RemiseEnAveugleJusteDuPremierCoup()
        {
            using (BaseDeTest b = Base())
            {
                b.Session.Parametres.LocalComportement.OptionVente.ErreurAveugle = 3;
                // 40 is handed over for a 25 ticket, so the expected cash is 25. "25 0" therefore
                // matches at once, and no error count is written.
                string s = Caisse.Commandes(b, "journee ouvrir", "ticket nouveau 16385", "article 1001", "reglement esp 40", "ticket valider", "journee aveugle 25 0");
                Assert.DoesNotContain("Nombre d'erreur", s);
                Assert.Contains("Remise en banque du règlement Espèces définie à : 25,00 €", s);
                Assert.Contains("remiseespece 25 ", s);
            }
        }

        [Fact]
        public void J23_OuverturesDuTiroirComptees()
        {
            using (BaseDeTest b = Base())
            {
                // Each "journee tiroir" counts one opening for the post, and the second call also
                // gives the date of the last opening.
                Assert.Contains("Tiroir du poste poste1 : 1 ouverture(s)", b.Session.Executer("journee tiroir"));
                Assert.Contains("Tiroir du poste poste1 : 2 ouverture(s), la dernière le " + DateTime.Today.ToString("yyyy-MM-dd"), b.Session.Executer("journee tiroir"));
                // The count is also written to the app log behind an AUDIT marker.
                Assert.Contains("AUDIT\t2 ouverture(s) du tiroir", Journal(b, "app"));
                // A till without its caisses_log row: the file's error.
                b.Sql("DELETE FROM caisses_log");
                Assert.Equal("ERREUR : 0x10000B0", b.Session.Executer("journee tiroir"));
            }
        }
    }
}
