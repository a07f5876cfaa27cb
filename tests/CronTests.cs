/*
 * Each test builds a fresh database, inserts the shops and sales it needs by SQL and runs an
 * evroBex task through Cron. It then checks the reply, the rows, the logs and the archives.
 * Monthly totals are keyed by month code followed by 1 and chained by signature, so Periodes
 * closes two past months before the archive and chain checks. Month offsets are taken from Mois,
 * the first day of the current month, so what is expected for the last month depends on today's
 * day.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using evroBex;
using Xunit;

namespace Tests
{
    /// <summary>
    /// evroBex's scheduled tasks through `cron <task> [args.xml]` (J2, J3, J4) and `archive verifier` (J5), then the
    /// codes of MetierGrandTotalPeriode.CalculGrandTotalPeriode.
    /// </summary>
    public class CronTests
    {
        /// <summary>Two shops (codes 1 and 2) in euros, as a sales day needs them to be loaded and closed.</summary>
        private const string Magasins = @"
INSERT INTO monnaies (no_monnaies, nom, symbole, code_int) VALUES (16385, 'Euro', '€', 'EUR');
INSERT INTO parite (no_parite, no_monnaies, date_parite, taux) VALUES (16385, 16385, '2000-01-01', 1);
INSERT INTO magasin (no_magasin, code_magasin, nom, ville, t_nomsociete, no_monnaies, no_pays) VALUES
 (16385, 1, 'Centre', 'Lyon', 'Mode', 16385, 16385), (32769, 2, 'Gare', 'Paris', 'Mode', 16385, 16385);";

        /// <summary>
        /// Adding months to a first of the month always gives a first of the month, so AddDays(14)
        /// in Periodes lands on the 15th.
        /// </summary>
        private static readonly DateTime Mois = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);

        /// <summary>
        /// With no Xml the command ends in an empty file name and the task gets no argument file;
        /// with Xml, args.xml is rewritten on each call.
        /// </summary>
        private static string Cron(BaseDeTest b, string Tache, string Xml = null)
        {
            string fichier = "";
            if (Xml != null)
            {
                fichier = Path.Combine(b.ZonePath, "args.xml");
                File.WriteAllText(fichier, Xml);
            }
            return b.Session.Executer("cron evroBex." + Tache + " " + fichier);
        }

        /// <summary>An opened day of NUR 1 in shop 16385 with one ticket of one line (pvtttc).</summary>
        private static void Journee(BaseDeTest b, long No, DateTime Jour, decimal Pvtttc)
        {
            // The three rows share the number No. The day has an opening time but is neither
            // closed nor ended, so closing it is left to the task.
            b.Sql(string.Format(@"INSERT INTO entvte (no_entvte, no_magasin, date_vte, caisse, ouverture) VALUES ({0}, 16385, '{1:yyyy-MM-dd}', 1, '{1:yyyy-MM-dd} 08:00');
INSERT INTO ligvte (no_ligvte, no_entvte, n_debit, pvtttc) VALUES ({0}, {0}, 16385, {2});
INSERT INTO detvte (no_detvte, no_ligvte, qt_vte, pv, pvt, pvtttc, taxe1) VALUES ({0}, {0}, 1, {2}, {2}, {2}, 1.2);", No, Jour, Pvtttc));
        }

        /// <summary>
        /// The monthly archive the grand total task is expected to write: one zip per month, for
        /// NUR 1.
        /// </summary>
        private static string Zip(BaseDeTest b, DateTime M)
        {
            return Path.Combine(b.ZonePath, "Archives", "Mois", $"Archive{M:yyyyMM}-NUR1.zip");
        }

        [Fact]
        public void J2_JourneesAControler()
        {
            using (BaseDeTest b = new BaseDeTest())
            {
                // Two days are left open: shop 1 till 3 with a non-empty controle message, and
                // shop 2 with an empty one. Only the first is reported, as an error naming the
                // shop and till.
                b.Sql(Magasins + @"INSERT INTO entvte (no_entvte, no_magasin, date_vte, caisse, findejournee, controle) VALUES
 (16385, 16385, '2026-01-05', 3, false, 'Débit 1-1 : ventes 30, règlements 20'), (32769, 32769, '2026-01-06', 1, false, '');");
                string sortie = Cron(b, "TacheCronControleVentes");
                Assert.Contains("IsError : True", sortie);
                Assert.Contains("magasin 1 Centre Lyon (Mode) caisse 3", sortie);
                Assert.DoesNotContain("Gare", sortie);

                // Once every controle is empty, the task reports no error and lists no till, here
                // run with an empty CronArgsCV file.
                b.Sql("UPDATE entvte SET controle = ''");
                sortie = Cron(b, "TacheCronControleVentes", "<CronArgsCV />");
                Assert.Contains("IsError : False", sortie);
                Assert.DoesNotContain("caisse", sortie);
            }
        }

        [Fact]
        public void J3_MiseAJourClotureTransfertAjustement()
        {
            using (BaseDeTest b = new BaseDeTest())
            {
                // Size M: 1 in stock, 3 sold; shop 2 holds 1 of it. Size L: none in stock, 1 sold, VAT 20 % at that date.
                // Till 2 (NUR 2) is out of the tills asked for.
                b.Sql(Magasins + @"
INSERT INTO collection (no_collection, libelle) VALUES (16385, 'Permanent');
INSERT INTO taxe (no_taxe, no_groupe_taxe, no_pays, ordre) VALUES (16385, 16385, 16385, 1);
INSERT INTO tauxtaxe (no_tauxtaxe, no_taxe, taux, date, date_debut, date_fin) VALUES (16385, 16385, 0.2, '2014-01-01', '2014-01-01', '2099-12-31');
INSERT INTO modele (no_modele, code_modele, no_groupe_taxe) VALUES (16385, 'R100', 16385);
INSERT INTO critmod (no_critmod, no_modele) VALUES (16385, 16385);
INSERT INTO libtaille (no_libtaille, libelle, ordre) VALUES (16385, 'M', 1), (32769, 'L', 2);
INSERT INTO code (no_code, code, type) VALUES (16385, 'ean1', 1), (32769, 'ean2', 1);
INSERT INTO critcode (no_code, no_critmod, no_libtaille) VALUES (16385, 16385, 16385), (32769, 16385, 32769);
INSERT INTO article (no_article, no_magasin, no_critmod, no_libtaille, stock, pa, pa_hc, pva) VALUES
 (16385, 16385, 16385, 16385, 1, 10, 10, 30), (32769, 32769, 16385, 16385, 1, 10, 10, 30), (49153, 16385, 16385, 32769, 0, 10, 10, 30);
INSERT INTO entvte (no_entvte, no_magasin, date_vte, caisse, ouverture) VALUES
 (16385, 16385, CURRENT_DATE, 1, CURRENT_DATE + time '08:00'), (16386, 16385, CURRENT_DATE, 2, CURRENT_DATE + time '08:00');
INSERT INTO ligvte (no_ligvte, no_entvte, n_debit, pvtttc) VALUES (16385, 16385, 16385, 120), (16386, 16386, 16386, 30);
INSERT INTO detvte (no_detvte, no_ligvte, code, qt_vte, pv, pvt, pvtttc, taxe1) VALUES
 (16385, 16385, 'ean1', 3, 30, 90, 90, 1.2), (32769, 16385, 'ean2', 1, 30, 30, 30, 1.2), (16386, 16386, 'ean1', 1, 30, 30, 30, 1.2);");
                // The default collection is 16385, the one inserted above.
                b.Session.Reglages.LocalComportement.CollectionDefaut = "16385";
                // Sales of shop 16385, transfers from shop code 2, till 1 only, with closing; till
                // 2's day and ticket are outside this range.
                string sortie = Cron(b, "TacheCronMajVentes", @"<CronArgsMajVente><ParameCaisse><ListMagasin><string>16385</string></ListMagasin>
<ListMagasinTra><int>2</int></ListMagasinTra><AllCaisse>false</AllCaisse><CaisseDeb>1</CaisseDeb><CaisseFin>1</CaisseFin>
<OptionAuto>Les_Deux</OptionAuto><Cloture>true</Cloture></ParameCaisse></CronArgsMajVente>");

                Assert.Contains("IsError : False", sortie);
                Assert.Contains("magasin 1 Centre Lyon (Mode) caisse 1 (Journée à jour)", sortie);
                // Ordered by no_detvte (16385, 16386, 32769): both till 1 lines reach maj 2, while
                // the till 2 line stays at 0.
                Assert.Equal("2 0 2", b.Sql("SELECT string_agg(maj::text, ' ' ORDER BY no_detvte) FROM detvte"));
                // Till 1's day is closed, with its two details counted as integrated.
                Assert.Equal("true 2 2", b.Sql("SELECT cloture || ' ' || n_detail || ' ' || n_maj FROM entvte WHERE no_entvte = 16385"));
                // M: -2 after the sale, 1 brought from shop 2, 1 adjusted; L: -1 adjusted, at its tax rate.
                Assert.Equal("16385:0:3 32769:0:0 49153:0:1", b.Sql("SELECT string_agg(no_article || ':' || stock || ':' || qvt, ' ' ORDER BY no_article) FROM article"));
                // The task writes three movements, and their flag_type values are compared as they
                // stand.
                Assert.Equal("1 1 132", b.Sql("SELECT string_agg(flag_type::text, ' ' ORDER BY no_entmvt) FROM entmvt WHERE maj = 2"));
                // Each stock arrival that carries a tax rate takes 1.2, the 20 % rate valid at the
                // sale date.
                Assert.Equal("1.2 1.2", b.Sql("SELECT string_agg(taxe1::text, ' ') FROM detmvt WHERE qt_liv > 0 AND taxe1 IS NOT NULL"));
            }
        }

        /// <summary>Two months with an opened day each, closed by the task: months M-3 (sales 120) and M-2 (a refund of 30).</summary>
        private static string Periodes(BaseDeTest b)
        {
            b.Sql(Magasins);
            // Sales of 120 on the 15th of M-3 and a refund of 30 on the 10th of M-2, both days
            // left open.
            Journee(b, 16385, Mois.AddMonths(-3).AddDays(14), 120);
            Journee(b, 32769, Mois.AddMonths(-2).AddDays(9), -30);
            return Cron(b, "TacheCronArgsGrandTotalPeriode", "<CronArgsGrandTotalPeriode />");
        }

        [Fact]
        public void J4_ClotureDesMoisPasses()
        {
            using (BaseDeTest b = new BaseDeTest())
            {
                string sortie = Periodes(b);

                // The last month is refused (4) until its fifth day has passed.
                bool attente = DateTime.Today.Day <= 5;
                Assert.Contains("IsError : " + attente, sortie);
                // The app log names each month it processes, here M-2.
                Assert.Contains("Traitement du " + Mois.AddMonths(-2).ToString("yyyyMM"), File.ReadAllText(Path.Combine(b.ZonePath, "logs", $"app-{DateTime.Now:yyyyMMdd}.log")));
                // M-3 and M-2 are closed and signed, plus M-1, which has no sales, once its fifth
                // day has passed.
                Assert.Equal(attente ? 2L : 3L, b.Sql("SELECT count(*) FROM grandtotalperiode WHERE terminer AND signature IS NOT NULL"));
                // The signature itself holds tabs, so after the split, element 0 is the amounts
                // and elements 1 to 3 are the signature's fields.
                string[] m3 = ((string)b.Sql($"SELECT gt || ' ' || gtp || ' ' || montantpartaux || '\t' || signature FROM grandtotalperiode WHERE code_grandtotalperiode = {Mois.AddMonths(-3):yyyyMM}1")).Split('\t');
                string[] m2 = ((string)b.Sql($"SELECT gt || ' ' || gtp || ' ' || montantpartaux || '\t' || signature FROM grandtotalperiode WHERE code_grandtotalperiode = {Mois.AddMonths(-2):yyyyMM}1")).Split('\t');
                Assert.Equal("120 120 1.20:120.00", m3[0]);
                // The refund month has gt −30, while gtp grows from 120 to 150 by the refund's 30;
                // the amount at rate 1.20 is −30.00.
                Assert.Equal("-30 150 1.20:-30.00", m2[0]);
                // Element 3 is M-3's own signature and element 2 of M-2 is the previous one it
                // carries, so the months are chained.
                Assert.Equal(m3[3], m2[2]);
                Assert.True(File.Exists(Zip(b, Mois.AddMonths(-3))) && File.Exists(Zip(b, Mois.AddMonths(-2))));
                // LimitDate is the first day after the last closed month: the start of M-1 while
                // that month waits, otherwise the start of the current month.
                Assert.Equal(Mois.AddMonths(attente ? -1 : 0).ToString("yyyy-MM-dd"), b.Sql("SELECT valeur FROM parametre WHERE nom = 'LimitDate'"));
                // The task closed every opened day, including the two made by Journee.
                Assert.Equal(0L, b.Sql("SELECT count(*) FROM entvte WHERE NOT cloture"));
            }
        }

        [Fact]
        public void J5_ArchiveDuMoisVerifieePuisModifiee()
        {
            using (BaseDeTest b = new BaseDeTest())
            {
                Periodes(b);
                string zip = Zip(b, Mois.AddMonths(-2));
                Assert.EndsWith("signature valide", b.Session.Executer("archive verifier " + zip));
                // The M-2 archive is checked through the Daemon command and directly with
                // VerificationGrandTotalPeriode.
                Assert.True(MetierGrandTotalPeriode.VerificationGrandTotalPeriode(zip));

                using (ZipArchive a = ZipFile.Open(zip, ZipArchiveMode.Update))
                {
                    // Single fails the test unless exactly one entry has this name prefix.
                    ZipArchiveEntry e = a.Entries.Single(x => x.FullName.StartsWith("AR-7142Mois"));
                    string texte;
                    using (StreamReader r = new StreamReader(e.Open()))
                        texte = r.ReadToEnd();
                    // 150.00 is M-2's perpetual total; swapping in 151.00 keeps the length and
                    // changes only the signed content.
                    Assert.Contains(",150.00,", texte);
                    using (Stream f = e.Open())
                    using (StreamWriter w = new StreamWriter(f))
                    {
                        // The entry is reopened and emptied before the write, so none of the old
                        // bytes stay after the new text.
                        f.SetLength(0);
                        w.Write(texte.Replace(",150.00,", ",151.00,"));
                    }
                }
                // Both checks now report the archive as altered.
                Assert.EndsWith("signature INVALIDE", b.Session.Executer("archive verifier " + zip));
                Assert.False(MetierGrandTotalPeriode.VerificationGrandTotalPeriode(zip));
            }
        }

        [Fact]
        public void CodesDeCalculGrandTotalPeriode()
        {
            using (BaseDeTest b = new BaseDeTest())
            {
                b.Sql(Magasins);
                // The codes are checked one after another on the same database, each step adding
                // the rows that bring out the next code.
                var ctx = b.Session.Contexte;
                // 4: the month is not over by five days.
                Assert.Equal(4, MetierGrandTotalPeriode.CalculGrandTotalPeriode(ctx, DateTime.Today, true));
                // 10: the month is terminer.
                b.Sql($"INSERT INTO grandtotalperiode (no_grandtotalperiode, code_grandtotalperiode, gtp, signature, terminer) VALUES (16385, {Mois.AddMonths(-8):yyyyMM}1, 10, 'x', true)");
                // M-8 already has a terminer row, so computing it again is refused with 10.
                Assert.Equal(10, MetierGrandTotalPeriode.CalculGrandTotalPeriode(ctx, Mois.AddMonths(-8), true));
                // 11: the previous month has a row without signature.
                b.Sql($"INSERT INTO grandtotalperiode (no_grandtotalperiode, code_grandtotalperiode, gtp) VALUES (32769, {Mois.AddMonths(-6):yyyyMM}1, 10)");
                // Asking for M-5 finds M-6 with a row but no signature, which gives 11.
                Assert.Equal(11, MetierGrandTotalPeriode.CalculGrandTotalPeriode(ctx, Mois.AddMonths(-5), true));
                // 3: a day still open that cannot be closed (the daily total before it is not terminer).
                b.Sql($"INSERT INTO grandtotal (no_grandtotal, code_grandtotal, gtp, terminer) VALUES (16385, {Mois.AddMonths(-4):yyyyMMdd}1, 10, false)");
                Journee(b, 16385, Mois.AddMonths(-3), 10);
                // The day opened on the first of M-3 cannot be closed while the daily total in M-4
                // is not terminer, so the month gets 3.
                Assert.Equal(3, MetierGrandTotalPeriode.CalculGrandTotalPeriode(ctx, Mois.AddMonths(-3), true));
                // The failed close leaves that day open.
                Assert.Equal(0L, b.Sql("SELECT count(*) FROM entvte WHERE cloture"));
                // 0 unsigned: the row written without signature, archive or date limit.
                Assert.Equal(0, MetierGrandTotalPeriode.CalculGrandTotalPeriode(ctx, Mois.AddMonths(-7), false));
                // M-7 has no sales, so its row holds gt and gtp of 0, with no signature.
                Assert.Equal("0 0 false", b.Sql($"SELECT gt || ' ' || gtp || ' ' || (signature IS NOT NULL) FROM grandtotalperiode WHERE code_grandtotalperiode = {Mois.AddMonths(-7):yyyyMM}1"));
                // An unsigned month writes no LimitDate parameter.
                Assert.Null(b.Sql("SELECT valeur FROM parametre WHERE nom = 'LimitDate'"));
            }
        }
    }
}
