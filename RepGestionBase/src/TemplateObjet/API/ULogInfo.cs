using System.IO;
using logger;

namespace RepGestionBase
{
    public static class API
    {
        /// <summary>
        /// Lien vers un journal écrit, à joindre à un message.
        /// </summary>
        public class ULogInfo
        {
            public string Fichier { get; set; }

            public string GetLien()
            {
                return string.Format("<p><a href=\"file://{0}\">{1}</a></p>", Fichier, Path.GetFileName(Fichier));
            }
        }
    }
}

namespace TemplateObjet.API
{
    public class ULogInfo : RepGestionBase.API.ULogInfo
    {
    }

    public static class SUlogInfo
    {
        /// <summary>Le journal donné, s'il a été écrit.</summary>
        public static ULogInfo GetUlogInfo(ULog Log)
        {
            if (Log == null || !File.Exists(Log.Fichier))
                return null;
            return new ULogInfo { Fichier = Log.Fichier };
        }
    }
}
