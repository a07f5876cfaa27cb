/*
 * Gives each workstation context one PostgreSQL connection from the shared pool, opened on first
 * use, plus nested transactions counted by depth, logs, and keys tagged with the workstation's
 * NUR. Every Transaction(true) must be matched by a Commit or a RollBack. Only the outermost
 * Commit commits; it then raises EvCloture with the NoReturns that the instructions collected.
 * SendToReplicateur runs its instructions straight away on this connection, inside that same
 * transaction. Contexts built from one IdentiteContexte share its pool and identity, but each
 * keeps its own connection, transaction state and current log.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using logger;
using Npgsql;
using RepCommon.Constantes;
using RepGestionBase.Replication;
using RepGestionSQL;
using TemplateObjet.ParamsControl;

namespace RepGestionBase
{
    /// <summary>
    /// Ce qui identifie un poste : base, NUR, caisse, magasin, paramètres, démon. Partagé par les contextes d'un même poste.
    /// </summary>
    public class IdentiteContexte
    {
        public NpgsqlDataSource DataSource;
        /// <summary>
        /// Goes into the low 14 bits of the keys that NouvelIdentifiant and NouveauCode build, so
        /// it must fall between 0 and 16383 for the masks in their SQL to find it again.
        /// </summary>
        public int NUR;
        public int RepCaisse;
        public string RepNoMagasin;
        public string macHash;
        public IParamsValues UserParams;
        public ServiceDaemon Daemon;
    }

    /// <summary>
    /// Contexte métier : accès SQL, transactions imbriquées, journaux, identité du poste et envoi au réplicateur.
    /// </summary>
    public class ContexteMetier
    {
        static ContexteMetier()
        {
            // Runs once, before the first ContexteMetier is used, so every connection these
            // contexts open reads and writes timestamps with Npgsql's legacy DateTime behaviour.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        }

        /// <summary>Transaction en cours ; EvCloture est levé après la validation de la transaction la plus externe.</summary>
        public class ContexteTransaction
        {
            public event EventHandler<ContextEventCommitArgs> EvCloture;
            public NoReturns NoReturns { get; } = new NoReturns();

            internal void Cloture(ContexteMetier Contexte)
            {
                // Handlers receive the context whose transaction has already been committed and
                // reset, so any SQL they run is outside that transaction.
                EvCloture?.Invoke(Contexte, new ContextEventCommitArgs { ContexteMetier = Contexte, NoReturns = NoReturns });
            }
        }

        public class ContextEventCommitArgs : EventArgs
        {
            public ContexteMetier ContexteMetier { get; set; }
            public NoReturns NoReturns { get; set; }
        }

        protected readonly IdentiteContexte _Identite;
        private NpgsqlConnection _Connexion;
        private NpgsqlTransaction _Transaction;
        private ContexteTransaction _TransactionCourante;
        /// <summary>
        /// Number of open Transaction(true) levels; 0 means no database transaction is open.
        /// </summary>
        private int _Profondeur;
        private ULog _Logs;
        private Progression _Progression;

        protected ContexteMetier(IdentiteContexte Identite)
        {
            _Identite = Identite;
        }

        #region Identité
        public int NUR { get { return _Identite.NUR; } }
        public int RepCaisse { get { return _Identite.RepCaisse; } }
        public string RepNoMagasin { get { return _Identite.RepNoMagasin; } }
        public string macHash { get { return _Identite.macHash; } }
        public IParamsValues UserParams { get { return _Identite.UserParams; } }
        public ServiceDaemon Daemon { get { return _Identite.Daemon; } }
        public NpgsqlDataSource Pool { get { return _Identite.DataSource; } }

        public string GetTempFilename()
        {
            return Daemon.GetNewTmpFilename();
        }

        /// <summary>Nouveau filtre (XML vers conditions SQL) sur la base de ce contexte.</summary>
        public Filters.FilterComponent CreateFilter()
        {
            return new Filters.FilterComponent(this);
        }
        #endregion

        #region Journaux
        public ULog Logs
        {
            // Without an active UseLog, messages go to the application log.
            get { return _Logs ?? ULog.AppLog; }
        }

        public void AddLogWarning(string Texte)
        {
            Logs.Warning(Texte);
        }

        /// <summary>
        /// Écrit dans le journal nommé jusqu'au Dispose du résultat ; avec log, ses lignes vont aussi au journal courant
        /// (celui dont un message donne le lien une fois le traitement fini).
        /// </summary>
        public IDisposable UseLog(string nom, bool log = true, bool tampon = false, bool addcontexte = false, bool p5 = false, object p6 = null)
        {
            // Both the context log and the thread log are saved so that Dispose restores them
            // exactly; nested UseLog calls must be disposed in reverse order.
            ULog precedent = _Logs;
            ULog precedentFil = ULog.ThreadLog;
            // The new log is a child of the current one, so nested operations chain their logs.
            _Logs = Logs.CreateLogOperation(nom);
            _Logs.Propagate = log;
            ULog.ThreadLog = _Logs;
            return new Fin(() => { _Logs = precedent; ULog.ThreadLog = precedentFil; });
        }

        public Progression ProgressTraitment
        {
            // Created on first access and then kept for the context's lifetime, so every caller
            // shares the same cancellation source.
            get { return _Progression ?? (_Progression = new Progression(this)); }
        }

        private class Fin : IDisposable
        {
            private Action _Action;
            public Fin(Action Action) { _Action = Action; }
            /// <summary>
            /// Clearing the action makes a second Dispose do nothing.
            /// </summary>
            public void Dispose() { _Action?.Invoke(); _Action = null; }
        }
        #endregion

        #region SQL
        protected internal NpgsqlConnection Connexion
        {
            get
            {
                // Opened lazily and kept until FermerConnexion, so all commands of this context
                // share one session.
                if (_Connexion == null)
                    _Connexion = _Identite.DataSource.OpenConnection();
                return _Connexion;
            }
        }

        protected void FermerConnexion()
        {
            // A transaction still open is rolled back, not committed, before the connection goes
            // back to the pool.
            if (_Transaction != null)
                RollBack();
            _Connexion?.Dispose();
            _Connexion = null;
        }

        public NpgsqlCommand CreateCommand(string Sql)
        {
            // Binds the command to the current transaction, or to none when _Transaction is null,
            // so commands created between Transaction(true) and Commit take part in it.
            return new NpgsqlCommand(Sql, Connexion, _Transaction);
        }

        /// <summary>Première colonne de la première ligne ; null sans ligne ou pour un NULL.</summary>
        public object SQLReader(string Sql)
        {
            using (NpgsqlCommand cmd = CreateCommand(Sql))
            {
                return DataVega.Valeur(cmd.ExecuteScalar());
            }
        }

        /// <summary>Appelle Ligne une fois par ligne lue, le lecteur placé sur la ligne.</summary>
        public void SQLReader(string Sql, Action<SQLReaderResult> Ligne)
        {
            using (NpgsqlCommand cmd = CreateCommand(Sql))
            using (DataVega reader = new DataVega(cmd.ExecuteReader()))
            {
                // One result object wraps the reader for every row; the callback must read the
                // values during its call and not keep the object.
                SQLReaderResult result = new SQLReaderResult(reader);
                while (reader.Read())
                    Ligne(result);
            }
        }

        public List<long> SqlQueryListInt64(string Sql)
        {
            List<long> l = new List<long>();
            SQLReader(Sql, r => l.Add(r.DataReader.GetInt64(0)));
            return l;
        }

        public List<string> SqlQueryListString(string Sql)
        {
            List<string> l = new List<string>();
            SQLReader(Sql, r => l.Add(r.DataReader.GetString(0)));
            return l;
        }

        /// <summary>
        /// Static cache shared by all contexts and threads, hence the lock; the key is the table
        /// name exactly as passed, while the query uses its lowercase form.
        /// </summary>
        private static readonly Dictionary<string, HashSet<string>> _Colonnes = new Dictionary<string, HashSet<string>>();

        /// <summary>Colonnes d'une table de la base (lues une fois).</summary>
        public HashSet<string> Colonnes(string Table)
        {
            lock (_Colonnes)
            {
                HashSet<string> c;
                if (!_Colonnes.TryGetValue(Table, out c))
                {
                    c = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // The query runs under the lock, on the connection and transaction of
                    // whichever context fills the cache first.
                    using (NpgsqlCommand cmd = CreateCommand("SELECT column_name FROM information_schema.columns WHERE table_schema = current_schema() AND table_name = @t"))
                    {
                        cmd.Parameters.AddWithValue("t", Table.ToLowerInvariant());
                        using (NpgsqlDataReader r = cmd.ExecuteReader())
                            while (r.Read())
                                c.Add(r.GetString(0));
                    }
                    // An empty result is not cached, so a table that does not exist yet is looked
                    // up again on the next call.
                    if (c.Count > 0)
                        _Colonnes[Table] = c;
                }
                return c;
            }
        }

        /// <summary>
        /// Nouvelle clé no_&lt;table&gt; de ce poste : (n &lt;&lt; 14) | NUR, n suivant le plus grand de ce NUR.
        /// </summary>
        public long NouvelIdentifiant(string Table)
        {
            // Joins the caller's transaction if one is open, so the advisory lock is held until
            // the outermost Commit.
            ContexteTransaction t = Transaction(true);
            try
            {
                // The lock on the table name serialises concurrent callers across sessions until
                // that transaction ends. The SQL hard-codes 14 bits and the mask 16383, which must
                // agree with NombreDeBitPourNUR. Example with NUR 5 and a highest key of (3 << 14)
                // | 5 = 49157: MAX gives 3, the next n is 4, and the key is 65541.
                using (NpgsqlCommand cmd = CreateCommand(string.Format(
                    "SELECT pg_advisory_xact_lock(hashtext(@t)); SELECT COALESCE(MAX(no_{0} >> 14), 0) + 1 FROM {0} WHERE no_{0} & 16383 = @nur", Table)))
                {
                    cmd.Parameters.AddWithValue("t", Table);
                    cmd.Parameters.AddWithValue("nur", (long)NUR);
                    using (NpgsqlDataReader r = cmd.ExecuteReader())
                    {
                        // The first result set belongs to the lock call; the second holds the
                        // computed value.
                        r.NextResult();
                        r.Read();
                        return (r.GetInt64(0) << Constantes.NombreDeBitPourNUR) | (long)NUR;
                    }
                }
            }
            finally
            {
                Commit();
            }
        }

        /// <summary>
        /// Compteur Champ suivant parmi les lignes de ce NUR qui ont la même valeur de ChampPortee : ((n + 1) &lt;&lt; 14) | NUR.
        /// </summary>
        public long NouveauCode(string Table, string Champ, string ChampPortee, object ValeurPortee)
        {
            // A null scope becomes IS NULL, because "= NULL" never matches any row.
            string condition = ValeurPortee == null ? ChampPortee + " IS NULL" : ChampPortee + " = @v";
            using (NpgsqlCommand cmd = CreateCommand(string.Format(
                "SELECT COALESCE(MAX({1} & ~16383::bigint), 0) + 16384 + @nur FROM {0} WHERE {2} AND {1} & 16383 = @nur", Table, Champ, condition)))
            {
                cmd.Parameters.AddWithValue("nur", (long)NUR);
                if (ValeurPortee != null)
                    cmd.Parameters.Add(new NpgsqlParameter("v", NpgsqlTypes.NpgsqlDbType.Unknown) { Value = Convert.ToString(ValeurPortee, System.Globalization.CultureInfo.InvariantCulture) });
                return Convert.ToInt64(cmd.ExecuteScalar());
            }
        }
        #endregion

        #region Transactions
        public ContexteTransaction Transaction(bool Actif)
        {
            // Only reads the current transaction, which is null when none is open; the depth is
            // unchanged.
            if (!Actif)
                return _TransactionCourante;
            if (_Profondeur == 0)
            {
                // Only the first level opens a real transaction; deeper levels share it and its
                // NoReturns.
                _Transaction = Connexion.BeginTransaction();
                _TransactionCourante = new ContexteTransaction();
            }
            _Profondeur++;
            return _TransactionCourante;
        }

        /// <summary>
        /// Ferme un niveau ; au dernier, valide la transaction et lève EvCloture. Sans transaction ouverte, ne fait rien.
        /// </summary>
        public NoReturns Commit()
        {
            // The empty result lets an outer Commit still run after a RollBack has reset the
            // depth.
            if (_Profondeur == 0)
                return new NoReturns();
            ContexteTransaction courante = _TransactionCourante;
            _Profondeur--;
            if (_Profondeur == 0)
            {
                _Transaction.Commit();
                _Transaction.Dispose();
                _Transaction = null;
                // State is cleared before Cloture, so a handler that calls Transaction(true)
                // starts a new, independent transaction.
                _TransactionCourante = null;
                courante.Cloture(this);
            }
            return courante.NoReturns;
        }

        /// <summary>
        /// Undoes the whole transaction whatever the depth; outer levels' later Commit calls then
        /// find depth 0 and do nothing.
        /// </summary>
        public void RollBack()
        {
            if (_Transaction != null)
            {
                // A rollback that throws InvalidOperationException is ignored, so the state below
                // is still reset.
                try { _Transaction.Rollback(); } catch (InvalidOperationException) { }
                _Transaction.Dispose();
            }
            _Transaction = null;
            _TransactionCourante = null;
            _Profondeur = 0;
        }
        #endregion

        #region Réplication
        /// <summary>
        /// Une seule base : les instructions s'exécutent aussitôt, dans l'ordre, dans la transaction de l'appelant.
        /// Priorité, type de job et magasins ne font que router : ils sont journalisés.
        /// </summary>
        public void SendToReplicateur(Instructions Instructions, RepPriorities Priorite, JobTypes Type, params string[] Magasins)
        {
            Logs.Debug("Réplication de {0} instruction(s) ({1}, {2}, magasins {3})", Instructions.Count, Priorite, Type, Magasins == null ? "" : string.Join(",", Magasins));
            ContexteTransaction transaction = Transaction(true);
            try
            {
                // The instructions reach the context through the operation as a
                // ContexteReplicateur; the cast gives null for any other kind of context.
                Operation operation = new Operation(this as ContexteReplicateur, Connexion);
                foreach (Instruction instruction in Instructions)
                    instruction._WriteSql(operation, 1.0, transaction.NoReturns);
                // This only closes the level opened above; inside a caller's transaction nothing
                // is written until the caller commits.
                Commit();
            }
            catch
            {
                // A failure rolls back the caller's entire transaction, not only these
                // instructions, and then rethrows the error.
                RollBack();
                throw;
            }
        }

        public void SendToReplicateur(Instruction Instruction, RepPriorities Priorite, JobTypes Type, params string[] Magasins)
        {
            SendToReplicateur(new Instructions { Instruction }, Priorite, Type, Magasins);
        }

        public void SendToReplicateur(Instruction Instruction, RepPriorities Priorite, JobTypes Type, string[] Magasins, bool Attente)
        {
            // Forwards to the list overload, which ignores Attente.
            SendToReplicateur(new Instructions { Instruction }, Priorite, Type, Magasins);
        }

        public void SendToReplicateur(int Lot, Instructions Instructions, RepPriorities Priorite, JobTypes Type, string[] Magasins, bool Attente)
        {
            // Lot and Attente are not passed on; only the list and the routing values are.
            SendToReplicateur(Instructions, Priorite, Type, Magasins);
        }
        #endregion
    }

    /// <summary>
    /// Contexte du démon : celui que les tâches et les instructions reçoivent.
    /// </summary>
    public class ContexteReplicateur : ContexteMetier
    {
        public ContexteReplicateur(IdentiteContexte Identite)
            : base(Identite)
        {
        }

        /// <summary>Même identité, nouvelle connexion (ne voit pas ce que la transaction en cours n'a pas validé).</summary>
        public DisposableContexteReplicateur GetNewConnexion()
        {
            // The new context shares the identity but opens its own connection; the caller must
            // dispose it to return that connection to the pool.
            return new DisposableContexteReplicateur(_Identite);
        }
    }

    public class DisposableContexteReplicateur : ContexteReplicateur, IDisposable
    {
        public DisposableContexteReplicateur(IdentiteContexte Identite)
            : base(Identite)
        {
        }

        public void Dispose()
        {
            // Any transaction still open on this connection is rolled back here.
            FermerConnexion();
        }
    }

    /// <summary>
    /// Suivi d'un traitement long : annulation et attente.
    /// </summary>
    public class Progression
    {
        private readonly ContexteMetier _Contexte;
        private readonly CancellationTokenSource _Annulation = new CancellationTokenSource();

        public Progression(ContexteMetier Contexte)
        {
            _Contexte = Contexte;
        }

        public ULog Logs { get { return _Contexte.Logs; } }

        public void CancelCheck()
        {
            // Throws OperationCanceledException once the source has been cancelled.
            _Annulation.Token.ThrowIfCancellationRequested();
        }

        public void CancelableSleep(int Millisecondes)
        {
            // The wait ends early when cancellation is requested, and the check below then throws
            // instead of returning.
            _Annulation.Token.WaitHandle.WaitOne(Millisecondes);
            CancelCheck();
        }

        public CancellationToken CreateCancelToken()
        {
            return _Annulation.Token;
        }
    }
}
