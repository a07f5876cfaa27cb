/*
 * Runs the daemon: it loads the settings from daemon.xml beside the program, or from the file
 * given after --config, and opens one Session. It then either runs the single command rebuilt from
 * the remaining arguments, or reads commands from standard input one line at a time until input
 * ends.
 */
using System;
using System.IO;
using System.Linq;

namespace Daemon
{
    /// <summary>
    /// Démarrage : Daemon [--config daemon.xml] [commande …]. Sans commande, lit une commande par ligne sur l'entrée.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string config = Path.Combine(AppContext.BaseDirectory, "daemon.xml");
            // --config is only recognised as the very first argument and needs a value; both are
            // dropped before the command is rebuilt.
            if (args.Length >= 2 && args[0] == "--config")
            {
                config = args[1];
                args = args.Skip(2).ToArray();
            }
            using (Session session = new Session(Reglages.Charger(config)))
            {
                if (args.Length > 0)
                {
                    string sortie = session.Executer(string.Join(" ", args.Select(a => a.Contains(' ') ? "\"" + a + "\"" : a)));
                    Console.WriteLine(sortie);
                    // Exit code 1 only when the reply starts with ERREUR; any other reply gives 0.
                    return sortie.StartsWith("ERREUR") ? 1 : 0;
                }
                string ligne;
                while ((ligne = Console.ReadLine()) != null)
                {
                    string sortie = session.Executer(ligne);
                    if (sortie != "")
                        Console.WriteLine(sortie);
                }
                return 0;
            }
        }
    }
}
