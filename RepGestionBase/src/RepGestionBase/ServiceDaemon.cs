using System;
using System.IO;

namespace RepGestionBase
{
    /// <summary>
    /// Le démon du poste : dossier des données, fichiers temporaires, licence, clé de signature NF525.
    /// </summary>
    public class ServiceDaemon
    {
        public class ConfigDaemon
        {
            /// <summary>Dossier des données (journaux, audit NF525, archives, clés).</summary>
            public string ZonePath;
        }

        public ConfigDaemon Config { get; private set; }
        public Licence Licence { get; private set; }

        public ServiceDaemon(string ZonePath)
        {
            Config = new ConfigDaemon { ZonePath = ZonePath };
            Directory.CreateDirectory(ZonePath);
            Directory.CreateDirectory(Path.Combine(ZonePath, "audit-nf525"));
            Licence = Licence.Charger(ZonePath);
            RepCommon.Crypte.Configurer(ZonePath);
        }

        public string GetNewTmpFilename()
        {
            string dossier = Path.Combine(Config.ZonePath, "tmp");
            Directory.CreateDirectory(dossier);
            return Path.Combine(dossier, Guid.NewGuid().ToString("N") + ".tmp");
        }
    }

    /// <summary>
    /// Licence du poste, lue dans le fichier licence.lic du dossier des données. Ce fichier est délivré et signé
    /// par l'éditeur ; sa clé de vérification ne fait pas partie de ces sources, aucun fichier n'est donc reconnu
    /// ici : sans licence reconnue, le nombre de magasins licenciés est 0.
    /// </summary>
    public class Licence
    {
        public const string NomFichier = "licence.lic";

        /// <summary>Nombre de magasins couverts par la licence.</summary>
        public int Magasins { get; private set; }

        public static Licence Charger(string ZonePath)
        {
            if (File.Exists(Path.Combine(ZonePath, NomFichier)))
                logger.ULog.AppLog.Warning("Licence {0} non reconnue : aucun magasin licencié", NomFichier);
            return new Licence { Magasins = 0 };
        }
    }
}
