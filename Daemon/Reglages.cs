using System;
using TemplateObjet;
using TemplateObjet.ParamsControl;

namespace Daemon
{
    /// <summary>
    /// Réglages du poste, lus dans daemon.xml ; la variable ENTREPRISE_CONNEXION remplace la chaîne de connexion.
    /// </summary>
    public class Reglages : SerializableXml<Reglages>
    {
        public const string VariableConnexion = "ENTREPRISE_CONNEXION";

        public string Connexion = "Host=127.0.0.1;Database=ent;Username=ent;Password=ent";
        /// <summary>Dossier des données : journaux, audit NF525, archives, clé de signature.</summary>
        public string ZonePath = "donnees";
        /// <summary>Numéro unique de réplication du poste (0 à 16383).</summary>
        public int NUR = 1;
        public int Caisse = 1;
        public string NoMagasin = "";
        public string MacHash = "";
        public string Profil = "16385";
        public LocalComportement LocalComportement = new LocalComportement();

        public static Reglages Charger(string Fichier)
        {
            Reglages r = System.IO.File.Exists(Fichier) ? LoadFromFile(Fichier) : new Reglages();
            string connexion = Environment.GetEnvironmentVariable(VariableConnexion);
            if (!string.IsNullOrEmpty(connexion))
                r.Connexion = connexion;
            return r;
        }
    }
}
