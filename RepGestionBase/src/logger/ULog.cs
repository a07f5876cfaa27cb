/*
 * Named text logs under a data folder set by Configure: each ULog appends tab-separated,
 * timestamped lines to a file per day, can forward them to a parent made through
 * CreateLogOperation, and times steps with disposable Etape objects. Every append goes through
 * Ajouter under one process-wide lock. The nested NF525Audit writes audit events to a dated file
 * per station and echoes them into its owning log. ThreadLog lets each thread keep its own current
 * log and falls back to the shared application log.
 */
using System;
using System.Globalization;
using System.IO;

namespace logger
{
    /// <summary>
    /// Fonctions de l'éditeur tracées dans le journal d'audit NF525.
    /// </summary>
    public enum FonctionEditeurAuditNF525
    {
        MODIFICATION_LIBELLE_VENTE,
        MiseEnPause,
        Repris,
        Audit50_TempsDeTravailConcernéParLaVente,
        Audit60_TempsDeTravailConcernéParLaVente
    }

    /// <summary>
    /// Journal nommé, écrit dans &lt;ZonePath&gt;/logs/&lt;nom&gt;-aaaaMMjj.log.
    /// </summary>
    public class ULog
    {
        /// <summary>
        /// Default folder until Configure runs; lines written before that go under the system temp
        /// folder.
        /// </summary>
        private static string _ZonePath = Path.Combine(Path.GetTempPath(), "entreprise");
        /// <summary>
        /// Station number used in the NF525 audit file names; 0 until Configure sets it.
        /// </summary>
        private static int _NUR;
        private static ULog _AppLog;
        /// <summary>
        /// Each thread sees its own value, null at first, so ThreadLog falls back to AppLog until
        /// that thread sets one.
        /// </summary>
        [ThreadStatic]
        private static ULog _ThreadLog;
        private static readonly object _Verrou = new object();

        public string Nom { get; private set; }
        public ULog Parent { get; private set; }
        /// <summary>Les lignes écrites le sont aussi dans le journal parent.</summary>
        public bool Propagate { get; set; }
        public bool DebugMode { get; set; }
        public NF525Audit NF525 { get; private set; }

        public ULog(string Nom)
        {
            this.Nom = Nom;
            NF525 = new NF525Audit(this);
        }

        /// <summary>
        /// Dossier des données et NUR de ce poste : fixés une fois au démarrage.
        /// </summary>
        public static void Configure(string ZonePath, int NUR)
        {
            _ZonePath = ZonePath;
            _NUR = NUR;
            // A new "app" instance replaces any earlier one, so DebugMode or Propagate set on the
            // old instance no longer apply to AppLog.
            _AppLog = new ULog("app");
        }

        public static ULog AppLog
        {
            get { return _AppLog ?? (_AppLog = new ULog("app")); }
        }

        /// <summary>Journal courant du fil (celui de UseLog), sinon le journal de l'application.</summary>
        public static ULog ThreadLog
        {
            get { return _ThreadLog ?? AppLog; }
            set { _ThreadLog = value; }
        }

        /// <summary>Fichier du jour de ce journal.</summary>
        public string Fichier
        {
            // Computed on each access from the current _ZonePath and today's date, so a log that
            // runs past midnight continues in the next day's file.
            get { return Path.Combine(_ZonePath, "logs", string.Format("{0}-{1:yyyyMMdd}.log", Nom, DateTime.Now)); }
        }

        public ULog CreateLogOperation(string Nom)
        {
            // The child copies DebugMode only at creation; Propagate stays false, so its lines
            // reach the parent only if the caller sets it.
            return new ULog(Nom) { Parent = this, DebugMode = DebugMode };
        }

        private static string Format(string Format, object[] Arguments)
        {
            // Without arguments the text is used as is, so braces in a plain message are not
            // parsed as format items.
            return Arguments != null && Arguments.Length > 0 ? string.Format(CultureInfo.CurrentCulture, Format, Arguments) : Format;
        }

        private void Ecrire(string Niveau, string Texte)
        {
            Ajouter(Fichier, string.Format("{0:yyyy-MM-dd HH:mm:ss}\t{1}\t{2}", DateTime.Now, Niveau, Texte));
            // Forwarding climbs the chain: each parent writes its own file and passes the line on
            // only if its own Propagate is set.
            if (Propagate && Parent != null)
                Parent.Ecrire(Niveau, Texte);
        }

        internal static void Ajouter(string Fichier, string Ligne)
        {
            // A single static lock covers appends from every log and the audit files;
            // FileShare.ReadWrite lets other handles keep the file open meanwhile.
            lock (_Verrou)
            {
                // Creates the logs or audit folder on the first write of a day or after a new
                // ZonePath; it does nothing when the folder exists.
                Directory.CreateDirectory(Path.GetDirectoryName(Fichier));
                using (FileStream f = new FileStream(Fichier, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                using (StreamWriter w = new StreamWriter(f))
                    w.WriteLine(Ligne);
            }
        }

        public void Info(string Format, params object[] Arguments) { Ecrire("INFO", ULog.Format(Format, Arguments)); }
        public void Warning(string Format, params object[] Arguments) { Ecrire("WARNING", ULog.Format(Format, Arguments)); }
        public void Warning(Exception Exception, string Format, params object[] Arguments) { Ecrire("WARNING", ULog.Format(Format, Arguments) + " : " + Exception); }
        public void Error(string Format, params object[] Arguments) { Ecrire("ERROR", ULog.Format(Format, Arguments)); }
        public void Error(Exception Exception) { Ecrire("ERROR", Exception.ToString()); }
        public void Error(Exception Exception, string Format, params object[] Arguments) { Ecrire("ERROR", ULog.Format(Format, Arguments) + " : " + Exception); }
        /// <summary>
        /// Debug text is formatted and written only while DebugMode is set.
        /// </summary>
        public void Debug(string Format, params object[] Arguments) { if (DebugMode) Ecrire("DEBUG", ULog.Format(Format, Arguments)); }
        public void Audit(string Texte) { Ecrire("AUDIT", Texte); }
        public void DoStep(string Format, params object[] Arguments) { Ecrire("STEP", ULog.Format(Format, Arguments)); }

        /// <summary>Étape de traitement : journalisée à son début et à sa fin.</summary>
        public IDisposable Do(string Format, params object[] Arguments)
        {
            // The opening line is written now at level STEP and the closing line by Dispose, so
            // callers wrap the step in a using block.
            return new Etape(this, ULog.Format(Format, Arguments), false);
        }

        public IDisposable DoAndLog(string Format, params object[] Arguments)
        {
            // Same as Do except that the opening line is at level INFO; the closing line is still
            // STEP.
            return new Etape(this, ULog.Format(Format, Arguments), true);
        }

        private class Etape : IDisposable
        {
            private readonly ULog _Log;
            private readonly string _Texte;
            private readonly DateTime _Debut = DateTime.Now;

            public Etape(ULog Log, string Texte, bool Info)
            {
                _Log = Log;
                _Texte = Texte;
                _Log.Ecrire(Info ? "INFO" : "STEP", Texte);
            }

            public void Dispose()
            {
                // Elapsed seconds with one decimal in the current culture, so a step lasting 2.34
                // s logs "2.3", or "2,3" where the comma is the decimal separator.
                _Log.Ecrire("STEP", string.Format("{0} : fin ({1:F1} s)", _Texte, (DateTime.Now - _Debut).TotalSeconds));
            }
        }

        /// <summary>
        /// Journal d'audit NF525 : une ligne par événement dans
        /// &lt;ZonePath&gt;/audit-nf525/&lt;aaaa&gt;/&lt;aaaaMMjj&gt;/audit-nf525-aaaaMMjj-NUR&lt;n&gt;.log, fichiers que l'archive reprend.
        /// </summary>
        public class NF525Audit
        {
            private readonly ULog _Log;

            internal NF525Audit(ULog Log)
            {
                _Log = Log;
            }

            private void Ecrire(int Code, string Evenement, string Texte)
            {
                DateTime now = DateTime.Now;
                // One DateTime.Now read drives the year and day folders, the file name and the
                // line timestamp, so all of them agree even at midnight.
                string dossier = Path.Combine(_ZonePath, "audit-nf525", now.ToString("yyyy"), now.ToString("yyyyMMdd"));
                Ajouter(Path.Combine(dossier, string.Format("audit-nf525-{0:yyyyMMdd}-NUR{1}.log", now, _NUR)),
                    string.Format("{0:yyyy-MM-dd HH:mm:ss}\t{1}\t{2}\t{3}", now, Code, Evenement, Texte));
                // Echoed into the owning log at level NF525, so it also follows that log's
                // propagation.
                _Log.Ecrire("NF525", string.Format("{0} {1} : {2}", Code, Evenement, Texte));
            }

            public void Audit20_ArchivageFiscalPeriode(string Texte) { Ecrire(20, "Archivage fiscal de période", Texte); }
            public void Audit50_CloturePeriode(string Texte) { Ecrire(50, "Clôture de période", Texte); }
            public void Audit90_DefautIntegrite(string Texte) { Ecrire(90, "Défaut d'intégrité", Texte); }
            public void Audit170_TraitementFondDeCaisse(string Texte) { Ecrire(170, "Traitement du fond de caisse", Texte); }
            public void Audit190_AnnulationComptableTicket(string Texte) { Ecrire(190, "Annulation comptable de ticket", Texte); }
            /// <summary>
            /// Every editor function shares code 200; the enum member name becomes the event text.
            /// </summary>
            public void AuditFonctionEditeur(FonctionEditeurAuditNF525 Fonction, string Texte) { Ecrire(200, Fonction.ToString(), Texte); }
        }
    }
}
