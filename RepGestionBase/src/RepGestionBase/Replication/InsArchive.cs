/*
 * Builds a zip archive of one day's or one month's sales data for a single NUR, checks stored
 * signatures while exporting, signs the archive and files a copy under the zone's Archives folder.
 * _WriteSql calls GenerationDeArchive, which puts a SHA-256 CryptoStream in front of the zip and
 * runs the AR export methods from a fixed list; each export writes CSV entries through that
 * stream. Documentation, collected signature errors and matching audit logs then go through the
 * same stream. SigneArchive adds the digest's signature as a separate entry outside the hash, and
 * VerificationGrandTotalPeriode recomputes that digest from a finished archive.
 */
using ICSharpCode.SharpZipLib.Zip;
using logger;
using NetworkLayer.Utilitaires;
using RepCommon;
using RepGestionSQL;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Instruction that builds the archive for DateRef when it is replayed as a creation; the
    /// public fields carry its parameters.
    /// </summary>
    public class InsArchive : Instruction
    {
        /// <summary>
        /// Reference day of the archive. For a monthly archive any day of the month works, because
        /// each export derives the first and last day of the month from it. It must be non-null
        /// when _WriteSql handles a creation, since that code reads DateRef.Value.
        /// </summary>
        public DateTime? DateRef ;
        public String Code ;
        /// <summary>
        /// True for a daily archive of DateRef alone, false for the whole calendar month containing
        /// it; it selects the date range, the list of exports, the file name patterns and the
        /// target folder.
        /// </summary>
        public Boolean Jour;

        /// <summary>
        /// Entry name of the signature inside the zip. SigneArchive writes it and
        /// VerificationGrandTotalPeriode uses the same constant to tell the signature apart from
        /// the hashed content, so both sides must keep agreeing on it.
        /// </summary>
        private const string NomSignature = "Signature.txt";
        #region Constructeurs
        public InsArchive()
            : base()
        {
        }
        /// <summary>
        /// Jour true asks for a one-day archive of DateRef, false for the whole month containing
        /// DateRef.
        /// </summary>
        public InsArchive(DateTime DateRef ,String Code , Boolean Jour)
        {
            this.DateRef = DateRef;
            this.Code = Code;
            this.Jour = Jour; 
        }
        #endregion
        protected internal override string _SqlQuery()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Generates and files the archive only when the instruction arrives as a creation. In
        /// every case it then switches TypeInstruction to Deletion and registers a NoReturn, so
        /// after this call an archive request is always left in the deletion state.
        /// </summary>
        protected internal override void _WriteSql(Operation Operation,double Version, NoReturns NoReturns)
        {

            _InitEnvironement(Operation);

            NoReturn NoReturn = new NoReturn(this, Table);
            if (TypeInstruction == TypeInstruction.Creation) // Instruction non rejouable
            {
                // DateRef.Value throws InvalidOperationException when DateRef is null, so a
                // creation instruction must carry a date.
                DateTime DateTraitement = this.DateRef.Value;
                ContexteReplicateur ContexteMetier = this.GetContexteMetier(Operation);
                // Returns the path of a finished temporary zip. The file is copied, not moved,
                // into the zone, so the temporary file stays where GetNewTmpFilename put it.
                String NomArchive = GenerationDeArchive(ContexteMetier, DateTraitement , Jour);
                if (Jour)
                {
                    // CreateDirectory does nothing when the folder already exists, so the copy
                    // never fails for lack of a folder. Overwrite true lets a replay for the same
                    // day replace the earlier archive. Example: a daily archive for NUR 3 is named
                    // Archive, then the eight-digit yyyyMMdd date, then -NUR3.zip.
                    Directory.CreateDirectory(Path.Combine(ContexteMetier.Daemon.Config.ZonePath, "Archives/Journee"));
                    File.Copy(NomArchive, Path.Combine(ContexteMetier.Daemon.Config.ZonePath, "Archives/Journee", String.Format("Archive{0:yyyyMMdd}-NUR{1}.zip", DateTraitement, ContexteMetier.NUR)),true);

                    // Records the archived period in the NF525 audit log only after the copy has
                    // succeeded; if the copy throws, no audit line is written.
                    ContexteMetier.Logs.NF525.Audit20_ArchivageFiscalPeriode(LoadResources.LoadPack.StringFormat("Période journalière {0:yyyyMMdd} pour le NUR {1}", DateTraitement, ContexteMetier.NUR));
                  
                }
                else
                {
                    // Monthly archives go to Archives/Mois and carry only yyyyMM in their name, so
                    // regenerating from any day of the same month overwrites the same file.
                    Directory.CreateDirectory(Path.Combine(ContexteMetier.Daemon.Config.ZonePath, "Archives/Mois"));
                    File.Copy(NomArchive, Path.Combine(ContexteMetier.Daemon.Config.ZonePath, "Archives/Mois", String.Format("Archive{0:yyyyMM}-NUR{1}.zip", DateTraitement, ContexteMetier.NUR)),true);

                    ContexteMetier.Logs.NF525.Audit20_ArchivageFiscalPeriode(LoadResources.LoadPack.StringFormat("Période mensuel {0:yyyyMM} pour le NUR {1}", DateTraitement, ContexteMetier.NUR));
                 
                }

            }
            TypeInstruction = TypeInstruction.Deletion; // Pour ne pas reprocesser cette instruction en deletion
            // The NoReturn is added even when no archive was built, so the caller sees this
            // instruction as processed either way.
            NoReturns.Add(NoReturn);
        }
         #region génération de l'archive pour la CGI
        /// <summary>
        /// Writes the signature entry directly to the zip and not through the CryptoStream, so the
        /// signature is not part of the digest it signs. It must run only after the CryptoStream
        /// has been disposed, because HashAlgorithm.Hash can only be read once the final block has
        /// been processed.
        /// </summary>
        private void SigneArchive(ZipOutputStream zip , HashAlgorithm HashAlgorithm)
        {
            zip.PutNextEntry(new ZipEntry(NomSignature));
            // Disposing the writer flushes the single signature line. The code relies on
            // NonClosingStream to leave the zip open so that it can still be finished afterwards.
            using(StreamWriter streamSignatureSha256 = new StreamWriter(new NonClosingStream(zip), Encoding.UTF8, 512))
            {
                streamSignatureSha256.WriteLine(Crypte.SignerHash(HashAlgorithm.Hash));
            }
        }
        
        /// <summary>
        /// Adds Erreur.log only when at least one export reported a failure. Its lines go through
        /// the hash, so the error list is covered by the archive signature. Each message is also
        /// written to the application's NF525 audit log as an integrity defect.
        /// </summary>
        private void SauvegardeErreur(ZipOutputStream zip, CryptoStream sha256stream , List<String> ListErreur)
        {
            if (ListErreur.Count > 0)
            {
                zip.PutNextEntry(new ZipEntry("Erreur.log"));
                using (StreamWriter writer = new StreamWriter(new NonClosingStream(sha256stream), Encoding.UTF8, 512))
                {
                    foreach (String s in ListErreur)
                    {
                        writer.WriteLine(s);
                        logger.ULog.AppLog.NF525.Audit90_DefautIntegrite(s);
                    }
                }
            }
        }

        /// <summary>
        /// Copies an HTML page, stored as a manifest resource of another assembly that is loaded by
        /// name, into the archive line by line. Because the lines are rewritten with WriteLine in
        /// UTF-8, the hashed bytes are this re-encoded text and not the raw bytes of the resource.
        /// If the resource name is not found, GetManifestResourceStream returns null and the
        /// StreamReader constructor throws ArgumentNullException, which aborts the whole archive.
        /// </summary>
        private void SauvegardeDoc(ZipOutputStream zip, CryptoStream sha256stream)
        {
            using(StreamReader sr = new StreamReader(System.Reflection.Assembly.Load("piu-Ventes").GetManifestResourceStream("evroBex.Documentation de l'archive.html")))
            { 
            zip.PutNextEntry(new ZipEntry("Documentation de l'archive.html"));
            using (StreamWriter writer = new StreamWriter(new NonClosingStream(sha256stream), Encoding.UTF8, 512))
            {
               while(!sr.EndOfStream)
                {
                    writer.WriteLine(sr.ReadLine());
                }

            }
            }
        }

        
        /// <summary>
        /// Adds a text file under the zip folder cheminzip and keeps only the file's own name.
        /// Example: cheminzip "audit-nf525/x/" and file ".../a.log" give the entry
        /// "audit-nf525/x/a.log", because trailing slashes or backslashes are trimmed before a
        /// single slash is added.
        /// </summary>
        private void AddFile(String Fichier , String cheminzip , ZipOutputStream zip, CryptoStream sha256stream)
        {
            // FileShare.ReadWrite lets the file be read while another writer still has it open, as
            // can happen with an audit log of the current day.
            using(StreamReader streamreader = new StreamReader(File.Open(Fichier, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                zip.PutNextEntry(new ZipEntry(cheminzip.TrimEnd(new char[]{'/','\\'}) + "/" + new FileInfo(Fichier).Name));
                using (StreamWriter writer = new StreamWriter(new NonClosingStream(sha256stream), Encoding.UTF8, 512))
                {
                    // The copy is line by line, so line endings become Environment.NewLine and the
                    // text is re-encoded to UTF-8. The hash covers this rewritten text.
                    while (!streamreader.EndOfStream)
                    {                        
                        writer.WriteLine(streamreader.ReadLine());
                    }
                }
            }
        }

        /// <summary>
        /// Maps a payment's sign and lowercase type code to the nature label of the export, with
        /// zero counted as positive. Examples: rg -5 with "es" gives "Rendu monnaies" on a flash
        /// ticket and "Sortie de caisse" on any other ticket. rg 10 with "fc" gives "Frais de
        /// caisse", but rg -5 with "fc" falls to the default label. The eleven customer-account
        /// codes give "Comptes clients" whatever the sign.
        /// </summary>
        String GetTypeReglement(decimal rg , String type_reg , TypeDebit typedebit)
        {
            if (rg < 0)
            {
                switch (type_reg)
                {
                    case "es":
                        if (typedebit == TypeDebit.TypeFlash)
                            return "Rendu monnaies";
                        else
                            return "Sortie de caisse";
                    case "ep":
                    case "epa":
                    case "ea":
                    case "ec":
                    case "eh":
                    case "rp":
                    case "ra":
                    case "rc":
                    case "rh":
                    case "rpp":
                    case "cpp":
                        return "Comptes clients";
                    default :
                        return "Rembourcement";
                }
            }
            else
            {
                switch (type_reg)
                {
                    case "fc":
                        return "Frais de caisse";
                    case "ep":
                    case "epa":
                    case "ea":
                    case "ec":
                    case "eh":
                    case "rp":
                    case "ra":
                    case "rc":
                    case "rh":
                    case "rpp":
                    case "cpp":
                        return "Comptes clients";
                    default:
                        return "Encaissement";
                }
            }
        }

        /// <summary>
        /// Returns the path of a finished temporary zip and leaves that file to the caller. The
        /// order of the steps is the order in which bytes enter the hash.
        /// VerificationGrandTotalPeriode hashes the entries in their stored order, so reordering
        /// the steps changes the digest but keeps the archive verifiable, as long as every content
        /// entry still goes through sha256stream.
        /// </summary>
        public String GenerationDeArchive(ContexteReplicateur ContexteMetier, DateTime DateTraitement , Boolean Jour)
        {
            // FileMode.Create truncates the file if a file with the returned name already exists.
            String NomArchive = ContexteMetier.Daemon.GetNewTmpFilename();

            // The file stream is opened outside the using so that the finally can close it even
            // when building or signing throws.
            FileStream zipFile = new FileStream(NomArchive, FileMode.Create);
            try
            {
            using (ZipOutputStream zip = new ZipOutputStream(zipFile))
            {
                // calcul d'un hash sha256 de toutes les données textes
                HashAlgorithm hash = new SHA256Managed();
                hash.Initialize();
                // Shared by every export and by SauvegardeErreur. Exports append one message per
                // failed signature check, and a non-empty list becomes Erreur.log.
                List<String> Erreurs = new List<String> ();
                // Everything written to sha256stream is hashed first and then passed on to the
                // zip's current entry. Disposing this CryptoStream finalizes the hash. The zip is
                // wrapped in NonClosingStream, and SigneArchive still writes to it afterwards.
                using (CryptoStream sha256stream = new System.Security.Cryptography.CryptoStream(new NonClosingStream(zip), hash, CryptoStreamMode.Write))
                {
                    // Each export opens its own entries on the shared zip, so the exports must run
                    // one after another and never interleave.
                    List<delegateAR> TabAR = new List<delegateAR>();
                    TabAR.Add(new delegateAR(AR7111));
                    TabAR.Add(new delegateAR(AR7112));
                    TabAR.Add(new delegateAR(AR7113));
                    TabAR.Add(new delegateAR(AR7114));
                    TabAR.Add(new delegateAR(AR7115));
                    TabAR.Add(new delegateAR(AR7116));
                    TabAR.Add(new delegateAR(AR7121));
                    TabAR.Add(new delegateAR(AR7131));
                    TabAR.Add(new delegateAR(AR7141));
                    // A monthly archive adds the daily grand totals of the whole month, the
                    // monthly grand total and AR7143. A daily archive adds only the grand total of
                    // that day.
                    if (!Jour)
                    {
                        TabAR.Add(new delegateAR(AR7142Jour));
                        TabAR.Add(new delegateAR(AR7142Mois));
                        TabAR.Add(new delegateAR(AR7143));                        
                    }
                    else
                    {
                        TabAR.Add(new delegateAR(AR7142Jour));
                    }

                    // An exception in any export leaves the loop and propagates out of
                    // GenerationDeArchive. The finally still closes the file, but no signature
                    // entry is written.
                    foreach(delegateAR del in TabAR)
                          del(ContexteMetier ,DateTraitement , Erreurs, zip, sha256stream , Jour);

               
                    


                    // The documentation and the error log come after all exports, so Erreur.log
                    // holds every failure collected above.
                    SauvegardeDoc(zip, sha256stream);
                    SauvegardeErreur(zip, sha256stream, Erreurs);

                    // Expects log files at zone/audit-nf525/<folder>/<subfolder>/.
                    // Directory.GetDirectories throws DirectoryNotFoundException if the
                    // audit-nf525 folder does not exist.
                    foreach (String dossier in Directory.GetDirectories(Path.Combine(ContexteMetier.Daemon.Config.ZonePath,"audit-nf525")))
                    {
                        foreach (String journee in Directory.GetDirectories(dossier))
                        {
                            // The monthly pattern has yyyyMM followed by *, which matches every
                            // day of the month for this NUR. The daily pattern has the full
                            // yyyyMMdd and matches only that day. Example: in daily mode for NUR
                            // 5, only files named audit-nf525-<yyyyMMdd>-NUR5.log are picked.
                            String pattern = String.Format("audit-nf525-{0:yyyyMM}*-NUR{1}.log", DateTraitement, ContexteMetier.NUR);
                            if(Jour)
                                pattern = String.Format("audit-nf525-{0:yyyyMMdd}-NUR{1}.log", DateTraitement, ContexteMetier.NUR);

                            foreach (String f in Directory.GetFiles(journee,pattern)) // On ne prend que les fichiers de la journée concernée
                            {
                                // The entry path keeps only the name of the first-level folder,
                                // not the name of the inner day folder.
                                AddFile(f, "audit-nf525/" + new DirectoryInfo(dossier).Name, zip, sha256stream);
                            }
                        }
                    }

                }

                // Called after the CryptoStream using has ended, which is required: hash.Hash can
                // only be read once the CryptoStream has flushed its final block.
                SigneArchive(zip, hash);
            }
            }
            finally
            {
                // il faut fermer le fichier dans un finally car SignArchive peut déclencher une exception
                zipFile.Close();
            }
            return NomArchive;
        }

        //# 7111
        void AR7111(ContexteReplicateur ContexteMetier, DateTime DateTraitement ,List<String>Erreurs, ZipOutputStream zip, CryptoStream sha256stream , Boolean Jour)
        {
            // Exports one CSV row per sale of the NUR in the period. Each row ends with the stored
            // signature, which is checked against the chain rebuilt from the database. numnur
            // remembers the id part of the current entry, so that a new entry starts when that
            // part changes.
            long numnur = 0;
            StreamWriter fAR7111 = null;
            // dmin and dmax are inclusive bounds. In monthly mode, on day 15 of a 31-day month,
            // AddDays(1 - 15) moves to day 1, AddMonths(1) moves to day 1 of the next month, and
            // AddDays(-1) comes back to day 31. Daily mode keeps both bounds equal to
            // DateTraitement.
            DateTime dmin = DateTraitement;
            DateTime dmax = DateTraitement;
            if (!Jour)
            {
                dmin = DateTraitement.AddDays(1 - DateTraitement.Day);
                dmax = dmin.AddMonths(1).AddDays(-1);
            }
            try
            {
                String nomAR7111 = "";

                // The second connection serves the per-row signature lookups while SQLReader is
                // still streaming rows; without braces, the using covers only the SQLReader
                // statement. The query keeps opened sales dated within [dmin, dmax] whose id has
                // the NUR in its low 14 bits (& 16383). It orders them by those bits and then by
                // the rest of the id (>> 14).
                using(var contextread = ContexteMetier.GetNewConnexion())
                ContexteMetier.SQLReader(String.Format(@"SELECT l.no_ligvte, l.version, l.ticket,
re.raisonsociale, re.adresse1, re.adresse2, re.adresse3, re.code_postal, re.ville, re.pays, re.siret, re.code_naf, re.tva_intra, ru.code_user, ru.nom || ru.prenom, rp.code_user, rp.nom, e.caisse, l.heure, l.typevente, l.annulation, l.n_ligne, l.signature
                        FROM ligvte AS l
                        LEFT JOIN rev_entite AS re USING(no_rev_entite)
                        LEFT JOIN rev_user AS ru USING(no_rev_user)
                        LEFT JOIN rev_user AS rp ON(rp.no_rev_user = l .no_rev_profil)
                        LEFT JOIN entvte AS e USING(no_entvte)
                        WHERE e.date_vte >= '{0}' and e.date_vte <= '{1}' and l.no_ligvte & 16383 = {2} and e.ouverture is not null
                         ORDER BY l.no_ligvte & 16383, l.no_ligvte >> 14", StringSQL.FormatSQLDate(dmin), StringSQL.FormatSQLDate(dmax), ContexteMetier.NUR),
                         data =>
                            {                                
                                long NoLigvte = data.DataReader.GetInt64(0);
                                // Opens a CSV entry on the first row and again whenever the masked
                                // id changes. Closing the previous writer first flushes its
                                // buffered text into the entry it belongs to; calling PutNextEntry
                                // before that would push the tail of one CSV into the next entry.
                                if (fAR7111 == null || numnur != (NoLigvte & (Constantes.NumeroUniqueRepliemt - 1)))
                                {
                                    numnur = NoLigvte & (Constantes.NumeroUniqueRepliemt - 1);
                                    fAR7111?.Close();
                                    if (Jour)
                                    {
                                        nomAR7111 = String.Format("AR-7111-{0:yyyyMMdd}-NUR{1}.csv", DateTraitement, numnur);
                                    }
                                    else
                                    {
                                        nomAR7111 = String.Format("AR-7111-{0:yyyyMM}-NUR{1}.csv", DateTraitement, numnur);
                                    }
                                    zip.PutNextEntry(new ZipEntry(nomAR7111));
                                    // The writer buffers up to 512 characters before passing text
                                    // on to the hash stream, and whatever remains is flushed on
                                    // Close. The last open writer is therefore closed in the
                                    // finally, before the next export starts a new entry.
                                    fAR7111 = new StreamWriter(new NonClosingStream(sha256stream), Encoding.UTF8, 512);
                                }
                                // colonne starts at 0 because column 0 has already been read. Each
                                // ++colonne reads the next column, so the reads must follow the
                                // SELECT list exactly, and inserting a column in the query shifts
                                // every later read.
                                Int32 colonne = 0;
                                StringBuilder sb = new StringBuilder();                                

                                sb.Append(Signature.FormatNF525DocumentNoInterne(NoLigvte)); //Numéro interne de la vente

                                sb.Append("\t");
                                String DocTicket = Signature.FormatNF525DocumentTicket(NoLigvte);
                                sb.Append(DocTicket);

                                sb.Append("\t");
                                sb.Append(Signature.FormatNF525Version(data.DataReader.GetInt64(++colonne)));

                                sb.Append("\t");
                                sb.Append(data.DataReader.GetString(++colonne)); //ticket

                                sb.Append("\t");
                                sb.Append(data.DataReader.GetString(++colonne)); //raison sociale

                                sb.Append("\t");
                                sb.Append(data.DataReader.GetString(++colonne)); //Adresse 1

                                sb.Append("\t");
                                sb.Append(data.DataReader.GetString(++colonne)); //Adresse 2

                                sb.Append("\t");
                                sb.Append(data.DataReader.GetString(++colonne)); //Adresse 3

                                sb.Append("\t");
                                sb.Append(data.DataReader.GetString(++colonne)); //code postal

                                sb.Append("\t");
                                sb.Append(data.DataReader.GetString(++colonne)); //ville

                                sb.Append("\t");
                                sb.Append(data.DataReader.GetString(++colonne)); //Pays

                                sb.Append("\t");
                                sb.Append(data.DataReader.GetString(++colonne)); //Siret

                                sb.Append("\t");
                                sb.Append(data.DataReader.GetString(++colonne)); //code naf

                                sb.Append("\t");
                                sb.Append(data.DataReader.GetString(++colonne)); //numero intracommunautaire

                                sb.Append("\t");
                                sb.Append(data.DataReader.GetString(++colonne)); //code utilisateur

                                sb.Append("\t");
                                // Column 14 is the SQL concatenation nom || prenom, with no
                                // separator added by the query.
                                sb.Append(data.DataReader.GetString(++colonne)); //Nom utilisateur

                                sb.Append("\t");
                                // Column 15, the profile's code_user, is read as a number and
                                // formatted like an internal id instead of being appended as text.
                                sb.AppendFormat(Signature.FormatNF525DocumentNoInterne(data.DataReader.GetInt64(++colonne))); //code profil

                                sb.Append("\t");
                                sb.Append(data.DataReader.GetString(++colonne)); //Nom profil

                                sb.Append("\t");
                                sb.Append(data.DataReader.GetString(++colonne)); //caisse

                                sb.Append("\t");
                                sb.Append("1"); //Devise

                                sb.Append("\t");
                                sb.AppendFormat(Signature.FormatNF525DocumentGDH(data.DataReader.GetDateTime(++colonne))); //Date de la vente

                                sb.Append("\t");
                                // typevente and annulation, columns 19 and 20, together choose the
                                // operation label.
                                TypeDebit typedebit = (TypeDebit)data.DataReader.GetInt64(++colonne);
                                Boolean annulation = data.DataReader.GetBoolean(++colonne);
                                sb.Append(Signature.GetTypeOperation(typedebit,annulation)); //Type d'opérrtion

                                sb.Append("\t");
                                sb.Append("Ticket"); //Type d'opérrtion

                                sb.Append("\t");
                                sb.Append(data.DataReader.GetString(++colonne)); // Numéro ligvte avant la signature

                                sb.Append("\t");

                                // Commas already in the data become semicolons before the
                                // signature is appended, then every tab becomes a comma. The
                                // signature's own tab-separated parts therefore turn into separate
                                // CSV columns. Example: a raison sociale of "A, B" is written as
                                // "A; B".
                                sb.Replace(',', ';');
                                String ValeurASigner=data.DataReader.GetString(++colonne);
                                // An empty stored signature is replaced by three # placeholders,
                                // so the row keeps the same column count and the third part
                                // checked below is #.
                                if (ValeurASigner == "") ValeurASigner = "#\t#\t#";
                                sb.Append(ValeurASigner);
                                sb.Replace('\t', ',');
                                fAR7111.WriteLine(sb.ToString());

                                // Vérification de signature de ventes
                                if (!Crypte.Verifier(Signature.GetChaineVenteASigner(contextread, NoLigvte), ValeurASigner.Split('\t')[2]))
                                {
                                    // A failed check does not stop the export; the row is already
                                    // written, and the message names the entry and the formatted
                                    // ticket for Erreur.log. The stored value must contain at
                                    // least three tab-separated parts, because part 2 is the one
                                    // passed to Verifier.
                                    Erreurs.Add(String.Format("Fichier {0} Vente {1} : erreur de signature",nomAR7111,DocTicket));
                                }

                            }
                            );
                }
                finally
                {
                    // Flushes and closes the writer of the last entry. The code relies on the
                    // NonClosingStream wrapper to keep sha256stream usable for the next export.
                    fAR7111?.Close();
                }
            }

        //# 7112
        void AR7112(ContexteReplicateur ContexteMetier, DateTime DateTraitement, List<String> Erreurs, ZipOutputStream zip, CryptoStream sha256stream, Boolean Jour)
        {
            // Exports one CSV row per sale detail line, joined to its sale, product label, users
            // and entity. These rows carry no signature and are not checked.
            long numnur = 0;
            StreamWriter fAR7112 = null;
            DateTime dmin = DateTraitement;
            DateTime dmax = DateTraitement;
            if (!Jour)
            {
                dmin = DateTraitement.AddDays(1 - DateTraitement.Day);
                dmax = dmin.AddMonths(1).AddDays(-1);
            }
           
            try
            {
                String nomAR7112 = "";
                // Rows are ordered by the parts of the sale id and then by code_ligne, so the
                // details of one sale stay together in line order. d.pv appears twice, as columns
                // 11 and 13, and 'A' at column 10 is a constant flag.
                ContexteMetier.SQLReader(String.Format(@"SELECT d.no_detvte, l.no_ligvte, d.code_ligne, d.code, d.no_sous_famille, l.exterieur, lp.libelle, d.qt_vte, d.code_tva, d.taxe1, 'A', d.pv, d.pvuht, d.pv, d.remise + d.remiseartttc, d.pvtht, d.pvtttc, lp.tailleenvente, lp.unite, l.typevente, l.annulation, rp.code_user, d.heure, re.code_entite, e.caisse, ru.code_user, d.no_detvte
                        FROM detvte as d
                        LEFT JOIN rev_user AS ru USING(no_rev_user)
                        LEFT JOIN libelleproduit as lp USING(no_libelleproduit)
                        LEFT JOIN ligvte AS l USING(no_ligvte)
                        LEFT JOIN rev_entite AS re USING(no_rev_entite)                       
                        LEFT JOIN rev_user AS rp ON(rp.no_rev_user = l .no_rev_profil)
                        LEFT JOIN entvte AS e USING(no_entvte)
                        WHERE e.date_vte >= '{0}' and e.date_vte <= '{1}' and l.no_ligvte & 16383 = {2} and e.ouverture is not null
                        ORDER BY l.no_ligvte & 16383, l.no_ligvte >> 14, d.code_ligne ", StringSQL.FormatSQLDate(dmin), StringSQL.FormatSQLDate(dmax), ContexteMetier.NUR),
                         data =>
                        {
                            long NoDetvte = data.DataReader.GetInt64(0);
                            if (fAR7112 == null || numnur != (NoDetvte & (Constantes.NumeroUniqueRepliemt - 1)))
                            {
                                numnur = NoDetvte & (Constantes.NumeroUniqueRepliemt - 1);
                                fAR7112?.Close();
                                if (Jour)
                                {
                                    nomAR7112 = String.Format("AR-7112-{0:yyyyMMdd}-NUR{1}.csv", DateTraitement, numnur);
                                }
                                else
                                {
                                    nomAR7112 = String.Format("AR-7112-{0:yyyyMM}-NUR{1}.csv", DateTraitement, numnur);
                                }
                                zip.PutNextEntry(new ZipEntry(nomAR7112));
                                fAR7112 = new StreamWriter(new NonClosingStream(sha256stream), Encoding.UTF8, 512);
                            }

                            Int32 colonne = 0;
                            StringBuilder sb = new StringBuilder();

                            sb.Append(Signature.FormatNF525DocumentNoInterne(NoDetvte)); //Numéro interne de la ligne de vente

                            sb.Append("\t");
                            sb.Append(Signature.FormatNF525DocumentTicket(data.DataReader.GetInt64(++colonne))); //Numéro du ticket

                            sb.Append("\t");
                            sb.Append(data.DataReader.GetString(++colonne)); //code ligne
                                                

                            sb.Append("\t");
                            // Both branches leave colonne at 4, so the next ++colonne reads
                            // l.exterieur at column 5. When d.code (column 3) is present,
                            // GetString(colonne++) reads column 3 and then moves to 4. When it is
                            // null, ++colonne moves to 4 and no_sous_famille is read as the
                            // substitute id.
                            if (!data.DataReader.IsDBNull(++colonne))
                            {
                                sb.Append(data.DataReader.GetString(colonne++).Trim()); //code produit ou id du produit si il a était supprimé par erreur
                            }
                            else
                            {
                                sb.Append(Signature.FormatNF525DocumentNoInterne(data.DataReader.GetInt64(++colonne))); //code produit ou id du produit si il a était supprimé par erreur
                            }

                            sb.Append("\t");
                            if (data.DataReader.GetBoolean(++colonne)) //Vente à l'extérieur ou à l'intérieur
                                sb.Append("Ex");
                            else
                                sb.Append("In");

                            sb.Append("\t");
                            sb.Append(data.DataReader.GetString(++colonne)); //Libellé du produit

                            sb.Append("\t");
                            // The quantity is kept in qt because the metric conversion below needs
                            // it.
                            Int32 qt = data.DataReader.GetInt32(++colonne);  //quantité
                            sb.Append(qt.ToString());

                            sb.Append("\t");
                            sb.Append(data.DataReader.GetString(++colonne)); // Code tva

                            sb.Append("\t");
                            sb.Append(Signature.FormatNF525DocumentTaxe(data.DataReader.GetDecimal(++colonne))); // Taux de la tva

                            sb.Append("\t");
                            sb.Append(data.DataReader.GetString(++colonne)); //Flag de remise

                            sb.Append("\t");
                            sb.Append(Signature.FormatNF525DocumentDecimal(data.DataReader.GetDecimal(++colonne))); //Prix de vente unitaire grille

                            sb.Append("\t");
                            sb.Append(Signature.FormatNF525DocumentDecimal(data.DataReader.GetDecimal(++colonne))); //Prix de vente unitaire HT

                            sb.Append("\t");
                            sb.Append(Signature.FormatNF525DocumentDecimal(data.DataReader.GetDecimal(++colonne))); //Prix de vente unitaire TTC

                            sb.Append("\t");
                            sb.Append(Signature.FormatNF525DocumentDecimal(data.DataReader.GetDecimal(++colonne))); //remise

                            sb.Append("\t");
                            sb.Append(Signature.FormatNF525DocumentDecimal(data.DataReader.GetDecimal(++colonne))); //Prix de vente final HT

                            sb.Append("\t");
                            sb.AppendFormat(Signature.FormatNF525DocumentDecimal(data.DataReader.GetDecimal(++colonne))); //Prix de vente final TTC

                            sb.Append("\t");
                            // Columns 17 and 18; the unit column is cast to SystemeMetrique.
                            Int32 TailleEnVente = data.DataReader.GetInt32(++colonne); //taille de vente (lp.tailleenvente, contenance d'une unité vendue)
                            SystemeMetrique systemetrique = (SystemeMetrique)data.DataReader.GetInt32(++colonne);
                            // Both branches emit the same number of columns. With no metric
                            // system, the quantity and unit columns are left empty. Otherwise
                            // ConvertionMetrique turns qt and TailleEnVente into a converted
                            // quantity, followed by the unit symbol. Each branch also supplies the
                            // tab that precedes the operation column.
                            if (systemetrique == SystemeMetrique.Aucun)
                            {
                                sb.Append("\t");
                                sb.Append("\t");                                
                            }
                            else
                            {
                                sb.Append(ConvertionMetrique.Qte(systemetrique, Convert.ToDecimal(qt), TailleEnVente));

                                sb.Append("\t");
                                sb.Append(ConvertionMetrique.SymboleMetrique(systemetrique)); // unité
                                sb.Append("\t");
                            }

                            // Columns 19 and 20, the same pair that the sales export uses for the
                            // operation label.
                            TypeDebit typedebit = (TypeDebit)data.DataReader.GetInt64(++colonne);
                            Boolean annulation = data.DataReader.GetBoolean(++colonne);
                            sb.Append(Signature.GetTypeOperation(typedebit, annulation)); //Sens de l'opération

                            sb.Append("\t");
                            sb.AppendFormat(Signature.FormatNF525DocumentNoInterne(data.DataReader.GetInt64(++colonne))); //ID USER

                            sb.Append("\t");
                            sb.AppendFormat(Signature.FormatNF525DocumentGDH(data.DataReader.GetDateTime(++colonne))); //Date de la vente

                            sb.Append("\t");
                            sb.Append(data.DataReader.GetString(++colonne)); //Code entite

                            sb.Append("\t");
                            sb.Append(data.DataReader.GetString(++colonne)); //Code caisse

                            sb.Append("\t");
                            sb.Append(data.DataReader.GetString(++colonne)); //Code user

                            sb.Append("\t");
                            // The last column repeats d.no_detvte (column 26), formatted as an
                            // internal number.
                            sb.AppendFormat(Signature.FormatNF525DocumentNoInterne(data.DataReader.GetInt64(++colonne)));  //Numéro ligvte avant signature

                            // Same CSV conversion as in the other exports. It is done only at the
                            // end because this row has no signature to protect from the comma
                            // replacement.
                            sb.Replace(',', ';');
                            sb.Replace('\t', ',');
                            fAR7112.WriteLine(sb.ToString());

                        }
                            );
                }
                finally
                {
                    fAR7112?.Close();
                }
            }

        //# 7113
        void AR7113(ContexteReplicateur ContexteMetier, DateTime DateTraitement, List<String> Erreurs, ZipOutputStream zip, CryptoStream sha256stream, Boolean Jour)
        {
            // Exports one CSV row per VAT line of the sales in the period, ordered by sale and
            // code_ligne. Amounts go through the same NF525 formatters as in the detail export.
            long numnur = 0;
            StreamWriter fAR7113 = null;
            DateTime dmin = DateTraitement;
            DateTime dmax = DateTraitement;
            if (!Jour)
            {
                dmin = DateTraitement.AddDays(1 - DateTraitement.Day);
                dmax = dmin.AddMonths(1).AddDays(-1);
            }
          
            try
            {
                String nomAR7113 = "";
                 // The discount column is the SQL sum remisettc + remiseartttc, read as column 7;
                 // the TTC amount follows at column 8.
                 ContexteMetier.SQLReader(String.Format(@"SELECT ta.no_tvavte, l.no_ligvte, ta.code_ligne, ta.pvtht, ta.code_tva, ta.taxe1, ta.tva, ta.remisettc + ta.remiseartttc, ta.pvtttc  
                        FROM tvavte as ta
                        LEFT JOIN ligvte AS l USING(no_ligvte)  
                        LEFT JOIN rev_entite AS re USING(no_rev_entite)                        
                        LEFT JOIN entvte AS e USING(no_entvte)
                        WHERE e.date_vte >= '{0}' and e.date_vte <= '{1}' and l.no_ligvte & 16383 = {2} and e.ouverture is not null
                        ORDER BY l.no_ligvte & 16383, l.no_ligvte >> 14, ta.code_ligne ", StringSQL.FormatSQLDate(dmin), StringSQL.FormatSQLDate(dmax), ContexteMetier.NUR),
                         data =>
                         {
                            long NoTvavte = data.DataReader.GetInt64(0);
                             // Same entry switching as in the sales export, keyed on the masked id
                             // of the VAT row itself.
                             if (fAR7113 == null || numnur != (NoTvavte & (Constantes.NumeroUniqueRepliemt - 1)))
                             {
                                 numnur = NoTvavte & (Constantes.NumeroUniqueRepliemt - 1);
                                 fAR7113?.Close();
                                 if (Jour)
                                 {
                                     nomAR7113 = String.Format("AR-7113-{0:yyyyMMdd}-NUR{1}.csv", DateTraitement, numnur);
                                 }
                                 else
                                 {
                                     nomAR7113 = String.Format("AR-7113-{0:yyyyMM}-NUR{1}.csv", DateTraitement, numnur);
                                 }
                                 zip.PutNextEntry(new ZipEntry(nomAR7113));
                                 fAR7113 = new StreamWriter(new NonClosingStream(sha256stream), Encoding.UTF8, 512);
                             }
                             Int32 colonne = 0;
                             StringBuilder sb = new StringBuilder();
                             
                            sb.Append(Signature.FormatNF525DocumentNoInterne(NoTvavte)); //Numéro interne de la vente

                            sb.Append("\t");
                            sb.Append(Signature.FormatNF525DocumentTicket(data.DataReader.GetInt64(++colonne))); //Numéro du ticket

                            sb.Append("\t");
                            sb.Append(data.DataReader.GetString(++colonne)); //code ligne

                            sb.Append("\t");
                            sb.Append(Signature.FormatNF525DocumentDecimal(data.DataReader.GetDecimal(++colonne))); //Montant HT

                            sb.Append("\t");
                            sb.Append(data.DataReader.GetString(++colonne)); // Code tva

                            sb.Append("\t");
                            sb.Append(Signature.FormatNF525DocumentTaxe(data.DataReader.GetDecimal(++colonne))); // Taux de la tva

                            sb.Append("\t");
                            sb.Append(Signature.FormatNF525DocumentDecimal(data.DataReader.GetDecimal(++colonne))); //Montant tva

                            sb.Append("\t");
                            sb.Append(Signature.FormatNF525DocumentDecimal(data.DataReader.GetDecimal(++colonne))); //montant remise

                            sb.Append("\t");
                            sb.Append(Signature.FormatNF525DocumentDecimal(data.DataReader.GetDecimal(++colonne))); // Montant TTC
                                                                                                                    
                                sb.Replace(',', ';');
                                sb.Replace('\t', ',');
                                fAR7113.WriteLine(sb.ToString());

                            }
                            );
                }
                finally
                {
                    // Closes the last entry's writer so that its remaining text reaches the hash
                    // before the next export.
                    fAR7113?.Close();
                }
            }

        //# 7114
        void AR7114(ContexteReplicateur ContexteMetier, DateTime DateTraitement, List<String> Erreurs, ZipOutputStream zip, CryptoStream sha256stream, Boolean Jour)
        {
            // Exports, per sale, the debit number and the HT and TTC totals, one CSV row per
            // ligvte.
            long numnur = 0;
            StreamWriter fAR7114 = null;
            DateTime dmin = DateTraitement;
            DateTime dmax = DateTraitement;
            if (!Jour)
            {
                dmin = DateTraitement.AddDays(1 - DateTraitement.Day);
                dmax = dmin.AddMonths(1).AddDays(-1);
            }
           
            try
            {
               
                String nomAR7114 = "";                
                ContexteMetier.SQLReader(String.Format(@"SELECT l.no_ligvte, l.n_debit, l.pvtht, pvtttc
                        FROM ligvte AS l
                        LEFT JOIN rev_entite AS re USING(no_rev_entite)
                        LEFT JOIN entvte AS e USING(no_entvte)
                        WHERE e.date_vte >= '{0}' and e.date_vte <= '{1}' and l.no_ligvte & 16383 = {2} and e.ouverture is not null
                        ORDER BY l.no_ligvte & 16383, l.no_ligvte >> 14", StringSQL.FormatSQLDate(dmin), StringSQL.FormatSQLDate(dmax), ContexteMetier.NUR),
                         data =>
                         {

                            long NoLigvte = data.DataReader.GetInt64(0);
                             if (fAR7114 == null || numnur != (NoLigvte & (Constantes.NumeroUniqueRepliemt - 1)))
                             {
                                 numnur = NoLigvte & (Constantes.NumeroUniqueRepliemt - 1);
                                 fAR7114?.Close();
                                 if (Jour)
                                 {
                                     nomAR7114 = String.Format("AR-7114-{0:yyyyMMdd}-NUR{1}.csv", DateTraitement, numnur);
                                 }
                                 else
                                 {
                                     nomAR7114 = String.Format("AR-7114-{0:yyyyMM}-NUR{1}.csv", DateTraitement, numnur);
                                 }
                                 zip.PutNextEntry(new ZipEntry(nomAR7114));
                                 fAR7114 = new StreamWriter(new NonClosingStream(sha256stream), Encoding.UTF8, 512);
                             }
                             Int32 colonne = 0;
                             StringBuilder sb = new StringBuilder();
                             
                            sb.Append(Signature.FormatNF525DocumentNoInterne(NoLigvte)); //Numéro interne de la vente

                            sb.Append("\t");
                            // The internal number and the ticket number are two formats of the
                            // same id.
                            sb.Append(Signature.FormatNF525DocumentTicket(NoLigvte)); //Numéro du ticket
                            
                            sb.Append("\t");
                            sb.AppendFormat(Signature.FormatNF525DocumentNoInterne(data.DataReader.GetInt64(++colonne))); //numéro debit

                            sb.Append("\t");
                            sb.Append(Signature.FormatNF525DocumentDecimal(data.DataReader.GetDecimal(++colonne))); //prix HT

                            sb.Append("\t");
                            sb.Append(Signature.FormatNF525DocumentDecimal(data.DataReader.GetDecimal(++colonne))); //prix TTC

                            sb.Replace(',', ';');
                            sb.Replace('\t', ',');
                            fAR7114.WriteLine(sb.ToString());

                        }
                            );
                }
                finally
                {
                    fAR7114?.Close();
                }
            }

        //# 7115
        void AR7115(ContexteReplicateur ContexteMetier, DateTime DateTraitement, List<String>Erreurs , ZipOutputStream zip, CryptoStream sha256stream, Boolean Jour)
        {
            // Exports, per sale, the TTC total together with the customer card number and the
            // points balance.
            long numnur = 0;
            StreamWriter fAR7115 = null;
            DateTime dmin = DateTraitement;
            DateTime dmax = DateTraitement;
            if (!Jour)
            {
                dmin = DateTraitement.AddDays(1 - DateTraitement.Day);
                dmax = dmin.AddMonths(1).AddDays(-1);
            }
         
            try
            {
              
                String nomAR7115 = "";
                ContexteMetier.SQLReader(String.Format(@"SELECT l.no_ligvte, l.n_debit, pvtttc, l.no_carte_compte, l.soldepoint
                        FROM ligvte AS l
                        LEFT JOIN rev_entite AS re USING(no_rev_entite)
                        LEFT JOIN entvte AS e USING(no_entvte)
                        WHERE e.date_vte >= '{0}' and e.date_vte <= '{1}' and l.no_ligvte & 16383 = {2} and e.ouverture is not null
                        ORDER BY l.no_ligvte & 16383, l.no_ligvte >> 14", StringSQL.FormatSQLDate(dmin), StringSQL.FormatSQLDate(dmax), ContexteMetier.NUR),
                         data =>
                         {

                             long NoLigvte = data.DataReader.GetInt64(0);
                             if (fAR7115 == null || numnur != (NoLigvte & (Constantes.NumeroUniqueRepliemt - 1)))
                             {
                                 numnur = NoLigvte & (Constantes.NumeroUniqueRepliemt - 1);
                                 fAR7115?.Close();
                                 if (Jour)
                                 {
                                     nomAR7115 = String.Format("AR-7115-{0:yyyyMMdd}-NUR{1}.csv", DateTraitement, numnur);
                                 }
                                 else
                                 {
                                     nomAR7115 = String.Format("AR-7115-{0:yyyyMM}-NUR{1}.csv", DateTraitement, numnur);
                                 }
                                 zip.PutNextEntry(new ZipEntry(nomAR7115));
                                 fAR7115 = new StreamWriter(new NonClosingStream(sha256stream), Encoding.UTF8, 512);
                             }
                             Int32 colonne = 0;
                             StringBuilder sb = new StringBuilder();

                            sb.Append(Signature.FormatNF525DocumentNoInterne(NoLigvte)); //Numéro interne de la vente

                            sb.Append("\t");
                            sb.Append(Signature.FormatNF525DocumentTicket(NoLigvte)); //Numéro du ticket

                            sb.Append("\t");
                            sb.AppendFormat(Signature.FormatNF525DocumentNoInterne(data.DataReader.GetInt64(++colonne))); //numéro debit

                            sb.Append("\t");
                            sb.Append(Signature.FormatNF525DocumentDecimal(data.DataReader.GetDecimal(++colonne))); //Montant TTC

                            sb.Append("\t");
                            sb.Append(Signature.FormatNF525DocumentNoInterne(data.DataReader.GetInt64(++colonne))); //Numéro de carte

                            sb.Append("\t");
                            // soldepoint is read as Int32 and appended as it is, without NF525
                            // formatting.
                            sb.Append(data.DataReader.GetInt32(++colonne)); //Solde du compte

                            sb.Replace(',', ';');
                            sb.Replace('\t', ',');
                            fAR7115.WriteLine(sb.ToString());

                        }
                            );
                }
                finally
                {
                    fAR7115?.Close();
                }
            }

        //# 7116
        void AR7116(ContexteReplicateur ContexteMetier, DateTime DateTraitement, List<String> Erreurs, ZipOutputStream zip, CryptoStream sha256stream, Boolean Jour)
        {
            // Exports one CSV row per payment of the sales in the period, with a nature label
            // computed by GetTypeReglement.
            long numnur = 0;
            StreamWriter fAR7116 = null;
            DateTime dmin = DateTraitement;
            DateTime dmax = DateTraitement;
            if (!Jour)
            {
                dmin = DateTraitement.AddDays(1 - DateTraitement.Day);
                dmax = dmin.AddMonths(1).AddDays(-1);
            }
             
            try
            {
                String nomAR7116 = "";
                // rr.flag & {2} <> {2} keeps payment types that lack at least one bit of
                // COMPORTEMENT_CDEC; when that value is a single bit, types with the bit set are
                // left out. Placeholder {2} is used twice and {3} is the NUR.
                ContexteMetier.SQLReader(String.Format(@"SELECT mr.no_modreg, l.no_ligvte, mr.rg, rr.type_reg, rr.libelle, l.typevente, mr.taux, rr.libelledevise, mr.valeurdevise, l.annulation, rp.code_user, l.heure, re.code_entite , e.caisse, ru.code_user, mr.no_modreg
                        FROM modreg as mr
                        LEFT JOIN rev_reglement as rr USING(no_rev_reglement)
                        LEFT JOIN ligvte AS l USING(no_ligvte)
                        LEFT JOIN rev_entite AS re USING(no_rev_entite)
                        LEFT JOIN rev_user AS ru USING(no_rev_user)
                        LEFT JOIN rev_user AS rp ON(rp.no_rev_user = l .no_rev_profil)
                        LEFT JOIN entvte AS e USING(no_entvte)
                        WHERE e.date_vte >= '{0}' and e.date_vte <= '{1}' AND rr.flag & {2} <> {2} and l.no_ligvte & 16383 = {3} and e.ouverture is not null
                        ORDER BY l.no_ligvte & 16383, l.no_ligvte >> 14"
                        , StringSQL.FormatSQLDate(dmin)
                        , StringSQL.FormatSQLDate(dmax)
                        , (int)ComportementReglement.COMPORTEMENT_CDEC
                        , ContexteMetier.NUR), 
                         data =>
                        {
                            
                            long NoModreg = data.DataReader.GetInt64(0);
                            if (fAR7116 == null || numnur != (NoModreg & (Constantes.NumeroUniqueRepliemt - 1)))
                            {
                                numnur = NoModreg & (Constantes.NumeroUniqueRepliemt - 1);
                                fAR7116?.Close();
                                if (Jour)
                                {
                                    nomAR7116 = String.Format("AR-7116-{0:yyyyMMdd}-NUR{1}.csv", DateTraitement, numnur);
                                }
                                else
                                {
                                    nomAR7116 = String.Format("AR-7116-{0:yyyyMM}-NUR{1}.csv", DateTraitement, numnur);
                                }
                                zip.PutNextEntry(new ZipEntry(nomAR7116));
                                fAR7116 = new StreamWriter(new NonClosingStream(sha256stream), Encoding.UTF8, 512);
                            }
                            Int32 colonne = 0;
                            StringBuilder sb = new StringBuilder();
                            
                            sb.Append(Signature.FormatNF525DocumentNoInterne(NoModreg)); //Numéro interne de la vente

                            sb.Append("\t");
                            sb.Append(Signature.FormatNF525DocumentTicket(data.DataReader.GetInt64(++colonne))); //Numéro du ticket

                            sb.Append("\t");
                            // Columns 2 to 5 are read first because the nature, code and label
                            // columns all depend on them.
                            decimal ValeurReglement = data.DataReader.GetDecimal(++colonne);
                            // Lowercased so that the code matches the lowercase cases of
                            // GetTypeReglement and the test below.
                            String type_reg = data.DataReader.GetString(++colonne).ToLower();
                            String lib_rg = data.DataReader.GetString(++colonne);
                            TypeDebit typedebit = (TypeDebit)data.DataReader.GetInt64(++colonne);
                            sb.Append(GetTypeReglement(ValeurReglement,type_reg,typedebit)); //nature du règlement

                            sb.Append("\t");
                            sb.Append(type_reg); // code pour mon système

                            sb.Append("\t");
                            // Negative "es" payments of a flash ticket get a fixed change-given
                            // label in place of the stored label, matching the nature column.
                            if (ValeurReglement < 0 && type_reg == "es" && typedebit == TypeDebit.TypeFlash)
                            {
                                sb.Append("rendu monnaies");
                            }
                            else
                            {
                                sb.Append(lib_rg); // pour mon système
                            }

                            sb.Append("\t");
                            sb.Append(Signature.FormatNF525DocumentDecimal(ValeurReglement)); //Montant TTC

                            sb.Append("\t");
                            sb.Append("1"); //Code devise

                            sb.Append("\t");
                            // Columns 6 to 8 hold the rate, the currency label and the value in
                            // that currency. The currency code column before them is fixed.
                            sb.Append(Signature.FormatNF525DocumentTaux(data.DataReader.GetDecimal(++colonne))); //taux de change

                            sb.Append("\t");
                            sb.Append(data.DataReader.GetString(++colonne)); //libellé de la devise (pour mon systeme)

                            sb.Append("\t");
                            sb.Append(Signature.FormatNF525DocumentDecimal(data.DataReader.GetDecimal(++colonne))); //valeur de la devise

                            sb.Append("\t");
                            Boolean annulation = data.DataReader.GetBoolean(++colonne);
                            sb.Append(Signature.GetTypeOperation(typedebit,annulation)); //Sens de l'opération

                            sb.Append("\t");
                            sb.AppendFormat(Signature.FormatNF525DocumentNoInterne(data.DataReader.GetInt64(++colonne))); //id user

                            sb.Append("\t");
                             sb.AppendFormat(Signature.FormatNF525DocumentGDH(data.DataReader.GetDateTime(++colonne))); //Date de la vente

                            sb.Append("\t");
                            sb.Append(data.DataReader.GetString(++colonne)); //code entite

                            sb.Append("\t");
                            sb.Append(data.DataReader.GetString(++colonne)); //code caisse

                            sb.Append("\t");
                            sb.Append(data.DataReader.GetString(++colonne)); //code user

                            sb.Append("\t");
                            // Column 15 repeats mr.no_modreg.
                            sb.AppendFormat(Signature.FormatNF525DocumentNoInterne(data.DataReader.GetInt64(++colonne)));  //Numéro ligvte avant signature

                            sb.Replace(',', ';');
                            sb.Replace('\t', ',');
                            fAR7116.WriteLine(sb.ToString());

                        }
                            );
                }
                finally
                {
                    fAR7116?.Close();
                }
            }

        //# 7121
        void AR7121(ContexteReplicateur ContexteMetier, DateTime DateTraitement, List<String> Erreurs, ZipOutputStream zip, CryptoStream sha256stream, Boolean Jour)
        {
            // Exports the duplicates printed during the period for tickets or invoices of this NUR
            // and checks each stored signature.
            long numnur = 0;
            StreamWriter fAR7121 = null;
            DateTime dmin = DateTraitement;
            DateTime dmax = DateTraitement;
            if (!Jour)
            {
                dmin = DateTraitement.AddDays(1 - DateTraitement.Day);
                dmax = dmin.AddMonths(1).AddDays(-1);
            }
          
            try
            {
              
                String nomAR7121 = "";
                // heure is compared with the half-open range [dmin, dmax + 1 day), so any time on
                // the last day counts; in daily mode that is exactly DateTraitement's day.
                // COALESCE takes the ticket id, or the invoice id when there is no ticket. The NUR
                // filter applies to that id, while the ordering uses the duplicate's own id.
                using(var contextread = ContexteMetier.GetNewConnexion())
                ContexteMetier.SQLReader(String.Format(@"SELECT du.no_duplicata, COALESCE(du.no_ligvte, du.no_facture), du.no_duplicata, COALESCE(l.n_ligne, f.n_ligne), du.type_impression, ru.code_user, du.heure, du.signature
                        FROM duplicata as du
                        LEFT JOIN rev_user AS ru USING(no_rev_user)
                        LEFT JOIN ligvte AS l USING(no_ligvte) 
                        LEFT JOIN facture AS f USING(no_facture)                    
                        WHERE du.heure >= '{0}' and du.heure < '{1}' and COALESCE(du.no_ligvte, du.no_facture) & 16383 = {2}
                        ORDER BY du.no_duplicata & 16383, du.no_duplicata >> 14 "
                        , StringSQL.FormatSQLDate(dmin)
                        , StringSQL.FormatSQLDate(dmax.AddDays(1))
                        , ContexteMetier.NUR), 
                         data =>
                        {
                            long no_duplicata = data.DataReader.GetInt64(0);
                            // New entries start on the first row and whenever the masked duplicate
                            // id changes, as in the sales export.
                            if (fAR7121 == null || numnur != (no_duplicata & (Constantes.NumeroUniqueRepliemt - 1)))
                            {
                                numnur = no_duplicata & (Constantes.NumeroUniqueRepliemt - 1);
                                fAR7121?.Close();
                                if (Jour)
                                {
                                    nomAR7121 = String.Format("AR-7121-{0:yyyyMMdd}-NUR{1}.csv", DateTraitement, numnur);
                                }
                                else
                                {
                                    nomAR7121 = String.Format("AR-7121-{0:yyyyMM}-NUR{1}.csv", DateTraitement, numnur);
                                }
                                zip.PutNextEntry(new ZipEntry(nomAR7121));
                                fAR7121 = new StreamWriter(new NonClosingStream(sha256stream), Encoding.UTF8, 512);
                            }
                            Int32 colonne = 0;
                            StringBuilder sb = new StringBuilder();
                            
                            sb.Append(Signature.FormatNF525DocumentNoInterne(no_duplicata)); //Numéro interne duplicata

                            sb.Append("\t");
                            // Column 1 is the COALESCE of the ticket and invoice ids. Its
                            // formatted value also names the document in error messages.
                            String DocTicket = Signature.FormatNF525DocumentTicket(data.DataReader.GetInt64(++colonne));
                            sb.Append(DocTicket);

                            sb.Append("\t");
                            // Column 2 repeats no_duplicata.
                            sb.Append(Signature.FormatNF525DocumentNoInterne(data.DataReader.GetInt64(++colonne))); //Numéro interne du ticket

                            sb.Append("\t");
                            sb.Append(data.DataReader.GetString(++colonne)); //Numéro du ticket
                            
                            sb.Append("\t");
                            // type_impression is cast to TypeDocumment and written by name; an
                            // undefined value is written as its number, as Enum.ToString does.
                            sb.Append(((TypeDocumment)data.DataReader.GetInt32(++colonne)).ToString()); //typedocument

                            sb.Append("\t");
                            sb.AppendFormat(Signature.FormatNF525DocumentNoInterne(data.DataReader.GetInt64(++colonne))); //id user

                            sb.Append("\t");
                            sb.AppendFormat(Signature.FormatNF525DocumentGDH(data.DataReader.GetDateTime(++colonne))); //Date de la vente

                            sb.Append("\t");
                            sb.Replace(',', ';');
                            String ValeurASigner = data.DataReader.GetString(++colonne); //signature
                            if (ValeurASigner == "") ValeurASigner = "#\t#\t#";
                            sb.Append(ValeurASigner);

                            sb.Replace('\t', ',');
                            fAR7121.WriteLine(sb.ToString());
                            // Checks the third tab part of the stored signature against the chain
                            // that GetChaineDuplicataASigner rebuilds from the duplicate id on the
                            // second connection.
                            if (!Crypte.Verifier(Signature.GetChaineDuplicataASigner(contextread, no_duplicata), ValeurASigner.Split('\t')[2]))
                            {
                                Erreurs.Add(String.Format("Fichier {0} Vente {1} : erreur de signature", nomAR7121, DocTicket));
                            }


                        }
                            );
                }
                finally
                {
                    fAR7121?.Close();
                }
            }

        //# 7131
        void AR7131(ContexteReplicateur ContexteMetier, DateTime DateTraitement, List<String> Erreurs, ZipOutputStream zip, CryptoStream sha256stream, Boolean Jour)
        {
            // Exports the invoices of this NUR created during the period, ordered by codefacture,
            // and checks each invoice signature.
            long numnur = 0;
            StreamWriter fAR7131 = null;
            DateTime dmin = DateTraitement;
            DateTime dmax = DateTraitement;
            if (!Jour)
            {
                dmin = DateTraitement.AddDays(1 - DateTraitement.Day);
                dmax = dmin.AddMonths(1).AddDays(-1);
            }
           
            try
            {
              
                String nomAR7131 = "";
                // Unlike the sales exports, the date filter uses f.datecreation with inclusive
                // bounds and has no opening condition.
                using (var contextread = ContexteMetier.GetNewConnexion())
                    ContexteMetier.SQLReader(String.Format(@"SELECT f.no_facture, re.raisonsociale, re.adresse1, re.adresse2, re.adresse3, re.code_postal, re.ville, re.pays, re.siret, re.code_naf, re.tva_intra, f.annee, f.codefacture, f.signature
                        FROM facture as f
                        LEFT JOIN rev_entite AS re USING(no_rev_entite) 
                        WHERE f.datecreation >= '{0}' and f.datecreation <= '{1}' and f.no_facture & 16383 = {2}
                        ORDER BY codefacture "
                        , StringSQL.FormatSQLDate(dmin)
                        , StringSQL.FormatSQLDate(dmax)
                        , ContexteMetier.NUR), data =>
                        {
                            long no_facture = data.DataReader.GetInt64(0);
                            if (fAR7131 == null || numnur != (no_facture & (Constantes.NumeroUniqueRepliemt - 1)))
                            {
                                numnur = no_facture & (Constantes.NumeroUniqueRepliemt - 1);
                                fAR7131?.Close();
                                if (Jour)
                                {
                                    nomAR7131 = String.Format("AR-7131-{0:yyyyMMdd}-NUR{1}.csv", DateTraitement, numnur);
                                }
                                else
                                {
                                    nomAR7131 = String.Format("AR-7131-{0:yyyyMM}-NUR{1}.csv", DateTraitement, numnur);
                                }
                                zip.PutNextEntry(new ZipEntry(nomAR7131));
                                fAR7131 = new StreamWriter(new NonClosingStream(sha256stream), Encoding.UTF8, 512);
                            }
                            Int32 colonne = 0;
                            StringBuilder sb = new StringBuilder();

                            sb.Append(Signature.FormatNF525DocumentNoInterne(no_facture)); //Numéro interne de la facture
                            
                            sb.Append("\t");
                            sb.Append(data.DataReader.GetString(++colonne)); //raison sociale

                            sb.Append("\t");
                            sb.Append(data.DataReader.GetString(++colonne)); //Adresse 1

                            sb.Append("\t");
                            sb.Append(data.DataReader.GetString(++colonne)); //Adresse 2

                            sb.Append("\t");
                            sb.Append(data.DataReader.GetString(++colonne)); //Adresse 3

                            sb.Append("\t");
                            sb.Append(data.DataReader.GetString(++colonne)); //code postal

                            sb.Append("\t");
                            sb.Append(data.DataReader.GetString(++colonne)); //ville

                            sb.Append("\t");
                            sb.Append(data.DataReader.GetString(++colonne)); //Pays

                            sb.Append("\t");
                            sb.Append(data.DataReader.GetString(++colonne)); //Siret

                            sb.Append("\t");
                            sb.Append(data.DataReader.GetString(++colonne)); //code naf

                            sb.Append("\t");
                            sb.Append(data.DataReader.GetString(++colonne)); //numero intracommunautaire
                            
                            sb.Append("\t");
                            // The invoice number is the year text followed by the formatted code.
                            // It is written in the row and reused in error messages.
                            String Annee = data.DataReader.GetString(++colonne);
                            String DocFacture = Annee + Signature.FormatNF525DocumentNoInterne(data.DataReader.GetInt64(++colonne));
                            sb.Append(DocFacture);  //Numéro facture avant signature


                            sb.Append("\t");
                            sb.Replace(',', ';');
                            String ValeurASigner = data.DataReader.GetString(++colonne); //signature
                            if (ValeurASigner == "") ValeurASigner = "#\t#\t#";
                            sb.Append(ValeurASigner);

                            sb.Replace('\t', ',');
                            fAR7131.WriteLine(sb.ToString());

                            // Verification rebuilds the chain from the invoice id, not from the
                            // formatted invoice number.
                            if (!Crypte.Verifier(Signature.GetChaineFactureASigner(contextread, no_facture), ValeurASigner.Split('\t')[2]))
                            {
                                Erreurs.Add(String.Format("Fichier {0} Vente {1} : erreur de signature", nomAR7131, DocFacture));
                            }
                        }
                            );
                }
                finally
                {
                    fAR7131?.Close();
                }
            }

        //# 7141
        void AR7141(ContexteReplicateur ContexteMetier, DateTime DateTraitement, List<String> Erreurs, ZipOutputStream zip, CryptoStream sha256stream, Boolean Jour)
        {
            // Exports the grand tickets of the period's sales into one entry and checks their
            // signatures.
            long numnur = 0;
            StreamWriter fAR7141 = null;
            DateTime dmin = DateTraitement;
            DateTime dmax = DateTraitement;
            if (!Jour)
            {
                dmin = DateTraitement.AddDays(1 - DateTraitement.Day);
                dmax = dmin.AddMonths(1).AddDays(-1);
            }
            
            try
            {
                String nom = "";
                using (var contextread = ContexteMetier.GetNewConnexion())
                {
                    ContexteMetier.SQLReader(String.Format(@"SELECT e.no_grandticket, e.montantpartaux, e.heurecloture, e.gt, e.gtp, e.signature, e.no_ligvte
                        FROM grandticket AS e
                        LEFT JOIN ligvte as l USING(no_ligvte)
                        LEFT JOIN entvte AS ee USING(no_entvte)
                         WHERE ee.date_vte >= '{0}' and ee.date_vte <= '{1}' and l.no_ligvte & 16383 = {2}
                        ORDER BY l.no_ligvte & 16383, l.no_ligvte >> 14 "
                        , StringSQL.FormatSQLDate(dmin)
                        , StringSQL.FormatSQLDate(dmax)
                        , ContexteMetier.NUR), 
                         data =>
                        {

                            long no_grandticket = data.DataReader.GetInt64(0);
                            // Only the first row opens an entry, named with ContexteMetier.NUR, so
                            // all rows go into one CSV, unlike the exports that switch entries on
                            // a masked id.
                            if (fAR7141 == null)
                            {
                                numnur = ContexteMetier.NUR;
                                fAR7141?.Close();
                                if (Jour)
                                {
                                    nom = String.Format("AR-7141-{0:yyyyMMdd}-NUR{1}.csv", DateTraitement, numnur);

                                }
                                else
                                {
                                    nom = String.Format("AR-7141-{0:yyyyMM}-NUR{1}.csv", DateTraitement, numnur);
                                }
                                zip.PutNextEntry(new ZipEntry(nom));
                                fAR7141 = new StreamWriter(new NonClosingStream(sha256stream), Encoding.UTF8, 512);
                            }
                            // colonne starts at -1 here because column 0 is also read through
                            // ++colonne.
                            Int32 colonne = -1;
                            StringBuilder sb = new StringBuilder();

                            String Num = Signature.FormatNF525DocumentNoInterne(data.DataReader.GetInt64(++colonne));
                            // A row whose heurecloture (column 2) is null is logged as a signature
                            // error and skipped. return leaves only this row's callback, so
                            // reading goes on with the next row and nothing is written for the
                            // skipped one.
                            if (data.DataReader.IsDBNull(2))
                            {
                                Erreurs.Add(String.Format("Fichier {0} grandticket {1} : erreur de signature", nom, Num));
                                return;
                            }
                            sb.Append(Num);  //no du numéro de grandticket

                            sb.Append("\t");
                            // montantpartaux is written as stored text, or as the word null when
                            // it is absent.
                            if (!data.DataReader.IsDBNull(++colonne))
                            {
                                sb.Append(data.DataReader.GetString(colonne)); //montant par taux
                            }
                            else
                            {
                                sb.Append("null");
                            }

                            sb.Append("\t");
                            if (!data.DataReader.IsDBNull(++colonne))
                            {
                                sb.Append(Signature.FormatNF525DocumentGDH(data.DataReader.GetDateTime(colonne))); //Date et heure de la clôture 
                            }
                            else
                            {
                                sb.Append("null");
                            }

                            sb.Append("\t");
                            sb.Append(Signature.FormatNF525DocumentDecimal(data.DataReader.GetDecimal(++colonne))); //valeur du grand total ticket

                            sb.Append("\t");
                            sb.Append(Signature.FormatNF525DocumentDecimal(data.DataReader.GetDecimal(++colonne))); //valeur du grand total ticket procedural

                            sb.Append("\t");

                            sb.Replace(',', ';');
                            // Column 5 is the signature. Column 6, no_ligvte, is read next to
                            // rebuild the chain for verification.
                            String ValeurASigner = data.DataReader.GetString(++colonne);
                            if (ValeurASigner == "") ValeurASigner = "#\t#\t#";
                            sb.Append(ValeurASigner);

                            sb.Replace('\t', ',');
                            fAR7141.WriteLine(sb.ToString());
                            // Vérification de signature de grandticket
                            if (!Crypte.Verifier(Signature.GetChaineGrandTicketASigner(contextread, data.DataReader.GetInt64(++colonne)), ValeurASigner.Split('\t')[2]))
                            {
                                Erreurs.Add(String.Format("Fichier {0} grandticket {1} : erreur de signature", nom, Num));
                            }


                        }
                            );
                }

                }
                finally
                {
                    fAR7141?.Close();
                }

            }

        //# 7142 pour le jour
        void AR7142Jour(ContexteReplicateur ContexteMetier, DateTime DateTraitement, List<String> Erreurs, ZipOutputStream zip, CryptoStream sha256stream, Boolean Jour)
        {
            // Exports the daily grand totals of this NUR whose code lies between the first and the
            // last day, and checks each one against the chain rebuilt for its day.
            long numnur = 0;
            StreamWriter fAR7142 = null;
            DateTime dmin = DateTraitement;
            DateTime dmax = DateTraitement;
            if (!Jour)
            {
                dmin = DateTraitement.AddDays(1 - DateTraitement.Day);
                dmax = dmin.AddMonths(1).AddDays(-1);
            }
            
            try
            {
                String nom = "";
                using (var contextread = ContexteMetier.GetNewConnexion())
                {
                    // The bounds compare code text: dmin formatted as yyyyMMdd, and dmax in the
                    // same format followed by 9999. Example: in daily mode, with D the eight-digit
                    // day, a code D0001 satisfies D <= D0001 <= D9999, while codes of the next day
                    // sort above. dmin and dmax are passed as DateTime and formatted by the
                    // placeholders.
                    ContexteMetier.SQLReader(String.Format(@"SELECT e.code_grandtotal, e.gt, e.gtp, e.montantpartaux, e.signature
                        FROM grandtotal AS e
                        WHERE upper(e.code_grandtotal) >= '{0:yyyyMMdd}' and upper(e.code_grandtotal) <= '{1:yyyyMMdd}9999' and e.no_grandtotal & 16383 = {2}
                        ORDER BY e.no_grandtotal & 16383, e.no_grandtotal >> 14 "
                        , dmin
                        , dmax
                        , ContexteMetier.NUR), 
                         data =>
                        {

                            // The code is read as a number; its digits later give back the day it
                            // belongs to.
                            long code_grandtotal = data.DataReader.GetInt64(0);
                            if (fAR7142 == null)
                            {
                                numnur = ContexteMetier.NUR;
                                fAR7142?.Close();
                                if (Jour)
                                {
                                    nom = String.Format("AR-7142Jour-{0:yyyyMMdd}-NUR{1}.csv", DateTraitement, numnur);

                                }
                                else
                                {
                                    nom = String.Format("AR-7142Jour-{0:yyyyMM}-NUR{1}.csv", DateTraitement, numnur);
                                }
                                zip.PutNextEntry(new ZipEntry(nom));
                                fAR7142 = new StreamWriter(new NonClosingStream(sha256stream), Encoding.UTF8, 512);
                            }
                            Int32 colonne = -1;
                            StringBuilder sb = new StringBuilder();

                            String Num = Signature.FormatNF525DocumentGrandTotalTicket(data.DataReader.GetInt64(++colonne));
                            // Column 2 is gtp; when it is null, the row is reported as an error
                            // and skipped.
                            if (data.DataReader.IsDBNull(2))
                            {
                                Erreurs.Add(String.Format("Fichier {0} Vente {1} : erreur de signature", nom, Num));
                                return;
                            }
                            sb.Append(Num);//Numéro du grand total journalier

                            sb.Append("\t");
                            sb.Append(Signature.FormatNF525DocumentDecimal(data.DataReader.GetDecimal(++colonne))); //valeur du grand total ticket

                            sb.Append("\t");
                            sb.Append(Signature.FormatNF525DocumentDecimal(data.DataReader.GetDecimal(++colonne))); //valeur du grand total ticket procedural

                            sb.Append("\t");
                            if (!data.DataReader.IsDBNull(++colonne))
                            {
                                sb.Append(data.DataReader.GetString(colonne)); //montant par taux
                            }
                            else
                            {
                                sb.Append("null");
                            }

                            sb.Append("\t");//montant des parts aux

                            sb.Replace(',', ';');
                            String ValeurASigner = data.DataReader.GetString(++colonne);
                            if (ValeurASigner == "") ValeurASigner = "#\t#\t#";
                            sb.Append(ValeurASigner);

                            sb.Replace('\t', ',');
                            fAR7142.WriteLine(sb.ToString());

                            // The first eight digits of the code are parsed as year, month and
                            // day, so a code whose text starts with YYYYMMDD gives new
                            // DateTime(YYYY, MM, DD). A code with fewer than eight digits makes
                            // Substring throw.
                            String CodeTexte = code_grandtotal.ToString();
                            DateTime DateEnCours = new DateTime(Convert.ToInt32(CodeTexte.Substring(0,4)), Convert.ToInt32(CodeTexte.Substring(4, 2)), Convert.ToInt32(CodeTexte.Substring(6, 2)));
                            // Verification uses the NUR of the second connection, not
                            // ContexteMetier.NUR.
                            if (!Crypte.Verifier(Signature.GetChaineGrandTotalJournalierASigner(contextread, DateEnCours,contextread.NUR), ValeurASigner.Split('\t')[2]))
                            {
                                Erreurs.Add(String.Format("Fichier {0} Vente {1} : erreur de signature", nom, Num));
                            }


                        }
                            );
                }

            }
            finally
            {
                fAR7142?.Close();
            }

        }
     
        //# 7142 pour le mois
        void AR7142Mois(ContexteReplicateur ContexteMetier, DateTime DateTraitement, List<String> Erreurs, ZipOutputStream zip, CryptoStream sha256stream, Boolean Jour)
        {
            // Exports the single monthly grand total of this NUR.
            StreamWriter fAR7142 = null;
         
            // Daily mode returns before any query, so no monthly entry is written.
            if (Jour)
                return;
            try
            {
                String nom = "";
                using (var contextread = ContexteMetier.GetNewConnexion())
                {
                    // The key is the text yyyyMM followed by the NUR digits, parsed as Int64.
                    // Example: NUR 12 in a month formatted as YYYYMM gives the number YYYYMM12.
                    // Convert.ToInt64 throws FormatException if that text is not numeric.
                    ContexteMetier.SQLReader(String.Format(@"SELECT e.code_grandtotalperiode, e.gt, e.gtp, e.montantpartaux, e.signature
                        FROM  grandtotalperiode AS e
                        WHERE e.code_grandtotalperiode = {0} "
                        , Convert.ToInt64(String.Format("{0:yyyyMM}{1}",DateTraitement, ContexteMetier.NUR))),
                         data =>
                         {

                            // Reads column 0 only to touch it; the value is read again below with
                            // GetInt64.
                            data.DataReader.GetInt64(0);
                            if (fAR7142 == null)
                            {
                                fAR7142?.Close();
                                // The name always uses yyyyMM, because this export only runs for
                                // months.
                                nom = String.Format("AR-7142Mois-{0:yyyyMM}-NUR{1}.csv", DateTraitement, ContexteMetier.NUR);
                                zip.PutNextEntry(new ZipEntry(nom));
                                fAR7142 = new StreamWriter(new NonClosingStream(sha256stream), Encoding.UTF8, 512);
                            }
                        
                         Int32 colonne = 0;
                         StringBuilder sb = new StringBuilder();

                         // Num is used only in the error message and is the code followed by the
                         // NUR once more.
                         String Num = data.DataReader.GetInt64(colonne).ToString() + ContexteMetier.NUR.ToString();
                         // {0:000000} pads the code to at least six digits; longer codes are
                         // written in full.
                         sb.Append(String.Format("{0:000000}", data.DataReader.GetInt64(colonne)));
                        
                         sb.Append("\t");
                         sb.Append(Signature.FormatNF525DocumentDecimal(data.DataReader.GetDecimal(++colonne))); //valeur du grand total ticket

                         sb.Append("\t");
                         sb.Append(Signature.FormatNF525DocumentDecimal(data.DataReader.GetDecimal(++colonne))); //valeur du grand total ticket procedural


                         sb.Append("\t");
                         sb.Append(data.DataReader.GetString(++colonne)); //montant des parts aux

                         sb.Append("\t");
                         sb.Replace(',', ';');
                         String ValeurASigner = data.DataReader.GetString(++colonne);
                         if (ValeurASigner == "") ValeurASigner = "#\t#\t#";
                         sb.Append(ValeurASigner);

                         sb.Replace('\t', ',');
                         fAR7142.WriteLine(sb.ToString());

                        
                         // Verification rebuilds the chain from DateTraitement and the
                         // connection's NUR.
                         if (!Crypte.Verifier(Signature.GetChaineGrandTotalPeriodeASigner(contextread, DateTraitement, contextread.NUR), ValeurASigner.Split('\t')[2]))
                         {
                              Erreurs.Add(String.Format("Fichier {0} Vente {1} : erreur de signature", nom, Num));
                         }


                     }
                            );
                }

            }
            finally
            {
                fAR7142?.Close();
            }

        }

        //# 7143
        void AR7143(ContexteReplicateur ContexteMetier, DateTime DateTraitement, List<String> Erreurs, ZipOutputStream zip, CryptoStream sha256stream, Boolean Jour)
        {
        }
        #endregion

        #region classe statique

        /// <summary>
        /// Common signature of the AR exports so GenerationDeArchive can run them from one list.
        /// Erreurs collects the signature error messages.
        /// </summary>
        private delegate void delegateAR(ContexteReplicateur ContexteMetier, DateTime DateTraitement, List<String> Erreurs, ZipOutputStream zip , CryptoStream sha256stream , Boolean Jour);

        /// <summary>
        /// Checks a finished archive. The decompressed content of every entry except the signature
        /// entry goes, in stored order, into a fresh SHA-256, and the digest is compared with the
        /// stored signature through Crypte.VerifierHash. This mirrors GenerationDeArchive, which
        /// hashes exactly those contents in that order.
        /// </summary>
        public static Boolean VerificationGrandTotalPeriode(String nameFile)
        {
            String SignatureLue = null;
            HashAlgorithm hash = new SHA256Managed();
            // The CryptoStream writes to Stream.Null, so it only computes the hash. The hash is
            // final once the using block has disposed the stream, which is why hash.Hash is read
            // only after it.
            using (CryptoStream sha256stream = new System.Security.Cryptography.CryptoStream(Stream.Null, hash, CryptoStreamMode.Write))
            {
                using (FileStream file = new FileStream(nameFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (ZipInputStream zis = new ZipInputStream(file))
                {
                    ZipEntry theEntry = null;
                    while ((theEntry = zis.GetNextEntry()) != null)
                    {
                        // The signature entry is recognised by its exact name. If it has several
                        // lines, or there are several such entries, the last line read is kept.
                        if (theEntry.Name == InsArchive.NomSignature)
                        {
                            // On a un signature
                            using (StreamReader sr = new StreamReader(new NonClosingStream(zis), Encoding.UTF8))
                            {
                                while (!sr.EndOfStream)
                                {
                                    SignatureLue = sr.ReadLine();
                                }
                            }
                        }
                        else
                        {
                            // Copies the current entry's decompressed bytes into the hash.
                            zis.CopyTo(sha256stream);
                        }
                    }
                }
            }
            // An archive without a signature entry throws an exception instead of returning false.
            if (SignatureLue == null)
            {
                throw new Exception("Aucune signature détectée dans l'archive");
            }
            return Crypte.VerifierHash(hash.Hash, SignatureLue);
        }

        /// <summary>
        /// Brings a value above 999999999999.9999 back into range by subtracting that limit until
        /// the value no longer exceeds it. Example: 1000000000000.0000 becomes 0.0001, and
        /// 2000000000000 becomes 0.0002 after two subtractions. Values at or below the limit,
        /// negatives included, are returned unchanged. The loop runs once for each multiple of the
        /// limit contained in the value.
        /// </summary>
        public static Decimal MaxGTP(Decimal gtp)
        {
            while (gtp > 999999999999.9999m)
                gtp = gtp - 999999999999.9999m;
            return gtp;
        }


        #endregion
    }
}
