using System;
using System.IO;
using Daemon;
using Npgsql;

namespace Tests
{
    /// <summary>
    /// A fresh database made from db/schema.sql (through the Daemon's own "base creer"), and a Daemon session on it
    /// with its own data folder. The server comes from ENTREPRISE_CONNEXION (set by .ci/run).
    /// </summary>
    public sealed class BaseDeTest : IDisposable
    {
        public Session Session { get; private set; }
        public string ZonePath { get; private set; }
        private readonly string _Base;
        private readonly string _Serveur;

        public BaseDeTest(string NoMagasin = "16385")
        {
            _Serveur = Environment.GetEnvironmentVariable(Reglages.VariableConnexion) ?? new Reglages().Connexion;
            _Base = "ent_test_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            Executer("CREATE DATABASE " + _Base);
            ZonePath = Path.Combine(Path.GetTempPath(), _Base);
            Reglages reglages = new Reglages
            {
                Connexion = new NpgsqlConnectionStringBuilder(_Serveur) { Database = _Base, Pooling = false }.ConnectionString,
                ZonePath = ZonePath,
                NUR = 1,
                Caisse = 1,
                NoMagasin = NoMagasin,
                MacHash = "poste1"
            };
            Session = new Session(reglages);
            string sortie = Session.Executer("base creer");
            if (sortie.StartsWith("ERREUR"))
                throw new InvalidOperationException(sortie);
        }

        private void Executer(string Sql)
        {
            using (NpgsqlConnection c = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(_Serveur) { Pooling = false }.ConnectionString))
            {
                c.Open();
                using (NpgsqlCommand cmd = new NpgsqlCommand(Sql, c))
                    cmd.ExecuteNonQuery();
            }
        }

        /// <summary>Runs SQL on the test database (rows a test needs, or a read back).</summary>
        public object Sql(string Sql)
        {
            return Session.Contexte.SQLReader(Sql);
        }

        public void Dispose()
        {
            Session.Dispose();
            Executer("DROP DATABASE IF EXISTS " + _Base + " WITH (FORCE)");
            try { Directory.Delete(ZonePath, true); } catch (IOException) { }
        }
    }
}
