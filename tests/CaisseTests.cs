/*
 * Each test builds a fresh database with the till rows of caisse.sql. It then drives the Daemon
 * session with text commands, or calls its ticket directly, and checks the printed replies along
 * with the rows, signatures, logs and archives left behind. Days are opened and closed with
 * journee commands, tickets are built between ticket nouveau and ticket valider, and payments are
 * added with reglement, in that order. Hier and Demain are relative to today, so the expected
 * dates follow the day the tests run.
 */
using System;
using System.IO;
using RepCommon;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The till through the Daemon's commands (J10, J12, J14, J24), on the rows of Daemon/exemples/caisse.sql.
    /// </summary>
    public class CaisseTests
    {
        /// <summary>
        /// Formatted yyyy-MM-dd, the form passed to journee ouvrir and written into the SQL
        /// literals below; both are computed once, when the class loads.
        /// </summary>
        private static readonly string Hier = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd");
        private static readonly string Demain = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd");

        /// <summary>
        /// Every test gets its own database, so first numbers such as entvte or ligvte 16385 can be
        /// asserted exactly.
        /// </summary>
        private static BaseDeTest Base()
        {
            BaseDeTest b = new BaseDeTest();
            Caisse.Lignes(b);
            return b;
        }

        /// <summary>
        /// The signature column holds tab-separated fields: field 0 is O on the first row of a
        /// chain and N after it, field 1 is the previous row's signature and field 2 the row's own.
        /// Chaining is checked by comparing one row's field 2 with the next row's field 1.
        /// </summary>
        private static string[] Signature(BaseDeTest b, string Table, string Ou)
        {
            return ((string)b.Sql("SELECT signature FROM " + Table + " WHERE " + Ou)).Split('\t');
        }

        [Fact]
        public void J10_JourneeOuverteOuRefusee()
        {
            using (BaseDeTest b = Base())
            {
                // A future day is refused with code 5 and writes no entvte row, as the count of
                // zero right after shows.
                Assert.Contains("refusée : 5 : Date supérieure", b.Session.Executer("journee ouvrir " + Demain));
                Assert.Equal(0L, b.Sql("SELECT count(*) FROM entvte"));
                // Opening yesterday gives entvte 16385; opening today with no date is then refused
                // with code 7 because yesterday is still open.
                Assert.StartsWith("Journée ouverte : entvte 16385, date " + Hier, b.Session.Executer("journee ouvrir " + Hier));
                Assert.Contains("refusée : 7 : Vous devez clôturer la journée précédente", b.Session.Executer("journee ouvrir"));
                // Only yesterday's row is left, with an opening time and not closed.
                Assert.Equal(1L, b.Sql($"SELECT count(*) FROM entvte WHERE date_vte = '{Hier}' AND no_magasin = 16385 AND caisse = 1 AND ouverture IS NOT NULL AND NOT cloture"));
            }
        }

        /// <summary>
        /// Rebuilds from the database the string a sale line is signed over and checks it with
        /// Crypte.Verifier against field 2, the line's own signature.
        /// </summary>
        private static bool Verifie(BaseDeTest b, long No_LigVte)
        {
            return Crypte.Verifier(RepGestionBase.Signature.GetChaineVenteASigner(b.Session.Contexte, No_LigVte), Signature(b, "ligvte", "no_ligvte = " + No_LigVte)[2]);
        }

        [Fact]
        public void J12_DeuxTicketsEnregistresSignesEnChaine()
        {
            using (BaseDeTest b = Base())
            {
                // First ticket: 2 × 25.00 + 12.50 − 25.00 = 37.50 in cash; second: 3 × 12.50 +
                // 25.00 = 62.50 by card. A reglement without an amount takes what is left to pay,
                // as the modreg rows below show.
                string sortie = Caisse.Commandes(b, "journee ouvrir", "ticket nouveau " + Caisse.Caissier,
                    "article 1001 2", "article 2001", "article 1001 -1", "reglement esp", "ticket valider",
                    "ticket nouveau " + Caisse.Caissier, "article 2001 3", "article 1001", "reglement cb", "ticket valider");
                Assert.Contains("Ticket validé : n_debit 16385 (n° 1, NUR 1), ligvte 16385, total 37.50", sortie);
                Assert.Contains("Ticket validé : n_debit 32769 (n° 2, NUR 1), ligvte 32769, total 62.50", sortie);

                Assert.Equal("1001 2 50.00|2001 1 12.50|1001 -1 -25.00", b.Sql("SELECT string_agg(code || ' ' || qt_vte || ' ' || pvt, '|' ORDER BY code_ligne) FROM detvte WHERE no_ligvte = 16385"));
                // Tax lines are grouped by rate: the book line holds 12.50 with 0.65 of tax (12.50
                // − 12.50 / 1.055), and the two T-shirt lines net to one 25.00 line at 1.20.
                Assert.Equal("1.055 12.50 0.65|1.20 25.00 4.16", b.Sql("SELECT string_agg(taxe1 || ' ' || pvtttc || ' ' || tva, '|' ORDER BY code_ligne) FROM tvavte WHERE no_ligvte = 16385"));
                // On the second ticket the three books make a single 37.50 line at 1.055.
                Assert.Equal("1.055 37.50|1.20 25.00", b.Sql("SELECT string_agg(taxe1 || ' ' || pvtttc, '|' ORDER BY code_ligne) FROM tvavte WHERE no_ligvte = 32769"));
                Assert.Equal("16385 esp 37.50|32769 cb 62.50", b.Sql("SELECT string_agg(m.no_ligvte || ' ' || r.type_reg || ' ' || m.rg, '|' ORDER BY m.no_ligvte) FROM modreg AS m JOIN reglement AS r USING(no_reglement)"));

                // The first ticket opens the chain (O), and the second follows it (N), carrying
                // the first one's signature in field 1.
                string[] s1 = Signature(b, "ligvte", "no_ligvte = 16385"), s2 = Signature(b, "ligvte", "no_ligvte = 32769");
                Assert.Equal("O", s1[0]);
                Assert.Equal("N", s2[0]);
                Assert.Equal(s1[2], s2[1]);
                Assert.True(Verifie(b, 16385));
                Assert.True(Verifie(b, 32769));

                // Stock: 2 - 1 + 1 T-shirts and 1 + 3 books sold, every line integrated.
                Assert.Equal("16385 2|32769 4", b.Sql("SELECT string_agg(no_article || ' ' || qvt, '|' ORDER BY no_article) FROM article"));
                // IS DISTINCT FROM also counts lines whose maj is NULL, which a plain <> 2 would
                // skip.
                Assert.Equal(0L, b.Sql("SELECT count(*) FROM detvte WHERE maj IS DISTINCT FROM 2"));

                // The day's sales log in the zone folder gets one D line per detail with its
                // signed quantity, including the −1 return.
                string vte = File.ReadAllText(Path.Combine(b.ZonePath, "logs", "Vte-" + DateTime.Today.ToString("yyyyMMdd") + ".log"));
                Assert.Contains("|D|1001||T-shirt|-1|", vte);
                Assert.Contains("|D|2001||Livre|3|", vte);
            }
        }

        [Fact]
        public void J14_EspecesEtCarteAvecRendu_DesequilibreEtVideRefuses()
        {
            using (BaseDeTest b = Base())
            {
                // Card 20 plus cash 20 makes 40.00 against a 37.50 total (25.00 + 12.50), so 2.50
                // is to be given back.
                string sortie = Caisse.Commandes(b, "journee ouvrir", "ticket nouveau " + Caisse.Caissier, "article 1001", "article 2001",
                    "reglement cb 20", "reglement esp 20", "ticket total", "ticket valider");
                // The cash payment is cut to 17.50, what remained after the card, and the 2.50
                // over it is reported as change.
                Assert.Contains("Règlement ESP 17.50 ; reste 0.00 ; rendu 2.50", sortie);
                Assert.Contains("Total règlements 37.50 ; reste 0.00 ; rendu 2.50 ; équilibré True", sortie);
                // The cash payment keeps what was due; the excess handed and the change are the two change lines.
                Assert.Equal("cb 20|esp 17.50|rendu -2.50|rendu 2.50", b.Sql("SELECT string_agg(r.type_reg || ' ' || m.rg, '|' ORDER BY r.type_reg, m.rg) FROM modreg AS m JOIN reglement AS r USING(no_reglement)"));

                // An empty ticket is refused with code 3. The ticket stays open, so the next
                // commands add to it with no new ticket nouveau.
                Assert.Contains("Ticket refusé : 3 : Débit vide", Caisse.Commandes(b, "ticket nouveau " + Caisse.Caissier, "ticket valider"));
                sortie = Caisse.Commandes(b, "article 1001", "reglement esp 10", "ticket total", "ticket valider");
                // 25.00 due and 10 paid leave 15.00, so validation is refused with code 2.
                Assert.Contains("reste 15.00 ; rendu 0.00 ; équilibré False", sortie);
                Assert.Contains("Ticket refusé : 2 : Débit déséquilibré", sortie);
                // Refused tickets write no ligvte; only the first, balanced ticket is stored.
                Assert.Equal(1L, b.Sql("SELECT count(*) FROM ligvte"));
            }
        }

        [Fact]
        public void J24_ClotureChaineeALaVeille()
        {
            using (BaseDeTest b = Base())
            {
                // Yesterday: 25.00 − 12.50 = 12.50 in cash, then closed; today: 2 × 12.50 = 25.00
                // by card, then closed.
                string sortie = Caisse.Commandes(b, "journee ouvrir " + Hier, "ticket nouveau " + Caisse.Caissier, "article 1001", "article 2001 -1", "reglement esp",
                    "ticket valider", "journee cloturer", "journee ouvrir", "ticket nouveau " + Caisse.Caissier, "article 2001 2", "reglement cb", "ticket valider", "journee cloturer");
                // Splitting on the closing reply and counting the pieces gives the number of days
                // closed, here both.
                Assert.Equal(2, sortie.Split("clôturée : ").Length - 1);
                // Daily total codes are the date as yyyyMMdd followed by 1.
                string jour = DateTime.Today.ToString("yyyyMMdd") + "1", veille = DateTime.Today.AddDays(-1).ToString("yyyyMMdd") + "1";
                Assert.Equal("12.50 37.50 true", b.Sql($"SELECT gt || ' ' || gtp || ' ' || terminer FROM grandtotal WHERE code_grandtotal = {veille}"));
                // Today's perpetual total of 62.50 is yesterday's 37.50 plus today's 25.00.
                Assert.Equal("25.00 62.50 true", b.Sql($"SELECT gt || ' ' || gtp || ' ' || terminer FROM grandtotal WHERE code_grandtotal = {jour}"));
                string[] s1 = Signature(b, "grandtotal", "code_grandtotal = " + veille), s2 = Signature(b, "grandtotal", "code_grandtotal = " + jour);
                Assert.Equal("O", s1[0]);
                Assert.Equal("N", s2[0]);
                Assert.Equal(s1[2], s2[1]);
                // Today's chain string is rebuilt from the database and checked against field 2 of
                // today's signature.
                Assert.True(Crypte.Verifier(RepGestionBase.Signature.GetChaineGrandTotalJournalierASigner(b.Session.Contexte, DateTime.Today, 1), s2[2]));
                // Both days end closed, marked findejournee and given a closing time.
                Assert.Equal(2L, b.Sql("SELECT count(*) FROM entvte WHERE cloture AND findejournee AND fermeture IS NOT NULL"));

                // Each closing writes a zip under Archives/Journee, named by date and NUR, and
                // prints its path; archive verifier then checks its signature.
                string archive = Path.Combine(b.ZonePath, "Archives", "Journee", "Archive" + DateTime.Today.ToString("yyyyMMdd") + "-NUR1.zip");
                Assert.Contains("Archive : " + archive, sortie);
                Assert.EndsWith("signature valide", b.Session.Executer("archive verifier " + archive));
            }
        }

        /// <summary>Code 4: a day before the entry limit (parameter LimitDate), or a day before the last closed one.</summary>
        [Fact]
        public void JourneeVerrouillee()
        {
            using (BaseDeTest b = Base())
            {
                string avantHier = DateTime.Today.AddDays(-2).ToString("yyyy-MM-dd");
                // With LimitDate set to yesterday, the day before it is locked with code 4.
                b.Sql($"INSERT INTO parametre (no_profil, nom, valeur) VALUES ('16385', 'LimitDate', '{Hier}')");
                Assert.Contains("refusée : 4 : La date est verrouillée", b.Session.Executer("journee ouvrir " + avantHier));
                b.Sql("DELETE FROM parametre");
                // With the parameter gone, closing yesterday locks the day before it in the same
                // way.
                Assert.Contains("clôturée", Caisse.Commandes(b, "journee ouvrir " + Hier, "journee cloturer"));
                Assert.Contains("refusée : 4 : La date est verrouillée", b.Session.Executer("journee ouvrir " + avantHier));
                // The refused openings wrote nothing; only yesterday's row exists.
                Assert.Equal(1L, b.Sql("SELECT count(*) FROM entvte"));
            }
        }

        /// <summary>
        /// Closing refused while an earlier day of the till is open (11); a ticket refused once the day's end was done
        /// on the database by another till (12).
        /// </summary>
        [Fact]
        public void ClotureEtTicketRefuses()
        {
            using (BaseDeTest b = Base())
            {
                // Today is opened, then yesterday, then today again. Closing today is refused with
                // code 11 because yesterday on this till is still open, and no grandtotal row is
                // written.
                string sortie = Caisse.Commandes(b, "journee ouvrir", "journee ouvrir " + Hier, "journee ouvrir", "journee cloturer");
                Assert.Contains("Clôture refusée (11) : 11 : La journée précédente sur le poste n'est pas clôturée", sortie);
                Assert.Equal(0L, b.Sql("SELECT count(*) FROM grandtotal"));

                Caisse.Commandes(b, "ticket nouveau " + Caisse.Caissier, "article 1001", "reglement esp");
                // The day's end is set straight in the table, as another till would leave it,
                // after the ticket is built and before it is validated.
                b.Sql("UPDATE entvte SET findejournee = true WHERE date_vte = CURRENT_DATE");
                Assert.Contains("Ticket refusé : 12 : ", b.Session.Executer("ticket valider"));
                Assert.Equal(0L, b.Sql("SELECT count(*) FROM ligvte"));
            }
        }

        /// <summary>
        /// A line by article number for an article that has only a type 1 code; a line by sub-family when the sub-family
        /// has no tax group takes the shop's default one.
        /// </summary>
        [Fact]
        public void J12_LigneParArticleEtParFamille()
        {
            using (BaseDeTest b = Base())
            {
                b.Sql("UPDATE sous_famille SET no_groupe_taxe = NULL WHERE no_sous_famille = 16385");
                b.Session.Reglages.LocalComportement.TaxeDefault = "32769";
                Caisse.Commandes(b, "journee ouvrir", "ticket nouveau " + Caisse.Caissier);
                // The long overload adds a line by article number; it takes the article's type 1
                // code 1001 and its 25.00 price.
                evroBex.MetierDebit.DetVte ligne = b.Session.Ticket.AddDetail(b.Session.Contexte, 16385L, ralrifen_GestionStock.QueVeuxTu.TAction.None);
                Assert.Equal("1001 25.00", ligne.Code + " " + ligne.PV);
                // The (long?) cast picks the overload that adds a line by sub-family 16385,
                // quantity 1 at 10. With no tax group on the sub-family, TaxeDefault 32769 gives
                // the rate 1.055.
                Assert.Equal(1.055m, b.Session.Ticket.AddDetail(b.Session.Contexte, (long?)16385, 1, 10m).Taxe1);
                // 25.00 + 10.00 gives the 35.00 total.
                Assert.Contains("total 35.00", Caisse.Commandes(b, "reglement esp", "ticket valider"));
            }
        }

        /// <summary>
        /// A tax refund typed by hand stays when the refund is asked again (DetaxeFlottant); a payment not saved has no
        /// number; a handler taken off a payment no longer runs.
        /// </summary>
        [Fact]
        public void J14_DetaxeSaisieEtLigneDeReglement()
        {
            using (BaseDeTest b = Base())
            {
                // The dt payment type is added to both reglement tables under the same number and
                // type_reg.
                b.Sql("INSERT INTO rev_reglement (no_rev_reglement, no_reglement, type_reg, libelle, flag) VALUES (81921, 81921, 'dt', 'Détaxe', 5767680);" +
                    " INSERT INTO reglement (no_reglement, no_rev_reglement, type_reg, libelle, flag) VALUES (81921, 81921, 'dt', 'Détaxe', 5767680)");
                b.Session.Reglages.LocalComportement.OptionVente.DetaxeFlottant = true;
                // A refund of 3 is recorded as a payment of −3.00.
                Assert.Contains("Règlement DT -3.00", Caisse.Commandes(b, "journee ouvrir", "ticket nouveau " + Caisse.Caissier, "article 1001", "reglement dt 3"));
                // Asking again with no amount keeps the typed −3.00 while DetaxeFlottant is on.
                Assert.Contains("Règlement DT -3.00", b.Session.Executer("reglement dt"));

                // A payment added straight on the ticket is not saved, so it has no No_ModReg yet.
                evroBex.MetierDebit.ModReg reglement = b.Session.Ticket.AddModReg("esp", 10m);
                Assert.Null(reglement.No_ModReg);
                int appels = 0;
                EventHandler compte = (o, e) => appels++;
                // The handler is removed before Rg is read, and appels staying 0 shows it was not
                // called.
                reglement.EvRg += compte;
                reglement.EvRg -= compte;
                Assert.Equal(10m, reglement.Rg);
                Assert.Equal(0, appels);
            }
        }

        /// <summary>The local variables a script keeps on the ticket, each under its name.</summary>
        [Fact]
        public void J12_VariablesLocalesDuTicket()
        {
            using (BaseDeTest b = Base())
            {
                Caisse.Commandes(b, "journee ouvrir", "ticket nouveau " + Caisse.Caissier);
                // An int and a string are kept under their names; reading remise gives back the
                // int 5.
                b.Session.Ticket.SetVariableLocal("remise", 5);
                b.Session.Ticket.SetVariableLocal("message", "merci");
                Assert.Equal(5, b.Session.Ticket.GetVariableLocal("remise"));
            }
        }
    }
}
