namespace RepCommon.Constantes
{
    /// <summary>
    /// Priorité d'une instruction envoyée au réplicateur (une seule base ici : journalisée seulement).
    /// </summary>
    public enum RepPriorities
    {
        Normal,
        Critical,
        Forced,
        HautDeGamme,
        Automate,
        UsualOperation
    }

    /// <summary>
    /// Type de job de réplication (une seule base ici : journalisé seulement).
    /// </summary>
    public enum JobTypes
    {
        Standard,
        SQL,
        Magic,
        Local,
        Automatique,
        Diffusion,
        Export,
        Groupage,
        Immediate,
        Instantanee = Immediate
    }
}

namespace RepGestionBase
{
    /// <summary>
    /// Constantes de la réplication, sous le nom de type que les appelants qualifient.
    /// </summary>
    public static class Constantes
    {
        /// <summary>Nombre de NUR possibles : les 14 bits bas de chaque identifiant.</summary>
        public const long NumeroUniqueRepliemt = 16384;
        public const int NombreDeBitPourNUR = 14;

        public static class RepPriorities
        {
            public const RepCommon.Constantes.RepPriorities Normal = RepCommon.Constantes.RepPriorities.Normal;
            public const RepCommon.Constantes.RepPriorities HautDeGamme = RepCommon.Constantes.RepPriorities.HautDeGamme;
            public const RepCommon.Constantes.RepPriorities Automate = RepCommon.Constantes.RepPriorities.Automate;
            public const RepCommon.Constantes.RepPriorities UsualOperation = RepCommon.Constantes.RepPriorities.UsualOperation;
        }

        public static class JobTypes
        {
            public const RepCommon.Constantes.JobTypes Standard = RepCommon.Constantes.JobTypes.Standard;
            public const RepCommon.Constantes.JobTypes SQL = RepCommon.Constantes.JobTypes.SQL;
            public const RepCommon.Constantes.JobTypes Automatique = RepCommon.Constantes.JobTypes.Automatique;
            public const RepCommon.Constantes.JobTypes Diffusion = RepCommon.Constantes.JobTypes.Diffusion;
            public const RepCommon.Constantes.JobTypes Export = RepCommon.Constantes.JobTypes.Export;
            public const RepCommon.Constantes.JobTypes Groupage = RepCommon.Constantes.JobTypes.Groupage;
            public const RepCommon.Constantes.JobTypes Immediate = RepCommon.Constantes.JobTypes.Immediate;
        }
    }
}
