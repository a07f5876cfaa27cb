using System;
using System.IO;

namespace Tests
{
    /// <summary>
    /// The rows a till needs (Daemon/exemples/caisse.sql, the README's example): shop 16385 of the test session,
    /// cashier 16385, articles 1001 (25.00, VAT 20 %) and 2001 (12.50, VAT 5.5 %), payment types esp, cb, rendu, ecart.
    /// </summary>
    public static class Caisse
    {
        public const string Caissier = "16385";

        public static void Lignes(BaseDeTest b)
        {
            b.Sql(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "caisse.sql")));
        }

        /// <summary>Runs Daemon commands, one a line; returns what they print.</summary>
        public static string Commandes(BaseDeTest b, params string[] Lignes)
        {
            string sortie = "";
            foreach (string l in Lignes)
                sortie += b.Session.Executer(l) + "\n";
            return sortie;
        }
    }
}
