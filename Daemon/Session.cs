/*
 * Builds a session from the settings: logging in the zone folder, a PostgreSQL data source, user
 * parameters and the replication context that commands use. Commands are found once, by
 * reflection, among the [Commande] methods of every part of Session. Executer splits the line with
 * Mots and picks the first command whose words begin it. It loads parameters when their table
 * exists and invokes the method with the remaining words. An exception thrown by the method
 * becomes logged "ERREUR" text after a rollback. Dispose releases the data source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using logger;
using Npgsql;
using ralrifen_Systeme.Parametre;
using RepGestionBase;

namespace Daemon
{
    /// <summary>
    /// Déclare une commande de la console : ses mots et son aide.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class CommandeAttribute : Attribute
    {
        /// <summary>
        /// Space-separated words, each compared case-insensitively and in order with the start of
        /// the typed line. Aide is the line printed by "aide".
        /// </summary>
        public string Mots { get; private set; }
        public string Aide { get; private set; }

        public CommandeAttribute(string Mots, string Aide)
        {
            this.Mots = Mots;
            this.Aide = Aide;
        }
    }

    /// <summary>
    /// Une session du poste : le contexte créé depuis les réglages, et ce que la caisse garde en mémoire.
    /// Les commandes sont les méthodes [Commande] de cette classe (une partie par fichier), qui reçoivent les arguments
    /// restants et rendent le texte à afficher.
    /// </summary>
    public partial class Session : IDisposable
    {
        public Reglages Reglages { get; private set; }
        public ContexteReplicateur Contexte { get; private set; }
        public MetierParametre Parametres { get; private set; }
        private readonly NpgsqlDataSource _Source;

        public Session(Reglages Reglages)
        {
            this.Reglages = Reglages;
            // The full path gives logging and ServiceDaemon the same absolute zone folder whatever
            // the working directory.
            string zone = Path.GetFullPath(Reglages.ZonePath);
            ULog.Configure(zone, Reglages.NUR);
            // One data source serves both the context and "base creer", and it is disposed with
            // the session.
            _Source = NpgsqlDataSource.Create(Reglages.Connexion);
            Parametres = new MetierParametre(Reglages.Profil, Reglages.LocalComportement);
            Contexte = new ContexteReplicateur(new IdentiteContexte
            {
                DataSource = _Source,
                NUR = Reglages.NUR,
                RepCaisse = Reglages.Caisse,
                RepNoMagasin = Reglages.NoMagasin,
                macHash = Reglages.MacHash,
                UserParams = Parametres,
                Daemon = new ServiceDaemon(zone)
            });
        }

        /// <summary>
        /// Sorted by descending word count so longer commands are tried first. "carte cadeau 2"
        /// matches "carte cadeau" before "carte", which would otherwise take "cadeau" as a card
        /// code. The list is built once for all sessions.
        /// </summary>
        private static readonly List<KeyValuePair<CommandeAttribute, MethodInfo>> _Commandes =
            typeof(Session).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .Where(m => m.GetCustomAttribute<CommandeAttribute>() != null)
                .Select(m => new KeyValuePair<CommandeAttribute, MethodInfo>(m.GetCustomAttribute<CommandeAttribute>(), m))
                .OrderByDescending(c => c.Key.Mots.Split(' ').Length)
                .ToList();

        /// <summary>Découpe une ligne en mots ; les guillemets regroupent.</summary>
        public static string[] Mots(string Ligne)
        {
            // Quote characters toggle grouping and are dropped, and a quote pair starts a word
            // even when empty. For example, bon "A B" x gives bon, A B and x. An unclosed quote
            // keeps the rest of the line, spaces included, as one word.
            List<string> mots = new List<string>();
            StringBuilder courant = null;
            bool guillemets = false;
            foreach (char c in Ligne)
            {
                if (c == '"')
                {
                    guillemets = !guillemets;
                    courant = courant ?? new StringBuilder();
                }
                else if (char.IsWhiteSpace(c) && !guillemets)
                {
                    if (courant != null)
                        mots.Add(courant.ToString());
                    courant = null;
                }
                else
                    (courant = courant ?? new StringBuilder()).Append(c);
            }
            if (courant != null)
                mots.Add(courant.ToString());
            return mots.ToArray();
        }

        /// <summary>Exécute une ligne de commande et rend ce qu'elle affiche ; une erreur est rendue comme texte « ERREUR ».</summary>
        public string Executer(string Ligne)
        {
            string[] mots = Mots(Ligne);
            // Blank lines and lines whose first word starts with # print nothing.
            if (mots.Length == 0 || mots[0].StartsWith("#"))
                return "";
            foreach (var c in _Commandes)
            {
                string[] cle = c.Key.Mots.Split(' ');
                // Extra words after the command's own become its arguments. For example, "REMISE
                // ligne 2 10" matches "remise ligne" with arguments 2 and 10.
                if (mots.Length >= cle.Length && cle.Select((m, i) => string.Equals(m, mots[i], StringComparison.OrdinalIgnoreCase)).All(b => b))
                {
                    try
                    {
                        // "base creer" and "aide" skip parameter loading, so they work before the
                        // schema exists.
                        if (!(c.Key.Mots == "base creer" || c.Key.Mots == "aide"))
                            ChargerParametres();
                        return (string)c.Value.Invoke(this, new object[] { mots.Skip(cle.Length).ToArray() });
                    }
                    catch (TargetInvocationException e)
                    {
                        // Invoke wraps what the command throws in a TargetInvocationException. The
                        // context is rolled back, then the inner exception is logged and its
                        // message returned. Exceptions from ChargerParametres are not of that type
                        // and reach the caller.
                        Contexte.RollBack();
                        ULog.AppLog.Error(e.InnerException);
                        return "ERREUR : " + e.InnerException.Message;
                    }
                }
            }
            return "ERREUR : commande inconnue « " + mots[0] + " » (aide : liste des commandes)";
        }

        private void ChargerParametres()
        {
            // PostgreSQL's to_regclass gives NULL when no table named parametre is visible, so
            // parameters load only once that table exists. The check runs before every other
            // command.
            if (Contexte.SQLReader("SELECT to_regclass('parametre')::text") != null)
                Parametres.Charger(Contexte);
        }

        [Commande("aide", "aide : liste des commandes")]
        private string Aide(string[] Arguments)
        {
            // Help lines are sorted alphabetically, not in matching order.
            return string.Join(Environment.NewLine, _Commandes.Select(c => c.Key.Aide).OrderBy(a => a));
        }

        [Commande("base creer", "base creer : crée les tables (db/schema.sql) dans la base configurée")]
        private string BaseCreer(string[] Arguments)
        {
            // An optional first argument replaces the default schema.sql beside the executable.
            // The whole file runs as one command on a new connection from the data source, outside
            // the context.
            string fichier = Arguments.Length > 0 ? Arguments[0] : Path.Combine(AppContext.BaseDirectory, "schema.sql");
            using (NpgsqlConnection connexion = _Source.OpenConnection())
            using (NpgsqlCommand cmd = new NpgsqlCommand(File.ReadAllText(fichier), connexion))
                cmd.ExecuteNonQuery();
            return "Base créée";
        }

        public void Dispose()
        {
            _Source.Dispose();
        }
    }
}
