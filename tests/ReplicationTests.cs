/*
 * Sends replication instructions straight to SendToReplicateur on the test session's context, then
 * checks database rows, archive files and command output. Journee seeds one shop and a day of two
 * tickets dated today, which the signing, archive, stock and order tests build on. Signer sends
 * one signing instruction per ticket. Signature splits the stored signature at tabs, and Verifie
 * rebuilds the signed string from the current rows and checks it against the third field, so any
 * later change to those rows breaks verification.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using RepCommon;
using RepGestionBase;
using RepGestionBase.Replication;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The replication instructions through SendToReplicateur: NF525 signing, the day archive and its check (J5), shop quarantine (J9),
    /// stock integration of a sold line.
    /// </summary>
    public class ReplicationTests
    {
        /// <summary>
        /// Today's date, so that the sale dates written by Journee and the day passed to InsArchive
        /// match.
        /// </summary>
        private static readonly DateTime Jour = DateTime.Today;

        /// <summary>A shop, a sales day with two tickets (their lines, VAT and payments).</summary>
        private static void Journee(BaseDeTest b)
        {
            string j = Jour.ToString("yyyy-MM-dd");
            // Ticket 16385 is 12 incl. tax (10 + 2 VAT at 20) and ticket 32769 is 24 (20 + 4).
            // Both sell EAN1 at 12, one unit and two units, and both are paid with the one payment
            // type.
            b.Sql("INSERT INTO magasin (no_magasin, code_magasin, nom, ville) VALUES (16385, 1, 'Centre', 'Lyon');" +
                "INSERT INTO rev_entite (no_rev_entite, code_entite, raisonsociale, ville) VALUES (16385, 1, 'Mode, SA', 'Lyon');" +
                "INSERT INTO rev_user (no_rev_user, code_user, nom, prenom) VALUES (16385, 7, 'Martin', 'Anne');" +
                "INSERT INTO rev_reglement (no_rev_reglement, type_reg, libelle) VALUES (16385, 'ES', 'Espèces');" +
                $"INSERT INTO entvte (no_entvte, no_magasin, date_vte, caisse, ouverture) VALUES (16385, 16385, '{j}', 1, '{j} 08:00');" +
                "INSERT INTO ligvte (no_ligvte, no_entvte, no_rev_entite, no_rev_user, no_rev_profil, heure, n_ligne, n_debit, pvtht, pvtttc) VALUES " +
                $"(16385, 16385, 16385, 16385, 16385, '{j} 10:00', 1, 16385, 10, 12), (32769, 16385, 16385, 16385, 16385, '{j} 11:00', 2, 32769, 20, 24);" +
                "INSERT INTO tvavte (no_tvavte, no_ligvte, code_tva, taxe1, pvtht, tva, pvtttc) VALUES (16385, 16385, 1, 20, 10, 2, 12), (32769, 32769, 1, 20, 20, 4, 24);" +
                "INSERT INTO detvte (no_detvte, no_ligvte, code_ligne, code, qt_vte, code_tva, taxe1, pv, pvt, pvtht, pvtttc, no_rev_user, heure) VALUES " +
                $"(16385, 16385, 1, 'EAN1', 1, 1, 20, 12, 12, 10, 12, 16385, '{j} 10:00'), (32769, 32769, 1, 'EAN1', 2, 1, 20, 12, 24, 20, 24, 16385, '{j} 11:00');" +
                "INSERT INTO modreg (no_modreg, no_ligvte, no_rev_reglement, rg) VALUES (16385, 16385, 16385, 12), (32769, 32769, 16385, 24)");
        }

        private static void Envoyer(BaseDeTest b, Instruction i)
        {
            // Every instruction in this class goes through here, except the stock test, which
            // sends at Normal priority as an Automatique job.
            b.Session.Contexte.SendToReplicateur(i, RepCommon.Constantes.RepPriorities.Critical, RepCommon.Constantes.JobTypes.Magic, "16385");
        }

        private static void Signer(BaseDeTest b, long No_LigVte)
        {
            // The MagicField carries the ticket number as text, with a new magic number.
            Envoyer(b, new InsSignerVente("ligvte", new MagicField("no_ligvte", No_LigVte.ToString(), MagicNumber.CreateMagic())));
        }

        private static string[] Signature(BaseDeTest b, long No_LigVte)
        {
            // The test reads field 0 as a marker, field 1 as the previous ticket's value and field
            // 2 as the ticket's own signature.
            return ((string)b.Sql("SELECT signature FROM ligvte WHERE no_ligvte = " + No_LigVte)).Split('\t');
        }

        private static bool Verifie(BaseDeTest b, long No_LigVte)
        {
            // Rebuilds the signed string from the rows as they are now, so it sees any change made
            // after signing.
            return Crypte.Verifier(RepGestionBase.Signature.GetChaineVenteASigner(b.Session.Contexte, No_LigVte), Signature(b, No_LigVte)[2]);
        }

        [Fact]
        public void DeuxTicketsSignesEnChaine()
        {
            using (BaseDeTest b = new BaseDeTest())
            {
                Journee(b);
                Signer(b, 16385);
                Signer(b, 32769);
                string[] s1 = Signature(b, 16385), s2 = Signature(b, 32769);
                Assert.Equal("O", s1[0]);
                Assert.Equal("N", s2[0]);
                // The second ticket's field 1 equals the first ticket's field 2, which chains the
                // two signatures.
                Assert.Equal(s1[2], s2[1]);
                Assert.True(Verifie(b, 16385));
                Assert.True(Verifie(b, 32769));

                // A stored amount changed afterwards: the ticket no longer verifies.
                b.Sql("UPDATE ligvte SET pvtttc = 13 WHERE no_ligvte = 16385");
                Assert.False(Verifie(b, 16385));
            }
        }

        [Fact]
        public void ArchiveDuJourVerifieePuisModifiee()
        {
            using (BaseDeTest b = new BaseDeTest())
            {
                Journee(b);
                Signer(b, 16385);
                Signer(b, 32769);
                // Logs an NF525 daily period closing before the archive is built. The archive then
                // holds an audit log for the year.
                b.Session.Contexte.Logs.NF525.Audit50_CloturePeriode("Période journalière");
                Envoyer(b, new InsArchive(Jour, "", true));

                // The archive path is built from the zone, the Archives/Journee folder, the day
                // and the NUR1 suffix.
                string zip = Path.Combine(b.ZonePath, "Archives", "Journee", $"Archive{Jour:yyyyMMdd}-NUR1.zip");
                string[] entrees;
                using (ZipArchive a = ZipFile.OpenRead(zip))
                    entrees = a.Entries.Select(e => e.FullName).ToArray();
                string[] attendues = { "AR-7111", "AR-7112", "AR-7113", "AR-7114", "AR-7115", "AR-7116" };
                // Assert.Equal compares the sequences in order: the six AR CSVs first, then the
                // documentation, the audit log and Signature.txt.
                Assert.Equal(attendues.Select(n => $"{n}-{Jour:yyyyMMdd}-NUR1.csv")
                    .Concat(new[] { "Documentation de l'archive.html", $"audit-nf525/{Jour:yyyy}/audit-nf525-{Jour:yyyyMMdd}-NUR1.log", "Signature.txt" }), entrees);
                Assert.EndsWith("signature valide", b.Session.Executer("archive verifier " + zip));

                // One amount of one entry changed: the archive no longer verifies.
                using (ZipArchive a = ZipFile.Open(zip, ZipArchiveMode.Update))
                {
                    // Ticket 32769's 24.00 appears in entry AR-7114 as ",24.00".
                    ZipArchiveEntry e = a.GetEntry($"AR-7114-{Jour:yyyyMMdd}-NUR1.csv");
                    string texte;
                    using (StreamReader r = new StreamReader(e.Open()))
                        texte = r.ReadToEnd();
                    Assert.Contains(",24.00", texte);
                    using (Stream s = e.Open())
                    {
                        // Truncates the entry before writing. Without this, bytes past the new
                        // text would remain whenever the new text is shorter.
                        s.SetLength(0);
                        // UTF8Encoding(true) writes a byte-order mark at the start of the
                        // rewritten entry.
                        byte[] octets = new UTF8Encoding(true).GetBytes(texte.Replace(",24.00", ",25.00"));
                        s.Write(octets, 0, octets.Length);
                    }
                }
                Assert.EndsWith("signature INVALIDE", b.Session.Executer("archive verifier " + zip));

                // A ticket without signature: the rebuilt archive lists it in Erreur.log, and still verifies.
                b.Sql("UPDATE ligvte SET signature = NULL WHERE no_ligvte = 32769");
                // Rebuilding writes to the same zip path, replacing the tampered archive.
                Envoyer(b, new InsArchive(Jour, "", true));
                using (ZipArchive a = ZipFile.OpenRead(zip))
                using (StreamReader r = new StreamReader(a.GetEntry("Erreur.log").Open()))
                    Assert.Equal($"Fichier AR-7111-{Jour:yyyyMMdd}-NUR1.csv Vente 1-2 : erreur de signature", r.ReadToEnd().Trim());
                Assert.EndsWith("signature valide", b.Session.Executer("archive verifier " + zip));
            }
        }

        [Fact]
        public void MagasinRemisEnServiceSansLicenceRefuse()
        {
            using (BaseDeTest b = new BaseDeTest())
            {
                b.Sql("INSERT INTO magasin (no_magasin, code_magasin, quarantaine) VALUES (16385, 1, 1), (32769, 2, 0)");
                // Setting shop 32769 to Actif is answered with quarantine 1.
                Assert.Equal("Magasin 32769 : quarantaine 1", b.Session.Executer("magasin quarantaine 32769 Actif"));
                // Putting shop 16385 back to Defaut is refused with error 0x1000016, and the row
                // keeps quarantine 1.
                string refus = b.Session.Executer("magasin quarantaine 16385 Defaut");
                Assert.StartsWith("ERREUR", refus);
                Assert.Contains("0x1000016", refus);
                Assert.Equal(1, b.Sql("SELECT quarantaine FROM magasin WHERE no_magasin = 16385"));
            }
        }

        [Fact]
        public void LignesVenduesIntegreesAuStock()
        {
            using (BaseDeTest b = new BaseDeTest())
            {
                Journee(b);
                // EAN1: size M, its article is in the shop; EAN2: size L, no article yet in the shop.
                b.Sql("INSERT INTO niveau1 VALUES (16385, 'Robes'); INSERT INTO modele (no_modele, code_modele) VALUES (16385, 'R100');" +
                    "INSERT INTO critmod (no_critmod, no_modele, no_niveau1) VALUES (16385, 16385, 16385);" +
                    "INSERT INTO libtaille VALUES (16385, 'M'), (32769, 'L');" +
                    "INSERT INTO code (no_code, code, type) VALUES (16385, 'EAN1', 1), (32769, 'EAN2', 1);" +
                    "INSERT INTO critcode VALUES (16385, 16385, 16385), (32769, 16385, 32769);" +
                    "INSERT INTO article (no_article, no_magasin, no_critmod, no_libtaille, stock, pamp) VALUES (16385, 16385, 16385, 16385, 5, 4.5);" +
                    // ticket 2 sold one EAN2 at a discount (pvt below pv * qty)
                    "UPDATE detvte SET code = 'EAN2', qt_vte = 1, pvt = 7 WHERE no_detvte = 32769");
                // The line of EAN2 carries a child instruction (one delivered of EAN1): it runs once, not again with the article created.
                InstMajDetvteMagic ligne2 = new InstMajDetvteMagic(32769) { Instructions = { new InstructionUpdate("article", new UField("qlv", 1, "+"), "16385") } };
                b.Session.Contexte.SendToReplicateur(new Instructions { new InstMajDetvteMagic(16385), ligne2 },
                    Constantes.RepPriorities.Normal, Constantes.JobTypes.Automatique, "16385");
                // qlv is 1, not 2, so the child update ran only once, even though the line also
                // created an article.
                Assert.Equal(1, b.Sql("SELECT qlv FROM article WHERE no_article = 16385"));

                // Ticket 1 sold one EAN1 at full price, so qvt becomes 1 and qvs stays 0.
                Assert.Equal("1 0", b.Sql("SELECT qvt || ' ' || qvs FROM article WHERE no_article = 16385"));
                // The line is marked maj 2, linked to article 16385, and takes its pamp of 4.5.
                Assert.Equal("2 16385 4.5", b.Sql("SELECT maj || ' ' || no_article || ' ' || pamp FROM detvte WHERE no_detvte = 16385"));
                // An article is created for size L in the shop. The line sold at 7 instead of 12
                // counts in qvs as well as in qvt.
                Assert.Equal("32769 1 1", b.Sql("SELECT no_article || ' ' || qvt || ' ' || qvs FROM article WHERE no_critmod = 16385 AND no_libtaille = 32769 AND no_magasin = 16385"));
                Assert.Equal("2 32769", b.Sql("SELECT maj || ' ' || no_article FROM detvte WHERE no_detvte = 32769"));
            }
        }

        [Fact]
        public void CommandeClientServieDansLaLimiteDeSonReste()
        {
            using (BaseDeTest b = new BaseDeTest())
            {
                Journee(b);
                // Ticket 1 sells the article on two lines of 1; its order line has 1 left to ship (2 ordered, 1 shipped).
                b.Sql("INSERT INTO article (no_article, no_magasin, no_critmod, no_libtaille) VALUES (16385, 16385, 16385, 16385);" +
                    "INSERT INTO detvte (no_detvte, no_ligvte, code_ligne, code, qt_vte) VALUES (49153, 16385, 2, 'EAN1', 1);" +
                    "UPDATE detvte SET no_article = 16385, no_critmod = 16385 WHERE no_ligvte = 16385;" +
                    "INSERT INTO si_entcdecli (no_si_entcdecli) VALUES (16385); INSERT INTO si_ligcdecli VALUES (16385, 16385, 16385);" +
                    "INSERT INTO si_detcdecli (no_si_detcdecli, no_si_ligcdecli, no_article, qte_cde, qte_exp) VALUES (16385, 16385, 16385, 2, 1)");
                Envoyer(b, new InstMajCdeCliMagic("16385", "16385"));

                // Two units were sold, but only the 1 left to ship is taken, so qte_exp stops at
                // 2.
                Assert.Equal(2, b.Sql("SELECT qte_exp FROM si_detcdecli"));
                // The first sales line reserves that 1 unit and the second reserves none.
                Assert.Equal("1 0", b.Sql("SELECT string_agg(qteres::text, ' ' ORDER BY no_detvte) FROM detvte WHERE no_ligvte = 16385"));
            }
        }
    }
}
