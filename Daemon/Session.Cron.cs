/*
 * Runs one scheduled task on demand. It finds a CronTache subclass by its full name and creates
 * it, then passes it the optional parameter file text and the time of its previous run. The start
 * time of this run is then stored in ZonePath/cron/<full name>.last for the next call.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using RepGestionBase;

namespace Daemon
{
    /// <summary>
    /// Tâches planifiées : ce que fait le planificateur pour une tâche, une fois, à la demande.
    /// </summary>
    public partial class Session
    {
        /// <summary>Date de l'exécution précédente d'une tâche qui n'a encore jamais tourné : tout est à traiter.</summary>
        private static readonly DateTime _JamaisExecutee = new DateTime(1900, 1, 1);

        [Commande("cron", "cron <classe de la tâche> [parametres.xml] : exécute une fois la tâche planifiée, affiche son message et IsError")]
        private string Cron(string[] Arguments)
        {
            if (Arguments.Length == 0)
                throw new ArgumentException("cron <classe de la tâche> [parametres.xml]");
            Type type = TypeTache(Arguments[0]);
            // The parameter file is read as UTF-8; without one, the task receives null.
            string parametres = Arguments.Length > 1 ? File.ReadAllText(Arguments[1], Encoding.UTF8) : null;
            // CreateInstance needs a public parameterless constructor on the task class.
            CronTache tache = (CronTache)Activator.CreateInstance(type);

            string fichierDate = Path.Combine(Contexte.Daemon.Config.ZonePath, "cron", type.FullName + ".last");
            // A missing file means the task never ran from here, so it receives _JamaisExecutee
            // and everything counts as due.
            DateTime precedente = File.Exists(fichierDate)
                ? DateTime.ParseExact(File.ReadAllText(fichierDate).Trim(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                : _JamaisExecutee;
            // Taken before Execute, so the next window starts at this run's start. The file is
            // written only after Execute returns, so a task that throws keeps its previous date.
            DateTime debut = DateTime.Now;
            CronTache.CronTacheRunOutArgs resultat = tache.Execute(Contexte, parametres, precedente);
            Directory.CreateDirectory(Path.GetDirectoryName(fichierDate));
            File.WriteAllText(fichierDate, debut.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));

            return string.Format("Tâche {0} exécutée (exécution précédente : {1:yyyy-MM-dd HH:mm:ss})", type.FullName, precedente) + Environment.NewLine
                + "IsError : " + resultat.IsError + Environment.NewLine
                + "Message : " + (resultat.Message ?? "");
        }

        /// <summary>
        /// La classe de tâche de ce nom complet, cherchée dans les assemblages chargés, puis dans ceux du dossier du programme.
        /// </summary>
        private static Type TypeTache(string Nom)
        {
            Type type = Chercher(Nom);
            if (type == null)
            {
                // Only when the name is not found: each DLL in the program folder that is not yet
                // loaded gets loaded. Files that are not assemblies or cannot be read are skipped.
                foreach (string dll in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
                {
                    try
                    {
                        AssemblyName nom = AssemblyName.GetAssemblyName(dll);
                        if (!AppDomain.CurrentDomain.GetAssemblies().Any(a => AssemblyName.ReferenceMatchesDefinition(a.GetName(), nom)))
                            Assembly.Load(nom);
                    }
                    catch (BadImageFormatException)
                    {
                    }
                    catch (IOException)
                    {
                    }
                }
                type = Chercher(Nom);
            }
            // Abstract classes and types that do not derive from CronTache get the same
            // unknown-task error as a name that was not found.
            if (type == null || type.IsAbstract || !typeof(CronTache).IsAssignableFrom(type))
                throw new ArgumentException("tâche inconnue « " + Nom + " »");
            return type;
        }

        private static Type Chercher(string Nom)
        {
            // GetType with false returns null instead of throwing, and the first loaded assembly
            // that knows the name wins.
            return AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(Nom, false)).FirstOrDefault(t => t != null);
        }
    }
}
